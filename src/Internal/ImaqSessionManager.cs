/*
 * Turns each session operation into driver calls, checks the driver's status and moves pixels
 * between driver frames and VisionImage or PixelValue2D. The Area forms acquire the whole frame
 * and copy the region out of it.
 */
using System;
using System.Runtime.InteropServices;
using ImaqSimulation;
using NationalInstruments.Restricted;

namespace NationalInstruments.Vision.Acquisition.Imaq.Internal
{
    /// <summary>
    /// Each method takes the driver handles it needs and sends each driver status through Check, so
    /// a negative status becomes an ImaqException. The image forms allocate a full frame on every
    /// call.
    /// </summary>
    internal static class ImaqSessionManager
    {
        /// <summary>
        /// Every driver status passes through here to CheckErrorAndThrow. Zero and positive values
        /// return without effect.
        /// </summary>
        private static void Check(int status)
        {
            ExceptionBuilder.CheckErrorAndThrow(status);
        }

        #region Interfaces and sessions
        /// <summary>
        /// The driver's array is returned as is, and no status is checked here.
        /// </summary>
        internal static string[] EnumerateInterfaces()
        {
            return SimulatedDriver.InterfaceNames();
        }

        /// <summary>
        /// The interface id opened from name is later used to open sessions and for Reset and
        /// CloseInterface.
        /// </summary>
        internal static ImaqInterfaceHandle OpenInterface(string name)
        {
            uint id;
            Check(SimulatedDriver.InterfaceOpen(name, out id));
            return new ImaqInterfaceHandle(id);
        }

        internal static ImaqSessionHandle OpenSession(ImaqInterfaceHandle handle)
        {
            uint id;
            Check(SimulatedDriver.SessionOpen(handle.Id, out id));
            return new ImaqSessionHandle(id);
        }

        /// <summary>
        /// Sessions, interfaces and pulses (in DisposePulse) all close through the same driver
        /// Close call, with only the id differing.
        /// </summary>
        internal static void CloseSession(ImaqSessionHandle handle)
        {
            Check(SimulatedDriver.Close(handle.Id));
        }

        internal static void CloseInterface(ImaqInterfaceHandle handle)
        {
            Check(SimulatedDriver.Close(handle.Id));
        }

        internal static void Reset(ImaqInterfaceHandle handle)
        {
            Check(SimulatedDriver.InterfaceReset(handle.Id));
        }
        #endregion

        #region Region of interest and lookup tables
        /// <summary>
        /// Reads an int attribute by its standard key. If the driver stores another type, the
        /// unboxing in ImaqAttributeManager throws InvalidCastException.
        /// </summary>
        private static int Attribute(ImaqSessionHandle handle, ImaqStandardAttribute attribute)
        {
            int value;
            ImaqAttributeManager.GetAttribute(handle, (int)attribute, out value);
            return value;
        }

        /// <summary>
        /// Makes four separate driver reads in the order left, top, width, height, the same order
        /// that ConfigureRoi sends.
        /// </summary>
        internal static RectangleContour GetRoi(ImaqSessionHandle handle)
        {
            return new RectangleContour(Attribute(handle, ImaqStandardAttribute.RoiLeft), Attribute(handle, ImaqStandardAttribute.RoiTop),
                Attribute(handle, ImaqStandardAttribute.RoiWidth), Attribute(handle, ImaqStandardAttribute.RoiHeight));
        }

        internal static void ConfigureRoi(ImaqSessionHandle handle, RectangleContour roi)
        {
            // The int casts drop any fractional part of the rectangle, so 10.7 becomes 10 and -0.5
            // becomes 0.
            Check(SimulatedDriver.ConfigureRoi(handle.Id, (int)roi.Left, (int)roi.Top, (int)roi.Width, (int)roi.Height));
        }

        /// <summary>
        /// The driver adjusts the four values in the array in place according to fitMode, and the
        /// result is rebuilt from them. The input rectangle is left as it was.
        /// </summary>
        internal static RectangleContour FitRegionOfInterest(ImaqSessionHandle handle, ImaqRoiFitMode fitMode, RectangleContour roi)
        {
            int[] fitted = { (int)roi.Left, (int)roi.Top, (int)roi.Width, (int)roi.Height };
            Check(SimulatedDriver.FitRoi(handle.Id, (int)fitMode, fitted));
            return new RectangleContour(fitted[0], fitted[1], fitted[2], fitted[3]);
        }

