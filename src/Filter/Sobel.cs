/*
 * Computes Sobel gradients with two separable convolutions, each pairing the 1, 2, 1 smoothing
 * kernel with the -1, 0, 1 difference kernel in opposite order. From them it derives a per-pixel
 * direction, Atan2(gy, gx) in the range -π to π, and for Sobel also the gradient magnitude. Both
 * methods overwrite the image with their main result; Sobel returns the directions as a separate
 * image.
 */
using System;
using Common.SimpleImageProcessing;

namespace Common.SimpleImageProcessing
{
  /// <summary>
  /// Фильтры
  /// </summary>
  public static partial class ImgFilter
  {
    /// <summary>
    /// Градиент не по осям. ImgGradDirections
    /// </summary>
    public static Img GradientDirections(this Img img)
    {
      var grad_gx = ImgMath.ConvoluteSeparable(img.Clone(), new float[] { 1f, 2, 1 }, new float[] { -1, 0, 1 });
      var grad_gy = ImgMath.ConvoluteSeparable(img.Clone(), new float[] { -1, 0, 1 }, new float[] { 1, 2, 1 });
      var height = grad_gx.height;
      var width = grad_gx.width;

      Img grad_dir = new Img(width, height);
      for (int j = 0; j < height; j++)
      {
        for (int i = 0; i < width; i++)
        {
          // Atan2(0, 0) is 0, so flat regions report direction 0.
          grad_dir.data[j * grad_dir.width + i] = (float)Math.Atan2(grad_gy.data[j * grad_gy.width + i], grad_gx.data[j * grad_gx.width + i]);
        }
      }
      img.data = grad_dir.data; img.width = grad_dir.width; img.height = grad_dir.height;
      return img;
    }

    /// <summary>
    /// Фильтр собеля
    /// </summary>
    /// <param name="img">Изображение</param>
    /// <param name="directions">Направления градиента бежит от -pi до +pi</param>
    /// <returns>Обработанное изображение</returns>
    public static Img Sobel(this Img img, out Img directions)
    {
      var grad_gx = ImgMath.ConvoluteSeparable(img.Clone(), new float[] { 1f, 2, 1 }, new float[] { -1, 0, 1 });
      var grad_gy = ImgMath.ConvoluteSeparable(img.Clone(), new float[] { -1, 0, 1 }, new float[] { 1, 2, 1 });
      var height = grad_gx.height;
      var width = grad_gx.width;

      Img grad_dir = new Img(width, height);
      for (int j = 0; j < height; j++)
      {
        for (int i = 0; i < width; i++)
        {
          grad_dir.data[j * grad_dir.width + i] = (float)Math.Atan2(grad_gy.data[j * grad_gy.width + i], grad_gx.data[j * grad_gx.width + i]);
        }
      }
      // directions receives the new direction image, while the magnitude goes into img.
      directions = grad_dir;
      var grad_mod2 = new Img(width, height);
      for (int j = 0; j < height; j++)
      {
        for (int i = 0; i < width; i++)
        {
          float gx = grad_gx.data[j * grad_gx.width + i];
          float gy = grad_gy.data[j * grad_gy.width + i];
          // Example: gx = 3, gy = 4 gives magnitude 5 and direction atan2(4, 3) ≈ 0.93 rad.
          grad_mod2.data[j * grad_mod2.width + i] = (float)Math.Sqrt(gx * gx + gy * gy);
        }
      }
      img.data = grad_mod2.data; img.width = grad_mod2.width; img.height = grad_mod2.height;
      return img;
    }
  }
}
