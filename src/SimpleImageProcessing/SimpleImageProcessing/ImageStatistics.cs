/*
 * Computes statistics and quality metrics on Img as extension methods: extremes, mean, variance,
 * error measures between two images, several SSIM variants, histograms and their bar-chart images,
 * and a gradient sharpness sum. Pairwise metrics walk img.data and index other.data at the same
 * positions. The SSIM variants share one pipeline: check the inputs match, resize when the height
 * is at least 256, take local means and second moments with an 11×11 uniform window, form a
 * per-pixel index, average it and map it from [−1, 1] to [0, 1]. PtVal and Win form a
 * kernel-weighted average over selected sample points.
 */
using System;
using System.Collections.Generic;

namespace Common.SimpleImageProcessing
{
    public static class ImgStatistics
    {
      
        /// <summary>
        /// Scans the whole data array once; data[0] seeds both bounds, so an image with no data
        /// throws IndexOutOfRangeException instead of returning defaults.
        /// </summary>
        public static void MinMax(this Img img, out float min, out float max)
        {
            min = img.data[0];
            max = img.data[0];
            for (int i = 0; i < img.data.Length; i++)
            {
                float val = img.data[i];
                if (val > max)
                    max = val;
                if (val < min)
                    min = val;
            }
        }

        /// <summary>
        /// Returns 2^Bits − 1 from the numeric value of the Bits enum, or 1 when that value is zero
        /// or negative; a numeric value of 8 gives 255 and 16 gives 65535. Ssim uses it as the
        /// dynamic range L.
        /// </summary>
        public static int CalculateIntegerMaxColor(this Img img)
        {
            int max_integer_color = (int)img.Bits > 0 ? (int)Math.Pow(2, Convert.ToInt32(img.Bits)) - 1 : 1;
            return max_integer_color;
        }

        /// <summary>
        /// Variance estimator
        /// </summary>
        public static float VarianceMean(this Img img,out float mean)
        {
            // Pixel count comes from width×height, not data.Length; an image with no pixels
            // returns mean 0 and variance 0.
            float n = (img.width * img.height);
            float delta = 0;
            float sum2 = 0;
            if (n == 0)
            {
                mean = 0;
                return 0;
            }
            // Every sample is shifted by the first value, which keeps the sums small and limits
            // cancellation in sum2 − delta²/n. Example: data {2,4,6} gives x = 0,2,4, delta = 6
            // and sum2 = 20, so mean = 2 + 6/3 = 4 and variance = (20 − 36/3)/(3 − 1) = 4.
            float M1 = img.data[0];
            for (int i=0;i<img.data.Length;i++)
            {
                float x = img.data[i] - M1 ;
                delta += x ;
                sum2 += (x * x);
            }
            mean = M1 + delta / n;
            // Dividing by n − 1 gives the sample variance; a single-pixel image gives 0/0, which
            // is NaN in float arithmetic.
            float variance = (sum2 - delta * delta / n) / (n - 1);
            return variance;
        }
        /// <summary>
        /// Variance estimator
        /// </summary>
        public static float Variance(this Img img)
        {
            // Discards the mean from VarianceMean, so it shares its results for empty and
            // single-pixel images.
            float mean;
            return VarianceMean(img, out mean);
        }

        /// <summary>
        /// Plain sum divided by width×height; there is no guard for an empty image, so zero pixels
        /// give 0/0 = NaN.
        /// </summary>
        public static float Mean(this Img img)
        {
            float n = (img.width * img.height);
            float M1 = 0f;
            for (int i = 0; i < img.data.Length; i++)
            {
                float val = img.data[i];
                M1 += val;
            }
            float mean = M1 / n;
            return mean;
        }

        /// <summary>
        /// PSNR in decibels against a caller-given peak, 20·log10(max_value / RMSE): with max_value
        /// 1 and RMSE 0.1 the result is 20. When the images match exactly RMSE is 0, and the method
        /// returns the largest pixel of img instead of a decibel value.
        /// </summary>
        public static float Psnr(this Img img, Img other,float max_value=1.0f)
        {
           

            float rmse = (float)Math.Sqrt(Mse(img, other));
            float min, max;
            img.MinMax(out min, out max);
            if (rmse == 0)  // for small images p.ex. 4x4
                return max;

            return (float)(20 * Math.Log10(max_value / rmse));
        }
     

        /// <summary>
        /// Sum of squared differences over img.data divided by img.Pixels. other.data is indexed in
        /// step, so it must be at least as long as img.data or an IndexOutOfRangeException is
        /// thrown. Example: differences 1 and 3 over 2 pixels give (1 + 9)/2 = 5.
        /// </summary>
        public static float Mse(this Img img, Img other)
        {
            float sum=0f;
            for (int i = 0; i < img.data.Length; i++)
            {
                float val =img.data[i]- other.data[i];
                sum += val*val;
            }
            sum /= (img.Pixels);            
            return sum;
        }

