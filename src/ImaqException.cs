/*
 * Exception for acquisition failures that carries an ImaqError code along with the usual message
 * and inner exception. The public constructors that take a message all lead to the three-argument
 * one, and those without an error code use ImaqError.Success. The error code survives
 * serialization: GetObjectData stores it under a fixed key, and the serialization constructor
 * reads it back from that key.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;
using NationalInstruments;

namespace NationalInstruments.Vision.Acquisition.Imaq
{
    /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqException"]/Class/*'/>
    [Serializable]
    public class ImaqException : SystemException, ISerializable
    {
        /// <summary>
        /// Name under which the error code is written and read during serialization; both sides
        /// must use the same key.
        /// </summary>
        private const string ErrorKey = "Error";

        /// <summary>
        /// The parameterless constructor does not chain to the others, so it leaves this field at
        /// the enum's default value.
        /// </summary>
        private ImaqError _error;

        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqException"]/Constructor[@name="ContractDefined"]/*'/>
        public ImaqException() : base()
        {
        }

        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqException"]/Constructor[@name="Init" and @params="String message"]/*'/>
        public ImaqException(string message) : this(message, null)
        {
        }

        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqException"]/Constructor[@name="Init" and @params="String message, Exception inner"]/*'/>
        public ImaqException(
            string message,
            Exception inner) : this(message, inner, ImaqError.Success)
        {
        }

        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqException"]/Constructor[@name="Init" and @params="String message, ImaqError error"]/*'/>
        public ImaqException(string message, ImaqError error) : this(message, null, error)
        {
        }

        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqException"]/Constructor[@name="Init" and @params="String message, Exception inner, ImaqError error"]/*'/>
        public ImaqException(
            string message,
            Exception inner,
            ImaqError error) : base(message, inner)
        {
            _error = error;
        }

        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqException"]/Constructor[@name="ContractDefined"]/*'/>
        protected ImaqException(
            SerializationInfo info,
            StreamingContext context
            ) : base(info, context)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }

            // The stored code is read back as a 32-bit integer and cast to ImaqError.
            _error = (ImaqError)info.GetInt32(ErrorKey);
        }

        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqException.GetObjectData"]/Method/*'/>
        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info,
            StreamingContext context)
        {
            // Base data is written first, so the message and inner exception are serialized along
            // with the code.
            base.GetObjectData(info, context);

            if (info == null)
            {
                throw new ArgumentNullException("info");
            }

            // Serialize the error code
            info.AddValue(ErrorKey, _error);
        }

        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqException.Error"]/Property/*'/>
        public ImaqError Error
        {
            get
            {
                return _error;
            }
        }
    }
}
