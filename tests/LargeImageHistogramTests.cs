/*
 * Checks LargeImageHistogramCalculator by running it over small in-memory images and comparing the
 * Histogram it fills with expected counts, ranges and tail levels. MemoryImage serves areas by
 * copying rows out of a packed pixel array, and Gray8 builds such images from a function of x and
 * y. Run starts a calculator, waits for it and returns it so a test can inspect its Exception. The
 * tests cover 8-bit, 16-bit and colour input, intensity ranges, progress, cancellation,
 * unsupported depths and a second run.
 */
using System;
using System.Drawing;
using System.Linq;

using Rendario.Applications.Common.ImageAnalysis;
using Rendario.Applications.Common.LargeImage;
using Rendario.Imaging;
using Xunit;

namespace Rendario.ImageAnalysis.Tests
{
    /// <summary>
    /// An image held in memory, rows without padding, that hands out copies of the areas asked for.
    /// </summary>
    internal class MemoryImage : ILargeImage
    {
        private readonly byte[] pixels;
        private readonly int bits;
        private readonly RawImage.Encoding encoding;

        public MemoryImage(int width, int height, int bits, RawImage.Encoding encoding, byte[] pixels)
        {
            Width = width;
            Height = height;
            this.bits = bits;
            this.encoding = encoding;
            this.pixels = pixels;
        }

        public int Width { get; private set; }

        public int Height { get; private set; }

        public RawImage GetImageData(Rectangle area)
        {
            // Rounds up to whole bytes, so the 12-bit image in UnsupportedBitsAreKeptInException
            // gets 2 bytes per pixel, and its 4-byte array holds 2 pixels.
            int bytesPerPixel = (bits + 7) / 8;
            int stride = area.Width * bytesPerPixel;
            byte[] data = new byte[stride * area.Height];
            for (int row = 0; row < area.Height; row++)
            {
                // Source offset of the area's row: for X 2 and Y 1 in a 4-wide 8-bit image, row 0
                // starts at byte 6.
                Buffer.BlockCopy(pixels, ((area.Y + row) * Width + area.X) * bytesPerPixel, data, row * stride, stride);
            }
            RawImage.ImageDescriptor descriptor = new RawImage.ImageDescriptor();
            descriptor.Width = area.Width;
            descriptor.Height = area.Height;
            descriptor.Bits = bits;
            descriptor.Encoding = encoding;
            descriptor.StrideY = stride;
            return new RawImage(descriptor, data);
        }
    }

    public class LargeImageHistogramTests
    {
        /// <summary>
        /// The calculator is not disposed; a test reads its Exception after Wait has returned.
        /// </summary>
        private static LargeImageHistogramCalculator Run(ILargeImage image, IHistogram histogram)
        {
            LargeImageHistogramCalculator calculator = new LargeImageHistogramCalculator();
            calculator.Initialize(image, histogram);
            calculator.Start();
            calculator.Wait();
            return calculator;
        }

        private static MemoryImage Gray8(int width, int height, Func<int, int, int> value)
        {
            byte[] pixels = new byte[width * height];
            for (int i = 0; i < pixels.Length; i++)
            {
                // Pixel i sits at x = i % width and y = i / width; the cast keeps only the low 8
                // bits of the value.
                pixels[i] = (byte)value(i % width, i / width);
            }
            return new MemoryImage(width, height, 8, RawImage.Encoding.Gray, pixels);
        }

