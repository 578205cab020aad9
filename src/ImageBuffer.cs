using System;
using System.Runtime.InteropServices;
using System.Windows.Media;

namespace Rendario.Imaging
{
    /// <summary>
    /// Unmanaged pixel memory for an image of the given size and format, freed by Dispose.
    /// </summary>
    public class ImageBuffer : IDisposable
    {
        #region Construction
        public ImageBuffer(int height, int width, PixelFormat format)
        {
            Height = height;
            Width = width;
            Format = format;
            Stride = (width * format.BitsPerPixel + 7) / 8;
            Size = Stride * height;
            Buffer = Marshal.AllocHGlobal(Size);
        }
        #endregion

        #region Public Properties
        public IntPtr Buffer { get; private set; }

        /// <summary>
        /// Size of the buffer in bytes
        /// </summary>
        public int Size { get; private set; }

        /// <summary>
        /// Bytes from one row to the next
        /// </summary>
        public int Stride { get; private set; }

        public PixelFormat Format { get; private set; }

        public int Width { get; private set; }

        public int Height { get; private set; }
        #endregion

        #region Disposal
        public void Dispose()
        {
            Marshal.FreeHGlobal(Buffer);
        }
        #endregion
    }
}
