using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Vision;
using NationalInstruments.Vision.Acquisition.Imaq;
using Xunit;

namespace Imaq.Tests
{
    /// <summary>One test for each job of the library, run on the simulated board.</summary>
    public class JobTests
    {
        // The board fills pixel (x, y) of frame n with n + x + y, counted from the sensor origin.
        private static int Frame(byte[,] pixels)
        {
            return pixels[0, 0];
        }

        [Fact]
        public void EnumerateInterfacesListsTheBoards()
        {
            Assert.Equal(new[] { "img0", "img1" }, ImaqSession.EnumerateInterfaces());
        }

        [Fact]
        public void SessionOpensResetsAndCloses()
        {
            ImaqSession session = new ImaqSession("img1");
            Assert.Contains("img1", session.ToString());
            session.Attributes[ImaqStandardAttribute.RoiWidth].SetValue(320);
            session.Reset();
            Assert.Equal(640, session.Attributes[ImaqStandardAttribute.RoiWidth].GetValue());
            session.Close(true, true);
            Assert.Throws<ObjectDisposedException>(() => session.Attributes);

            new ImaqSession("img1").Close();
            new ImaqSession("img1").Close(false);
            ImaqSession disposed = new ImaqSession("img1");
            disposed.Dispose();
            Assert.Throws<ObjectDisposedException>(() => disposed.Snap(new VisionImage()));
        }

        [Fact]
        public void AttributesReadAndWriteTheBoard()
        {
            using (ImaqSession session = new ImaqSession("img0"))
            {
                ImaqAttributeCollection attributes = session.Attributes;
                ImaqInt32Attribute width = (ImaqInt32Attribute)attributes["RoiWidth"];
                Assert.Same(width, attributes[attributes.IndexOf(ImaqStandardAttribute.RoiWidth)]);
                width.Value = 320;
                Assert.Equal(320, session.RegionOfInterest.Width);
                Assert.True(width.CanRead && width.CanWrite);
                Assert.Equal(ImaqAttributeType.Int32, width.Type);

                ImaqDoubleAttribute rate = (ImaqDoubleAttribute)attributes[ImaqStandardAttribute.FrameRate];
                rate.Value = 12.5;
                Assert.Equal(12.5, rate.Value);
                ImaqStringAttribute camera = (ImaqStringAttribute)attributes[ImaqStandardAttribute.CameraName];
                camera.Value = "Line scan";
                Assert.Equal("Line scan", camera.GetValue());
                Assert.Equal(1.0, camera.CaseSensitivity);
                ImaqUInt64Attribute encoder = (ImaqUInt64Attribute)attributes[ImaqStandardAttribute.EncoderPosition];
                Assert.False(encoder.CanWrite);
                session.Snap(new VisionImage());
                Assert.Equal(1UL, encoder.Value);
                ImaqUInt32ArrayAttribute waveform = (ImaqUInt32ArrayAttribute)attributes[ImaqStandardAttribute.PulseWaveform];
                waveform.SetValue(new uint[] { 1, 2, 3 });
                Assert.Equal(new uint[] { 1, 2, 3 }, waveform.GetValue().Take(3));
                Assert.Throws<ArgumentNullException>(() => waveform.SetValue(null));

                Assert.False(attributes.Contains("TestPattern"));
                attributes.AddPrivateAttribute(0x10001);
                Assert.True(attributes.Contains("TestPattern"));

                attributes.SetCameraAttribute("Gain", 2.5);
                double gain;
                attributes.GetCameraAttribute("Gain", out gain);
                Assert.Equal(2.5, gain);
                attributes.SetCameraAttribute("PixelFormat", "Mono 16");
                string format;
                attributes.GetCameraAttribute("PixelFormat", out format);
                Assert.Equal("Mono 16", format);
            }
        }

