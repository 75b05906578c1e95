/*
 * Small internal types: driver handles, the driver's attribute and buffer-item codes, the driver
 * callback delegates and the states handed to thread-pool work items.
 */
using System;

namespace NationalInstruments.Vision.Acquisition.Imaq.Internal
{
    /// <summary>
    /// Wraps a driver id. Dispose only sets the id to 0 and makes no driver call, so closing goes
    /// through the manager classes. After Dispose the handle reports 0.
    /// </summary>
    internal class ImaqHandle : IDisposable
    {
        private uint _id;

        internal ImaqHandle(uint id)
        {
            _id = id;
        }

        internal uint Id
        {
            get { return _id; }
        }

        public void Dispose()
        {
            _id = 0;
        }
    }

    /// <summary>
    /// The subclasses add nothing but their type. The compiler therefore rejects, for example, a
    /// session handle where a buffer list handle is expected.
    /// </summary>
    internal sealed class ImaqInterfaceHandle : ImaqHandle
    {
        internal ImaqInterfaceHandle(uint id) : base(id) { }
    }

    internal sealed class ImaqSessionHandle : ImaqHandle
    {
        internal ImaqSessionHandle(uint id) : base(id) { }
    }

    internal sealed class ImaqBufferListHandle : ImaqHandle
    {
        internal ImaqBufferListHandle(uint id) : base(id) { }
    }

    internal sealed class ImaqPulseHandle : ImaqHandle
    {
        internal ImaqPulseHandle(uint id) : base(id) { }
    }

    /// <summary>
    /// GetAttributeType turns any code outside these members into Unknown.
    /// </summary>
    internal enum ImaqAttrType
    {
        UInt32 = 0,
        Boolean = 1,
        UInt64 = 2,
        Double = 3,
        String = 4,
        MaxLinesVector = 5,
        PGWaveformVector = 6,
        Rect = 7,
        Unknown = 8
    }

    /// <summary>
    /// ImaqAttributeManager.GetAttribute answers SessionType, IsReadable, IsWritable and
    /// ServicedModeCommands by case. CaseSensitivity comes through its default branch.
    /// </summary>
    internal enum AttributeQueryType
    {
        SessionType,
        CaseSensitivity,
        IsReadable,
        IsWritable,
        ServicedModeCommands
    }

    /// <summary>
    /// Passed to the driver as their int values to select one item of a buffer list element.
    /// </summary>
    internal enum ImaqBufferItemType
    {
        ActualHeight = 0,
        Channel = 1,
        Size = 2,
        SkipCount = 3,
        Command = 4,
        Address = 5
    }

    /// <summary>
    /// AcquireAsync adapts the driver's five-argument callback to this shape by dropping the signal
    /// identifier.
    /// </summary>
    internal delegate uint ImaqAcquisitionEventHandler(uint sessionHandle, int err, int signal, IntPtr userdata);

    /// <summary>
    /// WaitForSignalAsync frees the native name behind data when this handler returns 0.
    /// </summary>
    internal delegate uint ImaqWaitForSignalEventHandler(uint sessionHandle, int err, ImaqSignalType signalType, int signalIdentifier, IntPtr data);

    /// <summary>
    /// Both properties are set only in the constructor, so a state cannot change after it is handed
    /// on.
    /// </summary>
    internal class ImaqSnapAsyncState<T>
    {
        internal ImaqSnapAsyncState(T data, object userState)
        {
            Data = data;
            UserState = userState;
        }

        internal T Data { get; private set; }
        internal object UserState { get; private set; }
    }

    internal sealed class ImaqGrabAsyncState<T> : ImaqSnapAsyncState<T>
    {
        internal ImaqGrabAsyncState(T data, bool waitForNextBuffer, object userState) : base(data, userState)
        {
            WaitForNextBuffer = waitForNextBuffer;
        }

        internal bool WaitForNextBuffer { get; private set; }
    }

    /// <summary>
    /// As with the snap state, every property is fixed by the constructor.
    /// </summary>
    internal sealed class ImaqSequenceSetupAsyncState
    {
        internal ImaqSequenceSetupAsyncState(uint[] skipCount, ImaqBufferCollection bufferList, object userState)
        {
            SkipCount = skipCount;
            BufferList = bufferList;
            UserState = userState;
        }

        internal uint[] SkipCount { get; private set; }
        internal ImaqBufferCollection BufferList { get; private set; }
        internal object UserState { get; private set; }
    }
}
