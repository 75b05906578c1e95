/*
 * Abstract description of a signal used as a pulse source or destination, in one of two forms. A
 * trigger-type descriptor holds a signal type other than Status and a non-negative trigger number,
 * with its status set to None. A status descriptor holds a status value, with the type fixed to
 * Status and the trigger number set to -1. SignalIdentifier picks the number that identifies the
 * signal in each form, and ToString prints the fields that matter for that form.
 */
using System;
using System.Globalization;
using NationalInstruments;
using NationalInstruments.Restricted;
using NationalInstruments.Vision.Acquisition.Imaq.Internal;

namespace NationalInstruments.Vision.Acquisition.Imaq
{
    /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqBaseSignalDescriptor"]/Class/*'/>
    public abstract class ImaqBaseSignalDescriptor
    {
        // Fields
        private ImaqSignalType _type = 0;
        private Int32 _triggerNumber = 0;
        private ImaqSignalStatus _status = 0;

        #region Constructors

        [CLSCompliant(false)]
        protected ImaqBaseSignalDescriptor(ImaqSignalType type, Int32 triggerNumber)
        {
            // Validate type
            PreConditions.CheckEnum(type);
            // Status signals must be built with the other constructor, so a type and trigger
            // number can never describe a status signal.
            PreConditions.CheckNotEnumValue(type, ImaqSignalType.Status, ExceptionBuilder.SignalTypeStatus());

            // Validate triggerNumber
            PreConditions.CheckNonNegative(triggerNumber, "triggerNumber");

            _type = type;
            _triggerNumber = triggerNumber;
            // None marks this descriptor as the trigger form; SignalIdentifier ignores the status
            // for it.
            _status = ImaqSignalStatus.None;
        }

        protected ImaqBaseSignalDescriptor(ImaqSignalStatus signalStatus)
        {
            // Validate signalStatus
            PreConditions.CheckEnum(signalStatus);

            _type = ImaqSignalType.Status;
            _triggerNumber = -1; // trigger number is invalid
            _status = signalStatus;
        }

        #endregion

        #region Properties

        [CLSCompliant(false)]
        public ImaqSignalType Type
        {
            get
            {
                return _type;
            }
        }

        public Int32 TriggerNumber
        {
            get
            {
                return _triggerNumber;
            }
        }

        public ImaqSignalStatus Status
        {
            get
            {
                return _status;
            }
        }

        // Internal Properties
        internal int SignalIdentifier
        {
            get
            {
                // A status descriptor is identified by its status value as an integer, any other
                // by its trigger number, so the -1 trigger number of a status descriptor is never
                // returned.
                if (this._type == ImaqSignalType.Status)
                {
                    return (int)this._status;
                }
                else
                {
                    return this._triggerNumber;
                }
            }
        }
        #endregion

        #region Public

        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqBaseSignalDescriptor.ToString"]/Method/*'/>
        public override string ToString()
        {
            // Status descriptors print their status; others print their trigger number, matching
            // the value that SignalIdentifier uses.
            if (this._type == ImaqSignalType.Status)
            {
                return String.Format(CultureInfo.InvariantCulture, "{0}: Type={1}, Status={2}",
                    GetType().Name,
                    _type,
                    _status);
            }
            return String.Format(CultureInfo.InvariantCulture, "{0}: Type={1}, TriggerNumber={2}",
                GetType().Name,
                _type,
                _triggerNumber);
        }
        #endregion
    }
}