        [Fact]
        public void SnapFillsImagesAndPixelArrays()
        {
            using (ImaqSession session = new ImaqSession("img0"))
            {
                VisionImage image = session.Snap(new VisionImage());
                Assert.Equal(640, image.Width);
                Assert.Equal(480, image.Height);
                byte[,] first = image.ImageToArray().U8;
                Assert.Equal(first[0, 0] + 3 + 2, first[2, 3]);

                PixelValue2D array = session.Snap(new PixelValue2D(new byte[480, 640]));
                Assert.Equal(Frame(first) + 1, Frame(array.U8));

                VisionImage area = session.SnapArea(new VisionImage(), new RectangleContour(10, 20, 30, 40));
                Assert.Equal(30, area.Width);
                Assert.Equal(40, area.Height);
                Assert.Equal((Frame(first) + 2 + 30) & 0xFF, area.ImageToArray().U8[0, 0]);
                PixelValue2D areaArray = session.SnapArea(new PixelValue2D(new byte[40, 30]), new RectangleContour(10, 20, 30, 40));
                Assert.Equal((Frame(first) + 3 + 30 + 29 + 39) & 0xFF, areaArray.U8[39, 29]);

                Events<ImaqImageAcquiredEventArgs> snapped = new Events<ImaqImageAcquiredEventArgs>();
                EventHandler<ImaqImageAcquiredEventArgs> once = null;
                once = (sender, e) => session.SnapImageCompleted -= once;
                session.SnapImageCompleted += once;
                session.SnapImageCompleted += snapped.Handler;
                session.SnapAsync(new VisionImage(), "image");
                ImaqImageAcquiredEventArgs imageArgs = snapped.Wait();
                Assert.Null(imageArgs.Error);
                Assert.Equal("image", imageArgs.UserState);
                Assert.Equal(Frame(first) + 4, Frame(imageArgs.Image.ImageToArray().U8));

                Events<ImaqPixelArrayAcquiredEventArgs> arraySnapped = new Events<ImaqPixelArrayAcquiredEventArgs>();
                session.SnapPixelArrayCompleted += arraySnapped.Handler;
                session.SnapAsync(new PixelValue2D(new byte[480, 640]), "array");
                Assert.Equal(Frame(first) + 5, Frame(arraySnapped.Wait().PixelArray.U8));
            }
        }

        [Fact]
        public void GrabRunsAContinuousAcquisition()
        {
            using (ImaqSession session = new ImaqSession("img0"))
            {
                session.GrabSetup(false);
                Assert.False(session.GetStatus());
                session.Start();
                Assert.True(session.GetStatus());
                int last = Frame(session.Grab(new VisionImage(), true).ImageToArray().U8);
                int next = Frame(session.Grab(new PixelValue2D(new byte[480, 640]), true).U8);
                Assert.Equal(last + 1, next);
                Assert.Equal(next, Frame(session.Grab(new PixelValue2D(new byte[480, 640]), false).U8));
                VisionImage area = session.GrabArea(new VisionImage(), new RectangleContour(4, 0, 8, 8), false);
                Assert.Equal(next + 4, Frame(area.ImageToArray().U8));
                Assert.Equal(next + 5, session.GrabArea(new PixelValue2D(new byte[480, 640]), new RectangleContour(5, 0, 1, 1), false).U8[0, 0]);
                uint bufferIndex;
                session.GetStatus(out bufferIndex);
                Assert.Equal(1u, bufferIndex);

                Events<ImaqImageAcquiredEventArgs> grabbed = new Events<ImaqImageAcquiredEventArgs>();
                session.GrabImageCompleted += grabbed.Handler;
                session.GrabAsync(new VisionImage(), true, null);
                Assert.Equal(next + 1, Frame(grabbed.Wait().Image.ImageToArray().U8));
                Events<ImaqPixelArrayAcquiredEventArgs> arrayGrabbed = new Events<ImaqPixelArrayAcquiredEventArgs>();
                session.GrabPixelArrayCompleted += arrayGrabbed.Handler;
                session.GrabAsync(new PixelValue2D(new byte[480, 640]), false, null);
                Assert.Equal(next + 1, Frame(arrayGrabbed.Wait().PixelArray.U8));

                session.Stop();
                Assert.False(session.GetStatus());
            }
        }

