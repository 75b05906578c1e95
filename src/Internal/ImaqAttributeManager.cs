/*
 * Reads and writes session attributes and camera attributes through the driver. The driver's
 * attribute keys are the values of ImaqStandardAttribute.
 */
using System;
using ImaqSimulation;

namespace NationalInstruments.Vision.Acquisition.Imaq.Internal
{
    /// <summary>
    /// Each driver call here passes its status through CheckErrorAndThrow. A negative status
    /// therefore surfaces as an ImaqException, and the out value is never used.
    /// </summary>
    internal static class ImaqAttributeManager
    {
        /// <summary>
        /// The boolean sent to the driver picks the key set: false for public keys here, true for
        /// private keys in the next method.
        /// </summary>
        internal static int[] GetPublicAttributeKeys(ImaqSessionHandle handle)
        {
            int[] keys;
            ExceptionBuilder.CheckErrorAndThrow(SimulatedDriver.AttributeKeys(handle.Id, false, out keys));
            return keys;
        }

        internal static int[] GetPrivateAttributeKeys(ImaqSessionHandle handle)
        {
            int[] keys;
            ExceptionBuilder.CheckErrorAndThrow(SimulatedDriver.AttributeKeys(handle.Id, true, out keys));
            return keys;
        }

        /// <summary>
        /// Every metadata getter below calls Query afresh, so reading type, name and display name
        /// costs three driver round trips.
        /// </summary>
        private static SimulatedAttribute Query(ImaqSessionHandle handle, int key)
        {
            SimulatedAttribute attribute;
            ExceptionBuilder.CheckErrorAndThrow(SimulatedDriver.QueryAttribute(handle.Id, key, out attribute));
            return attribute;
        }

        /// <summary>
        /// A type code outside ImaqAttrType becomes Unknown instead of an undefined enum value, so
        /// a code of 42 yields Unknown.
        /// </summary>
        internal static ImaqAttrType GetAttributeType(ImaqSessionHandle handle, int key)
        {
            int type = Query(handle, key).Type;
            return Enum.IsDefined(typeof(ImaqAttrType), type) ? (ImaqAttrType)type : ImaqAttrType.Unknown;
        }

        internal static string GetAttributeName(ImaqSessionHandle handle, int key)
        {
            return Query(handle, key).Name;
        }

        internal static string GetAttributeDisplayName(ImaqSessionHandle handle, int key)
        {
            return Query(handle, key).DisplayName;
        }

        /// <summary>
        /// Booleans come back as 1 or 0. CaseSensitivity and any unlisted query fall to the default
        /// branch.
        /// </summary>
        internal static void GetAttribute(ImaqSessionHandle handle, int key, AttributeQueryType query, out int value)
        {
            SimulatedAttribute attribute = Query(handle, key);
            switch (query)
            {
                case AttributeQueryType.SessionType: value = attribute.SessionType; break;
                case AttributeQueryType.IsReadable: value = attribute.Readable ? 1 : 0; break;
                case AttributeQueryType.IsWritable: value = attribute.Writable ? 1 : 0; break;
                case AttributeQueryType.ServicedModeCommands: value = attribute.ModeCommands; break;
                default: value = (int)attribute.CaseSensitivity; break;
            }
        }

        internal static void GetAttribute(ImaqSessionHandle handle, int key, AttributeQueryType query, out double value)
        {
            value = Query(handle, key).CaseSensitivity;
        }

        /// <summary>
        /// The driver returns the value boxed, and the typed overloads below unbox it. An unboxing
        /// cast needs the exact stored type, so a stored long read through the int overload throws
        /// InvalidCastException.
        /// </summary>
        private static object Get(ImaqSessionHandle handle, int key)
        {
            object value;
            ExceptionBuilder.CheckErrorAndThrow(SimulatedDriver.GetAttribute(handle.Id, key, out value));
            return value;
        }

        internal static void GetAttribute(ImaqSessionHandle handle, int key, out int value)
        {
            value = (int)Get(handle, key);
        }

        internal static void GetAttribute(ImaqSessionHandle handle, int key, out ulong value)
        {
            value = (ulong)Get(handle, key);
        }

        internal static void GetAttribute(ImaqSessionHandle handle, int key, out double value)
        {
            value = (double)Get(handle, key);
        }

        internal static void GetAttribute(ImaqSessionHandle handle, int key, out string value)
        {
            value = (string)Get(handle, key);
        }

        /// <summary>
        /// The result always has the requested length. With 5 stored values and length 3, the first
        /// 3 are copied. With length 8, all 5 are copied and the last 3 stay zero. A negative
        /// length fails when the array is created.
        /// </summary>
        internal static void GetAttribute(ImaqSessionHandle handle, int key, int length, out uint[] value)
        {
            uint[] stored = (uint[])Get(handle, key);
            value = new uint[length];
            Array.Copy(stored, value, Math.Min(length, stored.Length));
        }

        /// <summary>
        /// The value is boxed with its static type, so the overload chosen below decides which type
        /// the driver receives.
        /// </summary>
        private static void Set(ImaqSessionHandle handle, int key, object value)
        {
            ExceptionBuilder.CheckErrorAndThrow(SimulatedDriver.SetAttribute(handle.Id, key, value));
        }

        internal static void SetAttribute(ImaqSessionHandle handle, int key, int value) { Set(handle, key, value); }
        internal static void SetAttribute(ImaqSessionHandle handle, int key, ulong value) { Set(handle, key, value); }
        internal static void SetAttribute(ImaqSessionHandle handle, int key, double value) { Set(handle, key, value); }
        internal static void SetAttribute(ImaqSessionHandle handle, int key, string value) { Set(handle, key, value); }
        internal static void SetAttribute(ImaqSessionHandle handle, int key, uint[] value) { Set(handle, key, value); }

        internal static void GetCameraAttribute(ImaqSessionHandle handle, string name, out double value)
        {
            value = Convert.ToDouble(GetCamera(handle, name));
        }

        /// <summary>
        /// Convert.ToString gives an empty string for null and formats numbers in the invariant
        /// culture.
        /// </summary>
        internal static void GetCameraAttribute(ImaqSessionHandle handle, string name, out string value)
        {
            value = Convert.ToString(GetCamera(handle, name), System.Globalization.CultureInfo.InvariantCulture);
        }

        private static object GetCamera(ImaqSessionHandle handle, string name)
        {
            object value;
            ExceptionBuilder.CheckErrorAndThrow(SimulatedDriver.GetCameraAttribute(handle.Id, name, out value));
            return value;
        }

        internal static void SetCameraAttribute(ImaqSessionHandle handle, string name, double value)
        {
            ExceptionBuilder.CheckErrorAndThrow(SimulatedDriver.SetCameraAttribute(handle.Id, name, value));
        }

        internal static void SetCameraAttribute(ImaqSessionHandle handle, string name, string value)
        {
            ExceptionBuilder.CheckErrorAndThrow(SimulatedDriver.SetCameraAttribute(handle.Id, name, value));
        }
    }
}
