/*
 * Builds an intensity histogram for any ILargeImage on a background thread by reading it in
 * rectangular blocks. Initialize stores the image and the caller's histogram and must precede the
 * run. RunInternal resets the histogram, picks a block size and visits the full blocks row by row,
 * then the partial column at each row's end and the partial strip along the bottom. ProcessBits
 * reads each block as raw data, turns 8-bit, 16-bit or RGB-family pixels into gray values, counts
 * them into local bins and merges them into the shared histogram. Failures and cancellation end
 * the run and are logged and stored in Exception.
 */
using System;
using System.Windows.Media;
using System.Runtime.InteropServices;
using System.Drawing;

using Rendario.Applications.Common.Pyramid;
using Rendario.Applications.Common.Utils;
using Rendario.Imaging;

using Rendario.Logging;

using Rendario.Applications.Common.LargeImage;

namespace Rendario.Applications.Common.ImageAnalysis
{
    public class LargeImageHistogramCalculator : BackgroundProcess, ILargeImageLayerAnalyzer
    {
        #region Private Members
        /// <summary>
        /// Large image
        /// </summary>
        private ILargeImage image;

        /// <summary>
        /// Histogram
        /// </summary>
        private IHistogram histogram;
        #endregion

        #region Construction
        /// <summary>
        /// Constructor
        /// </summary>
        public LargeImageHistogramCalculator()
            : base()
        {
            image = null;

            histogram = null;
        }

        #region Initialize
        /// <summary>
        /// Initialize
        /// </summary>
        /// <param name="image">Large image to process</param>
        /// <param name="histogram">Histogram object to store the results</param>
        public void Initialize(ILargeImage image, IHistogram histogram)
        {
            this.image = image;

            this.histogram = histogram;
        }
        #endregion
        #endregion

        #region Public Properties
        public IHistogram Histogram
        {
            get { return histogram; }
        }
        #endregion

        #region Implementation
        #region RunInternal
        /// <summary>
        /// RunInternal
        /// </summary>
        protected override void RunInternal()
        {
            try
            {
                histogram.Reset();

                Size bitsSize;

                // Calculate the number of columns and rows of tiles
                if (image is LargePyramidImage)
                {
                    // When the image wraps a pyramid, the pyramid's tile size becomes the block
                    // size; any other image is read in 1024 by 1024 blocks.
                    ImagePyramid underlyingPyramid = (image as LargePyramidImage).GetUnderlyingObject() as ImagePyramid;

                    bitsSize = underlyingPyramid.TileSize;
                }
                else
                {
                    bitsSize = new Size(1024, 1024);
                }

                // Integer division counts only whole blocks; the leftover column and strip are
                // handled separately below. For a 2500 by 1500 image with 1024 blocks this gives 1
                // full row, 2 full columns, a 452-wide leftover column and a 476-high bottom
                // strip.
                int numRows = image.Height / bitsSize.Height;
                int numCols = image.Width / bitsSize.Width;

                int step = 0;
                // The plus one counts the remainder column: each row adds one step after its full
                // blocks. The bottom strip is a row of steps only when the height leaves one, so
                // progress ends at 100 either way.
                int totalSteps = (numRows + (image.Height % bitsSize.Height > 0 ? 1 : 0))*(numCols + 1);

                // In that 2500 by 1500 example, totalSteps is (1 + 1) * (2 + 1) = 6: three steps
                // in the full row and three in the bottom strip.
                int curRow = 0;
                int yOffset = 0;

                while (curRow < numRows)
                {
                    int curCol = 0;
                    int xOffset = 0;

                    while (curCol < numCols)
                    {
                        ProcessBits(image, new Rectangle(xOffset, yOffset, bitsSize.Width, bitsSize.Height));

                        step++;
                        OnProgressChanged(100.0f * step / totalSteps);

                        curCol++;
                        xOffset += bitsSize.Width;
                    }

                    // The leftover column is as wide as the width's remainder and as high as a
                    // full block.
                    int remXWidth = image.Width % bitsSize.Width;
                    if (remXWidth > 0)
                    {
                        ProcessBits(image, new Rectangle(xOffset, yOffset, remXWidth, bitsSize.Height));
                    }

                    // This step is taken even when there is no leftover column, so the per-row
                    // count of numCols + 1 in totalSteps holds.
                    step++;
                    OnProgressChanged(100.0f * step / totalSteps);

                    curRow++;
                    yOffset += bitsSize.Height;
                }

                // The bottom strip repeats the row pass at the height's remainder, including its
                // own corner block at the right.
                int remYHeight = image.Height % bitsSize.Height;
                if (remYHeight > 0)
                {
                    int curCol = 0;
                    int xOffset = 0;

                    while (curCol < numCols)
                    {
                        ProcessBits(image, new Rectangle(xOffset, yOffset, bitsSize.Width, remYHeight));

                        step++;
                        OnProgressChanged(100.0f * step / totalSteps);

                        curCol++;
                        xOffset += bitsSize.Width;
                    }

                    int remXWidth = image.Width % bitsSize.Width;
                    if (remXWidth > 0)
                    {
                        ProcessBits(image, new Rectangle(xOffset, yOffset, remXWidth, remYHeight));
                    }

                    step++;
                    OnProgressChanged(100.0f * step / totalSteps);
                }
            }
            catch (Exception e)
            {
                Log.WriteException("Error during LargeImage histogram calculation", "InternalError", "LargeImageHistogramCalculator", e);
                // Failure or cancellation is not rethrown; the exception is kept in the base
                // class's Exception for the caller to inspect.
                Exception = e;
            }
        }
        #endregion

