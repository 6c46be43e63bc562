/*
 * Blurs images with box filters computed by running sums, and approximates a Gaussian blur by
 * three box passes whose widths are chosen from the requested sigma. The public methods blur a
 * clone's data into an empty clone, which the private helpers use as ping-pong buffers. The image
 * then takes over the destination's data, width and height.
 */
using System;
using Common.SimpleImageProcessing;

namespace Common.SimpleImageProcessing
{
  /// <summary>
  /// Различные фильтры
  /// </summary>
  public static partial class ImgFilter
  {
    /// <summary> Размытие по Гауссу, приближённое тремя прямоугольными фильтрами </summary>
    /// <param name="img">Изображение</param>
    /// <param name="r">Радиус размытия</param>
    public static Img Blur(this Img img, float r)
    {
      Img src = img.Clone();
      Img dest = img.EmptyClone();
      GaussBlur4(src.data, dest.data, img.width, img.height, r);
      img.data = dest.data;
      img.width = dest.width;
      img.height = dest.height;
      return img;
    }
    /// <summary> Прямоугольное размытие </summary>
    /// <param name="img">Изображение</param>
    /// <param name="r">Радиус размытия</param>
    public static Img BoxBlur(this Img img, int r)
    {
      Img src = img.Clone();
      Img dest = img.EmptyClone();
      BoxBlur4(src.data, dest.data, img.width, img.height, r);
      img.data = dest.data;
      img.width = dest.width;
      img.height = dest.height;
      return img;
    }
    /// <summary>
    /// Example for sigma 2, n 3: wIdeal = sqrt(17) ≈ 4.12, floored to 4 and made odd as 3, wu = 5,
    /// mIdeal = -24 / -16 = 1.5, which Math.Round takes to 2, giving widths 3, 3, 5.
    /// </summary>
    static float[] BoxesForGauss(float sigma, int n)  // standard deviation, number of boxes
    {
      double wIdeal = Math.Sqrt((12 * sigma * sigma / n) + 1);  // Ideal averaging filter width 
      int wl = (int)Math.Floor(wIdeal);
      if (wl % 2 == 0) wl--;
      int wu = wl + 2;
      float mIdeal = (float)(12 * sigma * sigma - n * wl * wl - 4 * n * wl - 3 * n) / (-4 * wl - 4);
      double m = Math.Round(mIdeal);
      var sizes = new float[n];
      for (int i = 0; i < n; i++) sizes[i] = i < m ? wl : wu;
      return sizes;
    }

    static void GaussBlur4(float[] scl, float[] tcl, int w, int h, float r)
    {
      var bxs = BoxesForGauss(r, 3);
      // Widths 3, 3, 5 become radii 1, 1, 2; the passes alternate buffers, so the result ends in
      // tcl and scl is overwritten.
      BoxBlur4(scl, tcl, w, h, (bxs[0] - 1) / 2);
      BoxBlur4(tcl, scl, w, h, (bxs[1] - 1) / 2);
      BoxBlur4(scl, tcl, w, h, (bxs[2] - 1) / 2);
    }
    static void BoxBlur4(float[] scl, float[] tcl, int w, int h, float r)
    {
      // Copies into tcl, then runs the horizontal pass tcl→scl and the vertical pass scl→tcl, so
      // the output is in tcl and scl serves as scratch.
      for (int i = 0; i < h; i++)
        for (int j = 0; j < w; j++) tcl[i * w + j] = scl[i * w + j];
      BoxBlurH4(tcl, scl, w, h, r);
      BoxBlurV4(scl, tcl, w, h, r);
    }
    static void BoxBlurH4(float[] scl, float[] tcl, int w, int h, float r)
    {
      var iarr = (int)r;
      for (int i = 0; i < h; i++)
      {
        float val = 0;
        int ti = 0;
        for (int j = 0; j <= iarr - 1; j++) val += scl[i * w + j];
        int li = 0;
        int ri = iarr;
        int count = iarr;
        // Edge windows shrink: with r = 1, output 0 averages samples 0–1, inner outputs average
        // three samples, and the last averages the final two. This phase reads index 2r, so a row
        // needs at least 2r + 1 samples.
        while (ti <= iarr)
        {
          val += scl[i * w + ri++];
          count++;
          tcl[i * w + ti++] = val / count;
        }
        while (ti <= w - 1 - iarr)
        {
          val += scl[i * w + ri++] - scl[i * w + li++];
          tcl[i * w + ti++] = val / count;
        }
        while (ti <= w - 1)
        {
          val += -scl[i * w + li++];
          count--;
          tcl[i * w + ti++] = val / count;
        }
      }
    }
    static void BoxBlurV4(float[] scl, float[] tcl, int w, int h, float r)
    {
      var iarr = (int)r;
      for (int i = 0; i < w; i++)
      {
        float val = 0;
        int ti = 0;
        int li = 0;
        int ri = iarr;
        int count = iarr;
        for (int j = 0; j <= iarr - 1; j++) val += scl[j * w + i];
        while (ti <= iarr)
        {
          val += scl[ri++ * w + i];
          count++;
          tcl[ti * w + i] = val / count;
          ti++;
        }
        while (ti <= h - 1 - iarr)
        {
          val += scl[ri++ * w + i] - scl[li++ * w + i];
          tcl[ti * w + i] = val / count;
          ti++;
        }
        while (ti <= h - 1)
        {
          val += -scl[li++ * w + i];
          count--;
          tcl[ti * w + i] = val / count;
          ti++;
        }
      }
    }
  }

}
