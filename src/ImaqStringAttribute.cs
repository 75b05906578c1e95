/*
 * Gives typed string access to one device attribute of a session. The session and the attribute
 * key come from the base class, which also receives both the driver's reported type and String as
 * the expected type. Each get or set goes to the driver through the attribute manager, and no
 * value is cached.
 */
using System;

using NationalInstruments.Vision.Acquisition.Imaq.Internal;

namespace NationalInstruments.Vision.Acquisition.Imaq
{
    /// <summary>
    /// Provides access to the attributes that store string values.
    /// </summary>
    public class ImaqStringAttribute : ImaqAttribute
    {
        /// <summary>
        /// Default attribute type.
        /// </summary>
        private const ImaqAttributeType DefaultAttributeType = ImaqAttributeType.String;

        /// <summary>
        /// Constructs an ImaqStringAttribute instance.
        /// </summary>
        /// <param name="session">The IMAQ session through which the attribute is being accessed.</param>
        /// <param name="key">The numeric identifier of the attribute.</param>
        /// <param name="type">The type of the attribute.</param>
        internal ImaqStringAttribute(ImaqSession session, int key, ImaqAttrType type)
            : base(session, key, type, DefaultAttributeType)
        {
        }

        /// <summary>
        /// Gets or sets the value of the attribute.
        /// </summary>
        public string Value
        {
            get 
            {
                // The session handle is validated on every read and write before the driver is
                // called.
                Session.ValidateSessionHandle();
                string value;
                ImaqAttributeManager.GetAttribute(Session.Handle, Key, out value);
                return value;
            }
            set
            {
                Session.ValidateSessionHandle();
                // A null value is rejected, but an empty string is passed on to the driver.
                if (value == null)
                    throw NationalInstruments.Restricted.ExceptionBuilderBase.ArgumentNull("value"); 
                ImaqAttributeManager.SetAttribute(Session.Handle, Key, value);
            }
        }
    }
}