        public static float Rmse(this Img img, Img other)
        {
          
            return (float)Math.Sqrt(Mse(img,other));
        }

        /// <summary>
        /// Walks the data like Mse but uses absolute differences: differences 1 and −3 over 2
        /// pixels give (1 + 3)/2 = 2.
        /// </summary>
        public static float Mae(this Img img, Img other)
        {
            float sum = 0f;
            for (int i = 0; i < img.data.Length; i++)
            {
                float val = img.data[i] - other.data[i];
                sum += Math.Abs(val);
            }
            sum /= img.Pixels;
            return sum;
        }


        /// <summary>
        /// Compares img's signal energy (sum of squares) with the error energy in decibels,
        /// 10·log10(u1 / (sum + 0.0001)). The 0.0001 keeps identical images from dividing by zero,
        /// so they yield a large finite value instead of infinity.
        /// </summary>
        public static float Snr(this Img img, Img other)
        {
            float u1 = 0f;
            for (int i = 0; i < img.data.Length; i++)
            {
                float val = img.data[i];               
                u1 += (val * val);
            }

            float sum = 0f;
            for (int i = 0; i < img.data.Length; i++)
            {
                float val = img.data[i] - other.data[i];
                sum += (val * val);
            }

            double mse = 10 * Math.Log10(u1 / (sum+0.0001));
            return (float)(mse);
        }

        /// <summary>
        /// This overload takes the peak from the image's own maximum, so the result depends on
        /// content and not on bit depth: max 255 and MSE 65.025 give 10·log10(65025 / 65.0251) ≈ 30
        /// dB. The 0.0001 added to MSE keeps identical images finite.
        /// </summary>
        public static float Psnr(this Img img, Img other)
        {
            float min, max;
            img.MinMax(out min, out max);
            float MSE = img.Mse(other);         
            //  10log[(2^B -1)/MSE]2
            // 20Log10 [(2^n-1)/sqrt(mse)]
            float psnr  = (float)(10 * Math.Log10((max*max) / (MSE+0.0001)));
                return psnr;
        }

        /// <summary>
        /// Same value as Rmse.
        /// </summary>
        public static float Rmsd(this Img img, Img other)
        {
            return (float)(Math.Sqrt(img.Mse(other)));
        }

        /// <summary>
        /// Global SSIM over one window that covers the whole image: means and variances come from
        /// VarianceMean, the covariance from the centred copies below. With L = 255 from
        /// CalculateIntegerMaxColor, c1 = (0.01·255)² ≈ 6.50 and c2 = (0.03·255)² ≈ 58.52. The raw
        /// index in [−1, 1] is mapped to [0, 1] by (1 + s)/2, so identical images give 1.
        /// </summary>
        public static float Ssim(this Img img, Img other,float k1=0.01f,float k2=0.03f)
        {
            //c1 = (k1 L)2 and c2 = (k2 L)2
            float max = img.CalculateIntegerMaxColor();           

            float vx =img.VarianceMean(out float mean_x);
            float mean_x_sq = mean_x * mean_x;
            float vy = other.VarianceMean(out float mean_y);
            float mean_y_sq = mean_y * mean_y;
                  
            // Centring works on clones, so neither input image is handed to ScaleAndAddValue.
            Img imgx = img.Clone();
            ImgMath.ScaleAndAddValue(imgx, 1.0f, -mean_x);
            Img imgy = other.Clone();
            ImgMath.ScaleAndAddValue(imgy, 1.0f, -mean_y);
            // The mean of the product of the two centred copies is the covariance σxy, divided by
            // width×height.
            float sxy = Mean(ImgMath.Mul(imgx.Clone(), imgy));

            // k1,k2 defaults are k1=0.01f,k2=0.03f
            float c1 = (float)Math.Pow(k1 * max, 2);
            float c2 = (float)Math.Pow(k2 * max, 2);

            // (2*µx*µy+c1)(2*σxy+c2) / (µx^2 + µy^2 +c1)(σx^2 + σy^2 +c2)
            float i1 = 1.0f / (mean_x_sq + mean_y_sq + c1);
            float i2 = 1.0f / (vx + vy + c2);
            float is1 = (2 * mean_x * mean_y + c1) * (2 * sxy + c2) * i1 * i2;
            float is2 = (1 + is1) / 2;            
            return is2;
        }

        /// <summary>
        /// Scale is height/256. Images under 256 rows are compared as they are; taller ones are
        /// resized with width/scale passed to BicubicResize before Ssim. Example: a 1024×768 image
        /// has scale 3 and gets 341 as the resize argument. Both inputs get the same argument, so
        /// they stay the same size.
        /// </summary>
        public static float DownscaledSsim(this Img img, Img other, float k1 = 0.01f, float k2 = 0.03f)
        {
            var scale = img.height / 256.0;
            Img iprev, iother;
            if (scale < 1.0)
            {
                iprev = img.Clone();
                iother = other.Clone();
            }
            else
            {
                var winsize = (int)(img.width / scale);
                iprev = ImgGeometry.BicubicResize(img.Clone(), winsize);
                iother = ImgGeometry.BicubicResize(other.Clone(), winsize);
            }
            return Ssim(iprev, iother, k1, k2);
        }

