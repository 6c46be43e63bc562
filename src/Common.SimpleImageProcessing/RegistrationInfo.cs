/*
 * Carries the outcome of one image registration attempt: the shift in pixels and in meters, an
 * error figure, a confidence, a success flag and message, and the strategy and preprocessing used.
 * The strategy is fixed by the constructor. The other values start at neutral defaults and are
 * filled in afterwards.
 */
using System.Drawing;

namespace Common.SimpleImageProcessing
{
    public class RegistrationInfo
    {
        public PointF ShiftInPixels { get; set; }
        public PointF ShiftInMeters { get; set; }
        public double Error { get; set; }
        public bool Successfull { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Has a private setter and is assigned only in the constructor, so it does not change
        /// after creation.
        /// </summary>
        public Strategy Strategy { get; private set; }
        public PreprocessingType PreprocessingType { get; set; }
        public double Confidence { get; set; }

        /// <summary>
        /// Starts as a failed result with zero shift, zero error, confidence 1.0, an empty message
        /// and no preprocessing.
        /// </summary>
        public RegistrationInfo(Strategy strategy)
        {
            ShiftInPixels = new PointF(0, 0);
            ShiftInMeters = new PointF(0, 0);
            Error = 0.0;
            Confidence = 1.0;
            Successfull = false;
            Message = string.Empty;
            this.PreprocessingType = PreprocessingType.None;

            this.Strategy = strategy;
        }

        public override string ToString()
        {
            string method = string.Format("Method: {0}, Type: {1}, Confidence: {2}, Error[px]: {3}", Strategy, PreprocessingType, Confidence, Error);
            // Prints the pixel shift to three decimals, e.g. "Shift[px]: 1.500, -0.250". The meter
            // shift and the message are not included.
            return string.Format("Registration {0}, {1}, Shift[px]: {2:0.000}, {3:0.000}", Successfull ? "OK" : "FAILED", method, ShiftInPixels.X, ShiftInPixels.Y);
        }
    }
}
