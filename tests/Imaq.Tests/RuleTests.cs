/*
 * Exercises an IMAQ session on interface "img0" through its argument checks, error codes and event
 * delivery. The tests expect a 640-by-480 frame. Most tests open their own session in a using
 * block, so each starts from a fresh configuration. The private helper pairs an exception's type
 * with its ImaqError code, and CountingContext records how completion events reach a
 * synchronization context.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Threading;
using NationalInstruments.Vision;
using NationalInstruments.Vision.Acquisition.Imaq;
using Xunit;

namespace Imaq.Tests
{
    /// <summary>The rules and error paths that the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Assert.Throws fails unless the exception is exactly ImaqException, not a subclass, and
        /// the test then also compares the carried error code.
        /// </summary>
        private static void AssertError(ImaqError error, Action action)
        {
            Assert.Equal(error, Assert.Throws<ImaqException>(action).Error);
        }

        [Fact]
        public void OpeningRejectsMissingAndUnknownNames()
        {
            Assert.Throws<ArgumentNullException>(() => new ImaqSession(null));
            Assert.Throws<ArgumentException>(() => new ImaqSession(""));
            // The name is non-empty but unknown, so the failure comes from the driver layer rather
            // than from argument checks.
            ImaqException error = Assert.Throws<ImaqException>(() => new ImaqSession("img9"));
            // Serializing the exception must keep the error code as an int under the key "Error",
            // so a deserialized copy can still report InterfaceNotFound.
            SerializationInfo info = new SerializationInfo(typeof(ImaqException), new FormatterConverter());
            error.GetObjectData(info, new StreamingContext());
            Assert.Equal(ImaqError.InterfaceNotFound, (ImaqError)info.GetInt32("Error"));
        }

        [Fact]
        public void AttributeWritesAreCheckedByTypeAndByTheBoard()
        {
            using (ImaqSession session = new ImaqSession("img0"))
            {
                ImaqAttributeCollection attributes = session.Attributes;
                // Each write is refused in a different way: a read-only attribute, a value the
                // board rejects (700 is wider than the 640-pixel frame), and a string for a
                // numeric attribute, which fails argument checks before reaching the board.
                AssertError(ImaqError.AttributeReadOnly, () => attributes[ImaqStandardAttribute.EncoderPosition].SetValue(5UL));
                AssertError(ImaqError.InvalidParameter, () => attributes[ImaqStandardAttribute.RoiWidth].SetValue(700));
                Assert.Throws<ArgumentException>(() => attributes[ImaqStandardAttribute.RoiLeft].SetValue("left"));
                Assert.Throws<ArgumentException>(() => attributes.AddPrivateAttribute(0x7777));
                // Lookup by an unknown name returns null instead of throwing.
                Assert.Null(attributes["NoSuchAttribute"]);

                // Values are stored in the attribute's own type: a byte 8 reads back as int 8, and
                // an int 25 reads back as double 25.0.
                attributes[ImaqStandardAttribute.FrameWait].SetValue((byte)8);
                Assert.Equal(8, attributes[ImaqStandardAttribute.FrameWait].GetValue());
                attributes[ImaqStandardAttribute.FrameRate].SetValue(25);
                Assert.Equal(25.0, attributes[ImaqStandardAttribute.FrameRate].GetValue());
            }
        }

        [Fact]
        public void PixelArraysAndRegionsMustFitTheFrame()
        {
            using (ImaqSession session = new ImaqSession("img0"))
            {
                // A short array has the wrong element type for the 8-bit frame, and 479 rows is
                // one short of 480. Both are rejected as arguments.
                Assert.Throws<ArgumentException>(() => session.Snap(new PixelValue2D(new short[480, 640])));
                Assert.Throws<ArgumentException>(() => session.Snap(new PixelValue2D(new byte[479, 640])));
                // The region starts at column 600 and is 50 wide, so it ends at 650, past the
                // 640-column frame.
                Assert.Throws<ArgumentOutOfRangeException>(() => session.SnapArea(new VisionImage(), new RectangleContour(600, 0, 50, 10)));
            }
        }

        [Fact]
        public void SixteenBitFramesKeepTheirHighByte()
        {
            using (ImaqSession session = new ImaqSession("img0"))
            {
                // Switching to U16 must also change the derived bytes-per-pixel to 2.
                session.Attributes[ImaqStandardAttribute.ImageType].SetValue((int)ImageType.U16);
                Assert.Equal(2, session.Attributes[ImaqStandardAttribute.BytesPerPixel].GetValue());
                VisionImage image = session.Snap(new VisionImage(ImageType.U16));
                Assert.Equal(ImageType.U16, image.Type);
                // The expected pixels exceed 255: 500 on the first snap and 1119 on the second.
                // They would be wrong if either the image path or the array path dropped the high
                // byte.
                Assert.Equal(300 + 200, image.ImageToArray().U16[200, 300]);
                PixelValue2D array = session.Snap(new PixelValue2D(new ushort[480, 640]));
                Assert.Equal(1 + 639 + 479, array.U16[479, 639]);
            }
        }

        [Fact]
        public void AcquisitionsNeedAConfiguration()
        {
            using (ImaqSession session = new ImaqSession("img0"))
            {
                // Without a sequence setup, the acquisition object throws
                // InvalidOperationException, while Grab and Start report NotConfigured through
                // ImaqException.
                Assert.Throws<InvalidOperationException>(() => session.Acquisition.Acquire());
                AssertError(ImaqError.NotConfigured, () => session.Grab(new VisionImage(), false));
                AssertError(ImaqError.NotConfigured, () => session.Start());
            }
        }

        [Fact]
        public void CopiesOfOverwrittenBuffersFollowTheOverwriteMode()
        {
            using (ImaqSession session = new ImaqSession("img0"))
            {
                // Two buffers are set up with one skip-count entry, and acquisition then starts.
                // The copies below expect buffer 0 to have been overwritten already.
                session.SequenceSetup(session.CreateBufferCollection(2), new uint[] { 0 }, true);
                session.Start();
                PixelValue2D array = new PixelValue2D(new byte[480, 640]);
                AssertError(ImaqError.BufferOverwritten, () => session.Acquisition.Copy(0u, ImaqOverwriteMode.FailIfOverwritten, array));
                // With GetOldest, the oldest buffer still held is returned: number 2, whose pixel
                // reads 2. GetNewest returns 3.
                Assert.Equal(2u, session.Acquisition.Copy(0u, ImaqOverwriteMode.GetOldest, array));
                Assert.Equal(2, array.U8[0, 0]);
                Assert.Equal(3u, session.Acquisition.Copy(0u, ImaqOverwriteMode.GetNewest, array));
                uint extracted;
                // Buffer 9 is not acquired in time, so Extract times out instead of blocking.
                AssertError(ImaqError.Timeout, () => session.Acquisition.Extract(9u, out extracted));
                // Three skip-count entries for two buffers is an invalid parameter.
                AssertError(ImaqError.InvalidParameter, () => session.SequenceSetup(session.CreateBufferCollection(2), new uint[3], false));
            }
        }

        [Fact]
        public void BufferCollectionArgumentsAreChecked()
        {
            using (ImaqSession session = new ImaqSession("img0"))
            {
                Assert.Throws<ArgumentOutOfRangeException>(() => session.CreateBufferCollection(0));
                Assert.Throws<InvalidEnumArgumentException>(() => session.CreateBufferCollection(1, (ImaqBufferCollectionType)9));
                Assert.Throws<ArgumentOutOfRangeException>(() => session.CreateBufferCollection(1, ImaqBufferCollectionType.VisionImage, -1));
                // The channel check happens in the buffer's setter, not at creation.
                Assert.Throws<ArgumentOutOfRangeException>(() => session.CreateBufferCollection(1)[0].Channel = -1);
            }
        }

        [Fact]
        public void FailedAsyncSnapsReportTheirErrorWithoutSynchronization()
        {
            using (ImaqSession session = new ImaqSession("img0"))
            {
                // With synchronization off, the event may arrive on a worker thread, so the Events
                // helper is what waits for it.
                session.SynchronizeCallbacks = false;
                session.Triggers.AddTrigger("start", new ImaqSignalDescriptor(ImaqSignalType.External, 3));
                session.Triggers[0].Configure(ImaqTriggerAction.Capture, 10);
                Events<ImaqImageAcquiredEventArgs> snapped = new Events<ImaqImageAcquiredEventArgs>();
                session.SnapImageCompleted += snapped.Handler;
                session.SnapAsync(new VisionImage(), null);
                Assert.Equal(ImaqError.Timeout, Assert.IsType<ImaqException>(snapped.Wait().Error).Error);
            }
        }

        /// <summary>
        /// Counts each Post and then forwards it to the base implementation. Interlocked is used
        /// because posts can come from acquisition threads.
        /// </summary>
        private sealed class CountingContext : SynchronizationContext
        {
            public int Posts;

            public override void Post(SendOrPostCallback d, object state)
            {
                Interlocked.Increment(ref Posts);
                base.Post(d, state);
            }
        }

        [Fact]
        public void SynchronizedEventsArePostedToTheCreatingContext()
        {
            // The previous context is saved and restored in finally, so later tests on this thread
            // do not inherit the counting context.
            SynchronizationContext previous = SynchronizationContext.Current;
            CountingContext context = new CountingContext();
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                using (ImaqSession session = new ImaqSession("img0"))
                {
                    Events<ImaqPixelArrayAcquiredEventArgs> snapped = new Events<ImaqPixelArrayAcquiredEventArgs>();
                    session.SnapPixelArrayCompleted += snapped.Handler;
                    session.SnapAsync(new PixelValue2D(new byte[480, 640]), null);
                    Assert.Null(snapped.Wait().Error);
                    // A single completed snap must cause exactly one post to the context that was
                    // current when the session was created.
                    Assert.Equal(1, context.Posts);
                }
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        [Fact]
        public void NamesAndDescriptorsAreRegisteredOnce()
        {
            using (ImaqSession session = new ImaqSession("img0"))
            {
                // Trigger and pulse names must be unique. For signal events, the descriptor itself
                // must be unique, so a new name "t" with the same descriptor is still rejected.
                ImaqSignalDescriptor line = new ImaqSignalDescriptor(ImaqSignalType.External, 0);
                session.Triggers.AddTrigger("a", line);
                Assert.Throws<ArgumentException>(() => session.Triggers.AddTrigger("a", line));
                session.Pulses.AddPulse("p", 0.1, 0.1, line, line, ImaqPulseMode.Single);
                Assert.Throws<ArgumentException>(() => session.Pulses.AddPulse("p", 0.1, 0.1, line, line, ImaqPulseMode.Single));
                session.SignalEvents.AddSignal("s", new ImaqSignalEventDescriptor(ImaqSignalType.External, 0, ImaqSignalState.High));
                Assert.Throws<ArgumentException>(() => session.SignalEvents.AddSignal("t",
                    new ImaqSignalEventDescriptor(ImaqSignalType.External, 0, ImaqSignalState.High)));
                // A timeout of -1 is rejected as out of range.
                Assert.Throws<ArgumentOutOfRangeException>(() => session.WaitForSignal(
                    new ImaqSignalEventDescriptor(ImaqSignalType.External, 0, ImaqSignalState.High), -1));
            }
        }

        [Theory]
        [InlineData(ImaqBayerPattern.GR, 20, 30)]
        [InlineData(ImaqBayerPattern.BG, 40, 10)]
        public void BayerPatternsPlaceRedAndBlue(ImaqBayerPattern pattern, int red, int blue)
        {
            // The lookup tables are passed empty, and decoding still succeeds. Pixel [0,1] of the
            // 2-by-2 mosaic is checked: green is expected as 25, the mean of 10 and 40, while red
            // and blue swap between the two patterns.
            int[] none = new int[0];
            PixelValue2D colour = new PixelValue2D(new Rgb32Value[2, 2]);
            ImaqSession.DecodeBayerColorImage(new PixelValue2D(new byte[,] { { 10, 20 }, { 30, 40 } }), colour, none, none, none, pattern);
            Assert.Equal(new[] { red, 25, blue }, new[] { (int)colour.Rgb32[0, 1].Red, colour.Rgb32[0, 1].Green, colour.Rgb32[0, 1].Blue });
        }

        [Fact]
        public void BayerInputsAreChecked()
        {
            int[] red = new int[0], green = new int[0], blue = new int[0];
            // The fourth argument of 0 is out of range. With 8 and a first factor of 2, entry 200
            // is expected to saturate at 255, because 400 exceeds the 8-bit maximum.
            Assert.Throws<ArgumentOutOfRangeException>(() => ImaqSession.CalculateBayerColorLut(1, 1, 1, 0, ref red, ref green, ref blue));
            ImaqSession.CalculateBayerColorLut(2, 1, 1, 8, ref red, ref green, ref blue);
            Assert.Equal(255, red[200]);
            // The 4-by-4 raw image does not match the 2-by-2 colour output, so decoding is
            // rejected as an argument error.
            Assert.Throws<ArgumentException>(() => ImaqSession.DecodeBayerColorImage(new PixelValue2D(new byte[4, 4]),
                new PixelValue2D(new Rgb32Value[2, 2]), red, green, blue, ImaqBayerPattern.RG));
        }
    }
}
