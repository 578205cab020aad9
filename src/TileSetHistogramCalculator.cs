/*
 * Keeps a histogram of a changing set of tile image files up to date as tiles are added, replaced,
 * renamed or removed. Tile notifications do not read pixels themselves: under globalLock they
 * queue or unqueue tile paths on a worker shared through TileSetHistogramWorker.Instance, keyed by
 * project location and this instance's channel GUID. The worker raises TileProcess, and for this
 * channel only the handler reads every part of the file, counts gray values into bins and adds
 * them under histogramLock. A tile removed after it was counted is read again and its counts
 * subtracted. Initialize must supply the histogram before any tile is counted, and Dispose
 * unqueues this channel's work and detaches from the worker.
 */
using System;

using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Media;
using System.Runtime.InteropServices;

using Rendario.Applications.Common.Pyramid;
using System.Drawing;
using Rendario.Imaging;
using Rendario.Applications.Common.Utils;
using Rendario.Logging;

namespace Rendario.Applications.Common.ImageAnalysis
{
    public class TileSetHistogramCalculator : ITileSetImageAnalyzer
    {
        /// <summary>
        /// Serialises the tile notifications and Reset against each other, so the queue and
        /// histogram changes of one call are not interleaved with another's.
        /// </summary>
        private readonly object globalLock = new object();

        /// <summary>
        /// Serialises changes to the histogram between the worker thread, which adds tiles, and
        /// the notifications, which remove tiles and reset; it is never held while waiting for the
        /// worker.
        /// </summary>
        private readonly object histogramLock = new object();

        /// <summary>
        /// histogram
        /// </summary>
        private IHistogram histogram;

        private bool disposed;

        /// <summary>
        /// Together with channelGuid and the tile's position and path, this identifies a tile when
        /// it is queued or unqueued.
        /// </summary>
        private string projectLocation;

        /// <summary>
        /// Distinguishes this calculator's tiles on the shared worker; TileProcess events for other
        /// channels are ignored, and Reset and Dispose unqueue by this value alone.
        /// </summary>
        private Guid channelGuid;

        #region Public Properties
        /// <summary>
        /// Histogram
        /// </summary>
        public IHistogram Histogram
        {
            get { return histogram; }
        }

        /// <summary>
        /// Convenience to access TileSetHistogramWorker
        /// </summary>
        private TileSetHistogramWorker Worker
        {
            // The worker is a single shared instance, so its queue and its TileProcess event serve
            // every calculator at once.
            get { return TileSetHistogramWorker.Instance; }
        }

        #region HistogramChanged
         private EventHandler<HistogramChangeEventArgs> histogramChanged;

        /// <summary>
        /// Notify listener that Histogram has changed
        /// </summary>
        public event EventHandler<HistogramChangeEventArgs> HistogramChanged
        {
            add
            {
                // Lock-free subscribe: the combined delegate is swapped in only if the field still
                // holds the value read; if another thread changed it meanwhile, CompareExchange
                // returns that newer value and the loop retries with it.
                EventHandler<HistogramChangeEventArgs> handler = this.histogramChanged;
                EventHandler<HistogramChangeEventArgs> comparand;
                // Use atomic operations to swap in the new event handler
                do
                {
                    comparand = handler;
                    handler = System.Threading.Interlocked.CompareExchange<EventHandler<HistogramChangeEventArgs>>(
                                              ref this.histogramChanged, comparand + value, comparand);
                } while (handler != comparand);
            }
            remove
            {
                // Same retry loop as add, removing the handler instead.
                EventHandler<HistogramChangeEventArgs> handler = this.histogramChanged;
                EventHandler<HistogramChangeEventArgs> comparand;
                // Use atomic operations to swap in the new event handler
                do
                {
                    comparand = handler;
                    handler = System.Threading.Interlocked.CompareExchange<EventHandler<HistogramChangeEventArgs>>(
                                              ref this.histogramChanged, comparand - value, comparand);
                } while (handler != comparand);
            }
        }

        #endregion
        #endregion

        #region Events
        private void OnHistogramChanged(HistogramChangeReason reason)
        {
            // Notify listeners that Histogram has been changed
            EventHandler<HistogramChangeEventArgs> handler = histogramChanged;
            // The delegate is read once into a local, so a handler removed on another thread after
            // this check cannot leave a null to invoke.
            if (handler != null)
            {
                handler(this, new HistogramChangeEventArgs(reason));
            }
        }
        #endregion

