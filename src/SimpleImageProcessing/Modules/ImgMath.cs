/*
 * Provides element-wise arithmetic and math functions on an Img's float data, plus brightness
 * normalisation, clamping, integral images, three convolution routines, translation search and
 * content hashing. Most methods work in place: they either overwrite img.data directly or build a
 * scratch image and then move its data, width and height into img, returning the same instance so
 * calls can be chained. Convolute uses the FFT path, while ConvoluteClassical and
 * ConvoluteSeparable compute sums directly and take no contribution from outside the image.
 * GetBestTranslationFit scores a grid of candidate offsets with CrossCorelation and keeps the
 * lowest score.
 */
using System;
using System.Linq;
using System.Text;

namespace Common.SimpleImageProcessing
{
    /// <summary>
    /// Defines binary and simple mathematical operations.
    /// </summary>
    public static class ImgMath
    {
        /// <summary>
        /// Degrees to radians
        /// </summary>
        /// <param name="xDEG"></param>
        /// <returns></returns>
        public static double Deg2Rad(double xDEG) { return Math.PI * xDEG / 180.0; }
        /// <summary>
        /// Radians to degrees
        /// </summary>
        /// <param name="xRAD"></param>
        /// <returns></returns>
        public static double Rad2Deg(double xRAD) { return xRAD * 180.0 / Math.PI; }
        /// <summary>
        /// Multiply image by another pixel-by-pixel.
        /// </summary>
        public static Img Mul(this Img img, Img other)
        {
            // Works in place, index by index over img.data, so other must hold at least as many
            // elements; no width or height check is made. Add, Sub, LinearCombine and Div below
            // follow the same pattern.
            for (int i = 0; i < img.data.Length; i++)
            {
                img.data[i] *= other.data[i];
            }
            return img;
        }
        /// <summary>
        /// Add the image to other pixel-by-pixel.
        /// </summary>
        public static Img Add(this Img img, Img other)
        {
            for (int i = 0; i < img.data.Length; i++)
            {
                img.data[i] += other.data[i];
            }
            return img;
        }
        /// <summary>
        /// Subtract the image from another pixel-by-pixel.
        /// </summary>
        public static Img Sub(this Img img, Img other)
        {
            for (int i = 0; i < img.data.Length; i++)
            {
                img.data[i] -= other.data[i];
            }
            return img;
        }
        /// <summary>
        /// Linearly combine the image with another one and with b.
        /// </summary>
        public static Img LinearCombine(this Img img, Img b, float alpha1, float alpha2, float beta = 0)
        {
            for (int i = 0; i < img.data.Length; i++)
            {
                // With alpha1 = alpha2 = 0.5 and beta = 0, pixels 2 and 4 give 3, their average.
                img.data[i] = alpha1 * img.data[i] + alpha2 * b.data[i] + beta;
            }
            return img;
        }
        /// <summary>
        /// Divect the image by another pixel-by-pixel.
        /// </summary>
        public static Img Div(this Img img, Img b)
        {
            for (int i = 0; i < img.data.Length; i++)
            {
                // Float division by zero gives infinity or NaN instead of an exception, so zero
                // pixels in b turn into non-finite values.
                img.data[i] /= b.data[i];
            }
            return img;
        }
        /// <summary>
        /// Uses scalar division.
        /// </summary>
        public static Img Div(this Img img, float b)
        {
            for (int i = 0; i < img.data.Length; i++)
            {
                // When b is 0, every pixel becomes plus or minus infinity, or NaN where it was
                // already 0.
                img.data[i] /= b;
            }
            return img;
        }
        /// <summary>
        /// Raise the image to power pow.
        /// </summary>
        public static Img Pow(this Img img, float pow)
        {
            for (int i = 0; i < img.data.Length; i++)
            {
                // Math.Pow gives NaN for a negative base with a non-integer exponent; the double
                // result is narrowed to float.
                img.data[i] = (float)Math.Pow(img.data[i], pow);
            }
            return img;
        }
        /// <summary>
        /// Square the image.
        /// </summary>
        public static Img Sqr(this Img img)
        {
            for (int i = 0; i < img.data.Length; i++)
            {
                img.data[i] = img.data[i] * img.data[i];
            }
            return img;
        }
        /// <summary>
        /// Calculate natural logarithm of the image.
        /// </summary>
        public static Img Log(this Img img)
        {
            for (int i = 0; i < img.data.Length; i++)
            {
                // Math.Log returns negative infinity for 0 and NaN for negative values.
                img.data[i] = (float)Math.Log(img.data[i]);
            }
            return img;
        }
        /// <summary>
        /// Calculate sine of the image.
        /// </summary>
        public static Img Sin(this Img img)
        {
            for (int i = 0; i < img.data.Length; i++)
            {
                img.data[i] = (float)Math.Sin(img.data[i]);
            }
            return img;
        }
        /// <summary>
        /// Calculate cosine of the image.
        /// </summary>
        public static Img Cos(this Img img)
        {
            for (int i = 0; i < img.data.Length; i++)
            {
                img.data[i] = (float)Math.Cos(img.data[i]);
            }
            return img;
        }
        /// <summary>
        /// Calculate tangent of the image.
        /// </summary>
        public static Img Tan(this Img img)
        {
            for (int i = 0; i < img.data.Length; i++)
            {
                img.data[i] = (float)Math.Tan(img.data[i]);
            }
            return img;
        }
        /// <summary>
        /// Calculate absolute value of image elements.
        /// </summary>
        public static Img Abs(this Img img)
        {
            for (int i = 0; i < img.data.Length; i++)
            {
                img.data[i] = Math.Abs(img.data[i]);
            }
            return img;
        }
        /// <summary>
        /// Calculates exponent of the image (e^a).
        /// </summary>
        public static Img Exp(this Img img)
        {
            for (int i = 0; i < img.data.Length; i++)
            {
                img.data[i] = (float)Math.Exp(img.data[i]);
            }
            return img;
        }
        /// <summary>
        /// Calculates positive square root of image elements.
        /// </summary>
        public static Img Sqrt(this Img img)
        {
            for (int i = 0; i < img.data.Length; i++)
            {
                // Negative elements become NaN.
                img.data[i] = (float)Math.Sqrt(img.data[i]);
            }
            return img;
        }
        /// <summary>
        /// Classical convolution with a kernel.
        /// </summary>
        public static Img ConvoluteClassical(this Img img, Img kernel)
        {
            // The sums go into a separate buffer, so every read sees the unmodified source.
            Img res = img.EmptyClone();

            int kernel_width = kernel.width;
            int kernel_height = kernel.height;
            int width = img.width;
            int height = img.height;
            // Integer halving centres odd kernels: a width of 3 gives 1, so the offsets are -1..1.
            // A width of 4 gives 2, so the offsets are -2..1.
            int kernel_half_width = kernel_width / 2;
            int kernel_half_height = kernel_height / 2;
            for (int ty = 0; ty < height; ty++)
            {
                for (int tx = 0; tx < width; tx++)
                {
                    double sum = 0;
                    for (int ik = 0; ik < kernel_height; ik++)
                    {
                        // Reading the kernel reversed makes this a true convolution rather than a
                        // correlation. For a 3-wide kernel, jk = 0 samples xn = tx - 1 and pairs
                        // it with kernel column 2.
                        int kernel_i = kernel_height - 1 - ik;
                        for (int jk = 0; jk < kernel_width; jk++)
                        {
                            int kernel_j = kernel_width - 1 - jk;
                            int yn = ty + (ik - kernel_half_height);
                            int xn = tx + (jk - kernel_half_width);
                            // Neighbours outside the image are skipped, which acts like zero
                            // padding, so border pixels sum fewer terms.
                            if (yn >= 0 && yn < height && xn >= 0 && xn < width)
                            {
                                sum += img.data[yn * img.width + xn] * kernel.data[kernel_i * kernel.width + kernel_j];
                            }
                        }
                    }
                    // The sum is kept in double and narrowed to float only once per pixel.
                    res.data[ty * res.width + tx] = (float)sum;
                }
            }

            img.data = res.data;
            img.width = res.width;
            img.height = res.height;

            return img;
        }
        /// <summary>
        /// Faster convolution with separable kernels.
        /// </summary>
        public static Img ConvoluteSeparable(this Img img, float[] kernelX, float[] kernelY)
        {
            Img res = img.EmptyClone();
            Img carry = img.EmptyClone();
            // Both passes share one length and one half-length, so the two kernels must have the
            // same size.
            if (kernelX.Length != kernelY.Length)
            {
                throw new ArgumentException("kernels are not the same");
            }
            int kernel_length = kernelX.Length;
            int width = img.width;
            int height = img.height;
            int kernel_half_length = kernel_length / 2;
            // The first pass runs only along rows and stores the results in res.
            for (int ty = 0; ty < height; ty++)
            {
                for (int tx = 0; tx < width; tx++)
                {
                    double sum = 0;
                    for (int ik = 0; ik < kernel_length; ik++)
                    {
                        int kernel_i = kernel_length - 1 - ik;
                        int yn = ty;
                        int xn = tx + (ik - kernel_half_length);
                        if (yn >= 0 && yn < height && xn >= 0 && xn < width)
                        {
                            sum += img.data[yn * img.width + xn] * kernelX[kernel_i];
                        }
                    }
                    res.data[ty * res.width + tx] = (float)sum;
                }
            }
            // The second pass reads res down columns into carry. Both passes skip out-of-range
            // samples, so the result matches ConvoluteClassical with the outer-product kernel
            // kernelY[r]*kernelX[c], at 2k instead of k*k multiplies per pixel.
            for (int ty = 0; ty < height; ty++)
            {
                for (int tx = 0; tx < width; tx++)
                {
                    double sum = 0;
                    for (int jk = 0; jk < kernel_length; jk++)
                    {
                        int kernel_j = kernel_length - 1 - jk;
                        int yn = ty + (jk - kernel_half_length);
                        int xn = tx;
                        if (yn >= 0 && yn < height && xn >= 0 && xn < width)
                        {
                            sum += res.data[yn * res.width + xn] * kernelY[kernel_j];
                        }
                    }
                    carry.data[ty * carry.width + tx] = (float)sum;
                }
            }
            img.data = carry.data;
            img.width = carry.width;
            img.height = carry.height;

            return img;
        }
        /// <summary>
        /// Convolution by means of the Fourier transform.
        /// </summary>
        public static Img ConvoluteByFft(this Img img, Img kernel)
        {
            // The kernel is drawn into an image-sized scratch so that its spectrum has img's
            // dimensions. The offset centres it: a 64-wide image and a 5-wide kernel give x = 32 -
            // 2 = 30.
            Img kn = img.EmptyClone();
            // IfftShift moves the kernel centre to the origin, so the output lines up with the
            // input instead of being shifted by half the image.
            ImgFftCommon.IfftShift(kn.DrawImage(new Pt(img.width / 2 - kernel.width / 2,
                                    img.height / 2 - kernel.height / 2), kernel));
            ImgCplx KN = ImgFftw.Fftw(kn.Clone());
            ImgCplx IM = ImgFftw.Fftw(img.Clone());
            // Multiplying spectra and inverting gives a circular convolution: unlike
            // ConvoluteClassical, contributions that pass one edge wrap in from the opposite edge.
            var KNxIM = ImgCplx.Mul(KN, IM);
            // Only the real part of the inverse transform is kept.
            var im = ImgFftw.Ifftw(KNxIM).Re;
            img.data = im.data;
            img.width = im.width;
            img.height = im.height;
            return img;
        }
        /// <summary>
        /// Convolutes current image with a kernel.
        /// </summary>
        public static Img Convolute(this Img img, Img kernel)
        {           
            // Because Convolute delegates to the FFT path, its borders wrap around.
            return img.ConvoluteByFft(kernel);
        }
        /// <summary>
        /// Calculates the size of image that encapsulates both the image and kernel.
        /// </summary>
        private static Tuple<int, int> GetCommon2nSize(Img im1, Img kernel)
        {
            int width = Math.Max(im1.width, kernel.width);
            int height = Math.Max(im1.height, kernel.height);
            // Each side is rounded up to a power of two: a 300x200 image with a 5x5 kernel gives
            // 512x256. A side of 256 stays 256, and a side of 1 gives 1.
            width = (int)Math.Pow(2, Math.Ceiling(Math.Log(width, 2)));
            height = (int)Math.Pow(2, Math.Ceiling(Math.Log(height, 2)));
            return Tuple.Create(width, height);
        }
        /// <summary>
        /// Padds image to width and height (fills new area with zeroes).
        /// </summary>
        /// <param name="img">image to be padded.</param>
        /// <param name="width">new width.</param>
        /// <param name="height">new height.</param>
        /// <returns>Padded image.</returns>
        private static Img PadImage(this Img img, int width, int height)
        {
            Img img2 = img;
            // When the size already matches, img2 is img itself and no copy is made.
            if (width != img.width || height != img.height)
            {
                img2 = new Img(width, height, 0, img.Bits);
                // The source is copied centred. For example, 5 rows placed into 8 start at row 8/2
                // - 5/2 = 2.
                for (int y = 0; y < img.height; y++)
                    for (int x = 0; x < img.width; x++)
                        img2.data[(y + height / 2 - img.height / 2) * img2.width + (x + width / 2 - img.width / 2)] = img.data[y * img.width + x];
            }
            // FftShift is applied whether or not padding happened.
            img2 = ImgFftCommon.FftShift(img2);
            img.data = img2.data;
            img.width = img2.width;
            img.height = img2.height;
            return img;
        }
        /// <summary>
        /// Normalizes brightness.
        /// </summary>
        public static Img Normalize(this Img img, float a = 0, float b = 1)
        {
            float min, max;
            ImgStatistics.MinMax(img, out min, out max);
            // k maps min to a and max to b; for a constant image the divisor falls back to 1, so
            // every pixel becomes a. For example, min 2, max 6 and defaults give k = 0.25, so
            // pixel 4 becomes 0.5.
            float k = (b - a) / (max > min ? max - min : 1);
            for (int i = 0; i < img.data.Length; i++)
            {
                float q = img.data[i];
                img.data[i] = (q - min) * k + a;
            }
            return img;
        }
        /// <summary>
        /// Multply all elements of image by a and then add b to them.
        /// </summary>
        public static Img ScaleAndAddValue(this Img img, float a = 1, float b = 0)
        {
            for (int i = 0; i < img.data.Length; i++)
            {
                // With a = 2 and b = 1, pixel 0.5 becomes 2.
                img.data[i] = a * img.data[i] + b;
            }
            return img;
        }
        /// <summary>
        /// If the argument order is wrong, swaps them.
        /// </summary>
        private static void SwapIfNotOrdered(ref float a, ref float b)
        {
            // This lets callers pass the two bounds in either order.
            if (b < a)
            {
                float c = a;
                a = b;
                b = c;
            }
        }
        /// <summary>
        /// Clamps pixel values to specified range (i.e. values below a are set to a and values above b are set to b).
        /// </summary>
        public static Img ClampValues(this Img img, float a = 0, float b = 1)
        {
            SwapIfNotOrdered(ref a, ref b);

            for (int i = 0; i < img.data.Length; i++)
            {
                // q is read before any write, so both tests compare the original value; once a <=
                // b, at most one of them can fire.
                float q = img.data[i];
                if (q < a)
                {
                    img.data[i] = a;
                }
                if (q > b)
                {
                    img.data[i] = b;
                }
            }
            return img;
        }
        /// <summary>
        /// If a pixel value is outside of defined range sets it to specific color value.
        /// </summary>
        public static Img ModifyValuesOutOfRange(this Img img, float a = 0, float b = 1, float c = 0.5f)
        {
            SwapIfNotOrdered(ref a, ref b);

            for (int i = 0; i < img.data.Length; i++)
            {
                float q = img.data[i];
                // Both bounds are inclusive: with a = 0 and b = 1, a pixel of 1 is kept and 1.01
                // is replaced by c.
                if (q < a || q > b)
                {
                    img.data[i] = c;
                }
            }
            return img;
        }
        /// <summary>
        /// Creates integral image out of an image (creates sum triangle from 0, 0 to x, y).
        /// </summary>
        public static Img IntegralImage(this Img img)
        {
            var res = img.EmptyClone();

            // The corner is copied first, then the first column and first row become running sums;
            // interior cells rely on those being filled. An image with no data throws here.
            res.data[0] = img.data[0];
            for (int i = 1; i < img.height; i++)
            {
                res.data[i * res.width] =
                    res.data[(i - 1) * res.width] +
                    img.data[i * img.width];
            }
            for (int i = 1; i < img.width; i++)
            {
                res.data[0 + i] =
                    res.data[0 + i - 1] +
                    img.data[0 + i];
            }
            for (int j = 1; j < img.height; j++)
            {
                for (int i = 1; i < img.width; i++)
                {
                    // Each cell holds the sum of the rectangle from (0,0) to itself by
                    // inclusion-exclusion. For [1 2; 3 4], the bottom-right cell is 4 + 3 + 4 - 1
                    // = 10, the sum of all four.
                    res.data[j * res.width + i] =
                        img.data[j * img.width + i] +
                        res.data[(j - 1) * res.width + i] +
                        res.data[j * res.width + i - 1] -
                        res.data[(j - 1) * res.width + i - 1];
                }
            }
            img.data = res.data;
            img.width = res.width;
            img.height = res.height;
            return img;        
        }
        /// <summary>
        /// Creates linear combination of images.
        /// </summary>
        public static unsafe Img CreateLinearCombinationOfImages(Img[] sourceimages, float[] coefs)
        {
            // Null is returned when either array is null or empty, or when their lengths differ.
            if (sourceimages == null || coefs == null || sourceimages.Length == 0
                || coefs.Length == 0 || sourceimages.Length != coefs.Length)
            {
                return null;
            }
            // The size and Bits come from the first image, and every source is indexed with that
            // width, so each one must hold at least w*h values.
            Img resultimage = new Img(sourceimages[0].width, sourceimages[0].height, 0, sourceimages[0].Bits);
            int h = sourceimages[0].height;
            int w = sourceimages[0].width;

            // fixed pins the arrays so the raw pointers stay valid; taking &data[0] throws if an
            // array is empty.
            fixed (float* pResultimage = &resultimage.data[0])
            {
                for (int im = 0; im < coefs.Length; im++)
                {
                    float alpha = coefs[im];
                    fixed (float* pSourceimage = &sourceimages[im].data[0])
                    {
                        for (int y = 0; y < h; y++)
                        {
                            for (int x = 0; x < w; x++)
                            {
                                int curpos = y * w + x;
                                // Each source adds alpha times its pixel onto the accumulated
                                // result.
                                float* pResult = pResultimage + curpos;
                                (*pResult) += alpha * pSourceimage[curpos];
                            }
                        }
                    }
                }
            }
            return resultimage;
        }
        /// <summary>
        /// Gets the best translation fit for 2 images.
        /// </summary>
        public static bool GetBestTranslationFit(Img im1, Img im2, int radiusX, int radiusY, int stepX, int stepY, ref Pt loc)
        {
            // q counts offsets where CrossCorelation succeeded. The first success seeds minerr,
            // and later ones replace it only when strictly lower, so ties keep the earliest offset
            // in row-major scan order.
            float minerr = 0;
            Pt minloc = loc;
            int q = 0;
            // Steps must be positive, or the loop never advances. A radius of 4 with step 2 tries
            // offsets -4, -2, 0, 2 and 4 around loc.
            for (int i = -radiusY; i <= radiusY; i += stepY)
            {
                for (int j = -radiusX; j <= radiusX; j += stepX)
                {
                    int jj = j + loc.X;
                    int ii = i + loc.Y;
                    float err;
                    bool ok = CrossCorelation(im1, im2, jj, ii, out err);
                    if (ok)
                    {
                        if (q == 0)
                        {
                            minerr = err;
                            minloc = new Pt(jj, ii);
                        }
                        else if (err < minerr)
                        {
                            minerr = err;
                            minloc = new Pt(jj, ii);
                        }
                        q++;
                    }
                }
            }
            // If nothing succeeded, loc keeps its input value and false is returned.
            loc = minloc;
            return q > 0;
        }
        /// <summary>
        /// Used in image registration and corelates image halves to calculate best fit.
        /// </summary>
        /// <param name="im1">First image.</param>
        /// <param name="im2">Second image.</param>
        /// <param name="im2OffsetX">Offset of second image relative to first image in X.</param>
        /// <param name="im2OffsetY">Offset of second image relative to first image in Y.</param>
        /// <param name="result">Average of square differences of brightness of images incrised by rank of their covariance.</param>
        /// <returns>Success of the procedure.</returns>
        public static bool CrossCorelation(Img im1, Img im2, int im2OffsetX, int im2OffsetY, out float result)
        {
            int x2 = im2OffsetX;
            int y2 = im2OffsetY;
            result = 0;

            // im2 is placed with its top-left corner at (x2, y2) in im1's coordinates; false is
            // returned when the two rectangles do not overlap.
            int im1XStart = x2;
            int im1YStart = y2;
            if (im1XStart > im1.width - 1)
            {
                return false;
            }
            if (im1YStart > im1.height - 1)
            {
                return false;
            }
            int im1XEnd = im2.width - 1 + x2;
            int im1YEnd = im2.height - 1 + y2;
            if (im1XEnd < 0)
            {
                return false;
            }
            if (im1YEnd < 0)
            {
                return false;
            }
            // After clipping to im1's bounds, jim1 - x2 and iim1 - y2 always fall inside im2,
            // because the end was derived from im2's size and the start is at least the offset.
            im1XStart = Math.Max(0, im1XStart);
            im1YStart = Math.Max(0, im1YStart);            
            im1XEnd = Math.Min(im1.width - 1, im1XEnd);
            im1YEnd = Math.Min(im1.height - 1, im1YEnd);           
            float sum1 = 0;
            float sum2 = 0;
            float summ = 0;
            int q = 0;            
            for (int iim1 = im1YStart; iim1 <= im1YEnd; iim1++)
            {
                for (int jim1 = im1XStart; jim1 <= im1XEnd; jim1++)
                {
                    float v1 = im1.data[iim1 * im1.width + jim1];
                    int iim2 = iim1 - y2;
                    int jim2 = jim1 - x2;
                    float v2 = im2.data[iim2 * im2.width + jim2];
                    sum1 += v1;
                    sum2 += v2;
                    summ += (v1 - v2) * (v1 - v2);
                    q++;
                }
            }            
            float av1 = sum1 / q;
            float av2 = sum2 / q;
            // The mean squared difference minus the squared difference of means is the variance of
            // v1 - v2, so a uniform brightness offset costs nothing. For example, if im2 = im1 +
            // 0.3, the result is 0.09 - 0.09 = 0.
            result = summ / q - (av1 - av2) * (av1 - av2);

            return true;
        }
        /// <summary>
        /// A single HashAlgorithm instance must not be used by several threads at once, so
        /// ComputeHash locks around it.
        /// </summary>
        private static readonly System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
        public static string ComputeHash(this Img img)
        {
            float[] floats = img.data;
            // Each float is turned into bytes in BitConverter's machine byte order. Width and
            // height are not hashed, so the same data in a different shape gives the same hash.
            byte[] hashourdata = floats.Select(System.BitConverter.GetBytes).SelectMany(v => v).ToArray();
            byte[] hash;
            lock (md5)
            {
                hash = md5.ComputeHash(hashourdata);
            }
            // The result is lowercase hex with the dashes removed, 32 characters for MD5.
            return System.BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }
    }
}
