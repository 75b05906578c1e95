/*
 * Typed wrapper for a driver attribute read and written as a 32-bit integer. The collection uses
 * it for both UInt32 and Boolean driver types, and it reports its Type as Int32. Each access to
 * Value goes straight to the driver through the session handle and key, so nothing is cached and
 * the session must be open.
 */
using System;
using NationalInstruments;
using NationalInstruments.Restricted;
using NationalInstruments.Vision.Acquisition.Imaq.Internal;

namespace NationalInstruments.Vision.Acquisition.Imaq
{
    /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqInt32Attribute"]/Class/*'/>
    public class ImaqInt32Attribute : ImaqAttribute
    {
        // Fields
        #region Constants

        private const ImaqAttributeType DefaultAttributeType = ImaqAttributeType.Int32;

        #endregion

        // Methods
        #region Constructors

        internal ImaqInt32Attribute(ImaqSession session, Int32 key, ImaqAttrType type)
            : base(session, key, type, DefaultAttributeType)
        {
        }

        #endregion

        // Properties
        #region Public

        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqInt32Attribute.Value"]/Property/*'/>
        public Int32 Value
        {
            // The getter queries the driver every time instead of using a cached value.
            get
            {
                Session.ValidateSessionHandle();

                int value;
                ImaqAttributeManager.GetAttribute(Session.Handle, Key, out value);
                return value;
            }
            set
            {
                // Boolean attributes are written here as integers; which integers the driver
                // accepts is up to the driver.
                Session.ValidateSessionHandle();

                ImaqAttributeManager.SetAttribute(Session.Handle, Key, value);
            }
        }

        #endregion
    }
}