        /// <summary>
        /// Returns SsimMap's score and discards its map.
        /// </summary>
        public static float Ssim1(this Img img, Img other, float k1 = 0.01f, float k2 = 0.03f)
        {
            float result=SsimMap(img, other, out Img m, k1, k2);
            return result;
        }


     

         /// <summary>
         /// Per-pixel SSIM with an 11×11 window and no border padding before filtering, unlike
         /// SsimMap; resizing follows DownscaledSsim. A null input or a mismatch in size or bit
         /// depth returns 0 with a null map. Local means come from convolving with the window;
         /// variances and covariance use E[xy] − E[x]E[y] with the same window.
         /// </summary>
         public static float SsimMapNoEdges(this Img img, Img other, out Img ssim_map, float k1 = 0.01f, float k2 = 0.03f)
         {
            if (img == null || other == null || (img.width != other.width) || (img.height != other.height) || (img.Bits != other.Bits))
            {
                ssim_map = null;
                return 0f;
            }

            // With gaussian false the uniform branch is the one taken, and each of the 121 weights
            // is 1/121.
            const double sigma = 1.5;
            const int win_size = 11;
            const bool gaussian = false;

            var scale = img.height / 256.0;

            var bitness = Convert.ToInt32(img.Bits);
            // L=2^(bit_deep)-1
            // c1 = k1 * L)^2  c2 = (k2 * L)^2
            // 1% of L is taken for  c1
            // 3% of L is taken for  c2
            var c1 = (Math.Pow(2, bitness) - 1) * k1;
            c1 *= c1;
            var c2 = (Math.Pow(2, bitness) - 1) * k2;
            c2 *= c2;
            Img win = new Img(win_size, win_size, 0, Bitness.Gray8, "", "");
            Img window = new Img(win_size, win_size, 0, Bitness.Gray8, "", "");
            int pixels = win_size * win_size;

            if (gaussian)
            {
                double sum = 0;
                var ws2 = win_size / 2;
                double sy = 0;
                double g2s2 = sigma * sigma;
                for (int y = 0; y < win_size; y++)
                    for (int x = 0; x < win_size; x++)
                    {
                        // Squared distance from the window centre (5,5). The weights are then
                        // divided by their sum so they add up to 1.
                        sy = Math.Abs(x - ws2) * Math.Abs(x - ws2) + Math.Abs(y - ws2) * Math.Abs(y - ws2);
                        float val = (float)Math.Exp(-0.5 * sy / g2s2);
                        window.data[y * window.width + x] = val;
                        sum += val;
                    }

                for (int i = 0; i < window.data.Length; i++)
                {
                    window.data[i] = (float)(window.data[i] / sum);
                    win.data[i] = window.data[i];
                }
            }
            else
            {
                for (int i = 0; i < window.data.Length; i++)
                {
                    window.data[i] = (float)(1.0/(pixels));
                    win.data[i] = window.data[i];
                }
            }

          
            Img iprev;
            Img iother;

            if (scale < 1.0)
            {
                iprev = img.Clone();
                iother = other.Clone();
            }
            else
            {
                var winsize = (int)(img.width / scale);
                iprev = ImgGeometry.BicubicResize(img.Clone(), winsize);
                iother = ImgGeometry.BicubicResize(other.Clone(), winsize);
            }

            Img iprev_out = iprev.Clone();
            Img iother_out = iother.Clone();

            // Local means μx and μy of each image.
            Img iprev_filter = ImgMath.Convolute(iprev.Clone(), win);
            Img iother_filter = ImgMath.Convolute(iother.Clone(), win);

            // Squares and cross product of the local means: μx², μy² and μxμy.
            Img iprev_filterSq = ImgMath.Mul(iprev_filter.Clone(), iprev_filter);
            Img iother_filterSq = ImgMath.Mul(iother_filter.Clone(), iother_filter);
            Img iprev_iother_filter = ImgMath.Mul(iprev_filter.Clone(), iother_filter);


            // Pixelwise products are formed before filtering, so the convolutions below give local
            // E[x²], E[y²] and E[xy].
            Img iprev_iprev = ImgMath.Mul(iprev_out.Clone(), iprev_out);
            Img iother_iother = ImgMath.Mul(iother_out.Clone(), iother_out);
            Img iprev_iother = ImgMath.Mul(iprev_out.Clone(), iother_out);

            iprev_iprev = ImgMath.Convolute(iprev_iprev.Clone(), win);
            iother_iother = ImgMath.Convolute(iother_iother.Clone(), win);
            iprev_iother = ImgMath.Convolute(iprev_iother.Clone(), win);


            // Subtracting the squared means with Img's subtraction operator turns the local second
            // moments into σx², σy² and σxy.
            iprev_iprev = iprev_iprev - iprev_filterSq;
            iother_iother = iother_iother - iother_filterSq;
            iprev_iother = iprev_iother - iprev_iother_filter;

            ssim_map = new Img(iprev.width, iprev.height, 0, Bitness.Gray8, "", "");


           
            double ssim_sum = 0;


            for (var y = 0; y < ssim_map.height; y++)
            {
                for (var x = 0; x < ssim_map.width; x++)
                {
                    // luminance_prod holds the whole numerator (2μxμy + c1)(2σxy + c2), and denom
                    // is (μx² + μy² + c1)(σx² + σy² + c2). Because c1 and c2 are positive and the
                    // squared terms are non-negative apart from rounding, the denominator stays
                    // positive.
                    var luminance_prod = Convert.ToDouble((2.0 * iprev_iother_filter.data[y * iprev_iother_filter.width + x] + c1) * (2.0 * iprev_iother.data[y * iprev_iother.width + x] + c2));
                    var denom = Convert.ToDouble((iprev_filterSq.data[y * iprev_filterSq.width + x] + iother_filterSq.data[y * iother_filterSq.width + x] + c1) * (iprev_iprev.data[y * iprev_iprev.width + x] + iother_iother.data[y * iother_iother.width + x] + c2));
                    var ssim_px_val = (luminance_prod / denom);
                    ssim_map.data[y * ssim_map.width + x] = (float)ssim_px_val;
                    ssim_sum += ssim_px_val;
                }
            }
            var mssim = (float)(ssim_map.width * ssim_map.height);
            float ssim=(float)(ssim_sum)/mssim;
            // The stored map goes from [−1, 1] to [0, 1] by 0.5·s + 0.5, the same transform the
            // returned mean gets.
            ImgMath.ScaleAndAddValue(ssim_map, 0.5f,.5f);
            return (1+ssim)/2;
        }