        #region ProcessBits
        private void ProcessBits(ILargeImage srcImage, Rectangle areaToProcess)
        {
            // Cancellation is checked once per block; the histogram is emptied and the throw
            // unwinds to RunInternal, which records it.
            if (Cancelled)
            {
                histogram.Reset();
                throw new Exception("Cancelled by user");
            }

            RawImage imageData = srcImage.GetImageData(areaToProcess);

            double intensityRange = histogram.MaxPixelIntensity - histogram.MinPixelIntensity;
            ushort minIntensity = histogram.MinPixelIntensity;
            // set the appropriate parameters
            int numBins = histogram.NumBins;

            long[] bins = new long[numBins];

            // Begin accumulating density info
            for (int i = 0; i < bins.Length; i++)
            {
                bins[i] = 0;
            }

            // Extremes start inverted at the ends of the intensity range so the first in-range
            // pixel sets both.
            ushort minPixel = histogram.MaxPixelIntensity;
            ushort maxPixel = histogram.MinPixelIntensity;

            // One managed buffer, a full stride long, is reused for every row; each pass copies
            // only the row's pixel bytes into it, not any padding.
            int stride = imageData.Descriptor.StrideY;
            byte[] data = new byte[stride];

            // dataStart begins at the descriptor's offset and moves by one stride per row, so it
            // points at the start of the current row.
            int dataStart = imageData.Descriptor.Offset;

            // Bit depth is tested before the encoding, so any 8- or 16-bit image is treated as
            // single-channel gray whatever its encoding.
            if (imageData.Descriptor.Bits == 8)
            {
                int width = imageData.Descriptor.Width;

                RawImage.ReadAccessor<byte> dataReader = imageData.GetReadAccess<byte>();

                for (int row = 0; row < imageData.Descriptor.Height; row++)
                {
                    // Marshals data from an unmanaged block of memory to a managed array.
                    IntPtr ptr = dataReader.Ptr(dataStart);
                    Marshal.Copy(ptr, data, 0, width);

                    for (int pixInRow = 0; pixInRow < width; pixInRow++)
                    {
                        // Each byte is one gray value from 0 to 255.
                        ushort grayValue = data[pixInRow];

                        if (grayValue < minPixel)
                        {
                            minPixel = grayValue;
                        }

                        if (grayValue > maxPixel)
                        {
                            maxPixel = grayValue;
                        }

                        //NOTE YOU HAVE TO SHIFT DOWN BY 1
                        double bin = Math.Round((grayValue - minIntensity) / intensityRange * (numBins - 1));
                        // A value outside the intensity range, and any value when the range is
                        // empty, has no bin and is not counted.
                        if (bin >= 0 && bin < numBins)
                        {
                            bins[(int)bin]++;
                        }
                    }

                    dataStart += stride;
                }
            }
            else if (imageData.Descriptor.Bits == 16)
            {
                // Here width counts bytes, two per pixel, so the inner loop steps by 2.
                int width = 2 * imageData.Descriptor.Width;

                RawImage.ReadAccessor<ushort> dataReader = imageData.GetReadAccess<ushort>();

                for (int row = 0; row < imageData.Descriptor.Height; row++)
                {
                    // Marshals data from an unmanaged block of memory to a managed array.
                    IntPtr ptr = dataReader.Ptr(dataStart);
                    Marshal.Copy(ptr, data, 0, width);

                    for (int pixInRow = 0; pixInRow < width; pixInRow += 2)
                    {
                        // Pixels are assembled low byte first: bytes 0x34 then 0x12 give 0x34 +
                        // 256 * 0x12 = 0x1234.
                        ushort grayValue = (ushort)(data[pixInRow] + (256 * data[pixInRow + 1]));

                        if (grayValue < minPixel)
                        {
                            minPixel = grayValue;
                        }

                        if (grayValue > maxPixel)
                        {
                            maxPixel = grayValue;
                        }

                        //NOTE YOU HAVE TO SHIFT DOWN BY 1
                        double bin = Math.Round((grayValue - minIntensity) / intensityRange * (numBins - 1));
                        // As in the 8-bit pass, out-of-range values are skipped without a log
                        // entry.
                        if (bin >= 0 && bin < numBins)
                        {
                            bins[(int)bin]++;
                        }
                    }

                    dataStart += stride;
                }
            }
            else if ((imageData.Descriptor.Encoding == RawImage.Encoding.BGRA) ||
                     (imageData.Descriptor.Encoding == RawImage.Encoding.BGR) ||
                     (imageData.Descriptor.Encoding == RawImage.Encoding.ARGB) ||
                     (imageData.Descriptor.Encoding == RawImage.Encoding.RGB))
            {
                // Default layout is 4 bytes with red at offset 2 and blue at 0, matching BGRA; BGR
                // and RGB drop to 3 bytes, RGB reads red from offset 0, and ARGB from offset 1,
                // after its alpha byte.
                int pixelSize = 4;
                int redOffset = 2;
                int greenOffset = 1;
                int blueOffset = 0;

                if (imageData.Descriptor.Encoding == RawImage.Encoding.BGR)
                {
                    pixelSize = 3;
                }
                else if (imageData.Descriptor.Encoding == RawImage.Encoding.RGB)
                {
                    pixelSize = 3;
                    redOffset = 0;
                    greenOffset = 1;
                    blueOffset = 2;
                }
                else if (imageData.Descriptor.Encoding == RawImage.Encoding.ARGB)
                {
                    redOffset = 1;
                    greenOffset = 2;
                    blueOffset = 3;
                }

                // Bytes to copy per row: 3 per pixel for BGR and RGB, 4 for BGRA and ARGB, whose
                // unused fourth byte is passed over by the pixelSize step.
                int width = pixelSize * imageData.Descriptor.Width;

                RawImage.ReadAccessor<System.Drawing.Color> dataReader = imageData.GetReadAccess<System.Drawing.Color>();

                for (int row = 0; row < imageData.Descriptor.Height; row++)
                {
                    // Marshals data from an unmanaged block of memory to a managed array.
                    IntPtr ptr = dataReader.Ptr(dataStart);
                    Marshal.Copy(ptr, data, 0, width);

                    for (int pixInRow = 0; pixInRow < width; pixInRow += pixelSize)
                    {
                        byte red = data[pixInRow + redOffset];
                        byte green = data[pixInRow + greenOffset];
                        byte blue = data[pixInRow + blueOffset];

                        // The weighted sum is cut to a byte by truncation, not rounding: red 100
                        // with green and blue 0 gives 29.9, stored as 29.
                        ushort grayValue = (byte)(0.299 * red + 0.587 * green + 0.114 * blue);

                        if (grayValue < minPixel)
                        {
                            minPixel = grayValue;
                        }

                        if (grayValue > maxPixel)
                        {
                            maxPixel = grayValue;
                        }

                        //NOTE YOU HAVE TO SHIFT DOWN BY 1
                        double bin = Math.Round((grayValue - minIntensity) / intensityRange * (numBins - 1));
                        if (bin >= 0 && bin < numBins)
                        {
                            bins[(int)bin]++;
                        }
                    }

                    dataStart += stride;
                }
            }
            else
            {
                // A depth other than 8 or 16 bits with an unlisted encoding throws, and
                // RunInternal logs and stores the exception.
                throw new NotSupportedException("Image format not supported: " + imageData.Descriptor.Encoding);
            }


            // Block bins join the shared histogram only after the whole block is counted, and the
            // total number of values grows with them.
            for (int i = 0; i < bins.Length; i++)
            {
                long val = bins[i];
                histogram.Bins[i] += val;
                histogram.NumValues += val;
            }

            // MaxValue is the largest bin over everything merged so far, so it is recomputed over
            // all bins after each block.
            long newMaxHistogramBin = 0;
            for (int i = 0; i < numBins; i++)
            {
                if (histogram.Bins[i] > newMaxHistogramBin)
                {
                    newMaxHistogramBin = histogram.Bins[i];
                }
            }

            // Stored extremes only widen; a block whose extremes fall inside them leaves them
            // unchanged.
            if (minPixel < histogram.PixelMin)
            {
                histogram.PixelMin = minPixel;
            }

            if (maxPixel > histogram.PixelMax)
            {
                histogram.PixelMax = maxPixel;
            }

            histogram.MaxValue = newMaxHistogramBin;
        }
        #endregion
        #endregion
    }
}
