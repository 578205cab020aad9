using System;
using System.Drawing;
using System.IO;
using System.Windows.Media.Imaging;

namespace Rendario.Applications.Common.Pyramid
{
    /// <summary>
    /// An image file read in tiles of TileSize. It holds only the path and the sizes, and decodes
    /// the file when an area is copied.
    /// </summary>
    public class ImagePyramid
    {
        #region Private Members
        private readonly string imagePath;
        #endregion

        #region Construction
        public ImagePyramid(string imagePath, Size tileSize)
        {
            this.imagePath = Path.GetFullPath(imagePath);
            TileSize = tileSize;

            BitmapSource image = Decode();
            ImageSize = new Size(image.PixelWidth, image.PixelHeight);
        }
        #endregion

        #region Public Members
        public Size ImageSize { get; private set; }

        public Size TileSize { get; private set; }

        /// <summary>
        /// Returns the given area of the image in its own pixel format.
        /// </summary>
        public BitmapSource CopyRect(Rectangle area)
        {
            return new CroppedBitmap(Decode(), new System.Windows.Int32Rect(area.X, area.Y, area.Width, area.Height));
        }
        #endregion

        #region Decode
        private BitmapSource Decode()
        {
            return BitmapDecoder.Create(new Uri(imagePath), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        }
        #endregion
    }
}