        [Fact]
        public void RingAndSequenceFillBufferCollections()
        {
            using (ImaqSession session = new ImaqSession("img0"))
            {
                Assert.Equal(640u * 480u, session.GetBufferSize());
                ImaqBufferCollection ring = session.CreateBufferCollection(3, ImaqBufferCollectionType.PixelValue2D);
                session.RingSetup(ring, 0, false);
                Assert.Equal(ImaqBufferCommand.Loop, ring[2].Command);
                Events<AsyncCompletedEventArgs> filled = new Events<AsyncCompletedEventArgs>();
                session.Acquisition.AcquireCompleted += filled.Handler;
                session.Acquisition.AcquireAsync();
                filled.Wait();
                session.Acquisition.Abort();
                Assert.Equal(480, ring[0].Height);
                Assert.Equal(640 * 480, ring[0].Size);
                Assert.Equal(3, ring[0].BorderSize);
                Assert.Equal(0, ring[0].Channel);
                ring.Dispose();

                ImaqBufferCollection sequence = session.CreateBufferCollection(2, ImaqBufferCollectionType.VisionImage, 2, ImaqBufferLocation.System);
                session.SequenceSetup(sequence, new uint[] { 0, 3 }, true);
                Assert.False(session.GetStatus());
                int first = Frame(sequence[0].ToImage().ImageToArray().U8);
                Assert.Equal(first + 4, Frame(sequence[1].ToPixelArray().U8));
                Assert.Equal(3u, sequence[1].SkipCount);
                Assert.Equal(ImaqBufferCommand.Stop, sequence[1].Command);
                Assert.Equal(2, sequence[0].BorderSize);

                Events<AsyncCompletedEventArgs> done = new Events<AsyncCompletedEventArgs>();
                session.SequenceSetupCompleted += done.Handler;
                session.SequenceSetupAsync(sequence, new uint[] { 0, 0 }, "sequence");
                Assert.Equal("sequence", done.Wait().UserState);
                Assert.Equal(first + 6, Frame(sequence[1].ToImage().ImageToArray().U8));
                sequence.Dispose();
                Assert.Throws<ObjectDisposedException>(() => sequence[0].Size);

                Assert.Equal(5, session.CreateBufferCollection(5).Count);
                Assert.Equal(1, session.CreateBufferCollection(1, ImaqBufferCollectionType.VisionImage, 0).Count);
            }
        }

