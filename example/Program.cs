/*
 * Prints histogram figures for a raw pixel file named on the command line. RawFileImage serves any
 * rectangle by seeking to each row's start in the file and reading that row's bytes. Main hands
 * it, with a Histogram, to a LargeImageHistogramCalculator, starts the calculator and waits for
 * it. It then prints the histogram's totals and its 1 percent tail levels. Progress reported
 * during the run is kept in a local and printed after Wait returns.
 */
using System;
using System.Drawing;
using System.IO;

using Rendario.Applications.Common.ImageAnalysis;
using Rendario.Applications.Common.LargeImage;
using Rendario.Imaging;

namespace Rendario.ImageAnalysis.Example
{
    /// <summary>
    /// A raw image file, rows one after another with no padding, read one rectangle at a time.
    /// </summary>
    internal class RawFileImage : ILargeImage
    {
        private readonly FileStream file;
        private readonly int bits;

        public RawFileImage(string path, int width, int height, int bits)
        {
            file = File.OpenRead(path);
            Width = width;
            Height = height;
            this.bits = bits;
        }

        public int Width { get; private set; }

        public int Height { get; private set; }

        public RawImage GetImageData(Rectangle area)
        {
            // Whole bytes per pixel: 1 for 8 bits, 2 for 16, 3 for 24 and 4 for 32.
            int bytesPerPixel = bits / 8;
            int stride = area.Width * bytesPerPixel;
            byte[] data = new byte[stride * area.Height];
            for (int row = 0; row < area.Height; row++)
            {
                // Byte offset of the first pixel of this area row. The long cast keeps large files
                // from overflowing int: row 40000 of a 60000-wide 16-bit image starts at 40000 x
                // 60000 x 2 = 4.8 billion bytes.
                file.Position = ((long)(area.Y + row) * Width + area.X) * bytesPerPixel;
                if (file.Read(data, row * stride, stride) < stride)
                {
                    throw new EndOfStreamException("The file holds fewer pixels than its size says");
                }
            }

            RawImage.ImageDescriptor descriptor = new RawImage.ImageDescriptor();
            descriptor.Width = area.Width;
            descriptor.Height = area.Height;
            descriptor.Bits = bits;
            // 24 bits is read as BGR and 32 as BGRA; any other depth, meant to be 8 or 16, is read
            // as gray.
            descriptor.Encoding = bits == 24 ? RawImage.Encoding.BGR : bits == 32 ? RawImage.Encoding.BGRA : RawImage.Encoding.Gray;
            descriptor.StrideY = stride;
            return new RawImage(descriptor, data);
        }
    }

    internal static class Program
    {
        /// <summary>
        /// HistogramExample FILE WIDTH HEIGHT BITS: prints the histogram figures of a raw image file.
        /// </summary>
        private static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: HistogramExample FILE WIDTH HEIGHT BITS (8 or 16 gray, 24 BGR, 32 BGRA)");
                return 2;
            }
            int bits = int.Parse(args[3]);
            // 256 bins over the full range of the depth, so each 16-bit bin spans 65535 / 255 =
            // 257 levels.
            Histogram histogram = new Histogram(256, 0, (ushort)(bits == 16 ? 65535 : 255));

            using (LargeImageHistogramCalculator calculator = new LargeImageHistogramCalculator())
            {
                float progress = 0;
                // The handler runs on the calculator's thread; progress is read only after Wait
                // has returned.
                calculator.ProgressChanged += (sender, e) => progress = e.Progress;
                calculator.Initialize(new RawFileImage(args[0], int.Parse(args[1]), int.Parse(args[2]), bits), histogram);
                calculator.Start();
                calculator.Wait();

                if (calculator.Exception != null)
                {
                    Console.WriteLine("Exception: " + calculator.Exception.Message);
                    return 1;
                }
                Console.WriteLine("Progress: " + progress);
            }

            Console.WriteLine("NumValues: " + histogram.NumValues);
            Console.WriteLine("PixelMin: " + histogram.PixelMin);
            Console.WriteLine("PixelMax: " + histogram.PixelMax);
            Console.WriteLine("MaxValue: " + histogram.MaxValue);
            Console.WriteLine("GetPixelMin(1): " + histogram.GetPixelMin(1));
            Console.WriteLine("GetPixelMax(1): " + histogram.GetPixelMax(1));
            return 0;
        }
    }
}