        /// <summary>
        /// Follows the SsimMapNoEdges pipeline, but both inputs are padded by half = 5 pixels on
        /// every side through ImgDrawing.Extended before filtering. The map is then cut back to the
        /// unpadded size before averaging. Ssim1 returns this score.
        /// </summary>
        public static float SsimMap(this Img img, Img other, out Img ssim_map, float k1 = 0.01f, float k2 = 0.03f)
        {
            if (img == null || other == null || (img.width != other.width) || (img.height != other.height) || (img.Bits != other.Bits))
            {
                ssim_map = null;
                return 0f;
            }

            const double sigma = 1.5;
            const int win_size = 11;
            const bool gaussian = false;

            var scale = img.height / 256.0;

            var bitness = Convert.ToInt32(img.Bits);          
            var c1 = (Math.Pow(2, bitness) - 1) * k1;
            c1 *= c1;
            var c2 = (Math.Pow(2, bitness) - 1) * k2;
            c2 *= c2;
            Img win = new Img(win_size, win_size, 0, Bitness.Gray8, "", "");
            Img window = new Img(win_size, win_size, 0, Bitness.Gray8, "", "");
            int pixels = win_size * win_size;
            float[] oned = new float[win_size];
            if (gaussian)
            {
                double sum = 0;
                var ws2 = win_size / 2;
                double sy = 0;
                double g2s2 = sigma * sigma;
                for (int y = 0; y < win_size; y++)
                    for (int x = 0; x < win_size; x++)
                    {
                        sy = Math.Abs(x - ws2) * Math.Abs(x - ws2) + Math.Abs(y - ws2) * Math.Abs(y - ws2);
                        float val = (float)Math.Exp(-0.5 * sy / g2s2);
                        window.data[y * window.width + x] = val;
                        sum += val;
                    }

                for (int i = 0; i < window.data.Length; i++)
                {
                    window.data[i] = (float)(window.data[i] / sum);
                    win.data[i] = window.data[i];
                }
            }
            else
            {
                for (int i = 0; i < window.data.Length; i++)
                {
                    window.data[i] = (float)(1.0 / (pixels));
                    win.data[i] = window.data[i];
                }
                var mult = (float)(Math.Sqrt(1.0 / pixels));
                for (int y = 0; y < oned.Length; y++)
                {
                    oned[y] = mult;
                }
            }


            Img iprev;
            Img iother;

            if (scale < 1.0)
            {
                iprev = img.Clone();
                iother = other.Clone();
            }
            else
            {
                var winsize = (int)(img.width / scale);
                iprev = ImgGeometry.BicubicResize(img.Clone(), winsize);
                iother = ImgGeometry.BicubicResize(other.Clone(), winsize);
            }

            // Size after any resize and before padding; SubImage uses it to take back the region
            // that matches the compared image.
            var xx = iprev.width;
            var yy = iprev.height;

            // border extend

            var half = win_size/2;
            Img modify_iprev = ImgDrawing.Extended(iprev.Clone(), half, half, half, half, 0, true);
            Img modify_iother = ImgDrawing.Extended(iother.Clone(), half, half, half, half, 0, true);

            iprev = modify_iprev;
            iother = modify_iother;

            Img iprev_out = iprev.Clone();
            Img iother_out = iother.Clone();

            Img iprev_filter = ImgMath.Convolute(iprev.Clone(), win);
            Img iother_filter = ImgMath.Convolute(iother.Clone(), win);

            Img iprev_filterSq = ImgMath.Mul(iprev_filter.Clone(), iprev_filter);
            Img iother_filterSq = ImgMath.Mul(iother_filter.Clone(), iother_filter);
            Img iprev_iother_filter = ImgMath.Mul(iprev_filter.Clone(), iother_filter);


            Img iprev_iprev = ImgMath.Mul(iprev_out.Clone(), iprev_out);
            Img iother_iother = ImgMath.Mul(iother_out.Clone(), iother_out);
            Img iprev_iother = ImgMath.Mul(iprev_out.Clone(), iother_out);

            iprev_iprev = ImgMath.Convolute(iprev_iprev.Clone(), win);
            iother_iother = ImgMath.Convolute(iother_iother.Clone(), win);
            iprev_iother = ImgMath.Convolute(iprev_iother.Clone(), win);

            iprev_iprev = iprev_iprev - iprev_filterSq;
            iother_iother = iother_iother - iother_filterSq;
            iprev_iother = iprev_iother - iprev_iother_filter;

            ssim_map = new Img(iprev.width, iprev.height, 0, Bitness.Gray8, "", "");



            for (int y = 0; y < ssim_map.height; y++)
            {
                for (int x = 0; x < ssim_map.width; x++)
                {
                    var luminance_prod = Convert.ToDouble((2.0 * iprev_iother_filter.data[y * iprev_iother_filter.width + x] + c1) * (2.0 * iprev_iother.data[y * iprev_iother.width + x] + c2));
                    var denom = Convert.ToDouble((iprev_filterSq.data[y * iprev_filterSq.width + x] + iother_filterSq.data[y * iother_filterSq.width + x] + c1) *
                                                 (iprev_iprev.data[y * iprev_iprev.width + x] + iother_iother.data[y * iother_iother.width + x] + c2));
                    var ssim_px_val = (luminance_prod / denom);
                    ssim_map.data[y * ssim_map.width + x] =(float)ssim_px_val;
                }
            }
           
            // Offset (half, half) with size xx×yy is the part of the padded map that lies over the
            // original pixels; the sum and count below read ssim_map after this call.
            ImgGeometry.SubImage(ssim_map, half,half,xx,yy);

            double ssim_sum = 0;
            for (int i=0; i< ssim_map.data.Length; i++)
            {
                ssim_sum += ssim_map.data[i];
            }
            var mssim = (float)(ssim_map.width * ssim_map.height);
            float ssim = (float)(ssim_sum) / mssim;
            ImgMath.ScaleAndAddValue(ssim_map, 0.5f, 0.5f);

            return (1 + ssim) / 2;
        }