        internal static void SetUserLookupTable(ImaqSessionHandle handle, ImaqLookupTableType lutType, byte[] lutArray)
        {
            Check(SimulatedDriver.SetLookupTable(handle.Id, (int)lutType, Array.ConvertAll(lutArray, v => (int)v)));
        }

        internal static void SetUserLookupTable(ImaqSessionHandle handle, ImaqLookupTableType lutType, short[] lutArray)
        {
            // Each short is read as unsigned first, so -1 goes to the driver as 65535 and -32768
            // as 32768.
            Check(SimulatedDriver.SetLookupTable(handle.Id, (int)lutType, Array.ConvertAll(lutArray, v => (int)(ushort)v)));
        }
        #endregion

        #region Snap and grab
        // A pixel array of the session's frame size and type.
        private static PixelValue2D Frame(ImaqSessionHandle handle)
        {
            // Rows come from RoiHeight and columns from RoiWidth, so the array is indexed [row,
            // column]. The ImageType attribute is cast to ImageType.
            return Utilities.CreatePixelArray(null, Attribute(handle, ImaqStandardAttribute.RoiHeight),
                Attribute(handle, ImaqStandardAttribute.RoiWidth), (ImageType)Attribute(handle, ImaqStandardAttribute.ImageType));
        }

        /// <summary>
        /// Sizes the destination to the rectangle through CreatePixelArray, copies the rectangle
        /// out of the full frame and returns the destination. The VisionImage forms pass null and
        /// use the returned array.
        /// </summary>
        private static PixelValue2D Region(PixelValue2D frame, RectangleContour roi, PixelValue2D pixelArray)
        {
            pixelArray = Utilities.CreatePixelArray(pixelArray, roi, frame.PixelType);
            Utilities.CopyRegion(frame, roi, pixelArray);
            return pixelArray;
        }

        internal static void Snap(ImaqSessionHandle handle, PixelValue2D pixelArray)
        {
            // Pinned gives the driver the array's address and its row length in pixels, and the
            // driver writes the frame into that memory. The driver's status comes back out of
            // Pinned to Check.
            Check(Utilities.Pinned(pixelArray, (address, rowPixels) => SimulatedDriver.Snap(handle.Id, address, rowPixels)));
        }

        internal static void Snap(ImaqSessionHandle handle, VisionImage image)
        {
            // A new full frame is allocated and filled on each call before the image takes its
            // pixels.
            PixelValue2D frame = Frame(handle);
            Snap(handle, frame);
            image.ArrayToImage(frame);
        }

        internal static void SnapArea(ImaqSessionHandle handle, PixelValue2D pixelArray, RectangleContour roi)
        {
            // The whole frame is acquired whatever the size of roi. Only the copy is limited to
            // the rectangle.
            PixelValue2D frame = Frame(handle);
            Snap(handle, frame);
            Region(frame, roi, pixelArray);
        }

        internal static void SnapArea(ImaqSessionHandle handle, VisionImage image, RectangleContour roi)
        {
            PixelValue2D frame = Frame(handle);
            Snap(handle, frame);
            image.ArrayToImage(Region(frame, roi, null));
        }

        internal static void GrabSetup(ImaqSessionHandle handle, bool startNow)
        {
            // startNow is handed to the driver unchanged, as in RingSetup and SequenceSetup.
            Check(SimulatedDriver.GrabSetup(handle.Id, startNow));
        }

        internal static void Grab(ImaqSessionHandle handle, PixelValue2D pixelArray, bool waitForNextBuffer)
        {
            // waitForNextBuffer goes to the driver unchanged. Otherwise this mirrors the
            // pixel-array Snap.
            Check(Utilities.Pinned(pixelArray, (address, rowPixels) => SimulatedDriver.Grab(handle.Id, address, rowPixels, waitForNextBuffer)));
        }

        internal static void Grab(ImaqSessionHandle handle, VisionImage image, bool waitForNextBuffer)
        {
            // Follows the same frame-then-image path as Snap, but through Grab.
            PixelValue2D frame = Frame(handle);
            Grab(handle, frame, waitForNextBuffer);
            image.ArrayToImage(frame);
        }

        internal static void GrabArea(ImaqSessionHandle handle, PixelValue2D pixelArray, RectangleContour roi, bool waitForNextBuffer)
        {
            PixelValue2D frame = Frame(handle);
            Grab(handle, frame, waitForNextBuffer);
            Region(frame, roi, pixelArray);
        }

