/*
 * Describes one physical signal line, identified either by its signal class and number or by a
 * status address, together with the polarity to use when the line drives or receives a trigger.
 * Both identity paths hand the line to the base class, then validate and store the polarity, so an
 * instance does not change once built. Triggers hold one of these to name the line they act on.
 * Trigger routing takes another one as its destination.
 */
using System;
using System.Linq;

using NationalInstruments.Vision.Acquisition.Imaq.Internal;

namespace NationalInstruments.Vision.Acquisition.Imaq
{
    /// <summary>
    /// Identifies a physical signal on an IMAQ device and configures its polarity when it is being used as an input to or output from an IMAQ device.
    /// </summary>
    public class ImaqSignalDescriptor : ImaqBaseSignalDescriptor
    {
        /// <summary>
        /// Default trigger polarity.
        /// This is the default value for parameter polarity of the constructor ImaqSignalDescriptor().
        /// </summary>
        private const ImaqTriggerPolarity DefaultPolarity = ImaqTriggerPolarity.ActiveHigh;

        /// <summary>
        /// Set only by the constructors and never changed afterwards, so it always holds a defined
        /// ImaqTriggerPolarity member.
        /// </summary>
        private ImaqTriggerPolarity _polarity;

        /// <summary>
        /// Constructs a new signal descriptor with the specified physical signal specification.
        /// </summary>
        /// <param name="type">The class of signal that is being used.</param>
        /// <param name="triggerNumber">The physical identifier of the signal.</param>
        [CLSCompliant(false)]
        public ImaqSignalDescriptor(ImaqSignalType type, int triggerNumber)
            : this(type, triggerNumber, DefaultPolarity)
        {
        }

        /// <summary>
        /// Constructs a new signal descriptor with the specified physical signal specification and trigger polarity.
        /// </summary>
        /// <param name="type">The class of signal that is being used.</param>
        /// <param name="triggerNumber">The physical identifier of the signal.</param>
        /// <param name="polarity">The polarity of the signal.</param>
        [CLSCompliant(false)]
        public ImaqSignalDescriptor(ImaqSignalType type, int triggerNumber, ImaqTriggerPolarity polarity)
            : base(type, triggerNumber)
        {
            // Enum.IsDefined rejects integers cast to the enum that name no member, for example
            // (ImaqTriggerPolarity)99, which the parameter type alone would let through. The base
            // constructor has already run by this point.
            if (!Enum.IsDefined(typeof(ImaqTriggerPolarity), polarity))
                throw NationalInstruments.Restricted.ExceptionBuilderBase.InvalidEnumArgument("polarity", (int)polarity, typeof(ImaqTriggerPolarity));
            
            _polarity = polarity;
        }

        /// <summary>
        /// Constructs a new signal descriptor with the specified address.
        /// </summary>
        /// <param name="signalStatus">The address of the physical signal.</param>
        public ImaqSignalDescriptor(ImaqSignalStatus signalStatus)
            : this(signalStatus, DefaultPolarity)
        {
        }

        /// <summary>
        /// Constructs a new signal descriptor with the specified address and trigger polarity.
        /// </summary>
        /// <param name="signalStatus">The address of the physical signal.</param>
        /// <param name="polarity">The polarity of the signal.</param>
        public ImaqSignalDescriptor(ImaqSignalStatus signalStatus, ImaqTriggerPolarity polarity)
            : base(signalStatus)
        {
            // This is the same check as in the class-and-number constructor. Every overload ends
            // in one of these two validating constructors, and the shorter overloads supply
            // DefaultPolarity.
            if (!Enum.IsDefined(typeof(ImaqTriggerPolarity), polarity))
                throw NationalInstruments.Restricted.ExceptionBuilderBase.InvalidEnumArgument("polarity", (int)polarity, typeof(ImaqTriggerPolarity));

            _polarity = polarity;
        }

        /// <summary>
        /// Gets the polarity of the signal. The polarity is not used for special signals.
        /// </summary>
        public ImaqTriggerPolarity Polarity
        {
            get { return _polarity; }
        }
    }
}
