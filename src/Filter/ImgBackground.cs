/*
 * Estimates a smooth background by least-squares fitting a polynomial surface in x and y to all
 * pixel values, then replaces the image with that surface. Each method builds a design matrix with
 * one row per pixel and one column per term. It forms the normal equations MᵀM·c = Mᵀb and solves
 * them with a Cholesky factorization and its evaluation step. Pixel coordinates are centred and
 * scaled to about [-0.5, 0.5), keeping the powers of x and y close in magnitude.
 */
namespace Common.SimpleImageProcessing
{
  /// <summary>
  /// Оценка фона
  /// </summary>
  public static partial class ImgFilter
  {
    /// <summary>
    /// Оценка фона поверхностью второго порядка
    /// </summary>
    /// <param name="img">Входное изображение</param>
    /// <returns></returns>
    public static Img BackgroundQuadric(this Img img)
    {
      //Второй порядок
      Img M = new Img(6, img.width * img.height);
      // B is a single column of pixel values in the same row-major order as the rows of M.
      Img B = new Img(1, img.width * img.height);
      for (int j = 0; j < img.height; j++)
      {
        for (int i = 0; i < img.width; i++)
        {
          // For width 100, column 0 maps to -0.5 and column 99 to 0.49.
          var x = (float)((i - img.width / 2.0) / img.width);
          var y = (float)((j - img.height / 2.0) / img.height);
          var b = j * img.width + i;
          M.data[b * M.width + 0] = x * x;
          M.data[b * M.width + 1] = y * y;
          M.data[b * M.width + 2] = x * y;
          M.data[b * M.width + 3] = x;
          M.data[b * M.width + 4] = y;
          M.data[b * M.width + 5] = 1;
          B.data[b * B.width + 0] = img.data[j * img.width + i];
        }
      }
      var mt = ImgLinearAlgebra.Transpose(M.Clone());
      // MᵀM is 6×6 and Mᵀb is 6×1, so the solve does not grow with the image, though M holds six
      // floats per pixel.
      var mti = mt * M;
      var oz = mt * B;
      var Chi = ImgLinearAlgebra.Cholesky(mti);
      var x2 = ImgLinearAlgebra.CholeskyEvaluate(Chi, oz);
      var res = new Img(img.width, img.height);
      for (int j = 0; j < img.height; j++)
      {
        for (int i = 0; i < img.width; i++)
        {
          var x = (float)((i - img.width / 2.0) / img.width);
          var y = (float)((j - img.height / 2.0) / img.height);
          var line = x2.data;
          // line[k * x2.width] reads the k-th coefficient from the first column of the solution,
          // in the same order as the columns of M.
          var value = line[0 * x2.width] * x * x + line[1 * x2.width] * y * y + line[2 * x2.width] * x * y + line[3 * x2.width] * x + line[4 * x2.width] * y + line[5 * x2.width];
          res.data[j * res.width + i] = value;
        }
      }
      img.data = res.data;
      img.width = res.width;
      img.height = res.height;

      return img;
    }
    /// <summary>
    /// Оценка фона поверхностью третьего порядка
    /// </summary>
    /// <param name="img">Входное изображение</param>
    /// <returns></returns>
    public static Img BackgroundCubic(this Img img)
    {
      //Третий порядок
      var M = ImgConstruction.CreateMatrix(img.width * img.height, 10);
      // Ten terms per pixel: a 1000×1000 image makes M hold ten million floats, and ten unknowns
      // need at least ten pixels for MᵀM to be positive definite.
      var B = ImgConstruction.CreateVector(img.width * img.height);
      for (int j = 0; j < img.height; j++)
      {
        for (int i = 0; i < img.width; i++)
        {
          var x = (float)((i - img.width / 2.0) / img.width);
          var y = (float)((j - img.height / 2.0) / img.height);
          var b = j * img.width + i;
          M.data[b * M.width + 0] = 1;
          M.data[b * M.width + 1] = x;
          M.data[b * M.width + 2] = y;
          M.data[b * M.width + 3] = x * y;
          M.data[b * M.width + 4] = x * x;
          M.data[b * M.width + 5] = y * y;
          M.data[b * M.width + 6] = x * x * y;
          M.data[b * M.width + 7] = y * y * x;
          M.data[b * M.width + 8] = x * x * x;
          M.data[b * M.width + 9] = y * y * y;
          B.data[b * B.width + 0] = img.data[j * img.width + i];
        }
      }
      var mt = ImgLinearAlgebra.Transpose(M.Clone());
      var mti = mt * M;
      var oz = mt * B;
      var Chi = ImgLinearAlgebra.Cholesky(mti);
      var x2 = ImgLinearAlgebra.CholeskyEvaluate(Chi, oz);
      var res = new Img(img.width, img.height);
      for (int j = 0; j < img.height; j++)
      {
        for (int i = 0; i < img.width; i++)
        {
          var x = (float)((i - img.width / 2.0) / img.width);
          var y = (float)((j - img.height / 2.0) / img.height);
          var line = x2.data;
          var value = line[0 * x2.width] * 1 + line[1 * x2.width] * x + line[2 * x2.width] * y + line[3 * x2.width] * x * y + line[4 * x2.width] * x * x + line[5 * x2.width] * y * y + line[6 * x2.width] * x * x * y + line[7 * x2.width] * y * y * x + line[8 * x2.width] * x * x * x + line[9 * x2.width] * y * y * y;
          res.data[j * res.width + i] = value;
        }
      }
      // The fitted surface replaces the image; the background is not subtracted from it.
      img.data = res.data;
      img.width = res.width;
      img.height = res.height;

      return img;
    }
  }
}
