namespace Rendario.Applications.Common.ImageAnalysis
{
    /// <summary>
    /// Common base of the image analyzers.
    /// </summary>
    public interface IImageAnalyzer
    {
    }
}
