/*
 * Represents one acquisition buffer: its pixel memory and its slot in the owning collection's
 * native buffer list. The constructor picks a pixel-array or vision-image backing object according
 * to the collection type. The internal properties forward address, row width, bytes per pixel and
 * image type from that backing object so the collection can fill the list. The public slot
 * properties read or write fields of slot _index through the collection's handle, so they need
 * both this buffer and the collection to be undisposed. ToImage and ToPixelArray convert the
 * captured data through the backing object.
 */
using System;
using System.Globalization;
using NationalInstruments;
using NationalInstruments.Restricted;
using NationalInstruments.Vision;
using NationalInstruments.Vision.Acquisition.Imaq.Internal;

namespace NationalInstruments.Vision.Acquisition.Imaq
{
    /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqBuffer"]/Class/*'/>
    public class ImaqBuffer : IDisposable
    {
        #region Fields

        /// <summary>
        /// Position of this buffer in the collection; it is also the native list slot that the slot
        /// properties address.
        /// </summary>
        private int _index = 0;
        /// <summary>
        /// Border width given at creation. BorderSize returns it without asking the driver.
        /// </summary>
        private int _border = 0;
        private ImaqBufferCollectionType _type;

        // Cross-reference
        private ImaqBufferCollection _bufferCollection;
        #endregion

        #region Internal

        /// <summary>
        /// Owns the pixel memory. It is null after Dispose, and ValidateBuffer treats that as
        /// disposed.
        /// </summary>
        private IImaqSpecificBuffer _specificBuffer = null;

        #endregion

        // Methods
        #region Constructors and Destructors
        internal ImaqBuffer(
            ImaqSession session,
            ImaqBufferCollection bufferCollection,
            int index,
            ImaqBufferCollectionType collectionType,
            int border,
            ImaqBufferLocation location)
        {
            // Only PixelValue2D collections get a pixel-array backing. Every other type, including
            // VisionImage, gets a vision-image backing, which alone receives the location
            // argument.
            if (collectionType == ImaqBufferCollectionType.PixelValue2D)
            {
                _specificBuffer = new ImaqPixelArrayBuffer(session, border);
            }
            else
            {
                _specificBuffer = new ImaqVisionImageBuffer(session, border, location);
            }

            _index = index;
            _border = border;
            _type = collectionType;
            _bufferCollection = bufferCollection;
        }