        #region Construction
        /// <summary>
        /// Constructor
        /// </summary>
        public TileSetHistogramCalculator(string projectLocation, Guid channelGuid)
        {
            this.projectLocation = projectLocation;

            this.channelGuid = channelGuid;

            // This subscription is what drives counting; it stays until Dispose(true) removes it.
            Worker.TileProcess += new EventHandler<TileSetHistogramWorker.TileProcessEventArgs>(TileSetHistogramWorker_TileProcess);
        }
        #endregion

        public void Initialize(IHistogram histogram)
        {
            this.histogram = histogram;
        }

        public void BatchBegin() { }

        #region BatchEnd
        public void BatchEnd() { }
        #endregion

        public void Reset()
        {
            lock (globalLock)
            {
                // Pending tiles for this channel are dropped before the histogram is emptied;
                // histogramLock is taken only around the reset, so a merge running on the worker
                // thread finishes first or waits.
                Worker.DequeueTiles(channelGuid);
                lock (histogramLock)
                {
                    histogram.Reset();
                }
                OnHistogramChanged(HistogramChangeReason.Reset);
            }
        }

        #region Resize
        public void Resize(int newColumns, int newRows)
        {
        }
        #endregion
        
        #region TileImageAdded
        /// <summary>
        /// Handles our unique incoming data from the tile set to draw an image
        /// </summary>
        public void TileImageAdded(int column, int row, string imagePath, Rectangle subRect)
        {
            lock (globalLock)
            {
                // Only queues the path; the pixels are read later on the worker thread.
                Worker.EnqueueTile(projectLocation, channelGuid, column, row, imagePath);
            }
        }
        #endregion

        #region TileImageRemoved
        /// <summary>
        /// Handles removal of a single tile
        /// </summary>
        public void TileImageRemoved(int column, int row, string imagePath, Rectangle subRect)
        {
            lock (globalLock)
            {
                // When DequeueTile reports false, the tile is treated as already counted: the file
                // is read again and its counts subtracted.
                if (!Worker.DequeueTile(projectLocation, channelGuid, column, row, imagePath))
                {
                    try
                    {
                        // Errors while rereading are logged and not rethrown, and listeners are
                        // still notified, with Reset as the reason.
                        RemoveImage(imagePath);
                    }
                    catch (Exception e)
                    {
                        Log.WriteException(
                            string.Format("Exception thrown during histogram calculation for {0}", imagePath),
                            "Developer2", "TileSetHistogramCalculator", e);
                    }

                    OnHistogramChanged(HistogramChangeReason.Reset);
                }
            }
        }
        #endregion

        #region TileImageChanged
        public void TileImageChanged(int column, int row, string oldImagePath, string newImagePath, Rectangle oldSubRect, Rectangle newSubRect)
        {
            lock (globalLock)
            {
                // A null or empty path means there is no old or no new image; either side may be
                // absent.
                if ((oldImagePath != null) && (oldImagePath.Length > 0))
                {
                    if (!Worker.DequeueTile(projectLocation, channelGuid, column, row, oldImagePath))
                    {
                        try
                        {
                            RemoveImage(oldImagePath);
                        }
                        catch (Exception e)
                        {
                            Log.WriteException(
                                string.Format("Exception thrown during histogram calculation for {0}", oldImagePath),
                                "Developer2", "TileSetHistogramCalculator", e);
                        }
                    }
                }

                if ((newImagePath != null) && (newImagePath.Length > 0))
                {
                    // The new image is queued, not counted here; its counts arrive later through
                    // TileProcess.
                    Worker.EnqueueTile(projectLocation, channelGuid, column, row, newImagePath);
                }
            }

            // Raised outside globalLock and in every case, even when both paths were empty.
            OnHistogramChanged(HistogramChangeReason.Acquisition);
        }
        #endregion

        #region TileImageRenamed
        public void TileImageRenamed(int column, int row, string oldImagePath, string newImagePath)
        {
            lock (globalLock)
            {
                bool found = false;

                if ((oldImagePath != null) && (oldImagePath.Length > 0))
                {
                    // Only a tile still pending is moved to its new path; if DequeueTile reports
                    // false, nothing is queued and the histogram is left as it is.
                    if (Worker.DequeueTile(projectLocation, channelGuid, column, row, oldImagePath))
                    {
                        found = true;
                    }
                }

                if (found && (newImagePath != null) && (newImagePath.Length > 0))
                {
                    Worker.EnqueueTile(projectLocation, channelGuid, column, row, newImagePath);
                }
            }
        }
        #endregion

        #region TileImageMoved
        public void TileImageMoved(int oldColumn, int oldRow, int newColumn, int newRow)
        {
        }
        #endregion

