/*
 * Stand-in for the NationalInstruments Vision library's image: a pixel array of one image type and
 * size, with a border width that acquisition buffers reserve around it.
 */
using System;

namespace NationalInstruments.Vision
{
    public class VisionImage : IDisposable
    {
        private const int DefaultBorderWidth = 3;

        private PixelValue2D _pixels;

        public VisionImage() : this(ImageType.U8)
        {
        }

        public VisionImage(ImageType type)
        {
            _pixels = NewPixels(type, 0, 0);
            BorderWidth = DefaultBorderWidth;
        }

        public int BorderWidth { get; set; }

        public ImageType Type
        {
            get { return _pixels.PixelType; }
            set { _pixels = NewPixels(value, Height, Width); }
        }

        public int Width { get { return _pixels.Pixels.GetLength(1); } }

        public int Height { get { return _pixels.Pixels.GetLength(0); } }

        public void SetSize(int width, int height)
        {
            if (width < 0 || height < 0)
                throw new ImageException("The image size must not be negative.");
            if (width != Width || height != Height)
                _pixels = NewPixels(Type, height, width);
        }

        public PixelValue2D ImageToArray()
        {
            return new PixelValue2D(Type, (Array)_pixels.Pixels.Clone());
        }

        public void ArrayToImage(PixelValue2D pixels)
        {
            if (pixels == null)
                throw new ArgumentNullException("pixels");
            _pixels = new PixelValue2D(pixels.PixelType, (Array)pixels.Pixels.Clone());
        }

        public void Dispose()
        {
        }

        private static PixelValue2D NewPixels(ImageType type, int height, int width)
        {
            Type elementType;
            switch (type)
            {
                case ImageType.U8: elementType = typeof(byte); break;
                case ImageType.U16: elementType = typeof(ushort); break;
                case ImageType.I16: elementType = typeof(short); break;
                case ImageType.Single: elementType = typeof(float); break;
                case ImageType.Complex: elementType = typeof(Complex); break;
                case ImageType.Rgb32: elementType = typeof(Rgb32Value); break;
                case ImageType.RgbU64: elementType = typeof(RgbU64Value); break;
                case ImageType.Hsl32: elementType = typeof(Hsl32Value); break;
                default: throw new ImageException("Unknown image type.");
            }
            return new PixelValue2D(type, Array.CreateInstance(elementType, height, width));
        }
    }
}
