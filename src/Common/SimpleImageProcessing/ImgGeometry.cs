using System;

namespace Common.SimpleImageProcessing
{
    /// <summary>
    /// Class provides geometric processing operations.
    /// 1. Rotate
    /// 2. SubImage Extraction
    /// 3. Resize
    /// </summary>
    public static class ImgGeometry
    {
        /// <summary>
        /// Rotate an image along its center.
        /// </summary>
        /// <param name="img">Input Image</param>
        /// <param name="angle_deg">Rotation angle in degrees</param>
        /// <param name="default_color">Default color of the background</param>
        /// <returns></returns>
        public static Img Rotate(this Img img, double angle_deg, float default_color = 0.0f)
        {
            // b is a copy used as the source while results are written into img, which is changed
            // in place and returned.
            var b = img.Clone();
            var angle_rad = ImgMath.Deg2Rad(angle_deg);
            var sinTheta = Math.Sin(angle_rad);
            var cosTheta = Math.Cos(angle_rad);
            for (var y = 0; y < b.height; y++)
            {
                for (var x = 0; x < b.width; x++)
                {
                    // Each output pixel is mapped back into the source around the centre (width /
                    // 2 and height / 2 with integer division, so 5 gives 2). It is then rounded to
                    // the nearest pixel, and Math.Round sends halves to even.
                    var xRotated = (int)Math.Round(cosTheta * (x - b.width / 2) + sinTheta * (b.height / 2 - y) + b.width / 2);
                    var yRotated = (int)Math.Round(b.height / 2 - (-sinTheta * (x - b.width / 2) + cosTheta * (b.height / 2 - y)));
                    var data = default_color;
                    // Source points outside the image take default_color.
                    if (xRotated >= 0 && xRotated < b.width && yRotated >= 0 && yRotated < b.height)
                    {
                        data = b.data[yRotated * b.width + xRotated];
                    }
                    img.data[y * img.width + x] = data;
                }
            }
            return img;
        }

        /// <summary>
        /// Read all required subimage region from the source image.
        /// </summary>
        /// <param name="img">Source image</param>
        /// <param name="x1">Region of interest</param>
        /// <param name="y1">Region of interest</param>
        /// <param name="newW">Region of interest</param>
        /// <param name="newH">Region of interest</param>
        /// <returns></returns>
        public static Img SubImage(this Img img, int x1, int y1, int newW, int newH)
        {
            // The region must lie inside the source. An overrun in x reads from the next row, and
            // one past the end of data throws.
            var dest = new Img(newW, newH, 0, img.Bits);
            for (var y = 0; y < newH; y++)
            {
                for (var x = 0; x < newW; x++)
                {
                    dest.data[y * dest.width + x] = img.data[(y + y1) * img.width + (x + x1)];
                }
            }
            // img is reshaped in place and returned, and its Bits is kept.
            img.data = dest.data;
            img.width = dest.width;
            img.height = dest.height;
            return img;
        }

        /// <summary>
        /// Read required subimage region from the source image.
        /// </summary>
        /// <param name="img"></param>
        /// <param name="A"></param>
        /// <returns></returns>
        public static Img SubImage(this Img img, ImageArea A)
        {
            return SubImage(img, A.X1, A.Y1, A.Width, A.Height);
        }

        /// <summary>
        /// Scale the image to the required size.
        /// This function is an interface to BicubicResize(Img img, int dest_width)
        /// At present the image resize is been done using Bicubic interpolation. This is the default method used.
        /// </summary>
        /// <param name="img">Source image</param>
        /// <param name="dest_width">Destination image width</param>
        /// <returns></returns>
        public static Img Resize(this Img img, int dest_width)
        {
            return BicubicResize(img, dest_width);
        }

        /// <summary>
        /// Scale the image to the required size.
        /// This function is an interface to Bicubicresize(Img img, int dest_width, int dest_height)
        /// </summary>
        /// <param name="img">Source image</param>
        /// <param name="dest_width">Destination image width</param>
        /// <param name="dest_height">Destination image height</param>
        /// <returns></returns>
        public static Img Resize(this Img img, int dest_width, int dest_height)
        {
            return Bicubicresize(img, dest_width, dest_height);
        }

        /// <summary>
        /// P(x) for Cubic Interpolation
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        private static float P(float x)
        {
            // Positive part of x, so negative inputs give 0.
            return x > 0.0f ? x : 0.0f;
        }

