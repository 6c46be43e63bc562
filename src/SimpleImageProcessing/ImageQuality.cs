/*
 * Computes quality scores for an Img (contrast, brightness, focus and signal/noise), saves and
 * restores them as INI text, and runs a per-image lateral displacement check that appends the
 * scores to a CSV report. The measure methods work on a clone. They bring Gray16 data down to the
 * 8-bit range, build a Histogram, and turn its mean and variance into scaled scores through
 * CombineTwoValuesFrom01RangeToSimilarityIndex, each compared against a fixed target.
 * ShowInfoAsINI and LoadFromFile use the same section and key names, so each can read what the
 * other writes. CheckMiniImageForLateralDisplacement loads the current and previous image files,
 * scores the current one, and passes both to LateralDisplacementChecking for the row-by-row
 * comparison.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Common.Logging;

namespace Common.SimpleImageProcessing
{
    public class ImageQuality
    {
        /// <summary>
        /// Formats the size as width x height, e.g. 1024x768; the two fields are filled by the
        /// measure methods or by LoadFromFile.
        /// </summary>
        public string Size { get { return string.Format("{0}x{1}", Width, Height); } }

        public int Width;
        public int Height;
        public double contrast;
        public double brightness;
        public double focus;
        public double signal_noise;
        public Histogram H;

        /// <summary>
        /// Delegates to the debug variant with no temp files, so the result also includes the
        /// downscale, focus and signal/noise steps.
        /// </summary>
        public static ImageQuality MeasureFromImage(Img img1)
        {
            return MeasureFromImageDebug(img1);
        }

        /// <summary>
        /// Fills only size, contrast, brightness and the histogram, leaving focus and signal_noise
        /// at 0; there is no downscale, and the four optional arguments go to Histogram.CreateEx
        /// unchanged.
        /// </summary>
        public static ImageQuality MeasureCBFromImage(Img img1, double percFirst = 0.0, double percLast = 0.0, int blackLevel = 0, int whiteLevel = 255)
        {
            Img img = img1.Clone();

            // Dividing 16-bit values by 256 maps 0..65535 to about 0..256, and relabelling the
            // image as Gray8 lets the histogram treat it as 8-bit; only the clone is changed,
            // since Clone copies the pixel buffer.
            if (img1.Bits == Bitness.Gray16)
            {
                ImgMath.Div(img, 256);
                img.Bits = Bitness.Gray8;
            }

            Histogram hist = Histogram.CreateEx(img, percFirst, percLast, blackLevel, whiteLevel);
            ImageQuality a = new ImageQuality();
            // Dividing by 255 puts an 8-bit mean into 0..1 before it is compared with its target.
            double mean = hist.mean / 255.0;
            double var = hist.variance / 255.0;

            a.Width = img.width;
            a.Height = img.height;

            // Targets for the similarity index: brightness scores highest when mean/255 is near
            // 0.5, and contrast when variance/255 is near 0.1666; the peak sits slightly above
            // each target, at sqrt(target² + 0.01).
            double useNormalCorrectionToBeZeroInFirstEquation = 0.5;
            double useNormalCorrectionToBeOneInFirstEquation = 0.1666;

            // Example: var/255 = 0.1943 against 0.1666 gives
            // 2*0.1943*0.1666/(0.03775+0.02776+0.01) ≈ 0.857, so contrast ≈ 85.7.
            a.contrast = 100.0 * CombineTwoValuesFrom01RangeToSimilarityIndex(var, useNormalCorrectionToBeOneInFirstEquation);
            a.brightness = 100.0 * CombineTwoValuesFrom01RangeToSimilarityIndex(mean, useNormalCorrectionToBeZeroInFirstEquation);
            a.H = hist;

            return a;
        }

        public static ImageQuality MeasureFromImageDebug(Img img1, string tmpfile1 = null, string tmpfile2 = null, string tmpfile3 = null)
        {
            Img img = img1.Clone();
            // Images wider than 1024 or taller than 884 go through ImgGeometry.Resize with 1024
            // first, so the reported Width and Height are those of the working copy, not of img1.
            if (img.width > 1024 || img.height > 884)
            {
                ImgGeometry.Resize(img, 1024);
            }
            if (img.Bits == Bitness.Gray16)
            {
                ImgMath.Div(img, 256);
                img.Bits = Bitness.Gray8;
            }

            Histogram hist = Histogram.Create(img);
            ImageQuality a = new ImageQuality();

            double mean = hist.mean / 255.0;
            double var = hist.variance / 255.0;

            a.Width = img.width;
            a.Height = img.height;

            double useNormalCorrectionToBeZeroInFirstEquation = 0.5;
            double useNormalCorrectionToBeOneInFirstEquation = 0.1666;
            a.contrast = 100.0 * CombineTwoValuesFrom01RangeToSimilarityIndex(var, useNormalCorrectionToBeOneInFirstEquation);
            a.brightness = 100.0 * CombineTwoValuesFrom01RangeToSimilarityIndex(mean, useNormalCorrectionToBeZeroInFirstEquation);

            // Focus
            float shiftstd1 = 3;
            // Two blurs of nearly equal width (3 and 3.1) are subtracted, and the absolute
            // difference is halved; flat regions give no difference, so the variance of this
            // difference image serves as the focus measure.
            float shiftstd2 = 3.1f;
            Img b1 = ImgFilter.Blur(img.Clone(), shiftstd1);
            Img b2 = ImgFilter.Blur(img.Clone(), shiftstd2);
            Img diff = ImgMath.Div(ImgMath.Abs(b1 - b2), 2);
            Histogram diffHist = Histogram.Create(diff);
            double diffVar = diffHist.variance / 255.0;
            // The focus target is tiny, so the index stays small and 30000 rescales it: at diffVar
            // = 0.004 the index is 0.000032/0.010032 ≈ 0.00319, giving focus ≈ 95.7.
            double useNormalCorrectionToBeOneInFocusEquation = 1.0 / 250;

            a.focus = 30000.0 * CombineTwoValuesFrom01RangeToSimilarityIndex(diffVar, useNormalCorrectionToBeOneInFocusEquation);

            // Signal/Noise
            Img smooth = ImgProofOfConcepts.Median(img.Clone(), 1);
            // Compares the radius-1 median-smoothed copy with the working image through
            // ImgStatistics.Ssim and scales the result by 100; when tmpfile1 is given, the
            // smoothed copy is also saved there.
            float st1 = ImgStatistics.Ssim(smooth, img);
            if (tmpfile1 != null) ImgFormatExporter.Save(smooth, tmpfile1);
            a.signal_noise = 100 * st1;

            a.H = hist;
            return a;
        }

        /// <summary>
        /// Rebuilds the scores from an INI file in the layout ShowInfoAsINI writes. The histogram
        /// gets only its summary fields and no bin data, and the doubles carry only the three
        /// decimals they were saved with.
        /// </summary>
        public static ImageQuality LoadFromFile(string filenameINI)
        {
            var metadata = MetaData.CreateFromStringINI(File.ReadAllText(filenameINI));
            var q = new ImageQuality()
            {
                brightness = metadata.GetItemDouble("Quality", "Brightness"), 
                contrast = metadata.GetItemDouble("Quality", "Contrast"),
                focus = metadata.GetItemDouble("Quality", "Focus"),
                signal_noise = metadata.GetItemDouble("Quality", "SignalNoise"),

                Width = metadata.GetItemInt("Image", "Width"),
                Height = metadata.GetItemInt("Image", "Height"),
                H = new Histogram()
                {
                        first = metadata.GetItemInt("Histogram", "First"),
                        last = metadata.GetItemInt("Histogram", "Last"),
                        black = metadata.GetItemInt("Histogram", "BlackClamp"),
                        white = metadata.GetItemInt("Histogram", "WhiteClamp"),
                        mean = metadata.GetItemDouble("Histogram", "Mean"),
                        variance = metadata.GetItemDouble("Histogram", "Var"),
                        data = null
                }
            };
            return q;
        }

        /// <summary>
        /// Returns 2xy/(x²+y²+0.01). It is symmetric and is 0 when either input is 0. For a fixed y
        /// it is largest at x = sqrt(y²+0.01), where it equals y/x, just under 1. Example: x = y =
        /// 0.5 gives 0.5/0.51 ≈ 0.98.
        /// </summary>
        public static double CombineTwoValuesFrom01RangeToSimilarityIndex(double x01, double y01)
        {
            double contrastThreshold = 0.01;
            return 2 * x01 * y01 / (x01 * x01 + y01 * y01 + contrastThreshold);
        }

        private static double From1to0inX01(double x01, double p)
        {
            double x = 1 - Math.Pow(1.0 - Math.Pow(-x01 + 1, p), 1.0 / p);
            return x;
        }

        /// <summary>
        /// Writes the sections and keys that LoadFromFile reads back, with doubles rounded to three
        /// decimals (F3); the histogram field must be set, because every histogram key reads from
        /// it.
        /// </summary>
        public string ShowInfoAsINI()
        {
            MetaData md = new MetaData();
            md.SetItem("Image", "Width", Width);
            md.SetItem("Image", "Height", Height);
            md.SetItem("Histogram", "First", H.first);
            md.SetItem("Histogram", "Last", H.last);
            md.SetItem("Histogram", "BlackClamp", H.black);
            md.SetItem("Histogram", "WhiteClamp", H.white);
            md.SetItem("Histogram", "Mean",  H.mean.ToString("F3"));
            md.SetItem("Histogram", "Var", H.variance.ToString("F3"));
            md.SetItem("Quality", "Contrast", contrast.ToString("F3"));
            md.SetItem("Quality", "Brightness", brightness.ToString("F3"));
            md.SetItem("Quality", "Focus", focus.ToString("F3"));
            md.SetItem("Quality", "SignalNoise", signal_noise.ToString("F3"));
            return md.SerializeToINI();
        }

        /// <summary>
        /// Gives a readable multi-line form of the same values; here the histogram numbers are not
        /// rounded and the scores use two decimals.
        /// </summary>
        public string ShowInfo()
        {
            ImageQuality q = this;
            string le = Environment.NewLine;
            StringBuilder sb = new StringBuilder();
            sb.Append(string.Format("Histogram: ") + le);
            sb.Append(string.Format("  First: {0}", q.H.first) + le);
            sb.Append(string.Format("  Last: {0}", q.H.last) + le);
            sb.Append(string.Format("  BlackClamp: {0}", q.H.black) + le);
            sb.Append(string.Format("  WhiteClamp: {0}", q.H.white) + le);
            sb.Append(string.Format("  Mean: {0}", q.H.mean) + le);
            sb.Append(string.Format("  Var: {0}", q.H.variance) + le);
            sb.Append(string.Format("Quality: ") + le);
            sb.Append(string.Format("  Contrast(%): {0:0.00}", q.contrast) + le);
            sb.Append(string.Format("  Brightness(%): {0:0.00}", q.brightness) + le);
            sb.Append(string.Format("  Focus(%): {0:0.00}", q.focus) + le);
            sb.Append(string.Format("  SignalNoise(%): {0:0.00}", q.signal_noise) + le);
            return sb.ToString();
        }

        // Rozne

        public static LateralDisplacementCheckingResult CheckMiniImageForLateralDisplacement(string file, string file_prev, LateralDisplacementSettings lateralDisplacementSettings, string reportFile,
            int ithTry, int cut, int energy)
        {
            // Steps: derive the filter widths, make sure the output folder and report header
            // exist, load both images, optionally distort the current one, score it, compare its
            // rows with the previous image, drop hits near the top and bottom, and append one
            // report row. When file is missing, the method returns the default result before any
            // report row is written.
            LateralDisplacementCheckingResult result = new LateralDisplacementCheckingResult();

            var lds = lateralDisplacementSettings;

            double threshold = lds.LD_threshold;
            int spacialKernelRadius = lds.LD_spacialKernelRadius;
            double spacialFilterWidth = lds.LD_spacialFilterWidth;
            double rangeFilterWidth = lds.LD_rangeFilterWidth;
            bool simulationOfLateralDisplacement = lds.LD_simulation;

            // The spatial sigma spans the kernel: radius 5 with width 0.5 gives 0.5*11/2 = 2.75
            // rows; the range sigma is half the range width.
            double sigmaSpatial = spacialFilterWidth * (2 * spacialKernelRadius + 1) / 2;
            double sigmaValues = rangeFilterWidth / 2;

            string name = Path.GetFileNameWithoutExtension(file);
            string dir = Path.GetDirectoryName(file);

            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            string le = Environment.NewLine;
            // The header is written only when the report is new, so repeated calls append their
            // rows under one header.
            if (!File.Exists(reportFile))
            { 
                File.WriteAllText(reportFile, "cut, energy, lateral displacement,  lines, ContrastQ(%), BrightnessQ(%), Focus(%), SignalNoise(%), " + le);
            }

            Img I1 = null;
            Img I2 = null;
            // A missing previous file leaves the first image null, which later yields UNKNOWN
            // instead of a comparison.
            if (File.Exists(file_prev))
            {
                I1 = Img.Load(file_prev);
            }
            if (File.Exists(file))
            {
                I2 = Img.Load(file);
            }
            if (I2 == null)
            {
                return result;
            }

            // simulation
            if (simulationOfLateralDisplacement)
            {

                // Simulation replaces the loaded image with a distorted copy and saves it as
                // _sim-i<try>.jpg, so both the scoring and the comparison below use the distorted
                // image.
                ImageProcessingInternalLogging.Info("simulating lateral distortion!!");
                I2 = ImgDistortions.LateralDistortionImage(I2.Clone(), -1);
                ImgFormatExporter.Save(I2, Path.Combine(dir, name + string.Format("_sim-i{0}.jpg", ithTry)));
            }
            // end: simulation

            ImageQuality iq = MeasureFromImage(I2);
            // Saves the histogram picture next to the input as hist_<name>.png.
            ImgFormatExporter.Save(iq.H.MakeImage(), Path.Combine(dir, "hist_" + name + ".png"));

            string ldresult, bad;
            if ((I1 != null) && (I2 != null))
            {
                var cor = new LateralDisplacementChecking();

                // Builds the row profile, its absolute difference, a bilateral-smoothed version
                // and the difference of that; only the last one is thresholded, and all four go to
                // the xcmp_ CSV.
                double[] corr = cor.CorrelateLines(I1, I2);
                double[] corrd = cor.Diff(corr);
                double[] corrf = cor.BilateralFilter1D(corr, sigmaValues, sigmaSpatial, spacialKernelRadius);
                double[] corrfd = cor.Diff(corrf);

                List<int> badLines = cor.IdentifyPeaks(corrfd, threshold);

                cor.WriteArrayToCSV(Path.Combine(dir, "xcmp_" + name + string.Format("-i{0}.csv", ithTry)), corr, corrd, corrf, corrfd);

                // The PROBLEM verdict and the zbad_ copy follow the full list, before the margin
                // rows are removed below.
                ldresult = badLines.Count > 0 ? "PROBLEM" : "OK";
                bad = cor.ShowProblematicLines(badLines);
                if (badLines.Count > 0)
                {
                    ImgFormatExporter.Save(I2, Path.Combine(dir, "zbad_" + name + string.Format("-i{0}.jpg", ithTry)));
                }

                // vypuste okrajove
                List<int> toReturn = new List<int>();
                // Rows within 5% of the top or bottom are ignored. For height 480 the bounds are
                // 0.05*479 = 23.95 and 0.95*479 = 455.05, so rows 0..23 and 456..479 are dropped.
                double marginOfLinesToIgnore = 0.05;
                foreach (int ii in badLines)
                {
                    if (ii < marginOfLinesToIgnore * (I2.height - 1))
                        continue;
                    if (ii > (1-marginOfLinesToIgnore) * (I2.height - 1))
                        continue;
                    toReturn.Add(ii);
                }

                // vysledek
                result.IsLateralDisplacementPresent = toReturn.Count > 0;
                result.Lines = toReturn;
                if (result.IsLateralDisplacementPresent)
                    ImageProcessingInternalLogging.Warning("Image has lateral displacement!!!");
            }
            else
            {
                // With no previous image, the report says UNKNOWN with an empty line list, and the
                // result keeps its defaults.
                ldresult = "UNKNOWN";
                bad = "";
            }

            // Appends one CSV row per call: cut, energy, verdict, the colon-joined lines, then the
            // four scores.
            string report = string.Format("{0}, {1}, {2}, {3}, {4}, {5}, {6}, {7} ", cut, energy, ldresult, bad, iq.contrast, iq.brightness, iq.focus, iq.signal_noise) + le;
            File.AppendAllText(reportFile, report);

            return result;
        }
    }
}
