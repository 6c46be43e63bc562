using System;
using Common.SimpleImageProcessing;

namespace Common.SimpleImageProcessing
{
  /// <summary>
  /// Реализация фильтра IIR из книги Автоматический структурный и параметрический спектральный анализ сейсмических данных
  /// имитация гауссового фильтра;
  /// img  - Обрабатываемое изображение
  /// sigma - нормированная дисперсия: sigma = 2 * pow(s_pix,2),
  ///                s_pix - СКО( в пикселах)= 0.1...3
  ///                позволяет эффективно ослаблять высокочастотные шумы без сильных искажений;
  /// numsteps - количество обрабатывающих проходов фильтра (равно 1..4); Обычно - 4;
  /// </summary>
  public static partial class ImgFilter
  {
    /// <summary>
    /// Blurs in place along rows, then columns, and returns the same instance. Each step is one
    /// causal and one anticausal recursive pass.
    /// </summary>
    public static Img GaussianIir2d(this Img img, float sigma, int numsteps = 4)
    {
      long xsize = img.width;
      long ysize = img.height;
      // Non-positive sigma returns the image untouched.
      if (sigma <= 0 || numsteps < 0)
        return (img);
      // Example: sigma 3, numsteps 4 gives q = 1.125, a ≈ 0.402, denom ≈ 1.673 and norm ≈
      // 0.000267.
      double q = sigma * sigma / (2.0 * numsteps);
      double a = (1.0 + 2 * q - Math.Sqrt(1.0 + 4.0 * q)) / (2.0 * q);
      float b = (float)a;
      float denom = (float)(1.0 / (1.0 - a));
      // Since a solves q·a² − (1 + 2q)·a + q = 0, a/q equals (1 − a)². So norm undoes the DC gain
      // 1/(1 − a) of all 4·numsteps one-sided passes, and the image sum is kept.
      float norm = (float)Math.Pow(a / q, 2 * numsteps);
      long x = 0;
      long Y;
      for (Y = 0; Y < ysize; Y++)
      {
        for (int jj = 0; jj < numsteps; jj++)
        {
          // x is 0 here on every pass, because the backward loop below ends at 0. Scaling the edge
          // pixel by 1/(1 − a) acts as if the row continued with that value.
          img.data[Y * img.width + x] *= denom;
          for (x = 1; x < xsize; x++)
            img.data[Y * img.width + x] += b * img.data[Y * img.width + x - 1];
          // The forward loop leaves x at xsize, past the row.
          x = xsize - 1;
          img.data[Y * img.width + x] *= denom;
          for (; x > 0; x--)
            img.data[Y * img.width + x - 1] += b * img.data[Y * img.width + x];
        }
      }
      for (x = 0; x < xsize; x++)
      {
        for (int jj = 0; jj < numsteps; jj++)
        {
          img.data[0 + x] *= denom;
          for (Y = 1; Y < ysize; Y++)
            img.data[Y * img.width + x] += b * img.data[(Y - 1) * img.width + x];
          Y = ysize - 1;
          img.data[Y * img.width + x] *= denom;
          for (; Y > 0; Y--)
            img.data[(Y - 1) * img.width + x] += b * img.data[Y * img.width + x];
        }
      }
      for (Y = 0; Y < ysize; Y++)
        for (x = 0; x < xsize; x++)
          img.data[Y * img.width + x] *= norm;
      return (img);
    }
  }
}
