/*
 * Stand-in for the NationalInstruments Vision library's two-dimensional pixel array: it holds one
 * [row, column] array of the pixel type it was built with.
 */
using System;

namespace NationalInstruments.Vision
{
    public class PixelValue2D
    {
        private readonly ImageType _pixelType;
        private readonly Array _array;

        public PixelValue2D(byte[,] array) : this(ImageType.U8, array) { }
        public PixelValue2D(ushort[,] array) : this(ImageType.U16, array) { }
        public PixelValue2D(short[,] array) : this(ImageType.I16, array) { }
        public PixelValue2D(float[,] array) : this(ImageType.Single, array) { }
        public PixelValue2D(Complex[,] array) : this(ImageType.Complex, array) { }
        public PixelValue2D(Rgb32Value[,] array) : this(ImageType.Rgb32, array) { }
        public PixelValue2D(RgbU64Value[,] array) : this(ImageType.RgbU64, array) { }
        public PixelValue2D(Hsl32Value[,] array) : this(ImageType.Hsl32, array) { }

        internal PixelValue2D(ImageType pixelType, Array array)
        {
            if (array == null)
                throw new ArgumentNullException("array");
            _pixelType = pixelType;
            _array = array;
        }

        public ImageType PixelType { get { return _pixelType; } }

        internal Array Pixels { get { return _array; } }

        public byte[,] U8 { get { return _array as byte[,]; } }
        public ushort[,] U16 { get { return _array as ushort[,]; } }
        public short[,] I16 { get { return _array as short[,]; } }
        public float[,] Single { get { return _array as float[,]; } }
        public Complex[,] Complex { get { return _array as Complex[,]; } }
        public Rgb32Value[,] Rgb32 { get { return _array as Rgb32Value[,]; } }
        public RgbU64Value[,] RgbU64 { get { return _array as RgbU64Value[,]; } }
        public Hsl32Value[,] Hsl32 { get { return _array as Hsl32Value[,]; } }
    }
}
