/*
 * Wraps one native pulse generator tied to a session and keeps the settings it was created with
 * for read-only access. Both constructors end in Initialize, which stores the settings and creates
 * the native pulse; the time-based constructor first converts the delay and width times into a
 * timebase and integer counts through RatePulse. Start hands the pulse to the session's handle and
 * Stop halts it, both after checking that the session and the pulse are still open. Dispose
 * releases the native pulse once and nulls the handle, after which Start and Stop throw.
 */
using System;
using System.Globalization;
using NationalInstruments;
using NationalInstruments.Restricted;
using NationalInstruments.Vision.Acquisition.Imaq.Internal;

namespace NationalInstruments.Vision.Acquisition.Imaq
{
    /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqPulse"]/Class/*'/>
    public class ImaqPulse : IDisposable
    {
        #region Fields

        /// <summary>
        /// These fields are set only in Initialize and are not changed afterwards, so the
        /// properties report creation values, not live driver state.
        /// </summary>
        private String _name;
        private ImaqPulseTimebase _timebase;
        private Int32 _delay;
        private Int32 _width;
        private ImaqSignalDescriptor _sourceDescriptor;
        private ImaqSignalDescriptor _destinationDescriptor;
        private ImaqPulseMode _pulseMode;

        // cross-references
        private ImaqSession _session;

        #endregion

        #region Internal

        /// <summary>
        /// Native pulse created in Initialize. It is null after Dispose, and Start and Stop check
        /// for that.
        /// </summary>
        ImaqPulseHandle _pulseHandle = null;

        #endregion

        // Methods
        #region Constructors

        internal ImaqPulse(ImaqSession session,
            String name,
            Double delayTime,
            Double widthTime,
            ImaqSignalDescriptor sourceDescriptor,
            ImaqSignalDescriptor destinationDescriptor,
            ImaqPulseMode pulseMode)
        {
            // The driver chooses the timebase and converts delayTime and widthTime into counts of
            // it. The stored Delay and Width are therefore these counts, not the times passed in.
            ImaqPulseTimebase timebase;
            Int32 delay;
            Int32 width;

            // Rate the pulse
            ImaqSessionManager.RatePulse(delayTime, widthTime, out delay, out width, out timebase);

            // Initialize the pulse
            Initialize(session, name, timebase, delay, width, sourceDescriptor, destinationDescriptor, pulseMode);
        }

        /// <summary>
        /// Uses the given timebase and counts exactly as passed, with no conversion.
        /// </summary>
        internal ImaqPulse(ImaqSession session,
            String name,
            ImaqPulseTimebase timebase,
            Int32 delay,
            Int32 width,
            ImaqSignalDescriptor sourceDescriptor,
            ImaqSignalDescriptor destinationDescriptor,
            ImaqPulseMode pulseMode)
        {
            // Initialize the pulse
            Initialize(session, name, timebase, delay, width, sourceDescriptor, destinationDescriptor, pulseMode);
        }

        /// <summary>
        /// The single path both constructors share, so stored settings and the native pulse always
        /// match.
        /// </summary>
        private void Initialize(ImaqSession session,
            String name,
            ImaqPulseTimebase timebase,
            Int32 delay,
            Int32 width,
            ImaqSignalDescriptor sourceDescriptor,
            ImaqSignalDescriptor destinationDescriptor,
            ImaqPulseMode pulseMode)
        {
            _name = name;
            _timebase = timebase;
            _delay = delay;
            _width = width;
            _sourceDescriptor = sourceDescriptor;
            _destinationDescriptor = destinationDescriptor;
            _pulseMode = pulseMode;

            // The session is kept only for Start and Stop; the native pulse is created from the
            // signal settings alone, without the session handle.
            _session = session;

            // Create the pulse
            _pulseHandle = ImaqSessionManager.CreatePulse(timebase, delay, width, sourceDescriptor, destinationDescriptor, pulseMode);
        }

        /// <summary>
        /// Releases the native pulse if Dispose was never called.
        /// </summary>
        ~ImaqPulse()
        {
            Dispose(false);
        }

        /// <include file='Imaq.Doc.xml' path='//Members[@name="IDisposable.Dispose"]/Method/*'/> 
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Explicit disposal and finalization both take this path, since only the native handle
            // needs releasing. The null check makes repeated calls harmless.
            if (this._pulseHandle != null)
            {
                ImaqSessionManager.DisposePulse(_pulseHandle);
                _pulseHandle.Dispose();
                _pulseHandle = null;
            }
        }

        #endregion

        #region Public

        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqPulse.Name"]/Property/*'/>
        public String Name
        {
            get
            {
                return _name;
            }
        }
        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqPulse.Timebase"]/Property/*'/>
        public ImaqPulseTimebase Timebase
        {
            get
            {
                return _timebase;
            }
        }
        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqPulse.Delay"]/Property/*'/>
        public int Delay
        {
            get
            {
                return _delay;
            }
        }
        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqPulse.Width"]/Property/*'/>
        public int Width
        {
            get
            {
                return _width;
            }
        }
        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqPulse.SourceDescriptor"]/Property/*'/>
        public ImaqSignalDescriptor SourceDescriptor
        {
            get
            {
                return _sourceDescriptor;
            }
        }
        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqPulse.DestinationDescriptor"]/Property/*'/>
        public ImaqSignalDescriptor DestinationDescriptor
        {
            get
            {
                return _destinationDescriptor;
            }
        }
        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqPulse.PulseMode"]/Property/*'/>
        public ImaqPulseMode PulseMode
        {
            get
            {
                return _pulseMode;
            }
        }

        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqPulse.Start"]/Method/*'/>
        public void Start()
        {
            // The session is checked before the pulse, so a closed session reports its own error
            // even when the pulse is also disposed.
            _session.ValidateSessionHandle();

            if (_pulseHandle == null)
                throw ExceptionBuilder.PulseDisposed();

            // The session handle is passed only when starting; stopping uses the pulse handle
            // alone.
            ImaqSessionManager.StartPulse(_pulseHandle, _session.Handle);
        }

        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqPulse.Stop"]/Method/*'/>
        public void Stop()
        {
            _session.ValidateSessionHandle();

            if (_pulseHandle == null)
                throw ExceptionBuilder.PulseDisposed();

            ImaqSessionManager.StopPulse(_pulseHandle);
        }

        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqPulse.ToString"]/Method/*'/>
        public override string ToString()
        {
            return String.Format(CultureInfo.InvariantCulture, "{0}: Name={1}",
                this.GetType().Name,
                this._name);
        }
        #endregion
    }
}
