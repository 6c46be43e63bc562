// Stand-in for ThermoScientific.Ppk.Imaging.Art and ThermoScientific.Ppk.CommonImaging, image libraries of the
// maker's that can't be had: an image buffer in unmanaged memory with the members that src/ calls.
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace ThermoScientific.Ppk.CommonImaging
{
    /// <summary>
    /// Return codes.
    /// </summary>
    public static class ReturnConsts
    {
        public const int AOK = 0;
    }
}

namespace ThermoScientific.Ppk.Imaging.Art
{
    /// <summary>
    /// Pixel format of an ArtImage.
    /// </summary>
    public class ArtPixelFormat
    {
        public ArtPixelFormat(System.Windows.Media.PixelFormat format)
        {
            BitsPerPixel = format.BitsPerPixel;
        }

        internal int BitsPerPixel { get; }
    }

    /// <summary>
    /// Image whose pixels lie row by row in unmanaged memory.
    /// </summary>
    public class ArtImage
    {
        public ArtPixelFormat Format { get; set; }

        public IntPtr DatastorageIntPtr { get; private set; }

        public int ByteLength { get; private set; }

        internal Size Size { get; private set; }

        /// <summary>
        /// Allocates zero pixels for the size and format.
        /// </summary>
        public int SetSize(Size size, ArtPixelFormat format)
        {
            Free();
            Size = size;
            Format = format;
            ByteLength = size.Width * size.Height * (format.BitsPerPixel / 8);
            DatastorageIntPtr = Marshal.AllocHGlobal(ByteLength);
            Marshal.Copy(new byte[ByteLength], 0, DatastorageIntPtr, ByteLength);
            return CommonImaging.ReturnConsts.AOK;
        }

        /// <summary>
        /// Pixel value at (x, y).
        /// </summary>
        internal double GetPixel(int x, int y)
        {
            int i = y * Size.Width + x;
            return Format.BitsPerPixel == 16 ? (ushort)Marshal.ReadInt16(DatastorageIntPtr, 2 * i) : Marshal.ReadByte(DatastorageIntPtr, i);
        }

        void Free()
        {
            if (DatastorageIntPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(DatastorageIntPtr);
                DatastorageIntPtr = IntPtr.Zero;
            }
        }

        ~ArtImage()
        {
            Free();
        }
    }
}
