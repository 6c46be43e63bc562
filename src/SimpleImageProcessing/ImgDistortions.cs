using System;

namespace Common.SimpleImageProcessing
{
    /// <summary>
    /// Simulates faults of the acquisition.
    /// </summary>
    public static class ImgDistortions
    {
        private static readonly Random random = new Random();

        /// <summary>
        /// Simulates a lateral displacement: the rows from line down shift sideways by a few pixels.
        /// </summary>
        /// <param name="img">Image</param>
        /// <param name="line">First shifted row, -1 for a random one</param>
        public static Img LateralDistortionImage(this Img img, int line)
        {
            const int shift = 4;
            if (line < 0)
            {
                lock (random)
                {
                    line = random.Next(img.height);
                }
            }
            for (int y = line; y < img.height; y++)
            {
                for (int x = img.width - 1; x >= 0; x--)
                {
                    img.data[y * img.width + x] = img.data[y * img.width + Math.Max(0, x - shift)];
                }
            }
            return img;
        }
    }
}
