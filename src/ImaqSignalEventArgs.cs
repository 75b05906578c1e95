/*
 * Carries one signal state-change notification. The AsyncCompletedEventArgs base holds any driver
 * error and the cancellation flag, and the added descriptor identifies which registered signal
 * fired and the state it was registered with.
 */
using System;

namespace NationalInstruments.Vision.Acquisition.Imaq
{
    /// <summary>
    /// Encapsulates the arguments passed to the SignalEventAcquired event.
    /// </summary>
    public class ImaqSignalEventArgs : System.ComponentModel.AsyncCompletedEventArgs
    {
        /// <summary>
        /// Stores information about the signal event, including 
        /// the descriptor of the signal that was received and its state.
        /// </summary>
        private ImaqSignalEventDescriptor _descriptor;

        /// <summary>
        /// Initializes a new instance of the ImaqSignalEventArgs class. 
        /// </summary>
        public ImaqSignalEventArgs(Exception error, bool cancelled, object userState,
            ImaqSignalEventDescriptor descriptor)
            : base(error, cancelled, userState)
        {
            // Stored as given with no null check. The signal collection passes the descriptor it
            // finds under the signal's registered name.
            _descriptor = descriptor;
        }

        /// <summary>
        /// Gets the details of the signal whose state has changed.
        /// </summary>
        public ImaqSignalEventDescriptor Descriptor
        {
            get { return _descriptor; }
        }
    }
}
