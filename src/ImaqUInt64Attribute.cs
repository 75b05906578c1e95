/*
 * Exposes a device attribute that holds an unsigned 64-bit value as a read-write property. Every
 * get and set sends the session's handle and this attribute's key through the attribute manager,
 * with no caching. The base class receives both the driver's reported attribute type and UInt64 as
 * this wrapper's expected type.
 */
using System;

using NationalInstruments.Vision.Acquisition.Imaq.Internal;

namespace NationalInstruments.Vision.Acquisition.Imaq
{
    /// <summary>
    /// Provides access to the attributes that store 64-bit unsigned values.
    /// </summary>
    public class ImaqUInt64Attribute : ImaqAttribute
    {
        /// <summary>
        /// Default attribute type.
        /// </summary>
        private const ImaqAttributeType DefaultAttributeType = ImaqAttributeType.UInt64;

        /// <summary>
        /// Constructs an ImaqUInt64Attribute instance.
        /// </summary>
        /// <param name="session">The IMAQ session through which the attribute is accessed.</param>
        /// <param name="key">The numeric identifier of the attribute.</param>
        /// <param name="type">The actual type of the attribute.</param>
        internal ImaqUInt64Attribute(ImaqSession session, int key, ImaqAttrType type)
            : base(session, key, type, DefaultAttributeType)
        {
        }

        /// <summary>
        /// Gets or sets the value of the attribute.
        /// </summary>
        [CLSCompliant(false)]
        public UInt64 Value
        {
            get
            {
                Session.ValidateSessionHandle();
                UInt64 value;
                ImaqAttributeManager.GetAttribute(Session.Handle, Key, out value);
                return value;
            }
            set
            {
                Session.ValidateSessionHandle();
                // No range check is made here; every UInt64 value is forwarded to the driver as
                // given.
                ImaqAttributeManager.SetAttribute(Session.Handle, Key, value);
            }
        }
    }
}
