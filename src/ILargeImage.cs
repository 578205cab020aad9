using System.Drawing;
using Rendario.Imaging;

namespace Rendario.Applications.Common.LargeImage
{
    /// <summary>
    /// An image too large to hold at once, read one rectangle at a time.
    /// </summary>
    public interface ILargeImage
    {
        int Width { get; }
        int Height { get; }

        /// <summary>
        /// Returns the pixels of the given area.
        /// </summary>
        RawImage GetImageData(Rectangle area);
    }
}
