/*
 * Event data for an asynchronous pixel-array acquisition. It adds the captured array to the error,
 * cancellation flag and user state that AsyncCompletedEventArgs carries. The array is stored as
 * given and returned without a call to RaiseExceptionIfNecessary, so it can be read even when
 * Error is set or Cancelled is true.
 */
using System;
using System.ComponentModel;
using NationalInstruments;
using NationalInstruments.Vision;

namespace NationalInstruments.Vision.Acquisition.Imaq
{
    /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqPixelArrayAcquiredEventArgs"]/Class/*'/>
    public class ImaqPixelArrayAcquiredEventArgs : AsyncCompletedEventArgs
    {
        private PixelValue2D _pixelArray = null;

        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqPixelArrayAcquiredEventArgs"]/Constructor[@name="Init" and @params="Exception error, Boolean cancelled, Object userState, PixelValue2D pixelArray"]/*'/>
        public ImaqPixelArrayAcquiredEventArgs(Exception error, bool cancelled, object userState, PixelValue2D pixelArray)
            : base(error, cancelled, userState)
        {
            _pixelArray = pixelArray;
        }

        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqPixelArrayAcquiredEventArgs.PixelArray"]/Property/*'/>
        public PixelValue2D PixelArray
        {
            get
            {
                // May be null; nothing here checks the array that was passed in.
                return _pixelArray;
            }
        }
    }
}
