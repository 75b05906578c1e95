/*
 * Holds a fixed set of acquisition buffers for one session and mirrors them into a native buffer
 * list that the acquisition driver reads. Construction creates the native list with one slot per
 * element, then builds each ImaqBuffer and writes its memory address and byte size into the
 * matching slot, so slot i always describes Items[i]. Lock locks the listed memory and records
 * that it did, so Dispose can unlock it before the list is destroyed. After Dispose the handle is
 * null, and ImaqBuffer members call ValidateBufferCollectionHandle so that a disposed collection
 * is rejected.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using NationalInstruments;
using NationalInstruments.Restricted;
using NationalInstruments.Vision;
using NationalInstruments.Vision.Acquisition.Imaq.Internal;

namespace NationalInstruments.Vision.Acquisition.Imaq
{
    /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqBufferCollection"]/Class/*'/>
    public class ImaqBufferCollection : ReadOnlyCollection<ImaqBuffer>, IDisposable
    {
        #region Constants

        private const ImaqBufferLocation DefaultBufferLocation = ImaqBufferLocation.System;
        private const ImaqBufferCollectionType DefaultBufferCollectionType = ImaqBufferCollectionType.VisionImage;

        #endregion

        #region Fields

        /// <summary>
        /// Chooses the kind of backing each buffer gets, and decides in SetBufferLimitEnforcement
        /// whether the session enforces buffer limits.
        /// </summary>
        private ImaqBufferCollectionType _collectionType;

        // cross-references
        private ImaqSession _session;

        /// <summary>
        /// Set by Lock and cleared by Dispose once it has unlocked; it tells Dispose whether
        /// UnlockMemory must run before DisposeBufferList.
        /// </summary>
        private bool _isLocked = false;

        #endregion

        #region Internal

        /// <summary>
        /// Native list whose slot i holds the address and size of Items[i]. It is null once
        /// disposed, and ValidateBufferCollectionHandle checks for that state.
        /// </summary>
        private ImaqBufferListHandle _bufferListHandle = null;

        #endregion

        // Methods
        #region Constructors

        internal ImaqBufferCollection(ImaqSession session, int numElements)
            : base(new List<ImaqBuffer>())
        {
            // A temporary VisionImage supplies the default border width for every buffer when the
            // caller passes no border; it is disposed once the collection is built.
            using (VisionImage image = new VisionImage())
                Initialize(session, numElements, ImaqBufferCollectionType.VisionImage, image.BorderWidth, ImaqBufferLocation.System);
        }

        internal ImaqBufferCollection(ImaqSession session, int numElements, ImaqBufferCollectionType collectionType)
            : base(new List<ImaqBuffer>())
        {
            using (VisionImage image = new VisionImage())
                Initialize(session, numElements, collectionType, image.BorderWidth, ImaqBufferLocation.System);
        }

        internal ImaqBufferCollection(ImaqSession session, int numElements, ImaqBufferCollectionType collectionType, int border) : base(new List<ImaqBuffer>())
        {
            Initialize(session, numElements, collectionType, border, ImaqBufferLocation.System);
        }

        internal ImaqBufferCollection(ImaqSession session, int numElements, ImaqBufferCollectionType collectionType, int border, ImaqBufferLocation location) : base(new List<ImaqBuffer>())
        {
            Initialize(session, numElements, collectionType, border, location);
        }

        private void Initialize(ImaqSession session, int numElements, ImaqBufferCollectionType collectionType, int border, ImaqBufferLocation location)
        {
            _isLocked = false;
            _collectionType = collectionType;

            _session = session;

            // The native list is created with numElements slots before any buffer exists, so the
            // loop can fill slot i as buffer i is made. Zero elements gives an empty list and no
            // buffers.
            _bufferListHandle = ImaqBufferManager.CreateBufferList(numElements);

            for (int i = 0; i < numElements; i++)
            {
                ImaqBuffer buffer = new ImaqBuffer(session, this, i, collectionType, border, location);

                this.Items.Add(buffer);

                // Byte size is the buffer's row width in pixels times the session height times
                // bytes per pixel. For example, 648 row pixels, 480 rows and 1 byte per pixel give
                // 311040 bytes.
                int actualSize = buffer.RowPixels * session.Height * buffer.BytesPerPixel;

                // set the element address
                ImaqBufferManager.SetBufferElement(_bufferListHandle, i, ImaqBufferItemType.Address, buffer.Buffer.ToInt64());
                // set the element size
                ImaqBufferManager.SetBufferElement(_bufferListHandle, i, ImaqBufferItemType.Size, actualSize);
            }
        }

        /// <summary>
        /// The finalizer passes false, so the buffers are left alone and only the native list is
        /// unlocked and released.
        /// </summary>
        ~ImaqBufferCollection()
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
            // Child buffers are disposed only on an explicit Dispose, because during finalization
            // other managed objects may already have been finalized.
            if (disposing)
            {
                foreach (ImaqBuffer buffer in this.Items)
                {
                    buffer.Dispose();
                }
            }

            if (this._bufferListHandle != null)
            {
                // Memory locked by Lock is unlocked before the list that describes it is
                // destroyed.
                if (_isLocked)
                {
                    ImaqBufferManager.UnlockMemory(_bufferListHandle);
                    _isLocked = false;
                }
                ImaqBufferManager.DisposeBufferList(_bufferListHandle);
                _bufferListHandle.Dispose();
                // Clearing the handle makes a second Dispose skip the native list and makes
                // ValidateBufferCollectionHandle throw from then on.
                _bufferListHandle = null;
            }
        }


        /// <include file='Imaq.Doc.xml' path='//Members[@name="ImaqBufferCollection.ToString"]/Method/*'/>
        public override string ToString()
        {
            return String.Format(CultureInfo.InvariantCulture, "{0}: Count={1}",
                this.GetType().Name,
                this.Count);
        }

        #endregion

        #region Internal


        internal ImaqBufferListHandle Handle
        {
            get
            {
                return _bufferListHandle;
            }
        }

        internal void SetBufferLimitEnforcement()
        {
            // Vision image collections turn buffer limit enforcement off for the session; every
            // other collection type turns it on.
            if (this._collectionType == ImaqBufferCollectionType.VisionImage)
            {
                ImaqBufferManager.SetBufferLimitEnforcement(_session.Handle, false);
            }
            else
            {
                ImaqBufferManager.SetBufferLimitEnforcement(_session.Handle, true);
            }
        }

        internal void ValidateBufferCollectionHandle()
        {
            if (this._bufferListHandle == null)
                throw ExceptionBuilder.BufferCollectionDisposed();
        }
        #endregion

        #region Private

        /// <summary>
        /// Locks the memory described by the native list and records this, so that Dispose unlocks
        /// it. The handle is passed without a check, so this must run before the collection is
        /// disposed.
        /// </summary>
        internal void Lock()
        {
            ImaqBufferManager.LockMemory(_bufferListHandle);
            _isLocked = true;
        }

        #endregion
    }
}
