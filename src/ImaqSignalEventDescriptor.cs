/*
 * Names a physical signal line, by class and number or by status address, together with the signal
 * state to watch for, so it can be registered with the signal event collection. The state is
 * validated and fixed at construction. Value equality compares type, trigger number, status and
 * state. The collection uses that comparison to refuse a second registration of the same signal.
 */
using System;

namespace NationalInstruments.Vision.Acquisition.Imaq
{
    /// <summary>
    /// Identifies a physical signal on an IMAQ device and its state for which the signal is configured to be an input in an IMAQ session.
    /// </summary>
    public class ImaqSignalEventDescriptor : ImaqBaseSignalDescriptor
    {
        /// <summary>
        /// Fixed at construction and part of the equality comparison.
        /// </summary>
        private ImaqSignalState _state;

        /// <summary>
        /// Constructs a new signal descriptor with the specified physical signal specification and signal state.
        /// </summary>
        /// <param name="type">The class of signal that is being used.</param>
        /// <param name="triggerNumber">The number of the trigger being used.</param>
        /// <param name="state">The actual or inverted state of the signal.</param>
        [CLSCompliant(false)]
        public ImaqSignalEventDescriptor(ImaqSignalType type, int triggerNumber, ImaqSignalState state)
            : base(type, triggerNumber)
        {
            // Rejects integers cast to ImaqSignalState that name no member, which the parameter
            // type alone would let through.
            if (!Enum.IsDefined(typeof(ImaqSignalState), state))
                throw NationalInstruments.Restricted.ExceptionBuilderBase.InvalidEnumArgument("state", (int)state, typeof(ImaqSignalState));

            _state = state;
        }

        /// <summary>
        /// Constructs a new signal descriptor with the specified address and signal state.
        /// </summary>
        /// <param name="signalStatus">The address of the physical signal.</param>
        /// <param name="state">The actual or inverted state of the signal.</param>
        public ImaqSignalEventDescriptor(ImaqSignalStatus signalStatus, ImaqSignalState state)
            : base(signalStatus)
        {
            if (!Enum.IsDefined(typeof(ImaqSignalState), state))
                throw NationalInstruments.Restricted.ExceptionBuilderBase.InvalidEnumArgument("state", (int)state, typeof(ImaqSignalState));

            _state = state;
        }

        /// <summary>
        /// Gets the state of the signal.
        /// </summary>
        public ImaqSignalState State
        {
            get { return _state; }
        }

        /// <summary>
        /// Determines whether the specified Object is equal to the current Object.
        /// </summary>
        /// <param name="obj">The Object to compare with the current Object.</param>
        /// <returns>true if the specified Object is equal to the current Object; otherwise, false.</returns>
        public override bool Equals(Object obj)
        {
            // A null argument throws instead of returning false, so callers such as the
            // collection's Contains must not pass null.
            if (obj == null)
                throw NationalInstruments.Restricted.ExceptionBuilderBase.ArgumentNull("obj");

            // Any object that is not an ImaqSignalEventDescriptor, including an
            // ImaqSignalDescriptor for the same line, is never equal.
            if (!(obj is ImaqSignalEventDescriptor))
                return false;

            return Equals((ImaqSignalEventDescriptor)obj);
        }

        /// <summary>
        ///  Determines whether the specified descriptor is equivalent to the current descriptor.
        /// </summary>
        /// <param name="other">The descriptor to compare with the current descriptor.</param>
        /// <returns>
        ///  true if the specified descriptor is equivalent to the current descriptor;
        ///  otherwise, false.
        /// </returns>
        public bool Equals(ImaqSignalEventDescriptor other)
        {
            if (other == null)
                throw NationalInstruments.Restricted.ExceptionBuilderBase.ArgumentNull("other");
            // All four values must match. For example, two descriptors for the same line that
            // differ only in State are distinct, so both can be registered, under different names.
            return Type == other.Type &&
                TriggerNumber == other.TriggerNumber &&
                Status == other.Status &&
                _state == other.State;
        }

        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>
        /// <returns>A hash code for the current Object.</returns>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
