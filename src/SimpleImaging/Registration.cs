/*
 * Estimates the translation between two equally sized images. It runs one or more window-based
 * phase-correlation or TurboReg strategies and keeps a result that other strategies agree with.
 * Register and RegisterRobust blur both images, run the strategies in parallel and collect
 * RegistrationInfo results in a ConcurrentBag. The evaluate methods then look for a cluster of
 * successful shifts within a distance tolerance and pick the preferred strategy from it. The
 * per-strategy Register dispatcher calls the private window methods, most of which share
 * ComputeError to turn per-window estimates into an error value and a success flag.
 * ShiftOffsetStretchContrastInPlace is a standalone histogram-based contrast adjustment.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Threading.Tasks;

using BraroTec.Ppk.Imaging.ImageProcessing.CpuRegistration;
using BraroTec.Ppk.Imaging.StackProcessing.TurboReg;

namespace Common.SimpleImageProcessing
{

    /// <summary>
    /// Holds only static helpers and no instance state; its single static field is a lock object
    /// shared by every call in the process.
    /// </summary>
    public class RegistrationX
    {
        /// <summary>
        /// Shared by PrepareData and Register8Center, so concurrent calls of either method from
        /// different threads serialize on this one lock; Register4Center and Register5Center use
        /// their own local lock instead.
        /// </summary>
        static object locker = new object();

        /// <summary>
        /// Runs each confirmation strategy once on blurred images and returns the agreed result,
        /// with the pixel shift also scaled by pixelSize. Example: pixelSize 0.002 and a pixel
        /// shift of (10, -4) give ShiftInMeters (0.02, -0.008). The preferred strategy can only win
        /// if it is also in confirmationStrategies; otherwise selection falls back to FourCenter
        /// results.
        /// </summary>
        public static RegistrationInfo Register(Img referenceImage, Img newImage, double pixelSize, double pixelError, double filterPixelSize, Strategy prefferedStrategy, List<Strategy> confirmationStrategies, double strategiesMaxDifference)
        {
            ConcurrentBag<RegistrationInfo> results = new ConcurrentBag<RegistrationInfo>();

            var options = new ParallelOptions() { TaskScheduler = TaskScheduler.Default };
            // Both images are blurred before any strategy runs, so every strategy works on the
            // same smoothed inputs; filterPixelSize is narrowed to float for the filter.
            referenceImage = ImgFilter.Blur(referenceImage, (float)filterPixelSize);
            newImage = ImgFilter.Blur(newImage, (float)filterPixelSize);
            // Strategies run concurrently and finish in any order. ConcurrentBag lets the workers
            // add results without a lock, but the order of the resulting list is unspecified, and
            // that order decides which agreeing cluster the evaluation inspects first.
            Parallel.ForEach(confirmationStrategies, options, strategy =>
            {
                var result = Register(referenceImage, newImage, pixelError, strategy);
                ImageProcessingInternalLogging.Info(result.ToString());
                results.Add(result);
            });

            RegistrationInfo registrationProposal = GetBestRegistrationResult(prefferedStrategy, strategiesMaxDifference, results.ToList());
            if (registrationProposal.Successfull)
            {
                // Only a successful proposal gets a metric shift, with X and Y each scaled by the
                // same pixelSize.
                registrationProposal.ShiftInMeters = new PointF((float)pixelSize * registrationProposal.ShiftInPixels.X, (float)pixelSize * registrationProposal.ShiftInPixels.Y);
            }
            else
            {
                // On failure the messages of all strategies are joined with newlines so the caller
                // sees why each attempt failed. Aggregate without a seed throws
                // InvalidOperationException on an empty sequence, which is what an empty
                // confirmationStrategies list produces.
                registrationProposal.Message = results.Select(x => x.Message).Aggregate((current, next) => current + Environment.NewLine + next);
            }

            return registrationProposal;
        }

        /// <summary>
        /// Wraps EvaluateRegistrationResults so callers never receive null. When no agreeing
        /// cluster is found, an unsuccessful result with Strategy.None is returned instead, and
        /// whichever result is chosen is logged.
        /// </summary>
        public static RegistrationInfo GetBestRegistrationResult(Strategy prefferedStrategy, double strategiesMaxDifference, List<RegistrationInfo> results)
        {
            RegistrationInfo registrationProposal = EvaluateRegistrationResults(results, strategiesMaxDifference, prefferedStrategy);
            if (null == registrationProposal)
            {
                registrationProposal = new RegistrationInfo(Strategy.None) { Successfull = false };
            }

            ImageProcessingInternalLogging.Info(string.Format("Used registration: {0}", registrationProposal.ToString()));
            return registrationProposal;
        }

        /// <summary>
        /// Same null-to-failure wrapping as GetBestRegistrationResult, but it delegates to the
        /// robust evaluation, which also drops results whose Confidence is below minConfidence.
        /// </summary>
        public static RegistrationInfo GetBestRegistrationResultRobust(Strategy prefferedStrategy, double strategiesMaxDifference, List<RegistrationInfo> results, float minConfidence)
        {
            RegistrationInfo registrationProposal = EvaluateRegistrationResultsRobust(results, strategiesMaxDifference, prefferedStrategy, minConfidence);
            if (null == registrationProposal)
            {
                registrationProposal = new RegistrationInfo(Strategy.None) { Successfull = false };
            }

            ImageProcessingInternalLogging.Info(string.Format("Used registration: {0}", registrationProposal.ToString()));
            return registrationProposal;
        }

        /// <summary>
        /// Works like Register, but tries each confirmation strategy on three versions of the
        /// images (unchanged, edge map and Sobel gradient magnitude) and scores every shift by the
        /// SSIM of the overlapping image parts. Example: two confirmation strategies produce six
        /// registrations. Results below minConfidence are excluded before the agreement check.
        /// </summary>
        public static RegistrationInfo RegisterRobust(Img referenceImage, Img newImage, double pixelSize, double pixelError, double filterPixelSize, Strategy prefferedStrategy, List<Strategy> confirmationStrategies, double strategiesMaxDifference, float minConfidence)
        {
            ConcurrentBag<RegistrationInfo> results = new ConcurrentBag<RegistrationInfo>();
            var options = new ParallelOptions() { TaskScheduler = TaskScheduler.Default };

            List<Tuple<Strategy, PreprocessingType>> allStrategies = new List<Tuple<Strategy, PreprocessingType>>();
            Dictionary<PreprocessingType, Tuple<Img, Img>> preprocessed = new Dictionary<PreprocessingType, Tuple<Img, Img>>();

            // The two blurs run in parallel and write back into the captured parameters. WaitAll
            // must finish before the preprocessing tasks below read those variables, or they could
            // see the unblurred images.
            List<Task> tasks = new List<Task>()
            {
                Task.Run(() => referenceImage = ImgFilter.Blur(referenceImage, (float)filterPixelSize)),
                Task.Run(() => newImage = ImgFilter.Blur(newImage, (float)filterPixelSize)),
            };
            Task.WaitAll(tasks.ToArray());

            // The task list is reused, with one preprocessing task per type, and each task stores
            // its image pair in the dictionary under the shared lock.
            tasks.Clear();
            tasks.Add(Task.Run(() => PrepareData(referenceImage, newImage, preprocessed, PreprocessingType.Edges)));
            tasks.Add(Task.Run(() => PrepareData(referenceImage, newImage, preprocessed, PreprocessingType.Gradients)));
            tasks.Add(Task.Run(() => PrepareData(referenceImage, newImage, preprocessed, PreprocessingType.None)));

            // This list is built while the preprocessing tasks run, and every strategy is paired
            // with all three preprocessing types.
            foreach (Strategy strategy in confirmationStrategies)
            {
                allStrategies.Add(Tuple.Create(strategy, PreprocessingType.None));
                allStrategies.Add(Tuple.Create(strategy, PreprocessingType.Edges));
                allStrategies.Add(Tuple.Create(strategy, PreprocessingType.Gradients));
            }

            // The dictionary must be complete before the parallel loop indexes it by preprocessing
            // type; a missing key would make the lookup throw KeyNotFoundException.
            Task.WaitAll(tasks.ToArray());

            Parallel.ForEach(allStrategies, options, strategy =>
            {
                // Item1 holds the preprocessed reference image and Item2 the preprocessed new
                // image, in the order PrepareData stores them.
                var inputReference = preprocessed[strategy.Item2].Item1;
                var inputNew = preprocessed[strategy.Item2].Item2;

                var result = Register(inputReference, inputNew, pixelError, strategy.Item1);
                // Confidence is measured on the blurred images without preprocessing. Results from
                // all three preprocessing types are therefore scored on the same inputs, even
                // though each was registered on different data.
                result.Confidence = EvaluateCommonSubPartsSSIM(referenceImage, newImage, result.ShiftInPixels);
                result.PreprocessingType = strategy.Item2;
                ImageProcessingInternalLogging.Info(result.ToString());
                results.Add(result);
            });

            // Selection, the metric conversion and the failure message below follow the same rules
            // as in Register.
            RegistrationInfo registrationProposal = GetBestRegistrationResultRobust(prefferedStrategy, strategiesMaxDifference, results.ToList(), minConfidence);
            if (registrationProposal.Successfull)
            {
                registrationProposal.ShiftInMeters = new PointF((float)pixelSize * registrationProposal.ShiftInPixels.X, (float)pixelSize * registrationProposal.ShiftInPixels.Y);
            }
            else
            {
                registrationProposal.Message = results.Select(x => x.Message).Aggregate((current, next) => current + Environment.NewLine + next);
            }

            return registrationProposal;
        }

        /// <summary>
        /// Both preprocessing calls run outside the lock, so the image work for different types
        /// overlaps; only the dictionary insert is serialized, because Dictionary does not support
        /// concurrent writes. Each type may be prepared only once, since Add throws on a duplicate
        /// key.
        /// </summary>
        private static void PrepareData(Img referenceImage, Img newImage, Dictionary<PreprocessingType, Tuple<Img, Img>> preprocessed, PreprocessingType preprocessingType)
        {
            Img inputReference = Preprocess(referenceImage, preprocessingType);
            Img inputNew = Preprocess(newImage, preprocessingType);
            lock (locker)
            {
                preprocessed.Add(preprocessingType, Tuple.Create(inputReference, inputNew));
            }
        }

        /// <summary>
        /// Scores a candidate shift by cropping both images to their shared part after the shift
        /// and returning the mean SSIM of those crops. The areas are built from the reference
        /// image's size only, so both images are expected to have the same dimensions.
        /// </summary>
        public static float EvaluateCommonSubPartsSSIM(Img imgRef, Img imgTest, PointF shiftInPixels)
        {
            int width = imgRef.width;
            int height = imgRef.height;

            // Adding 0.5 and casting rounds positive shifts to the nearest integer (2.6 becomes
            // 3). Negative shifts are truncated toward zero instead, so -1.3 becomes -0.8 and then
            // 0.
            int shiftX = (int)(shiftInPixels.X + 0.5);
            int shiftY = (int)(shiftInPixels.Y + 0.5);

            var refArea = new ImageArea(width, height);
            var testArea = new ImageArea(width, height);

            // The two areas are cropped by opposite shifts: for a rounded shift of (3, -2), the
            // reference area uses (3, -2) and the test area uses (-3, 2).
            var refFinal = ImageArea.ShiftAndCrop(refArea, shiftX, shiftY);
            var testFinal = ImageArea.ShiftAndCrop(testArea, -shiftX, -shiftY);

            // SubImage receives clones, so imgRef and imgTest themselves are not passed to the
            // cropping call.
            Img referenceSubImage = ImgGeometry.SubImage(imgRef.Clone(), refFinal);
            Img newSubImage = ImgGeometry.SubImage(imgTest.Clone(), testFinal);

            // A fixed 2-pixel blur is applied to both crops before comparison, independent of the
            // filterPixelSize used earlier.
            ImgFilter.Blur(referenceSubImage, 2f);
            ImgFilter.Blur(newSubImage, 2f);

            // 0.01 and 0.03 are passed as the usual SSIM stabilising constants; only the scalar
            // score is returned and the per-pixel map is discarded.
            float result = ImgStatistics.SsimMapFast(referenceSubImage, newSubImage, out var map, 0.01f, 0.03f);
            return result;
        }

        /// <summary>
        /// Returns a result from the first cluster, in list order, that contains at least one other
        /// agreeing successful result and that includes the preferred strategy or, failing that,
        /// FourCenter. Clusters lacking both are skipped, and null means no qualifying cluster
        /// exists. Example: shifts A=(1,1), B=(1.5,1) and C=(9,9) with tolerance 1 give the cluster
        /// {A,B} for A; if B has the preferred strategy, B is returned.
        /// </summary>
        public static RegistrationInfo EvaluateRegistrationResults(List<RegistrationInfo> registrationResults, double maxInterMethodDifference, Strategy prefferedStrategy)
        {
            // successfulResults is a deferred query and is enumerated again for every outer
            // result, so the work grows with the square of the number of results.
            var successfulResults = registrationResults.Where(x => x.Successfull);
            foreach (var result in successfulResults)
            {
                // Each candidate cluster includes the outer result itself, so Count() > 1 means at
                // least one other method agrees with it.
                var withinTolerance = successfulResults.Where(x => AreWithinTolerance(result.ShiftInPixels, x.ShiftInPixels, maxInterMethodDifference));
                if (withinTolerance.Count() > 1)
                {
                    if (withinTolerance.Any(x => x.Strategy == prefferedStrategy))
                    {
                        return GetBestResult(prefferedStrategy, withinTolerance);
                    }
                    else if (withinTolerance.Any(x => x.Strategy == Strategy.FourCenter))
                    {
                        return GetBestResult(Strategy.FourCenter, withinTolerance);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Uses the same clustering as EvaluateRegistrationResults with two differences: results
        /// below minConfidence are dropped first, and SingleCenter is a third fallback after the
        /// preferred strategy and FourCenter.
        /// </summary>
        public static RegistrationInfo EvaluateRegistrationResultsRobust(List<RegistrationInfo> registrationResults, double maxInterMethodDifference, Strategy prefferedStrategy, float minConfidence)
        {
            var successfulResults = registrationResults.Where(x => x.Successfull && x.Confidence >= minConfidence);
            foreach (var result in successfulResults)
            {
                var withinTolerance = successfulResults.Where(x => AreWithinTolerance(result.ShiftInPixels, x.ShiftInPixels, maxInterMethodDifference));
                if (withinTolerance.Count() > 1)
                {
                    if (withinTolerance.Any(x => x.Strategy == prefferedStrategy))
                    {
                        return GetBestResult(prefferedStrategy, withinTolerance);
                    }
                    else if (withinTolerance.Any(x => x.Strategy == Strategy.FourCenter))
                    {
                        return GetBestResult(Strategy.FourCenter, withinTolerance);
                    }
                    else if (withinTolerance.Any(x => x.Strategy == Strategy.SingleCenter))
                    {
                        return GetBestResult(Strategy.SingleCenter, withinTolerance);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Among the cluster members of the given strategy, picks the one with the highest
        /// Confidence; on ties the first in enumeration order wins. Callers pass only a strategy
        /// they have checked is present, because Max throws on an empty sequence.
        /// </summary>
        private static RegistrationInfo GetBestResult(Strategy prefferedStrategy, IEnumerable<RegistrationInfo> withinTolerance)
        {
            var preferred = withinTolerance.Where(x => x.Strategy == prefferedStrategy);
            double maxConfidence = preferred.Max(x => x.Confidence);
            return preferred.First(x => x.Confidence == maxConfidence);
        }

        /// <summary>
        /// Euclidean distance test with an inclusive bound. Example: (1,1) and (4,5) are exactly 5
        /// apart and pass with a tolerance of 5.
        /// </summary>
        public static bool AreWithinTolerance(PointF first, PointF second, double tolerance)
        {
            double dist = Math.Sqrt(Math.Pow(first.X - second.X, 2) +
                                    Math.Pow(first.Y - second.Y, 2));
            return dist <= tolerance;
        }

        // method computes the shifts between given images - needed for the registration.
        // determines the best configuration of subwindows needed to compute the images shift.
        // two images can be of different sizes but will be processed in the middle
        //
        // returns the found shifts (== the additional needed input TargetImage.Width and TargetImage.Heigh)
        public static RegistrationInfo Register(Img referenceImage, Img newImage, double pixelError, Strategy strategy)
        {
            // Both checks run before dispatch, so every strategy can rely on two non-null images
            // of identical width and height; these exceptions are not caught here.
            if (null == referenceImage || null == newImage)
            {
                throw new ArgumentNullException("Registration - one of the images is null");
            }
            if (referenceImage.width != newImage.width || referenceImage.height != newImage.height)
            {
                throw new Exception("Images sizes do not match.");
            }

            RegistrationInfo result = new RegistrationInfo(Strategy.None);

            // Each strategy method catches exceptions inside its body and returns a result, so
            // only a strategy not listed here, such as Strategy.None, makes this switch throw.
            switch (strategy)
            {
                case Strategy.SingleCenter:
                    result = RegisterSingleCenter(referenceImage, newImage, pixelError);
                    break;
                case Strategy.EightCenter:
                    result = Register8Center(referenceImage, newImage, pixelError);
                    break;
                case Strategy.FiveCenter:
                    result = Register5Center(referenceImage, newImage, pixelError);
                    break;
                case Strategy.FourCenter:
                    result = Register4Center(referenceImage, newImage, pixelError);
                    break;
                case Strategy.Direct:
                    result = RegisterDirect(referenceImage, newImage, pixelError);
                    break;
                case Strategy.Turbo:
                    result = RegisterTurbo(referenceImage, newImage, pixelError);
                    break;
                default:
                    throw new NotImplementedException("This strategy has not been implemented yet");
            }
            return result;
        }

        /// <summary>
        /// PreprocessingType.None, like any unlisted value, returns the same instance unchanged.
        /// Edges and Gradients work on a clone and return another image, so the blurred input is
        /// only read by those calls.
        /// </summary>
        private static Img Preprocess(Img input, PreprocessingType preprocessingType)
        {
            switch (preprocessingType)
            {
                case PreprocessingType.Edges:
                    return ImgProcessing.Edges(input.Clone(), 1f, 1.1f);
                case PreprocessingType.Gradients:
                    Img gradMag;
                    // Sobel delivers the gradient magnitude through its out parameter, which is
                    // then scaled by 1 and offset by 100 before being returned.
                    ImgFilter.Sobel(input.Clone(), out gradMag);
                    ImgMath.ScaleAndAddValue(gradMag, 1f, 100f);
                    return gradMag;
                default:
                    return input;
            }
        }

        /// <summary>
        /// Gives the total length needed for a row of equal power-of-two windows plus a margin on
        /// both ends. Example: power 9, offset 64 and 3 areas give 3*512 + 128 = 1664.
        /// </summary>
        private static double ComputeNeededSpace(int power, int offset, int areas)
        {
            return areas * Math.Pow(2, power) + 2 * offset;
        }

        // display images are preffered to be either 512x512 / 1024x1024 or 2048x2048, so look for the sizes in this format
        private static RegistrationInfo Register8Center(Img referenceImage, Img newImage, double pixelerror)
        {
            RegistrationInfo result = new RegistrationInfo(Strategy.EightCenter);
            try
            {
                int minImgSize = Math.Min(referenceImage.width, referenceImage.height);
                int size = 12; // power - defines the size of the window - 2^12 = 4096

                // 64 pixels from image sides, 3 subwindows between the sides
                double neededSpace = ComputeNeededSpace(size, 64, 3);
                // Starting from 2^12, the power is lowered until three windows plus the two
                // 64-pixel margins fit into the shorter side. Example: for a 2048x2048 image,
                // power 10 needs 3200, so power 9 is used and needs 1664.
                while (neededSpace > minImgSize)
                {
                    size--;
                    neededSpace = ComputeNeededSpace(size, 64, 3);
                }

                int windowSize = (int)Math.Pow(2, size);
                // Space left beyond the needed length is split into two equal gaps between the
                // window columns, and likewise between the rows, using width for X and height for
                // Y. Example: a width of 2048 with 1664 needed gives middleX 192, so columns start
                // at 64, 768 and 1472, and the last window ends at 1984.
                int middleX = (int)((referenceImage.width - neededSpace) / 2);
                int middleY = (int)((referenceImage.height - neededSpace) / 2);

                // Eight windows laid out as a 3x3 grid without the centre cell: a top row of
                // three, the left and right middle cells, and a bottom row of three.
                List<ImageArea> subwindows = new List<ImageArea>
                {
                    ImageArea.CreateX1Y1WidthHeight(64, 64, windowSize, windowSize),

                    ImageArea.CreateX1Y1WidthHeight(64 + windowSize + middleX, 64, windowSize, windowSize),
                    ImageArea.CreateX1Y1WidthHeight(64 + 2 * windowSize + 2 * middleX, 64, windowSize, windowSize),
                    ImageArea.CreateX1Y1WidthHeight(64, 64 + windowSize + middleY, windowSize, windowSize),
                    ImageArea.CreateX1Y1WidthHeight(64 + 2 * windowSize + 2 * middleX, 64 + windowSize + middleY, windowSize, windowSize),
                    ImageArea.CreateX1Y1WidthHeight(64, 64 + 2 * windowSize + 2 * middleY, windowSize, windowSize),
                    ImageArea.CreateX1Y1WidthHeight(64 + windowSize + middleX, 64 + 2 * windowSize + 2 * middleY, windowSize, windowSize),
                    ImageArea.CreateX1Y1WidthHeight(64 + 2 * windowSize + 2 * middleX, 64 + 2 * windowSize + 2 * middleY, windowSize, windowSize)
                };

                List<List<Peak<float>>> shifts = new List<List<Peak<float>>>();
                var options = new ParallelOptions() { TaskScheduler = TaskScheduler.Default };
                // Each window is correlated independently on fresh clones, and its peak list is
                // appended under the static lock. The order of the lists in shifts therefore does
                // not follow window order.
                Parallel.ForEach(subwindows, options, subwindow =>
                {
                    Img referenceSubImage = ImgGeometry.SubImage(referenceImage.Clone(), subwindow);
                    Img newSubImage = ImgGeometry.SubImage(newImage.Clone(), subwindow);

                    List<Peak<float>> shift = ImgFftCommon.GetBestCorrelationPoints(referenceSubImage, newSubImage);
                    lock (locker)
                    {
                        shifts.Add(shift);
                    }
                });

                // Peaks from all windows are pooled and X and Y are sorted separately. The chosen
                // point is thus a per-axis median whose X and Y may come from different peaks;
                // with 32 pooled values, index 16 of each sorted list is used.
                List<float> xs = shifts.SelectMany(x => x.Select(y => y.Location.X)).OrderBy(x => x).ToList();
                List<float> ys = shifts.SelectMany(x => x.Select(y => y.Location.Y)).OrderBy(x => x).ToList();

                var point = new PointF(xs[xs.Count / 2], ys[ys.Count / 2]);

                result.ShiftInPixels = point;
                // Success is decided only inside ComputeError, which also sets Error and Message
                // from the per-window spread.
                ComputeError(pixelerror, result, shifts);
            }
            catch (Exception ex)
            {
                // Any exception is logged and swallowed, and the partly filled result is returned;
                // ComputeError is the last step, so a failure before it leaves Successfull
                // untouched.
                ImageProcessingInternalLogging.ErrorEx(ex, "Register8Center - Exception");
            }
            return result;
        }

        private static RegistrationInfo Register4Center(Img referenceImage, Img newImage, double pixelerror)
        {
            RegistrationInfo result = new RegistrationInfo(Strategy.FourCenter);
            try
            {
                int minImgSize = Math.Min(referenceImage.width, referenceImage.height);
                // Casting Math.Log to int truncates it, giving the largest power of two not above
                // the shorter side; if that window plus half of it does not fit, the window is
                // halved. Example: a side of 1000 gives 512 (512+256=768 fits), while a side of
                // 700 starts at 512, 768 exceeds 700, so 256 is used.
                int size = (int)Math.Log(minImgSize, 2);

                // find the biggest area possible for given image size
                double neededSpace = Math.Pow(2, size);
                int windowSize = (int)neededSpace;
                if (neededSpace + Math.Pow(2, size - 1) > minImgSize)
                {
                    windowSize = (int)(neededSpace / 2);
                }

                // Windows are inset from each corner by 5% of their size; for a 512 window that is
                // 25 pixels, so the right-hand windows start at width - 537.
                int offset = (int)(0.05 * windowSize);
                List<ImageArea> subwindows = new List<ImageArea>
                {
                    ImageArea.CreateX1Y1WidthHeight(offset, offset, windowSize, windowSize),
                    ImageArea.CreateX1Y1WidthHeight((referenceImage.width - offset - windowSize), offset, windowSize, windowSize),
                    ImageArea.CreateX1Y1WidthHeight(offset, referenceImage.height - offset - windowSize, windowSize, windowSize),
                    ImageArea.CreateX1Y1WidthHeight((referenceImage.width - offset - windowSize), referenceImage.height - offset - windowSize, windowSize, windowSize),
                };

                List<List<Peak<float>>> shifts = new List<List<Peak<float>>>();
                // This local lock, separate from the static locker, guards only this call's list.
                object locker = new object();
                var options = new ParallelOptions() { TaskScheduler = TaskScheduler.Default };
                Parallel.ForEach(subwindows, options, subwindow =>
                {
                    Img referenceSubImage = ImgGeometry.SubImage(referenceImage.Clone(), subwindow);
                    Img newSubImage = ImgGeometry.SubImage(newImage.Clone(), subwindow);

                    List<Peak<float>> shift = ImgFftCommon.GetBestCorrelationPoints(referenceSubImage, newSubImage);
                    lock (locker)
                    {
                        shifts.Add(shift);
                    }
                });

                List<float> xs = shifts.SelectMany(x => x.Select(y => y.Location.X)).OrderBy(x => x).ToList();
                List<float> ys = shifts.SelectMany(x => x.Select(y => y.Location.Y)).OrderBy(x => x).ToList();

                // take middle 4 resutls from 16 resutls and compute the average
                float sumX = 0;
                float sumY = 0;

                // count equals xs.Count. The loop sums the values at indices count/2-2 through
                // count/2+1 of each sorted axis, a mean of the four values around the median.
                // Example: 16 pooled values use indices 6 to 9. Fewer than 4 pooled values make
                // the indexing throw, which the catch below logs.
                int count = shifts.SelectMany(x => x).Count();
                for (int i = count / 2 - 2; i < count / 2 + 2; i++)
                {
                    sumX += xs[i];
                    sumY += ys[i];
                }
                var point = new PointF(sumX / 4, sumY / 4);

                result.ShiftInPixels = point;
                ComputeError(pixelerror, result, shifts);
            }
            catch (Exception ex)
            {
                ImageProcessingInternalLogging.ErrorEx(ex, "Register4Center - Exception");
            }
            return result;
        }

        // moved windows from short distance from the corners
        private static RegistrationInfo Register5Center(Img referenceImage, Img newImage, double pixelerror)
        {
            RegistrationInfo result = new RegistrationInfo(Strategy.FiveCenter);
            try
            {
                int minImgSize = Math.Min(referenceImage.width, referenceImage.height);
                // Window sizing and the 5% inset follow the same rule as in Register4Center.
                int size = (int)Math.Log(minImgSize, 2);

                // find the biggest area possible for given image size
                double neededSpace = Math.Pow(2, size);
                int windowSize = (int)neededSpace;
                if (neededSpace + Math.Pow(2, size - 1) > minImgSize)
                {
                    windowSize = (int)(neededSpace / 2);
                }

                int offset = (int)(0.05 * windowSize);
                // Uses the same four corner windows as Register4Center plus a fifth window centred
                // by integer halves of the leftover width and height.
                List<ImageArea> subwindows = new List<ImageArea>
                {
                    ImageArea.CreateX1Y1WidthHeight(offset, offset, windowSize, windowSize),
                    ImageArea.CreateX1Y1WidthHeight((referenceImage.width - offset - windowSize), offset, windowSize, windowSize),
                    ImageArea.CreateX1Y1WidthHeight(offset, referenceImage.height - offset - windowSize, windowSize, windowSize),
                    ImageArea.CreateX1Y1WidthHeight((referenceImage.width - offset - windowSize), referenceImage.height - offset - windowSize, windowSize, windowSize),
                    ImageArea.CreateX1Y1WidthHeight((referenceImage.width - windowSize)/2, (referenceImage.height - windowSize)/2, windowSize, windowSize),
                };

                List<List<Peak<float>>> shifts = new List<List<Peak<float>>>();
                object locker = new object();
                var options = new ParallelOptions() { TaskScheduler = TaskScheduler.Default };
                Parallel.ForEach(subwindows, options, subwindow =>
                {
                    Img referenceSubImage = ImgGeometry.SubImage(referenceImage.Clone(), subwindow);
                    Img newSubImage = ImgGeometry.SubImage(newImage.Clone(), subwindow);

                    List<Peak<float>> shift = ImgFftCommon.GetBestCorrelationPoints(referenceSubImage, newSubImage);
                    lock (locker)
                    {
                        shifts.Add(shift);
                    }
                });

                List<float> xs = shifts.SelectMany(x => x.Select(y => y.Location.X)).OrderBy(x => x).ToList();
                List<float> ys = shifts.SelectMany(x => x.Select(y => y.Location.Y)).OrderBy(x => x).ToList();

                // take 5 results and compute the average
                float sumX = 0;
                float sumY = 0;
                // The inclusive loop covers five indices, count/2-2 through count/2+2, around the
                // per-axis median. Example: 20 pooled values use indices 8 to 12; at least 5
                // pooled values are needed.
                for (int i = xs.Count / 2 - 2; i <= xs.Count / 2 + 2; i++)
                {
                    sumX += xs[i];
                    sumY += ys[i];
                }
                var point = new PointF(sumX / 5, sumY / 5);

                result.ShiftInPixels = point;
                ComputeError(pixelerror, result, shifts);
            }
            catch (Exception ex)
            {
                ImageProcessingInternalLogging.ErrorEx(ex, "Register5Center - Exception");
            }
            return result;
        }

        /// <summary>
        /// Computes the per-axis median of one window's peaks: for an even count the two middle
        /// values are averaged, and for an odd count both indices point at the same value. Example:
        /// X values 1, 2, 4 and 9 give (2+4)/2 = 3. An empty list makes the indexing throw.
        /// </summary>
        private static PointF ComputeMotionVector(List<Peak<float>> shifts)
        {
            List<float> xs = shifts.Select(y => y.Location.X).OrderBy(x => x).ToList();
            List<float> ys = shifts.Select(y => y.Location.Y).OrderBy(x => x).ToList();

            int count = shifts.Count;
            // mean value
            return new PointF((xs[(count - 1) / 2] + xs[count / 2]) / 2, (ys[(count - 1) / 2] + ys[count / 2]) / 2);
        }

        private static double ComputeDistance(PointF p1, PointF p2)
        {
            float dx = p2.X - p1.X;
            float dy = p2.Y - p1.Y;

            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Reduces each window's peaks to one motion vector, then measures their spread as the
        /// diagonal of their bounding box. Vectors farther than pixelerror from the chosen shift
        /// are dropped, but only if at least half of them, by integer division, remain. Success
        /// requires the spread to be strictly below pixelerror.
        /// </summary>
        private static void ComputeError(double pixelerror, RegistrationInfo info, List<List<Peak<float>>> shifts)
        {
            List<PointF> results = new List<PointF>();
            List<PointF> inTolerance = new List<PointF>();
            foreach (var shift in shifts)
            {
                results.Add(ComputeMotionVector(shift));
            }

            foreach (var result in results)
            {
                if (ComputeDistance(info.ShiftInPixels, result) <= pixelerror)
                {
                    inTolerance.Add(result);
                }
            }

            // Example: with 8 window vectors of which 5 are within tolerance, 5 >= 4, so only
            // those 5 are measured; with only 3 inside, all 8 are measured.
            if (inTolerance.Count >= results.Count / 2)
            {
                results = inTolerance;
            }

            float min_x = results.Min(x => x.X);
            float min_y = results.Min(x => x.Y);

            float max_x = results.Max(x => x.X);
            float max_y = results.Max(x => x.Y);

            // Example: vectors spanning X from 1.0 to 1.6 and Y from 2.0 to 2.8 give sqrt(0.36 +
            // 0.64) = 1.0, which fails a pixelerror of 1.0 because the test is strict.
            double error = Math.Sqrt((max_x - min_x) * (max_x - min_x) + (max_y - min_y) * (max_y - min_y));
            info.Error = error;

            // The message is filled in on success as well and reports the bounds negated; it is
            // only logged as a warning when the spread is too large.
            info.Message = string.Format("RegisterMultiCenter - Registration inconclusive - possible motion vectors differ from [X={0}, Y={1}] to [X={2}, Y={3}], actual used is [X={4}, Y={5}], difference is {6}, but tolerating only {7}", -min_x, -min_y, -max_x, -max_y, info.ShiftInPixels.X, info.ShiftInPixels.Y, error, pixelerror);
            if (error < pixelerror)
            {
                info.Successfull = true;
            }
            else
            {
                ImageProcessingInternalLogging.Warning(info.Message);
            }
        }

        // computes a shift of the images from two smallest possible subwindows on two opposite places
        private static RegistrationInfo RegisterSingleCenter(Img referenceImage, Img newImage, double pixelerror)
        {
            RegistrationInfo result = new RegistrationInfo(Strategy.SingleCenter);
            try
            {
                int minImgSize = Math.Min(referenceImage.width, referenceImage.height);
                // The shorter side is capped at 1024 and then mapped to a window size: sides under
                // 32 get 16, sides from 32 up to 511 are rounded down to a power of two (300 gives
                // 256, 64 gives 64), and any side of 512 or more gets 512.
                minImgSize = Math.Min(1024, minImgSize);

                // find the biggest area possible for given image size
                if (minImgSize < 32)
                {
                    minImgSize = 16;
                }
                else if (minImgSize < 64)
                {
                    minImgSize = 32;
                }
                else if (minImgSize < 128)
                {
                    minImgSize = 64;
                }
                else if (minImgSize < 256)
                {
                    minImgSize = 128;
                }
                else if (minImgSize < 512)
                {
                    minImgSize = 256;
                }
                else if (minImgSize <= 1024)
                {
                    minImgSize = 512;
                }

                // left side
                Img referenceSubImage = ImgGeometry.SubImage(referenceImage.Clone(), 0, referenceImage.height / 2 - minImgSize / 2, minImgSize, minImgSize);
                Img newSubImage = ImgGeometry.SubImage(newImage.Clone(), 0, newImage.height / 2 - minImgSize / 2, minImgSize, minImgSize);
                // Each side is registered by phase correlation directly, which yields one shift
                // per side rather than a list of peaks.
                PointF leftShift = ImgFftw.PhaseCorrelationW(referenceSubImage, newSubImage);

                // right side
                Img referenceSubImage2 = ImgGeometry.SubImage(referenceImage.Clone(), referenceImage.width - minImgSize, referenceImage.height / 2 - minImgSize / 2, minImgSize, minImgSize);
                Img newSubImage2 = ImgGeometry.SubImage(newImage.Clone(), newImage.width - minImgSize, newImage.height / 2 - minImgSize / 2, minImgSize, minImgSize);
                PointF rightShift = ImgFftw.PhaseCorrelationW(referenceSubImage2, newSubImage2);

                // compute the difference and comapre it to expected
                double error = Math.Sqrt((leftShift.X - rightShift.X) * (leftShift.X - rightShift.X) + (leftShift.Y - rightShift.Y) * (leftShift.Y - rightShift.Y));
                result.Error = error;

                // average of both sides
                result.ShiftInPixels = new PointF((leftShift.X + rightShift.X) / 2, (leftShift.Y + rightShift.Y) / 2);

                // Besides agreeing, every component of both side shifts must be below half the
                // window size. Only this upper bound is tested, so negative components always pass
                // that part of the check.
                if (error < pixelerror && leftShift.X < minImgSize / 2 && leftShift.Y < minImgSize / 2 && rightShift.X < minImgSize / 2 && rightShift.Y < minImgSize / 2)
                {
                    result.Successfull = true;
                }
                else
                {
                    ImageProcessingInternalLogging.Warning("RegisterSingleCenter - Registration ambiguity - left image part ({0:F1},{1:F1}), right image part ({2:F1}, {3:F1}), difference {4:F2}, but tollerating only {5:F2}", leftShift.X, leftShift.Y, rightShift.X, rightShift.Y, error, pixelerror);
                }
                // Message is set whether or not the registration succeeded.
                result.Message = result.ToString();
            }
            catch (Exception ex)
            {
                ImageProcessingInternalLogging.ErrorEx(ex, "RegisterSingleCenter - Exception");
            }
            return result;
        }

        // computes a shift of the images from a single subwindow in the image center
        private static RegistrationInfo RegisterDirect(Img referenceImage, Img newImage, double pixelerror)
        {
            RegistrationInfo result = new RegistrationInfo(Strategy.Direct);
            try
            {
                int minImgSize = Math.Min(referenceImage.width, referenceImage.height);
                // Window sizing matches RegisterSingleCenter, and here a single centred window is
                // correlated.
                minImgSize = Math.Min(1024, minImgSize);

                // find the biggest area possible for given image size
                if (minImgSize < 32)
                {
                    minImgSize = 16;
                }
                else if (minImgSize < 64)
                {
                    minImgSize = 32;
                }
                else if (minImgSize < 128)
                {
                    minImgSize = 64;
                }
                else if (minImgSize < 256)
                {
                    minImgSize = 128;
                }
                else if (minImgSize < 512)
                {
                    minImgSize = 256;
                }
                else if (minImgSize <= 1024)
                {
                    minImgSize = 512;
                }

                // center
                Img referenceSubImage = ImgGeometry.SubImage(referenceImage.Clone(), (referenceImage.width - minImgSize) / 2, (referenceImage.height - minImgSize) / 2, minImgSize, minImgSize);
                Img newSubImage = ImgGeometry.SubImage(newImage.Clone(), (newImage.width - minImgSize) / 2, (newImage.height - minImgSize) / 2, minImgSize, minImgSize);
                PointF shift = ImgFftw.PhaseCorrelationW(referenceSubImage, newSubImage);
                result.ShiftInPixels = new PointF(shift.X, shift.Y);

                // Success is set as soon as correlation returns. No error estimate is computed and
                // pixelerror is never read, so only an exception skips this step.
                result.Successfull = true;
                result.Message = result.ToString();
            }
            catch (Exception ex)
            {
                ImageProcessingInternalLogging.ErrorEx(ex, "RegisterDirect - Exception: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Remaps intensities so the histogram peak lands at targetMeanValueRatio of the 8-bit
        /// range. The wider side of the significant range is stretched to the distance between the
        /// target and the nearer range limit. Bins count as significant when they exceed
        /// maxClippingRatio times the peak count. Example: peak 100, significant range 40..200 and
        /// ratio 0.5 give target 128, targetHigh 127 and stretch 127/100 = 1.27, so 100 maps to 128
        /// and 200 to 255.
        /// </summary>
        public static void ShiftOffsetStretchContrastInPlace(Img image,
            float targetMeanValueRatio,
            float maxClippingRatio)
        {
            var histogram = ImgStatistics.Histogram256(image);
            int peakIndex = 0;
            long max = 0;
            // The peak search scans bins 0 to 254 and keeps the first highest bin on ties.
            for (int i = 0; i < 255; i++)
            {
                if (histogram[i] > max)
                {
                    max = histogram[i];
                    peakIndex = i;
                }
            }

            long clipping = (int)(maxClippingRatio * max);
            int minIndex = 0;
            int maxIndex = 255;
            // minIndex is the first bin from the low end whose count exceeds the clipping value;
            // if none does, it stays 0.
            for (int i = 0; i < 255; i++)
            {
                if (histogram[i] > clipping)
                {
                    minIndex = i;
                    break;
                }
            }
            // maxIndex is found by scanning down from bin 255 to bin 1; if no bin qualifies, it
            // stays 255.
            for (int i = 255; i > 0; i--)
            {
                if (histogram[i] > clipping)
                {
                    maxIndex = i;
                    break;
                }
            }

            float left = peakIndex - minIndex;
            float right = maxIndex - peakIndex;
            float peakDistance = Math.Max(left, right);
            float targetValue = 256 * targetMeanValueRatio;
            // peakDelta moves the peak onto the target, and the stretch is applied around the
            // target, so the peak itself stays there. Example: peak 100 and target 128 give
            // peakDelta -28.
            float peakDelta = peakIndex - targetValue;
            float targetHigh = Math.Min(targetValue, 255 - targetValue);
            float stretch = targetHigh / peakDistance;
            float offset = targetValue;

            // For 8-bit data each result is rounded and clamped to 0..255; images of any other
            // bitness are left unchanged.
            if (image.Bits == Bitness.Gray8)
            {
                for (int i = 0; i < image.data.Length; i++)
                {
                    image.data[i] = (float)Math.Max(0, Math.Min(255, Math.Round(offset + (image.data[i] - peakDelta - offset) * stretch)));
                }
            }

            if (image.Bits == Bitness.Gray16)
            {
                // For 16-bit data the 8-bit-scale shift and target are multiplied by 256 while the
                // stretch factor stays the same, and the output is clamped to 0..65535.
                peakDelta *= 256;
                offset *= 256;

                for (int i = 0; i < image.data.Length; i++)
                {
                    image.data[i] = (float)Math.Max(0, Math.Min(ushort.MaxValue, Math.Round(offset + (image.data[i] - peakDelta - offset) * stretch)));
                }
            }
        }

        // computes a shift of the whole images using TurboReg
        public static RegistrationInfo RegisterTurbo(Img referenceImage, Img newImage, double pixelerror)
        {
            RegistrationInfo result = new RegistrationInfo(Strategy.Turbo);
            try
            {
                int registrationMethod = 2;

                // The images handed to TurboReg are built from clones. newImagePlus is built from
                // the new image itself and is used only for its width and height in the limit
                // check.
                Img referenceImageAdjusted = referenceImage.Clone();
                Img newImageAdjusted = newImage.Clone();

                var newImagePlus = new ImagePlus(newImage.ToArtImage());
                var sourceImagePlus = new ImagePlus(newImageAdjusted.ToArtImage());
                var targetImagePlus = new ImagePlus(referenceImageAdjusted.ToArtImage());

                // TurboReg computes the aligning transformation between the two images
                TurboReg turboReg = new TurboReg();

                // The new image is passed as the source and the reference image as the target.
                turboReg.GetAligningTransformation(sourceImagePlus, targetImagePlus, registrationMethod, 0, 0);

                // The first two entries in the matrix are the X and Y translation between the source image and the target image.
                double dx = turboReg.TransformationMatrix[0, 0];
                double dy = turboReg.TransformationMatrix[1, 0];

                // A shift is accepted only when both components are at most a quarter of the new
                // image's width and height; for a 1000x800 image those limits are 250 and 200
                // pixels.
                if (Math.Abs(dx) <= newImagePlus.GetWidth() / 4
                    && Math.Abs(dy) <= newImagePlus.GetHeight() / 4)
                {
                    result.Successfull = true;
                    result.ShiftInPixels = new PointF((float)dx, (float)dy);
                    result.Message = result.ToString();
                }
                else
                {
                    // A rejected shift does not assign ShiftInPixels; the message quotes both
                    // computed components and the image dimensions behind the limits.
                    result.Confidence = 0;
                    result.Successfull = false;
                    result.Message = $"Computed shift [{dx} px; {dy} px] is outside of method limits (25% of image dimensions [{newImagePlus.GetWidth()} px; {newImagePlus.GetHeight()} px])";
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and turned into an unsuccessful result, and Message is not
                // set on this path.
                ImageProcessingInternalLogging.ErrorEx(ex, "RegisterTurbo - Exception: " + ex.Message);
                result.Confidence = 0;
                result.Successfull = false;
            }
            return result;
        }
    }
}
