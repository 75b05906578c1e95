/*
 * Wraps one driver session to run image acquisitions and read back the frames they produce.
 * Configure records a buffer list on the shared session and passes it to the driver. Acquire and
 * AcquireAsync both require that list, and AcquireAsync picks a single or a continuous completion
 * callback by scanning the list for a Loop command. When the driver calls back, the outcome
 * becomes an AsyncCompletedEventArgs that travels through RaiseEvent, the callback manager and
 * OnAcquireCompleted to each AcquireCompleted subscriber. Extract, Copy and CopyArea validate
 * their arguments and forward to the driver, clearing the top four bits of explicit buffer
 * numbers. The session's AcquisitionLockObject and CallbackLockObject keep buffer-list use and
 * event raising apart from reconfiguration and disposal.
 */
namespace NationalInstruments.Vision.Acquisition.Imaq
{
    #region Namespaces

    using System;
    using System.Collections.Generic;
    using System.ComponentModel;

    using NationalInstruments.Restricted;
    using NationalInstruments.Vision.Acquisition.Imaq.Internal;

    #endregion

    /// <summary>
    /// Represents an IMAQ acquisition instance.
    /// </summary>
    public sealed class ImaqAcquisition : IDisposable, ISupportSynchronizationContext
    {
        #region Private Constants

        /// <summary>
        /// Starting value for SynchronizeCallbacks, applied in the constructor. While it is true,
        /// RaiseEvent uses the callback manager's asynchronous raise instead of RaiseGenericEvent.
        /// </summary>
        private const bool DefaultSynchronizeCallbacks = true;

        /// <summary>
        /// Key under which the single internal dispatcher is registered with the callback manager.
        /// RaiseEvent counts handlers and raises by this same key, so the add and remove accessors
        /// and both driver callbacks must agree on it.
        /// </summary>
        private const string AcquireCompletedEventKey = "AcquireCompleted";
        #endregion

        #region Private Fields

        /// <summary>
        /// Shared session that supplies the driver handle, the active buffer list and the two lock
        /// objects. Nearly every public member validates its handle before calling the driver.
        /// </summary>
        private ImaqSession _session;

        /// <summary>
        /// The one delegate the callback manager knows about. Keeping it in a field means the add
        /// and remove accessors pass the same instance, so RemoveEventHandler matches what
        /// AddEventHandler registered.
        /// </summary>
        private EventHandler<AsyncCompletedEventArgs> _acquireCompletedEventHandler;
        /// <summary>
        /// Public subscribers, guarded by AcquireCompletedLockObject. The callback manager never
        /// sees these directly; OnAcquireCompleted walks this list in subscription order.
        /// Duplicates are allowed, so a handler added twice runs twice, and List.Remove drops only
        /// its first occurrence.
        /// </summary>
        private List<EventHandler<AsyncCompletedEventArgs>> _acquireCompletedEventHandlers;

        /// <summary>
        /// Guards the subscriber list and the register and unregister steps in the event accessors,
        /// separately from the session-wide locks.
        /// </summary>
        private readonly object AcquireCompletedLockObject = new object();

        /// <summary>
        /// Dispatches AcquireCompleted either directly or asynchronously, depending on
        /// SynchronizeCallbacks. Dispose(true) disposes it and sets it to null.
        /// </summary>
        private CallbackManager _callbackManager = null;

        /// <summary>
        /// Completion callback handed to the driver when no buffer uses the Loop command. Holding
        /// it in a field keeps the delegate alive as long as this object and passes the same
        /// instance on every AcquireAsync call.
        /// </summary>
        private ImaqAcquisitionEventHandler _singleAcquisitionDriverCallback;

        /// <summary>
        /// Completion callback used when some buffer loops. The value it returns to the driver is
        /// read from the flag below.
        /// </summary>
        private ImaqAcquisitionEventHandler _continuousAcquisitionDriverCallback;
        /// <summary>
        /// Decides whether the continuous callback returns 1 or 0. AcquireAsync sets it to true
        /// when it installs that callback. It is cleared when the last AcquireCompleted subscriber
        /// leaves, and on Dispose.
        /// </summary>
        private bool _continuousAcquisitionDriverCallbackInstalled;

        #endregion

        #region Constructors

        /// <summary>
        /// Builds all the callback plumbing up front so the event accessors and driver callbacks
        /// find it in place. The flag starts false because no continuous acquisition has been
        /// started yet.
        /// </summary>
        internal ImaqAcquisition(ImaqSession session)
        {
            _session = session;
            _callbackManager = new CallbackManager();
            _callbackManager.SynchronizeCallbacks = DefaultSynchronizeCallbacks;
            _acquireCompletedEventHandler = new EventHandler<AsyncCompletedEventArgs>(OnAcquireCompleted);
            _acquireCompletedEventHandlers = new List<EventHandler<AsyncCompletedEventArgs>>();

            _singleAcquisitionDriverCallback = new ImaqAcquisitionEventHandler(SingleAcquireCompletedDriverCallback);
            _continuousAcquisitionDriverCallback = new ImaqAcquisitionEventHandler(ContinuousAcquireCompletedDriverCallback);
            _continuousAcquisitionDriverCallbackInstalled = false;
        }

        #endregion

