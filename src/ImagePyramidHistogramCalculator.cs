/*
 * Builds an intensity histogram for a whole image pyramid on a background thread. Initialize
 * stores the pyramid and the caller's histogram, and it must be called before the run. RunInternal
 * resets the histogram, cuts the image into a grid of tile-sized rectangles, copies each one out
 * of the pyramid and passes it to ProcessTile. Each tile's pixels become gray values, which are
 * counted into a per-tile array and then added to the shared histogram; that histogram also tracks
 * the lowest and highest pixel seen and the tallest bin. Errors, including cancellation, end the
 * run and are logged and kept in Exception.
 */
using System;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Drawing;

using Rendario.Applications.Common.Pyramid;
using Rendario.Applications.Common.Utils;
using Rendario.Imaging;

using Rendario.Logging;

using Rendario.Applications.Common.LargeImage;

namespace Rendario.Applications.Common.ImageAnalysis
{
    public class ImagePyramidHistogramCalculator : BackgroundProcess, IImagePyramidAnalyzer
    {
        #region Private Members
        /// <summary>
        /// Image Pyramid
        /// </summary>
        private ImagePyramid pyramid;

        /// <summary>
        /// Histogram
        /// </summary>
        private IHistogram histogram;
        #endregion

        #region Construction
        /// <summary>
        /// Constructor
        /// </summary>
        public ImagePyramidHistogramCalculator()
            : base()
        {
            pyramid = null;

            histogram = null;
        }

