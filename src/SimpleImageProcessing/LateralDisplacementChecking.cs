/*
 * Finds rows where two images stop matching. Each row of one image is scored against the same row
 * of the other. The resulting profile is smoothed with a 1D bilateral filter and differenced, and
 * rows whose jump reaches a threshold are reported. Callers run CorrelateLines, Diff,
 * BilateralFilter1D, Diff and IdentifyPeaks in that order, then write output with WriteArrayToCSV
 * and ShowProblematicLines. The checker keeps no state between calls, and the two small classes
 * carry the outcome and the tuning values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Common.Logging;

namespace Common.SimpleImageProcessing
{
    public class LateralDisplacementChecking
    {
        /// <summary>
        /// Pearson correlation of each row with the next row of the same image, mapped from -1..1
        /// to 0..1 by (c+1)/2, giving height-1 values; a pair with zero variance gives NaN and is
        /// scored 1.
        /// </summary>
        public double[] CorrelatePairsOfLines(Img I1)
        {
            double[] r = new double[I1.height - 1];
            for (int yj = 0; yj < I1.height - 1; yj++)
            {
                double Ex = 0;
                double Ey = 0;
                double Exy = 0;
                double Ex2 = 0;
                double Ey2 = 0;
                double n = I1.width;
                for (int i = 0; i < I1.width; i++)
                {
                    float x = I1.data[yj * I1.width + i];
                    float y = I1.data[(yj + 1) * I1.width + i];
                    Exy += x * y;
                    Ex += x;
                    Ey += y;
                    Ex2 += x * x;
                    Ey2 += y * y;
                }
                double Mx = Ex / n;
                double My = Ey / n;
                double corr = (Exy - n * Mx * My) / ((Math.Sqrt(Ex2 - n * Mx * Mx) * Math.Sqrt(Ey2 - n * My * My)));
                r[yj] = double.IsNaN(corr) ? 1 : (corr + 1) / 2;
            }
            return r;
        }

        // Compute the AvgPix correlation between the (j)-th lines of I1 and I2
        public double[] CorrelateLines(Img I1, Img I2)
        {
            // I2 needs at least I1's height and width. Each row gets an SSIM-style index whose
            // constants grow with row width: width 640 gives C1 = 6.4 and C2 = 19.2.
            double[] r = new double[I1.height];
            for (int yj = 0; yj < I1.height; yj++)
            {
                // Compute sums and cross sum
                double Ex = 0;
                double Ey = 0;
                double Exy = 0;
                double Ex2 = 0;
                double Ey2 = 0;
                double n = I1.width;
                for (int i = 0; i < I1.width; i++)
                {
                    float x = I1.data[yj * I1.width + i];
                    float y = I2.data[yj * I2.width + i];
                    Exy += x * y;
                    Ex += x;
                    Ey += y;
                    Ex2 += x * x;
                    Ey2 += y * y;
                }
                double Mx = Ex / n;
                double My = Ey / n;

                // Compute uncorrelated variance (sigmaXY)
                double sigmaXY = 0;
                for (int i = 0; i < I1.width; i++)
                {
                    double a = I1.data[yj * I1.width + i] - Mx;
                    double b = I2.data[yj * I2.width + i] - My;
                    sigmaXY += a * b;
                }
                sigmaXY /= n;

                // Write result to correlation vector
                double sigmaX = (Ex2 - (Ex * Ex) / n) / (n - 1);
                double sigmaY = (Ey2 - (Ey * Ey) / n) / (n - 1);

                double K1 = 0.01f;
                double K2 = 0.03f;
                double C1 = K1 * n;
                double C2 = K2 * n;

                // Two identical constant rows give 1, since all spread terms are 0 and both
                // factors cancel; (corr+1)/2 then maps -1..1 onto 0..1.
                double corr = (2 * Mx * My + C1) * (2 * sigmaXY + C2) / ((Mx * Mx + My * My + C1) * (sigmaX + sigmaY + C2));

                r[yj] = (corr + 1) / 2;
            }
            return r;
        }

        /// <summary>
        /// Write N arrays of the same length to a CSV file. 
        /// </summary>
        /// <param name="filecsv">The destination file</param>
        /// <param name="pars">one or multiple arrays</param>
        public void WriteArrayToCSV(string filecsv, params double[][] pars)
        {
            StringBuilder sb = new StringBuilder();
            string le = Environment.NewLine;
            string t;

            // header
            t = "line, ";
            // The header reads line, c_00, c_01, ... with one column per array.
            for (int ri = 0; ri < pars.Length; ri++)
            {
                t += string.Format("c_{0:00}, ", ri);
            }
            sb.AppendLine(t);

            // The row count comes from the first array; a shorter array leaves an empty field, and
            // values past the first array's length are not written.
            int m = pars[0].Length;
            for (int yj = 0; yj < m; yj++) // throught lines
            {
                t = "";
                t += string.Format("{0}, ", yj); // line number

                // for every array
                for (int ri = 0; ri < pars.Length; ri++)
                {
                    double[] r = pars[ri];

                    if (yj >= r.Length)
                    {
                        t += ", ";
                        continue;
                    }

                    // and add the value
                    t += string.Format("{0}, ", r[yj]);
                }
                sb.AppendLine(t);
            }
            File.WriteAllText(filecsv, sb.ToString());
        }

        /// <summary>
        /// Overwrites creport.csv, then compares each .jpg with the one before it in GetFiles
        /// order. It uses fixed settings: range sigma 0.06, spatial sigma 3, radius 5 and threshold
        /// 0.125. Each pair gets a cmp_NN.csv and one report row, and the elapsed milliseconds are
        /// logged.
        /// </summary>
        public void TestIdentifyLateralDisplacement(string dir)
        {
            string le = Environment.NewLine;
            string creport = Path.Combine(dir, "creport.csv");
            File.WriteAllText(creport, "name, prev, lateral displacement,  lines " + le);

            string[] files = Directory.GetFiles(dir, "*.jpg");
            for (int i = 1; i < files.Length; i++)
            {
                var sw = Stopwatch.StartNew();

                string fileprev = files[i - 1];
                string file = files[i];

                Img I1 = Img.Load(fileprev);
                Img I2 = Img.Load(file);

                double[] corr = CorrelateLines(I1, I2);
                double[] corrd = Diff(corr);
                double[] corrf = BilateralFilter1D(corr, 0.06000000000000001, 3, 5);
                double[] corrfd = Diff(corrf);

                double th = 0.125;
                List<int> badLines = IdentifyPeaks(corrfd, th);

                WriteArrayToCSV(Path.Combine(dir, string.Format("cmp_{0:00}.csv", i)), corr, corrd, corrf, corrfd);

                bool errorpresent = badLines.Count > 0;
                string ldresult = errorpresent ? "PROBLEM" : "OK";
                string bad = ShowProblematicLines(badLines);

                string name = Path.GetFileNameWithoutExtension(file);
                string prevname = Path.GetFileNameWithoutExtension(fileprev);
                string data = string.Format("{0}, {1}, {2}, {3} ", name, prevname, ldresult, bad) + le;
                File.AppendAllText(creport, data);

                sw.Stop();
                ImageProcessingInternalLogging.Info("{0:0000}", sw.ElapsedMilliseconds);
            }
        }

        public string ShowProblematicLines(List<int> lst)
        {
            // Null or empty gives an empty string. Otherwise each index is followed by a colon,
            // e.g. [3, 17] gives 3:17:, which keeps the list inside one CSV field.
            if (lst == null || lst.Count == 0)
                return "";

            string toReturn = "";
            foreach (var i in lst)
            {
                toReturn += string.Format("{0}:", i);
            }
            return toReturn;
        }

        /// <summary>
        /// Returns the indices, in ascending order, whose value is at or above the threshold.
        /// </summary>
        public List<int> IdentifyPeaks(double[] src, double threshold)
        {
            List<int> nl = new List<int>();
            int n = src.Length;
            for (int k = 0; k < n; k++)
            {
                if (src[k] >= threshold)
                {
                    nl.Add(k);
                }
            }
            return nl;
        }

        /// <summary>
        /// Absolute backward difference; the first element has no predecessor and gets 0. Example:
        /// 0.9, 0.9, 0.5 gives 0, 0, 0.4.
        /// </summary>
        public double[] Diff(double[] src)
        {
            int N = src.Length;
            double[] r = new double[N];
            for (int k = 0; k < N; k++)
            {
                double x1 = src[k];
                double x0 = 0;
                if (k == 0)
                {
                    x0 = x1;
                }
                else
                {
                    x0 = src[k - 1];
                }
                r[k] = Math.Abs(x0 - x1);
            }
            return r;
        }

        /// <summary>
        /// Each output is a weighted mean of the neighbours within kernelRadius, weighted by
        /// exp(-(e²/(2σs²) + d²/(2σv²))), where e is the offset and d the value difference from the
        /// centre. Neighbours across a large step count little, so steps survive while small
        /// ripples are averaged. Only src is read, never earlier outputs.
        /// </summary>
        public double[] BilateralFilter1D(double[] src, double sigmaValues, double sigmaSpatial, int kernelRadius = 5)
        {
            int N = src.Length;
            double[] r = new double[N];
            for (int k = 0; k < N; k++)
            {
                double infP1 = 2 * sigmaSpatial * sigmaSpatial;
                double infP2 = 2 * sigmaValues * sigmaValues;

                double q1 = 1 / infP1;
                double q2 = 1 / infP2;

                // The window is clipped to the array: ke becomes k when k < radius, so it starts
                // at 0, and kl becomes N-1-k near the end, so it stops at N-1.
                int ke = kernelRadius;
                if (k < kernelRadius)
                {
                    ke -= (kernelRadius - k);
                }

                int kl = kernelRadius;
                if (k >= N - kernelRadius)
                {
                    kl -= (1 + kernelRadius - (N - k));
                }

                // bilateral filter
                double C = 0;
                double v = 0;
                int pos = k;
                double x0 = src[pos];
                for (int e = -ke; e <= kl; e++)
                {
                    double w = src[pos + e];
                    double l2 = w - x0;
                    double l = l2 * l2;
                    int r2 = e * e;

                    double ft = (double)Math.Exp(- (q1 * r2 + q2 * l));
                    v += w * ft;
                    C += ft;
                }
                // For nonzero sigmas the centre weight is exp(0) = 1, so C is at least 1.
                v *= 1 / C;

                r[pos] = v;
            }

            return r;
        }
    }

    public class LateralDisplacementCheckingResult
    {
        /// <summary>
        /// The defaults give a non-null empty line list and false, which callers receive on early
        /// returns.
        /// </summary>
        public LateralDisplacementCheckingResult()
        {
            this.Lines = new List<int>();
            this.IsLateralDisplacementPresent = false;
        }

        public List<int> Lines;
        public bool IsLateralDisplacementPresent;
    }

    /// <summary>
    /// Holds the tuning values that CheckMiniImageForLateralDisplacement reads: the peak threshold,
    /// the kernel radius, the spatial and range widths from which the filter sigmas are derived,
    /// and whether to distort the image first.
    /// </summary>
    public class LateralDisplacementSettings
    {
        public double LD_threshold { get; set; }
        public int LD_spacialKernelRadius { get; set; }
        public double LD_spacialFilterWidth { get; set; }
        public double LD_rangeFilterWidth { get; set; }

        public bool LD_simulation { get; set; }
    }
}