        /// <summary>
        /// Follows SsimMap, but the local moments come from ImgFilter.BoxBlur, given win_size/2 =
        /// 5, instead of convolution with the 11×11 window. Padding, crop, averaging and mapping to
        /// [0, 1] are as in SsimMap.
        /// </summary>
        public static float SsimMapFast(this Img img, Img other, out Img ssim_map, float k1 = 0.01f, float k2 = 0.03f)
        {
            if (img == null || other == null || (img.width != other.width) || (img.height != other.height) || (img.Bits != other.Bits))
            {
                ssim_map = null;
                return 0f;
            }

            const double sigma = 1.5;
            const int win_size = 11;
            const bool gaussian = false;

            var scale = img.height / 256.0;

            var bitness = Convert.ToInt32(img.Bits);
            var c1 = (Math.Pow(2, bitness) - 1) * k1;
            c1 *= c1;
            var c2 = (Math.Pow(2, bitness) - 1) * k2;
            c2 *= c2;
            Img win = new Img(win_size, win_size, 0, Bitness.Gray8, "", "");
            Img window = new Img(win_size, win_size, 0, Bitness.Gray8, "", "");
            int pixels = win_size * win_size;


            if (gaussian)
            {
                double sum = 0;
                var ws2 = win_size / 2;
                double sy = 0;
                double g2s2 = sigma * sigma;
                for (int y = 0; y < win_size; y++)
                    for (int x = 0; x < win_size; x++)
                    {
                        sy = Math.Abs(x - ws2) * Math.Abs(x - ws2) + Math.Abs(y - ws2) * Math.Abs(y - ws2);
                        float val = (float)Math.Exp(-0.5 * sy / g2s2);
                        window.data[y * window.width + x] = val;
                        sum += val;
                    }

                for (int i = 0; i < window.data.Length; i++)
                {
                    window.data[i] = (float)(window.data[i] / sum);
                    win.data[i] = window.data[i];
                }
            }
            else
            {
                for (int i = 0; i < window.data.Length; i++)
                {
                    window.data[i] = (float)(1.0 / (pixels));
                    win.data[i] = window.data[i];
                }
            }


            Img iprev;
            Img iother;

            if (scale < 1.0)
            {
                iprev = img.Clone();
                iother = other.Clone();
            }
            else
            {
                var winsize = (int)(img.width / scale);
                iprev = ImgGeometry.BicubicResize(img.Clone(), winsize);
                iother = ImgGeometry.BicubicResize(other.Clone(), winsize);
            }
            // for edges https://uk.mathworks.com/help/images/understanding-image-bounderies.html
            var xx = iprev.width;
            var yy = iprev.height;
            var half = win_size / 2;
            Img modify_iprev = ImgDrawing.Extended(iprev.Clone(), half, half, half, half, 0, true);
            Img modify_iother = ImgDrawing.Extended(iother.Clone(), half, half, half, half, 0, true);

            iprev = modify_iprev;
            iother = modify_iother;

            Img iprev_out = iprev.Clone();
            Img iother_out = iother.Clone();

            var downsampling = win_size / 2;
            Img iprev_filter = ImgFilter.BoxBlur(iprev.Clone(), downsampling);
            Img iother_filter =ImgFilter.BoxBlur(iother.Clone(), downsampling);

           Img iprev_filterSq = ImgMath.Mul(iprev_filter.Clone(), iprev_filter);
            Img iother_filterSq = ImgMath.Mul(iother_filter.Clone(), iother_filter);
            Img iprev_iother_filter = ImgMath.Mul(iprev_filter.Clone(), iother_filter);


            Img iprev_iprev = ImgMath.Mul(iprev_out.Clone(), iprev_out);
            Img iother_iother = ImgMath.Mul(iother_out.Clone(), iother_out);
            Img iprev_iother = ImgMath.Mul(iprev_out.Clone(), iother_out);
            iprev_iprev = ImgFilter.BoxBlur(iprev_iprev.Clone(), downsampling);
            iother_iother = ImgFilter.BoxBlur(iother_iother.Clone(), downsampling);
            iprev_iother = ImgFilter.BoxBlur(iprev_iother.Clone(), downsampling);

            iprev_iprev = iprev_iprev - iprev_filterSq;
            iother_iother = iother_iother - iother_filterSq;
            iprev_iother = iprev_iother - iprev_iother_filter;

            ssim_map = new Img(iprev.width, iprev.height, 0, Bitness.Gray8, "", "");



            for (var y = 0; y < ssim_map.height; y++)
            {
                for (var x = 0; x < ssim_map.width; x++)
                {
                    var luminance_prod = Convert.ToDouble((2.0 * iprev_iother_filter.data[y * iprev_iother_filter.width + x] + c1) * (2.0 * iprev_iother.data[y * iprev_iother.width + x] + c2));
                    var denom = Convert.ToDouble((iprev_filterSq.data[y * iprev_filterSq.width + x] + iother_filterSq.data[y * iother_filterSq.width + x] + c1) * (iprev_iprev.data[y * iprev_iprev.width + x] + iother_iother.data[y * iother_iother.width + x] + c2));
                    var ssim_px_val = (luminance_prod / denom);
                    ssim_map.data[y * ssim_map.width + x] = (float)ssim_px_val;
                }
            }
       
            ImgGeometry.SubImage(ssim_map, half,half,xx , yy);     
           
            double ssim_sum = 0;
            for (int i = 0; i < ssim_map.data.Length; i++)
            {
                ssim_sum += ssim_map.data[i];
            }

            var mssim = (float)(ssim_map.width * ssim_map.height);
            float ssim = (float)(ssim_sum) / mssim;
            ImgMath.ScaleAndAddValue(ssim_map, 0.5f, 0.5f);

            return (1 + ssim) / 2;
        }

