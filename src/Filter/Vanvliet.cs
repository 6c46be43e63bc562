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
    /// Фильтр Ван Флита
    /// "Recursive implementation of the Gaussian filter," Signal Processing, vol. 44,no. 2, pp. 139–151, 1995.
    /// Насколько я понимаю: нужно найти коэффиценты для рекурсивной формулы, которая обеспечит фильтр гаусса
    /// потом выбрать на картинке строки или столбцы, и пропустить их через этот фильтр вперёд и назад.
    /// sigma    - Коэффициент сглаживания фильтра Гаусса и Ван Флита
    /// </summary>
    /// <param name="img">Изображение</param>
    /// <param name="sigma">Коэффициент сглаживания в пикселях (>0) или процентах от размера (&lt;0)</param>
    /// <param name="axis">Вдоль какой оси идёт обработка</param>
    /// <param name="boundary_conditions">Вычислять грани точно. Если <c>false</c> границы останутся равными 0. Тоже самое, что Boundary_scale_factor = 0 в Xite</param>
    /// <returns>Обработанное изображение</returns>
    public static Img Vanvliet(this Img img, float sigma, char axis = 'x', bool boundary_conditions = false)
    {
      float sig;
      // A negative sigma is a percentage of the axis length, so −5 on width 200 gives 10 pixels.
      // Any axis other than 'x' or 'y' leaves size 0, and the switch below then does nothing, so
      // the image comes back unchanged.
      if (sigma < 0)
      {
        int size = 0;
        switch (axis)
        {
          case 'x': size = img.width; break;
          case 'y': size = img.height; break;
        }
        sig = -sigma * size / 100.0f;
      }
      else
      {
        sig = sigma;
      }
			// The 0.1 floor keeps the q0 formula defined; below 2.5 the square-root argument stays
			// positive, for example 0.328 at q = 2.5.
			float q = (sig < 0.1f) ? 0.1f : sig;

			float q0 = (float)((q < 2.5f) ? 3.97156 - 4.14554 * Math.Sqrt(1.0 - 0.2689 * q) :
												0.98711 * q - 0.9633);
      float q02 = q0 * q0;
      float b0 = 1.57825f + 2.44413f * q0 + 1.4281f * q02 + 0.4222205f * q02 * q0;
      float b1 = 2.44413f * q0 + 2.85619f * q02 + 1.26661f * q02 * q0;
      float b2 = -1.4281f * q02 - 1.26661f * q02 * q0;
      float b3 = 0.4222205f * q02 * q0;
      // n0 makes the four coefficients sum to 1, so a constant row stays constant.
      float n0 = 1.0f - (b1+b2+b3)/b0;
      float n1 = b1/b0;
      float n2 = b2/b0;
      float n3 = b3/b0;
      float[] coefs = { n0, n1, n2, n3 };
      // Order-3 recursion: old[0] is the new output and old[1..3] hold the last three outputs.
      var borderWidth = 4;

      float[] old = new float[borderWidth];

      int s = 0; // Начало
      int e = 0;
      int w = img.width;
      switch (axis)
      {
        case 'x':
          {
            old = new float[borderWidth];
            w = img.width;
            for (int j = 0; j < img.height; j++)
            {
              s = 0;
              e = 1;
              // Pass 0 runs forward and pass 1 runs backward over the forward result, which makes
              // the response symmetric.
              for (int iter = 0; iter < 2; iter++)
              {
                for (int i = 1; i < borderWidth; i++)
                {
                  // Seeds the history with the edge pixel, which in the backward pass is already
                  // forward-filtered. Zeros pull the edges towards 0.
                  old[i] = boundary_conditions ? img.data[j * img.width + s] : 0;
                }
                for (int i = 0; i < w; i++)
                {
                  old[0] = img.data[j * img.width + s] * n0;
                  for (int col = 1; col < borderWidth; col++)
                  {
                    old[0] += old[col] * coefs[col];
                  }
                  img.data[j * img.width + s] = old[0];
                  if (iter == 0) s += e;
                  else s -= e;
                  for (int col = borderWidth - 1; col > 0; col--)
                  {
                    old[col] = old[col - 1];
                  }
                }
                // The forward pass leaves s one past the end, so stepping back starts the backward
                // pass on the last pixel.
                if (iter == 0) s -=e;
							}
						}
					}
					break;
        // Same as 'x' but along columns, stepping by img.width.
        case 'y':
          {
            old = new float[borderWidth];

            w = img.height;
            for (int j = 0; j < img.width; j++)
            {
              s = 0;
              e = 1;
              for (int iter = 0; iter < 2; iter++)
              {
                for (int i = 1; i < borderWidth; i++)
                {
                  old[i] = boundary_conditions ? img.data[s * img.width + j] : 0;
                }
                for (int i = 0; i < w; i++)
                {
                  old[0] = img.data[s * img.width + j] * n0;
                  for (int col = 1; col < borderWidth; col++)
                  {
                    old[0] += old[col] * coefs[col];
                  }

                  img.data[s * img.width + j] = old[0];
                  if (iter == 0) s += e;
                  else s -= e;
                  for (int col = borderWidth - 1; col > 0; col--)
                  {
                    old[col] = old[col - 1];
                  }
                }
                if(iter==0) s -= e;
              }
            }
					}
					break;
      }
			return img;
    }
  }
}