        internal static void GrabArea(ImaqSessionHandle handle, VisionImage image, RectangleContour roi, bool waitForNextBuffer)
        {
            PixelValue2D frame = Frame(handle);
            Grab(handle, frame, waitForNextBuffer);
            image.ArrayToImage(Region(frame, roi, null));
        }
        #endregion

        #region Buffer lists and acquisition
        /// <summary>
        /// The collection's limit enforcement and memory lock are set up before the driver receives
        /// the list id, so enforcement is already on when the driver takes the list. lastCommand
        /// and skipCounts are passed as given.
        /// </summary>
        private static void ConfigureList(ImaqSessionHandle handle, ImaqBufferCollection bufferList, int lastCommand, int[] skipCounts, bool startNow)
        {
            bufferList.SetBufferLimitEnforcement();
            bufferList.Lock();
            Check(SimulatedDriver.ConfigureList(handle.Id, bufferList.Handle.Id, lastCommand, skipCounts, startNow));
        }

        internal static void RingSetup(ImaqSessionHandle handle, ImaqBufferCollection bufferList, uint skipCount, bool startNow)
        {
            // A ring ends with Loop and uses a single skip count, so skipCount 2 is sent as the
            // one-element array {2}.
            ConfigureList(handle, bufferList, (int)ImaqBufferCommand.Loop, new int[] { (int)skipCount }, startNow);
        }

        internal static void SequenceSetup(ImaqSessionHandle handle, ImaqBufferCollection bufferList, uint[] skipCount, bool startNow)
        {
            // A sequence ends with Stop and passes one skip count per entry of skipCount, each
            // converted to int.
            ConfigureList(handle, bufferList, (int)ImaqBufferCommand.Stop, Array.ConvertAll(skipCount, v => (int)v), startNow);
        }

        internal static void ConfigureAcquisition(ImaqSessionHandle handle, ImaqBufferCollection bufferList)
        {
            // -1 matches none of Next, Loop or Stop. No skip counts are sent, and startNow is
            // false.
            ConfigureList(handle, bufferList, -1, null, false);
        }

        internal static void Start(ImaqSessionHandle handle)
        {
            Check(SimulatedDriver.Start(handle.Id));
        }

        internal static void Stop(ImaqSessionHandle handle)
        {
            Check(SimulatedDriver.Stop(handle.Id));
        }

        internal static void Acquire(ImaqSessionHandle handle)
        {
            Check(SimulatedDriver.Acquire(handle.Id));
        }

        internal static void AcquireAsync(ImaqSessionHandle handle, ImaqAcquisitionEventHandler callback)
        {
            // The driver's callback also carries a signal identifier. The lambda drops it and
            // forwards the other four arguments.
            Check(SimulatedDriver.AcquireAsync(handle.Id, (session, error, signal, identifier, data) => callback(session, error, signal, data)));
        }

        // Returns the driver's status code.
        internal static uint Abort(ImaqSessionHandle handle)
        {
            uint lastBuffer;
            // The driver's last-buffer output is discarded, and the status is cast rather than
            // checked. A status of -3 therefore comes back as 4294967293.
            return (uint)SimulatedDriver.Abort(handle.Id, out lastBuffer);
        }

        internal static bool GetStatus(ImaqSessionHandle handle)
        {
            uint bufferIndex;
            // Discards the buffer index for callers that need only the running flag.
            return GetStatus(handle, out bufferIndex);
        }

        internal static bool GetStatus(ImaqSessionHandle handle, out uint bufferIndex)
        {
            bool running;
            Check(SimulatedDriver.GetStatus(handle.Id, out running, out bufferIndex));
            return running;
        }

        internal static uint GetBufferSize(ImaqSessionHandle handle)
        {
            int size;
            Check(SimulatedDriver.GetBufferSize(handle.Id, out size));
            return (uint)size;
        }

        internal static uint Extract(ImaqSessionHandle handle, uint bufferNumber, out int bufferIndex)
        {
            uint extracted;
            // Returns the number the driver reports as extracted, with its list index in
            // bufferIndex.
            Check(SimulatedDriver.Extract(handle.Id, bufferNumber, out extracted, out bufferIndex));
            return extracted;
        }

        internal static uint Copy(ImaqSessionHandle handle, uint bufferNumber, ImaqOverwriteMode overwriteMode, PixelValue2D pixelArray)
        {
            // Initialised because it is assigned inside the lambda, which the compiler cannot
            // prove runs before the return.
            uint copied = 0;
            Check(Utilities.Pinned(pixelArray, (address, rowPixels) =>
                SimulatedDriver.Copy(handle.Id, bufferNumber, (int)overwriteMode, address, rowPixels, out copied)));
            return copied;
        }

