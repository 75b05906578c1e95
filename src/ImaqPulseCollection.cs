/*
 * Keeps the pulses made for one session in a list, with a dictionary that maps each pulse name to
 * its position in that list, so that lookup by index and lookup by name reach the same object.
 * Both AddPulse overloads check the session and their arguments and reject a name that is already
 * in the dictionary. Then, under a shared lock, they build the pulse, append it and record its
 * index as Count minus one. The indexers, the enumerators and Dispose read or clear these two
 * structures, and Dispose empties both so that Count returns to zero.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

using NationalInstruments.Restricted;
using NationalInstruments.Vision.Acquisition.Imaq.Internal;

namespace NationalInstruments.Vision.Acquisition.Imaq
{
    /// <summary>
    /// Represents a collection of 
    /// <see cref="ImaqPulse"/>
    /// objects and has properties and methods to add, retrieve, 
    /// and reset a pulse in the collection.
    /// </summary>
    public sealed class ImaqPulseCollection : IEnumerable<ImaqPulse>, IDisposable
    {
        /// <summary>
        /// Guards _pulses and _pulseNameLookupTable together, so that the position stored for a
        /// name stays matched to the list entry it points at.
        /// </summary>
        private readonly object PulseCollectionLockObject = new object();
        /// <summary>
        /// The session given to the internal constructor. Each new pulse is built against it, and
        /// its handle is checked before adds and name lookups.
        /// </summary>
        ImaqSession _session;
        /// <summary>
        /// Pulses kept in the order they were added. A pulse's position here is the value the name
        /// table stores for it, and no code here removes single entries; only Dispose clears the
        /// list.
        /// </summary>
        List<ImaqPulse> _pulses = new List<ImaqPulse>();
        /// <summary>
        /// Maps a pulse name to its index in _pulses. The default string comparer is used, so
        /// "Pulse" and "pulse" are different keys.
        /// </summary>
        Dictionary<string, int> _pulseNameLookupTable = new Dictionary<string, int>();

        /// <summary>
        /// Internal, so only code in this assembly can create a collection and bind it to a
        /// session.
        /// </summary>
        internal ImaqPulseCollection(ImaqSession session)
        {
            _session = session;
        }

        #region Public Methods

        /// <summary>
        /// Adds a pulse to the collection.
        /// </summary>
        /// <param name="name">
        /// Indicates the name of the pulse.
        /// </param>
        /// <param name="delay"> 
        /// Indicates, in seconds, the delay between when the pulse is generated 
        /// and when generation of the waveform begins.
        /// </param>
        /// <param name="width">
        /// Indicates, in seconds, the width of the pulse.
        /// </param>
        /// <param name="sourceDescriptor">
        /// Describes the signal that serves as the internal source of the event.
        /// </param>
        /// <param name="destinationDescriptor">
        /// Describes the signal that transmits the pulse to the hardware device that responds to the event.
        /// </param>
        /// <param name="pulseMode">
        /// Indicates how the waveform mode is generated.
        /// </param> 
        [CLSCompliant(false)]
        public void AddPulse(string name, double delay, double width, ImaqSignalDescriptor sourceDescriptor, ImaqSignalDescriptor destinationDescriptor, ImaqPulseMode pulseMode)
        {
            // The session check comes before the argument checks, so a call on an invalid session
            // fails even when the arguments are bad.
            _session.ValidateSessionHandle();

            if (name == null)
                throw ExceptionBuilder.ArgumentNull("name");
            if (name.Length == 0)
                throw ExceptionBuilder.EmptyString("name");
            // A delay of zero is accepted, but the width must be strictly positive: delay 0 with
            // width 0.001 passes, while width 0 throws.
            if (delay < 0)
                throw ExceptionBuilder.ArgumentOutOfRange("delay");
            if (width <= 0)
                throw ExceptionBuilder.ArgumentOutOfRange("width");
            if (sourceDescriptor == null)
                throw ExceptionBuilder.ArgumentNull("sourceDescriptor");
            if (destinationDescriptor == null)
                throw ExceptionBuilder.ArgumentNull("destinationDescriptor");
            // Enum.IsDefined rejects integers cast to ImaqPulseMode that match no declared member.
            if (!Enum.IsDefined(typeof(ImaqPulseMode), pulseMode))
                throw ExceptionBuilder.InvalidEnumArgument("pulseMode", (int)pulseMode, typeof(ImaqPulseMode));

            ImaqPulse pulse;
            int pulseIndex;

            lock (PulseCollectionLockObject)
            {
                // A duplicate name throws before any ImaqPulse is constructed.
                if (_pulseNameLookupTable.ContainsKey(name))
                    throw Internal.ExceptionBuilder.PulseAlreadyExists();

                // The pulse is built inside the lock, so if its constructor throws, neither the
                // list nor the table changes.
                pulse = new ImaqPulse(_session, name, delay, width, sourceDescriptor, destinationDescriptor, pulseMode);
                _pulses.Add(pulse);
                // After the Add, Count minus one is the new pulse's index. With two pulses already
                // present, Count becomes 3 and the name maps to 2.
                pulseIndex = this.Count - 1;
                _pulseNameLookupTable.Add(name, pulseIndex);
            }
        }

        /// <summary>
        /// Adds a pulse to the collection.
        /// </summary>
        /// <param name="name">
        /// Indicates the name of the pulse.
        /// </param>
        /// <param name="timebase">
        /// Indicates whether pulse timing is in seconds or generic ticks.
        /// </param>
        /// <param name="delay"> 
        /// If <paramref name="timebase"/> is set to <see cref="ImaqPulseTimebase.Seconds"/>, this
        /// parameter indicates, in seconds, the delay between pulse generation and when the
        /// waveform begins. If <paramref name="timebase"/> is set to 
        /// <see cref="ImaqPulseTimebase.Ticks"/>, this parameter indicates, in ticks, the delay.
        /// </param>
        /// <param name="width">
        /// If <paramref name="timebase"/> is set to <see cref="ImaqPulseTimebase.Seconds"/>, this
        /// parameter indicates, in seconds, the pulse width. If <paramref name="timebase"/> is set to
        /// <see cref="ImaqPulseTimebase.Ticks"/>, this pulse indicates, in ticks, the width.
        /// </param>
        /// <param name="sourceDescriptor">
        /// Describes the signal that serves as the internal source of the event.
        /// </param>
        /// <param name="destinationDescriptor">
        /// Describes the signal that transmits the pulse to the hardware device that responds to the event.
        /// </param>
        /// <param name="pulseMode">
        /// Indicates how the waveform mode is generated.
        /// </param>
        [CLSCompliant(false)]
        public void AddPulse(string name, ImaqPulseTimebase timebase, int delay, int width, ImaqSignalDescriptor sourceDescriptor, ImaqSignalDescriptor destinationDescriptor, ImaqPulseMode pulseMode)
        {
            // Runs the same checks as the seconds overload, plus a timebase check after the name
            // checks. Delay and width are integers whose unit follows the timebase.
            _session.ValidateSessionHandle();

            if (name == null)
                throw ExceptionBuilder.ArgumentNull("name");
            if (name.Length == 0)
                throw ExceptionBuilder.EmptyString("name");
            if (!Enum.IsDefined(typeof(ImaqPulseTimebase), timebase))
                throw ExceptionBuilder.InvalidEnumArgument("timebase", (int)timebase, typeof(ImaqPulseTimebase));
            // With integers, a delay of 0 is allowed, and the width check below means the width
            // must be at least 1.
            if (delay < 0)
                throw ExceptionBuilder.ArgumentOutOfRange("delay");
            if (width <= 0)
                throw ExceptionBuilder.ArgumentOutOfRange("width");
            if (sourceDescriptor == null)
                throw ExceptionBuilder.ArgumentNull("sourceDescriptor");
            if (destinationDescriptor == null)
                throw ExceptionBuilder.ArgumentNull("destinationDescriptor");
            if (!Enum.IsDefined(typeof(ImaqPulseMode), pulseMode))
                throw ExceptionBuilder.InvalidEnumArgument("pulseMode", (int)pulseMode, typeof(ImaqPulseMode));

            ImaqPulse pulse;
            int pulseIndex;

            lock (PulseCollectionLockObject)
            {
                if (_pulseNameLookupTable.ContainsKey(name))
                    throw Internal.ExceptionBuilder.PulseAlreadyExists();

                pulse = new ImaqPulse(_session, name, timebase, delay, width, sourceDescriptor, destinationDescriptor, pulseMode);
                _pulses.Add(pulse);
                // Same index derivation as in the other overload: the pulse just appended sits at
                // Count minus one.
                pulseIndex = this.Count - 1;
                _pulseNameLookupTable.Add(name, pulseIndex);
            }
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Returns an existing 
        /// <see cref="ImaqPulse"/>
        /// object based on its index. Index is zero-based; for example, 
        /// 'index=0' returns the first 
        /// <see cref="ImaqPulse"/>
        /// object in the collection. If the index is invalid, it throws 
        /// an exception.
        /// </summary>
        /// <value>
        /// The <see cref="ImaqPulse"/>
        /// object at <paramref name="index"/>.
        /// </value>
        public ImaqPulse this[int index]
        {
            get
            {
                // A negative index and an index past the end throw different exceptions. With
                // three pulses, index 3 gets the greater-than-count error.
                if (index < 0)
                    throw Internal.ExceptionBuilder.ArgumentLessThanZero("index");

                lock (PulseCollectionLockObject)
                {
                    if (index >= this.Count)
                        throw Internal.ExceptionBuilder.ArgumentGreaterThanCount("index");

                    return _pulses[index];
                }
            }
        }

        /// <summary>
        /// Searches for an existing 
        /// <see cref="ImaqPulse"/>
        /// object based on its name. Returns a null value (Nothing in Visual Basic) if there is no matching 
        /// <see cref="ImaqPulse"/>
        /// object.
        /// </summary>
        /// <value>
        /// If <paramref name="name"/> matches an existing
        /// <see cref="ImaqPulse"/>
        /// object and that pulse is valid, 
        /// the property returns a handle to that object.
        /// </value>
        public ImaqPulse this[string name]
        {
            get
            {
                // Unlike the integer indexer, lookup by name checks the session handle first.
                _session.ValidateSessionHandle();

                if (name == null)
                    throw ExceptionBuilder.ArgumentNull("name");
                if (name.Length == 0)
                    throw ExceptionBuilder.EmptyString("name");

                int pulseIndex;

                lock (PulseCollectionLockObject)
                {
                    // An unknown name returns null instead of throwing. A known name resolves
                    // through its stored index to the list entry.
                    if (_pulseNameLookupTable.ContainsKey(name))
                    {
                        pulseIndex = _pulseNameLookupTable[name];
                        return _pulses[pulseIndex];
                    }

                    return null;
                }
            }
        }

        /// <summary>
        /// Returns the number of 
        /// <see cref="ImaqPulse"/>
        /// objects in the collection.
        /// </summary>
        /// <value>
        /// The property returns an integer that represents the number of 
        /// <see cref="ImaqPulse"/>
        /// objects in the collection.
        /// </value>
        public int Count
        {
            // Reads the list's count directly, without taking the lock.
            get { return _pulses.Count; }
        }

        #endregion

        #region IDisposable implementation

        /// <summary>
        /// Releases all memory allocated for the collection of 
        /// <see cref="ImaqPulse"/>
        /// objects and its members.
        /// </summary>
        public void Dispose()
        {
            // Disposes every pulse and empties the collection, then tells the garbage collector
            // not to finalize this object.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            lock (PulseCollectionLockObject)
            {
                if (disposing)
                {
                }

                // Each pulse is disposed before the list is cleared. Afterwards Count is 0, the
                // indexers find nothing, and the same names can be added again.
                foreach (ImaqPulse pulse in _pulses)
                {
                    pulse.Dispose();
                }

                _pulses.Clear();
                _pulseNameLookupTable.Clear();
            }
        }

        #endregion

        #region Overridden methods

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// System.String
        /// </returns>
        public override string ToString()
        {
            // Uses the invariant culture, giving for example "ImaqPulseCollection: Count=2".
            return string.Format(CultureInfo.InvariantCulture, "{0}: Count={1}", this.GetType().Name, this.Count);
        }

        #endregion

        #region IEnumerable<ImaqPulse> Members

        /// <summary>
        /// Walks by index and re-reads Count on every step, so a pulse added during enumeration is
        /// also yielded, and a Dispose partway through ends the loop. Each item comes through the
        /// bounds-checked integer indexer.
        /// </summary>
        IEnumerator<ImaqPulse> IEnumerable<ImaqPulse>.GetEnumerator()
        {
            for (int pulseIndex = 0; pulseIndex < this.Count; pulseIndex++)
                yield return this[pulseIndex];
        }

        #endregion

        #region IEnumerable Members

        /// <summary>
        /// The non-generic enumerator repeats the same index loop, so both enumeration paths return
        /// the same sequence.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            for (int pulseIndex = 0; pulseIndex < this.Count; pulseIndex++)
                yield return this[pulseIndex];
        }

        #endregion
    }
}