        #region TileSetHistogramWorker_TileProcess
        private void TileSetHistogramWorker_TileProcess(object sender, TileSetHistogramWorker.TileProcessEventArgs e)
        {
            // The worker raises this for every channel; tiles of other channels are ignored here.
            if (e.ChannelGuid == channelGuid)
            {
                try
                {
                    // Only AccessViolationException is caught; any other exception from AddImage
                    // leaves the handler before the notification below.
                    AddImage(e.ImagePath);
                }
                catch (AccessViolationException ex)
                {
                    Log.WriteException(
                         string.Format("Exception thrown during histogram calculation for {0}", e.ImagePath),
                         "Developer2", "TileSetHistogramCalculator", ex);
                }

                OnHistogramChanged(HistogramChangeReason.Acquisition);
            }
        }
        #endregion

        #region AddImage
        private void AddImage(string imageFullPath)
        {
            // A file can hold several image parts, and each one is counted as a separate buffer
            // into the same histogram.
            using (ImageFileHelper imageReader = new ImageFileHelper(imageFullPath))
            {
                foreach (ImageFileHelper.ImagePart imagePart in imageReader.GetImageParts())
                {
                    AddImagePart(imagePart);
                }
            }
        }

        private void AddImagePart(ImageFileHelper.ImagePart imagePart)
        {
            using (ImageBuffer imageBuffer = new ImageBuffer(imagePart.Image.PixelHeight, imagePart.Image.PixelWidth, imagePart.Image.Format))
            {
                // The pixel copy happens outside histogramLock; only the merge below is locked, so
                // Reset and removals wait only for the bin updates.
                Int32Rect sourceRect = new Int32Rect(0, 0, imagePart.Image.PixelWidth, imagePart.Image.PixelHeight);

                imagePart.Image.CopyPixels(sourceRect, imageBuffer.Buffer, imageBuffer.Size, imageBuffer.Stride);

                lock (histogramLock)
                {
                    AddBitmapBuffer(imageBuffer);
                }
            }
        }

