/*
 * Keeps the set of signals an IMAQ session watches, each registered under a unique name, and turns
 * driver callbacks into SignalEventAcquired events on the session. Adding a signal stores it in a
 * list (for index access and enumeration) and in a name table, then starts an asynchronous driver
 * wait that passes the name back as callback data. Each callback looks the name up again and
 * raises the event with any driver error attached. It tells the driver to keep waiting only while
 * the name is still registered, so removing or clearing a signal ends its wait at the next
 * callback. Both tables change together under one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using NationalInstruments.Vision.Acquisition.Imaq.Internal;

namespace NationalInstruments.Vision.Acquisition.Imaq
{
    /// <summary>
    /// Represents the signals the IMAQ session supports.
    /// </summary>
    public sealed class ImaqSignalEventCollection : IEnumerable<ImaqSignalEventDescriptor>
    {
        /// <summary>
        /// The key under which the session finds the event's handlers when the callback raises it.
        /// </summary>
        private const string SignalEventAcquiredEventKey = "SignalEventAcquired";

        /// <summary>
        /// One delegate instance is created in the constructor and passed to every wait. Keeping it
        /// in a field keeps it reachable for as long as the collection is, while the driver may
        /// still call it.
        /// </summary>
        private ImaqWaitForSignalEventHandler _waitForSignalDriverCallback;

        private ImaqSession _session;

        /// <summary>
        /// Guards both _signals and _signalNameLookupTable so the two hold the same descriptors.
        /// The driver callback takes the same lock.
        /// </summary>
        private readonly object SignalEventCollectionLockObject = new object();

        /// <summary>
        /// The list keeps registration order for the index getter and enumeration, while the name
        /// table serves lookups by name and by the callback.
        /// </summary>
        private List<ImaqSignalEventDescriptor> _signals = new List<ImaqSignalEventDescriptor>();
        private Dictionary<string, ImaqSignalEventDescriptor> _signalNameLookupTable = new Dictionary<string, ImaqSignalEventDescriptor>();

        internal ImaqSignalEventCollection(ImaqSession session)
        {
            _waitForSignalDriverCallback = new ImaqWaitForSignalEventHandler(WaitForSignalDriverCallback);
            _session = session;
        }

        /// <summary>
        /// Registers a signal as one of the signals that the IMAQ session monitors for state changes.
        /// </summary>
        /// <param name="name">The reference name of the signal.</param>
        /// <param name="descriptor">The descriptor of the signal.</param>
        public void AddSignal(string name, ImaqSignalEventDescriptor descriptor)
        {
            _session.ValidateSessionHandle();

            if (name == null)
                throw NationalInstruments.Restricted.ExceptionBuilderBase.ArgumentNull("name");

            if (name.Length == 0)
                throw NationalInstruments.Restricted.ExceptionBuilderBase.EmptyString("name");

            if (descriptor == null)
                throw NationalInstruments.Restricted.ExceptionBuilderBase.ArgumentNull("descriptor");

            lock (SignalEventCollectionLockObject)
            {
                // A signal is refused if its name is taken or if an equal descriptor (same type,
                // trigger number, status and state) is already registered under any name. Each
                // name therefore maps to one descriptor and each descriptor to one name.
                if (_signalNameLookupTable.ContainsKey(name) || Contains(descriptor))
                    throw ExceptionBuilder.SignalAlreadyExists();

                // The name travels to the driver as the callback's data pointer, and the callback
                // reads it back to find this entry. Starting the wait inside the lock means a
                // callback that arrives at once blocks until both tables hold the signal, and a
                // wait that fails to start leaves both tables unchanged.
                ImaqSessionManager.WaitForSignalAsync(_session.Handle, descriptor,
                    _waitForSignalDriverCallback, name);
                _signals.Add(descriptor);
                _signalNameLookupTable.Add(name, descriptor);
            }
        }

        /// <summary>
        /// Gets a signal at a specific index.
        /// </summary>
        /// <param name="index">The zero-based index of the signal.</param>
        /// <returns>The signal at the specified index.</returns>
        public ImaqSignalEventDescriptor this[int index]
        {
            get
            {
                if (index < 0)
                    throw ExceptionBuilder.ArgumentLessThanZero("index");

                lock (SignalEventCollectionLockObject)
                {
                    // Valid indexes run from 0 to Count - 1, and Count is read under the lock.
                    if (index >= Count)
                        throw ExceptionBuilder.ArgumentGreaterThanCount("index");

                    return _signals[index];
                }
            }
        }

        /// <summary>
        /// Gets a signal by its name.
        /// </summary>
        /// <param name="name">The name of the signal to retrieve.</param>
        /// <returns>The signal of the specified name.</returns>
        public ImaqSignalEventDescriptor this[string name]
        {
            get
            {
                _session.ValidateSessionHandle();

                if (name == null)
                    throw NationalInstruments.Restricted.ExceptionBuilderBase.ArgumentNull("name");

                if (name.Length == 0)
                    throw NationalInstruments.Restricted.ExceptionBuilderBase.EmptyString("name");

                lock (SignalEventCollectionLockObject)
                {
                    if (_signalNameLookupTable.ContainsKey(name))
                    {
                        return _signalNameLookupTable[name];
                    }
                    // An unknown name yields null rather than throwing, unlike an out-of-range
                    // index.
                    return null;
                }
            }
        }

        /// <summary>
        /// Gets the number of signals in the collection.
        /// </summary>
        public int Count
        {
            get { return _signals.Count; }
        }

        /// <summary>
        /// Unregisters a signal by its name from the list of signals for which the IMAQ session listens to for state changes.
        /// </summary>
        /// <param name="name">The name of the signal to unregister.</param>
        public void RemoveSignal(string name)
        {
            // No driver call is made here, and an unknown name is ignored. The pending wait for
            // this name ends when its next callback finds the name gone and returns 0.
            if (name == null)
                throw NationalInstruments.Restricted.ExceptionBuilderBase.ArgumentNull("name");

            if (name.Length == 0)
                throw NationalInstruments.Restricted.ExceptionBuilderBase.EmptyString("name");

            ImaqSignalEventDescriptor removedDescriptor;

            lock (SignalEventCollectionLockObject)
            {
                if (_signalNameLookupTable.ContainsKey(name))
                {
                    removedDescriptor = _signalNameLookupTable[name];
                    // List.Remove drops the first element that is equal under the descriptor's
                    // Equals. This is the registered entry, because equal descriptors cannot be
                    // registered twice.
                    _signals.Remove(removedDescriptor);
                    _signalNameLookupTable.Remove(name);
                }
            }
        }

        /// <summary>
        /// Unregisters a signal by its descriptor from the list of signals for which the IMAQ session listens to for state changes.
        /// </summary>
        /// <param name="descriptor">The descriptor of the signal to unregister.</param>
        public void RemoveSignal(ImaqSignalEventDescriptor descriptor)
        {
            if (descriptor == null)
                throw NationalInstruments.Restricted.ExceptionBuilderBase.ArgumentNull("descriptor");

            lock (SignalEventCollectionLockObject)
            {
                if (_signals.Contains(descriptor))
                {
                    _signals.Remove(descriptor);

                    // The name has to be found by scanning the keys. The break matters because
                    // removing from a Dictionary and then continuing to enumerate its Keys throws
                    // on the next step.
                    foreach (string name in _signalNameLookupTable.Keys)
                    {
                        if (descriptor.Equals(_signalNameLookupTable[name]))
                        {
                            _signalNameLookupTable.Remove(name);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes all signals from the collection.
        /// </summary>
        public void Clear()
        {
            // Clears both tables without calling the driver. Each outstanding wait ends when its
            // next callback finds its name missing.
            lock (SignalEventCollectionLockObject)
            {
                _signals.Clear();
                _signalNameLookupTable.Clear();
            }
        }

        /// <summary>
        /// Returns an enumerator.
        /// </summary>
        /// <returns>An enumerator.</returns>
        System.Collections.Generic.IEnumerator<ImaqSignalEventDescriptor> System.Collections.Generic.IEnumerable<ImaqSignalEventDescriptor>.GetEnumerator()
        {
            // Each step goes through the index getter, so every element is read under the lock,
            // and Count is read again on every pass.
            for (int i = 0; i < Count; i++)
                yield return this[i];
        }

        /// <summary>
        /// Returns an enumerator.
        /// </summary>
        /// <returns>An enumerator.</returns>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            for (int i = 0; i < Count; i++)
                yield return this[i];
        }

        /// <summary>
        /// Returns a string representation of the object.
        /// </summary>
        /// <returns>A string representing the collection.</returns>
        public override string ToString()
        {
            return String.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0}: Count={1}", GetType().Name, Count);
        }

        /// <summary>
        /// Checks whether the collection contains a specific signal.
        /// </summary>
        /// <param name="descriptor">The signal to locate in the collection.</param>
        /// <returns>true if the collection contains the signal; otherwise false.</returns>
        private bool Contains(ImaqSignalEventDescriptor descriptor)
        {
            // This is a linear scan using the descriptor's value equality rather than reference
            // identity.
            foreach (ImaqSignalEventDescriptor currentDescriptor in _signals)
            {
                if (descriptor.Equals(currentDescriptor))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Raises the SignalEventAcquired event.
        /// </summary>
        /// <param name="sessionHandle">Reserved.</param>
        /// <param name="err">Contains error information. If 0, no error occurred during the last operation; otherwise an error has occurred.</param>
        /// <param name="signalType">The class of signal that has returned the event.</param>
        /// <param name="signalIdentifier">The numerical identifier of the signal that has returned the event.</param>
        /// <param name="data">Carries the reference name of the signal sent to ImaqSessionManager.WaitForSignalAsync in the last parameter.</param>
        /// <returns>Tells IMAQ whether to continue the wait loop (1) or to exit it (0).</returns>
        private uint WaitForSignalDriverCallback(uint sessionHandle, int err, ImaqSignalType signalType, int signalIdentifier, IntPtr data)
        {
            // Returning 0 here and at the two checks below tells the driver to stop waiting. A
            // session without a handle, a callback with no name, or a name that is no longer
            // registered all end the wait.
            if (_session.Handle == null)
            {
                return 0;
            }

            // The data pointer carries the name string handed to WaitForSignalAsync.
            // PtrToStringAnsi returns null when the pointer is zero.
            string name = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(data);

            if (name == null)
            {
                return 0;
            }

            lock (SignalEventCollectionLockObject)
            {
                // A name missing here was removed or cleared after its wait began, so returning 0
                // ends that wait.
                if (!_signalNameLookupTable.ContainsKey(name))
                {
                    return 0;
                }

                Exception error = null;

                try
                {
                    // A nonzero err becomes an exception that is caught and handed to subscribers
                    // through the event args rather than thrown back into the driver.
                    ExceptionBuilder.CheckErrorAndThrow(err);
                }
                catch (Exception exception)
                {
                    error = exception;
                }
                finally
                {
                    // This runs in finally, so the event fires on success and on error alike, with
                    // cancelled false and no user state. The event is raised while the lock is
                    // held, so other threads that touch this collection wait until the handlers
                    // return.
                    ImaqSignalEventDescriptor descriptor = _signalNameLookupTable[name];
                    ImaqSignalEventArgs args = new ImaqSignalEventArgs(error, false, null, descriptor);
                    _session.RaiseEvent<ImaqSignalEventArgs>(SignalEventAcquiredEventKey, args);
                }
            }

            // Returning 1 keeps the driver's wait loop running, so later state changes on this
            // signal raise the event again.
            return 1;
        }
    }
}
