/*
 * Geometric helpers for AdornedImage built on RIPL. MoveImage translates an image in place through
 * an affine matrix. Scale resizes to a given size, and MakeThumbNail resizes to a given width with
 * the height kept in proportion. Scale and MakeThumbNail return a new AdornedImage that carries a
 * clone of the metadata and the same context string. Each call opens and disposes its own RIPL
 * instance.
 */
using Fei.Imaging;
using Fei.Imaging.RIPL;
using System.Drawing.Drawing2D;

namespace Common.SimpleImageProcessing
{
    public static class ImageUtils
    {
        /// <summary>
        /// Shifts the image by DeltaX and DeltaY
        /// </summary>
        /// <param name="im">Image</param>
        /// <param name="dx">Shift to be applied in direction x</param>
        /// <param name="dy">Shift to be applied in direction y</param>
        public static void MoveImage(AdornedImage im, double dx, double dy)
        {
            // The identity matrix with translation (dx, dy); the doubles are narrowed to float,
            // and the result replaces the image on the same AdornedImage.
            using (var ripl = new RIPL())
            using (var matrix = new Matrix(1f, 0f, 0f, 1f, (float)dx, (float)dy))
            {
                im.Image = ripl.Geometric.AffineTransform(im.Image, matrix);
            }
        }

        /// <summary>
        /// Integer overload of the same translation.
        /// </summary>
        public static void MoveImage(AdornedImage im, int dx, int dy)
        {
            using (var ripl = new RIPL())
            using (var matrix = new Matrix(1f, 0f, 0f, 1f, (float)dx, (float)dy))
            {
                im.Image = ripl.Geometric.AffineTransform(im.Image, matrix);
            }
        }

        public static AdornedImage Scale(AdornedImage image, int newWidth, int newHeight)
        {
            RawImage ri;
            using (var ripl = new RIPL())
            {
                ri = ripl.Geometric.Scale(image.Image, new System.Drawing.Size(newWidth, newHeight));
            }

            var ai = new AdornedImage(ri)
            {
                Metadata = image.Metadata.Clone(),
                ContextAsString = image.ContextAsString,
            };
            return ai;
        }

        /// <summary>
        /// Makes the thumb nail.
        /// </summary>
        /// <param name="image">The image.</param>
        /// <param name="newWidth">The new width - e.g. 120.</param>
        /// <returns></returns>
        public static AdornedImage MakeThumbNail(AdornedImage image, int newWidth)
        {
            float w = image.Image.Descriptor.Width;
            float h = image.Image.Descriptor.Height;
            // The height keeps the aspect ratio and is truncated: 640x480 with newWidth 120 gives
            // 480*120/640 = 90.
            int newHeight = (int)(h * newWidth / w);

            RawImage ri;
            using (var ripl = new RIPL())
            {
                ri = ripl.Geometric.Scale(image.Image, new System.Drawing.Size(newWidth, newHeight));
            }

            var ai = new AdornedImage(ri) 
            {
                Metadata = image.Metadata.Clone(),
                ContextAsString = image.ContextAsString,
            };
            return ai;
        }
    }
}