        /// <summary>
        /// R(s) for Cubic Interporlation
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        private static float R(float x)
        {
            // Cubic B-spline weight: R(0) = 2/3, R(1) = R(-1) = 1/6, and zero from |x| >= 2, so
            // the weights at integer offsets sum to 1. Because R(0) is not 1, the result smooths
            // rather than passing exactly through the samples.
            var p1 = P(x + 2);
            var p2 = P(x + 1);
            var p3 = P(x);
            var p4 = P(x - 1);
            return (1 / 6.0f) * (p1 * p1 * p1 - 4 * (p2 * p2 * p2) + 6 * (p3 * p3 * p3) - 4 * (p4 * p4 * p4));
        }

        /// <summary>
        /// Scale the image to the required size.
        /// At present the image resize is been done using Bicubic interpolation. This is the default method used.
        /// </summary>
        /// <param name="img">Source image</param>
        /// <param name="dest_width">Destination image width</param>
        /// <returns></returns>
        public static Img BicubicResize(Img img, int dest_width)
        {
            // http://www.emgu.com/forum/viewtopic.php?f=7&t=116
            var source_width = img.width;
            var source_height = img.height;
            // Height follows the width ratio: 800 x 600 resized to 400 gives ratio 2 and height
            // 300, truncated.
            var ratio = source_width / (float)dest_width;
            float destData;
            var pixelX = 0;
            var pixelY = 0;
            var dest_height = (int)(source_height / ratio);
            var dest = new Img(dest_width, dest_height, 0, img.Bits);

            for (var m = 0; m < dest_height; ++m)
            {
                // Destination row m samples source position ratio * m, so pixel 0 aligns with the
                // top-left source pixel.
                var yi = (int)(ratio * m);
                var dy = (ratio * m) - yi;
                for (var n = 0; n < dest_width; ++n)
                {
                    var xi = (int)(ratio * n);
                    var dx = (ratio * n) - xi;
                    var z = 0.0f;
                    // Offsets -1..2 form the 4 x 4 neighbourhood. Neighbours outside the image
                    // count as 0, which pulls border pixels towards 0.
                    for (var i = -1; i <= (2); ++i)
                    {
                        for (var j = -1; j <= (2); ++j)
                        {
                            pixelX = xi + i;
                            pixelY = yi + j;
                            destData = pixelX >= 0 && pixelY >= 0 && pixelX < img.width && pixelY < img.height ? img.data[(pixelY) * img.width + (pixelX)] : 0.0f;
                            z += destData * R(i - dx) * R(dy - j);
                        }
                    }
                    dest.data[m * dest.width + n] = z;

                }
            }
            // The source buffer is replaced, and img is changed in place and returned.
            img.data = dest.data;
            img.width = dest.width;
            img.height = dest.height;
            return img;
        }

        /// <summary>
        /// Scale the image to the required size.
        /// </summary>
        /// <param name="img">Source image</param>
        /// <param name="dest_width">Destination image width</param>
        /// <param name="dest_height">Destination image height</param>
        /// <returns></returns>
        private static Img Bicubicresize(Img img, int dest_width, int dest_height)
        {
            // http://www.emgu.com/forum/viewtopic.php?f=7&t=116
            var source_width = img.width;
            var source_height = img.height;
            // Width and height scale independently, so the aspect ratio can change.
            var ratio_w = source_width / (float)dest_width;
            var ratio_h = source_height / (float)dest_height;
            float destData;
            var pixelX = 0;
            var pixelY = 0;
            var dest = new Img(dest_width, dest_height, 0, img.Bits);
            for (var m = 0; m < dest_height; ++m)
            {
                for (var n = 0; n < dest_width; ++n)
                {
                    var xi = (int)(ratio_w * n);
                    var yi = (int)(ratio_h * m);
                    var dx = (ratio_w * n) - xi;
                    var dy = (ratio_h * m) - yi;
                    var z = 0.0f;
                    for (var i = -1; i <= (2); ++i)
                    {
                        for (var j = -1; j <= (2); ++j)
                        {
                            pixelX = xi + i;
                            pixelY = yi + j;
                            destData = pixelX >= 0 && pixelY >= 0 && pixelX < img.width && pixelY < img.height ? img.data[(pixelY) * img.width + (pixelX)] : 0.0f;
                            z += destData * R(i - dx) * R(dy - j);
                        }
                    }
                    dest.data[m * dest.width + n] = z;
                }
            }
            img.data = dest.data;
            img.width = dest.width;
            img.height = dest.height;
            return img;
        }
    }
}