        /// <summary>
        /// Counts pixels into a 65536-entry array. Gray8 values land in their own integer bin;
        /// Gray16 values are divided by 256, so a value of 40000 goes to bin 156. The cast
        /// truncates toward zero and bins are clamped to 0–65535. Any other bit depth gives all
        /// zeros.
        /// </summary>
        public static long[] Histogram256(this Img img)
        {
            int hist_len = 1 << 16;
            int max_bin = (1 << 16) - 1;
            int min_bin = 0;
            long[] hist = new long[hist_len];

            if (img.Bits == Bitness.Gray8)
            {
                for (int i = 0; i < img.data.Length; i++)
                {
                    int bin = (int)(img.data[i]);
                    if (bin < min_bin) bin = min_bin;
                    if (bin > max_bin) bin = max_bin;
                    hist[bin]++;
                }
            }
            if (img.Bits == Bitness.Gray16)
            {
                for (int i = 0; i < img.data.Length; i++)
                {                  
                        int bin = (int)(img.data[i] / 256f);
                        if (bin < min_bin) bin = min_bin;
                        if (bin > max_bin) bin = max_bin;
                        hist[bin]++;                    
                }
            }

            return hist;
        }


        /// <summary>
        /// 256 bins, each divided by width×height, so a bin holds a fraction of the pixels: a 4×4
        /// Gray8 image with 8 pixels at value 10 gives hist[10] = 0.5. Values outside 0–255 after
        /// scaling are clamped into the end bins and still count.
        /// </summary>
        public static float[] NormalizedHistogram256(this Img img)
        {
            int hist_len = 1 << 8;
            int max_bin = (1 << 8) - 1;
            int min_bin = 0;
            float[] hist = new float[hist_len];


            if (img.Bits == Bitness.Gray8)
            {
                for (int i = 0; i < img.data.Length; i++)
                {
                    int bin = (int)(img.data[i] );
                    if (bin < min_bin) bin = min_bin;
                    if (bin > max_bin) bin = max_bin;
                    hist[bin]++;
                }
            }
            if (img.Bits == Bitness.Gray16)
            {
                for (int i = 0; i < img.data.Length; i++)
                {
                    int bin = (int)(img.data[i] /256);
                    if (bin < min_bin) bin = min_bin;
                    if (bin > max_bin) bin = max_bin;
                    hist[bin]++;
                }
            }


            // Normalize
            float f = 1.0f / (img.width * img.height);
            for (int i = 0; i < hist_len; i++)
                hist[i] *= f;

            return hist;
        }



