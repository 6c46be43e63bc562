/*
 * Builds a 256-bin intensity histogram of an image, with mean, spread, lowest and highest occupied
 * bins and counts of dark and bright pixels, and can draw it as a small Gray8 picture. Create and
 * CreateEx share the same steps on a clone of the input: 16-bit images are divided by 256, each
 * pixel is rounded and clamped into a bin, and a second pass takes the statistics from the scaled
 * values. CreateEx adds cut-off fractions and level limits. MakeImage draws from the fields that
 * either factory filled.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using Fei.Imaging;

namespace Common.SimpleImageProcessing
{
    public class Histogram
    {
        /// <summary>
        /// Width and height of the source image; size is the bin count, which both factories set to
        /// 256.
        /// </summary>
        public int w;
        public int h;
        public int size;
        public int Totalpixels
        {
            get
            {
                return (w * h);
            }
        }
        /// <summary>
        /// Lowest and highest bin picked by the cut-off scans, or -1 when no bin qualifies, as with
        /// a zero-pixel image.
        /// </summary>
        public int first;
        public int last;
        public long[] data;
        public double mean;
        public double variance;
        /// <summary>
        /// Pixel counts at the dark and bright ends; Create takes bins 0 and 255 alone, CreateEx
        /// sums ranges of bins.
        /// </summary>
        public long black;
        public long white;
        /// <summary>
        /// Fraction of all pixels counted in black, or 0 for a zero-pixel image so there is no
        /// division by zero.
        /// </summary>
        public double Black_pct
        {
            get
            {
                return (Totalpixels != 0) ? (double)black / (double)Totalpixels : 0.0;
            }
        }
        public double White_pct
        {
            get
            {
                return (Totalpixels != 0) ? (double)white / (double)Totalpixels : 0.0;
            }
        }


        public static Histogram Create(Img img1)
        {
            double pfirst = 0;
            double plast = 0;
            
            Histogram hist = new Histogram();

            var im1 = img1.Clone();
            // Brings 16-bit data onto the 8-bit scale, so a value of 51200 becomes 200 and lands
            // in bin 200.
            if (img1.Bits == Bitness.Gray16)
            {
                ImgMath.Div(im1, 256f);
            }
            hist.w = im1.width;
            hist.h = im1.height;
            hist.size = 256;
            // The reciprocal of the pixel count turns bin counts into fractions of the image in
            // the scans below.
            double tot = (hist.w * hist.h);
            double invertTot = 1.0 / tot;
            long[] histdata = new long[hist.size];
            double mean;
            double secmom;

            for (int i = 0; i < hist.size; i++)
                histdata[i] = 0;

            for (int y = 0; y < hist.h; y++)
            {
                for (int x = 0; x < hist.w; x++)
                {
                    // Rounds to nearest and clamps, so 255.6 goes to bin 255 and -0.4 to bin 0.
                    int value = clamp0255(im1.data[y * im1.width + x]);
                    histdata[value]++;
                }
            }

            hist.data = histdata;
            mean = 0.0;
            secmom = 0.0;
            // This pass sums the scaled but unclamped values, so mean and spread can differ from
            // what the bins alone would give.
            for (int y = 0; y < hist.h; y++)
            {
                for (int x = 0; x < hist.w; x++)
                {
                    float value = im1.data[y * im1.width + x];
                    mean += value;
                    secmom += value * value;
                }
            }

            mean = mean / tot;
            secmom = secmom / tot;
            hist.mean = mean;
            // Stores the square root of the second moment minus the squared mean, which is the
            // standard deviation of the scaled values.
            hist.variance = (float)Math.Sqrt(secmom - mean * mean);

            // With pfirst at 0 this stops at the first non-empty bin; the value > 0 test keeps an
            // empty bin from being chosen.
            int first = -1;
            double sum = 0.0;
            for (int i = 0; i < hist.size; i++)
            {
                long value = histdata[i];
                sum += value * invertTot;
                if (sum > pfirst && value > 0)
                {
                    first = i;
                    break;
                }
            }
            hist.first = first;

            sum = 0.0;
            int last = -1;
            // The same scan from bin 255 downward gives the highest non-empty bin.
            for (int i = hist.size - 1; i >= 0; i--)
            {
                long value = histdata[i];
                sum += value * invertTot;
                if (sum > plast && value > 0)
                {
                    last = i;
                    break;
                }
            }
            hist.last = last;
            hist.black = histdata[0];
            hist.white = histdata[hist.size - 1];

            return hist;
        }

        /// <summary>
        /// Like Create, but first and last may skip a fraction of pixels at each end: with
        /// percFirst 0.01, first is the lowest non-empty bin at which the running share of pixels
        /// passes 1 percent.
        /// </summary>
        public static Histogram CreateEx(Img img1, double percFirst = 0.0, double percLast = 0.0, int blackLevel = 0, int whiteLevel = 255)
        {

            Histogram hist = new Histogram();
            var im1 = img1.Clone();

            if (img1.Bits == Bitness.Gray16)
            {
                ImgMath.Div(im1, 256f);
            }
            hist.w = im1.width;
            hist.h = im1.height;
            hist.size = 256;
            double tot = (hist.w * hist.h);
            double invertTot = 1.0 / tot;
            long[] histdata = new long[hist.size];
            double mean;
            double secmom;

            for (int i = 0; i < hist.size; i++)
                histdata[i] = 0;

            for (int y = 0; y < hist.h; y++)
            {
                for (int x = 0; x < hist.w; x++)
                {
                    int value = clamp0255(im1.data[y * im1.width + x]);

                    histdata[value]++;
                }
            }

            hist.data = histdata;
            mean = 0.0;
            secmom = 0.0;
            for (int y = 0; y < hist.h; y++)
            {
                for (int x = 0; x < hist.w; x++)
                {
                    float value = im1.data[y * im1.width + x];

                    mean += value;
                    secmom += value * value;
                }
            }

            mean = mean / tot;
            secmom = secmom / tot;
            hist.mean = mean;
            hist.variance = (float)Math.Sqrt(secmom - mean * mean);

            int first = -1;
            double sum = 0.0;
            for (int i = 0; i < hist.size; i++)
            {
                long value = histdata[i];
                sum += value * invertTot;
                if (sum > percFirst && value > 0)
                {
                    first = i;
                    break;
                }
            }
            hist.first = first;

            sum = 0.0;
            int last = -1;
            for (int i = hist.size - 1; i >= 0; i--)
            {
                long value = histdata[i];
                sum += value * invertTot;
                if (sum > percLast && value > 0)
                {
                    last = i;
                    break;
                }
            }
            hist.last = last;

            // black counts every pixel in bins 0 through blackLevel inclusive, so blackLevel 5
            // sums bins 0 to 5; the defaults 0 and 255 give the same counts that Create stores.
            long sum2 = 0;
            for (int i = 0; i <= blackLevel; i++)
                sum2 += histdata[i];
            hist.black = sum2;

            sum2 = 0;
            for (int i = 255; i >= whiteLevel; i--)
                sum2 += histdata[i];
            hist.white = sum2;

            return hist;
        }

        /// <summary>
        /// Math.Round's default midpoint rule sends 2.5 to 2 and 3.5 to 4, before the result is
        /// limited to 0..255.
        /// </summary>
        static int clamp0255(double value)
        {
            int i = (int)Math.Round(value);

            if (i >= 0)
            {
                if (i <= 255) return i;
                return 255;
            }
            return 0;
        }

        static double clamp(double value, double min, double max)
        {
            double i = Math.Round(value);

            if (i < min) return min;
            if (i > max) return max;
            return i;
        }

        /**
          Create a 256 pixel wide Gray8 image of the
          histogram data ([0..255] in x axis).
          */
        public Img MakeImage()
        {
            // The bar area is 120 rows tall, and the gray key is drawn from row 121 down to the
            // last row.
            int height = 140;
            int viewHeight = 120;

            Img im = new Img(size, height, 0f, Bitness.Gray8, "", "");
            ImgDrawing.Fill(im, 255f);

            
            long max = 0;
            long maxpos = 0;
            // Finds the tallest bin, which every bar is scaled against.
            for (int i = 0; i < size; i++)
            {
                long value = data[i];
                if (i == 0 || value > max)
                {
                    max = value;
                    maxpos = i;
                }
            }

            for (int j = 0; j < size; j++)
            {
                // Scales each bin so the tallest reaches 119 rows: with max 1000, a bin of 500
                // gives 59.5, which rounds to 60. Bars rise upward from row 119.
                int yy = (int)clamp((viewHeight - 1) * ((double)data[j]) / max, 0, viewHeight - 1);
                if (yy > 0) ImgDrawing.DrawVLine(im, j, viewHeight - 1, viewHeight - 1 - yy, 0f);

            }


            for (int j = 0; j < size; j++)
            {
                // Draws a gray ramp under the chart, with column j in intensity j, as a key for
                // the x axis.
                ImgDrawing.DrawVLine(im, j, height - 1 - 18, height - 1, j);
            }

            return im;
        }
    }
}
