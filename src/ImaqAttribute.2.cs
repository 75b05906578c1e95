/*
 * Defines the public attribute type enum and the abstract base for every typed session attribute.
 * The constructor records the key and both type codes, then queries the driver once for the
 * attribute's name, session type, case sensitivity, readability, writability and serviced mode
 * commands, and stores the answers in fields. The descriptive properties return these stored
 * values and do not contact the driver again. Only derived classes read or write the attribute's
 * value, through the Session and Key exposed here.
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
        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqAttributeType.Unknown"]/Member/*'/>
        Unknown
    }

    /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqAttribute"]/Class/*'/>
    public abstract class ImaqAttribute
    {
        // Fields
        private ImaqAttributeSessionType _sessionType = ImaqAttributeSessionType.Unknown;
        private String _name = null;
        private Int32 _key = 0;
        /// <summary>
        /// Driver type code passed in by the collection. The public Type property returns
        /// _attributeType instead.
        /// </summary>
        private ImaqAttrType _type = 0;
        private bool _canRead = false;
        private bool _canWrite = false;
        /// <summary>
        /// Stored as the double the driver returns for the case-sensitivity query.
        /// </summary>
        private Double _caseSensitivity = 0;
        private ImaqModeCommand _modeCommands = ImaqModeCommand.None;
        /// <summary>
        /// Set from each subclass's constant, so a Boolean driver attribute reports Int32 here.
        /// </summary>
        private ImaqAttributeType _attributeType = ImaqAttributeType.Unknown;

        // Cross-reference
        private ImaqSession _session = null;

        #region Constructors

        internal ImaqAttribute(ImaqSession session, Int32 key, ImaqAttrType type, ImaqAttributeType attributeType)
        {
            _key = key;
            _type = type;
            _attributeType = attributeType;
            _session = session;

            Int32 value;
            // The name read here is the one the collection uses for lookups by name.
            ImaqAttributeManager.GetAttribute(session.Handle, key, AttributeQueryType.Name, Int32.MaxValue, out _name);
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
        /// Gets the key of the attribute.
        /// </summary>
        public Int32 Key
        {
            get
            {
                return _key;
            }
        }

        /// <summary>
        /// Gets the name of the attribute.
        /// </summary>
        public String Name
        {
            get
            {
                return _name;
            }
        }

        /// <summary>
        /// Internal so that the typed subclasses can reach the session handle when they read or
        /// write values.
        /// </summary>
        internal ImaqSession Session
        {
            get
            {
                return _session;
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

        /// <summary>
        /// Gets the type of the attribute.
        /// </summary>
        public ImaqAttributeType Type
        {
            get
            {
                // Returns the wrapper's public type, not the driver's type code.
                return _attributeType;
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
