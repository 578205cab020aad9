/*
 * Adapts an ImagePyramid to ILargeImage. The size comes from the pyramid's ImageSize. Each
 * requested area is cropped from the pyramid and its pixel format is mapped to a RawImage
 * encoding. Its pixels are then copied into a tightly packed byte array, which the returned
 * RawImage wraps.
 */
using System;
using System.Drawing;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using Rendario.Applications.Common.Pyramid;
using Rendario.Imaging;

namespace Rendario.Applications.Common.LargeImage
{
    /// <summary>
    /// An ILargeImage over an ImagePyramid.
    /// </summary>
    public class LargePyramidImage : ILargeImage
    {
        #region Private Members
        private readonly ImagePyramid pyramid;
        #endregion

        #region Construction
        public LargePyramidImage(ImagePyramid pyramid)
        {
            this.pyramid = pyramid;
        }
        #endregion

        #region Public Members
        public int Width
        {
            get { return pyramid.ImageSize.Width; }
        }

        public int Height
        {
            get { return pyramid.ImageSize.Height; }
        }

        /// <summary>
        /// Returns the pyramid the image reads from.
        /// </summary>
        public object GetUnderlyingObject()
        {
            return pyramid;
        }

        /// <summary>
        /// Copies the pyramid's pixels of the area into a RawImage, Bits and Encoding following the
        /// pixel format.
        /// </summary>
        public RawImage GetImageData(Rectangle area)
        {
            // CopyRect decodes the image file again on each call, so every area costs a full
            // decode.
            BitmapSource source = pyramid.CopyRect(area);

            RawImage.Encoding encoding;
            // Gray8 and Gray16 share one encoding; the descriptor's Bits tells them apart.
            if (source.Format == PixelFormats.Gray8 || source.Format == PixelFormats.Gray16)
            {
                encoding = RawImage.Encoding.Gray;
            }
            else if (source.Format == PixelFormats.Bgr24)
            {
                encoding = RawImage.Encoding.BGR;
            }
            else if (source.Format == PixelFormats.Bgr32 || source.Format == PixelFormats.Bgra32)
            {
                // Bgr32 keeps an unused fourth byte, so its layout matches BGRA.
                encoding = RawImage.Encoding.BGRA;
            }
            else if (source.Format == PixelFormats.Rgb24)
            {
                encoding = RawImage.Encoding.RGB;
            }
            else
            {
                // Any other format, such as an indexed one, stops the read here.
                throw new NotSupportedException("Pixel format not supported: " + source.Format);
            }

            RawImage.ImageDescriptor descriptor = new RawImage.ImageDescriptor();
            descriptor.Width = source.PixelWidth;
            descriptor.Height = source.PixelHeight;
            descriptor.Bits = source.Format.BitsPerPixel;
            descriptor.Encoding = encoding;
            // Rows are packed with no padding and rounded up to whole bytes: a 3-pixel-wide Bgr24
            // area is 72 bits, so 9 bytes per row.
            descriptor.StrideY = (descriptor.Width * descriptor.Bits + 7) / 8;

            byte[] data = new byte[descriptor.StrideY * descriptor.Height];
            // The array was sized as StrideY times Height, which is exactly what CopyPixels writes
            // at this stride.
            source.CopyPixels(data, descriptor.StrideY, 0);

            return new RawImage(descriptor, data);
        }
        #endregion
    }
}
