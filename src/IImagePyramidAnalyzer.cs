/*
 * Declares a disposable background analyzer that binds an image pyramid to a histogram at
 * Initialize and exposes that histogram.
 */
using System;
using Rendario.Applications.Common.Pyramid;
 
namespace Rendario.Applications.Common.ImageAnalysis
{
    public interface IImagePyramidAnalyzer : IImageAnalyzer, IBackgroundProcess, IDisposable
    {
        void Initialize(ImagePyramid pyramid, IHistogram histogram);
        IHistogram Histogram { get; }
    }
}