        /// <summary>
        /// Draws a 256×120 bar chart with one column per bin; bars are drawn in value 0 and rise
        /// from the bottom row.
        /// </summary>
        public static Img CreateNormalizedHistogramImage(float[] histNormalized256)
        {
            Img histImage=new Img(256,120,255,Bitness.Gray8,"","");

            float hist_sum = 0f;
            float hist_max = 0f;
            for (int i =0;i< histNormalized256.Length;i++)
            {
                float val = histNormalized256[i];
                hist_sum += val;
                if (i == 0 || val > hist_max)
                    hist_max = val;
            }
            // scale_factor works out to 120 / hist_max, so the largest bin would reach 120 pixels
            // but is clamped to 100. Example: hist_max 0.25 gives scale 480, and a bin of 0.1
            // draws a 48-pixel bar.
            double scale_factor = 100.0 / ((double)hist_max*5.0/6.0);
            for (var i = 0; i < 256; i++)
            {
                var hight = scale_factor * histNormalized256[i];
                if (hight < 0) hight = 0;
                if (hight > 100) hight = 100;
                ImgDrawing.DrawVLine(histImage,i,histImage.height-1,histImage.height-1-(int)hight,0);               
               
            }
            return histImage;
        }

        /// <summary>
        /// Draws the same chart for raw counts at any size. The maximum is taken over the whole
        /// array, but only bins 0–255 are drawn, at x = i·w/256; w = 512 puts bin i at x = 2i.
        /// </summary>
        public static Img CreateHistogramImage(long[] hist256, int w, int h)
        {
            Img histImage = new Img(w, h, 255, Bitness.Gray8, "", "");
            double max_hight = h * 5.0 / 6.0;

            long hist_sum = 0;
            long hist_max = 0;
            for (int i = 0; i < hist256.Length; i++)
            {
                var val = hist256[i];
                hist_sum += val;
                if (i == 0 || val > hist_max)
                    hist_max = val;
            }
            // This reduces to h / hist_max, so the tallest bin is clamped to 5h/6. With h = 120
            // that cap is 100, and a bin at half the maximum draws 60 pixels.
            double scale_factor = max_hight / ((double)hist_max*5.0/6.0);
            for (var i = 0; i < 256; i++)
            {
                var hight = scale_factor * hist256[i];
                if (hight < 0) hight = 0;
                if (hight > max_hight) hight = max_hight;
                ImgDrawing.DrawVLine(histImage, i * w / 256, histImage.height-1, histImage.height-1 - (int)hight, 0);

            }
            return histImage;
        }

        /// <summary>
        /// Returns only the combined sum from Sharpness.
        /// </summary>
        public static float SharpnessL1NormXy(this Img img)
        {
            float sharpnesXy;
            float sharpnesX;
            float sharpnesY;
           
            Sharpness(img,out sharpnesXy,out sharpnesX,out sharpnesY);
            return sharpnesXy;
        }
        /// <summary>
        /// Sums absolute forward differences to the right and downward over interior pixels only
        /// (rows and columns 1 to size − 2). Images under 3 pixels in either direction give 0. The
        /// sums are not divided by pixel count, so larger images score higher. Example: pixel 10
        /// with right neighbour 14 and lower neighbour 7 adds 4 to X, 3 to Y and 7 to XY.
        /// </summary>
        public static void Sharpness(this Img img,out float L1Norm_XY,out float L1Norm_X,out float L1Norm_Y)
        {
            var size_row = 1;
            var size_column = 1;
            double acc_xy = 0;
            double acc_x = 0;
            double acc_y = 0;
            for (int row = size_row; row < img.height - size_row; row++)
            {
                for (int column = size_column; column < img.width - size_column; column++)
                {
                    double pixel = img.data[row * img.width + column];
                    double pixel_x = img.data[row * img.width + column + size_column];
                    double pixel_y = img.data[(row + size_row) * img.width + column];
                    double sharp_x = Math.Abs(pixel_x - pixel);
                    double sharp_y = Math.Abs(pixel_y - pixel);
                    acc_x += sharp_x;
                    acc_y += sharp_y;
                    acc_xy += sharp_x + sharp_y;
                }
            };
            L1Norm_XY=(float)acc_xy;
            L1Norm_X=(float)acc_x;
            L1Norm_Y= (float)acc_y;
        }
      
    }

