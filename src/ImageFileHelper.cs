using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Imaging;

namespace Rendario.Imaging
{
    /// <summary>
    /// Reads the frames of an image file, keeping the file open until Dispose.
    /// </summary>
    public class ImageFileHelper : IDisposable
    {
        /// <summary>
        /// One frame of the file.
        /// </summary>
        public class ImagePart
        {
            public ImagePart(BitmapSource image)
            {
                Image = image;
            }

            public BitmapSource Image { get; private set; }
        }

        private readonly FileStream stream;

        public ImageFileHelper(string imagePath)
        {
            stream = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        /// <summary>
        /// Returns one part for each frame of the file, with its pixel format preserved.
        /// </summary>
        public IEnumerable<ImagePart> GetImageParts()
        {
            BitmapDecoder decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            foreach (BitmapFrame frame in decoder.Frames)
            {
                yield return new ImagePart(frame);
            }
        }

        public void Dispose()
        {
            stream.Dispose();
        }
    }
}
