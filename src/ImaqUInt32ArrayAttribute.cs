/*
 * Reads and writes a device attribute whose value is an array of unsigned 32-bit integers. Each
 * call forwards the session's handle and this attribute's key to the attribute manager. Nothing is
 * cached, so every GetValue asks the driver again.
 */
using System;

using NationalInstruments.Vision.Acquisition.Imaq.Internal;

namespace NationalInstruments.Vision.Acquisition.Imaq
{
    /// <summary>
    /// Provides access to the attributes that store arrays of unsigned 32-bit integers.
    /// </summary>
    public class ImaqUInt32ArrayAttribute : ImaqAttribute
    {
        /// <summary>
        /// Default attribute type.
        /// </summary>
        private const ImaqAttributeType DefaultAttributeType = ImaqAttributeType.UInt32Array;

        /// <summary>
        /// Constructs an ImaqUInt32ArrayAttribute instance.
        /// </summary>
        /// <param name="session">The IMAQ session through which the attribute is being accessed.</param>
        /// <param name="key">The numeric identifier of the attribute.</param>
        /// <param name="type">The actual type of the attribute.</param>
        internal ImaqUInt32ArrayAttribute(ImaqSession session, int key, ImaqAttrType type)
            : base(session, key, type, DefaultAttributeType)
        {
        }

        /// <summary>
        /// Gets the value of the attribute.
        /// </summary>
        /// <returns>The value of the attribute.</returns>
        [CLSCompliant(false)]
        public UInt32[] GetValue()
        {
            Session.ValidateSessionHandle();
            UInt32[] value;
            // Unlike the scalar attribute reads, which take only the key, this read also receives
            // ArrayLength from the base class.
            ImaqAttributeManager.GetAttribute(Session.Handle, Key, ArrayLength, out value);
            return value;
        }

        /// <summary>
        /// Sets the value of the attribute.
        /// </summary>
        /// <param name="value">An array that contains the new value of the attribute.</param>
        [CLSCompliant(false)]
        public void SetValue(UInt32[] value)
        {
            Session.ValidateSessionHandle();
            if (value == null)
                throw NationalInstruments.Restricted.ExceptionBuilderBase.ArgumentNull("value");
            ImaqAttributeManager.SetAttribute(Session.Handle, Key, value);
        }
    }
}
