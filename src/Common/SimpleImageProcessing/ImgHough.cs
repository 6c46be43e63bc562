/*
 * Replaces an image in place with its Hough accumulator. Each column is one angle step over 0..180
 * degrees, and each row is one distance bin from the image centre. Every source pixel adds its
 * value to one bin per angle, so bright collinear pixels pile up in the same cell.
 */
using System;

namespace Common.SimpleImageProcessing
{
    /// <summary>
    /// Function for processing the input image using Hough Transform
    /// </summary>
    public static class ImgHough
    {
        /// <summary>
        /// Calculate Hough Transform directly using the known image size.
        /// </summary>
        /// <param name="img"></param>
        /// <param name="distance_res"></param>
        /// <param name="angle_deg_resolution"></param>
        /// <returns></returns>
        public static Img HoughImage(this Img img, float distance_res = 1.0f, float angle_deg_resolution = 1.0f)
        {
            var max_angle_deg = 180;
            // With the default 1-degree resolution there are 180 angle columns. angRes is then
            // recomputed as 180 / t, so the steps exactly span 180 degrees.
            var t = (int)(max_angle_deg / angle_deg_resolution);
            var angRes = max_angle_deg / (float)t;
            // height is half the diagonal in distance bins, plus one. For a 100x100 image,
            // sqrt(20000) / 2 = 70.71 gives 71, for 142 rows in total.
            var height = (int)(Math.Sqrt(img.width * img.width + img.height * img.height) / 2 / distance_res) + 1;
            var v = new Img(t, height * 2, 0, Bitness.Gray8);
            for (var q = 0; q < t; q++)
            {
                var tTheta = (float)ImgMath.Deg2Rad(q * angRes);
                var sinTheta = (float)Math.Sin(tTheta);
                var cosTheta = (float)Math.Cos(tTheta);
                for (var y = 0; y < img.height; y++)
                    for (var x = 0; x < img.width; x++)
                    {
                        var xx = x - (img.width / 2.0f);
                        var yy = y - (img.height / 2.0f);
                        double e = (xx * cosTheta) + (yy * sinTheta);
                        // Adding height shifts negative distances to non-negative rows. In the
                        // 100x100 case, e of about -70.7 maps to row 0 and +70.7 maps to row 141.
                        var j = (int)(e / distance_res + height);
                        v.data[j * v.width + q] += img.data[y * img.width + x];
                    }
            }
            // The input Img takes over the accumulator data and its new size.
            img.data = v.data;
            img.width = v.width;
            img.height = v.height;
            return img;
        }
    }
}