        /// <include file='Imaq.Doc.xml' path='//Members[@name="IDisposable.Dispose"]/Method/*'/> 
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The backing object is released only when disposing is true; the collection's Dispose
        /// calls this for each of its buffers.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_specificBuffer != null)
                {
                    _specificBuffer.Dispose();
                    // Nulling it makes later Dispose calls do nothing and makes ValidateBuffer
                    // throw.
                    _specificBuffer = null;
                }
            }
        }
        
        #endregion

        #region Internal Properties

        /// <summary>
        /// These internal forwards skip ValidateBuffer and use the backing object directly. They
        /// are used only before disposal, while the collection builds its list.
        /// </summary>
        internal ImageType ImageType
        {
            get
            {
                return _specificBuffer.ImageType;
            }
        }

        internal IntPtr Buffer
        {
            get
            {
                return _specificBuffer.Buffer;
            }
        }

        internal int RowPixels
        {
            get
            {
                return _specificBuffer.RowPixels;
            }
        }

        internal int BytesPerPixel
        {
            get
            {
                return _specificBuffer.BytesPerPixel;
            }
        }

        #endregion

        #region Properties

        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqBuffer.Height"]/Property/*'/>
        public int Height
        {
            get
            {
                // Both checks are needed: this buffer and the collection's native list can each be
                // disposed.
                ValidateBuffer();
                _bufferCollection.ValidateBufferCollectionHandle();

                int value;
                // Reads the ActualHeight field of this slot from the driver, not the session
                // height that was used when the buffer was sized.
                ImaqBufferManager.GetBufferElement(_bufferCollection.Handle, _index, ImaqBufferItemType.ActualHeight, out value);
                return value;
            }
        }

        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqBuffer.Channel"]/Property/*'/>
        public int Channel
        {
            get
            {
                ValidateBuffer();
                _bufferCollection.ValidateBufferCollectionHandle();

                Int32 value;
                ImaqBufferManager.GetBufferElement(_bufferCollection.Handle, _index, ImaqBufferItemType.Channel, out value);
                return value;
            }
            set
            {
                ValidateBuffer();
                _bufferCollection.ValidateBufferCollectionHandle();

                // Validate value
                PreConditions.CheckNonNegative(value, "value");

                // Negative channels are rejected before they reach the driver.
                ImaqBufferManager.SetBufferElement(_bufferCollection.Handle, _index, ImaqBufferItemType.Channel, value);
            }
        }

        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqBuffer.Size"]/Property/*'/>
        public int Size
        {
            get
            {
                ValidateBuffer();
                _bufferCollection.ValidateBufferCollectionHandle();

                Int32 value;
                // Reads the Size field of this slot. The collection wrote row pixels times height
                // times bytes per pixel there when it was built.
                ImaqBufferManager.GetBufferElement(_bufferCollection.Handle, _index, ImaqBufferItemType.Size, out value);
                return value;
            }
        }

        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqBuffer.BorderSize"]/Property/*'/>
        public int BorderSize
        {
            get
            {
                // Only the buffer is checked, because the border is stored locally and no list
                // access is needed.
                ValidateBuffer();
                return _border;
            }
        }

        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqBuffer.SkipCount"]/Property/*'/>
        [CLSCompliant(false)]
        public UInt32 SkipCount
        {
            get
            {
                ValidateBuffer();
                _bufferCollection.ValidateBufferCollectionHandle();

                UInt32 value;
                ImaqBufferManager.GetBufferElement(_bufferCollection.Handle, _index, ImaqBufferItemType.SkipCount, out value);
                return value;
            }
            set
            {
                ValidateBuffer();
                _bufferCollection.ValidateBufferCollectionHandle();

                // SkipCount is unsigned, so no range check is needed before writing it to the
                // slot.
                ImaqBufferManager.SetBufferElement(_bufferCollection.Handle, _index, ImaqBufferItemType.SkipCount, value);
            }
        }

        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqBuffer.Command"]/Property/*'/>
        public ImaqBufferCommand Command
        {
            get
            {
                ValidateBuffer();
                _bufferCollection.ValidateBufferCollectionHandle();

                ImaqBufferCommand value;
                ImaqBufferManager.GetBufferElement(_bufferCollection.Handle, _index, ImaqBufferItemType.Command, out value);
                return value;
            }
            set
            {
                ValidateBuffer();
                _bufferCollection.ValidateBufferCollectionHandle();

                // Validate value
                PreConditions.CheckEnum(value);

                // Undefined enum values are rejected by CheckEnum before the command is written to
                // the slot.
                ImaqBufferManager.SetBufferElement(_bufferCollection.Handle, _index, ImaqBufferItemType.Command, value);
            }
        }
        #endregion

        #region Public
        // Methods

        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqBuffer.ToImage"]/Method/*'/>
        public VisionImage ToImage()
        {
            ValidateBuffer();
            // The backing object does the conversion, so the result depends on whether this buffer
            // was built for vision images or pixel arrays.
            return _specificBuffer.ToImage();
        }

        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqBuffer.ToPixelArray"]/Method/*'/>
        public PixelValue2D ToPixelArray()
        {
            ValidateBuffer();
            return _specificBuffer.ToPixelArray();
        }

        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqBuffer.ToString"]/Method/*'/>
        public override string ToString()
        {
            return String.Format(CultureInfo.InvariantCulture, "{0}: Type={1}",
                this.GetType().Name,
                this._type);
        }
        #endregion

        /// <summary>
        /// Guards every public member except ToString against use after Dispose.
        /// </summary>
        private void ValidateBuffer()
        {
            if (_specificBuffer == null)
                throw ExceptionBuilder.BufferDisposed();
        }
    }
}
