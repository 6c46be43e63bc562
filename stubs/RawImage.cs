// Stand-in for Fei.Imaging.RawImage, an image library of the maker's that can't be had:
// a grey-scale pixel buffer with the constructors, descriptor and pixel accessors that src/ calls.
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Fei.Imaging
{
    /// <summary>
    /// Grey-scale image of 8 or 16 bits a pixel, stored row by row.
    /// </summary>
    public class RawImage
    {
        /// <summary>
        /// Colour encoding of the pixels.
        /// </summary>
        public enum Encoding
        {
            Mono,
            Gray
        }

        /// <summary>
        /// Allowed access to the pixels.
        /// </summary>
        public enum Access
        {
            ReadWrite
        }

        /// <summary>
        /// Size and depth of an image.
        /// </summary>
        public class ImageDescriptor
        {
            public int Width { get; internal set; }
            public int Height { get; internal set; }
            public int Bits { get; internal set; }
        }

        /// <summary>
        /// Pins the pixels while it lives and gives the address of each row.
        /// </summary>
        public class PixelAccessor<T> : IDisposable where T : struct
        {
            readonly RawImage image;
            GCHandle handle;

            internal PixelAccessor(RawImage image)
            {
                this.image = image;
                handle = GCHandle.Alloc(image.pixels, GCHandleType.Pinned);
            }

            /// <summary>
            /// Address of the first pixel of the row.
            /// </summary>
            public IntPtr Ptr(int row)
            {
                return handle.AddrOfPinnedObject() + image.offset + row * image.stride;
            }

            public void Dispose()
            {
                if (handle.IsAllocated)
                {
                    handle.Free();
                }
            }
        }

        public class ReadAccessor<T> : PixelAccessor<T> where T : struct
        {
            internal ReadAccessor(RawImage image) : base(image) { }
        }

        public class WriteAccessor<T> : PixelAccessor<T> where T : struct
        {
            internal WriteAccessor(RawImage image) : base(image) { }
        }

        readonly byte[] pixels;
        readonly int offset;
        readonly int stride;
        readonly int bytesPerPixel;

        /// <summary>
        /// Creates an image of zero pixels.
        /// </summary>
        /// <param name="size">Width and height.</param>
        /// <param name="encoding">Colour encoding.</param>
        /// <param name="bits">Bits a pixel.</param>
        /// <param name="offset">Bytes before the first pixel.</param>
        /// <param name="bytesPerPixel">Bytes a pixel.</param>
        /// <param name="stride">Bytes a row.</param>
        /// <param name="access">Allowed access.</param>
        public RawImage(Size size, Encoding encoding, int bits, int offset, int bytesPerPixel, int stride, Access access)
        {
            Descriptor = new ImageDescriptor { Width = size.Width, Height = size.Height, Bits = bits };
            this.offset = offset;
            this.bytesPerPixel = bytesPerPixel;
            this.stride = stride;
            pixels = new byte[offset + stride * size.Height];
        }

        /// <summary>
        /// Creates an image of zero pixels with rows that follow each other without gaps.
        /// </summary>
        public RawImage(int width, int height, Encoding encoding, int bits, Access access)
            : this(new Size(width, height), encoding, bits, 0, bits / 8, width * (bits / 8), access)
        {
        }

        public ImageDescriptor Descriptor { get; }

        public ReadAccessor<T> GetReadAccess<T>() where T : struct
        {
            return new ReadAccessor<T>(this);
        }

        public WriteAccessor<T> GetWriteAccess<T>() where T : struct
        {
            return new WriteAccessor<T>(this);
        }

        /// <summary>
        /// An image of the same depth and the given size.
        /// </summary>
        internal RawImage CreateEmpty(int width, int height)
        {
            return new RawImage(new Size(width, height), Encoding.Gray, Descriptor.Bits, 0, bytesPerPixel, width * bytesPerPixel, Access.ReadWrite);
        }

        internal double GetPixel(int x, int y)
        {
            int i = offset + y * stride + x * bytesPerPixel;
            return bytesPerPixel == 1 ? pixels[i] : pixels[i] + 256 * pixels[i + 1];
        }

        internal void SetPixel(int x, int y, double value)
        {
            int max = bytesPerPixel == 1 ? byte.MaxValue : ushort.MaxValue;
            int v = (int)Math.Max(0, Math.Min(max, Math.Round(value)));
            int i = offset + y * stride + x * bytesPerPixel;
            pixels[i] = (byte)(v & 0xFF);
            if (bytesPerPixel == 2)
            {
                pixels[i + 1] = (byte)(v >> 8);
            }
        }

        /// <summary>
        /// Bilinear interpolation at (x, y); pixels outside the image are zero.
        /// </summary>
        internal double Sample(double x, double y)
        {
            int x0 = (int)Math.Floor(x);
            int y0 = (int)Math.Floor(y);
            double fx = x - x0;
            double fy = y - y0;
            return (1 - fy) * ((1 - fx) * PixelOrZero(x0, y0) + fx * PixelOrZero(x0 + 1, y0))
                + fy * ((1 - fx) * PixelOrZero(x0, y0 + 1) + fx * PixelOrZero(x0 + 1, y0 + 1));
        }

        double PixelOrZero(int x, int y)
        {
            if (x < 0 || y < 0 || x >= Descriptor.Width || y >= Descriptor.Height)
            {
                return 0;
            }
            return GetPixel(x, y);
        }
    }
}
