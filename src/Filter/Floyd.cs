/*
 * Binarizes an image by Floyd–Steinberg error diffusion: each pixel becomes maxColor if above
 * halfColor and minColor otherwise. The rounding error goes to unprocessed neighbours with weights
 * 7/16 right, 3/16 below-left, 5/16 below and 1/16 below-right. Work is done on a clone whose data
 * array then replaces the image's.
 */
using Common.SimpleImageProcessing;

namespace Common.SimpleImageProcessing
{
  /// <summary>
  /// Фильтры
  /// </summary>
  public static partial class ImgFilter
  {

    public static Img Floyd(this Img img, float minColor = 0, float maxColor = 255, float halfColor = 128)
    {
      Img src = img.Clone();

      for (int i = 0; i < img.height - 1; i++)
      {
        // The first column has no below-left neighbour, so its 3/16 share of the error is not
        // passed on.
        int j = 0;
        float oldColor = src.data[i * src.width + j];
        float newColor = (oldColor > halfColor) ? maxColor : minColor;
        src.data[i * src.width + j] = newColor;
        // Example with the defaults: a pixel of 100 becomes 0 with error 100, so the right
        // neighbour gains 43.75, the one below 31.25 and the one below-right 6.25.
        float deltaColor = (oldColor - newColor);
        src.data[i * src.width + j + 1] = (src.data[i * src.width + j + 1] + deltaColor * 7.0f / 16.0f);
        src.data[(i + 1) * src.width + j] = (src.data[(i + 1) * src.width + j] + deltaColor * 5.0f / 16.0f);
        src.data[(i + 1) * src.width + j + 1] = (src.data[(i + 1) * src.width + j + 1] + deltaColor * 1.0f / 16.0f);

				for (j = 1; j < img.width - 1; j++)
        {
          oldColor = src.data[i * src.width + j];
          newColor = (oldColor > halfColor) ? maxColor : minColor;
          src.data[i * src.width + j] = newColor;
          deltaColor = (oldColor - newColor);
          src.data[i * src.width + j + 1] = (src.data[i * src.width + j + 1] + deltaColor * 7.0f / 16.0f);
          src.data[(i + 1) * src.width + j - 1] = (src.data[(i + 1) * src.width + j - 1] + deltaColor * 3.0f / 16.0f);
          src.data[(i + 1) * src.width + j] = (src.data[(i + 1) * src.width + j] + deltaColor * 5.0f / 16.0f);
          src.data[(i + 1) * src.width + j + 1] = (src.data[(i + 1) * src.width + j + 1] + deltaColor * 1.0f / 16.0f);
        }
        // The last column has no right-hand neighbours, so only the 3/16 and 5/16 shares are
        // passed down.
        j = img.width - 1;
        oldColor = src.data[i * src.width + j];
        newColor = (oldColor > halfColor) ? maxColor : minColor;
        src.data[i * src.width + j] = newColor;
        deltaColor = (oldColor - newColor);
        src.data[(i + 1) * src.width + j - 1] = (src.data[(i + 1) * src.width + j - 1] + deltaColor * 3.0f / 16.0f);
        src.data[(i + 1) * src.width + j] = (src.data[(i + 1) * src.width + j] + deltaColor * 5.0f / 16.0f);
      }
      {
        // The bottom row has no row below, so error moves only to the right and the final pixel is
        // just thresholded.
        int i = img.height - 1;
        int j = 0;
        float oldColor = src.data[i * src.width + j];
        float newColor = (oldColor > halfColor) ? maxColor : minColor;
        src.data[i * src.width + j] = newColor;
        float deltaColor = (oldColor - newColor);
        src.data[i * src.width + j + 1] = (src.data[i * src.width + j + 1] + deltaColor * 7.0f / 16.0f);
        for (j = 1; j < img.width - 1; j++)
        {
          oldColor = src.data[i * src.width + j];
          newColor = (oldColor > halfColor) ? maxColor : minColor;
          src.data[i * src.width + j] = newColor;
          deltaColor = (oldColor - newColor);
          src.data[i * src.width + j + 1] = (src.data[i * src.width + j + 1] + deltaColor * 7.0f / 16.0f);
        }
        j = img.width - 1;
        oldColor = src.data[i * src.width + j];
        newColor = (oldColor > halfColor) ? maxColor : minColor;
        src.data[i * src.width + j] = newColor;
      }
      img.data = src.data;
      img.width = src.width;
      img.height = src.height;
      return img;
    }
  }
}