        private void AddBitmapBuffer(ImageBuffer bitmapBuffer)
        {
            int numBins = histogram.NumBins;

            ushort minPixel;
            ushort maxPixel;
            
            long[] tileHistogramBins = GetHistogramBins(bitmapBuffer, histogram.MinPixelIntensity, histogram.MaxPixelIntensity, histogram.NumBins, out minPixel, out maxPixel);

            for (int i = 0; i < tileHistogramBins.Length; i++)
            {
                long val = tileHistogramBins[i];
                histogram.Bins[i] += val;
                histogram.NumValues += val;
            }

            // MaxValue is the largest bin over everything merged so far, recomputed over all bins
            // after each part.
            long newMaxHistogramBin = 0;
            for (int i = 0; i < numBins; i++)
            {
                if (histogram.Bins[i] > newMaxHistogramBin)
                {
                    newMaxHistogramBin = histogram.Bins[i];
                }
            }

            // Extremes only widen; removing tiles never narrows them, since RemoveBitmapBuffer
            // leaves PixelMin and PixelMax as they are.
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
        /// Returns the histogram bins for a RAW buffer of 8 or 16 bit gray or 24/32 bit color images
        /// </summary>
        unsafe private long[] GetHistogramBins(ImageBuffer bitmapBuffer, ushort minIntensity, ushort maxIntensity, 
                                               int numBins, out ushort minPixel, out ushort maxPixel)
        {
            // Bytes per pixel decides the reading: 1 and 2 are gray, and 3 or more are read as
            // color from the first three bytes, with the pointer then advancing by the full pixel
            // size, past any fourth byte.
            int bytesPerPixel = bitmapBuffer.Format.BitsPerPixel / 8;

            // TARGET HARDWARE INTENSITY VALUES ARE: R (0.299) + G (0.587) + B (0.114)  
            // HOWEVER, THE APPLICATION THAT ORIGINALLY HANDLED OUR INTENSITY VALUE CONVERSION USED:
            // R (0.2126), G (0.7152), B (0.0722)
            double bluecoef = 0.0722;
            double greencoef = 0.7152;
            double redcoef = 0.2126;

            // The weights assume blue, green, red byte order; for Rgb24, whose first byte is red,
            // the red and blue weights are swapped.
            if (bitmapBuffer.Format == PixelFormats.Rgb24)
            {
                double tmp = bluecoef;
                bluecoef = redcoef;
                redcoef = tmp;
            }

            double intensityRange = maxIntensity - minIntensity;

            // Extremes start inverted at the ends of the intensity range so the first in-range
            // pixel sets both.
            minPixel = maxIntensity;
            maxPixel = minIntensity;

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

            for (int row = 0; row < height; row++)
            {
                // pRow restarts at each row's start and workingBuffer moves by the stride, so row
                // padding is never read.
                byte* pRow = workingBuffer;

                for (int column = 0; column < width; column++)
                {
                    ushort grayValue;

                    switch (bytesPerPixel)
                    {
                        case 1:
                            grayValue = *pRow;
                            break;

                        case 2:
                            grayValue = *(ushort *) pRow;
                            break;

                        default:
                            {
                                double dgrayValue = *(pRow) * bluecoef;
                                dgrayValue += *(pRow + 1) * greencoef;
                                dgrayValue += *(pRow + 2) * redcoef;
                                // Convert.ToByte rounds to the nearest integer, and the weights
                                // add to 1, so the sum stays at most 255; a Bgr24 pixel of red 255
                                // alone gives 255 * 0.2126 = 54.2, stored as 54.
                                grayValue = Convert.ToByte(dgrayValue);
                            }
                            break;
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

                    // Worked case: with intensities 0 to 4095 and 256 bins, a 16-bit value of 2048
                    // gives Math.Round(2048 / 4095 * 255) = Math.Round(127.53) = 128. Values past
                    // the range, or any value when the range is empty, are logged and not counted.
                    if (bin >= 0 && bin < numBins)
                    {
                        bins[(int)bin]++;
                    }
                    else
                    {
                        Log.Write(string.Format("Histogram bin outside of array! {0}", bin), LogSeverity.Warning, "Developer2", "TileSetHistogramCalculator");
                    }

                    pRow += bytesPerPixel;
                }
                workingBuffer += stride;
            }

            return bins;
        }

        #endregion

        #region RemoveImage
        /// <summary>
        /// Reads the file again in full, so the subtraction depends on finding the same image at
        /// that path.
        /// </summary>
        private void RemoveImage(string imageFullPath)
        {
            using (ImageFileHelper imageReader = new ImageFileHelper(imageFullPath))
            {
                foreach (ImageFileHelper.ImagePart imagePart in imageReader.GetImageParts())
                {
                    RemoveImagePart(imagePart);
                }
            }
        }

        private void RemoveImagePart(ImageFileHelper.ImagePart imagePart)
        {
            using (ImageBuffer imageBuffer = new ImageBuffer(imagePart.Image.PixelHeight, imagePart.Image.PixelWidth, imagePart.Image.Format))
            {
                Int32Rect sourceRect = new Int32Rect(0, 0, imagePart.Image.PixelWidth, imagePart.Image.PixelHeight);

                imagePart.Image.CopyPixels(sourceRect, imageBuffer.Buffer, imageBuffer.Size, imageBuffer.Stride);

                lock (histogramLock)
                {
                    RemoveBitmapBuffer(imageBuffer);
                }
            }
        }

        private void RemoveBitmapBuffer(ImageBuffer bitmapBuffer)
        {
            int numBins = histogram.NumBins;

            ushort minPixel;
            ushort maxPixel;

            // The counts removed are recomputed with the current intensity range and bin count;
            // they equal the counts once added only if these and the file's pixels are unchanged.
            long[] tileHistogramBins = GetHistogramBins(bitmapBuffer, histogram.MinPixelIntensity, 
                                                        histogram.MaxPixelIntensity, histogram.NumBins, 
                                                        out minPixel, out maxPixel);

            for (int i = 0; i < tileHistogramBins.Length; i++)
            {
                long val = tileHistogramBins[i];
                histogram.Bins[i] -= val;
                histogram.NumValues -= val;
            }

            long newMaxHistogramBin = 0;
            for (int i = 0; i < numBins; i++)
            {
                if (histogram.Bins[i] > newMaxHistogramBin)
                {
                    newMaxHistogramBin = histogram.Bins[i];
                }
            }

            histogram.MaxValue = newMaxHistogramBin;
        }
        #endregion

        #region Disposal
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Pending work for this channel is dropped and the handler removed; a new
                    // delegate to the same method and target compares equal, so -= detaches the
                    // one added in the constructor.
                    Worker.DequeueTiles(channelGuid);

                    Worker.TileProcess -= new EventHandler<TileSetHistogramWorker.TileProcessEventArgs>(TileSetHistogramWorker_TileProcess);
                }
                disposed = true;
            }
        }

        public void Dispose()
        {
            // Dispose of unmanaged resources.
            Dispose(true);

            // Suppress finalization.
            GC.SuppressFinalize(this);
        }

        ~TileSetHistogramCalculator()
        {
            // From the finalizer only the flag is set and the worker is not touched; while the
            // worker's event holds a delegate to this instance it stays reachable as long as the
            // worker is, so an explicit Dispose is what detaches it.
            Dispose(false);
        }
        #endregion
    }
}
