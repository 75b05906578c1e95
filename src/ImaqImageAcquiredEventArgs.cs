/*
 * Event data for an asynchronous image acquisition. It adds the captured VisionImage to the error,
 * cancellation flag and user state that AsyncCompletedEventArgs carries. The image is stored as
 * given and returned without a call to RaiseExceptionIfNecessary, so it can be read even when
 * Error is set.
 */
using System;
using System.ComponentModel;
using NationalInstruments;
using NationalInstruments.Vision;

namespace NationalInstruments.Vision.Acquisition.Imaq
{
    /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqImageAcquiredEventArgs"]/Class/*'/>
    public class ImaqImageAcquiredEventArgs : AsyncCompletedEventArgs
    {
        private VisionImage _image = null;

        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqImageAcquiredEventArgs"]/Constructor[@name="Init" and @params="Exception error, Boolean cancelled, Object userState, VisionImage image"]/*'/>
        public ImaqImageAcquiredEventArgs(Exception error, bool cancelled, object userState, VisionImage image)
            : base(error, cancelled, userState)
        {
            _image = image;
        }

        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqImageAcquiredEventArgs.Image"]/Property/*'/>
        public VisionImage Image
        {
            get
            {
                // May be null; the constructor stores whatever image it receives.
                return _image;
            }
        }
    }
}
