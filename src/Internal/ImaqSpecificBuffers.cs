/*
 * The memory behind one ImaqBuffer. A vision-image buffer keeps a border of the given width around
 * the image, as an image would; a pixel-array buffer has no border, so its rows are packed.
 */
using System;
using System.Runtime.InteropServices;

namespace NationalInstruments.Vision.Acquisition.Imaq.Internal
{
    /// <summary>
    /// Allocates one zeroed block of unmanaged memory for an acquisition buffer, sized from the
    /// session's width, height and bytes per pixel with the border added on every side. Buffer
    /// points at the first image pixel past the top and left borders, and RowPixels is the stride
    /// including both side borders, so writing at Buffer with that stride fills only the image
    /// area. ToPixelArray copies that area into a new pixel array, ToImage wraps the copy in an
    /// image of the same border width, and Dispose frees the block once.
    /// </summary>
    internal interface IImaqSpecificBuffer : IDisposable
    {
        ImageType ImageType { get; }
        IntPtr Buffer { get; }
        int RowPixels { get; }
        int BytesPerPixel { get; }
        VisionImage ToImage();
        PixelValue2D ToPixelArray();
    }

    internal class ImaqVisionImageBuffer : IImaqSpecificBuffer
    {
        private IntPtr _memory;
        private readonly int _width, _height, _border;

        internal ImaqVisionImageBuffer(ImaqSession session, int border, ImaqBufferLocation location)
        {
            ImageType = session.ImageType;
            BytesPerPixel = session.BytesPerPixel;
            _width = session.Width;
            _height = session.Height;
            _border = border;
            RowPixels = _width + 2 * border;
            // Border rows are added above and below as well: width 640, height 480, border 3 and 1
            // byte per pixel give 646 * 486 = 313956 bytes.
            int size = RowPixels * (_height + 2 * border) * BytesPerPixel;
            _memory = Marshal.AllocHGlobal(size);
            // AllocHGlobal leaves the memory uninitialized, so this makes the borders start as
            // zero pixels.
            Marshal.Copy(new byte[size], 0, _memory, size);
        }

        public ImageType ImageType { get; private set; }
        public int RowPixels { get; private set; }
        public int BytesPerPixel { get; private set; }

        public IntPtr Buffer
        {
            // For border 3, RowPixels 646 and 2 bytes per pixel, the offset is (3 * 646 + 3) * 2 =
            // 3882 bytes.
            get { return new IntPtr(_memory.ToInt64() + ((long)_border * RowPixels + _border) * BytesPerPixel); }
        }

        public PixelValue2D ToPixelArray()
        {
            PixelValue2D pixelArray = Utilities.CreatePixelArray(null, _height, _width, ImageType);
            Utilities.Pinned(pixelArray, (address, rowPixels) =>
            {
                // Only _width pixels of each row are copied, so border pixels never reach the
                // array.
                Utilities.CopyRows(Buffer, RowPixels, address, rowPixels, _width, _height, BytesPerPixel);
                return 0;
            });
            return pixelArray;
        }

        public VisionImage ToImage()
        {
            VisionImage image = new VisionImage(ImageType);
            image.BorderWidth = _border;
            image.ArrayToImage(ToPixelArray());
            return image;
        }

        public void Dispose()
        {
            // Zeroing the field makes a second Dispose do nothing.
            if (_memory != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_memory);
                _memory = IntPtr.Zero;
            }
        }
    }

    internal sealed class ImaqPixelArrayBuffer : ImaqVisionImageBuffer
    {
        internal ImaqPixelArrayBuffer(ImaqSession session, int border)
            : base(session, 0, ImaqBufferLocation.System)
        {
        }
    }
}
