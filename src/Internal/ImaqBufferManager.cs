/*
 * Creates the driver's buffer lists and reads and writes the items of their elements.
 */
using ImaqSimulation;

namespace NationalInstruments.Vision.Acquisition.Imaq.Internal
{
    /// <summary>
    /// Each method forwards to the driver with the list's id and checks the status. A failing call
    /// throws before any out value is used.
    /// </summary>
    internal static class ImaqBufferManager
    {
        /// <summary>
        /// The returned handle wraps the id the driver gave for a list of count elements.
        /// </summary>
        internal static ImaqBufferListHandle CreateBufferList(int count)
        {
            uint id;
            ExceptionBuilder.CheckErrorAndThrow(SimulatedDriver.BufferListCreate(count, out id));
            return new ImaqBufferListHandle(id);
        }

        internal static void DisposeBufferList(ImaqBufferListHandle handle)
        {
            ExceptionBuilder.CheckErrorAndThrow(SimulatedDriver.BufferListDispose(handle.Id));
        }

        /// <summary>
        /// Locking and unlocking are one driver call that differ only in its flag.
        /// </summary>
        internal static void LockMemory(ImaqBufferListHandle handle)
        {
            ExceptionBuilder.CheckErrorAndThrow(SimulatedDriver.BufferListLock(handle.Id, true));
        }

        internal static void UnlockMemory(ImaqBufferListHandle handle)
        {
            ExceptionBuilder.CheckErrorAndThrow(SimulatedDriver.BufferListLock(handle.Id, false));
        }

        // With enforcement on, the driver refuses a list whose buffers are smaller than a frame.
        internal static void SetBufferLimitEnforcement(ImaqSessionHandle handle, bool enforce)
        {
            // The setting is written on the session, not on the list, as the LimitBufferSize
            // attribute.
            ImaqAttributeManager.SetAttribute(handle, (int)ImaqStandardAttribute.LimitBufferSize, enforce ? 1 : 0);
        }

        /// <summary>
        /// Every item travels as a long, whatever its type. The command overload below converts
        /// Next, Loop and Stop to 0, 1 and 2.
        /// </summary>
        internal static void SetBufferElement(ImaqBufferListHandle handle, int index, ImaqBufferItemType item, long value)
        {
            ExceptionBuilder.CheckErrorAndThrow(SimulatedDriver.BufferListSet(handle.Id, index, (int)item, value));
        }

        internal static void SetBufferElement(ImaqBufferListHandle handle, int index, ImaqBufferItemType item, ImaqBufferCommand value)
        {
            SetBufferElement(handle, index, item, (long)value);
        }

        private static long Get(ImaqBufferListHandle handle, int index, ImaqBufferItemType item)
        {
            long value;
            ExceptionBuilder.CheckErrorAndThrow(SimulatedDriver.BufferListGet(handle.Id, index, (int)item, out value));
            return value;
        }

        /// <summary>
        /// If the driver's long is out of range, these narrowing casts keep only its low bits,
        /// unless the build checks arithmetic overflow.
        /// </summary>
        internal static void GetBufferElement(ImaqBufferListHandle handle, int index, ImaqBufferItemType item, out int value)
        {
            value = (int)Get(handle, index, item);
        }

        internal static void GetBufferElement(ImaqBufferListHandle handle, int index, ImaqBufferItemType item, out uint value)
        {
            value = (uint)Get(handle, index, item);
        }

        internal static void GetBufferElement(ImaqBufferListHandle handle, int index, ImaqBufferItemType item, out ImaqBufferCommand value)
        {
            // A number with no enum member still casts to ImaqBufferCommand without error.
            value = (ImaqBufferCommand)Get(handle, index, item);
        }
    }
}