        internal static uint Copy(ImaqSessionHandle handle, uint bufferNumber, ImaqOverwriteMode overwriteMode, VisionImage image)
        {
            // The buffer is copied into a full frame first and then handed to the image. The
            // returned number is the one the driver reported.
            PixelValue2D frame = Frame(handle);
            uint copied = Copy(handle, bufferNumber, overwriteMode, frame);
            image.ArrayToImage(frame);
            return copied;
        }

        internal static uint CopyArea(ImaqSessionHandle handle, uint bufferNumber, RectangleContour roi, ImaqOverwriteMode overwriteMode, PixelValue2D pixelArray)
        {
            // As in Copy, the whole buffer is copied out before the rectangle is cut from it.
            PixelValue2D frame = Frame(handle);
            uint copied = Copy(handle, bufferNumber, overwriteMode, frame);
            Region(frame, roi, pixelArray);
            return copied;
        }

        internal static uint CopyArea(ImaqSessionHandle handle, uint bufferNumber, RectangleContour roi, ImaqOverwriteMode overwriteMode, VisionImage image)
        {
            PixelValue2D frame = Frame(handle);
            uint copied = Copy(handle, bufferNumber, overwriteMode, frame);
            image.ArrayToImage(Region(frame, roi, null));
            return copied;
        }
        #endregion

        #region Signals and triggers
        internal static void WaitForSignal(ImaqSessionHandle handle, ImaqSignalEventDescriptor descriptor, int timeout)
        {
            // The descriptor's type, identifier and state go to the driver as ints, and timeout
            // goes unchanged.
            Check(SimulatedDriver.WaitForSignal(handle.Id, (int)descriptor.Type, descriptor.SignalIdentifier, (int)descriptor.State, timeout));
        }

        // The name travels as a native string that is freed once the callback ends the wait.
        internal static void WaitForSignalAsync(ImaqSessionHandle handle, ImaqSignalEventDescriptor descriptor, ImaqWaitForSignalEventHandler callback, string name)
        {
            // Allocated before the driver call so that the pointer can travel as the callback's
            // user data.
            IntPtr data = Marshal.StringToHGlobalAnsi(name);
            SimulatedCallback driverCallback = (session, error, type, identifier, userData) =>
            {
                // The handler's result decides ownership: only a result of 0 frees the string, and
                // any other result leaves it allocated.
                uint result = callback(session, error, (ImaqSignalType)type, identifier, userData);
                if (result == 0)
                    Marshal.FreeHGlobal(userData);
                return result;
            };
            int status = SimulatedDriver.WaitForSignalAsync(handle.Id, (int)descriptor.Type, descriptor.SignalIdentifier, (int)descriptor.State, driverCallback, data);
            // When the driver does not return Success, the string is freed here, before Check sees
            // the status.
            if (status != SimulatedDriver.Success)
                Marshal.FreeHGlobal(data);
            Check(status);
        }

        internal static void ResetEncoderPosition(ImaqSessionHandle handle)
        {
            Check(SimulatedDriver.ResetEncoder(handle.Id));
        }

        private static bool ActiveHigh(ImaqSignalDescriptor descriptor)
        {
            // Any polarity other than ActiveHigh, including an undefined value, counts as active
            // low.
            return descriptor.Polarity == ImaqTriggerPolarity.ActiveHigh;
        }

        internal static void ConfigureTrigger(ImaqSessionHandle handle, ImaqSignalDescriptor descriptor, int timeout, ImaqTriggerAction action)
        {
            // The final argument is a skip count, 0 for an ordinary trigger.
            Check(SimulatedDriver.ConfigureTrigger(handle.Id, (int)descriptor.Type, descriptor.SignalIdentifier, ActiveHigh(descriptor), timeout, (int)action, 0));
        }

        internal static void ConfigureLineTrigger(ImaqSessionHandle handle, ImaqSignalDescriptor descriptor, uint skipCount)
        {
            // A line trigger sends timeout 0, the Line action and skipCount as the final argument.
            Check(SimulatedDriver.ConfigureTrigger(handle.Id, (int)descriptor.Type, descriptor.SignalIdentifier, ActiveHigh(descriptor), 0, (int)ImaqTriggerAction.Line, (int)skipCount));
        }

