/*
 * Searches an image's row-major data for its largest values and reports them as pixel coordinates.
 */
using System.Collections.Generic;
using System.Linq;
using System.Drawing;

namespace Common.SimpleImageProcessing
{
  public static class ImgFind
  {
    public static PointF LocalizeMaximum(this Img img)
    {
      int xMax = -1, yMax = -1; //Задаем заведомо неверные значения
      var valMax = float.MinValue; //Задаем заведомо неверное значение
      for (int i = 0; i < img.data.Length; i++)
      {
        var val = img.data[i];
        // Strict > keeps the first of equal maxima; index 37 at width 10 gives (7, 3), and empty
        // data gives (-1, -1).
        if (val > valMax || i == 0)
        {
          valMax = val;
          xMax = i % img.width;
          yMax = i / img.width;
        }
      }
      return new PointF(xMax, yMax);
    }
    public static List<Peak<float>> TakeMax(this Img img, int count)
    {
      var peaks = new List<Peak<float>>();
      for (int i = 0; i < count; i++) peaks.Add(new Peak<float>(-1, -1, float.MinValue));
      for (int i = 0; i < img.data.Length; i++)
      {
        var val = img.data[i];
				// peaks stays sorted ascending, so only the smallest is replaced; the result is
				// ascending, padded with (-1, -1) placeholders.
				if (val > peaks.First().Value)
				{
					peaks[0] = new Peak<float>(i % img.width, i / img.width, val);
					peaks = peaks.OrderBy(o => o.Value).ToList();
				}
      }
      return peaks;
    }
  }
}
