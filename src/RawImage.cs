using System;
using System.Runtime.InteropServices;

namespace Rendario.Imaging
{
    /// <summary>
    /// Pixel data in a managed array, pinned for as long as the image lives, with a descriptor of
    /// its layout.
    /// </summary>
    public class RawImage
    {
        #region Nested Types
        public enum Encoding
        {
            Gray,
            BGRA,
            BGR,
            ARGB,
            RGB
        }

        /// <summary>
        /// Layout of the pixel data: StrideY is the bytes from one row to the next, Offset the
        /// byte at which the first row starts.
        /// </summary>
        public class ImageDescriptor
        {
            public int Width { get; set; }
            public int Height { get; set; }
            public int Bits { get; set; }
            public RawImage.Encoding Encoding { get; set; }
            public int StrideY { get; set; }
            public int Offset { get; set; }
        }

        /// <summary>
        /// Read access to the data as elements of type T.
        /// </summary>
        public class ReadAccessor<T>
        {
            private readonly RawImage image;

            internal ReadAccessor(RawImage image)
            {
                this.image = image;
            }

            /// <summary>
            /// Address of the given byte of the data.
            /// </summary>
            public IntPtr Ptr(int byteOffset)
            {
                return image.handle.AddrOfPinnedObject() + byteOffset;
            }
        }
        #endregion

        #region Private Members
        private GCHandle handle;
        #endregion

        #region Construction
        public RawImage(ImageDescriptor descriptor, byte[] data)
        {
            Descriptor = descriptor;
            handle = GCHandle.Alloc(data, GCHandleType.Pinned);
        }

        ~RawImage()
        {
            handle.Free();
        }
        #endregion

        #region Public Members
        public ImageDescriptor Descriptor { get; private set; }

        public ReadAccessor<T> GetReadAccess<T>()
        {
            return new ReadAccessor<T>(this);
        }
        #endregion
    }
}