        internal static void UnconfigureTrigger(ImaqSessionHandle handle, ImaqSignalDescriptor descriptor)
        {
            Check(SimulatedDriver.UnconfigureTrigger(handle.Id, (int)descriptor.Type, descriptor.SignalIdentifier));
        }

        internal static void ClearTriggers(ImaqSessionHandle handle)
        {
            Check(SimulatedDriver.ClearTriggers(handle.Id));
        }

        internal static void DriveTrigger(ImaqSessionHandle handle, ImaqSignalDescriptor descriptor, ImaqTriggerDriveSource source)
        {
            Check(SimulatedDriver.DriveLine(handle.Id, (int)descriptor.Type, descriptor.SignalIdentifier, (int)source));
        }

        internal static bool ReadTrigger(ImaqSessionHandle handle, ImaqSignalDescriptor descriptor)
        {
            bool level;
            Check(SimulatedDriver.ReadLine(handle.Id, (int)descriptor.Type, descriptor.SignalIdentifier, out level));
            return level;
        }

        internal static void RouteTrigger(ImaqSessionHandle handle, ImaqSignalDescriptor source, ImaqSignalDescriptor destination)
        {
            // Only the type and identifier of each descriptor are used, and polarity is not sent.
            Check(SimulatedDriver.RouteLine(handle.Id, (int)source.Type, source.SignalIdentifier, (int)destination.Type, destination.SignalIdentifier));
        }
        #endregion

        #region Pulses
        internal static void RatePulse(double delayTime, double widthTime, out int delay, out int width, out ImaqPulseTimebase timebase)
        {
            int driverTimebase;
            // The driver fills delay, width and a timebase code for the requested times. Its
            // return value is not checked, and the code is cast to ImaqPulseTimebase.
            SimulatedDriver.RatePulse(delayTime, widthTime, out delay, out width, out driverTimebase);
            timebase = (ImaqPulseTimebase)driverTimebase;
        }

        internal static ImaqPulseHandle CreatePulse(ImaqPulseTimebase timebase, int delay, int width, ImaqSignalDescriptor source, ImaqSignalDescriptor destination, ImaqPulseMode mode)
        {
            // The driver's result is wrapped directly as the pulse id, with no status check. Each
            // descriptor gives its polarity as a bool through ActiveHigh.
            return new ImaqPulseHandle(SimulatedDriver.CreatePulse((int)timebase, delay, width, (int)source.Type, source.SignalIdentifier, ActiveHigh(source),
                (int)destination.Type, destination.SignalIdentifier, ActiveHigh(destination), (int)mode));
        }

        internal static void StartPulse(ImaqPulseHandle pulse, ImaqSessionHandle handle)
        {
            // Starting a pulse takes both the pulse id and the session id.
            Check(SimulatedDriver.StartPulse(pulse.Id, handle.Id));
        }

        internal static void StopPulse(ImaqPulseHandle pulse)
        {
            Check(SimulatedDriver.StopPulse(pulse.Id));
        }

        internal static void DisposePulse(ImaqPulseHandle pulse)
        {
            Check(SimulatedDriver.Close(pulse.Id));
        }
        #endregion

        #region Serial port
        internal static void WriteSerial(ImaqSessionHandle handle, byte[] buffer, int timeout)
        {
            Check(SimulatedDriver.SerialWrite(handle.Id, buffer, timeout));
        }

        internal static byte[] Read(ImaqSessionHandle handle, int maxExpectedBytes, int timeout)
        {
            byte[] data;
            // Read and ReadBytes differ only in the flag sent to the driver: false here, true
            // there.
            Check(SimulatedDriver.SerialRead(handle.Id, maxExpectedBytes, false, timeout, out data));
            return data;
        }

        internal static byte[] ReadBytes(ImaqSessionHandle handle, int bytesToRead, int timeout)
        {
            byte[] data;
            Check(SimulatedDriver.SerialRead(handle.Id, bytesToRead, true, timeout, out data));
            return data;
        }

        internal static void FlushSerial(ImaqSessionHandle handle)
        {
            Check(SimulatedDriver.SerialFlush(handle.Id));
        }
        #endregion

        #region Bayer colour
        // Each table maps a raw value of bitDepth bits to an 8-bit colour value scaled by the gain.
        internal static void CalculateBayerColorLut(double redGain, double greenGain, double blueGain, uint bitDepth,
            ref int[] redLut, ref int[] greenLut, ref int[] blueLut)
        {
            // Keeps the table length between 2 and 65536 entries, so the divisor in BayerLut is
            // never zero.
            if (bitDepth < 1 || bitDepth > 16)
                throw ExceptionBuilderBase.ArgumentOutOfRange("bitDepth");
            redLut = BayerLut(redGain, bitDepth);
            greenLut = BayerLut(greenGain, bitDepth);
            blueLut = BayerLut(blueGain, bitDepth);
        }

