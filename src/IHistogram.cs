/*
 * Defines a histogram over 16-bit pixel intensities, with counted bins, tail-based minimum and
 * maximum queries, and event arguments that report why a histogram changed.
 */
using System;

namespace Rendario.Applications.Common.ImageAnalysis
{
    public class HistogramChangeEventArgs : EventArgs
    {
        public HistogramChangeEventArgs(HistogramChangeReason reason)
        {
            Reason = reason;
        }

        /// <summary>
        /// Set only by the constructor; the private setter keeps the reason fixed once the event is
        /// raised.
        /// </summary>
        public HistogramChangeReason Reason { get; private set; }
    }

    public enum HistogramChangeReason
    {
        Unknown,
        Reset,
        Acquisition
    }

    public interface IHistogram
    {
        ushort MinPixelIntensity { get; set; }
        ushort MaxPixelIntensity { get; set; }

        ushort PixelMin { get; set; }
        ushort PixelMax { get; set; }

        long MaxValue { get; set; }
        long NumValues { get; set; }

        void Reset();

        int NumBins { get; }
        long[] Bins { get; }
        double GetNormalizedBin(int index);

        ushort GetPixelMin(float blackTailPercent);
        ushort GetPixelMax(float whiteTailPercent);
    }
}
