/*
 * Stand-in for the NationalInstruments Vision library's image types: the pixel kinds, the pixel
 * value structures that PixelValue2D holds, and the Vision exceptions.
 */
using System;
using System.Runtime.InteropServices;

namespace NationalInstruments.Vision
{
    public enum ImageType
    {
        U8 = 0,
        I16 = 1,
        Single = 2,
        Complex = 3,
        Rgb32 = 4,
        Hsl32 = 5,
        RgbU64 = 6,
        U16 = 7
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Complex
    {
        public float Real;
        public float Imaginary;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Rgb32Value
    {
        public byte Blue;
        public byte Green;
        public byte Red;
        public byte Alpha;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RgbU64Value
    {
        public ushort Blue;
        public ushort Green;
        public ushort Red;
        public ushort Alpha;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Hsl32Value
    {
        public byte Luminance;
        public byte Saturation;
        public byte Hue;
        public byte Alpha;
    }

    [Serializable]
    public class VisionException : Exception
    {
        public VisionException(string message) : base(message)
        {
        }
    }

    [Serializable]
    public class ImageException : VisionException
    {
        public ImageException(string message) : base(message)
        {
        }
    }
}
