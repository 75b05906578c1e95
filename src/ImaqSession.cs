/*
 * Wraps one opened acquisition interface and its session handle, validates arguments and passes
 * each device operation to the static ImaqSessionManager. The constructor opens the interface and
 * then a session on it. Most instance members then call ValidateSessionHandle, so once CleanUp has
 * nulled the handles they throw a session-disposed exception. Synchronous snaps and ring or
 * sequence setups serialize on AcquisitionLockObject. The Async methods prepare the destination on
 * the caller's thread, run the device call on a thread-pool work item and report completion
 * through RaiseEvent. RaiseEvent dispatches through a CallbackManager while holding
 * CallbackLockObject, which Dispose and a waiting Close also take, and each public event keeps its
 * own subscriber list behind one private forwarder registered with that manager.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using NationalInstruments;
using NationalInstruments.Restricted;
using NationalInstruments.Vision;
using NationalInstruments.Vision.Acquisition.Imaq.Internal;

namespace NationalInstruments.Vision.Acquisition.Imaq
{
    /// <summary>
    /// Represents a session to a specific image acquisition interface.
    /// </summary>
    public class ImaqSession : IDisposable, ISupportSynchronizationContext
    {
        #region Constants

        /// <summary>
        /// Specifies whether to synchronize callbacks or not. Designs should generally set to Yes for ease of use.
        /// </summary>
        private const bool DefaultSynchronizeCallbacks = true;

        /// <summary>
        /// Specifies whether to wait for pending callbacks or not. Designs should generally set to Yes.
        /// </summary>
        private const bool DefaultWaitForPendingCallbacks = true;

        /// <summary>
        /// Determines whether to process pending Windows™ messages or not while closing the instance. Designs should generally set to Yes.
        /// </summary>
        private const bool DefaultProcessMessages = true;

        /// <summary>
        /// Keys under which the private forwarders are registered with the CallbackManager.
        /// RaiseEvent looks handlers up by the same key, so each key must be identical in its event
        /// accessor and its work item, or raised events find no handler.
        /// </summary>
        private const string SnapImageCompletedEventKey = "SnapImageCompleted";
        private const string SnapPixelArrayCompletedEventKey = "SnapPixelArrayCompleted";
        private const string GrabImageCompletedEventKey = "GrabImageCompleted";
        private const string GrabPixelArrayCompletedEventKey = "GrabPixelArrayCompleted";
        private const string SequenceSetupCompletedEventKey = "SequenceSetupCompleted";
        private const string SignalEventAcquiredEventKey = "SignalEventAcquired";

        #endregion

        #region Fields

        /// <summary>
        /// Used only by InterfaceName and ToString. It is set before the interface is opened and
        /// CleanUp never clears it, so both stay usable after the session is closed.
        /// </summary>
        private string _interfaceName;
        /// <summary>
        /// _serialConnection, _triggers and _signalEvents are created once in the constructor and
        /// CleanUp does not release them. Their property getters still refuse access once the
        /// handles are gone.
        /// </summary>
        private ImaqSerialConnection _serialConnection;
        private ImaqTriggerCollection _triggers;
        private ImaqSignalEventCollection _signalEvents;
        /// <summary>
        /// Created lazily by the Attributes getter under AttributesLockObject, never in the
        /// constructor.
        /// </summary>
        private ImaqAttributeCollection _attributes;
        /// <summary>
        /// Holds the buffer collection last passed to RingSetup, SequenceSetup or the asynchronous
        /// sequence setup. Each of them assigns it before the device call, so it changes even when
        /// that call throws.
        /// </summary>
        private ImaqBufferCollection _activeBufferList;

        /// <summary>
        /// Guards only the lazy creation of _attributes.
        /// </summary>
        private readonly object AttributesLockObject = new object();

        /// <summary>
        /// RaiseEvent holds this for the whole dispatch, and Dispose and the waiting Close hold it
        /// around CleanUp, so the handles are not released in the middle of a dispatch. Being
        /// internal, it is reachable from other types in this assembly.
        /// </summary>
        internal readonly object CallbackLockObject = new object();
        /// <summary>
        /// Serializes Snap, SnapArea and ring and sequence setups on this session, including those
        /// run from thread-pool work items. Grab, GrabArea and the grab work items do not take it.
        /// </summary>
        internal readonly object AcquisitionLockObject = new object();

        /// <summary>
        /// One cached forwarder delegate per event. The constructor binds each one to the private
        /// two-argument On... method, and the same instance is passed to both AddEventHandler and
        /// RemoveEventHandler.
        /// </summary>
        private EventHandler<ImaqImageAcquiredEventArgs> _snapImageCompletedEventHandler;
        private EventHandler<ImaqPixelArrayAcquiredEventArgs> _snapPixelArrayCompletedEventHandler;
        private EventHandler<ImaqImageAcquiredEventArgs> _grabImageCompletedEventHandler;
        private EventHandler<ImaqPixelArrayAcquiredEventArgs> _grabPixelArrayCompletedEventHandler;
        private EventHandler<AsyncCompletedEventArgs> _sequenceSetupCompletedEventHandler;
        private EventHandler<ImaqSignalEventArgs> _signalEventAcquiredEventHandler;

        /// <summary>
        /// Subscriber lists for the public events. The CallbackManager only holds the forwarder,
        /// which walks the matching list, so these lists decide duplicate handling and call order.
        /// </summary>
        private List<EventHandler<ImaqImageAcquiredEventArgs>> _snapImageCompletedEventHandlers;
        private List<EventHandler<ImaqPixelArrayAcquiredEventArgs>> _snapPixelArrayCompletedEventHandlers;
        private List<EventHandler<ImaqImageAcquiredEventArgs>> _grabImageCompletedEventHandlers;
        private List<EventHandler<ImaqPixelArrayAcquiredEventArgs>> _grabPixelArrayCompletedEventHandlers;
        private List<EventHandler<AsyncCompletedEventArgs>> _sequenceSetupCompletedEventHandlers;
        private List<EventHandler<ImaqSignalEventArgs>> _signalEventAcquiredEventHandlers;

        /// <summary>
        /// One lock per event. Its add and remove accessors and its forwarder take the lock, so
        /// another thread cannot change the list while the forwarder is iterating it.
        /// </summary>
        private readonly object SnapImageCompletedLockObject = new object();
        private readonly object SnapPixelArrayCompletedLockObject = new object();
        private readonly object GrabImageCompletedLockObject = new object();
        private readonly object GrabPixelArrayCompletedLockObject = new object();
        private readonly object SequenceSetupCompletedLockObject = new object();
        private readonly object SignalEventAcquiredLockObject = new object();

        /// <summary>
        /// A successful constructor sets both handles, and they stay non-null until CleanUp.
        /// ValidateSessionHandle treats either one being null as a disposed session.
        /// </summary>
        private ImaqInterfaceHandle _interfaceHandle = null;
        private ImaqSessionHandle _sessionHandle = null;
        /// <summary>
        /// CleanUp releases _acquisition and _callbackManager only on its disposing path, but
        /// releases _pulses on both paths.
        /// </summary>
        private ImaqAcquisition _acquisition = null;
        private ImaqPulseCollection _pulses = null;
        private CallbackManager _callbackManager = null;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes the image acquisition interface identified by <paramref name="interfaceName"/>.
        /// </summary>
        /// <param name="interfaceName">The name of the image acquisition interface to open.</param>
        /// <exception cref="ArgumentNullException"><paramref name="interfaceName"/> is a null reference.</exception>
        /// <exception cref="ArgumentException"><paramref name="interfaceName"/> is empty.</exception>
        /// <exception cref="ImaqException">Failed to open specified interface.</exception>
        /// <exception cref="VisionException">Unable to load vision resources.</exception>
        public ImaqSession(string interfaceName)
        {
            // Null and empty names are rejected before any device resource is opened.
            if (interfaceName == null)
                throw ExceptionBuilderBase.ArgumentNull("interfaceName");

            if (interfaceName.Length == 0)
                throw ExceptionBuilderBase.EmptyString("interfaceName");

            _interfaceName = interfaceName;

            // The session is opened on the interface handle, so the interface must come first.
            // CleanUp reverses this order and closes the session before the interface.
            _interfaceHandle = ImaqSessionManager.OpenInterface(interfaceName);
            _sessionHandle = ImaqSessionManager.OpenSession(_interfaceHandle);

            // The callback manager must exist before any subscription, because every event add
            // accessor calls into it.
            _callbackManager = new CallbackManager();
            _callbackManager.SynchronizeCallbacks = DefaultSynchronizeCallbacks;

            // Each method group binds to the private (sender, e) overload, the only one matching
            // the EventHandler<T> signature. The protected single-argument overloads with the same
            // names are not involved here.
            _snapImageCompletedEventHandler = OnSnapImageCompleted;
            _snapPixelArrayCompletedEventHandler = OnSnapPixelArrayCompleted;
            _grabImageCompletedEventHandler = OnGrabImageCompleted;
            _grabPixelArrayCompletedEventHandler = OnGrabPixelArrayCompleted;
            _sequenceSetupCompletedEventHandler = OnSequenceSetupCompleted;
            _signalEventAcquiredEventHandler = OnSignalEventAcquired;

            // The lists start empty, so the first subscription to any event also registers that
            // event's forwarder.
            _snapImageCompletedEventHandlers = new List<EventHandler<ImaqImageAcquiredEventArgs>>();
            _snapPixelArrayCompletedEventHandlers = new List<EventHandler<ImaqPixelArrayAcquiredEventArgs>>();
            _grabImageCompletedEventHandlers = new List<EventHandler<ImaqImageAcquiredEventArgs>>();
            _grabPixelArrayCompletedEventHandlers = new List<EventHandler<ImaqPixelArrayAcquiredEventArgs>>();
            _sequenceSetupCompletedEventHandlers = new List<EventHandler<AsyncCompletedEventArgs>>();
            _signalEventAcquiredEventHandlers = new List<EventHandler<ImaqSignalEventArgs>>();

            // These helpers receive this session while it is still being constructed. They are
            // created last, once the handles and the callback machinery already exist.
            _acquisition = new ImaqAcquisition(this);
            _serialConnection = new ImaqSerialConnection(this);
            _triggers = new ImaqTriggerCollection(this);
            _pulses = new ImaqPulseCollection(this);
            _signalEvents = new ImaqSignalEventCollection(this);
        }

        #endregion

        #region Destructor

        /// <summary>
        /// Releases the instance resources.
        /// </summary>
        ~ImaqSession()
        {
            // On the finalizer path only the pulses and the two handles are released, not the
            // acquisition object or the callback manager. Other managed objects can already have
            // been finalized, in any order, by this point.
            Dispose(false);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Releases the instance resources. Blocks until pending callbacks are completed.
        /// </summary>
        public void Dispose()
        {
            // Unlike Close, Dispose does not call ValidateSessionHandle, so it can follow a Close
            // or an earlier Dispose. CleanUp then finds every field already null and does nothing.
            Dispose(true);
            // Keeps the finalizer from running CleanUp a second time on the finalizer thread.
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // This is a blocking lock that does not pump messages. Close(true, true) is the
            // variant that keeps processing Windows messages while it waits for the same lock.
            lock (CallbackLockObject)
            {
                CleanUp(disposing);
            }
        }

        /// <summary>
        /// Releases the instance resources.  
        /// </summary>
        public void Close()
        {
            // Throws the session-disposed exception if the session is already closed, so a second
            // Close fails where a second Dispose does not. The defaults wait for pending callbacks
            // and process messages while waiting.
            ValidateSessionHandle();

            Close(DefaultWaitForPendingCallbacks, DefaultProcessMessages);
        }

        /// <summary>
        /// Releases the instance resources.
        /// </summary>
        /// <param name="waitForPendingCallbacks"><see langword="true"/> to wait for all callbacks to complete; otherwise, <see langword="false"/>. Passing <see langword="false"/> may cause <see cref="ImaqSession">ImaqSession</see> to throw an exception in the callback when the session closes.</param>
        public void Close(bool waitForPendingCallbacks)
        {
            // Message processing stays on; only the waiting choice comes from the caller.
            ValidateSessionHandle();

            Close(waitForPendingCallbacks, DefaultProcessMessages);
        }

        /// <summary>
        /// Releases the instance resources.
        /// </summary>
        /// <param name="waitForPendingCallbacks"><see langword="true"/> to wait for all callbacks to complete; otherwise, <see langword="false"/>. Passing <see langword="false"/> may cause <see cref="ImaqSession">ImaqSession</see> to throw an exception in the callback when the session closes.</param>
        /// <param name="processMessages"><see langword="true"/> to process Windows messages while waiting for callbacks to complete; otherwise, <see langword="false"/>.</param>
        public void Close(bool waitForPendingCallbacks, bool processMessages)
        {
            ValidateSessionHandle();

            if (waitForPendingCallbacks)
            {
                // Polls the lock instead of blocking, so the calling thread can run
                // Application.DoEvents between attempts. A dispatch that holds the lock and needs
                // this thread's message loop can then finish and release it. With processMessages
                // false the loop spins without yielding until the lock is free.
                while (!Monitor.TryEnter(CallbackLockObject))
                {
                    if (processMessages)
                    {
                        Application.DoEvents();
                    }
                }

                // CleanUp runs with the lock held, and the finally releases the lock even if one
                // of the dispose calls inside CleanUp throws.
                try
                {
                    CleanUp(true);
                }
                finally
                {
                    Monitor.Exit(CallbackLockObject);
                }
            }
            else
            {
                // Without the lock, CleanUp can run while another thread is inside RaiseEvent.
                // That raise can then meet fields that were just nulled, and a
                // NullReferenceException there is reported as the session-disposed exception.
                CleanUp(true);
            }
        }

        /// <summary>
        /// Releases resources in a fixed order and nulls each field after releasing it, so a
        /// repeated call skips whatever is already gone. With disposing false, which is the
        /// finalizer path, the managed acquisition object and the callback manager are left alone.
        /// </summary>
        private void CleanUp(bool disposing)
        {
            if (disposing)
            {
                if (_acquisition != null)
                {
                    // The acquisition object and then the callback manager are disposed before
                    // either handle is closed.
                    _acquisition.Dispose();
                    _acquisition = null;
                }

                if (_callbackManager != null)
                {
                    _callbackManager.Dispose();
                    _callbackManager = null;
                }
            }

            // Pulses are released on both paths, before the session handle is closed.
            if (_pulses != null)
            {
                _pulses.Dispose();
                _pulses = null;
            }

            // The session is closed through the manager before its handle object is disposed.
            // Setting the field to null is what makes ValidateSessionHandle, the private
            // forwarders and RaiseEvent treat the session as gone.
            if (_sessionHandle != null)
            {
                ImaqSessionManager.CloseSession(_sessionHandle);
                _sessionHandle.Dispose();
                _sessionHandle = null;
            }

            // The interface is closed last, after the session that was opened on it.
            if (_interfaceHandle != null)
            {
                ImaqSessionManager.CloseInterface(_interfaceHandle);
                _interfaceHandle.Dispose();
                _interfaceHandle = null;
            }
        }

        #endregion

        #region Internal Properties

        /// <summary>
        /// Raw session handle for other types in this assembly. Unlike the public getters it does
        /// not validate, so after cleanup it returns null instead of throwing.
        /// </summary>
        internal ImaqSessionHandle Handle
        {
            get
            {
                return _sessionHandle;
            }
        }

        /// <summary>
        /// Can be read or assigned without the acquisition lock, unlike the setup methods in this
        /// class that assign the same field.
        /// </summary>
        internal ImaqBufferCollection ActiveBufferList
        {
            get
            {
                return _activeBufferList;
            }
            set
            {
                _activeBufferList = value;
            }
        }

        /// <summary>
        /// Width of the current acquisition window, read from the RoiWidth attribute on every
        /// access. Attributes validates the session first, so this throws after close.
        /// </summary>
        internal int Width
        {
            get
            {
                ImaqInt32Attribute attribute = Attributes[ImaqStandardAttribute.RoiWidth] as ImaqInt32Attribute;
                return attribute.Value;
            }
        }

        /// <summary>
        /// RoiHeight, read fresh on each call just like Width. Snap, Grab and the pixel-array
        /// checks read both values to size or check their destination.
        /// </summary>
        internal int Height
        {
            get
            {
                ImaqInt32Attribute attribute = Attributes[ImaqStandardAttribute.RoiHeight] as ImaqInt32Attribute;
                return attribute.Value;
            }
        }

        /// <summary>
        /// Bytes per pixel from the BytesPerPixel attribute, read again on every access.
        /// </summary>
        internal int BytesPerPixel
        {
            get
            {
                ImaqInt32Attribute attribute = Attributes[ImaqStandardAttribute.BytesPerPixel] as ImaqInt32Attribute;
                return attribute.Value;
            }
        }

        /// <summary>
        /// The attribute's integer is cast straight to ImageType without a range check. This value
        /// sets the type of the images and arrays created for snaps and grabs, and the exact type
        /// that ValidateImage and ValidatePixelArray require.
        /// </summary>
        internal ImageType ImageType
        {
            get
            {
                ImaqInt32Attribute attribute = Attributes[ImaqStandardAttribute.ImageType] as ImaqInt32Attribute;
                return (ImageType)attribute.Value;
            }
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the name of the interface to which this instance communicates.
        /// </summary>
        public string InterfaceName
        {
            get
            {
                return _interfaceName;
            }
        }

        /// <summary>
        /// Gets the collection of attributes for this instance.
        /// </summary>
        public ImaqAttributeCollection Attributes
        {
            get
            {
                // Validation comes before the lock, so a closed session throws even when the
                // collection was created earlier.
                ValidateSessionHandle();

                lock (AttributesLockObject)
                {
                    // The check and the assignment share one lock, so two threads asking at the
                    // same time still get a single collection.
                    if (_attributes == null)
                        _attributes = new ImaqAttributeCollection(this);

                    return _attributes;
                }
            }
        }

        /// <summary>
        /// Gets the functionality to acquire and process images.
        /// </summary>
        public ImaqAcquisition Acquisition
        {
            get
            {
                // Acquisition, SerialConnection, Triggers, Pulses and SignalEvents each validate
                // before returning, so all of them throw after Close instead of handing out a
                // helper whose session is gone.
                ValidateSessionHandle();
                return _acquisition;
            }
        }

        /// <summary>
        /// Gets the functionality to communicate with the serial port of the image acquisition device associated with this instance.
        /// </summary>
        public ImaqSerialConnection SerialConnection
        {
            get
            {
                ValidateSessionHandle();
                return _serialConnection;
            }
        }

        /// <summary>
        /// Gets the collection of triggers associated with this instance.
        /// </summary>
        public ImaqTriggerCollection Triggers
        {
            get
            {
                ValidateSessionHandle();
                return _triggers;
            }
        }

        /// <summary>
        /// Gets the functionality to configure output pulses and timer generators.
        /// </summary>
        public ImaqPulseCollection Pulses
        {
            get
            {
                ValidateSessionHandle();
                return _pulses;
            }
        }

        /// <summary>
        /// Gets the collection of signal events associated with this instance.
        /// </summary>
        public ImaqSignalEventCollection SignalEvents
        {
            get
            {
                ValidateSessionHandle();
                return _signalEvents;
            }
        }

        /// <summary>
        /// Gets or sets the rectangular region of interest to use with this instance.
        /// </summary>
        public RectangleContour RegionOfInterest
        {
            get
            {
                ValidateSessionHandle();
                // Nothing is cached here; every get asks the manager for the session's current
                // region of interest.
                return ImaqSessionManager.GetRoi(_sessionHandle);
            }
            set
            {
                ValidateSessionHandle();

                // Null is rejected before the session is touched. The rectangle is passed on as
                // is, and this class checks no size or position limits.
                if (value == null)
                    throw ExceptionBuilderBase.ArgumentNull("value");

                ImaqSessionManager.ConfigureRoi(_sessionHandle, value);
            }
        }

        /// <summary>
        /// Gets or sets whether to synchronize callbacks in multithreaded environments by using the SynchronizationContext. The default is <see langword="true"/>.
        /// </summary>
        /// <value><see langword="true"/> if callbacks should use the SynchronizationContext; otherwise, <see langword="false"/>.</value>
        public bool SynchronizeCallbacks
        {
            get
            {
                ValidateSessionHandle();
                // Only the flag on the callback manager is stored. RaiseEvent reads it on every
                // raise, so a change applies from the next completion event onward.
                return _callbackManager.SynchronizeCallbacks;
            }
            set
            {
                ValidateSessionHandle();
                _callbackManager.SynchronizeCallbacks = value;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Resets the image acquisition interface associated with this instance.
        /// </summary>
        /// <exception cref="ImaqException">Failed to reset the interface.</exception>
        public void Reset()
        {
            ValidateSessionHandle();

            // Reset acts on the interface handle rather than the session handle.
            ImaqSessionManager.Reset(_interfaceHandle);
        }

        /// <summary>
        /// Returns a list of all image acquisition interfaces available on this system.
        /// </summary>
        /// <returns>The names of all available image acquisition interfaces.</returns>
        /// <exception cref="ImaqException">An unexpected error occurred querying for the available interfaces.</exception>
        public static string[] EnumerateInterfaces()
        {
            // Static, and needs no open session, so names can be listed before any session is
            // constructed.
            return ImaqSessionManager.EnumerateInterfaces();
        }

        /// <summary>
        /// Creates a pre-allocated collection of memory buffers.
        /// </summary>
        /// <param name="numElements">The number of elements in the buffer collection. Must be greater than zero.</param>
        /// <returns>Returns an <see cref="ImaqBufferCollection" /> containing buffers matching the size of the acquisition window.</returns>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="numElements" /> is less than or equal to zero.</exception>
        public ImaqBufferCollection CreateBufferCollection(int numElements)
        {
            ValidateSessionHandle();

            // Zero and negative counts are rejected before the collection is built for this
            // session.
            if (numElements <= 0)
                throw ExceptionBuilderBase.ArgumentOutOfRange("numElements");

            return new ImaqBufferCollection(this, numElements);
        }

        /// <summary>
        /// Creates a pre-allocated collection of memory buffers to be used with color cameras.
        /// </summary>
        /// <param name="numElements">The number of elements in the buffer collection. Must be greater than zero.</param>
        /// <param name="collectionType">Specifies how the image will be represented internally.</param>
        /// <returns>Returns an <see cref="ImaqBufferCollection" /> containing buffers matching the size of the acquisition window.</returns>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="numElements" /> is less than or equal to zero.</exception>
        /// <exception cref="InvalidEnumArgumentException"><paramref name="collectionType" /> is not a valid value in <see cref="ImaqBufferCollectionType" />.</exception>
        public ImaqBufferCollection CreateBufferCollection(int numElements, ImaqBufferCollectionType collectionType)
        {
            ValidateSessionHandle();

            if (numElements <= 0)
                throw ExceptionBuilderBase.ArgumentOutOfRange("numElements");

            // Enum.IsDefined rejects any integer cast to the enum that is not a declared member.
            if (!Enum.IsDefined(typeof(ImaqBufferCollectionType), collectionType))
                throw ExceptionBuilderBase.InvalidEnumArgument("collectionType", (int)collectionType, typeof(ImaqBufferCollectionType));

            return new ImaqBufferCollection(this, numElements, collectionType);
        }

        /// <summary>
        /// Creates a pre-allocated collection of memory buffers to be used with cameras.
        /// </summary>
        /// <param name="numElements">The number of elements in the buffer collection. Must be greater than zero.</param>
        /// <param name="collectionType">Specifies how the image will be represented internally.</param>
        /// <param name="border">The number of border pixels around the buffer image. Can be used when applying windows or filters.</param>
        /// <returns>Returns an <see cref="ImaqBufferCollection" /> containing buffers matching the size of the acquisition window.</returns>
        /// <exception cref="ArgumentOutOfRangeException">One or more of the input parameters are invalid.</exception>
        /// <exception cref="InvalidEnumArgumentException"><paramref name="collectionType" /> is not a valid value in <see cref="ImaqBufferCollectionType" />.</exception>
        public ImaqBufferCollection CreateBufferCollection(int numElements, ImaqBufferCollectionType collectionType, int border)
        {
            ValidateSessionHandle();

            if (numElements <= 0)
                throw ExceptionBuilderBase.ArgumentOutOfRange("numElements");

            if (!Enum.IsDefined(typeof(ImaqBufferCollectionType), collectionType))
                throw ExceptionBuilderBase.InvalidEnumArgument("collectionType", (int)collectionType, typeof(ImaqBufferCollectionType));

            // A border of zero is allowed; only negative values are rejected.
            if (border < 0)
                throw ExceptionBuilderBase.ArgumentOutOfRange("border");

            return new ImaqBufferCollection(this, numElements, collectionType, border);
        }

        /// <summary>
        /// Creates a pre-allocated collection of memory buffers to be used with cameras.
        /// </summary>
        /// <param name="numElements">The number of elements in the buffer collection. Must be greater than zero.</param>
        /// <param name="collectionType">Specifies how the image will be represented internally.</param>
        /// <param name="border">The number of border pixels around the buffer image. Can be used when applying windows or filters.</param>
        /// <param name="location">Specifies how this buffer will be located physically.</param>
        /// <returns>Returns an <see cref="ImaqBufferCollection" /> containing buffers matching the size of the acquisition window.</returns>
        /// <exception cref="ArgumentOutOfRangeException">One or more of the input parameters are invalid.</exception>
        /// <exception cref="InvalidEnumArgumentException"><paramref name="collectionType" /> or <paramref name="location" /> are not a valid value in <see cref="ImaqBufferCollectionType" /> or <see cref="ImaqBufferLocation" />.</exception>
        public ImaqBufferCollection CreateBufferCollection(int numElements, ImaqBufferCollectionType collectionType, int border, ImaqBufferLocation location)
        {
            ValidateSessionHandle();

            if (numElements <= 0)
                throw ExceptionBuilderBase.ArgumentOutOfRange("numElements");

            if (!Enum.IsDefined(typeof(ImaqBufferCollectionType), collectionType))
                throw ExceptionBuilderBase.InvalidEnumArgument("collectionType", (int)collectionType, typeof(ImaqBufferCollectionType));

            if (border < 0)
                throw ExceptionBuilderBase.ArgumentOutOfRange("border");

            // The location check runs last, so when several arguments are bad the count error is
            // reported first.
            if (!Enum.IsDefined(typeof(ImaqBufferLocation), location))
                throw ExceptionBuilderBase.InvalidEnumArgument("location", (int)location, typeof(ImaqBufferLocation));

            return new ImaqBufferCollection(this, numElements, collectionType, border, location);
        }

        /// <summary>
        /// Acquires an image from the acquisition window.
        /// </summary>
        /// <param name="image">A <see cref="VisionImage"/> containing the acquired image. If a null reference is passed, a new image is created.</param>
        /// <returns>A <see cref="VisionImage"/> containing the acquired image.</returns>
        /// <exception cref="ImaqException">Failed to acquire an image.</exception>
        /// <exception cref="VisionException">Failed to set the image buffer.</exception>
        /// <exception cref="ArgumentException"><paramref name="image"/> is the wrong image type.</exception>
        public VisionImage Snap(VisionImage image)
        {
            ValidateSessionHandle();

            // The destination is prepared from the current ROI height, width and image type before
            // the lock is taken. Preparing it reads three attributes.
            image = Utilities.CreateImage(image, Height, Width, ImageType);

            // The lock makes this snap wait for any other snap, ring setup or sequence setup on
            // this session, including one running on a work item.
            lock (AcquisitionLockObject)
            {
                ImaqSessionManager.Snap(_sessionHandle, image);
            }

            return image;
        }

        /// <summary>
        /// Acquires an image from the acquisition window.
        /// </summary>
        /// <param name="pixelArray">If non-null, a <see cref="PixelValue2D"/> containing the acquired image.</param>
        /// <returns>A <see cref="PixelValue2D"/> containing the acquired image.</returns>
        /// <exception cref="ImaqException">Failed to acquire an image.</exception>
        /// <exception cref="VisionException">Failed to set the image buffer.</exception>
        /// <exception cref="ArgumentException">The type of <paramref name="pixelArray"/> is incorrect or a dimension of <paramref name="pixelArray"/> is smaller than the current Region of Interest.</exception>
        public PixelValue2D Snap(PixelValue2D pixelArray)
        {
            ValidateSessionHandle();
            // A null array skips validation and is allocated below. A supplied array must have the
            // session's image type and at least Height rows and Width columns; larger arrays pass.
            ValidatePixelArray(pixelArray);

            pixelArray = Utilities.CreatePixelArray(pixelArray, Height, Width, ImageType);

            lock (AcquisitionLockObject)
            {
                ImaqSessionManager.Snap(_sessionHandle, pixelArray);
            }

            return pixelArray;
        }

        /// <summary>
        /// Acquires an image from the acquisition window asynchronously.
        /// </summary>
        /// <param name="image">A <see cref="VisionImage"/> containing the acquired image. If a null reference is passed, a new image is created.</param>
        /// <param name="userState">A user-supplied object that identifies this operation.</param>
        /// <exception cref="ImaqException">Failed to acquire an image.</exception>
        /// <exception cref="VisionException">Failed to set the image buffer.</exception>
        /// <exception cref="ArgumentException"><paramref name="image"/> is the wrong image type.</exception>
        /// <remarks>
        /// This method returns immediately. This method cannot be executed at the same time as <see cref="Snap(VisionImage)">Snap</see> or
        /// <see cref="Snap(PixelValue2D)">Snap</see>
        /// . If the method is executed while an asynchronous acquisition is in progress, an exception is thrown.
        /// </remarks>
        public void SnapAsync(VisionImage image, Object userState)
        {
            ValidateSessionHandle();

            // The image is prepared on the caller's thread, so errors in preparing it are thrown
            // by SnapAsync itself instead of being reported in the completion event.
            image = Utilities.CreateImage(image, Height, Width, ImageType);

            // The state object carries the prepared destination and the caller's token to the work
            // item, which builds the completion arguments from state.Data and state.UserState.
            ImaqSnapAsyncState<VisionImage> state = new ImaqSnapAsyncState<VisionImage>(image, userState);
            // Returns once the work item is queued. No handle is returned to wait on, so
            // completion can only be observed through SnapImageCompleted.
            ThreadPool.QueueUserWorkItem(SnapAsyncImageWorkItem, state);
        }

        /// <summary>
        /// Runs on a thread-pool thread. Any exception from the snap is caught and carried in the
        /// event arguments instead of escaping the thread. The finally raises the completion event
        /// on success and on failure, always with the cancelled flag false.
        /// </summary>
        private void SnapAsyncImageWorkItem(Object data)
        {
            Exception exception = null;
            ImaqSnapAsyncState<VisionImage> state = (ImaqSnapAsyncState<VisionImage>)data;

            try
            {
                lock (AcquisitionLockObject)
                {
                    ImaqSessionManager.Snap(_sessionHandle, state.Data);
                }
            }
            catch (Exception ex)
            {
                exception = ex;
            }
            finally
            {
                ImaqImageAcquiredEventArgs eventArgs = new ImaqImageAcquiredEventArgs(exception, false, state.UserState, state.Data);
                // If SnapImageCompleted has no subscribers, or the session closed in the meantime,
                // RaiseEvent returns without raising. The outcome, including any captured
                // exception, is then dropped.
                RaiseEvent<ImaqImageAcquiredEventArgs>(SnapImageCompletedEventKey, eventArgs);
            }
        }

        /// <summary>
        /// The forwarder registered with the CallbackManager. It returns quietly once the session
        /// is closed; otherwise it calls every subscriber in subscription order while holding this
        /// event's lock, so subscribing on other threads waits until all handlers have returned.
        /// The subscribers are called from a copy of the list, so a handler may unsubscribe itself.
        /// </summary>
        private void OnSnapImageCompleted(object sender, ImaqImageAcquiredEventArgs e)
        {
            if (_sessionHandle == null) return;

            lock (SnapImageCompletedLockObject)
            {
                foreach (EventHandler<ImaqImageAcquiredEventArgs> handler in _snapImageCompletedEventHandlers.ToArray())
                {
                    handler(sender, e);
                }
            }
        }

        /// <summary>
        /// Raises the <see cref="NationalInstruments.Vision.Acquisition.Imaq.ImaqSession.SnapImageCompleted"/> event.
        /// </summary>
        /// <param name="eventArgs">An <see cref="ImaqImageAcquiredEventArgs"/> that contains the event data.</param>
        protected virtual void OnSnapImageCompleted(ImaqImageAcquiredEventArgs eventArgs)
        {
            // Lets a derived class raise the event through the same RaiseEvent path. Unlike the
            // private forwarder, it throws if the session is closed.
            ValidateSessionHandle();

            RaiseEvent<ImaqImageAcquiredEventArgs>(SnapImageCompletedEventKey, eventArgs);
        }

        /// <summary>
        /// Raised when an asynchronous image acquisition completes.
        /// </summary>
        public event EventHandler<ImaqImageAcquiredEventArgs> SnapImageCompleted
        {
            add
            {
                ValidateSessionHandle();

                lock (SnapImageCompletedLockObject)
                {
                    // Only the first subscriber registers the forwarder, so this class adds at
                    // most one handler under this key. While the list is empty, RaiseEvent finds
                    // no handler from here and returns early.
                    if (_snapImageCompletedEventHandlers.Count == 0)
                    {
                        _callbackManager.AddEventHandler(SnapImageCompletedEventKey, _snapImageCompletedEventHandler);
                    }
                    // Duplicates are kept: a handler added twice is called twice and needs two
                    // removals.
                    _snapImageCompletedEventHandlers.Add(value);
                }
            }
            remove
            {
                // Removal validates too, so unsubscribing after Close throws the session-disposed
                // exception.
                ValidateSessionHandle();

                lock (SnapImageCompletedLockObject)
                {
                    // List.Remove drops the first matching entry and does nothing for a handler
                    // that was never added.
                    _snapImageCompletedEventHandlers.Remove(value);
                    // The forwarder is unregistered when the last subscriber leaves, after which
                    // raises under this key stop at the handler-count check in RaiseEvent.
                    if (_snapImageCompletedEventHandlers.Count == 0)
                    {
                        _callbackManager.RemoveEventHandler(SnapImageCompletedEventKey, _snapImageCompletedEventHandler);
                    }
                }
            }
        }

        /// <summary>
        /// Acquires an image from the acquisition window asynchronously.
        /// </summary>
        /// <param name="pixelArray">A <see cref="PixelValue2D"/> containing the acquired image.</param>
        /// <param name="userState">A user-supplied object that identifies this operation.</param>
        /// <exception cref="ImaqException">Failed to acquire an image.</exception>
        /// <exception cref="VisionException">Failed to set the image buffer.</exception>
        /// <exception cref="ArgumentException">The type of <paramref name="pixelArray"/> is incorrect or a dimension of <paramref name="pixelArray"/> is smaller than the current Region of Interest.</exception>
        /// <remarks>
        /// This method returns immediately. This method cannot be executed at the same time as <see cref="Snap(VisionImage)">Snap</see> or
        /// <see cref="Snap(PixelValue2D)">Snap</see>
        /// . If the method is executed while an asynchronous acquisition is in progress, an exception is thrown.
        /// </remarks>
        public void SnapAsync(PixelValue2D pixelArray, Object userState)
        {
            ValidateSessionHandle();
            // The array is checked before it is created. A null array passes, and a wrong-typed or
            // undersized array throws on the caller's thread.
            ValidatePixelArray(pixelArray);

            pixelArray = Utilities.CreatePixelArray(pixelArray, Height, Width, ImageType);

            ImaqSnapAsyncState<PixelValue2D> state = new ImaqSnapAsyncState<PixelValue2D>(pixelArray, userState);
            // Queued like the image SnapAsync; completion arrives only through
            // SnapPixelArrayCompleted.
            ThreadPool.QueueUserWorkItem(SnapAsyncPixelArrayWorkItem, state);
        }

        /// <summary>
        /// Same shape as the image work item, but the result goes out under the pixel-array key, so
        /// SnapImageCompleted subscribers never see it.
        /// </summary>
        private void SnapAsyncPixelArrayWorkItem(Object data)
        {
            Exception exception = null;
            ImaqSnapAsyncState<PixelValue2D> state = (ImaqSnapAsyncState<PixelValue2D>)data;

            try
            {
                lock (AcquisitionLockObject)
                {
                    ImaqSessionManager.Snap(_sessionHandle, state.Data);
                }
            }
            catch (Exception ex)
            {
                exception = ex;
            }
            finally
            {
                ImaqPixelArrayAcquiredEventArgs eventArgs = new ImaqPixelArrayAcquiredEventArgs(exception, false, state.UserState, state.Data);
                RaiseEvent<ImaqPixelArrayAcquiredEventArgs>(SnapPixelArrayCompletedEventKey, eventArgs);
            }
        }

        /// <summary>
        /// Forwarder for SnapPixelArrayCompleted, with the same closed-session check and per-event
        /// lock as the image forwarder.
        /// </summary>
        private void OnSnapPixelArrayCompleted(object sender, ImaqPixelArrayAcquiredEventArgs e)
        {
            if (_sessionHandle == null) return;

            lock (SnapPixelArrayCompletedLockObject)
            {
                foreach (EventHandler<ImaqPixelArrayAcquiredEventArgs> handler in _snapPixelArrayCompletedEventHandlers.ToArray())
                {
                    handler(sender, e);
                }
            }
        }

        /// <summary>
        /// Raises the <see cref="NationalInstruments.Vision.Acquisition.Imaq.ImaqSession.SnapPixelArrayCompleted"/> event.
        /// </summary>
        /// <param name="eventArgs">An <see cref="ImaqPixelArrayAcquiredEventArgs"/> that contains the event data.</param>
        protected virtual void OnSnapPixelArrayCompleted(ImaqPixelArrayAcquiredEventArgs eventArgs)
        {
            // Entry point for derived classes; it throws after close.
            ValidateSessionHandle();

            RaiseEvent<ImaqPixelArrayAcquiredEventArgs>(SnapPixelArrayCompletedEventKey, eventArgs);
        }

        /// <summary>
        /// Raised when an asynchronous pixelArray acquisition completes.
        /// </summary>
        public event EventHandler<ImaqPixelArrayAcquiredEventArgs> SnapPixelArrayCompleted
        {
            add
            {
                ValidateSessionHandle();

                lock (SnapPixelArrayCompletedLockObject)
                {
                    // Registration follows the same rule as SnapImageCompleted: the forwarder is
                    // added on the first subscriber and removed on the last.
                    if (_snapPixelArrayCompletedEventHandlers.Count == 0)
                    {
                        _callbackManager.AddEventHandler(SnapPixelArrayCompletedEventKey, _snapPixelArrayCompletedEventHandler);
                    }
                    _snapPixelArrayCompletedEventHandlers.Add(value);
                }
            }
            remove
            {
                ValidateSessionHandle();

                lock (SnapPixelArrayCompletedLockObject)
                {
                    _snapPixelArrayCompletedEventHandlers.Remove(value);
                    if (_snapPixelArrayCompletedEventHandlers.Count == 0)
                    {
                        _callbackManager.RemoveEventHandler(SnapPixelArrayCompletedEventKey, _snapPixelArrayCompletedEventHandler);
                    }
                }
            }
        }

        /// <summary>
        /// Acquires an image from the specified region of interest of the acquisition window.
        /// </summary>
        /// <param name="image">A <see cref="VisionImage"/> containing the acquired image. If a null reference is passed, a new image is created.</param>
        /// <param name="roi">Defines the region of interest in which the image is to be acquired expressed the signed 2D rectangle.</param>
        /// <returns>A <see cref="VisionImage"/> containing the acquired image.</returns>
        /// <exception cref="ImaqException">Failed to acquire an image.</exception>
        /// <exception cref="VisionException">Failed to set the image buffer.</exception>
        /// <exception cref="ArgumentException"><paramref name="image"/> is the wrong image type.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="roi"/> is a null reference.</exception>
        public VisionImage SnapArea(VisionImage image, RectangleContour roi)
        {
            ValidateSessionHandle();

            // roi is null-checked before the destination is built, because the image size is taken
            // from it.
            if (roi == null)
                throw ExceptionBuilderBase.ArgumentNull("roi");

            // Unlike Snap, the image is sized from roi rather than from the session's ROI
            // attributes.
            image = Utilities.CreateImage(image, roi, ImageType);

            lock (AcquisitionLockObject)
            {
                // Runs under the same acquisition lock as Snap, so area snaps and full snaps never
                // overlap on this session.
                ImaqSessionManager.SnapArea(_sessionHandle, image, roi);
            }

            return image;
        }

        /// <summary>
        /// Acquires an pixel array from the specified region of interest of the acquisition window.
        /// </summary>
        /// <param name="pixelArray">If non-null, a <see cref="PixelValue2D"/> containing the acquired image.</param>
        /// <param name="roi">Defines the region of interest in which the image is to be acquired expressed the signed 2D rectangle.</param>
        /// <returns>A <see cref="PixelValue2D"/> containing the acquired image.</returns>
        /// <exception cref="ImaqException">Failed to acquire an image.</exception>
        /// <exception cref="VisionException">Failed to set the image buffer.</exception>
        /// <exception cref="ArgumentException">The type of <paramref name="pixelArray"/> is incorrect or a dimension of <paramref name="pixelArray"/> is smaller than the current Region of Interest.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="roi"/> is a null reference.</exception>
        public PixelValue2D SnapArea(PixelValue2D pixelArray, RectangleContour roi)
        {
            ValidateSessionHandle();

            if (roi == null)
                throw ExceptionBuilderBase.ArgumentNull("roi");

            // The array is checked against roi's height and width, each cast to int, instead of
            // the session's ROI size.
            ValidatePixelArray(pixelArray, roi);

            pixelArray = Utilities.CreatePixelArray(pixelArray, roi, ImageType);

            // Takes the acquisition lock just as Snap does.
            lock (AcquisitionLockObject)
            {
                ImaqSessionManager.SnapArea(_sessionHandle, pixelArray, roi);
            }

            return pixelArray;
        }

        /// <summary>
        /// Prepares continuous image acquisition.
        /// </summary>
        /// <param name="startNow">Specifies whether to start the acquisition immediately. If this parameter is set to <see langword="false"/>, continuous acquisition begins when you call <see cref="Grab(VisionImage,bool)">Grab</see>.</param>
        /// <exception cref="ImaqException">Failed to setup an acquisition.</exception>
        public void GrabSetup(bool startNow)
        {
            ValidateSessionHandle();

            // Only startNow is passed on. Each later Grab sizes its destination from the ROI
            // attributes at the moment it runs.
            ImaqSessionManager.GrabSetup(_sessionHandle, startNow);
        }

        /// <summary>
        /// Acquires the next image in the acquisition window during a continuous acquisition.
        /// </summary>
        /// <param name="image">A <see cref="VisionImage"/> containing the acquired image. If a null reference is passed, a new image is created.</param>
        /// <param name="waitForNextBuffer">Determines whether to wait until the next buffer is filled, or whether to acquire the last image that was filled.</param>
        /// <returns>A <see cref="VisionImage"/> containing the acquired image.</returns>
        /// <exception cref="ImageException"><paramref name="image"/> is the wrong image type.</exception>
        /// <exception cref="ImaqException">Acquisition timed out or failed to acquire an image.</exception>
        public VisionImage Grab(VisionImage image, bool waitForNextBuffer)
        {
            ValidateSessionHandle();

            image = Utilities.CreateImage(image, Height, Width, ImageType);

            // No acquisition lock is taken, so a Grab can run on another thread at the same time
            // as a Snap or a setup.
            ImaqSessionManager.Grab(_sessionHandle, image, waitForNextBuffer);

            return image;
        }

        /// <summary>
        /// Acquires the next pixel array in the acquisition window during a continuous acquisition.
        /// </summary>
        /// <param name="pixelArray">If non-null, a <see cref="PixelValue2D"/> containing the acquired image.</param>
        /// <param name="waitForNextBuffer">Determines whether to wait until the next buffer is filled, or whether to acquire the last image that was filled.</param>
        /// <returns>A <see cref="PixelValue2D"/> containing the acquired image.</returns>
        /// <exception cref="ArgumentException">The type of <paramref name="pixelArray"/> is incorrect or a dimension of <paramref name="pixelArray"/> is smaller than the current Region of Interest.</exception>
        /// <exception cref="ImageException">Image was of the incorrect type.</exception>
        /// <exception cref="ImaqException">Acquisition timed out or failed to acquire an image.</exception>
        public PixelValue2D Grab(PixelValue2D pixelArray, bool waitForNextBuffer)
        {
            ValidateSessionHandle();
            // Same checks as the pixel-array Snap: null passes, while a wrong type or too few rows
            // or columns throws.
            ValidatePixelArray(pixelArray);

            pixelArray = Utilities.CreatePixelArray(pixelArray, Height, Width, ImageType);

            ImaqSessionManager.Grab(_sessionHandle, pixelArray, waitForNextBuffer);

            return pixelArray;
        }

        /// <summary>
        /// Acquires the next image in the acquisition window during a continuous acquisition asynchronously.
        /// </summary>
        /// <param name="image">A <see cref="VisionImage"/> containing the acquired image. If a null reference is passed, a new image is created.</param>
        /// <param name="waitForNextBuffer">Determines whether to wait until the next buffer is filled, or whether to acquire the last image that was filled.</param>
        /// <param name="userState">A user-supplied object that identifies this operation.</param>
        /// <exception cref="ImageException">Image was of the incorrect type.</exception>
        /// <exception cref="ImaqException">Acquisition timed out or failed to acquire an image.</exception>
        /// <remarks>
        /// This method returns immediately. This method cannot be executed at the same time as <see cref="Grab(VisionImage,bool)">Grab</see> or
        /// <see cref="Grab(PixelValue2D,bool)">Grab</see>
        /// . If the method is executed while an asynchronous acquisition is in progress, an exception is thrown.
        /// </remarks>
        public void GrabAsync(VisionImage image, bool waitForNextBuffer, Object userState)
        {
            ValidateSessionHandle();

            // Prepared on the caller's thread, as in SnapAsync.
            image = Utilities.CreateImage(image, Height, Width, ImageType);

            // waitForNextBuffer travels in the state object so the work item can pass it through
            // unchanged.
            ImaqGrabAsyncState<VisionImage> state = new ImaqGrabAsyncState<VisionImage>(image, waitForNextBuffer, userState);
            ThreadPool.QueueUserWorkItem(GrabAsyncImageWorkItem, state);
        }

        /// <summary>
        /// Runs the grab on a thread-pool thread without the acquisition lock. Errors are caught
        /// into the event arguments, and GrabImageCompleted is raised from the finally whether or
        /// not the grab succeeded.
        /// </summary>
        private void GrabAsyncImageWorkItem(Object data)
        {
            Exception exception = null;
            ImaqGrabAsyncState<VisionImage> state = (ImaqGrabAsyncState<VisionImage>)data;

            try
            {
                ImaqSessionManager.Grab(_sessionHandle, state.Data, state.WaitForNextBuffer);
            }
            catch (Exception ex)
            {
                exception = ex;
            }
            finally
            {
                ImaqImageAcquiredEventArgs eventArgs = new ImaqImageAcquiredEventArgs(exception, false, state.UserState, state.Data);
                RaiseEvent<ImaqImageAcquiredEventArgs>(GrabImageCompletedEventKey, eventArgs);
            }
        }

        /// <summary>
        /// Forwarder for GrabImageCompleted, with the same closed-session check and per-event lock
        /// as the snap forwarders.
        /// </summary>
        private void OnGrabImageCompleted(object sender, ImaqImageAcquiredEventArgs e)
        {
            if (_sessionHandle == null) return;

            lock (GrabImageCompletedLockObject)
            {
                foreach (EventHandler<ImaqImageAcquiredEventArgs> handler in _grabImageCompletedEventHandlers.ToArray())
                {
                    handler(sender, e);
                }
            }
        }

        /// <summary>
        /// Raises the <see cref="NationalInstruments.Vision.Acquisition.Imaq.ImaqSession.GrabImageCompleted"/> event.
        /// </summary>
        /// <param name="eventArgs">An <see cref="ImaqImageAcquiredEventArgs"/> that contains the event data.</param>
        protected virtual void OnGrabImageCompleted(ImaqImageAcquiredEventArgs eventArgs)
        {
            ValidateSessionHandle();

            RaiseEvent<ImaqImageAcquiredEventArgs>(GrabImageCompletedEventKey, eventArgs);
        }

        /// <summary>
        /// Raised when an asynchronous image acquisition completes.
        /// </summary>
        public event EventHandler<ImaqImageAcquiredEventArgs> GrabImageCompleted
        {
            add
            {
                ValidateSessionHandle();

                lock (GrabImageCompletedLockObject)
                {
                    // The forwarder is registered on the first subscriber and unregistered below
                    // when the last one leaves.
                    if (_grabImageCompletedEventHandlers.Count == 0)
                    {
                        _callbackManager.AddEventHandler(GrabImageCompletedEventKey, _grabImageCompletedEventHandler);
                    }
                    _grabImageCompletedEventHandlers.Add(value);
                }
            }
            remove
            {
                ValidateSessionHandle();

                lock (GrabImageCompletedLockObject)
                {
                    _grabImageCompletedEventHandlers.Remove(value);
                    if (_grabImageCompletedEventHandlers.Count == 0)
                    {
                        _callbackManager.RemoveEventHandler(GrabImageCompletedEventKey, _grabImageCompletedEventHandler);
                    }
                }
            }
        }

        /// <summary>
        /// Acquires the next pixel array in the acquisition window during a continuous acquisition asynchronously.
        /// </summary>
        /// <param name="pixelArray">A <see cref="PixelValue2D"/> containing the acquired image.</param>
        /// <param name="waitForNextBuffer">Determines whether to wait until the next buffer is filled, or whether to acquire the last image that was filled.</param>
        /// <param name="userState">A user-supplied object that identifies this operation.</param>
        /// <exception cref="ArgumentException">The type of <paramref name="pixelArray"/> is incorrect or a dimension of <paramref name="pixelArray"/> is smaller than the current Region of Interest.</exception>
        /// <exception cref="ImageException">Image was of the incorrect type.</exception>
        /// <exception cref="ImaqException">Acquisition timed out or failed to acquire an image.</exception>
        /// <remarks>
        /// This method returns immediately. This method cannot be executed at the same time as <see cref="Grab(VisionImage,bool)">Grab</see> or
        /// <see cref="Grab(PixelValue2D,bool)">Grab</see>
        /// . If the method is executed while an asynchronous acquisition is in progress, an exception is thrown.
        /// </remarks>
        public void GrabAsync(PixelValue2D pixelArray, bool waitForNextBuffer, Object userState)
        {
            ValidateSessionHandle();
            // The pixel array is validated on the caller's thread, so type and size errors are
            // thrown here rather than reported in the completion event.
            ValidatePixelArray(pixelArray);

            pixelArray = Utilities.CreatePixelArray(pixelArray, Height, Width, ImageType);

            ImaqGrabAsyncState<PixelValue2D> state = new ImaqGrabAsyncState<PixelValue2D>(pixelArray, waitForNextBuffer, userState);
            // Returns once the work item is queued; the result arrives only through
            // GrabPixelArrayCompleted.
            ThreadPool.QueueUserWorkItem(GrabAsyncPixelArrayWorkItem, state);
        }

        /// <summary>
        /// Pixel-array counterpart of the grab work item. Its completion goes out under the
        /// pixel-array grab key.
        /// </summary>
        private void GrabAsyncPixelArrayWorkItem(Object data)
        {
            Exception exception = null;
            ImaqGrabAsyncState<PixelValue2D> state = (ImaqGrabAsyncState<PixelValue2D>)data;

            try
            {
                ImaqSessionManager.Grab(_sessionHandle, state.Data, state.WaitForNextBuffer);
            }
            catch (Exception ex)
            {
                exception = ex;
            }
            finally
            {
                ImaqPixelArrayAcquiredEventArgs eventArgs = new ImaqPixelArrayAcquiredEventArgs(exception, false, state.UserState, state.Data);
                RaiseEvent<ImaqPixelArrayAcquiredEventArgs>(GrabPixelArrayCompletedEventKey, eventArgs);
            }
        }

        /// <summary>
        /// Forwarder for GrabPixelArrayCompleted; it returns quietly after close.
        /// </summary>
        private void OnGrabPixelArrayCompleted(object sender, ImaqPixelArrayAcquiredEventArgs e)
        {
            if (_sessionHandle == null) return;

            lock (GrabPixelArrayCompletedLockObject)
            {
                foreach (EventHandler<ImaqPixelArrayAcquiredEventArgs> handler in _grabPixelArrayCompletedEventHandlers.ToArray())
                {
                    handler(sender, e);
                }
            }
        }

        /// <summary>
        /// Raises the <see cref="NationalInstruments.Vision.Acquisition.Imaq.ImaqSession.GrabPixelArrayCompleted"/> event.
        /// </summary>
        /// <param name="eventArgs">An <see cref="ImaqPixelArrayAcquiredEventArgs"/> that contains the event data.</param>
        protected virtual void OnGrabPixelArrayCompleted(ImaqPixelArrayAcquiredEventArgs eventArgs)
        {
            ValidateSessionHandle();

            RaiseEvent<ImaqPixelArrayAcquiredEventArgs>(GrabPixelArrayCompletedEventKey, eventArgs);
        }

        /// <summary>
        /// Raised when an asynchronous pixelArray acquisition completes.
        /// </summary>
        public event EventHandler<ImaqPixelArrayAcquiredEventArgs> GrabPixelArrayCompleted
        {
            add
            {
                ValidateSessionHandle();

                lock (GrabPixelArrayCompletedLockObject)
                {
                    if (_grabPixelArrayCompletedEventHandlers.Count == 0)
                    {
                        // Same add-once and remove-on-last rule as the other events.
                        _callbackManager.AddEventHandler(GrabPixelArrayCompletedEventKey, _grabPixelArrayCompletedEventHandler);
                    }
                    _grabPixelArrayCompletedEventHandlers.Add(value);
                }
            }
            remove
            {
                ValidateSessionHandle();

                lock (GrabPixelArrayCompletedLockObject)
                {
                    _grabPixelArrayCompletedEventHandlers.Remove(value);
                    if (_grabPixelArrayCompletedEventHandlers.Count == 0)
                    {
                        _callbackManager.RemoveEventHandler(GrabPixelArrayCompletedEventKey, _grabPixelArrayCompletedEventHandler);
                    }
                }
            }
        }

        /// <summary>
        /// Acquires the next image in the specified region of interest during a continuous acquisition.
        /// </summary>
        /// <param name="image">A <see cref="VisionImage"/> containing the acquired image. If a null reference is passed, a new image is created.</param>
        /// <param name="roi">Defines the region of interest in which the image is to be acquired expressed the signed 2D rectangle.</param>
        /// <param name="waitForNextBuffer">Determines whether to wait until the next buffer is filled, or whether to acquire the last image that was filled.</param>
        /// <returns>A <see cref="VisionImage"/> containing the acquired image.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="roi"/> is a null reference.</exception>
        /// <exception cref="ImageException"><paramref name="image"/> is the wrong image type.</exception>
        /// <exception cref="ImaqException">Acquisition timed out or failed to acquire an image.</exception>
        public VisionImage GrabArea(VisionImage image, RectangleContour roi, bool waitForNextBuffer)
        {
            ValidateSessionHandle();

            if (roi == null)
                throw ExceptionBuilderBase.ArgumentNull("roi");

            // The destination is sized from the session's ROI height and width, not from roi as in
            // SnapArea. roi is used only in the manager call.
            image = Utilities.CreateImage(image, Height, Width, ImageType);

            ImaqSessionManager.GrabArea(_sessionHandle, image, roi, waitForNextBuffer);

            return image;
        }

        /// <summary>
        /// Acquires the next pixel array in the specified region of interest during a continuous acquisition.
        /// </summary>
        /// <param name="pixelArray">A <see cref="PixelValue2D"/> containing the acquired image.</param>
        /// <param name="roi">Defines the region of interest in which the image is to be acquired expressed the signed 2D rectangle.</param>
        /// <param name="waitForNextBuffer">Determines whether to wait until the next buffer is filled, or whether to acquire the last image that was filled.</param>
        /// <returns>A <see cref="PixelValue2D"/> containing the acquired image.</returns>
        /// <exception cref="ArgumentException">The type of <paramref name="pixelArray"/> is incorrect or a dimension of <paramref name="pixelArray"/> is smaller than the current Region of Interest.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="roi"/> is a null reference.</exception>
        /// <exception cref="ImageException">Image was of the incorrect type.</exception>
        /// <exception cref="ImaqException">Acquisition timed out or failed to acquire an image.</exception>
        public PixelValue2D GrabArea(PixelValue2D pixelArray, RectangleContour roi, bool waitForNextBuffer)
        {
            ValidateSessionHandle();
            // The array is validated against the session's ROI size before roi is null-checked, so
            // a bad array is reported ahead of a missing roi.
            ValidatePixelArray(pixelArray);

            if (roi == null)
                throw ExceptionBuilderBase.ArgumentNull("roi");

            // Sized from the session's ROI attributes, like the image overload.
            pixelArray = Utilities.CreatePixelArray(pixelArray, Height, Width, ImageType);

            ImaqSessionManager.GrabArea(_sessionHandle, pixelArray, roi, waitForNextBuffer);

            return pixelArray;
        }

        /// <summary>
        /// Prepares continuous image acquisition by first cycling through the <paramref name="bufferList">buffers</paramref> in order.
        /// </summary>
        /// <param name="bufferList">The <see cref="ImaqBufferCollection">buffers</see> to store the acquired images in.</param>
        /// <param name="skipCount">The number of frames the hardware should skip before filling the next buffer. Must be less than or equal to 0x7ffffff.</param>
        /// <param name="startNow">Whether to start the acquisition immediately. If this parameter is set to FALSE, continuous acquisition begins when you call <see cref="Grab(VisionImage,bool)">Grab</see> and the buffer you pass is the first <paramref name="bufferList">buffer</paramref>.</param>
        /// <exception cref="ArgumentNullException"><paramref name="bufferList" /> is a null reference.</exception>
        /// <exception cref="ImaqException">Failed to setup an acquisition.</exception>
        [CLSCompliant(false)]
        public void RingSetup(ImaqBufferCollection bufferList, uint skipCount, bool startNow)
        {
            ValidateSessionHandle();

            if (bufferList == null)
                throw ExceptionBuilderBase.ArgumentNull("bufferList");

            // The collection's own handle check runs before anything on the session changes.
            bufferList.ValidateBufferCollectionHandle();

            // Under the acquisition lock the active list is recorded first and the ring is
            // configured second, so no snap or other setup can come between the two. skipCount is
            // passed on without any check here.
            lock (AcquisitionLockObject)
            {
                _activeBufferList = bufferList;
                ImaqSessionManager.RingSetup(_sessionHandle, bufferList, skipCount, startNow);
            }
        }

        /// <summary>
        /// Prepares continuous image acquisition by cycling through the frames in the given sequence.
        /// </summary>
        /// <param name="bufferList">The <see cref="ImaqBufferCollection">buffers</see> to store the acquired images in.</param>
        /// <param name="skipCount">An array of skip counts for each frame in the sequence being acquired.</param>
        /// <param name="startNow">Whether to start the acquisition immediately. If this parameter is set to FALSE, continuous acquisition begins when you call <see cref="Grab(VisionImage,bool)">Grab</see> and the buffer you pass is the first <paramref name="bufferList">buffer</paramref>.</param>
        /// <exception cref="ArgumentNullException">One or more of the input parameters are null references.</exception>
        /// <exception cref="ImaqException">Failed to setup an acquisition.</exception>
        [CLSCompliant(false)]
        public void SequenceSetup(ImaqBufferCollection bufferList, uint[] skipCount, bool startNow)
        {
            ValidateSessionHandle();

            if (bufferList == null)
                throw ExceptionBuilderBase.ArgumentNull("bufferList");

            // The buffer collection is checked before skipCount is null-checked. An empty
            // skipCount array is not rejected here.
            bufferList.ValidateBufferCollectionHandle();

            if (skipCount == null)
                throw ExceptionBuilderBase.ArgumentNull("skipCount");

            // Same lock and order as RingSetup: record the list first, then configure the
            // sequence.
            lock (AcquisitionLockObject)
            {
                _activeBufferList = bufferList;
                ImaqSessionManager.SequenceSetup(_sessionHandle, bufferList, skipCount, startNow);
            }
        }

        /// <summary>
        /// Prepares continuous image acquisition by cycling through the frames in the given sequence asynchronously.
        /// </summary>
        /// <param name="bufferList">The <see cref="ImaqBufferCollection">buffers</see> to store the acquired images in.</param>
        /// <param name="skipCount">An array of skip counts for each frame in the sequence being acquired.</param>
        /// <param name="userState">A user-supplied object that identifies this operation.</param>
        /// <exception cref="ArgumentNullException">One or more of the input parameters are null references.</exception>
        /// <exception cref="ImaqException">Failed to setup an acquisition.</exception>
        /// <remarks>
        /// This method returns immediately. This method cannot be executed at the same time as <see cref="GrabSetup(bool)">GrabSetup</see> or
        /// <see cref="SequenceSetup(ImaqBufferCollection,uint[],bool)">SequenceSetup</see>
        /// . If the method is executed while an asynchronous acquisition is in progress, an exception is thrown.
        /// </remarks>
        [CLSCompliant(false)]
        public void SequenceSetupAsync(ImaqBufferCollection bufferList, uint[] skipCount, Object userState)
        {
            ValidateSessionHandle();

            if (bufferList == null)
                throw ExceptionBuilderBase.ArgumentNull("bufferList");

            bufferList.ValidateBufferCollectionHandle();

            // Every argument check runs on the caller's thread and throws from SequenceSetupAsync;
            // only the device setup moves to the work item.
            if (skipCount == null)
                throw ExceptionBuilderBase.ArgumentNull("skipCount");

            ImaqSequenceSetupAsyncState state = new ImaqSequenceSetupAsyncState(skipCount, bufferList, userState);
            ThreadPool.QueueUserWorkItem(SequenceSetupAsyncWorkItem, state);
        }

        /// <summary>
        /// Always starts the acquisition at once, because it passes true for startNow to the
        /// manager.
        /// </summary>
        private void SequenceSetupAsyncWorkItem(Object data)
        {
            Exception exception = null;
            ImaqSequenceSetupAsyncState state = (ImaqSequenceSetupAsyncState)data;

            try
            {
                lock (AcquisitionLockObject)
                {
                    // Recorded under the lock just as in the synchronous SequenceSetup.
                    _activeBufferList = state.BufferList;
                    ImaqSessionManager.SequenceSetup(_sessionHandle, state.BufferList, state.SkipCount, true);
                }
            }
            catch (Exception ex)
            {
                exception = ex;
            }
            finally
            {
                // Completion uses plain AsyncCompletedEventArgs, carrying only the error, a false
                // cancelled flag and the user state.
                AsyncCompletedEventArgs eventArgs = new AsyncCompletedEventArgs(exception, false, state.UserState);
                RaiseEvent<AsyncCompletedEventArgs>(SequenceSetupCompletedEventKey, eventArgs);
            }
        }

        /// <summary>
        /// Forwarder for SequenceSetupCompleted; it returns quietly once the session is closed.
        /// </summary>
        private void OnSequenceSetupCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (_sessionHandle == null) return;

            lock (SequenceSetupCompletedLockObject)
            {
                foreach (EventHandler<AsyncCompletedEventArgs> handler in _sequenceSetupCompletedEventHandlers.ToArray())
                {
                    handler(sender, e);
                }
            }
        }

        /// <summary>
        /// Raises the <see cref="NationalInstruments.Vision.Acquisition.Imaq.ImaqSession.SequenceSetupCompleted"/> event.
        /// </summary>
        /// <param name="eventArgs">An <see cref="AsyncCompletedEventArgs"/> that contains the event data.</param>
        protected virtual void OnSequenceSetupCompleted(AsyncCompletedEventArgs eventArgs)
        {
            ValidateSessionHandle();

            RaiseEvent<AsyncCompletedEventArgs>(SequenceSetupCompletedEventKey, eventArgs);
        }

        /// <summary>
        /// Raised when an asynchronous sequence setup completes.
        /// </summary>
        public event EventHandler<AsyncCompletedEventArgs> SequenceSetupCompleted
        {
            add
            {
                ValidateSessionHandle();

                lock (SequenceSetupCompletedLockObject)
                {
                    if (_sequenceSetupCompletedEventHandlers.Count == 0)
                    {
                        // Registered on the first subscriber only, as with the acquisition events.
                        _callbackManager.AddEventHandler(SequenceSetupCompletedEventKey, _sequenceSetupCompletedEventHandler);
                    }
                    _sequenceSetupCompletedEventHandlers.Add(value);
                }
            }
            remove
            {
                ValidateSessionHandle();

                lock (SequenceSetupCompletedLockObject)
                {
                    _sequenceSetupCompletedEventHandlers.Remove(value);
                    if (_sequenceSetupCompletedEventHandlers.Count == 0)
                    {
                        _callbackManager.RemoveEventHandler(SequenceSetupCompletedEventKey, _sequenceSetupCompletedEventHandler);
                    }
                }
            }
        }

        /// <summary>
        /// Starts the acquisition.
        /// </summary>
        /// <exception cref="ImaqException">Failed to start the acquisition.</exception>
        public void Start()
        {
            ValidateSessionHandle();

            // Only forwards to the manager; ActiveBufferList is left unchanged.
            ImaqSessionManager.Start(_sessionHandle);
        }

        /// <summary>
        /// Aborts the acquisition.
        /// </summary>
        /// <exception cref="ImaqException">Failed to abort the acquisition.</exception>
        public void Stop()
        {
            ValidateSessionHandle();

            // Stop does not clear ActiveBufferList either.
            ImaqSessionManager.Stop(_sessionHandle);
        }

        /// <summary>
        /// Asynchronously waits for a non-image based signal.
        /// </summary>
        /// <param name="descriptor">A type that specifies the types of signals on the interface.</param>
        /// <param name="timeout">The timeout in milliseconds. Must be greater than or equal to zero.</param>
        /// <exception cref="ArgumentNullException">One or more of the input parameters are null.</exception>
        /// <exception cref="ArgumentOutOfRangeException">One or more of the input parameters are invalid.</exception>
        /// <exception cref="ImaqException">Failed to setup an asynchronous wait.</exception>
        public void WaitForSignal(ImaqSignalEventDescriptor descriptor, int timeout)
        {
            ValidateSessionHandle();

            if (descriptor == null)
                throw ExceptionBuilderBase.ArgumentNull("descriptor");

            // A timeout of zero is accepted; only negative values are rejected.
            if (timeout < 0)
                throw ExceptionBuilderBase.ArgumentOutOfRange("timeout");

            // The descriptor and timeout go straight to the manager on the calling thread.
            ImaqSessionManager.WaitForSignal(_sessionHandle, descriptor, timeout);
        }

        /// <summary>
        /// Raised when a wait for a signal event completes.
        /// </summary>
        public event EventHandler<ImaqSignalEventArgs> SignalEventAcquired
        {
            add
            {
                ValidateSessionHandle();

                lock (SignalEventAcquiredLockObject)
                {
                    // Same add-once and remove-on-last rule as the other events.
                    if (_signalEventAcquiredEventHandlers.Count == 0)
                    {
                        _callbackManager.AddEventHandler(SignalEventAcquiredEventKey, _signalEventAcquiredEventHandler);
                    }
                    _signalEventAcquiredEventHandlers.Add(value);
                }
            }
            remove
            {
                ValidateSessionHandle();

                lock (SignalEventAcquiredLockObject)
                {
                    _signalEventAcquiredEventHandlers.Remove(value);
                    if (_signalEventAcquiredEventHandlers.Count == 0)
                    {
                        _callbackManager.RemoveEventHandler(SignalEventAcquiredEventKey, _signalEventAcquiredEventHandler);
                    }
                }
            }
        }

        /// <summary>
        /// Forwarder for SignalEventAcquired; it returns quietly after close and calls subscribers
        /// under this event's lock.
        /// </summary>
        private void OnSignalEventAcquired(object sender, ImaqSignalEventArgs e)
        {
            if (_sessionHandle == null) return;

            lock (SignalEventAcquiredLockObject)
            {
                foreach (EventHandler<ImaqSignalEventArgs> handler in _signalEventAcquiredEventHandlers.ToArray())
                {
                    handler(sender, e);
                }
            }
        }

        /// <summary>
        /// Raises the <see cref="NationalInstruments.Vision.Acquisition.Imaq.ImaqSession.SignalEventAcquired"/> event.
        /// </summary>
        /// <param name="eventArgs">An <see cref="ImaqSignalEventArgs"/> that contains the event data.</param>
        protected virtual void OnSignalEventAcquired(ImaqSignalEventArgs eventArgs)
        {
            // Entry point for derived classes; it goes through RaiseEvent and throws after close.
            ValidateSessionHandle();

            RaiseEvent<ImaqSignalEventArgs>(SignalEventAcquiredEventKey, eventArgs);
        }

        /// <summary>
        /// Resets the encoder position.
        /// </summary>
        /// <exception cref="ImaqException">Failed to reset the encoder position.</exception>
        public void ResetEncoderPosition()
        {
            ValidateSessionHandle();

            // Forwards to the manager with no extra state kept in this class.
            ImaqSessionManager.ResetEncoderPosition(_sessionHandle);
        }

        /// <summary>
        /// Checks to see if a continuous acquisition is running.
        /// </summary>
        /// <returns><see langword="true"/> if the acquisition is in a "running" state; otherwise, <see langword="false"/>.</returns>
        /// <exception cref="ImaqException">Failed to get the acquisition status.</exception>
        public bool GetStatus()
        {
            ValidateSessionHandle();

            // The running state comes straight from the manager; nothing is cached.
            return ImaqSessionManager.GetStatus(_sessionHandle);
        }

        /// <summary>
        /// Checks to see if a continuous acquisition is running, or tries to locate the last available valid buffer from which to acquire.
        /// </summary>
        /// <param name="bufferIndex">When <paramref name="bufferIndex"/> is returned with a valid value, the image is acquirable and <paramref name="bufferIndex"/> is the index for the image that can be acquired; otherwise, the image is not acquirable and <paramref name="bufferIndex"/> is zero.</param>
        /// <returns><see langword="true"/> if the acquisition is in a "running" state; otherwise, <see langword="false"/>.</returns>
        /// <exception cref="ImaqException">Failed to get the acquisition status.</exception>
        [CLSCompliant(false)]
        public bool GetStatus(out uint bufferIndex)
        {
            ValidateSessionHandle();

            // The out value comes straight from the manager with no check here.
            return ImaqSessionManager.GetStatus(_sessionHandle, out bufferIndex);
        }

        /// <summary>
        /// Returns the buffer size of the acquisition window.
        /// </summary>
        /// <returns>The buffer size of the acquisition window in bytes.</returns>
        /// <exception cref="ImaqException">Failed to get the buffer size of the session.</exception>
        [CLSCompliant(false)]
        public uint GetBufferSize()
        {
            ValidateSessionHandle();

            return ImaqSessionManager.GetBufferSize(_sessionHandle);
        }

        /// <summary>
        /// Creates a ROI from a given shape.
        /// </summary>
        /// <param name="fitMode">Specifies whether to use a bounding rectangle or enclosing rectangle.</param>
        /// <param name="roi">Defines the current region of interest in which the image is to be acquired expressed the signed 2D <see cref="RectangleContour"/>.</param>
        /// <exception cref="InvalidEnumArgumentException"><paramref name="fitMode"/> is not a valid value in <see cref="ImaqRoiFitMode"/>.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="roi"/> is a null reference.</exception>
        /// <exception cref="ImaqException">Failed to create the ROI.</exception>
        public RectangleContour FitRegionOfInterest(ImaqRoiFitMode fitMode, RectangleContour roi)
        {
            ValidateSessionHandle();

            // fitMode is checked before roi, so an invalid mode is reported even when roi is also
            // null.
            if (!Enum.IsDefined(typeof(ImaqRoiFitMode), fitMode))
                throw ExceptionBuilderBase.InvalidEnumArgument("fitMode", (int)fitMode, typeof(ImaqRoiFitMode));

            if (roi == null)
                throw ExceptionBuilderBase.ArgumentNull("roi");

            // The rectangle comes back from the manager; this method does not assign
            // RegionOfInterest.
            return ImaqSessionManager.FitRegionOfInterest(_sessionHandle, fitMode, roi);
        }

        /// <summary>
        /// Loads a user-defined 8-bit LUT onto the acquisition device.
        /// </summary>
        /// <param name="lutType">The specific channel to apply the LUT to.</param>
        /// <param name="lutArray">A user-defined 8-bit LUT.</param>
        /// <exception cref="InvalidEnumArgumentException"><paramref name="lutType"/> is not a valid value in <see cref="ImaqLookupTableType"/>.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="lutArray"/> is a null reference.</exception>
        /// <exception cref="VisionException">Failed to set the LUT.</exception>
        public void SetUserLookupTable(ImaqLookupTableType lutType, byte[] lutArray)
        {
            ValidateSessionHandle();

            // lutType is validated and lutArray is null-checked; the table length is not checked
            // in this class.
            if (!Enum.IsDefined(typeof(ImaqLookupTableType), lutType))
                throw ExceptionBuilderBase.InvalidEnumArgument("lutType", (int)lutType, typeof(ImaqLookupTableType));

            if (lutArray == null)
                throw ExceptionBuilderBase.ArgumentNull("lutArray");

            ImaqSessionManager.SetUserLookupTable(_sessionHandle, lutType, lutArray);
        }

        /// <summary>
        /// Loads a user-defined 16-bit LUT onto the acquisition device.
        /// </summary>
        /// <param name="lutType">The specific channel to apply the LUT to.</param>
        /// <param name="lutArray">A user-defined 16-bit LUT.</param>
        /// <exception cref="InvalidEnumArgumentException"><paramref name="lutType"/> is not a valid value in <see cref="ImaqLookupTableType"/>.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="lutArray"/> is a null reference.</exception>
        /// <exception cref="VisionException">Failed to set the LUT.</exception>
        public void SetUserLookupTable(ImaqLookupTableType lutType, short[] lutArray)
        {
            ValidateSessionHandle();

            // This 16-bit overload makes the same checks; only the element type passed to the
            // manager differs.
            if (!Enum.IsDefined(typeof(ImaqLookupTableType), lutType))
                throw ExceptionBuilderBase.InvalidEnumArgument("lutType", (int)lutType, typeof(ImaqLookupTableType));

            if (lutArray == null)
                throw ExceptionBuilderBase.ArgumentNull("lutArray");

            ImaqSessionManager.SetUserLookupTable(_sessionHandle, lutType, lutArray);
        }

        /// <summary>
        /// Calculates the LUTs required to convert a raw Bayer pixel value to a color value.
        /// </summary>
        /// <param name="redGain">Defines the gain for the red pixels.</param>
        /// <param name="greenGain">Defines the gain for the green pixels.</param>
        /// <param name="blueGain">Defines the gain for the blue pixels.</param>
        /// <param name="bitDepth">The bit depth of the Bayer encoded image Determines the size of the generated LUTs and the range of the pixel values. Valid values are 8, 10, 12, 14, and 16.</param>
        /// <param name="redLut">A buffer into which the calculated red LUT is inserted.</param>
        /// <param name="greenLut">A buffer into which the calculated green LUT is inserted.</param>
        /// <param name="blueLut">A buffer into which the calculated blue LUT is inserted.</param>
        /// <exception cref="ArgumentNullException">One or more of the input parameters are null.</exception>
        [CLSCompliant(false)]
        public static void CalculateBayerColorLut(Double redGain, Double greenGain, Double blueGain, UInt32 bitDepth, ref Int32[] redLut, ref Int32[] greenLut, ref Int32[] blueLut)
        {
            // Static, so no session is needed. Only the three tables are null-checked; the gains
            // and bitDepth go to the manager unchecked. Because the tables are passed by ref, the
            // manager may replace the caller's arrays.
            if (redLut == null)
                throw ExceptionBuilderBase.ArgumentNull("redLut");

            if (greenLut == null)
                throw ExceptionBuilderBase.ArgumentNull("greenLut");

            if (blueLut == null)
                throw ExceptionBuilderBase.ArgumentNull("blueLut");

            ImaqSessionManager.CalculateBayerColorLut(redGain, greenGain, blueGain, bitDepth, ref redLut, ref greenLut, ref blueLut);
        }

        /// <summary>
        /// Uses a Bayer image and LUTs to generate a color image.
        /// </summary>
        /// <param name="sourceImage">A <see cref="VisionImage"/> containing the Bayer encoded image to decode.</param>
        /// <param name="destinationImage">A <see cref="VisionImage"/> containing the resulting color image.</param>
        /// <param name="redLut">An LUT used on the red pixel values.</param>
        /// <param name="greenLut">An LUT used on the green pixel values.</param>
        /// <param name="blueLut">An LUT used on the blue pixel values.</param>
        /// <param name="bayerPattern">The type of Bayer encoding contained in the destinationPixelArray.</param>
        /// <exception cref="ArgumentNullException">One or more of the input parameters are null references.</exception>
        /// <exception cref="ArgumentException"><paramref name="sourceImage"/> is the wrong image type or <paramref name="destinationImage"/> is the wrong image type.</exception>
        /// <exception cref="VisionException">An unexpected error occurred.</exception>
        [CLSCompliant(false)]
        public static void DecodeBayerColorImage(VisionImage sourceImage, VisionImage destinationImage, int[] redLut, int[] greenLut, int[] blueLut, ImaqBayerPattern bayerPattern)
        {
            // Static. The checks run in a fixed order: source null, source type, destination null,
            // destination type, each table, then the pattern, and the first failure is reported.
            if (sourceImage == null)
                throw ExceptionBuilderBase.ArgumentNull("sourceImage");

            // The source must be U8, U16 or I16; every other type, colour types included, is
            // rejected.
            if (sourceImage.Type != ImageType.U8 && sourceImage.Type != ImageType.U16 && sourceImage.Type != ImageType.I16)
                throw ExceptionBuilder.InvalidSourceImageType();

            if (destinationImage == null)
                throw ExceptionBuilderBase.ArgumentNull("destinationImage");

            // The decoded output must go into an Rgb32 destination.
            if (destinationImage.Type != ImageType.Rgb32)
                throw ExceptionBuilder.InvalidDestinationImageType();

            if (redLut == null)
                throw ExceptionBuilderBase.ArgumentNull("redLut");

            if (greenLut == null)
                throw ExceptionBuilderBase.ArgumentNull("greenLut");

            if (blueLut == null)
                throw ExceptionBuilderBase.ArgumentNull("blueLut");

            if (!Enum.IsDefined(typeof(ImaqBayerPattern), bayerPattern))
                throw ExceptionBuilderBase.InvalidEnumArgument("bayerPattern", (int)bayerPattern, typeof(ImaqBayerPattern));

            ImaqSessionManager.DecodeBayerColorImage(sourceImage, destinationImage, redLut, greenLut, blueLut, bayerPattern);
        }

        /// <summary>
        /// Uses a Bayer pixel array and LUTs to generate a color pixel array.
        /// </summary>
        /// <param name="sourcePixelArray">A <see cref="PixelValue2D"/> containing the Bayer encoded image to decode.</param>
        /// <param name="destinationPixelArray">A <see cref="PixelValue2D"/> containing the resulting color image.</param>
        /// <param name="redLut">An LUT used on the red pixel values.</param>
        /// <param name="greenLut">An LUT used on the green pixel values.</param>
        /// <param name="blueLut">An LUT used on the blue pixel values.</param>
        /// <param name="bayerPattern">The type of Bayer encoding contained in the destinationPixelArray.</param>
        /// <exception cref="ArgumentNullException">One or more of the input parameters are null references.</exception>
        /// <exception cref="ArgumentException"><paramref name="sourcePixelArray"/> is the wrong image type or <paramref name="destinationPixelArray"/> is the wrong image type.</exception>
        /// <exception cref="VisionException">An unexpected error occurred.</exception>
        public static void DecodeBayerColorImage(PixelValue2D sourcePixelArray, PixelValue2D destinationPixelArray, int[] redLut, int[] greenLut, int[] blueLut, ImaqBayerPattern bayerPattern)
        {
            // Pixel-array version with the same check order, reading PixelType instead of Type.
            if (sourcePixelArray == null)
                throw ExceptionBuilderBase.ArgumentNull("sourcePixelArray");

            if (sourcePixelArray.PixelType != ImageType.U8 && sourcePixelArray.PixelType != ImageType.U16 && sourcePixelArray.PixelType != ImageType.I16)
                throw ExceptionBuilder.InvalidSourceImageType();

            if (destinationPixelArray == null)
                throw ExceptionBuilderBase.ArgumentNull("destinationPixelArray");

            if (destinationPixelArray.PixelType != ImageType.Rgb32)
                throw ExceptionBuilder.InvalidDestinationImageType();

            if (redLut == null)
                throw ExceptionBuilderBase.ArgumentNull("redLut");

            if (greenLut == null)
                throw ExceptionBuilderBase.ArgumentNull("greenLut");

            if (blueLut == null)
                throw ExceptionBuilderBase.ArgumentNull("blueLut");

            if (!Enum.IsDefined(typeof(ImaqBayerPattern), bayerPattern))
                throw ExceptionBuilderBase.InvalidEnumArgument("bayerPattern", (int)bayerPattern, typeof(ImaqBayerPattern));

            ImaqSessionManager.DecodeBayerColorImage(sourcePixelArray, destinationPixelArray, redLut, greenLut, blueLut, bayerPattern);
        }

        /// <summary>
        /// Provides a string representation of this instance.
        /// </summary>
        public override string ToString()
        {
            // Uses the runtime type name, so a derived session reports its own class, for example
            // "ImaqSession: Name=cam0" for an interface opened as cam0. It reads only the stored
            // name and so still works after close.
            return String.Format(CultureInfo.InvariantCulture, "{0}: Name={1}", GetType().Name, _interfaceName);
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Common raise path for every completion event. Holding CallbackLockObject for the whole
        /// dispatch keeps Dispose and a waiting Close from releasing the handles mid-raise. A
        /// closed session, or a key with no registered handler, makes it return without raising.
        /// </summary>
        internal void RaiseEvent<TEventArgs>(String eventKey, TEventArgs eventArgs) where TEventArgs : EventArgs
        {
            try
            {
                lock (CallbackLockObject)
                {
                    if (_sessionHandle == null) return;

                    if (_callbackManager.GetHandlerCount(eventKey) == 0) return;

                    // When SynchronizeCallbacks is true the manager's async raise is used,
                    // otherwise the plain raise; either way the private forwarder then calls the
                    // subscribers.
                    if (_callbackManager.SynchronizeCallbacks)
                    {
                        _callbackManager.RaiseGenericEventAsync<TEventArgs>(eventKey, this, eventArgs);
                    }
                    else
                    {
                        _callbackManager.RaiseGenericEvent<TEventArgs>(eventKey, this, eventArgs);
                    }
                }
            }
            catch (NullReferenceException)
            {
                throw ExceptionBuilder.SessionDisposed();
            }
        }

        /// <summary>
        /// Every validating member goes through this check; the session counts as open only while
        /// both handles are non-null.
        /// </summary>
        internal void ValidateSessionHandle()
        {
            if (_interfaceHandle == null || _sessionHandle == null)
                throw ExceptionBuilder.SessionDisposed();
        }

        /// <summary>
        /// Null is accepted, leaving creation to the caller. A non-null image must have exactly the
        /// session's current image type.
        /// </summary>
        internal void ValidateImage(VisionImage image)
        {
            if (image == null) return;

            if (image.Type != ImageType)
                throw ExceptionBuilder.ImageIncorrectType();
        }

        /// <summary>
        /// Null passes so that CreatePixelArray can allocate. Otherwise the required size is the
        /// session's ROI height and width, which costs two attribute reads.
        /// </summary>
        internal void ValidatePixelArray(PixelValue2D pixelArray)
        {
            if (pixelArray == null) return;

            ValidatePixelArray(pixelArray, Height, Width);
        }

        /// <summary>
        /// Check sized by roi, used by the pixel-array SnapArea. roi must not be null here, because
        /// its Height and Width are read with no check.
        /// </summary>
        internal void ValidatePixelArray(PixelValue2D pixelArray, RectangleContour roi)
        {
            if (pixelArray == null) return;

            ValidatePixelArray(pixelArray, (int)roi.Height, (int)roi.Width);
        }

        private void ValidatePixelArray(PixelValue2D pixelArray, int height, int width)
        {
            if (pixelArray == null) return;

            // The type must match exactly before any size is compared, so the switch below only
            // sees the session's image type.
            if (pixelArray.PixelType != ImageType)
                throw ExceptionBuilder.PixelArrayIncorrectType();

            // Dimension 0 holds rows and is compared with height; dimension 1 holds columns and is
            // compared with width. Larger arrays pass: for a 640 by 480 window, U8 arrays [480,
            // 640] and [500, 700] pass, while [479, 640] throws PixelArrayTooSmall.
            switch (pixelArray.PixelType)
            {
                case ImageType.U8:
                    if (pixelArray.U8.GetLength(0) < height || pixelArray.U8.GetLength(1) < width)
                        throw ExceptionBuilder.PixelArrayTooSmall();
                    break;
                case ImageType.U16:
                    if (pixelArray.U16.GetLength(0) < height || pixelArray.U16.GetLength(1) < width)
                        throw ExceptionBuilder.PixelArrayTooSmall();
                    break;
                case ImageType.I16:
                    if (pixelArray.I16.GetLength(0) < height || pixelArray.I16.GetLength(1) < width)
                        throw ExceptionBuilder.PixelArrayTooSmall();
                    break;
                case ImageType.Single:
                    if (pixelArray.Single.GetLength(0) < height || pixelArray.Single.GetLength(1) < width)
                        throw ExceptionBuilder.PixelArrayTooSmall();
                    break;
                case ImageType.Complex:
                    if (pixelArray.Complex.GetLength(0) < height || pixelArray.Complex.GetLength(1) < width)
                        throw ExceptionBuilder.PixelArrayTooSmall();
                    break;
                case ImageType.Rgb32:
                    if (pixelArray.Rgb32.GetLength(0) < height || pixelArray.Rgb32.GetLength(1) < width)
                        throw ExceptionBuilder.PixelArrayTooSmall();
                    break;
                case ImageType.RgbU64:
                    if (pixelArray.RgbU64.GetLength(0) < height || pixelArray.RgbU64.GetLength(1) < width)
                        throw ExceptionBuilder.PixelArrayTooSmall();
                    break;
                case ImageType.Hsl32:
                    if (pixelArray.Hsl32.GetLength(0) < height || pixelArray.Hsl32.GetLength(1) < width)
                        throw ExceptionBuilder.PixelArrayTooSmall();
                    break;
                // A pixel type outside these eight cases is rejected even though it matched the
                // session type.
                default:
                    throw ExceptionBuilder.UnknownPixelType();
            }
        }

        #endregion
    }
}
