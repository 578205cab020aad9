/*
 * Declares a disposable background analyzer that binds a large image to a histogram at Initialize
 * and exposes that histogram.
 */
using System;
using Rendario.Applications.Common.LargeImage;

namespace Rendario.Applications.Common.ImageAnalysis
{
    public interface ILargeImageLayerAnalyzer : IImageAnalyzer, IBackgroundProcess, IDisposable
    {
        void Initialize(ILargeImage image, IHistogram histogram);
        IHistogram Histogram { get; }
    }
}