        #region Initialize
        /// <summary>
        /// Initialize
        /// </summary>
        /// <param name="pyramid">Image Pyramid to process</param>
        /// <param name="histogram">Histogram object to store the results</param>
        public void Initialize(ImagePyramid pyramid, IHistogram histogram)
        {
            this.pyramid = pyramid;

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
                // Starting from zero keeps a rerun from adding counts on top of an earlier run's
                // totals.
                histogram.Reset();

                // Calculate the number of columns and rows of tiles
                int columns = (pyramid.ImageSize.Width + pyramid.TileSize.Width - 1) / pyramid.TileSize.Width;
                // Like the column count, this rounds up so a partial strip still gets a cell: a
                // width of 2500 with 1024-pixel tiles gives (2500 + 1023) / 1024 = 3 columns, the
                // last one partial.
                int rows = (pyramid.ImageSize.Height + pyramid.TileSize.Height - 1) / pyramid.TileSize.Height;

                int step = 0;
                // One step per tile, so progress reaches 100 when the last tile is done.
                int totalSteps = rows * columns;

                for (int row = 0; row < rows; row++)
                {
                    for (int column = 0; column < columns; column++)
                    {
                        // Tile origins sit on a fixed grid; with 1024-pixel tiles, column 2 starts
                        // at x = 2048.
                        Point pt = new Point(column * pyramid.TileSize.Width, row * pyramid.TileSize.Height);

                        Rectangle areaToCopy = new Rectangle(pt, pyramid.TileSize);

                        // Edge tiles are trimmed to the image: for a 2500-wide image the third
                        // tile spans 2048 to 3072, so its width drops by 572 to 452. The bottom
                        // row is trimmed the same way below.
                        if (areaToCopy.Right > pyramid.ImageSize.Width)
                        {
                            areaToCopy.Width -= areaToCopy.Right - pyramid.ImageSize.Width;
                        }

                        if (areaToCopy.Bottom > pyramid.ImageSize.Height)
                        {
                            areaToCopy.Height -= areaToCopy.Bottom - pyramid.ImageSize.Height;
                        }

                        BitmapSource tile = pyramid.CopyRect(areaToCopy);

                        ProcessTile(tile);

                        step++;
                        // Multiplying by 100.0f first makes the division floating-point, so 3 of
                        // 12 tiles reports 25 rather than 0.
                        OnProgressChanged(100.0f * step / totalSteps);
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteException("Error during ImagePyramid histogram calculation", "InternalError", "ImagePyramidHistogramCalculator", e);
                // The exception is not rethrown but handed to the base class's Exception property,
                // so callers learn of failure or cancellation from that property.
                Exception = e;
            }
        }
        #endregion

        #region ProcessTile
        private void ProcessTile(BitmapSource tile)
        {
            // Checked once per tile, so cancellation takes effect between tiles; the histogram is
            // emptied so no partial result remains, and the throw unwinds to the catch in
            // RunInternal.
            if (Cancelled)
            {
                histogram.Reset();
                throw new Exception("Cancelled by user");
            }

            // The tile's pixels are copied into a native buffer because GetHistogramBins walks it
            // by pointer using the buffer's own stride; the using block frees it after counting.
            using (ImageBuffer imageBuffer = new ImageBuffer(tile.PixelHeight, tile.PixelWidth, tile.Format))
            {

                System.Windows.Int32Rect sourceRect = new System.Windows.Int32Rect(0, 0, tile.PixelWidth, tile.PixelHeight);

                tile.CopyPixels(sourceRect, imageBuffer.Buffer, imageBuffer.Size, imageBuffer.Stride);

                ProcessImageBuffer(imageBuffer);
            }
        }

        private void ProcessImageBuffer(ImageBuffer imageBuffer)
        {
            int numBins = histogram.NumBins;

            ushort minPixel;
            ushort maxPixel;

            long[] tileHistogramBins = GetHistogramBins(imageBuffer, out minPixel, out maxPixel);

            for (int i = 0; i < tileHistogramBins.Length; i++)
            {
                long val = tileHistogramBins[i];
                histogram.Bins[i] += val;
                histogram.NumValues += val;
            }

            // The tallest bin is searched across the whole accumulated histogram, not the tile, so
            // MaxValue is the largest count over all tiles merged so far.
            long newMaxHistogramBin = 0;
            for (int i = 0; i < numBins; i++)
            {
                if (histogram.Bins[i] > newMaxHistogramBin)
                {
                    newMaxHistogramBin = histogram.Bins[i];
                }
            }

            // Stored extremes only widen: a tile's min and max replace them just when they go
            // beyond them.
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

        /// <summary>
        /// Returns the histogram bins for a RAW buffer of 8, 16, 24 or 32 bit images
        /// </summary>
        unsafe private long[] GetHistogramBins(ImageBuffer bitmapBuffer, out ushort minPixel, out ushort maxPixel)
        {
            // Only 8, 16, 24 and 32 bits per pixel are counted; any other depth throws, and
            // RunInternal logs and stores the exception.
            int bytesPerPixel = 0;
            switch (bitmapBuffer.Format.BitsPerPixel)
            {
                case 8:
                    bytesPerPixel = 1;
                    break;
                case 16:
                    bytesPerPixel = 2;
                    break;
                case 24:
                    bytesPerPixel = 3;
                    break;
                case 32:
                    bytesPerPixel = 4;
                    break;
                default:
                    throw new NotSupportedException();
            }

            double intensityRange = histogram.MaxPixelIntensity - histogram.MinPixelIntensity;
            double minIntensity = histogram.MinPixelIntensity;

            // The extremes start inverted, at the opposite ends of the intensity range, so the
            // first pixel inside that range replaces both.
            minPixel = histogram.MaxPixelIntensity;
            maxPixel = histogram.MinPixelIntensity;

            // set the appropriate parameters
            int numBins = histogram.NumBins;

            long[] bins = new long[numBins];

            // Begin accumulating density info
            for (int i = 0; i < bins.Length; i++)
            {
                bins[i] = 0;
            }

            byte* workingBuffer = (byte*)bitmapBuffer.Buffer.ToPointer();

            int height = bitmapBuffer.Height;
            int width = bitmapBuffer.Width;
            int stride = bitmapBuffer.Stride;

            // pRow restarts at each row's start and workingBuffer moves by the stride, so padding
            // bytes at the end of a row are never read.
            for (int row = 0; row < height; row++)
            {
                byte* pRow = workingBuffer;

                for (int column = 0; column < width; column++)
                {
                    ushort grayValue;

                    if (bytesPerPixel == 1)
                    {
                        grayValue = *pRow;
                    }
                    else if (bytesPerPixel == 2)
                    {
                        grayValue = *(ushort*)pRow;
                    }
                    else
                    {
                        // Three- and four-byte pixels go through GetGrayValue, which accepts only
                        // three formats and throws for any other.
                        grayValue = this.GetGrayValue(pRow, bitmapBuffer.Format);
                    }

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

                    // Values outside the range, and any value when the range is empty, have no bin;
                    // they are logged and not counted.
                    if (bin >= 0 && bin < numBins)
                    {
                        // Worked case: with intensities 0 to 255 and 64 bins, a gray value of 128
                        // gives Math.Round(128 / 255 * 63) = Math.Round(31.62) = 32; the two ends
                        // of the range map to bins 0 and 63.
                        bins[(int)bin]++;
                    }
                    else
                    {
                        Log.Write(string.Format("Histogram bin outside of array! {0}", bin), LogSeverity.Warning, "Developer2", "ImagePyramidHistogramCalculator");
                    }

                    pRow += bytesPerPixel;
                }
                workingBuffer += stride;
            }

            return bins;
        }

        /// <summary>
        /// GetGrayValue
        /// </summary>
        unsafe private ushort GetGrayValue(byte* pixel, PixelFormat pixelFormat)
        {
            uint red, green, blue;
            // Bgr24 and Bgra32 share the same first three bytes, blue, green, red; the fourth byte
            // of Bgra32 is alpha and is not read.
            if (pixelFormat == PixelFormats.Bgr24)
            {
                red = *(pixel + 2);
                green = *(pixel + 1);
                blue = *pixel;
            }
            else if (pixelFormat == PixelFormats.Bgra32)
            {
                red = *(pixel + 2);
                green = *(pixel + 1);
                blue = *pixel;
            }
            else if (pixelFormat == PixelFormats.Rgb24)
            {
                blue = *(pixel + 2);
                green = *(pixel + 1);
                red = *pixel;
            }
            else
            {
                throw new NotSupportedException(string.Format("PixelFormat {0} is not supported.", pixelFormat));
            }

            // The weights add up to 1, so the result stays within 0 to 255; pure red 255 gives
            // Math.Round(76.245) = 76.
            return (ushort)Math.Round(0.299 * red + 0.587 * green + 0.114 * blue);
        }

        #endregion
        #endregion
    }
}
