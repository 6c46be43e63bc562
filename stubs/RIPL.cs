// Stand-in for Fei.Imaging.RIPL, an image processing library of the maker's that can't be had:
// the geometric operations that src/ calls, computed on 8 and 16 bit RawImages.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Fei.Imaging.RIPL
{
    /// <summary>
    /// Geometric transformations of images.
    /// </summary>
    public class GeometricOperations
    {
        /// <summary>
        /// Moves the pixels by the matrix; what comes from outside the image is zero.
        /// </summary>
        public RawImage AffineTransform(RawImage image, Matrix matrix)
        {
            float[] m;
            using (var inverse = matrix.Clone())
            {
                inverse.Invert();
                m = inverse.Elements;
            }
            int width = image.Descriptor.Width;
            int height = image.Descriptor.Height;
            var result = image.CreateEmpty(width, height);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    result.SetPixel(x, y, image.Sample(x * m[0] + y * m[2] + m[4], x * m[1] + y * m[3] + m[5]));
                }
            }
            return result;
        }

        /// <summary>
        /// Resizes the image to the size by bilinear interpolation.
        /// </summary>
        public RawImage Scale(RawImage image, Size size)
        {
            int width = image.Descriptor.Width;
            int height = image.Descriptor.Height;
            double fx = (double)width / size.Width;
            double fy = (double)height / size.Height;
            var result = image.CreateEmpty(size.Width, size.Height);
            for (int y = 0; y < size.Height; y++)
            {
                double sy = Math.Max(0, Math.Min(height - 1, (y + 0.5) * fy - 0.5));
                for (int x = 0; x < size.Width; x++)
                {
                    double sx = Math.Max(0, Math.Min(width - 1, (x + 0.5) * fx - 0.5));
                    result.SetPixel(x, y, image.Sample(sx, sy));
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Entry point of the image processing operations.
    /// </summary>
    public class RIPL : IDisposable
    {
        public GeometricOperations Geometric { get; } = new GeometricOperations();

        public void Dispose()
        {
        }
    }
}
