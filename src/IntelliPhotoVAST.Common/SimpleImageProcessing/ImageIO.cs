/*
 * Converts between AdornedImage and JPEG, TIFF or PNG files through the WPF bitmap codecs, with
 * the codec chosen by file extension, and keeps the image's context string and serialized metadata
 * inside the file. Save wraps the pixel buffer in a BitmapSource, attaches the two strings as
 * metadata, encodes to a temporary file and moves that file onto the target. Load decodes the
 * first frame, copies its pixels into a new RawImage and reads the strings back from the same
 * metadata locations. Each direction has its own lock, so one save and one load can still run at
 * the same time.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using Fei.Imaging;
using static Fei.Imaging.RawImage;
using Fei.Imaging.RIPL;



namespace Common.SimpleImageProcessing
{
    /// <summary>
    /// Loading and saving of images with their metadata.
    /// </summary>
    public static class ImageIO
    {
        
        static readonly object writeLock = new object();
        static readonly object readLock = new object();

        /// <summary>
        /// Wraps raw 8-bit or 16-bit gray pixels in a BitmapSource with a stride of width times
        /// bytes per pixel, so rows must be stored without padding; any other depth returns null.
        /// </summary>
        static BitmapSource FromArray(AdornedImage img)
        {
            int bits  = img.Image.Descriptor.Bits;
            int imageWidth  = img.Image.Descriptor.Width;
            int imageHeight = img.Image.Descriptor.Height;
            
            int BYTES_PB = 8;

            if (bits == 8)
            {
                BYTES_PB = 1;
            }

            if (bits == 16)
            {
                BYTES_PB = 2;
            }

            // For a 1024x768 image at 16 bits this gives a buffer of 1,572,864 bytes and a stride
            // of 2048.
            int bufferSize = imageWidth * imageHeight * BYTES_PB;

            double DPI = 96;

            //Call BitmapSource.Create()
            BitmapSource retSource = null;

            //Create buffer
            if (bits == 8)
            {
                // The pointer from Ptr(0) is passed to BitmapSource.Create inside the using block,
                // while the accessor is still open.
                using (ReadAccessor<byte> ra = img.Image.GetReadAccess<byte>())
                {
                    IntPtr ret = ra.Ptr(0);
                    retSource = BitmapSource.Create(imageWidth, imageHeight, DPI, DPI, System.Windows.Media.PixelFormats.Gray8, null, ret, bufferSize, imageWidth * BYTES_PB);
                }
            }

            if (bits == 16)
            {
                using (ReadAccessor<ushort> ra = img.Image.GetReadAccess<ushort>())
                {
                    IntPtr ret = ra.Ptr(0);
                    retSource = BitmapSource.Create(imageWidth, imageHeight, DPI, DPI, System.Windows.Media.PixelFormats.Gray16, null, ret, bufferSize, imageWidth * BYTES_PB);
                }
            }

            return retSource;
        }

        /// <summary>
        /// Saves the specified adorned image.
        /// </summary>
        /// <param name="im">The im.</param>
        /// <param name="filename">The filename.</param>
        /// <returns><c>true</c> if the file type is supported and the file was written, <c>false</c> otherwise.</returns>
        public static bool Save(AdornedImage im, string filename)
        {
            lock (writeLock)
            {
                // The extension is matched without regard to case, so "photo.Tiff" becomes
                // ".TIFF". Any other extension leaves encoder null, and Save returns false without
                // writing anything.
                string ext = Path.GetExtension(filename).ToUpper();
                BitmapFrame frame = null;
                BitmapEncoder encoder = null;
                BitmapSource source = FromArray(im);
                // A missing Metadata object is stored as an empty string.
                string serializedMetadata = im.Metadata == null ? string.Empty : im.Metadata.Serialize();

                if (ext == ".JPG" || ext == ".JPEG")
                {
                    BitmapMetadata metadata = new BitmapMetadata("jpg");
                    // The context string and the serialized metadata go into EXIF tags 34682 and
                    // 34683; Load reads the same two paths back.
                    metadata.SetQuery("/app1/ifd/exif:{uint=34682}", im.ContextAsString);
                    metadata.SetQuery("/app1/ifd/exif:{uint=34683}", serializedMetadata);
                    frame = BitmapFrame.Create(source, null, metadata, null);
                    JpegBitmapEncoder jpge = new JpegBitmapEncoder();
                    jpge.Frames.Add(frame);
                    int quality = 90;
                    jpge.QualityLevel = quality;
                    encoder = jpge;
                }
                else if (ext == ".TIF" || ext == ".TIFF")
                {
                    BitmapMetadata metadata = new BitmapMetadata("tiff");
                    // TIFF stores the same two tags directly in the IFD and writes the pixels
                    // uncompressed.
                    metadata.SetQuery("/ifd/{ushort=34682}", im.ContextAsString);
                    metadata.SetQuery("/ifd/{ushort=34683}", serializedMetadata);
                    frame = BitmapFrame.Create(source, null, metadata, null);
                    TiffBitmapEncoder tife = new TiffBitmapEncoder { Compression = TiffCompressOption.None };
                    tife.Frames.Add(frame);
                    encoder = tife;
                }
                else if (ext == ".PNG")
                {
                    BitmapMetadata metadata = new BitmapMetadata("png");
                    // PNG keeps both strings in one text entry joined by the separator token,
                    // which Load splits on.
                    metadata.SetQuery("/Text/Description", im.ContextAsString + " FEIMETADATASEPARATOR " + serializedMetadata);
                    frame = BitmapFrame.Create(source, null, metadata, null);
                    PngBitmapEncoder pnge = new PngBitmapEncoder();
                    pnge.Frames.Add(frame);
                    encoder = pnge;
                }

                if (encoder != null)
                {
                    // Encodes to a temporary file first, so the target is replaced only after a
                    // successful encode; GetTempFileName creates the empty file that
                    // FileMode.Create then overwrites.
                    string tempFile = Path.GetTempFileName();
                    bool saved = true;
                    using (Stream stream = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        try
                        {
                            // An encoder exception is logged and turned into a false result
                            // instead of being thrown.
                            encoder.Save(stream);
                        }
                        catch (Exception ex)
                        {
                            ImageProcessingInternalLogging.Error(string.Format("Unable to save image using windows encoders: {0}", filename));
                            ImageProcessingInternalLogging.Error(ex.ToString());
                            saved = false;
                        }

                        if (ext == ".TIF" || ext == ".TIFF")
                        {
                            GC.WaitForPendingFinalizers();
                        }
                    }

                    if (!saved)
                    {
                        File.Delete(tempFile);
                        return false;
                    }

                    // File.Move fails when the destination exists, so any old file is deleted
                    // first; errors from Delete or Move are not caught and reach the caller.
                    if (File.Exists(filename))
                    {
                        File.Delete(filename);
                    }
                    File.Move(tempFile, filename);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Allocates a gray RawImage with the source's bit depth and copies 8-bit or 16-bit pixels
        /// in one CopyPixels call, using an unpadded stride of width times bytes; other depths are
        /// returned without a copy.
        /// </summary>
        static RawImage FromBitmapSource(BitmapSource source)
        {
            int imageWidth = source.PixelWidth;
            int imageHeight = source.PixelHeight;
            int bits = source.Format.BitsPerPixel;
            RawImage im = new RawImage(imageWidth, imageHeight, RawImage.Encoding.Gray, bits, RawImage.Access.ReadWrite);

            if (bits == 8)
            {
                using (WriteAccessor<byte> wa = im.GetWriteAccess<byte>())
                {
                    IntPtr ptr = wa.Ptr(0);
                    int bufferSize = imageWidth * imageHeight * (source.Format.BitsPerPixel / 8);
                    int stride = imageWidth * (source.Format.BitsPerPixel / 8);
                    Int32Rect rect = new Int32Rect(0, 0, imageWidth, imageHeight);
                    source.CopyPixels(rect, ptr, bufferSize, stride);
                }
            }
            else if (bits == 16)
            {
                using (WriteAccessor<ushort> wa = im.GetWriteAccess<ushort>())
                {
                    IntPtr ptr = wa.Ptr(0);
                    int bufferSize = imageWidth * imageHeight * (source.Format.BitsPerPixel / 8);
                    int stride = imageWidth * (source.Format.BitsPerPixel / 8);
                    Int32Rect rect = new Int32Rect(0, 0, imageWidth, imageHeight);
                    source.CopyPixels(rect, ptr, bufferSize, stride);
                }
            }

            return im;
        }

        /// <summary>
        /// Loads the specified filename.
        /// </summary>
        /// <param name="filename">The filename.</param>
        /// <returns>AdornedImage.</returns>
        public static AdornedImage Load(string filename)
        {
            // The file is opened before the extension is checked, so a missing file throws even
            // when the extension is unsupported; supported files that decode return an image, and
            // unsupported extensions return null.
            lock (readLock)
            {
                AdornedImage outim = null;

                // FileShare.Read lets other readers open the file; the pixels are copied into the
                // RawImage while this stream is still open.
                using (Stream stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    string ext = Path.GetExtension(filename).ToUpper();
                    BitmapSource bi = null;

                    if (ext == ".TIF" || ext == ".TIFF")
                    {
                        // PreservePixelFormat keeps the stored gray depth, which FromBitmapSource
                        // needs in order to pick 8 or 16 bits; only frame 0 of a multi-page TIFF
                        // is read.
                        TiffBitmapDecoder tifd = new TiffBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
                        bi = tifd.Frames[0];
                    }
                    else if (ext == ".JPG" || ext == ".JPEG")
                    {
                        JpegBitmapDecoder jpgd = new JpegBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
                        bi = jpgd.Frames[0];
                    }
                    else if (ext == ".PNG")
                    {
                        PngBitmapDecoder pngd = new PngBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
                        bi = pngd.Frames[0];
                    }

                    if (bi == null) return null;

                    RawImage im = FromBitmapSource(bi);


                    // also read metadata if available
                    try
                    {

                        // Any exception while reading metadata, including one from a null metadata
                        // object, is caught below and yields the image without its context string.
                        var metadata = (BitmapMetadata)bi.Metadata;

                        string contextAsString = "";
                        string metadataAsString = "";

                        if (ext == ".TIF" || ext == ".TIFF")
                        {
                            string contextquery = "/ifd/{ushort=34682}";
                            string serialquery = "/ifd/{ushort=34683}";
                            TryGetStringDataFromBitmapMetadata(metadata, contextquery, out contextAsString);
                            TryGetStringDataFromBitmapMetadata(metadata, serialquery, out metadataAsString);
                        }
                        else if (ext == ".JPG" || ext == ".JPEG")
                        {
                            string contextquery = "/app1/ifd/exif:{uint=34682}";
                            string serialquery = "/app1/ifd/exif:{uint=34683}";
                            TryGetStringDataFromBitmapMetadata(metadata, contextquery, out contextAsString);
                            TryGetStringDataFromBitmapMetadata(metadata, serialquery, out metadataAsString);
                        }
                        else if (ext == ".PNG")
                        {
                            string serialquery = "/Text/Description";
                            string description = "";
                            TryGetStringDataFromBitmapMetadata(metadata, serialquery, out description); //["AsE_ContextAsString::AsE_SerialName FEIMETADATASEPARATOR AsE_SerializedMetadata"]

                            // A description "ctx", separator, "data" splits into context "ctx" and
                            // metadata "data"; a description without the separator becomes the
                            // context alone.
                            if (description != "")
                            {
                                var split = description.Split(new[] { " FEIMETADATASEPARATOR " }, StringSplitOptions.None);
                                if (split.Length >= 1) contextAsString = split[0];
                                if (split.Length >= 2) metadataAsString = split[1];
                            }
                        }

                        // Only the context string is attached to the returned image.
                        outim = new AdornedImage(im) { ContextAsString = contextAsString };

                    }
                    catch (Exception)
                    {
                        ImageProcessingInternalLogging.Warning(string.Format("Metadata missing for image {0}", filename));
                        outim = new AdornedImage(im);
                    }

                }
                return outim;
            }
        }

        /// <summary>
        /// Returns false and leaves data empty when the query path is absent, and returns false
        /// when GetQuery throws; a value that is not a string sets data to null while still
        /// returning true.
        /// </summary>
        static bool TryGetStringDataFromBitmapMetadata(BitmapMetadata mdata, string query, out string data)
        {
            data = "";
            bool retval;
            if (mdata.ContainsQuery(query))
            {
                try
                {
                    //get metadata                
                    var querydata = mdata.GetQuery(query);
                    data = querydata as string;

                    retval = true;
                }
                catch (Exception)
                {
                    retval = false;
                }
            }
            else
            {
                return false;
            }
            return retval;
        }


    }
}
