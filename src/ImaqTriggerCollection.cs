/*
 * Holds the named triggers of one session and maps each name to the trigger's position in a list,
 * so triggers can be found by index, by name or by enumeration. Adding a trigger only creates and
 * records the ImaqTrigger; nothing reaches the driver until methods on the trigger itself are
 * called. Clear is the only removal. It first clears the driver's trigger setup and then both
 * local tables, so stored positions never point at the wrong trigger.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using NationalInstruments.Vision.Acquisition.Imaq.Internal;

namespace NationalInstruments.Vision.Acquisition.Imaq
{
    /// <summary>
    /// Represents a collection of configurable triggers.
    /// </summary>
    public sealed class ImaqTriggerCollection : IEnumerable<ImaqTrigger>
    {
        /// <summary>
        /// Stores the IMAQ session.
        /// </summary>
        private ImaqSession _session;

        /// <summary>
        /// Guards _triggers and _triggerNameLookupTable so a name is never mapped to a position
        /// that does not yet hold its trigger.
        /// </summary>
        private readonly object TriggerCollectionLockObject = new object();

        private List<ImaqTrigger> _triggers = new List<ImaqTrigger>();
        /// <summary>
        /// Maps names to list positions rather than to triggers. The mapping stays valid because
        /// entries are only appended and the list is only ever cleared as a whole.
        /// </summary>
        private Dictionary<string, int> _triggerNameLookupTable = new Dictionary<string, int>();

        internal ImaqTriggerCollection(ImaqSession session)
        {
            _session = session;
        }

        /// <summary>
        /// Registers a configurable trigger with the specified reference name and physical 
        /// signal on the IMAQ device.
        /// </summary>
        /// <param name="name">The reference name of the trigger.</param>
        /// <param name="descriptor">The descriptor that identifies the trigger as a
        /// physical signal on the IMAQ device.</param>
        public void AddTrigger(string name, ImaqSignalDescriptor descriptor)
        {
            _session.ValidateSessionHandle();

            if (name == null)
                throw NationalInstruments.Restricted.ExceptionBuilderBase.ArgumentNull("name");

            if (name.Length == 0)
                throw NationalInstruments.Restricted.ExceptionBuilderBase.EmptyString("name");

            if (descriptor == null)
                throw NationalInstruments.Restricted.ExceptionBuilderBase.ArgumentNull("descriptor");

            ImaqTrigger trigger;
            int triggerIndex;

            // These lines need to be executed as one atomic operation
            lock (TriggerCollectionLockObject)
            {
                // Only the name has to be unique; two triggers may share the same descriptor.
                if (_triggerNameLookupTable.ContainsKey(name))
                    throw ExceptionBuilder.TriggerAlreadyExists();

                trigger = new ImaqTrigger(_session, name, descriptor);
                _triggers.Add(trigger);
                // After the append, the new trigger is the last element. For example, adding "A"
                // and then "B" to an empty collection stores A at 0 and B at 1.
                triggerIndex = Count - 1;
                _triggerNameLookupTable.Add(name, triggerIndex);
            }
        }

        /// <summary>
        /// Gets a trigger at a specific index.
        /// </summary>
        /// <param name="index">The zero-based index of the trigger.</param>
        /// <returns>The trigger at the specified index.</returns>
        public ImaqTrigger this[int index]
        {
            get
            {
                if (index < 0)
                    throw ExceptionBuilder.ArgumentLessThanZero("index");

                lock (TriggerCollectionLockObject)
                {
                    if (index >= Count)
                        throw ExceptionBuilder.ArgumentGreaterThanCount("index");

                    return _triggers[index];
                }
            }
        }

        /// <summary>
        /// Gets a Trigger by its name.
        /// </summary>
        /// <param name="name">The name of the Trigger to retrieve.</param>
        /// <returns>The Trigger of the specified name.</returns>
        public ImaqTrigger this[string name]
        {
            get
            {
                _session.ValidateSessionHandle();

                if (name == null)
                    throw NationalInstruments.Restricted.ExceptionBuilderBase.ArgumentNull("name");

                if (name.Length == 0)
                    throw NationalInstruments.Restricted.ExceptionBuilderBase.EmptyString("name");

                int triggerIndex;

                lock (TriggerCollectionLockObject)
                {
                    // An unknown name returns null. A known name reads the list at its stored
                    // position under the same lock that wrote it.
                    if (_triggerNameLookupTable.ContainsKey(name))
                    {
                        triggerIndex = _triggerNameLookupTable[name];
                        return _triggers[triggerIndex];
                    }

                    return null;
                }
            }
        }

        /// <summary>
        /// Gets the number of triggers in the collection.
        /// </summary>
        public int Count
        {
            get { return _triggers.Count; }
        }

        /// <summary>
        /// Removes all triggers from the collection.
        /// </summary>
        public void Clear()
        {
            _session.ValidateSessionHandle();

            lock (TriggerCollectionLockObject)
            {
                // The driver is cleared first, so if that call throws, the local tables keep their
                // triggers.
                ImaqSessionManager.ClearTriggers(_session.Handle);
                _triggers.Clear();
                _triggerNameLookupTable.Clear();
            }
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
        /// Returns an enumerator.
        /// </summary>
        /// <returns>An enumerator.</returns>
        System.Collections.Generic.IEnumerator<ImaqTrigger> System.Collections.Generic.IEnumerable<ImaqTrigger>.GetEnumerator()
        {
            // Count is read again on each step and every element comes through the index getter,
            // so a Clear before the next step ends the loop.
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
    }
}
