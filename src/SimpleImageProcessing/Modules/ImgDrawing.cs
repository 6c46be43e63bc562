namespace Common.SimpleImageProcessing
{
    /// <summary>
    /// Defines drawing into images.
    /// </summary>
    public static class ImgDrawing
    {
        /// <summary>
        /// Sets all pixels to color.
        /// </summary>
        public static Img Fill(this Img img, float color)
        {
            for (int i = 0; i < img.data.Length; i++)
            {
                img.data[i] = color;
            }
            return img;
        }
        /// <summary>
        /// Draws the vertical line at x from y1 to y2, both inclusive, in either order.
        /// </summary>
        public static Img DrawVLine(this Img img, int x, int y1, int y2, float color)
        {
            int step = y2 >= y1 ? 1 : -1;
            for (int y = y1; y != y2 + step; y += step)
            {
                img.data[y * img.width + x] = color;
            }
            return img;
        }
        /// <summary>
        /// Draws other with its top left corner at topLeft; what falls outside the image is left out.
        /// </summary>
        public static Img DrawImage(this Img img, Pt topLeft, Img other)
        {
            for (int y = 0; y < other.height; y++)
            {
                for (int x = 0; x < other.width; x++)
                {
                    int xn = x + topLeft.X;
                    int yn = y + topLeft.Y;
                    if (yn >= 0 && yn < img.height && xn >= 0 && xn < img.width)
                    {
                        img.data[yn * img.width + xn] = other.data[y * other.width + x];
                    }
                }
            }
            return img;
        }
        /// <summary>
        /// Adds a border to the image, filled with value, or with the nearest edge pixels when nearest is true.
        /// </summary>
        public static Img Extended(this Img img, int left, int top, int right, int bottom, float value, bool nearest)
        {
            Img res = new Img(img.width + left + right, img.height + top + bottom, value, img.Bits);
            for (int y = 0; y < res.height; y++)
            {
                for (int x = 0; x < res.width; x++)
                {
                    int xn = x - left;
                    int yn = y - top;
                    if (nearest)
                    {
                        xn = System.Math.Max(0, System.Math.Min(img.width - 1, xn));
                        yn = System.Math.Max(0, System.Math.Min(img.height - 1, yn));
                    }
                    if (yn >= 0 && yn < img.height && xn >= 0 && xn < img.width)
                    {
                        res.data[y * res.width + x] = img.data[yn * img.width + xn];
                    }
                }
            }
            img.data = res.data;
            img.width = res.width;
            img.height = res.height;
            return img;
        }
    }
}
