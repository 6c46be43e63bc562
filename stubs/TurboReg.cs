// Stand-in for the TurboReg port of the maker's (BraroTec.Ppk.Imaging.ImageProcessing.CpuRegistration and
// BraroTec.Ppk.Imaging.StackProcessing.TurboReg), which can't be had. The real TurboReg aligns the images with a
// spline pyramid; this plain stand-in takes the translation from the difference of the intensity centroids.
using ThermoScientific.Ppk.Imaging.Art;

namespace BraroTec.Ppk.Imaging.ImageProcessing.CpuRegistration
{
    /// <summary>
    /// Image handed to TurboReg.
    /// </summary>
    public class ImagePlus
    {
        public ImagePlus(ArtImage image)
        {
            Image = image;
        }

        internal ArtImage Image { get; }

        public int GetWidth()
        {
            return Image.Size.Width;
        }

        public int GetHeight()
        {
            return Image.Size.Height;
        }

        /// <summary>
        /// Intensity weighted mean of the pixel coordinates.
        /// </summary>
        internal void Centroid(out double x, out double y)
        {
            double sum = 0, sumX = 0, sumY = 0;
            for (int row = 0; row < GetHeight(); row++)
            {
                for (int column = 0; column < GetWidth(); column++)
                {
                    double value = Image.GetPixel(column, row);
                    sum += value;
                    sumX += value * column;
                    sumY += value * row;
                }
            }
            x = sum > 0 ? sumX / sum : 0;
            y = sum > 0 ? sumY / sum : 0;
        }
    }
}

namespace BraroTec.Ppk.Imaging.StackProcessing.TurboReg
{
    using BraroTec.Ppk.Imaging.ImageProcessing.CpuRegistration;

    /// <summary>
    /// Finds the transformation that aligns the source image with the target image.
    /// </summary>
    public class TurboReg
    {
        /// <summary>
        /// Row 0 holds the X and row 1 the Y translation of the source onto the target in column 0.
        /// </summary>
        public double[,] TransformationMatrix { get; private set; } = new double[2, 1];

        public void GetAligningTransformation(ImagePlus source, ImagePlus target, int transformation, int sourceCropX, int sourceCropY)
        {
            source.Centroid(out double sourceX, out double sourceY);
            target.Centroid(out double targetX, out double targetY);
            TransformationMatrix = new double[,] { { targetX - sourceX }, { targetY - sourceY } };
        }
    }
}
