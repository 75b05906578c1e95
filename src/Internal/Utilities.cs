/*
 * Prepares acquisition destinations and moves pixels between driver memory and pixel arrays.
 */
using System;
using System.Runtime.InteropServices;
using NationalInstruments.Restricted;

namespace NationalInstruments.Vision.Acquisition.Imaq.Internal
{
    /// <summary>
    /// Helpers that create or check acquisition destinations and copy pixel rows between unmanaged
    /// addresses. CreateImage and CreatePixelArray reuse a caller's object when one is given and
    /// otherwise build one of the requested size and type, and the roi overloads truncate the
    /// rectangle's size to int. Pinned maps a pixel array to its typed backing array and pins it
    /// for one callback, and CopyRows and CopyRegion use that address to move rows whose source and
    /// destination strides may differ.
    /// </summary>
    internal static class Utilities
    {
        internal static VisionImage CreateImage(VisionImage image, int height, int width, ImageType type)
        {
            if (image == null)
                image = new VisionImage(type);
            else if (image.Type != type)
                throw ExceptionBuilder.ImageIncorrectType();
            // SetSize also runs on a caller's image, so a reused image is resized to the requested
            // size.
            image.SetSize(width, height);
            return image;
        }

        internal static VisionImage CreateImage(VisionImage image, RectangleContour roi, ImageType type)
        {
            return CreateImage(image, (int)roi.Height, (int)roi.Width, type);
        }

        internal static PixelValue2D CreatePixelArray(PixelValue2D pixelArray, int height, int width, ImageType type)
        {
            // A given array is returned unchanged, with no check of its size or type; otherwise
            // the array is read from a newly sized image.
            return pixelArray ?? CreateImage(null, height, width, type).ImageToArray();
        }

        internal static PixelValue2D CreatePixelArray(PixelValue2D pixelArray, RectangleContour roi, ImageType type)
        {
            return CreatePixelArray(pixelArray, (int)roi.Height, (int)roi.Width, type);
        }

        internal static Array GetArray(PixelValue2D pixelArray)
        {
            switch (pixelArray.PixelType)
            {
                case ImageType.U8: return pixelArray.U8;
                case ImageType.U16: return pixelArray.U16;
                case ImageType.I16: return pixelArray.I16;
                case ImageType.Single: return pixelArray.Single;
                case ImageType.Complex: return pixelArray.Complex;
                case ImageType.Rgb32: return pixelArray.Rgb32;
                case ImageType.RgbU64: return pixelArray.RgbU64;
                case ImageType.Hsl32: return pixelArray.Hsl32;
                // Any pixel type other than these eight throws.
                default: throw ExceptionBuilder.UnknownPixelType();
            }
        }

        // Pins the array so the driver can write into it; rowPixels is its column count.
        internal static int Pinned(PixelValue2D pixelArray, Func<IntPtr, int, int> action)
        {
            Array array = GetArray(pixelArray);
            GCHandle handle = GCHandle.Alloc(array, GCHandleType.Pinned);
            try
            {
                // The address is valid only inside action; finally unpins the array even when
                // action throws.
                return action(handle.AddrOfPinnedObject(), array.GetLength(1));
            }
            finally
            {
                handle.Free();
            }
        }

        internal static void CopyRows(IntPtr source, int sourceRowPixels, IntPtr destination, int destinationRowPixels,
            int width, int height, int bytesPerPixel)
        {
            // One managed row buffer of width * bytesPerPixel bytes is reused for every row, which
            // lets the two strides differ.
            byte[] row = new byte[width * bytesPerPixel];
            for (int y = 0; y < height; y++)
            {
                // Offsets use long arithmetic: row 2 with stride 646 and 2 bytes per pixel starts
                // 2 * 646 * 2 = 2584 bytes in.
                Marshal.Copy(new IntPtr(source.ToInt64() + (long)y * sourceRowPixels * bytesPerPixel), row, 0, row.Length);
                Marshal.Copy(row, 0, new IntPtr(destination.ToInt64() + (long)y * destinationRowPixels * bytesPerPixel), row.Length);
            }
        }

        // Copies the region roi of source to the top left corner of destination.
        internal static void CopyRegion(PixelValue2D source, RectangleContour roi, PixelValue2D destination)
        {
            Array from = GetArray(source);
            int left = (int)roi.Left, top = (int)roi.Top, width = (int)roi.Width, height = (int)roi.Height;
            // The region must fit inside the source: with 640 columns, left 600 and width 50 reach
            // column 650 and throw.
            if (left < 0 || top < 0 || width < 0 || height < 0 || left + width > from.GetLength(1) || top + height > from.GetLength(0))
                throw ExceptionBuilderBase.ArgumentOutOfRange("roi");
            // The pixel size comes from the source array's element type, not from a session.
            int bytesPerPixel = Marshal.SizeOf(from.GetType().GetElementType());
            // Both arrays stay pinned together while the copy runs.
            Pinned(source, (sourceAddress, sourceRowPixels) => Pinned(destination, (destinationAddress, destinationRowPixels) =>
            {
                // The copy starts at row top, column left of the source: top 10, left 20, stride
                // 640 and 2 bytes per pixel give (10 * 640 + 20) * 2 = 12840 bytes.
                CopyRows(new IntPtr(sourceAddress.ToInt64() + ((long)top * sourceRowPixels + left) * bytesPerPixel), sourceRowPixels,
                    destinationAddress, destinationRowPixels, width, height, bytesPerPixel);
                return 0;
            }));
        }
    }
}