        [Fact]
        public void EightBitImageWithRemaindersCountsEveryPixelOnce()
        {
            // 1030 and 1027 are not multiples of 1024, so the areas at the right and bottom edges
            // are narrower than the rest. Values run from 0 to 250, which gives the expected
            // PixelMin and PixelMax.
            MemoryImage image = Gray8(1030, 1027, (x, y) => (x * 7 + y * 3) % 251);
            long[] expected = new long[256];
            for (int y = 0; y < image.Height; y++)
            {
                for (int x = 0; x < image.Width; x++)
                {
                    expected[(x * 7 + y * 3) % 251]++;
                }
            }
            Histogram histogram = new Histogram(256, 0, 255);

            LargeImageHistogramCalculator calculator = Run(image, histogram);

            Assert.Null(calculator.Exception);
            Assert.Equal(1030L * 1027, histogram.NumValues);
            Assert.Equal(0, histogram.PixelMin);
            Assert.Equal(250, histogram.PixelMax);
            Assert.Equal(expected, histogram.Bins);
            Assert.Equal(expected.Max(), histogram.MaxValue);
        }

        [Fact]
        public void SixteenBitImageIsReadLowByteFirstAndItsLevelsMapBackToIntensities()
        {
            // 1000, 65535 and 2000, low byte first; 256 bins over 0 to 65535 put them in bins 4, 255 and 8.
            byte[] pixels = { 0xE8, 0x03, 0xFF, 0xFF, 0xD0, 0x07 };
            Histogram histogram = new Histogram(256, 0, 65535);

            Run(new MemoryImage(3, 1, 16, RawImage.Encoding.Gray, pixels), histogram);

            // PixelMin and PixelMax hold the exact levels, not bin levels.
            Assert.Equal(1000, histogram.PixelMin);
            Assert.Equal(65535, histogram.PixelMax);
            Assert.Equal(new long[] { 1, 1, 1 }, new[] { histogram.Bins[4], histogram.Bins[8], histogram.Bins[255] });
            // Bin 4 is the first bin with a count above 0, and 4 x 65535 / 255 = 1028. From the
            // top, bin 255 maps back to 65535.
            Assert.Equal(1028, histogram.GetPixelMin(0));
            Assert.Equal(65535, histogram.GetPixelMax(0));
        }

        [Fact]
        public void BgrImageIsCountedByItsLuminance()
        {
            // Red, green and blue at full strength: luminance 76, 149 and 29.
            byte[] pixels = { 0, 0, 255, 0, 255, 0, 255, 0, 0 };
            Histogram histogram = new Histogram(256, 0, 255);

            Run(new MemoryImage(3, 1, 24, RawImage.Encoding.BGR, pixels), histogram);

            Assert.Equal(3, histogram.NumValues);
            Assert.Equal(new long[] { 1, 1, 1 }, new[] { histogram.Bins[29], histogram.Bins[76], histogram.Bins[149] });
            Assert.Equal(29, histogram.PixelMin);
            Assert.Equal(149, histogram.PixelMax);
        }

        [Fact]
        public void ArgbImageSkipsTheAlphaByte()
        {
            // Opaque black, then transparent full red: luminance 0 and 76.
            byte[] pixels = { 255, 0, 0, 0, 0, 255, 0, 0 };
            Histogram histogram = new Histogram(256, 0, 255);

            Run(new MemoryImage(2, 1, 32, RawImage.Encoding.ARGB, pixels), histogram);

            Assert.Equal(new long[] { 1, 1 }, new[] { histogram.Bins[0], histogram.Bins[76] });
        }

        [Fact]
        public void PixelsOutsideTheIntensityRangeAreSkipped()
        {
            // 75 is the middle of 50 to 100; 0 and 200 fall outside, and an empty range holds nothing.
            Histogram histogram = new Histogram(256, 50, 100);
            // Minimum equals maximum, so the binning formula would divide by zero; the run is
            // expected to end without an exception and count nothing.
            Histogram empty = new Histogram(256, 7, 7);

            LargeImageHistogramCalculator calculator = Run(Gray8(3, 1, (x, y) => new[] { 0, 75, 200 }[x]), histogram);
            LargeImageHistogramCalculator emptyCalculator = Run(Gray8(1, 1, (x, y) => 7), empty);

            Assert.Null(calculator.Exception);
            Assert.Equal(1, histogram.NumValues);
            // (75 - 50) / 50 x 255 = 127.5, expected in bin 128.
            Assert.Equal(1, histogram.Bins[128]);
            // The out-of-range pixels still set PixelMin and PixelMax.
            Assert.Equal(new ushort[] { 0, 200 }, new[] { histogram.PixelMin, histogram.PixelMax });
            Assert.Null(emptyCalculator.Exception);
            Assert.Equal(0, empty.NumValues);
        }