        #region IDisposable
        /// <summary>
        /// Releases all the resources used by this object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the unmanaged resources used by this object, and optionally disposes of the managed resources.
        /// </summary>
        /// <param name="disposing">
        /// Specifies whether to release both managed and unmanaged resources. 
        ///     <para><see langword="true"/> to release both managed and unmanaged resources; </para>
        ///     <para><see langword="false"/> to release only unmanaged resources</para>.
        /// </param>
        private void Dispose(bool disposing)
        {
            // Holding the session's callback lock means disposal cannot interleave with
            // RaiseEvent, which takes the same lock while it checks and uses the callback manager.
            lock (_session.CallbackLockObject)
            {
                // The callback manager is managed state, so it is released only on the disposing
                // path. Setting it to null lets a repeated Dispose skip it.
                if (disposing)
                {
                    if (_callbackManager != null)
                    {
                        _callbackManager.Dispose();
                        _callbackManager = null;
                    }
                }

                // Cleared on every path, so a continuous callback that arrives after disposal
                // returns 0 to the driver.
                _continuousAcquisitionDriverCallbackInstalled = false;
            }
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets a value indicating whether callbacks made by this session are synchronized.
        /// This property configures the value of the <see cref="ISupportSynchronizationContext.SynchronizeCallbacks"/> 
        /// property for this instance.
        /// </summary>
        public bool SynchronizeCallbacks
        {
            get
            {
                // Both accessors require a live session handle and then delegate to the callback
                // manager, which is where the setting is stored.
                _session.ValidateSessionHandle();
                return _callbackManager.SynchronizeCallbacks;
            }
            set
            {
                _session.ValidateSessionHandle();
                _callbackManager.SynchronizeCallbacks = value;
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Configures an acquisition before it begins.
        /// </summary>
        /// <param name="bufferList">The list of buffers used during an acquisition.</param>
        /// <exception cref="ArgumentNullException">
        /// Thrown when  <paramref name="bufferList"/> is a null reference (Nothing in Visual Basic). 
        /// </exception>
        public void Configure(ImaqBufferCollection bufferList)
        {
            // The session handle is checked first, then the argument, then the collection's own
            // handle, so a closed session is reported before a bad argument.
            _session.ValidateSessionHandle();

            if (bufferList == null)
                throw ExceptionBuilderBase.ArgumentNull("bufferList");

            bufferList.ValidateBufferCollectionHandle();

            // Taken so that Extract, which indexes ActiveBufferList under the same lock, never
            // sees the list swapped partway through.
            lock (_session.AcquisitionLockObject)
            {
                // Recorded before the driver call. Acquire, AcquireAsync and Extract read this
                // reference to tell whether a configuration exists and to map driver indices back
                // to ImaqBuffer objects.
                _session.ActiveBufferList = bufferList;
                ImaqSessionManager.ConfigureAcquisition(_session.Handle, bufferList);
            }
        }


        /// <summary>
        /// Starts an acquisition. Configure the acquisition before calling this method. 
        ///     <para>Use <see cref="Extract(uint, out uint)"/> or <see cref="Extract(ImaqSpecialBuffer, out uint)"/> to
        ///     retrieve images from the acquisition. </para>
        /// </summary>
        /// <exception cref="InvalidOperationException">
        /// No buffers are configured. 
        ///     <para>-or-</para>
        ///     <para>The IMAQ driver was not able to apply some attributes to the acquisition.</para>
        /// </exception>
        public void Acquire()
        {
            _session.ValidateSessionHandle();

            // A null list means no list has been stored by Configure, and the driver is not
            // called.
            if (_session.ActiveBufferList == null)
                throw ExceptionBuilder.NoBufferListConfigured();

            _session.ActiveBufferList.ValidateBufferCollectionHandle();

            // Blocking start passed straight to the driver. Unlike AcquireAsync, it takes no lock
            // and installs no completion callback.
            ImaqSessionManager.Acquire(_session.Handle);
        }

        /// <summary>
        /// Initiates an acquisition. Configure the acquisition prior to calling this method.
        ///     <para>When the acquisition completes, the <see cref="AcquireCompleted"/> event is executed.</para>
        /// </summary>
        public void AcquireAsync()
        {
            _session.ValidateSessionHandle();

            if (_session.ActiveBufferList == null)
                throw ExceptionBuilder.NoBufferListConfigured();

            _session.ActiveBufferList.ValidateBufferCollectionHandle();

            // The scan and the driver start both happen under the acquisition lock, so Configure
            // cannot replace the list between choosing the callback and starting.
            lock (_session.AcquisitionLockObject)
            {
                bool usesLoopCommand = false;

                // A single Loop buffer anywhere in the list makes the whole acquisition
                // continuous. For example, a list whose last buffer loops selects the continuous
                // callback even if the other buffers use other commands.
                foreach (ImaqBuffer buffer in _session.ActiveBufferList)
                {
                    if (buffer.Command == ImaqBufferCommand.Loop)
                    {
                        usesLoopCommand = true;
                        break;
                    }
                }

                if (usesLoopCommand)
                {
                    // Set before the driver call so that the continuous callback, if it fires at
                    // once, already returns 1.
                    _continuousAcquisitionDriverCallbackInstalled = true;
                    ImaqSessionManager.AcquireAsync(_session.Handle, _continuousAcquisitionDriverCallback);
                }
                else
                {
                    // With no looping buffer the single callback is used, and it always returns 0
                    // to the driver. The continuous flag is left as it was.
                    ImaqSessionManager.AcquireAsync(_session.Handle, _singleAcquisitionDriverCallback);
                }
            }
        }

        #endregion

        /// <summary>
        /// Occurs when an asynchronous acquisition is complete.
        /// <seealso cref="AcquireAsync"/>.
        /// </summary>
        public event EventHandler<AsyncCompletedEventArgs> AcquireCompleted
        {
            add
            {
                // Validating first means that subscribing on a closed session throws instead of
                // silently storing a handler.
                _session.ValidateSessionHandle();

                lock (AcquireCompletedLockObject)
                {
                    // Only the first subscriber registers the internal dispatcher, so the manager
                    // holds one handler for this key however many public subscribers exist. For
                    // example, three subscriptions cause one AddEventHandler call.
                    if (_acquireCompletedEventHandlers.Count == 0)
                    {
                        _callbackManager.AddEventHandler(AcquireCompletedEventKey,
                            _acquireCompletedEventHandler);
                    }
                    _acquireCompletedEventHandlers.Add(value);
                }
            }
            remove
            {
                _session.ValidateSessionHandle();

                lock (AcquireCompletedLockObject)
                {
                    // Removing a handler that was never added leaves the list unchanged, but the
                    // count check below still runs.
                    _acquireCompletedEventHandlers.Remove(value);

                    if (_acquireCompletedEventHandlers.Count == 0)
                    {
                        // Once the last subscriber is gone the dispatcher is unregistered, so
                        // RaiseEvent finds zero handlers and returns early. Clearing the flag
                        // makes the next continuous callback return 0.
                        _callbackManager.RemoveEventHandler(AcquireCompletedEventKey,
                            _acquireCompletedEventHandler);

                        // At this point, we won't be needing the continuous driver callback installed
                        _continuousAcquisitionDriverCallbackInstalled = false;
                    }
                }
            }
        }
        /// <summary>
        /// The dispatcher that the callback manager invokes. It fans one completion out to each
        /// public subscriber.
        /// </summary>
        private void OnAcquireCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // Skips dispatch entirely once the session no longer has a handle.
            if (_session.Handle == null)
                return;

            // Handlers run while the subscriber lock is held, so an add or remove from another
            // thread waits until every handler has returned. They run from a copy of the list, so
            // a handler may unsubscribe itself.
            lock (AcquireCompletedLockObject)
            {
                foreach (EventHandler<AsyncCompletedEventArgs> handler in _acquireCompletedEventHandlers.ToArray())
                {
                    handler(sender, e);
                }
            }
        }

        /// <summary>
        /// Driver completion callback for non-looping acquisitions. The driver's err code is
        /// checked only to capture the resulting exception: whatever CheckErrorAndThrow throws
        /// becomes AsyncCompletedEventArgs.Error instead of escaping into the driver.
        /// </summary>
        private uint SingleAcquireCompletedDriverCallback(uint sessionHandle, int err, int signal, IntPtr userdata)
        {
            Exception exceptionInCallback = null;
            try
            {
                ExceptionBuilder.CheckErrorAndThrow(err);
            }
            catch (Exception exception)
            {
                exceptionInCallback = exception;
            }
            finally
            {
                // Placed in finally so that subscribers are notified whether or not the status was
                // an error. Cancelled is always false and no user state is carried.
                AsyncCompletedEventArgs asyncCompletedEventArgs =
                    new AsyncCompletedEventArgs(exceptionInCallback, false, null);
                RaiseEvent<AsyncCompletedEventArgs>(
                  AcquireCompletedEventKey, asyncCompletedEventArgs);
            }
            // Always returns 0 to the driver, unlike the continuous callback.
            return 0;
        }

        /// <summary>
        /// Uses the same error capture and notification as the single callback; only the return
        /// value differs.
        /// </summary>
        private uint ContinuousAcquireCompletedDriverCallback(
            uint sessionHandle, int err, int signal, IntPtr userdata)
        {
            Exception exceptionInCallback = null;
            try
            {
                ExceptionBuilder.CheckErrorAndThrow(err);
            }
            catch (Exception exception)
            {
                exceptionInCallback = exception;
            }
            finally
            {
                AsyncCompletedEventArgs asyncCompletedEventArgs =
                    new AsyncCompletedEventArgs(exceptionInCallback, false, null);
                RaiseEvent<AsyncCompletedEventArgs>(
                  AcquireCompletedEventKey, asyncCompletedEventArgs);
            }
            // Returns 1 while the continuous flag is set, and 0 once the last subscriber has left
            // or the object was disposed. The flag is read after the event has been raised.
            return _continuousAcquisitionDriverCallbackInstalled ? 1U : 0U;
        }

        /// <summary>
        /// Halts an acquisition.
        /// </summary>
        /// <returns>
        /// The status code returned by the operation.
        /// </returns>
        [CLSCompliant(false)]
        public uint Abort()
        {
            // Passes the driver's status code back unchanged. Only a live handle is needed, not a
            // configured buffer list.
            _session.ValidateSessionHandle();
            return ImaqSessionManager.Abort(_session.Handle);
        }

        /// <summary>
        /// Extracts an image from an acquisition.
        /// </summary>
        /// <param name="bufferNumber">The buffer number of the image to extract.</param>
        /// <param name="extractedNumber">On return, contains the four most significant bytes for the actual buffer number that was extracted from the Signal Conditioning eXtensions (SCXI) or External Off the Shelf (EOS) module.</param>
        /// <returns>
        /// The image buffer as an <see cref="ImaqBuffer"/>.
        /// </returns>
        [CLSCompliant(false)]
        public ImaqBuffer Extract(uint bufferNumber, out uint extractedNumber)
        {
            _session.ValidateSessionHandle();

            if (_session.ActiveBufferList == null)
                throw ExceptionBuilder.NoBufferListConfigured();

            _session.ActiveBufferList.ValidateBufferCollectionHandle();

            int bufferIndex;
            lock (_session.AcquisitionLockObject)
            {
                // Keeps only the low 28 bits before calling the driver. For example, 0x10000003 is
                // sent as 3, and 0x0000000A stays 10.
                uint maskedBuffer = bufferNumber & 0x0FFFFFFF;
                // The driver reports the position of the extracted buffer through bufferIndex.
                // That index picks the matching object from the configured list, so the caller
                // gets back one of its own ImaqBuffer instances.
                extractedNumber = ImaqSessionManager.Extract(_session.Handle, maskedBuffer, out bufferIndex);
                return _session.ActiveBufferList[bufferIndex];
            }
        }
        /// <summary>
        /// Extracts an image from an acquisition.
        /// </summary>
        /// <param name="requestedBuffer">One of the <see cref="ImaqSpecialBuffer"/> values that specifies the next available, current, or last completed buffer.</param>
        /// <param name="extractedNumber">On return, contains the four most significant bytes for the actual buffer number that was extracted from the Signal Conditioning eXtensions (SCXI) or External Off the Shelf (EOS) module.</param>
        /// <returns>
        /// The image buffer as an <see cref="ImaqBuffer"/>.
        /// </returns>
        /// <exception cref="ArgumentException">Thrown when <paramref name="requestedBuffer"/> is not one of the <see cref="ImaqSpecialBuffer"/> values.</exception>
        [CLSCompliant(false)]
        public ImaqBuffer Extract(ImaqSpecialBuffer requestedBuffer, out uint extractedNumber)
        {
            _session.ValidateSessionHandle();

            if (_session.ActiveBufferList == null)
                throw ExceptionBuilder.NoBufferListConfigured();

            _session.ActiveBufferList.ValidateBufferCollectionHandle();

            // Enum.IsDefined rejects any value that is not a declared member. The rejected value
            // is passed to the exception builder as an int.
            if (!Enum.IsDefined(typeof(ImaqSpecialBuffer), requestedBuffer))
                throw ExceptionBuilderBase.InvalidEnumArgument(
                    "requestedBuffer", (int)requestedBuffer, typeof(ImaqSpecialBuffer));

            int bufferIndex;
            lock (_session.AcquisitionLockObject)
            {
                // The special value is sent to the driver unmasked, unlike explicit buffer
                // numbers.
                extractedNumber = ImaqSessionManager.Extract(_session.Handle, (uint)requestedBuffer, out bufferIndex);
                // For None the driver is still called and extractedNumber is still filled in, but
                // no buffer object is returned.
                if (requestedBuffer == ImaqSpecialBuffer.None)
                    return null;
                return _session.ActiveBufferList[bufferIndex];
            }
        }
        /// <summary>
        /// Extracts an image or specified area from an acquisition.
        /// </summary>
        /// <param name="bufferNumber">The buffer number of the image to extract.</param>
        /// <param name="roi">The region of the image to extract. The width and height of the extracted region must equal the width and height of the image buffer.</param>
        /// <param name="overwriteMode">One of the <see cref="ImaqOverwriteMode"/> values specifying how existing pixel values in the image parameter are handled.</param>
        /// <param name="image">A <see cref="VisionImage"/> object that stores the extracted image.</param>
        /// <returns>
        /// The value returned by this function depends on the scanning mode of the acquisition. 
        ///     <para>- If the scanning mode is Area, then the function returns the number of the buffer that was extracted from. If the scanning mode is SCXI, then the four most significant bytes of the return value are the actual buffer number that was extracted from the SCXI module.</para> 
        ///     <para>- If the scanning mode is Line Grab and the camera file has no line or frame trigger, then the function returns the number of the line that was extracted. If the camera file uses a line or frame trigger, then because the function returns the total number of lines acquired since the last trigger.</para> 
        ///     <para>- If the scanning mode is Profile, then the function returns the number of the profile that was extracted (because each profile is a one-dimensional array, one profile is equivalent to one line).</para>
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// Thrown when <paramref name="image"/> is a null reference (Nothing in Visual Basic). 
        ///     <para>-or-</para>
        ///     <para>Thrown when <paramref name="roi"/> is a null reference (Nothing in Visual Basic). 
        ///</para>
        /// </exception>
        /// <exception cref="ArgumentException">
        /// Thrown when <paramref name="overwriteMode"/> is not one of the <see cref="ImaqOverwriteMode"/> values.
        /// </exception>
        [CLSCompliant(false)]
        public uint CopyArea(uint bufferNumber, RectangleContour roi, ImaqOverwriteMode overwriteMode, VisionImage image)
        {
            // Checks run in the order session, roi, overwriteMode, image, then the session's image
            // check, so the first failing argument decides which exception is thrown.
            _session.ValidateSessionHandle();

            if (roi == null)
                throw ExceptionBuilderBase.ArgumentNull("roi");

            if (!Enum.IsDefined(typeof(ImaqOverwriteMode), overwriteMode))
                throw ExceptionBuilderBase.InvalidEnumArgument(
                    "overwriteMode", (int)overwriteMode, typeof(ImaqOverwriteMode));

            if (image == null)
                throw ExceptionBuilderBase.ArgumentNull("image");

            // The session checks the destination image before the driver writes into it.
            _session.ValidateImage(image);

            // Uses the same 28-bit mask as Extract. The driver's return value is passed back
            // unchanged.
            uint maskedBuffer = bufferNumber & 0x0FFFFFFF;
            return ImaqSessionManager.CopyArea(_session.Handle, maskedBuffer, roi, overwriteMode, image);
        }

        /// <summary>
        /// Extracts an image or specified area from an acquisition.
        /// </summary>
        /// <param name="requestedBuffer">One of the <see cref="ImaqSpecialBuffer"/> values specifying the next available, current, or last completed buffer.</param>
        /// <param name="roi">The region of the image to extract. The width and height of the extracted region must equal the width and height of the image buffer.</param>
        /// <param name="overwriteMode">One of the <see cref="ImaqOverwriteMode"/> values specifying how existing pixel values in the image parameter are handled.</param>
        /// <param name="image">A <see cref="VisionImage"/> object that stores the extracted image.</param>
        /// <returns>The value returned by this function depends on the scanning mode of the acquisition. 
        ///     <para>- If the scanning mode is Area, then the function returns the number of the buffer that was extracted from. If the scanning mode is SCXI, then the four most significant bytes of the return value are the actual buffer number that was extracted from the SCXI module.</para> 
        ///     <para>- If the scanning mode is Line Grab and the camera file has no line or frame trigger, then the function returns the number of the line that was extracted. If the camera file uses a line or frame trigger, then because the function returns the total number of lines acquired since the last trigger.</para> 
        ///     <para>- If the scanning mode is Profile, then the function returns the number of the profile that was extracted (because each profile is a one-dimensional array, one profile is equivalent to one line).</para>
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// Thrown when <paramref name="image"/> is a null reference (Nothing in Visual Basic). 
        ///     <para>-or-</para>
        ///     <para>Thrown when <paramref name="roi"/> is a null reference (Nothing in Visual Basic). 
        ///</para>
        /// </exception>
        /// <exception cref="ArgumentException">
        /// Thrown when <paramref name="requestedBuffer"/> is not one of the <see cref="ImaqSpecialBuffer"/> values 
        ///     <para>-or-</para>
        ///     <para>Thrown when <paramref name="overwriteMode"/> is not one of the <see cref="ImaqOverwriteMode"/> values.
        /// </para>
        /// </exception>
        [CLSCompliant(false)]
        public uint CopyArea(ImaqSpecialBuffer requestedBuffer, RectangleContour roi, ImaqOverwriteMode overwriteMode, VisionImage image)
        {
            // The special-buffer overloads check requestedBuffer before roi, so if both the enum
            // and roi are bad, the enum error is reported.
            _session.ValidateSessionHandle();

            if (!Enum.IsDefined(typeof(ImaqSpecialBuffer), requestedBuffer))
                throw ExceptionBuilderBase.InvalidEnumArgument(
                    "requestedBuffer", (int)requestedBuffer, typeof(ImaqSpecialBuffer));

            if (roi == null)
                throw ExceptionBuilderBase.ArgumentNull("roi");

            if (!Enum.IsDefined(typeof(ImaqOverwriteMode), overwriteMode))
                throw ExceptionBuilderBase.InvalidEnumArgument(
                    "overwriteMode", (int)overwriteMode, typeof(ImaqOverwriteMode));

            if (image == null)
                throw ExceptionBuilderBase.ArgumentNull("image");

            _session.ValidateImage(image);

            // Special values reach the driver as their raw uint value, without masking.
            return ImaqSessionManager.CopyArea(_session.Handle, (uint)requestedBuffer, roi, overwriteMode, image);
        }

        /// <summary>
        /// Extracts an image or specified area from an acquisition.
        /// </summary>
        /// <param name="bufferNumber">The buffer number of the image to extract.</param>
        /// <param name="roi">The region of the image to extract. The width and height of the extracted region must equal the width and height of the image buffer.</param>
        /// <param name="overwriteMode">One of the <see cref="ImaqOverwriteMode"/> values specifying how existing pixel values in the image parameter are handled.</param>
        /// <param name="pixelArray">A <see cref="PixelValue2D"/> object that stores the extracted image.</param>
        /// <returns>
        /// The value returned by this function depends on the scanning mode of the acquisition. 
        ///     <para>- If the scanning mode is Area, then the function returns the number of the buffer that was extracted from. If the scanning mode is SCXI, then the four most significant bytes of the return value are the actual buffer number that was extracted from the SCXI module.</para> 
        ///     <para>- If the scanning mode is Line Grab and the camera file has no line or frame trigger, then the function returns the number of the line that was extracted. If the camera file uses a line or frame trigger, then because the function returns the total number of lines acquired since the last trigger.</para> 
        ///     <para>- If the scanning mode is Profile, then the function returns the number of the profile that was extracted (because each profile is a one-dimensional array, one profile is equivalent to one line).</para>
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// Thrown when <paramref name="pixelArray"/> is a null reference (Nothing in Visual Basic). 
        ///     <para>-or-</para>
        ///     <para>Thrown when <paramref name="roi"/> is a null reference (Nothing in Visual Basic). 
        ///</para>
        /// </exception>
        /// <exception cref="ArgumentException">
        /// Thrown when <paramref name="overwriteMode"/> is not one of the <see cref="ImaqOverwriteMode"/> values.
        /// </exception>
        [CLSCompliant(false)]
        public uint CopyArea(uint bufferNumber, RectangleContour roi, ImaqOverwriteMode overwriteMode, PixelValue2D pixelArray)
        {
            _session.ValidateSessionHandle();

            if (roi == null)
                throw ExceptionBuilderBase.ArgumentNull("roi");

            if (!Enum.IsDefined(typeof(ImaqOverwriteMode), overwriteMode))
                throw ExceptionBuilderBase.InvalidEnumArgument(
                    "overwriteMode", (int)overwriteMode, typeof(ImaqOverwriteMode));

            if (pixelArray == null)
                throw ExceptionBuilderBase.ArgumentNull("pixelArray");

            // Unlike the Copy overloads, this validates the pixel array against roi, because only
            // the region is written.
            _session.ValidatePixelArray(pixelArray, roi);

            uint maskedBuffer = bufferNumber & 0x0FFFFFFF;
            return ImaqSessionManager.CopyArea(_session.Handle, maskedBuffer, roi, overwriteMode, pixelArray);
        }

        /// <summary>
        /// Extracts an image or specified area from an acquisition.
        /// </summary>
        /// <param name="requestedBuffer">One of the <see cref="ImaqSpecialBuffer"/> values specifying the next available, current, or last completed buffer.</param>
        /// <param name="roi">The region of the image to extract. The width and height of the extracted region must equal the width and height of the image buffer.</param>
        /// <param name="overwriteMode">One of the <see cref="ImaqOverwriteMode"/> values specifying how existing pixel values in the image parameter are handled.</param>
        /// <param name="pixelArray">A <see cref="PixelValue2D"/> object that stores the extracted image.</param>
        /// <returns>
        /// The value returned by this function depends on the scanning mode of the acquisition. 
        ///     <para>- If the scanning mode is Area, then the function returns the number of the buffer that was extracted from. If the scanning mode is SCXI, then the four most significant bytes of the return value are the actual buffer number that was extracted from the SCXI module.</para> 
        ///     <para>- If the scanning mode is Line Grab and the camera file has no line or frame trigger, then the function returns the number of the line that was extracted. If the camera file uses a line or frame trigger, then because the function returns the total number of lines acquired since the last trigger.</para> 
        ///     <para>- If the scanning mode is Profile, then the function returns the number of the profile that was extracted (because each profile is a one-dimensional array, one profile is equivalent to one line).</para>
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// Thrown when <paramref name="pixelArray"/> is a null reference (Nothing in Visual Basic). 
        ///     <para>-or-</para>
        ///     <para>Thrown when <paramref name="roi"/> is a null reference (Nothing in Visual Basic). 
        ///</para>
        /// </exception>
        /// <exception cref="ArgumentException">
        /// Thrown when <paramref name="requestedBuffer"/> is not one of the <see cref="ImaqSpecialBuffer"/> values 
        ///     <para>-or-</para>
        ///     <para>Thrown when <paramref name="overwriteMode"/> is not one of the <see cref="ImaqOverwriteMode"/> values.
        /// </para>
        /// </exception>
        [CLSCompliant(false)]
        public uint CopyArea(ImaqSpecialBuffer requestedBuffer, RectangleContour roi, ImaqOverwriteMode overwriteMode, PixelValue2D pixelArray)
        {
            _session.ValidateSessionHandle();

            if (!Enum.IsDefined(typeof(ImaqSpecialBuffer), requestedBuffer))
                throw ExceptionBuilderBase.InvalidEnumArgument(
                    "requestedBuffer", (int)requestedBuffer, typeof(ImaqSpecialBuffer));

            if (roi == null)
                throw ExceptionBuilderBase.ArgumentNull("roi");

            if (!Enum.IsDefined(typeof(ImaqOverwriteMode), overwriteMode))
                throw ExceptionBuilderBase.InvalidEnumArgument(
                    "overwriteMode", (int)overwriteMode, typeof(ImaqOverwriteMode));

            if (pixelArray == null)
                throw ExceptionBuilderBase.ArgumentNull("pixelArray");

            // Uses the same roi-aware pixel array check as the buffer-number overload.
            _session.ValidatePixelArray(pixelArray, roi);

            return ImaqSessionManager.CopyArea(_session.Handle, (uint)requestedBuffer, roi, overwriteMode, pixelArray);
        }

        /// <summary>
        /// Extracts an image or specified area from an acquisition.
        /// </summary>
        /// <param name="bufferNumber">The buffer number of the image to extract.</param>
        /// <param name="overwriteMode">One of the <see cref="ImaqOverwriteMode"/> values specifying how existing pixel values in the image parameter are handled.</param>
        /// <param name="image">A <see cref="VisionImage"/> object that stores the extracted image.</param>
        /// <returns>
        /// The value returned by this function depends on the scanning mode of the acquisition. 
        ///     <para>- If the scanning mode is Area, then the function returns the number of the buffer that was extracted from. If the scanning mode is SCXI, then the four most significant bytes of the return value are the actual buffer number that was extracted from the SCXI module.</para> 
        ///     <para>- If the scanning mode is Line Grab and the camera file has no line or frame trigger, then the function returns the number of the line that was extracted. If the camera file uses a line or frame trigger, then because the function returns the total number of lines acquired since the last trigger.</para> 
        ///     <para>- If the scanning mode is Profile, then the function returns the number of the profile that was extracted (because each profile is a one-dimensional array, one profile is equivalent to one line).</para>
        /// </returns>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="image"/> is a null reference (Nothing in Visual Basic).</exception>
        /// <exception cref="ArgumentException">Thrown when <paramref name="overwriteMode"/> is not one of the <see cref="ImaqOverwriteMode"/> values.</exception>
        [CLSCompliant(false)]
        public uint Copy(uint bufferNumber, ImaqOverwriteMode overwriteMode, VisionImage image)
        {
            // The whole-buffer form of CopyArea. It makes the same checks except for roi, applies
            // the same masking and passes the driver's return through.
            _session.ValidateSessionHandle();

            if (!Enum.IsDefined(typeof(ImaqOverwriteMode), overwriteMode))
                throw ExceptionBuilderBase.InvalidEnumArgument(
                    "overwriteMode", (int)overwriteMode, typeof(ImaqOverwriteMode));

            if (image == null)
                throw ExceptionBuilderBase.ArgumentNull("image");

            _session.ValidateImage(image);

            uint maskedBuffer = bufferNumber & 0x0FFFFFFF;
            return ImaqSessionManager.Copy(_session.Handle, maskedBuffer, overwriteMode, image);
        }
        /// <summary>
        /// Extracts an image or specified area from an acquisition.
        /// </summary>
        /// <param name="requestedBuffer">One of the <see cref="ImaqSpecialBuffer"/> values specifying the next available, current, or last completed buffer.</param>
        /// <param name="overwriteMode">One of the <see cref="ImaqOverwriteMode"/> values specifying how existing pixel values in the image parameter are handled.</param>
        /// <param name="image">A <see cref="VisionImage"/> object that stores the extracted image.</param>
        /// <returns>
        /// The value returned by this function depends on the scanning mode of the acquisition. 
        ///     <para>- If the scanning mode is Area, then the function returns the number of the buffer that was extracted from. If the scanning mode is SCXI, then the four most significant bytes of the return value are the actual buffer number that was extracted from the SCXI module.</para> 
        ///     <para>- If the scanning mode is Line Grab and the camera file has no line or frame trigger, then the function returns the number of the line that was extracted. If the camera file uses a line or frame trigger, then because the function returns the total number of lines acquired since the last trigger.</para> 
        ///     <para>- If the scanning mode is Profile, then the function returns the number of the profile that was extracted (because each profile is a one-dimensional array, one profile is equivalent to one line).</para>
        /// </returns>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="image"/> is a null reference (Nothing in Visual Basic).</exception>
        /// <exception cref="ArgumentException">Thrown when <paramref name="requestedBuffer"/> is not one of the <see cref="ImaqSpecialBuffer"/> values. 
        ///     <para>-or-</para>
        ///     <para>Thrown when <paramref name="overwriteMode"/> is not one of the <see cref="ImaqOverwriteMode"/> values.</para>
        /// </exception>
        [CLSCompliant(false)]
        public uint Copy(ImaqSpecialBuffer requestedBuffer, ImaqOverwriteMode overwriteMode, VisionImage image)
        {
            _session.ValidateSessionHandle();

            if (!Enum.IsDefined(typeof(ImaqSpecialBuffer), requestedBuffer))
                throw ExceptionBuilderBase.InvalidEnumArgument(
                    "requestedBuffer", (int)requestedBuffer, typeof(ImaqSpecialBuffer));

            if (!Enum.IsDefined(typeof(ImaqOverwriteMode), overwriteMode))
                throw ExceptionBuilderBase.InvalidEnumArgument(
                    "overwriteMode", (int)overwriteMode, typeof(ImaqOverwriteMode));

            if (image == null)
                throw ExceptionBuilderBase.ArgumentNull("image");

            _session.ValidateImage(image);

            return ImaqSessionManager.Copy(_session.Handle, (uint)requestedBuffer, overwriteMode, image);
        }

        /// <summary>
        /// Extracts an image or specified area from an acquisition.
        /// </summary>
        /// <param name="bufferNumber">The buffer number of the image to extract.</param>
        /// <param name="overwriteMode">One of the <see cref="ImaqOverwriteMode"/> values specifying how existing pixel values in the image parameter are handled.</param>
        /// <param name="pixelArray">A <see cref="PixelValue2D"/> object that stores the extracted image.</param>
        /// <returns>
        /// The value returned by this function depends on the scanning mode of the acquisition. 
        ///     <para>- If the scanning mode is Area, then the function returns the number of the buffer that was extracted from. If the scanning mode is SCXI, then the four most significant bytes of the return value are the actual buffer number that was extracted from the SCXI module.</para> 
        ///     <para>- If the scanning mode is Line Grab and the camera file has no line or frame trigger, then the function returns the number of the line that was extracted. If the camera file uses a line or frame trigger, then because the function returns the total number of lines acquired since the last trigger.</para> 
        ///     <para>- If the scanning mode is Profile, then the function returns the number of the profile that was extracted (because each profile is a one-dimensional array, one profile is equivalent to one line).</para>
        /// </returns>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="pixelArray"/> is a null reference (Nothing in Visual Basic).</exception>
        /// <exception cref="ArgumentException">Thrown when <paramref name="overwriteMode"/> is not one of the <see cref="ImaqOverwriteMode"/> values.</exception>
        [CLSCompliant(false)]
        public uint Copy(uint bufferNumber, ImaqOverwriteMode overwriteMode, PixelValue2D pixelArray)
        {
            _session.ValidateSessionHandle();

            if (!Enum.IsDefined(typeof(ImaqOverwriteMode), overwriteMode))
                throw ExceptionBuilderBase.InvalidEnumArgument(
                    "overwriteMode", (int)overwriteMode, typeof(ImaqOverwriteMode));

            if (pixelArray == null)
                throw ExceptionBuilderBase.ArgumentNull("pixelArray");

            // There is no region here, so the pixel array is validated on its own.
            _session.ValidatePixelArray(pixelArray);

            uint maskedBuffer = bufferNumber & 0x0FFFFFFF;
            return ImaqSessionManager.Copy(_session.Handle, maskedBuffer, overwriteMode, pixelArray);
        }

        /// <summary>
        /// Extracts an image or specified area from an acquisition.
        /// </summary>
        /// <param name="requestedBuffer">One of the <see cref="ImaqSpecialBuffer"/> values specifying the next available, current, or last completed buffer.</param>
        /// <param name="overwriteMode">One of the <see cref="ImaqOverwriteMode"/> values specifying how existing pixel values in the image parameter are handled.</param>
        /// <param name="pixelArray">A <see cref="PixelValue2D"/> object that stores the extracted image.</param>
        /// <returns>
        /// The value returned by this function depends on the scanning mode of the acquisition. 
        ///     <para>- If the scanning mode is Area, then the function returns the number of the buffer that was extracted from. If the scanning mode is SCXI, then the four most significant bytes of the return value are the actual buffer number that was extracted from the SCXI module.</para> 
        ///     <para>- If the scanning mode is Line Grab and the camera file has no line or frame trigger, then the function returns the number of the line that was extracted. If the camera file uses a line or frame trigger, then because the function returns the total number of lines acquired since the last trigger.</para> 
        ///     <para>- If the scanning mode is Profile, then the function returns the number of the profile that was extracted (because each profile is a one-dimensional array, one profile is equivalent to one line).</para>
        /// </returns>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="pixelArray"/> is a null reference (Nothing in Visual Basic).</exception>
        /// <exception cref="ArgumentException">Thrown when <paramref name="requestedBuffer"/> is not one of the <see cref="ImaqSpecialBuffer"/> values. 
        ///         <para>-or-</para> 
        ///         <para>Thrown when <paramref name="overwriteMode"/> is not one of the <see cref="ImaqOverwriteMode"/> values.</para>
        /// </exception>
        [CLSCompliant(false)]
        public uint Copy(ImaqSpecialBuffer requestedBuffer, ImaqOverwriteMode overwriteMode, PixelValue2D pixelArray)
        {
            _session.ValidateSessionHandle();

            if (!Enum.IsDefined(typeof(ImaqSpecialBuffer), requestedBuffer))
                throw ExceptionBuilderBase.InvalidEnumArgument(
                    "requestedBuffer", (int)requestedBuffer, typeof(ImaqSpecialBuffer));

            if (!Enum.IsDefined(typeof(ImaqOverwriteMode), overwriteMode))
                throw ExceptionBuilderBase.InvalidEnumArgument(
                    "overwriteMode", (int)overwriteMode, typeof(ImaqOverwriteMode));

            if (pixelArray == null)
                throw ExceptionBuilderBase.ArgumentNull("pixelArray");

            _session.ValidatePixelArray(pixelArray);

            // The special value is sent unmasked, and the driver's result is returned as is.
            return ImaqSessionManager.Copy(_session.Handle, (uint)requestedBuffer, overwriteMode, pixelArray);
        }


        /// <summary>
        /// Routes a driver completion to the callback manager. All of its work happens under the
        /// session's callback lock, so a concurrent Dispose waits until the raise has been handed
        /// off.
        /// </summary>
        private void RaiseEvent<TEventArgs>(string eventKey, TEventArgs eventArgs) where TEventArgs : EventArgs
        {
            lock (_session.CallbackLockObject)
            {
                // Returns without raising when the session handle is gone or this object was
                // disposed, so driver callbacks that arrive after closing produce no events.
                if (_session.Handle == null || _callbackManager == null)
                    return;

                // With no dispatcher registered, meaning no AcquireCompleted subscribers, the
                // event args are dropped.
                if (_callbackManager.GetHandlerCount(eventKey) == 0)
                    return;

                // When SynchronizeCallbacks is true, the manager's asynchronous raise is used.
                // When it is false, RaiseGenericEvent is called instead.
                if (_callbackManager.SynchronizeCallbacks)
                {
                    _callbackManager.RaiseGenericEventAsync<TEventArgs>(
                        eventKey, this, eventArgs);
                }
                else
                {
                    _callbackManager.RaiseGenericEvent<TEventArgs>(
                        eventKey, this, eventArgs);
                }
            }
        }
    }
}
