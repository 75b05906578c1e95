/*
 * Defines the public attribute type enum and the abstract base for every typed session attribute.
 * The constructor records the key and both type codes in the fields declared in ImaqAttribute.cs,
 * then queries the driver once for the attribute's session type, case sensitivity, readability,
 * writability and serviced mode commands, and stores the answers in fields. The descriptive
 * properties return these stored values and do not contact the driver again. The value itself is
 * read and written through the Session and Key declared in ImaqAttribute.cs.
 */
using System;
using System.Globalization;
using NationalInstruments;
using NationalInstruments.Restricted;
using NationalInstruments.Vision;
using NationalInstruments.Vision.Acquisition.Imaq.Internal;

namespace NationalInstruments.Vision.Acquisition.Imaq
{
    /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqAttributeType"]/Enum/*'/>
    public enum ImaqAttributeType
    {
        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqAttributeType.Boolean"]/Member/*'/>
        Boolean,
        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqAttributeType.Int32"]/Member/*'/>
        Int32,
        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqAttributeType.UInt64"]/Member/*'/>
        UInt64,
        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqAttributeType.Double"]/Member/*'/>
        Double,
        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqAttributeType.String"]/Member/*'/>
        String,
        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqAttributeType.UInt32Array"]/Member/*'/>
        UInt32Array,
        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqAttributeType.Unknown"]/Member/*'/>
        Unknown
    }

    /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqAttribute"]/Class/*'/>
    public abstract partial class ImaqAttribute
    {
        // Fields
        private ImaqAttributeSessionType _sessionType = ImaqAttributeSessionType.Unknown;
        private bool _canRead = false;
        private bool _canWrite = false;
        /// <summary>
        /// Stored as the double the driver returns for the case-sensitivity query.
        /// </summary>
        private Double _caseSensitivity = 0;
        private ImaqModeCommand _modeCommands = ImaqModeCommand.None;

        #region Constructors

        internal ImaqAttribute(ImaqSession session, Int32 key, ImaqAttrType type, ImaqAttributeType attributeType)
        {
            _key = key;
            _underlyingType = type;
            _type = attributeType;
            _session = session;

            Int32 value;
            // One Int32 local is reused for each integer query, so each result is converted before
            // the next query overwrites it.
            ImaqAttributeManager.GetAttribute(session.Handle, key, AttributeQueryType.SessionType, out value);

            _sessionType = (ImaqAttributeSessionType)value;

            ImaqAttributeManager.GetAttribute(session.Handle, key, AttributeQueryType.CaseSensitivity, out _caseSensitivity);
            ImaqAttributeManager.GetAttribute(session.Handle, key, AttributeQueryType.IsReadable, out value);

            // The driver reports readability as an integer, and any nonzero value counts as true.
            _canRead = value != 0;

            ImaqAttributeManager.GetAttribute(session.Handle, key, AttributeQueryType.IsWritable, out value);

            _canWrite = value != 0;

            ImaqAttributeManager.GetAttribute(session.Handle, key, AttributeQueryType.ServicedModeCommands, out value);

            // The raw integer is cast to ImaqModeCommand without validation.
            _modeCommands = (ImaqModeCommand)value;
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets if the attribute can be read.
        /// </summary>
        public bool CanRead
        {
            get
            {
                return _canRead;
            }
        }
        /// <summary>
        /// Gets if the attribute can be written.
        /// </summary>
        public bool CanWrite
        {
            get
            {
                return _canWrite;
            }
        }
        /// <summary>
        /// Gets the sensitivity to the case of the attribute name when searching for the attribute.
        /// </summary>
        public Double CaseSensitivity
        {
            get
            {
                return _caseSensitivity;
            }
        }

        /// <summary>
        /// Gets the mode command handled by the session.
        /// </summary>
        public ImaqModeCommand ServicedModeCommands
        {
            get
            {
                return _modeCommands;
            }
        }

        /// <summary>
        /// Gets the session type of the attribute.
        /// </summary>
        public ImaqAttributeSessionType SessionType
        {
            get
            {
                return _sessionType;
            }
        }

        #endregion
        #region Methods

        /// <summary>
        /// Returns a string used for debugging purposes.
        /// </summary>
        public override string ToString()
        {
            return String.Format(CultureInfo.InvariantCulture, "{0}: Key={1}, Name={2}, Type={3}",
                this.GetType().Name,
                this.Key,
                this.Name,
                this.Type);
        }
        #endregion
    }
}
