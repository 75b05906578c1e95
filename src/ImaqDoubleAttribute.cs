/*
 * Typed wrapper for a driver attribute whose value is a double; it reports its Type as Double.
 * Each read and write of Value goes straight to the driver through the session handle, using the
 * attribute's key, so nothing is cached and every access needs an open session.
 */
using System;
using NationalInstruments;
using NationalInstruments.Restricted;
using NationalInstruments.Vision.Acquisition.Imaq.Internal;

namespace NationalInstruments.Vision.Acquisition.Imaq
{
    /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqDoubleAttribute"]/Class/*'/>
    public class ImaqDoubleAttribute : ImaqAttribute
    {
        // Fields
        #region Constants

        private const ImaqAttributeType DefaultAttributeType = ImaqAttributeType.Double;

        #endregion

        // Methods
        #region Constructors

        internal ImaqDoubleAttribute(ImaqSession session, Int32 key, ImaqAttrType type)
            : base(session, key, type, DefaultAttributeType)
        {
        }

        #endregion

        // Properties
        #region Public

        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqDoubleAttribute.Value"]/Property/*'/>
        public Double Value
        {
            // The getter asks the driver on every call instead of keeping a copy, so it reflects
            // changes made by other code or by the device.
            get
            {
                Session.ValidateSessionHandle();

                Double value;
                ImaqAttributeManager.GetAttribute(Session.Handle, Key, out value);
                return value;
            }
            set
            {
                // The value is passed to the driver as is; the driver decides whether it is
                // allowed.
                Session.ValidateSessionHandle();

                ImaqAttributeManager.SetAttribute(Session.Handle, Key, value);
            }
        }

        #endregion
    }
}