        [Fact]
        public void LowLevelAcquisitionExtractsAndCopiesBuffers()
        {
            using (ImaqSession session = new ImaqSession("img0"))
            {
                ImaqBufferCollection buffers = session.CreateBufferCollection(2);
                buffers[0].Command = ImaqBufferCommand.Next;
                buffers[1].Command = ImaqBufferCommand.Stop;
                session.Acquisition.Configure(buffers);
                session.Acquisition.Acquire();
                uint extracted;
                ImaqBuffer buffer = session.Acquisition.Extract(ImaqSpecialBuffer.Last, out extracted);
                Assert.Equal(1u, extracted);
                Assert.Same(buffers[1], buffer);
                int second = Frame(buffer.ToImage().ImageToArray().U8);
                Assert.Equal(second - 1, Frame(session.Acquisition.Extract(0u, out extracted).ToPixelArray().U8));

                VisionImage image = new VisionImage();
                Assert.Equal(0u, session.Acquisition.Copy(0u, ImaqOverwriteMode.FailIfOverwritten, image));
                Assert.Equal(second - 1, Frame(image.ImageToArray().U8));
                PixelValue2D array = new PixelValue2D(new byte[480, 640]);
                Assert.Equal(1u, session.Acquisition.Copy(ImaqSpecialBuffer.Last, ImaqOverwriteMode.GetNewest, array));
                Assert.Equal(second, Frame(array.U8));
                session.Acquisition.Copy(1, ImaqOverwriteMode.GetOldest, array);
                session.Acquisition.Copy(ImaqSpecialBuffer.Last, ImaqOverwriteMode.GetOldest, image);
                RectangleContour roi = new RectangleContour(2, 1, 4, 4);
                session.Acquisition.CopyArea(0u, roi, ImaqOverwriteMode.GetOldest, image);
                Assert.Equal(second - 1 + 3, Frame(image.ImageToArray().U8));
                session.Acquisition.CopyArea(ImaqSpecialBuffer.Last, roi, ImaqOverwriteMode.GetOldest, image);
                Assert.Equal(second + 3, Frame(image.ImageToArray().U8));
                PixelValue2D small = new PixelValue2D(new byte[4, 4]);
                session.Acquisition.CopyArea(1, roi, ImaqOverwriteMode.GetOldest, small);
                Assert.Equal(second + 3, Frame(small.U8));
                session.Acquisition.CopyArea(ImaqSpecialBuffer.Last, roi, ImaqOverwriteMode.GetOldest, small);

                Events<AsyncCompletedEventArgs> done = new Events<AsyncCompletedEventArgs>();
                EventHandler<AsyncCompletedEventArgs> once = null;
                once = (sender, e) => session.Acquisition.AcquireCompleted -= once;
                session.Acquisition.AcquireCompleted += once;
                session.Acquisition.AcquireCompleted += done.Handler;
                session.Acquisition.AcquireAsync();
                Assert.Null(done.Wait().Error);
                Assert.Equal(second + 2, Frame(buffers[1].ToImage().ImageToArray().U8));

                buffers[1].Command = ImaqBufferCommand.Loop;
                session.Acquisition.Configure(buffers);
                Events<AsyncCompletedEventArgs> looped = new Events<AsyncCompletedEventArgs>();
                session.Acquisition.AcquireCompleted -= done.Handler;
                session.Acquisition.AcquireCompleted += looped.Handler;
                session.Acquisition.AcquireAsync();
                looped.Wait();
                Assert.True(session.GetStatus());
                Assert.Equal(0u, session.Acquisition.Abort());
                Assert.False(session.GetStatus());
            }
        }

        [Fact]
        public void RegionOfInterestIsSetAndFitted()
        {
            using (ImaqSession session = new ImaqSession("img0"))
            {
                session.RegionOfInterest = new RectangleContour(8, 4, 100, 50);
                RectangleContour roi = session.RegionOfInterest;
                Assert.Equal(new[] { 8.0, 4, 100, 50 }, new[] { roi.Left, roi.Top, roi.Width, roi.Height });
                Assert.Equal(100, session.Snap(new VisionImage()).Width);

                RectangleContour shrunk = session.FitRegionOfInterest(ImaqRoiFitMode.Shrink, new RectangleContour(3, 1, 101, 50));
                Assert.Equal(new[] { 4.0, 4, 100, 44 }, new[] { shrunk.Left, shrunk.Top, shrunk.Width, shrunk.Height });
                RectangleContour expanded = session.FitRegionOfInterest(ImaqRoiFitMode.Expand, new RectangleContour(3, 1, 101, 50));
                Assert.Equal(new[] { 0.0, 0, 104, 52 }, new[] { expanded.Left, expanded.Top, expanded.Width, expanded.Height });
            }
        }

        [Fact]
        public void UserLookupTablesMapLaterFrames()
        {
            using (ImaqSession session = new ImaqSession("img0"))
            {
                byte[] invert = Enumerable.Range(0, 256).Select(i => (byte)(255 - i)).ToArray();
                session.SetUserLookupTable(ImaqLookupTableType.EvenField, invert);
                session.SetUserLookupTable(ImaqLookupTableType.OddField, Enumerable.Repeat((short)7, 256).ToArray());
                byte[,] pixels = session.Snap(new VisionImage()).ImageToArray().U8;
                Assert.Equal(255, pixels[0, 0]);
                Assert.Equal(7, pixels[1, 0]);
            }
        }