        private static int[] BayerLut(double gain, uint bitDepth)
        {
            // The scale maps the top raw value to 255 times gain. With bitDepth 10 and gain 1 the
            // table has 1024 entries, and entry 512 is 127.6, rounded to 128. With bitDepth 8 and
            // gain 2, entry 200 gives 400 and is clamped to 255.
            int[] lut = new int[1 << (int)bitDepth];
            double scale = gain * 255.0 / (lut.Length - 1);
            for (int i = 0; i < lut.Length; i++)
                lut[i] = (int)Math.Max(0, Math.Min(255, Math.Round(i * scale)));
            return lut;
        }

        internal static void DecodeBayerColorImage(VisionImage source, VisionImage destination, int[] redLut, int[] greenLut, int[] blueLut, ImaqBayerPattern pattern)
        {
            // The source's pixels are decoded into a new Rgb32 array of the same height and width,
            // which is then given to destination through ArrayToImage.
            PixelValue2D pixels = source.ImageToArray();
            PixelValue2D colour = Utilities.CreatePixelArray(null, source.Height, source.Width, ImageType.Rgb32);
            DecodeBayerColorImage(pixels, colour, redLut, greenLut, blueLut, pattern);
            destination.ArrayToImage(colour);
        }

        // Each 2x2 cell of the mosaic gives one red, two green and one blue sample; every pixel of
        // the cell takes the red, the mean green and the blue of its cell.
        internal static void DecodeBayerColorImage(PixelValue2D source, PixelValue2D destination, int[] redLut, int[] greenLut, int[] blueLut, ImaqBayerPattern pattern)
        {
            Array raw = Utilities.GetArray(source);
            int height = raw.GetLength(0), width = raw.GetLength(1);
            Rgb32Value[,] colour = destination.Rgb32;
            // A full cell needs a mosaic of at least 2x2, and the destination must cover every
            // source pixel.
            if (height < 2 || width < 2 || colour.GetLength(0) < height || colour.GetLength(1) < width)
                throw ExceptionBuilder.PixelArrayTooSmall();
            // Position in the cell (row * 2 + column) of the red and the blue sample.
            int red = pattern == ImaqBayerPattern.GB ? 2 : pattern == ImaqBayerPattern.GR ? 1 : pattern == ImaqBayerPattern.BG ? 3 : 0;
            // Red and blue sit on one diagonal of the cell, so blue is 3 minus red: red at 1 puts
            // blue at 2.
            int blue = 3 - red;
            for (int y = 0; y < height; y++)
            {
                // y & ~1 rounds down to the even row that starts the cell. The Min covers an odd
                // height, where the last row has no row below it to pair with. With height 5, row
                // 4 gives 4, which is lowered to 3, so it uses rows 3 and 4.
                int top = Math.Min(y & ~1, height - 2);
                for (int x = 0; x < width; x++)
                {
                    // Columns follow the same rule as rows.
                    int left = Math.Min(x & ~1, width - 2);
                    // A fresh cell array is allocated for every pixel.
                    int[] cell = new int[4];
                    for (int i = 0; i < 4; i++)
                        cell[i] = Math.Max(0, Convert.ToInt32(raw.GetValue(top + i / 2, left + i % 2)));
                    // The four samples minus red and blue leave the two greens, averaged with
                    // integer division. For example, cell {10, 20, 31, 40} with red 0 and blue 3
                    // gives (20 + 31) / 2 = 25.
                    int green = (cell[0] + cell[1] + cell[2] + cell[3] - cell[red] - cell[blue]) / 2;
                    colour[y, x].Red = (byte)Lookup(redLut, cell[red]);
                    colour[y, x].Green = (byte)Lookup(greenLut, green);
                    colour[y, x].Blue = (byte)Lookup(blueLut, cell[blue]);
                }
            }
        }

        private static int Lookup(int[] lut, int value)
        {
            // An empty table passes the value through. A value past the last entry uses the last
            // one, so a 12-bit 4095 with a 256-entry table reads entry 255.
            return lut.Length == 0 ? value : lut[Math.Min(value, lut.Length - 1)];
        }
        #endregion
    }
}
