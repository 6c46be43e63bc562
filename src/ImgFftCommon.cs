using System.Collections.Generic;

namespace Common.SimpleImageProcessing
{
  /// <summary>
  /// Helpers of the Fourier transform
  /// </summary>
  public static class ImgFftCommon
  {
    /// <summary>
    /// Moves the zero frequency to the centre (in place)
    /// </summary>
    public static Img FftShift(this Img img)
    {
      return CircularShift(img, img.width / 2, img.height / 2);
    }

    /// <summary>
    /// Moves the centre back to the zero frequency (in place)
    /// </summary>
    public static Img IfftShift(this Img img)
    {
      return CircularShift(img, img.width - img.width / 2, img.height - img.height / 2);
    }

    static Img CircularShift(Img img, int dx, int dy)
    {
      Img res = img.EmptyClone();
      for (int y = 0; y < img.height; y++)
        for (int x = 0; x < img.width; x++)
          res.data[((y + dy) % img.height) * res.width + (x + dx) % img.width] = img.data[y * img.width + x];
      img.data = res.data;
      return img;
    }

    /// <summary>
    /// The four strongest points of the correlation surface of PhaseCorrelationW, as signed shifts
    /// </summary>
    public static List<Peak<float>> GetBestCorrelationPoints(Img reference, Img moved)
    {
      Img peak;
      ImgFftw.PhaseCorrelationW(reference, moved, out peak);
      var points = peak.TakeMax(4);
      foreach (var point in points)
      {
        if (point.Location.X > peak.width / 2.0) point.Location.X -= peak.width;
        if (point.Location.Y > peak.height / 2.0) point.Location.Y -= peak.height;
      }
      return points;
    }
  }
}
