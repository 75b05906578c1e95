/*
 * Binds a reference name and a physical signal descriptor to a session and forwards each trigger
 * operation to the driver for that signal line. Instances are created by the trigger collection,
 * since the constructor is internal. A trigger keeps no configuration of its own, so every call
 * validates the session handle and then acts through the driver. Configure chooses between a
 * hardware line trigger, whose wait time goes into the session's FrameWait attribute, and a
 * driver-level trigger that takes the timeout directly.
 */
using System;

using NationalInstruments.Vision.Acquisition.Imaq.Internal;

namespace NationalInstruments.Vision.Acquisition.Imaq
{
    /// <summary>
    /// Represents a configurable trigger ImaqSession supports.
    /// </summary>
    public class ImaqTrigger
    {
        /// <summary>
        /// Stores the reference name of the trigger.
        /// </summary>
        private string _name;

        /// <summary>
        /// Identifies the trigger as a physical signal on an IMAQ device that can receive
        /// or send triggers.
        /// </summary>
        private ImaqSignalDescriptor _descriptor;

        /// <summary>
        /// Stores the IMAQ session.
        /// </summary>
        private ImaqSession _session;

        /// <summary>
        /// Construct a new trigger instance with the specified name and signal descriptor.
        /// </summary>
        /// <param name="session">The IMAQ session to which the trigger belongs.</param>
        /// <param name="name">The reference name of the trigger.</param>
        /// <param name="descriptor">The descriptor that identifies the trigger as a physical signal.</param>
        internal ImaqTrigger(ImaqSession session, string name, ImaqSignalDescriptor descriptor)
        {
            // No validation here; the collection has already checked the name and the descriptor
            // before calling.
            _name = name;
            _descriptor = descriptor;
            _session = session;
        }

        /// <summary>
        /// Gets the reference name of the trigger.
        /// </summary>
        public string Name
        {
            get { return _name; }
        }

        /// <summary>
        /// Gets the descriptor that identifies the trigger as a physical signal.
        /// </summary>
        public ImaqSignalDescriptor Descriptor
        {
            get { return _descriptor; }
        }

        /// <summary>
        /// Configures the action that the trigger should carry out when the signal
        /// it represents receives a trigger.
        /// </summary>
        /// <param name="action">The action to take when the trigger is received.</param>
        /// <param name="timeout">The number of milliseconds IMAQ should wait
        /// for a trigger before performing a timeout operation, returning either an error
        /// or the most recently acquired image.</param>
        public void Configure(ImaqTriggerAction action, int timeout)
        {
            _session.ValidateSessionHandle();

            if (!Enum.IsDefined(typeof(ImaqTriggerAction), action))
                throw NationalInstruments.Restricted.ExceptionBuilderBase.InvalidEnumArgument("action", (int)action, typeof(ImaqTriggerAction));

            // Zero is accepted and only negative timeouts are refused. The call below passes a
            // skipCount of 0, which only the Line action uses.
            if (timeout < 0)
                throw NationalInstruments.Restricted.ExceptionBuilderBase.ArgumentOutOfRange("timeout");

            Configure(action, timeout, 0);
        }

        /// <summary>
        /// Configures the action that the trigger should carry out when the signal
        /// it represents receives a trigger.
        /// </summary>
        /// <param name="action">The action to take when the trigger is received.</param>
        /// <param name="timeout">The number of milliseconds IMAQ should wait
        /// for a trigger before performing a timeout operation, returning either an error
        /// or the most recently acquired image.</param>
        /// <param name="skipCount">The number of events to wait before generating a single output trigger;
        /// applies to the ImaqTriggerAction.Line only.</param>
        [CLSCompliant(false)]
        public void Configure(ImaqTriggerAction action, int timeout, uint skipCount)
        {
            _session.ValidateSessionHandle();

            if (!Enum.IsDefined(typeof(ImaqTriggerAction), action))
                throw NationalInstruments.Restricted.ExceptionBuilderBase.InvalidEnumArgument("action", (int)action, typeof(ImaqTriggerAction));

            if (timeout < 0)
                throw NationalInstruments.Restricted.ExceptionBuilderBase.ArgumentOutOfRange("timeout");

            // hardware generated
            if (action == ImaqTriggerAction.Line)
            {
                // This is the only path on which skipCount reaches the driver.
                ImaqSessionManager.ConfigureLineTrigger(_session.Handle, _descriptor, skipCount);
                // The line-trigger call takes no timeout, so the timeout is written to the
                // session's FrameWait attribute instead. That write happens only if the
                // line-trigger call did not throw.
                ImaqAttribute attribute = _session.Attributes[ImaqStandardAttribute.FrameWait];
                attribute.SetValue(timeout);
            }
            // software generated
            else
            {
                // Every other action goes to the driver in one call together with the timeout, and
                // skipCount is ignored.
                ImaqSessionManager.ConfigureTrigger(_session.Handle, _descriptor, timeout, action);
            }
        }

        /// <summary>
        /// Configures the acquisition attributes that apply to hardware-generated triggers to their default settings.
        /// </summary>
        /// <remarks>This method applies to hardware-generated triggers only.</remarks>
        public void Unconfigure()
        {
            _session.ValidateSessionHandle();
            ImaqSessionManager.UnconfigureTrigger(_session.Handle, _descriptor);
        }

        /// <summary>
        /// Generates no more than one software trigger.
        /// </summary>
        /// <param name="source">The source that should drive the trigger.</param>
        public void Drive(ImaqTriggerDriveSource source)
        {
            _session.ValidateSessionHandle();

            if (!Enum.IsDefined(typeof(ImaqTriggerDriveSource), source))
                throw NationalInstruments.Restricted.ExceptionBuilderBase.InvalidEnumArgument("source", (int)source, typeof(ImaqTriggerDriveSource));

            // The source is range-checked before the driver call, and the line driven is this
            // trigger's own descriptor.
            ImaqSessionManager.DriveTrigger(_session.Handle, _descriptor, source);
        }

        /// <summary>
        /// Reads the current state of the trigger.
        /// </summary>
        /// <returns>The state of the signal as: true, read the signal as high; false, read the signal as low.</returns>
        public bool Read()
        {
            _session.ValidateSessionHandle();
            // Nothing is cached here; each call asks the driver again for the line's level.
            return ImaqSessionManager.ReadTrigger(_session.Handle, _descriptor);
        }

        /// <summary>
        /// Programs a route between this trigger and a destination signal to which the IMAQ device can output the trigger.
        /// </summary>
        /// <param name="destinationDescriptor">The descriptor of the signal to which the trigger should be routed.</param>
        public void Route(ImaqSignalDescriptor destinationDescriptor)
        {
            _session.ValidateSessionHandle();

            // The destination is only null-checked here; whether the route can be made is left to
            // the driver call.
            if (destinationDescriptor == null)
                throw NationalInstruments.Restricted.ExceptionBuilderBase.ArgumentNull("destinationDescriptor");

            // This trigger's descriptor is the source of the route and the argument is its
            // destination.
            ImaqSessionManager.RouteTrigger(_session.Handle, _descriptor, destinationDescriptor);
        }

        /// <summary>
        /// Returns a string representation of the object.
        /// </summary>
        /// <returns>A string representing the object.</returns>
        public override string ToString()
        {
            return String.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0}: Name={1}", GetType().Name, _name);
        }
    }
}
