using System;

namespace Rendario.Applications.Common.ImageAnalysis
{
    /// <summary>
    /// Pixel intensity histogram of NumBins bins over MinPixelIntensity to MaxPixelIntensity, with
    /// a value binned as (value - MinPixelIntensity) / (MaxPixelIntensity - MinPixelIntensity) x (NumBins - 1).
    /// </summary>
    public class Histogram : IHistogram
    {
        #region Private Members
        private readonly long[] bins;
        #endregion

        #region Construction
        public Histogram(int numBins, ushort minPixelIntensity, ushort maxPixelIntensity)
        {
            bins = new long[numBins];
            MinPixelIntensity = minPixelIntensity;
            MaxPixelIntensity = maxPixelIntensity;
            Reset();
        }
        #endregion

        #region Public Properties
        public ushort MinPixelIntensity { get; set; }
        public ushort MaxPixelIntensity { get; set; }

        /// <summary>
        /// Lowest and highest value seen; the calculators only lower PixelMin and raise PixelMax.
        /// </summary>
        public ushort PixelMin { get; set; }
        public ushort PixelMax { get; set; }

        /// <summary>
        /// Count of the peak bin
        /// </summary>
        public long MaxValue { get; set; }

        /// <summary>
        /// Count of all values
        /// </summary>
        public long NumValues { get; set; }

        public int NumBins
        {
            get { return bins.Length; }
        }

        public long[] Bins
        {
            get { return bins; }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Clears all counts, with PixelMin at the top of the range and PixelMax at the bottom.
        /// </summary>
        public void Reset()
        {
            Array.Clear(bins, 0, bins.Length);
            MaxValue = 0;
            NumValues = 0;
            PixelMin = MaxPixelIntensity;
            PixelMax = MinPixelIntensity;
        }

        /// <summary>
        /// The bin's count over the peak count, 0 while the histogram is empty.
        /// </summary>
        public double GetNormalizedBin(int index)
        {
            return MaxValue == 0 ? 0.0 : (double)bins[index] / MaxValue;
        }

        /// <summary>
        /// Intensity of the first bin from the bottom at which the running count passes
        /// blackTailPercent of all values; MaxPixelIntensity when none does.
        /// </summary>
        public ushort GetPixelMin(float blackTailPercent)
        {
            int bin = FindTailBin(blackTailPercent, 0, 1);
            return bin < 0 ? MaxPixelIntensity : GetBinIntensity(bin);
        }

        /// <summary>
        /// Intensity of the first bin from the top at which the running count passes
        /// whiteTailPercent of all values; MinPixelIntensity when none does.
        /// </summary>
        public ushort GetPixelMax(float whiteTailPercent)
        {
            int bin = FindTailBin(whiteTailPercent, bins.Length - 1, -1);
            return bin < 0 ? MinPixelIntensity : GetBinIntensity(bin);
        }
        #endregion

        #region Implementation
        /// <summary>
        /// Walks the bins from the first one in steps of step, returning the bin at which the
        /// running count passes tailPercent of NumValues, or -1.
        /// </summary>
        private int FindTailBin(float tailPercent, int first, int step)
        {
            double tail = NumValues * tailPercent / 100.0;
            long count = 0;
            for (int i = first; i >= 0 && i < bins.Length; i += step)
            {
                count += bins[i];
                if (count > tail)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Inverse of the binning: the intensity at the bin's centre.
        /// </summary>
        private ushort GetBinIntensity(int bin)
        {
            return (ushort)Math.Round(MinPixelIntensity + (double)bin * (MaxPixelIntensity - MinPixelIntensity) / (NumBins - 1));
        }
        #endregion
    }
}
