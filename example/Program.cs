/*
 * Short example: opens a session on the simulated board img0, reads a few attributes, snaps one
 * image and one pixel array, prints their size and a few pixel values, then closes the session.
 */
using System;
using NationalInstruments.Vision;
using NationalInstruments.Vision.Acquisition.Imaq;

namespace Example
{
    internal static class Program
    {
        private static void Main()
        {
            Console.WriteLine("Interfaces: " + string.Join(", ", ImaqSession.EnumerateInterfaces()));
            using (ImaqSession session = new ImaqSession("img0"))
            {
                Console.WriteLine(session);
                ImaqAttributeCollection attributes = session.Attributes;
                Console.WriteLine("ROI width: " + attributes[ImaqStandardAttribute.RoiWidth].GetValue());
                Console.WriteLine("ROI height: " + attributes[ImaqStandardAttribute.RoiHeight].GetValue());
                Console.WriteLine("Frame rate: " + attributes[ImaqStandardAttribute.FrameRate].GetValue());

                using (VisionImage image = new VisionImage())
                {
                    session.Snap(image);
                    byte[,] pixels = image.ImageToArray().U8;
                    Console.WriteLine("Image: {0}x{1} {2}, first pixels {3} {4} {5}",
                        image.Width, image.Height, image.Type, pixels[0, 0], pixels[0, 1], pixels[1, 1]);
                }

                PixelValue2D array = session.Snap(new PixelValue2D(new byte[480, 640]));
                Console.WriteLine("Pixel array: {0}x{1}, first pixels {2} {3} {4}",
                    array.U8.GetLength(1), array.U8.GetLength(0), array.U8[0, 0], array.U8[0, 1], array.U8[1, 1]);
                session.Close();
            }
        }
    }
}
