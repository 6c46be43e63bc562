namespace Common.SimpleImageProcessing
{
    /// <summary>
    /// Defines creation of matrix-images.
    /// </summary>
    public static class ImgConstruction
    {
        /// <summary>
        /// Creates a matrix-image of rows and columns, i.e. an image as wide as the columns, filled with value.
        /// </summary>
        public static Img CreateMatrix(int rows, int columns, float value = 0)
        {
            return new Img(columns, rows, value);
        }
        /// <summary>
        /// Creates a vector-image (column matrix).
        /// </summary>
        public static Img CreateVector(int rows)
        {
            return CreateMatrix(rows, 1);
        }
    }
}