        [Fact]
        public void BayerImagesDecodeToColour()
        {
            int[] red = new int[0], green = new int[0], blue = new int[0];
            ImaqSession.CalculateBayerColorLut(1.0, 0.5, 2.0, 8, ref red, ref green, ref blue);
            Assert.Equal(256, red.Length);
            Assert.Equal(new[] { 100, 50, 200 }, new[] { red[100], green[100], blue[100] });

            PixelValue2D raw = new PixelValue2D(new byte[,] { { 10, 20 }, { 30, 40 } });
            PixelValue2D colour = new PixelValue2D(new Rgb32Value[2, 2]);
            ImaqSession.DecodeBayerColorImage(raw, colour, red, green, blue, ImaqBayerPattern.RG);
            Rgb32Value pixel = colour.Rgb32[1, 1];
            Assert.Equal(new[] { 10, 12, 80 }, new[] { (int)pixel.Red, pixel.Green, pixel.Blue });

            VisionImage source = new VisionImage();
            source.ArrayToImage(raw);
            VisionImage destination = new VisionImage(ImageType.Rgb32);
            ImaqSession.DecodeBayerColorImage(source, destination, red, green, blue, ImaqBayerPattern.GB);
            pixel = destination.ImageToArray().Rgb32[0, 0];
            Assert.Equal(new[] { 30, 12, 40 }, new[] { (int)pixel.Red, pixel.Green, pixel.Blue });
        }

        [Fact]
        public void TriggersDriveReadAndRouteLines()
        {
            using (ImaqSession session = new ImaqSession("img0"))
            {
                session.Triggers.AddTrigger("out", new ImaqSignalDescriptor(ImaqSignalType.External, 0));
                session.Triggers.AddTrigger("in", new ImaqSignalDescriptor(ImaqSignalType.Rtsi, 1, ImaqTriggerPolarity.ActiveHigh));
                ImaqTrigger output = session.Triggers["out"];
                ImaqTrigger input = session.Triggers[1];
                Assert.Equal(2, session.Triggers.Count);

                output.Route(input.Descriptor);
                output.Drive(ImaqTriggerDriveSource.High);
                Assert.True(output.Read());
                Assert.True(input.Read());
                output.Drive(ImaqTriggerDriveSource.Low);
                Assert.False(input.Read());

                input.Configure(ImaqTriggerAction.Capture, 100);
                Assert.Throws<ImaqException>(() => session.Snap(new VisionImage()));
                input.Unconfigure();
                session.Snap(new VisionImage());
                output.Configure(ImaqTriggerAction.Line, 3000, 2);
                Task snap = Task.Factory.StartNew(() => session.Snap(new VisionImage()), TaskCreationOptions.LongRunning);
                Thread.Sleep(300);
                for (int i = 0; i < 2; i++)
                {
                    output.Drive(ImaqTriggerDriveSource.High);
                    Thread.Sleep(50);
                    output.Drive(ImaqTriggerDriveSource.Low);
                }
                Assert.False(snap.Wait(200));
                output.Drive(ImaqTriggerDriveSource.High);
                Assert.True(snap.Wait(5000));
                output.Drive(ImaqTriggerDriveSource.Low);
                output.Configure(ImaqTriggerAction.Line, 3000, 0);
                snap = Task.Factory.StartNew(() => session.Snap(new VisionImage()), TaskCreationOptions.LongRunning);
                output.Drive(ImaqTriggerDriveSource.High);
                Assert.True(snap.Wait(5000));
                output.Unconfigure();

                session.Triggers.Clear();
                Assert.Equal(0, session.Triggers.Count);
            }
        }

