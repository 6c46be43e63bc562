/*
 * Moves grayscale images between the in-memory Img form (width, height, bit depth, pixel values
 * and two context strings) and files on disk. Save picks the format from the file extension:
 * PGM/PNM goes to SavePGM, which writes the context strings as "# " comment blocks in the header,
 * while JPEG, TIFF and PNG go through FromArray to a WPF BitmapSource and an encoder whose
 * metadata carries the strings. Load and LoadMetadata decode the first frame of TIFF, JPEG or PNG
 * and read the same metadata queries back, and LoadPGM and LoadMetadataPGM parse the comment
 * blocks. Saves serialize on one lock and reads on another, so a save and a load can still run at
 * the same time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Media.Imaging;
using BraroTec.ProcessingService.Common.Logging;

namespace Common.SimpleImageProcessing
{
    /// <summary>
    /// Class contains gives support for TIFF, JPEG and PNG format with extra meta data attached along with image.
    /// There are utility functions which helps to read and write the image in above formats.
    /// To use this class there is an assembly dependency with PresentationCore and WindowsBase
    /// </summary>
    public static class ImgFormatExporter
    {
        /// <summary>
        /// Conversion of Img to Windows.Media.Imaging.BitmapSource
        /// </summary>
        /// <param name="im">Image details</param>
        /// <returns>Windows specific bitmap source for displaying image on the GUI</returns>
        public static BitmapSource FromArray(Img im)
        {
            // pf stays Default and the buffer stays zero-filled when the depth is neither 8 nor 16
            // bits.
            var pf = System.Windows.Media.PixelFormats.Default;
            // The Bitness enum's numeric value is used as a bit count, so a value of 16 gives 16 /
            // 8 = 2 bytes per pixel.
            var bytesPerPixel = Convert.ToInt32(im.Bits) / 8;
            var buffer = new byte[im.width * im.height * bytesPerPixel];

            BitmapSource bitmap;
            if (bytesPerPixel == 1)
            {
                pf = System.Windows.Media.PixelFormats.Gray8;
                for (var i = 0; i < im.data.Length; i++)
                {
                    // Values are cast straight to byte, with no scaling into the display range.
                    buffer[i] = (byte)(im.data[i]);
                }
            }

            if (bytesPerPixel == 2)
            {
                pf = System.Windows.Media.PixelFormats.Gray16;

                // Convert image data to byte array for display within gui (C# semantics)
                var count = 0;
                for (var i = 0; i < im.data.Length; i++)
                {
                    // Each 16-bit value is split low byte first, then high byte (count always
                    // equals i). For example, 4660 (0x1234) is written as 0x34 followed by 0x12,
                    // which is the order Load uses to rebuild values.
                    var v = (UInt16)(im.data[i]);
                    buffer[2 * count] = (byte)(v & 0xFF);
                    buffer[2 * count + 1] = (byte)(v >> 8);
                    count++;
                }
            }

            // The buffer is tightly packed, so the stride is bytesPerPixel * width (for example 2
            // * 640 = 1280 for a 640-pixel-wide 16-bit image). No palette is passed, and 96 DPI is
            // used on both axes.
            bitmap = BitmapSource.Create(im.width, im.height, 96, 96, pf, null, buffer, bytesPerPixel * im.width);

            return bitmap;
        }

        /// <summary>
        /// Reads (Load, LoadMetadata) share readLock and Save uses writeLock, so calls of the same
        /// kind run one at a time. LoadPGM and LoadMetadataPGM take no lock when called directly.
        /// </summary>
        private static readonly object readLock = new object();
        private static readonly object writeLock = new object();

        /// <summary>
        /// Save the Img to a PNG, JPEG or TIFF with metadata.
        /// </summary>
        /// <param name="im"></param>
        /// <param name="filename"></param>
        public static void Save(this Img im, string filename)
        {
            // The whole save runs under writeLock, from encoding to the file write.
            lock (writeLock)
            {
                // The extension is upper-cased so ".jpg" and ".JPG" match. Any extension outside
                // the handled list leaves bencoder null, so nothing is written and no error is
                // raised.
                var f = Path.GetExtension(filename).ToUpper();
                if (f == ".PGM" || f == ".PNM")
                {
                    // The PGM path returns before FromArray, so it needs no WPF bitmap.
                    SavePGM(im, filename);
                    return;
                }

                BitmapFrame bframe = null;
                BitmapEncoder bencoder = null;

                // The bitmap is built before the extension is checked, so it is created even when
                // the extension is unsupported and nothing is saved.
                var image = FromArray(im);
                if (f == ".JPG" || f == ".JPEG")
                {
                    var mdata = new BitmapMetadata("jpg");
                    // Each context string goes into its own tag. Load and LoadMetadata query
                    // exactly these paths, so both sides must be changed together.
                    mdata.SetQuery(@"/app1/ifd/exif:{uint=34682}", im.ContextAsString);
                    mdata.SetQuery(@"/app1/ifd/exif:{uint=34683}", im.ContextAsXmlString);
                    bframe = BitmapFrame.Create(image, null, mdata, null);
                    var jpeg = new JpegBitmapEncoder();
                    jpeg.Frames.Add(bframe);
                    // ReSharper disable once InconsistentNaming
                    const int QUALITY = 90;
                    // JPEG is lossy, so pixel values saved at quality 90 will not come back
                    // exactly on Load.
                    jpeg.QualityLevel = QUALITY;
                    bencoder = jpeg;
                }
                else if (f == ".TIF" || f == ".TIFF")
                {
                    var mdata = new BitmapMetadata("tiff");
                    mdata.SetQuery(@"/ifd/{ushort=34682}", im.ContextAsString);
                    mdata.SetQuery(@"/ifd/{ushort=34683}", im.ContextAsXmlString);
                    bframe = BitmapFrame.Create(image, null, mdata, null);
                    var tiff = new TiffBitmapEncoder();
                    // TIFF is written uncompressed.
                    tiff.Compression = TiffCompressOption.None;
                    tiff.Frames.Add(bframe);
                    bencoder = tiff;
                }
                else if (f == ".PNG")
                {
                    var mdata = new BitmapMetadata("png");
                    // PNG stores both strings in one text field, joined by the separator literal.
                    // The read side takes the part before the first separator as INI text and the
                    // part after it as XML text.
                    mdata.SetQuery(@"/Text/Description", im.ContextAsString + @"|FEIMETADATASEPARATOR|" + im.ContextAsXmlString);
                    bframe = BitmapFrame.Create(image, null, mdata, null);
                    var png = new PngBitmapEncoder();
                    png.Frames.Add(bframe);
                    bencoder = png;
                }

                // bencoder is null only when the extension was none of JPG/JPEG/TIF/TIFF/PNG.
                if (bencoder != null)
                {
                    // FileMode.Create overwrites an existing file, and FileShare.None blocks other
                    // readers while it is written.
                    using (Stream s = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        bencoder.Save(s);

                        // Wait for any deviceless cache buffer to be released. See PP-87963
                        if (f == ".TIF" || f == ".TIFF")
                            GC.WaitForPendingFinalizers();
                    }
                }
            }
        }

        /// <summary>
        /// Read imaging metadata from an image file, by its ImageSource Metadata,
        /// thus allowing the Metadata to be separate from the image data.
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="metaINI"></param>
        /// <param name="metaXML"></param>
        public static void LoadMetadata(string filename, out string metaINI, out string metaXML)
        {
            // This shares readLock with Load, so metadata reads and full loads run one at a time.
            lock (readLock)
            {
                // Both outputs start empty, so callers get "" when the extension is unsupported, a
                // tag is absent or reading fails.
                metaINI = "";
                metaXML = "";
                var f = Path.GetExtension(filename).ToUpper();
                if (f == ".PGM" || f == ".PNM")
                {
                    // PGM metadata is parsed from the text header, still under readLock.
                    LoadMetadataPGM(filename, out metaINI, out metaXML);
                    return;
                }

                // tiff, jpg and png are not human readable, we will use the BitmapImage Metadata to store additional information using their specifications
                // tiff specification says it should be lower ASCII string and jpeg needs unicode string
                using (Stream s = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    BitmapSource bframe = null;
                    // Only the first frame of a multi-frame file is examined.
                    if (f == ".TIF" || f == ".TIFF")
                    {
                        var decoder = new TiffBitmapDecoder(s, BitmapCreateOptions.PreservePixelFormat,
                            BitmapCacheOption.Default);
                        bframe = decoder.Frames[0];
                    }
                    else if (f == ".JPG" || f == ".JPEG")
                    {
                        var decoder = new JpegBitmapDecoder(s, BitmapCreateOptions.PreservePixelFormat,
                            BitmapCacheOption.Default);
                        bframe = decoder.Frames[0];
                    }
                    else if (f == ".PNG")
                    {
                        var decoder = new PngBitmapDecoder(s, BitmapCreateOptions.PreservePixelFormat,
                            BitmapCacheOption.Default);
                        bframe = decoder.Frames[0];
                    }

                    // For any other extension the method returns with both outputs still "".
                    if (bframe == null)
                    {
                        return;
                    }

                    try
                    {
                        // If the frame has no metadata, the first query call throws on the null
                        // reference. The catch below then logs it and leaves the outputs as they
                        // are.
                        var mdata = (BitmapMetadata)bframe.Metadata;
                        if (f == ".TIF" || f == ".TIFF")
                        {
                            const string INI_QUERY = @"/ifd/{ushort=34682}";
                            const string XML_QUERY = @"/ifd/{ushort=34683}";
                            // The bool results are ignored, and a missing tag leaves its output
                            // "".
                            TryGetStringDataFromBitmapMetadata(mdata, INI_QUERY, out metaINI);
                            TryGetStringDataFromBitmapMetadata(mdata, XML_QUERY, out metaXML);
                        }
                        else if (f == ".JPG" || f == ".JPEG")
                        {
                            const string INI_QUERY = @"/app1/ifd/exif:{uint=34682}";
                            const string XML_QUERY = @"/app1/ifd/exif:{uint=34683}";
                            TryGetStringDataFromBitmapMetadata(mdata, INI_QUERY, out metaINI);
                            TryGetStringDataFromBitmapMetadata(mdata, XML_QUERY, out metaXML);
                        }
                        else if (f == ".PNG")
                        {
                            const string QUERY = @"/Text/Description";
                            string data;
                            TryGetStringDataFromBitmapMetadata(mdata, QUERY, out data);
                            //The JPEG, PNG or TIFF File Format specification says that individual tag value should be stored in Ascii format.
                            //http://www.w3.org/TR/PNG-Decoders.html#D.Text-chunk
                            //http://partners.adobe.com/public/developer/en/tiff/TIFF6.pdf
                            //Only PNG File format support Unicode
                            if (data != "")
                            {
                                // Split with StringSplitOptions.None keeps empty parts. For
                                // example "a=1" + separator + "<x/>" gives ["a=1", "<x/>"], and
                                // text with no separator gives one element, which becomes the INI
                                // text only.
                                var datalist = data.Split(new[] { @"|FEIMETADATASEPARATOR|" },
                                    StringSplitOptions.None);
                                if (datalist.Length >= 1) metaINI = datalist[0];
                                if (datalist.Length >= 2) metaXML = datalist[1];
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are logged and not rethrown, so whatever was read before the
                        // failure is returned.
                        LogFactory.IO.Error($"Error Metadata missing: {ex}");
                    }
                }
            }
        }

        /// <summary>
        /// Load the Img using the Metadata in its ImageSource
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static Img Load(string filename)
        {
            // The whole decode runs under readLock.
            lock (readLock)
            {
                Img im = null;
                // The file is opened before the extension is checked, so a missing file throws
                // even when the extension is unsupported.
                using (Stream s = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var f = Path.GetExtension(filename).ToUpper();
                    BitmapSource bframe = null;
                    if (f == ".TIF" || f == ".TIFF")
                    {
                        var decoder = new TiffBitmapDecoder(s, BitmapCreateOptions.PreservePixelFormat,
                            BitmapCacheOption.Default);
                        bframe = decoder.Frames[0];
                    }
                    else if (f == ".JPG" || f == ".JPEG")
                    {
                        var decoder = new JpegBitmapDecoder(s, BitmapCreateOptions.PreservePixelFormat,
                            BitmapCacheOption.Default);
                        bframe = decoder.Frames[0];
                    }
                    else if (f == ".PNG")
                    {
                        var decoder = new PngBitmapDecoder(s, BitmapCreateOptions.PreservePixelFormat,
                            BitmapCacheOption.Default);
                        bframe = decoder.Frames[0];
                    }

                    if (bframe == null)
                    {
                        // Extensions other than TIFF, JPEG and PNG, including PGM, return null.
                        // PGM files are read by LoadPGM instead.
                        return null;
                    }

                    var PixelWidth = bframe.PixelWidth;
                    var PixelHeight = bframe.PixelHeight;
                    // For example, a 640x480 frame at 24 bits gives 3 bytes per pixel and a
                    // 921600-byte buffer.
                    var BitsPerPixel = bframe.Format.BitsPerPixel;
                    var BytesPerPixel = BitsPerPixel / 8;
                    var BufferSize = PixelWidth * BytesPerPixel * PixelHeight;
                    var pixelBuffer = new byte[BufferSize];
                    var rect = new System.Windows.Int32Rect(0, 0, PixelWidth, PixelHeight);
                    // The stride is PixelWidth * bytes per pixel, so rows are copied with no
                    // padding, matching the buffer size above.
                    bframe.CopyPixels(rect, pixelBuffer,
                        PixelWidth * (bframe.Format.BitsPerPixel / 8),
                        0);

                    if (BitsPerPixel == 8 || BitsPerPixel == 24)
                    {
                        // PP-1386 - Reading 24 bit as single channel until we decide how to process RGB signal
                        im = new Img(PixelWidth, PixelHeight, 0, Bitness.Gray8);
                        // Pixel i starts at byte i * BytesPerPixel. For 8-bit data that is the
                        // only byte; for 24-bit data only the first of the three bytes is kept.
                        for (var i = 0; i < im.data.Length; i++)
                        {
                            im.data[i] = pixelBuffer[i * BytesPerPixel];
                        }
                    }
                    else if (BitsPerPixel == 16)
                    {
                        im = new Img(PixelWidth, PixelHeight, 0, Bitness.Gray16);
                        var count = 0;
                        for (var i = 0; i < im.data.Length; i++)
                        {
                            // Bytes are rebuilt little-endian: 0x34 and 0x12 give 52 + 256 * 18 =
                            // 4660, the reverse of FromArray.
                            im.data[i] = pixelBuffer[2 * count] + 256 * pixelBuffer[2 * count + 1];
                            count++;
                        }
                    }
                    else
                    {
                        // Other depths, such as 32 bits, are logged and give null without reading
                        // any metadata.
                        LogFactory.IO.Error($"Error {BitsPerPixel} bits per pixel not supported: {filename}");
                        return null;
                    }

                    try
                    {
                        // The queries match those in Save and LoadMetadata, so the context strings
                        // round-trip for each format.
                        var mdata = (BitmapMetadata)bframe.Metadata;
                        var meta_ini = "";
                        var meta_xml = "";
                        if (f == ".TIF" || f == ".TIFF")
                        {
                            const string INI_QUERY = @"/ifd/{ushort=34682}";
                            const string XML_QUERY = @"/ifd/{ushort=34683}";
                            TryGetStringDataFromBitmapMetadata(mdata, INI_QUERY, out meta_ini);
                            TryGetStringDataFromBitmapMetadata(mdata, XML_QUERY, out meta_xml);
                        }
                        else if (f == ".JPG" || f == ".JPEG")
                        {
                            const string INI_QUERY = @"/app1/ifd/exif:{uint=34682}";
                            const string XML_QUERY = @"/app1/ifd/exif:{uint=34683}";
                            TryGetStringDataFromBitmapMetadata(mdata, INI_QUERY, out meta_ini);
                            TryGetStringDataFromBitmapMetadata(mdata, XML_QUERY, out meta_xml);
                        }
                        else if (f == ".PNG")
                        {
                            const string QUERY = @"/Text/Description";
                            string data;
                            TryGetStringDataFromBitmapMetadata(mdata, QUERY, out data);
                            //The JPEG, PNG or TIFF File Format specification says that individual tag value should be stored in Ascii format.
                            //http://www.w3.org/TR/PNG-Decoders.html#D.Text-chunk
                            //http://partners.adobe.com/public/developer/en/tiff/TIFF6.pdf
                            //Only PNG File format support Unicode
                            if (data != "")
                            {
                                var datalist = data.Split(new[] { @"|FEIMETADATASEPARATOR|" },
                                    StringSplitOptions.None);
                                if (datalist.Length >= 1) meta_ini = datalist[0];
                                if (datalist.Length >= 2) meta_xml = datalist[1];
                            }
                        }

                        // These assignments are skipped if a query throws, but the image is still
                        // returned with its pixel data.
                        im.ContextAsString = meta_ini;
                        im.ContextAsXmlString = meta_xml;
                    }
                    catch (Exception ex)
                    {
                        LogFactory.IO.Error($"Error Metadata missing: {ex}");
                    }
                }

                return im;
            }
        }

        /// <summary>
        /// This function gets the query data from the bitmap image meta data store.
        /// </summary>
        /// <param name="mdata">Bitmap meta data</param>
        /// <param name="query">Query</param>
        /// <param name="data">Data of type string</param>
        /// <returns></returns>
        private static bool TryGetStringDataFromBitmapMetadata(BitmapMetadata mdata, string query, out string data)
        {
            // data starts as "". If the stored value is not a string, the as cast yields null, and
            // the method still returns true with data null.
            data = "";
            if (mdata.ContainsQuery(query))
            {
                try
                {
                    var querydata = mdata.GetQuery(query);
                    data = querydata as string;
                    return true;
                }
                catch (Exception)
                {
                    // A failing GetQuery gives false with data left "".
                    return false;
                }
            }
            // An absent query also gives false and "".
            return false;
        }

        /// <summary>
        /// Get the list of lines from the string.
        /// </summary>
        /// <param name="text">string to be split in to lines</param>
        /// <returns></returns>
        private static string[] GetLines(string text)
        {
            // StringReader.ReadLine splits on "\n", "\r" or "\r\n" and adds no empty entry for a
            // trailing newline, so "" gives no lines and "a\nb\n" gives two.
            var lines = new List<string>();
            using (var reader = new StringReader(text))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    lines.Add(line);
                }
            }
            return lines.ToArray();
        }

        /// <summary>
        /// Save the PgmImage to disk.
        /// </summary>
        /// <param name="im">Image to be written to a disk</param>
        /// <param name="filename">Output image file name</param>
        public static void SavePGM(Img im, string filename)
        {
            // v is fixed at 1, so type resolves to 5 and the header starts with the binary
            // grayscale magic "P5".
            int type = 5;
            int v = 1;
            // The maximum value decides both the header's max value and whether 16-bit data is
            // reduced to 8 bits.
            int integerMaxColor = ImgStatistics.CalculateIntegerMaxColor(im);
            var savetype8bit = false;
            // Any maximum above 255 forces an 8-bit header max of 255.
            if (integerMaxColor > 255)
            {
                savetype8bit = true;
            }
            if (v == 1)
            {
                type = 5;
            }
            else if (v == 3)
            {
                type = 6;
            } 
            else
            {
                type = 5;
            }
            StringBuilder builder = new StringBuilder();
            // Every line of the INI text is written as "# " plus the line, between Begin/End
            // marker comments. The PGM readers drop the first two characters to recover it.
            string[] lines = GetLines(im.ContextAsString);
            builder.AppendLine("# BeginRENDARIO metadataINI");
            foreach (var line in lines)
                builder.AppendLine("# " + line);
            builder.AppendLine("# EndRENDARIO metadataINI");
            lines = GetLines(im.ContextAsXmlString);
            builder.AppendLine("# BeginRENDARIO metadataXML");
            foreach (var line in lines)
                builder.AppendLine("# " + line);
            builder.AppendLine("# EndRENDARIO metadataXML");

            var makerInfo = builder.ToString();
            int maxValue = integerMaxColor;
            if (savetype8bit)
            {
                maxValue = 255;
            }
            // The header layout is magic, "# ", the comment block, "# ", "width height", then max
            // value. For example, a 640x480 image with max 255 ends with "640 480\n255\n".
            // AppendLine inside the block uses Environment.NewLine, which the readers trim off.
            var headerInfo = string.Format("P{0}\n# \n{1}# \n{2} {3}\n{4}\n", type,makerInfo, im.width, im.height, maxValue);

            using (var fs = new FileStream(filename, FileMode.Create, FileAccess.Write))
            {
                using (var imageWriter = new BinaryWriter(fs))
                {
                    // Encoding.ASCII replaces characters it cannot encode with '?', so non-ASCII
                    // context text changes in the file.
                    var dataHeader = System.Text.Encoding.ASCII.GetBytes(headerInfo);
                    imageWriter.Write(dataHeader, 0, dataHeader.Length);
                    if (v == 1)
                    {
                        // Gray8 values are clamped to 0..255 and written one byte per pixel.
                        if (im.Bits == Bitness.Gray8)
                        {
                            for (var i = 0; i < im.data.Length; i++)
                            {
                                var temp = im.data[i];
                                if (temp < 0)
                                    temp = 0;
                                if (temp > 255)
                                    temp = 255;
                                byte val = (byte)temp;
                                imageWriter.Write(val);
                            }
                        }
                        else if (im.Bits == Bitness.Gray16)
                        {
                            // Gray16 values are written as one byte each, the high byte from value
                            // / 256; for example, 1000 becomes 3. For any other bitness only the
                            // header is written.
                            for (var i = 0; i < im.data.Length; i++)
                            {
                                ushort temp16 = (ushort)im.data[i];
                                imageWriter.Write((byte)(temp16 / 256));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Read a single line from PGM File
        /// </summary>
        /// <param name="all">Binary stream of PGM file</param>
        /// <param name="position">Current position from where the line to be read</param>
        /// <param name="line">Line at current position</param>
        /// <returns></returns>
        private static int ReadLineAndMove(byte[] all, int position, out string line)
        {
            // Bytes are taken one by one as chars up to and including the first '\n', or to the
            // end of the array. For example, "P5\n640" read from position 0 returns "P5\n" and
            // position 3.
            var positionNow = position;
            var allString = "";
            while (positionNow < all.Length)
            {
                var currentChar = (char)all[positionNow];
                positionNow++;
                allString = allString + currentChar;
                if (currentChar == '\n') break;
            }
            line = allString;
            return positionNow;
        }

        /// <summary>
        /// Load imaging metadata from a PGM image file.
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="metaINI"></param>
        /// <param name="metaXML"></param>
        public static void LoadMetadataPGM(string filename, out string metaINI, out string metaXML)
        {
            // The header is read as text. Reading stops at the first non-comment line, before the
            // binary pixel data starts.
            using (var file = new StreamReader(filename))
            {
                metaINI = "";
                metaXML = "";
                char[] trimCharsEx = { '\n', '\r' };
                // The first line, the magic, is discarded without being checked.
                var line = file.ReadLine();//Version
                var sbMetaINI = new StringBuilder();
                var sbMetaXML = new StringBuilder();
                // The state means 0 outside any block, 1 inside the INI block and 2 inside the XML
                // block.
                var state = 0;
                while (!file.EndOfStream)
                {
                    line = file.ReadLine();
                    // TrimEnd removes "\r" and trailing spaces, so a written "# " line becomes
                    // "#".
                    line = line.TrimEnd();
                    // The first non-empty line not starting with "#" is the dimension line and
                    // ends the metadata scan.
                    if (line != "" && !line.StartsWith("#"))
                        break;
                    switch (state)
                    {
                        case 0://unknown chunk
                            // The Begin marker line itself is not stored; it only switches the
                            // state.
                            if (line.Contains("BeginRENDARIO metadataINI"))
                                state = 1;
                            if (line.Contains("BeginRENDARIO metadataXML"))
                                state = 2;
                            break;
                        case 1://metadataINI
                            if (line.Contains("EndRENDARIO metadataINI"))
                                state = 0;
                            else if (line.Length >= 2)
                                sbMetaINI.AppendLine(line.Substring(2).TrimEnd(trimCharsEx));
                            break;
                        case 2://metadataXML
                            if (line.Contains("EndRENDARIO metadataXML"))
                                state = 0;
                            else if (line.Length >= 2)
                                sbMetaXML.AppendLine(line.Substring(2).TrimEnd(trimCharsEx));
                            break;
                    }
                }
                // The final TrimEnd removes the line break AppendLine added after the last line.
                metaINI = sbMetaINI.ToString().TrimEnd(trimCharsEx);
                metaXML = sbMetaXML.ToString().TrimEnd(trimCharsEx);
            }
        }

        /// <summary>
        /// Load the PGM Image
        /// </summary>
        /// <param name="filename">Input image file name</param>
        /// <returns>Image of type Img</returns>
        public static Img LoadPGM(string filename)
        {
            // The whole file is loaded into memory, and the header and pixels are both parsed from
            // this byte array.
            byte[] all = File.ReadAllBytes(filename);
            var positionNow = 0;

            string line1;
            // The magic line is read only to move past it; its content is not examined.
            positionNow = ReadLineAndMove(all, positionNow, out line1);

            var sbMetaINI = new StringBuilder();
            var sbMetaXML = new StringBuilder();
            char[] trimCharsEx = { '\n', '\r' };
            // line2 starts as line1, so if the file ends after the first line, line1 is parsed as
            // the dimension line.
            var line2 = line1;
            var state = 0;
            while (positionNow < all.Length)
            {
                positionNow = ReadLineAndMove(all, positionNow, out line2);
                line2 = line2.TrimEnd();
                // The loop leaves the dimension line in line2, with positionNow just past it.
                if (line2 != "" && !line2.StartsWith("#"))
                    break;
                switch (state)
                {
                    case 0://unknown chunk
                        if (line2.Contains("BeginRENDARIO metadataINI"))
                            state = 1;
                        if (line2.Contains("BeginRENDARIO metadataXML"))
                            state = 2;
                        break;
                    case 1:
                        if (line2.Contains("EndRENDARIO metadataINI"))
                            state = 0;
                        else if (line2.Length >= 2)
                            sbMetaINI.AppendLine(line2.Substring(2).TrimEnd(trimCharsEx));
                        break;
                    case 2:
                        if (line2.Contains("EndRENDARIO metadataXML"))
                            state = 0;
                        else if (line2.Length >= 2)
                            sbMetaXML.AppendLine(line2.Substring(2).TrimEnd(trimCharsEx));
                        break;
                }
            }

            var PixelWidth = 0;
            var PixelHeight = 0;
            var max_value = 0;
            // Width and height may share a line, or the width may stand alone with the height on
            // the next line. Any other token count leaves both at 0.
            var headerDataString = line2.Split(new[] { ' ', '\t', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (headerDataString.Length == 2)
            {
                PixelWidth = int.Parse(headerDataString[0]);
                PixelHeight = int.Parse(headerDataString[1]);
            }
            else if (headerDataString.Length == 1)
            {
                PixelWidth = int.Parse(headerDataString[0]);
                // That line keeps its "\n", but int.Parse accepts trailing white space, so "480\n"
                // parses as 480.
                positionNow = ReadLineAndMove(all, positionNow, out line2);
                headerDataString = line2.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                PixelHeight = int.Parse(headerDataString[0]);
            }

            // The line after the dimensions holds the max value.
            positionNow = ReadLineAndMove(all, positionNow, out line2);
            headerDataString = line2.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            max_value = int.Parse(headerDataString[0]);
            // The depth comes from the max value: up to 255 gives 8 bits, up to 65535 gives 16
            // bits, and anything larger gives 32. For example, 4095 gives 16 bits.
            int BitsPerPixel = 32;
            if (max_value <= UInt16.MaxValue)
            {
                BitsPerPixel = 16;
            }
            if (max_value <= 255)
            {
                BitsPerPixel = 8;
            }
            // The bit count is cast directly to Bitness, and the metadata loses its trailing line
            // breaks.
            Img im = new Img(PixelWidth, PixelHeight, 0, (Bitness)BitsPerPixel, sbMetaINI.ToString().TrimEnd(trimCharsEx), sbMetaXML.ToString().TrimEnd(trimCharsEx));
            for (var i = 0; i < im.data.Length; i++)
            {
                // When max_value exceeds 255, each pixel takes two bytes read big-endian, so 0x0F
                // then 0xFF gives 15 * 256 + 255 = 4095. Otherwise each pixel is one byte.
                im.data[i] = all[positionNow];
                if (max_value > 255)
                    im.data[i] = im.data[i] * 256 + all[++positionNow];
                positionNow++;
            }

            return im;
        }
    }
}