        [Fact]
        public void ProgressEndsAtHundredWithoutRemainder()
        {
            LargeImageHistogramCalculator calculator = new LargeImageHistogramCalculator();
            float lastProgress = 0;
            calculator.ProgressChanged += (sender, e) => lastProgress = e.Progress;
            // A size with no partial edge area, so the last event must report exactly 100.
            calculator.Initialize(Gray8(1024, 1024, (x, y) => 0), new Histogram(256, 0, 255));

            calculator.Start();
            calculator.Wait();

            Assert.Equal(100f, lastProgress);
        }

        [Fact]
        public void CancelledRunSetsExceptionAndResetsTheHistogram()
        {
            Histogram histogram = new Histogram(256, 0, 255);
            LargeImageHistogramCalculator calculator = new LargeImageHistogramCalculator();
            // Cancelled after the first of two blocks has been counted.
            calculator.ProgressChanged += (sender, e) => calculator.Cancel();
            calculator.Initialize(Gray8(1025, 1, (x, y) => 7), histogram);

            calculator.Start();
            calculator.Wait();

            // A cancelled run reports through Exception and leaves the histogram reset, so nothing
            // from the block already counted remains.
            Assert.Equal("Cancelled by user", calculator.Exception.Message);
            Assert.Equal(0, histogram.NumValues);
            Assert.Equal(0, histogram.Bins[7]);
            Assert.Equal(0.0, histogram.GetNormalizedBin(7));
            // Reset puts PixelMin back at MaxPixelIntensity, which is 255 here.
            Assert.Equal(255, histogram.PixelMin);
        }

        [Fact]
        public void UnsupportedBitsAreKeptInException()
        {
            LargeImageHistogramCalculator calculator = Run(new MemoryImage(2, 1, 12, RawImage.Encoding.Gray, new byte[4]), new Histogram(256, 0, 255));

            // Run returned normally, so the failure is expected in Exception rather than thrown
            // from Wait.
            Assert.IsType<NotSupportedException>(calculator.Exception);
        }

        [Fact]
        public void TailLevelsOfAFilledHistogramAndARerunFromReset()
        {
            Histogram histogram = new Histogram(256, 0, 255);
            // Values 10 to 109 each land in their own bin, with one count apiece.
            LargeImageHistogramCalculator calculator = Run(Gray8(100, 1, (x, y) => 10 + x), histogram);

            Assert.Equal(10, histogram.PixelMin);
            Assert.Equal(109, histogram.PixelMax);
            Assert.Equal(10, histogram.GetPixelMin(0));
            // The 1 percent tail is 100 x 1 / 100 = 1. Bin 10 brings the count to 1, which does
            // not pass it, and bin 11 brings it to 2, which does. GetPixelMax walks down from 109
            // the same way and stops at 108.
            Assert.Equal(11, histogram.GetPixelMin(1));
            Assert.Equal(108, histogram.GetPixelMax(1));
            // Every filled bin holds 1, which is also the peak count, so bin 50 normalizes to 1
            // and empty bin 200 to 0.
            Assert.Equal(1.0, histogram.GetNormalizedBin(50));
            Assert.Equal(0.0, histogram.GetNormalizedBin(200));

            calculator.Start();
            calculator.Wait();

            // 100 rather than 200: a second Start on the same calculator begins from a reset
            // histogram.
            Assert.Equal(100, histogram.NumValues);
            Assert.Equal(1, histogram.Bins[10]);
        }
    }
}