        [Fact]
        public void PulsesStartAndStop()
        {
            using (ImaqSession session = new ImaqSession("img0"))
            {
                ImaqSignalDescriptor source = new ImaqSignalDescriptor(ImaqSignalStatus.FrameDone);
                ImaqSignalDescriptor destination = new ImaqSignalDescriptor(ImaqSignalType.External, 1);
                session.Pulses.AddPulse("seconds", 0.001, 0.002, source, destination, ImaqPulseMode.Train);
                session.Pulses.AddPulse("ticks", ImaqPulseTimebase.Ticks, 10, 20, source, destination, ImaqPulseMode.Single);
                Assert.Equal(2, session.Pulses.Count);
                Assert.Equal(20, session.Pulses["ticks"].Width);
                Assert.Equal(ImaqPulseMode.Train, session.Pulses[0].PulseMode);
                session.Pulses[0].Start();
                session.Pulses["ticks"].Start();
                session.Pulses[0].Stop();
                session.Pulses["ticks"].Dispose();
                session.Pulses.Dispose();
                Assert.Equal(0, session.Pulses.Count);
            }
        }

        [Fact]
        public void SignalEventsReportLineChanges()
        {
            using (ImaqSession session = new ImaqSession("img0"))
            {
                session.Triggers.AddTrigger("line", new ImaqSignalDescriptor(ImaqSignalType.External, 2));
                ImaqSignalEventDescriptor rising = new ImaqSignalEventDescriptor(ImaqSignalType.External, 2, ImaqSignalState.Rising);
                Events<ImaqSignalEventArgs> seen = new Events<ImaqSignalEventArgs>();
                session.SignalEventAcquired += seen.Handler;
                session.SignalEvents.AddSignal("rising", rising);
                Assert.Same(rising, session.SignalEvents["rising"]);
                Assert.Same(rising, session.SignalEvents[0]);
                session.Triggers["line"].Drive(ImaqTriggerDriveSource.High);
                Assert.Equal(rising, seen.Wait().Descriptor);
                session.SignalEvents.RemoveSignal("rising");

                ImaqSignalEventDescriptor frameDone = new ImaqSignalEventDescriptor(ImaqSignalStatus.FrameDone, ImaqSignalState.High);
                session.SignalEvents.AddSignal("frame", frameDone);
                session.SignalEvents.RemoveSignal(frameDone);
                session.SignalEvents.AddSignal("frame", frameDone);
                session.SignalEvents.RemoveSignal(new ImaqSignalEventDescriptor(ImaqSignalStatus.FrameDone, ImaqSignalState.High));
                Assert.Null(session.SignalEvents["frame"]);
                session.SignalEvents.AddSignal("frame", frameDone);
                session.SignalEvents.Clear();
                Assert.Equal(0, session.SignalEvents.Count);

                session.Triggers["line"].Drive(ImaqTriggerDriveSource.Low);
                session.WaitForSignal(new ImaqSignalEventDescriptor(ImaqSignalType.External, 2, ImaqSignalState.Low), 0);
                Assert.Throws<ImaqException>(() => session.WaitForSignal(
                    new ImaqSignalEventDescriptor(ImaqSignalType.External, 2, ImaqSignalState.High), 10));

                session.Snap(new VisionImage());
                session.ResetEncoderPosition();
                Assert.Equal(0UL, session.Attributes[ImaqStandardAttribute.EncoderPosition].GetValue());
            }
        }

        [Fact]
        public void SerialConnectionEchoesWrites()
        {
            using (ImaqSession session = new ImaqSession("img0"))
            {
                ImaqSerialConnection serial = session.SerialConnection;
                serial.Write(new byte[] { 1, 2, 3, 4 }, 100);
                Assert.Equal(new byte[] { 1, 2 }, serial.ReadBytes(2, 100));
                Assert.Equal(new byte[] { 3, 4 }, serial.Read(10, 100));
                serial.Write(new byte[] { 5 }, 100);
                serial.Flush();
                Assert.Throws<ImaqException>(() => serial.ReadBytes(1, 10));
            }
        }
    }
}
