/*
 * Defines Img, a grayscale image stored as one float per pixel in a row-major array (index y*width
 * + x), with a Bitness tag, two context strings and arithmetic operators. Also defines
 * ImgAdornedTypeConvertor, which copies pixels between Img and the RawImage/AdornedImage types.
 * Conversion into Img reads 8- or 16-bit samples through unsafe pointers into floats. Conversion
 * out clamps and truncates the floats into a new 8- or 16-bit RawImage. Both directions walk the
 * raw buffer as one packed run of width*height samples.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using Common.Logging;
using Fei.Imaging;

namespace Common.SimpleImageProcessing
{
    /// <summary>
    /// IMG class
    /// </summary>
    public class Img
    {
        /// <summary>
        /// Pixel values in row-major order, width*height of them; they are not limited to the bit
        /// depth until ConvertToRawImage clamps them.
        /// </summary>
        public float[] data;
        public int width;
        public int height;
        public int Columns { get { return width; } }
        public int Rows { get { return height; } }
        public int Pixels { get { return width * height; } }
        /// <summary>
        /// Only a tag: setting it does not rescale data.
        /// </summary>
        public Bitness Bits { get; set; }

        private string contextAsString;
        private string contextAsXMLString;
        public string ContextAsString { get { return contextAsString; } set { contextAsString = value; } }
        public string ContextAsXmlString { get { return contextAsXMLString; } set { contextAsXMLString = value; } }


        public Img(int width, int height, float defaultValue = 0, Bitness defaultBits = Bitness.Gray8, string contextAsString = "", string contextAsXMLString = "")
        {
            this.width = width;
            this.height = height;
            this.Bits = defaultBits;
            data = new float[(this.height) * (this.width)];
            this.contextAsString = contextAsString;
            this.contextAsXMLString = contextAsXMLString;
            // A new float array is already zero, so the fill loop runs only for a nonzero
            // defaultValue.
            if ((defaultValue != 0))
            {
                for (int i = 0; i < data.Length; i++)
                {
                    data[i] = defaultValue;
                }
            }
        }

        public Img Clone()
        {
            // clones also context
            Img clone = this.EmptyClone();
            // Copies 4 bytes per float for all width*height pixels into the new buffer, so the
            // clone is independent; unlike EmptyClone, it also copies the context strings.
            System.Buffer.BlockCopy(data, 0, clone.data, 0, 4 * width * height);
            clone.ContextAsString = this.ContextAsString;
            clone.ContextAsXmlString = this.ContextAsXmlString;
            return clone;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Img EmptyClone()
        {
            // Same size and Bits, zeroed data and empty context strings.
            Img clone = new Img(width, height, 0, this.Bits);
            return clone;
        }

        public static Img Load(string filename)
        {
            // The extension is compared in upper case; anything other than PGM/PNM, TIF/TIFF,
            // JPG/JPEG or PNG returns null, which callers have to check.
            string ext = Path.GetExtension(filename).ToUpper();
            Img result = null;

            if ((ext == ".PGM") || (ext == ".PNM"))
            {
                result = ImgFormatExporter.LoadPGM(filename);
            }

            if ((ext == ".TIF") || (ext == ".TIFF"))
            {
                result = ImgFormatExporter.Load(filename);
            }

            if ((ext == ".JPG") || (ext == ".JPEG"))
            {
                result = ImgFormatExporter.Load(filename);
            }

            if (ext == ".PNG")
            {
                result = ImgFormatExporter.Load(filename);
            }

            return result;
        }

        // allow adding and subtracting two images
        public static Img operator +(Img a, Img b)
        {
            // The element-wise operators here take size and Bits from the left operand, so the
            // right operand needs at least as many pixels or indexing throws; results are not
            // clamped and have no context strings.
            Img res = a.EmptyClone();
            for (int i = 0; i < res.data.Length; i++)
            {
                res.data[i] = a.data[i] + b.data[i];
            }
            return res;
        }

        public static Img operator -(Img a, Img b)
        {
            Img res = a.EmptyClone();
            for (int i = 0; i < res.data.Length; i++)
            {
                res.data[i] = a.data[i] - b.data[i];
            }
            return res;
        }

        public static Img operator * (Img A, float b)
        {
            Img res = A.EmptyClone();
            for (int i = 0; i < res.data.Length; i++)
            {
                res.data[i] = A.data[i] * b;
            }
            return res;
        }
        public static Img operator * (float b, Img a)
        {
            Img res = a.EmptyClone();
            for (int i = 0; i < res.data.Length; i++)
            {
                res.data[i] = a.data[i] * b;
            }
            return res;
        }
        public static Img operator /(Img a, float b)
        {
            Img res = a.EmptyClone();
            for (int i = 0; i < res.data.Length; i++)
            {
                res.data[i] = a.data[i] / b;
            }
            return res;
        }

        public static Img operator -(Img a)
        {
            Img res = a.EmptyClone();
            for (int i = 0; i < res.data.Length; i++)
            {
                res.data[i] = (-1) * a.data[i];
            }
            return res;
        }

        public static Img operator*(Img A, Img B)
        {
            // A matrix product, not per-pixel: rows are the height and columns the width, and
            // A.Columns must equal B.Rows. Example: a 3-wide, 2-high A times a 4-wide, 3-high B
            // gives a result 4 wide and 2 high.
            Img res = ImgConstruction.CreateMatrix(A.Rows, B.Columns, 0);
            for (int i = 0; i < res.Rows; i++)
            {
                for (int j = 0; j < res.Columns; j++)
                {
                    float t = 0;
                    for (int k = 0; k < A.Columns; k++)
                    {
                        t += A.data[i * A.width + k] * B.data[k * B.width + j];
                    }
                    res.data[i * res.width + j] = t;
                }
            }
            return res;
        }
    }

    public static class ImgAdornedTypeConvertor
    {
        /// <summary>
        /// Accepts a RawImage or an AdornedImage; null, any other type, and a conversion exception
        /// (which is logged) all return null.
        /// </summary>
        public static Img TryCreateFrom(object objMayBeImage)
        {
            if (objMayBeImage == null) return null;
            try
            {
                if (objMayBeImage is RawImage)
                {
                    return CreateFromRawImage(objMayBeImage as RawImage);
                }
                if (objMayBeImage is AdornedImage)
                {
                    return CreateFrom(objMayBeImage as AdornedImage);
                }
            }
            catch (Exception ex)
            {
                ImageProcessingInternalLogging.ErrorEx(ex, "can't convert"); // ignored
            }
            return null;
        }

        public static Img CreateFrom(AdornedImage adim)
        {
            // Copies only ContextAsString; ContextAsXmlString stays empty.
            Img r = CreateFromRawImage(adim.Image);
            r.ContextAsString = adim.ContextAsString;
            return r;
        }

        public static void CreateOrJustUpdate(ref Img result, AdornedImage adim)
        {
            CreateOrJustUpdate1(ref result, adim.Image, false);
        }

        /// <summary>
        /// Reuses result's buffer when width, height and Bits already match, and otherwise
        /// allocates a new Img; the cast from the bit count uses the Bitness values as bit counts.
        /// </summary>
        public static void CreateOrJustUpdate1(ref Img result, RawImage Image, bool divideAllValuesByMaxColor = false)
        {
            int w = Image.Descriptor.Width;
            int h = Image.Descriptor.Height;
            int bits = Image.Descriptor.Bits;
            int bytes = bits / 8;

            if ((result == null) || (result.width != w) || (result.height != h) || (result.Bits != (Bitness)bits))
            {
                result = new Img(w, h, 0, (Bitness)bits);
            }

            // The divisor is 1 unless requested; then it comes from
            // ImgStatistics.CalculateIntegerMaxColor applied to the target Img.
            float scaleOfColor = divideAllValuesByMaxColor ? ImgStatistics.CalculateIntegerMaxColor(result) : 1;

            if (bytes == 1)
            {
                using (var hin = Image.GetReadAccess<byte>())
                {
                    unsafe
                    {
                        // Reads width*height samples straight on from the first row, so the rows
                        // must be packed with no padding; depths other than 8 or 16 bits leave
                        // data unchanged.
                        var pin = (byte*)hin.Ptr(0);
                        for (int k = 0; k < result.data.Length; k++)
                        {
                            result.data[k] = *pin / scaleOfColor;
                            pin++;
                        }
                    }
                    // Keeps the access handle alive until the pointer loop has finished.
                    GC.KeepAlive(hin);
                }
            }
            else if (bytes == 2)
            {
                using (var hin = Image.GetReadAccess<ushort>())
                {
                    unsafe
                    {
                        var pin = (ushort*)hin.Ptr(0);
                        for (int k = 0; k < result.data.Length; k++)
                        {
                            result.data[k] = *pin / scaleOfColor;
                            pin++;
                        }
                    }
                    GC.KeepAlive(hin);
                }
            }
        }

        public static Img CreateFromRawImage(RawImage Image)
        {
            int w = Image.Descriptor.Width;
            int h = Image.Descriptor.Height;
            int bits = Image.Descriptor.Bits;
            int bytes = bits / 8;

            // Always a fresh Img with empty context strings.
            Img toReturn = new Img(w, h, 0, (Bitness)bits);

            if (bytes == 1)
            {
                using (var hin = Image.GetReadAccess<byte>())
                {
                    unsafe
                    {
                        var pin = (byte*)hin.Ptr(0);
                        for (int k = 0; k < toReturn.data.Length; k++)
                        {
                            toReturn.data[k] = *pin;
                            pin++;
                        }
                    }
                    GC.KeepAlive(hin);
                }
            }
            else if (bytes == 2)
            {
                using (var hin = Image.GetReadAccess<ushort>())
                {
                    unsafe
                    {
                        var pin = (ushort*)hin.Ptr(0);
                        for (int k = 0; k < toReturn.data.Length; k++)
                        {
                            toReturn.data[k] = *pin;
                            pin++;
                        }
                    }
                    GC.KeepAlive(hin);
                }
            }
            return toReturn;
        }

        public static RawImage ConvertToRawImage(this Img img)
        {
            int w = img.width;
            int h = img.height;
            Bitness bits = img.Bits;

            // depth selects the container, 0 for 8-bit and 2 for 16-bit; any other Bitness keeps
            // 0.
            int depth = 0;
            if (bits == Bitness.Gray8) { depth = 0; }
            if (bits == Bitness.Gray16) { depth = 2; }

            int bytes = Convert.ToInt32(bits) / 8;

            RawImage Image = GetRawImageGrayScaleContainer(w, h, depth);

            if (bytes == 1)
            {
                using (var hout = Image.GetWriteAccess<byte>())
                {
                    unsafe
                    {
                        var pout = (byte*)hout.Ptr(0);
                        for (int k = 0; k < img.data.Length; k++)
                        {
                            float f1 = img.data[k];
                            // Clamp, then truncate: -3 becomes 0, 12.7 becomes 12 and 300 becomes
                            // 255.
                            if (f1 < 0) { f1 = 0; }
                            if (f1 > 255) { f1 = 255; }
                            *pout = (byte)f1;
                            pout++;
                        }
                    }
                    GC.KeepAlive(hout);
                }
            }
            else if (bytes == 2)
            {
                using (var hout = Image.GetWriteAccess<ushort>())
                {
                    unsafe
                    {
                        var pout = (ushort*)hout.Ptr(0);
                        for (int k = 0; k < img.data.Length; k++)
                        {
                            float f1 = img.data[k];
                            if (f1 < 0) { f1 = 0; }
                            // The same for 16-bit with 65535 as the ceiling, e.g. 70000 becomes
                            // 65535.
                            if (f1 > ushort.MaxValue) { f1 = ushort.MaxValue; }

                            *pout = (ushort)f1;
                            pout++;
                        }
                    }
                    GC.KeepAlive(hout);
                }
            }

            return Image;
        }

        #region grayscale

        private static RawImage GetRawImageGrayScaleContainer(int width, int height, int depth)
        {
            switch (depth)
            {
                case 0:
                    // The stride is width bytes for 8-bit and 2*width for 16-bit, which matches
                    // the packed loops above.
                    return new RawImage(new System.Drawing.Size(width, height), RawImage.Encoding.Mono, 8, 0, 1, width, RawImage.Access.ReadWrite);
                case 2:
                    return new RawImage(new System.Drawing.Size(width, height), RawImage.Encoding.Mono, 16, 0, 2, 2 * width, RawImage.Access.ReadWrite);
            }
            throw new NotSupportedException("Datatype not supported");
        }
        #endregion
    }
}