    /// <summary>
    /// Immutable sample point with an integer position and a value, read by
    /// Win.EvalSimpleSumGaussians.
    /// </summary>
    public class PtVal
    {
        public readonly int X;
        public readonly int Y;
        public readonly float Value;

        public PtVal(int ax,int ay,float avalue)
        {
            X = ax;
            Y = ay;
            Value = avalue;
        }
    }
    /// <summary>
    /// Holds the point indices (Ids) used to form a local weighted average around a position.
    /// </summary>
    public class Win
    {
       
        /// <summary>
        /// Averages only the points whose indices are in the Ids field, not the whole Points list.
        /// Each point is weighted by its distance from (Px, Py) with the kernel chosen by method.
        /// An empty Ids returns 0.
        /// </summary>
        public float EvalSimpleSumGaussians(List<PtVal> Points,int Py, int Px, double sigma,int method)
        {

            //Points is a list of all points[points coordinates and values in the range[0;1]]
            //Py, Px - points coordinates to which we calculate the local weighted average value
            //Ids - indices of points are taken into account when calculating the local weighted average value
            // Standard deviation is a sigma 
            double y = Py;
            double x = Px;
            double sum_w = 0.0;
            // For Lancozos10 and Triangle1 every weight gets 0.001 added, so points outside the
            // kernel's support still count a little and the total weight cannot be zero. Gaussian
            // weights get no offset.
            if (method == (int)LocalAverageMode.Lancozos10 || method == (int)LocalAverageMode.Triangle1)
                sum_w = 0.001;
            else
                sum_w = 0.0;
            double sum_d_w = 0;
            double sum = 0;
            foreach (var p in Ids)
            {
                PtVal point = Points[p];
                var point_x = point.X;
                var point_y = point.Y;
                var point_v = point.Value;
                var dx = point_x - x;
                var dy = point_y - y;
                double sqL = dx * dx + dy * dy;
                double g = 0;
                switch (method)
                {
                    case (int)LocalAverageMode.Lancozos10:
                        // Lanczos support is 10·sigma: with sigma 2, points farther than 20 get
                        // weight 0 before the offset.
                        g = Lancozos(Math.Sqrt(sqL), 10 * sigma);
                        break;
                    case (int)LocalAverageMode.Triangle1:
                        var vi = Math.Sqrt(sqL);
                        // Example: sigma 2 gives d = 4, so a point at distance 1 weighs 0.75 plus
                        // the 0.001 offset.
                        var d = 2 * sigma;
                        g = 1.0 - Math.Abs(vi / d);
                        // чтобы за пределами d_2 было 0 а в центре 1                   
                        if (vi > d)
                            g = 0;
                        break;
                    case (int)LocalAverageMode.Gaussian:
                    default:

                        // Gaussian weight exp(−r²/2σ²): with sigma 2, a point at distance 2 weighs
                        // about 0.607.
                        g = Math.Exp(-sqL / (2 * sigma * sigma));
                        break;

                }            
                g += sum_w;
                sum_d_w += (point_v * g);
                sum += g;
            }
            // Divides by the total weight only when there were points; Gaussian weights that all
            // underflow to 0 make this 0/0.
            if (Ids.Count > 0)
            {
                sum_d_w /= sum;            
            }
            return (float)sum_d_w;        
        }



        /// <summary>
        /// Indices into the Points list passed to EvalSimpleSumGaussians; an index out of range
        /// throws ArgumentOutOfRangeException from the list indexer.
        /// </summary>
        public List<int> Ids = new List<int>();

        public double Xs;
        public double Ys;

        /// <summary>
        /// Lancozos kernel
        /// </summary>
        public double Lancozos(double x, double a)
        {
            // Computes a·sin(πx)·sin(πx/a)/(πx)² for |x| < |a|, returns 1 at x = 0 and 0 beyond.
            // Example: a = 2 and x = 0.5 give 2·1·0.7071/2.467 ≈ 0.573. A zero a makes every
            // non-zero x return 0.
            var fa= Math.Abs(a);
            if (x == 0)
                return 1.0;
            else if (Math.Abs(x) < fa)
            {
                var s = Math.PI * x;
                return fa * Math.Sin(s) * Math.Sin(s / fa) / (s * s);
            }
            else
            {
                return 0.0;
            }
        }

    }
}
