/*
 * Runs single-precision FFTW transforms on interleaved complex float buffers and uses them to
 * estimate the shift between two images by phase correlation. Fftw1d and Fftw2d copy managed data
 * into FFTW-allocated buffers, create a plan, execute it and copy the result back. On the backward
 * direction they divide by the element count, so a forward-then-backward pair restores the input.
 * The ImgCplx extensions run Fftw2d in place on the Re and Im arrays. The correlation methods
 * chain forward transforms, a conjugate product, an inverse transform and a maximum search.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using fftwlib;
using Common.SimpleImageProcessing;

namespace Common.SimpleImageProcessing
{
	/// <summary>
	/// Обёртка для fftw
	/// </summary>
  public static class ImgFftw
  {
    /// <summary>
    /// Guards plan creation and destruction, because FFTW's planner calls are not thread-safe while
    /// execute is.
    /// </summary>
    static object lock_fftplan = new object();
    public static void Fftw1d(FftDirection dir, float[] x)
    {
      // x holds interleaved re/im pairs, so size is the complex count; an 8-element array is 4
      // complex points.
      var size = x.Length/2;
      var punx = fftwf.malloc(size * 8);
      var puny = fftwf.malloc(size * 8);
      float[] localX = new Single[size * 2];
      float[] localY = new Single[size * 2];
      var h1 = GCHandle.Alloc(localX, GCHandleType.Pinned);
      var h2 = GCHandle.Alloc(localY, GCHandleType.Pinned);
      IntPtr plan = IntPtr.Zero;
      fftw_direction direction = fftw_direction.Forward;
      switch (dir)
      {
        case FftDirection.Backward:
          direction = fftw_direction.Backward;
          break;
        case FftDirection.Forward:
          direction = fftw_direction.Forward;
          break;
      }

      lock (lock_fftplan)
      {
        plan = fftwf.dft_1d(size, punx, puny, direction, fftw_flags.Estimate);
      }
      for (int i = 0; i < size * 2; i++) localX[i] = x[i];
      for (int i = 0; i < size * 2; i++) localY[i] = 0;

      Marshal.Copy(localX, 0, punx, size * 2);
      Marshal.Copy(localY, 0, puny, size * 2);

      fftwf.execute(plan);
      Marshal.Copy(puny, localY, 0, size * 2);
      if (direction != fftw_direction.Forward)
      {
        // FFTW transforms are unnormalized, so backward output is divided by size; with size 4 a
        // forward then backward pass would otherwise return the input times 4.
        for (int i = 0; i < size * 2; i++) x[i] = localY[i] / size;
      }
      else
      {
        for (int i = 0; i < size * 2; i++) x[i] = localY[i];
      }
      h1.Free();
      h2.Free();
      fftwf.free(punx);
      fftwf.free(puny);
      lock (lock_fftplan)
      {
        fftwf.destroy_plan(plan);
      }
    }
    public static void Fftw2d(FftDirection dir, float[] cRe, float[] cIm, int nx, int ny)
    {
      var size = nx * ny;
      var punx = fftwf.malloc(size * 8);
      var puny = fftwf.malloc(size * 8);
      float[] localX = new float[size * 2];
      float[] localY = new float[size * 2];
      var h1 = GCHandle.Alloc(localX, GCHandleType.Pinned);
      var h2 = GCHandle.Alloc(localY, GCHandleType.Pinned);
      IntPtr plan = IntPtr.Zero;
      fftw_direction direction = fftw_direction.Forward;
      switch (dir)
      {
        case FftDirection.Backward:
          direction = fftw_direction.Backward;
          break;
        case FftDirection.Forward:
          direction = fftw_direction.Forward;
          break;
      }
      lock (lock_fftplan)
      {
        plan = fftwf.dft_2d(nx, ny, punx, puny, direction, fftw_flags.Estimate);
      }
      // Packs pixel (i, j) from row-major cRe/cIm into pair index i*ny + j; for nx = 4, ny = 3,
      // pixel (1, 2) at cRe[9] goes to floats 10 and 11. The unpacking loops use the same order,
      // so each result returns to its own pixel.
      int pos = 0;
      for (int i = 0; i < nx; i++)
        for (int j = 0; j < ny; j++)
        {
          localX[pos] = cRe[j * nx + i];
          localX[pos + 1] = cIm[j * nx + i];
          pos += 2;
        }
      Marshal.Copy(localX, 0, punx, size * 2);
      Marshal.Copy(localY, 0, puny, size * 2);

      fftwf.execute(plan);
      Marshal.Copy(puny, localY, 0, size * 2);
      if (direction != fftw_direction.Forward)
      {
        int outPos = 0;
        for (int i = 0; i < nx; i++)
          for (int j = 0; j < ny; j++)
          {
            cRe[j * nx + i] = localY[outPos] / size;
            cIm[j * nx + i] = localY[outPos + 1] / size;
            outPos += 2;
          }
      }
      else
      {
        int outPos = 0;
        for (int i = 0; i < nx; i++)
          for (int j = 0; j < ny; j++)
          {
            cRe[j * nx + i] = localY[outPos];
            cIm[j * nx + i] = localY[outPos + 1];
            outPos += 2;
          }
      }
      h1.Free();
      h2.Free();
      fftwf.free(punx);
      fftwf.free(puny);
      lock (lock_fftplan)
      {
        fftwf.destroy_plan(plan);
      }
    }
    public static ImgCplx Fftw(this Img img)
    {
      return Fftw(new ImgCplx(img));
    }
    public static PointF PhaseCorrelationW(this Img img, Img other)
    {
      Img peak;
      return PhaseCorrelationW(img, other, out peak);
    }
    public static PointF PhaseCorrelationW(this Img img, Img other, out Img peak)
    {
      var spectrum1 = img.Clone().Fftw();
      var spectrum2 = other.Clone().Fftw();
      // Multiplying by the conjugate of the second spectrum makes the inverse transform a
      // cross-correlation whose maximum sits at the relative shift.
      spectrum2.Conj();
      // Complex product (a + bi)(c + di) split into parts: re = ac - bd, im = bc + ad, with c and
      // d taken from the conjugated spectrum.
      var re = ImgMath.Sub(ImgMath.Mul(spectrum1.Re.Clone(), spectrum2.Re), ImgMath.Mul(spectrum1.Im.Clone(), spectrum2.Im));
      var im = ImgMath.Add(ImgMath.Mul(spectrum1.Im.Clone(), spectrum2.Re), ImgMath.Mul(spectrum1.Re.Clone(), spectrum2.Im));
      var ccImg = ImgCplx.MakeFromTwoImagesNoCopy(re, im);
      peak = ccImg.Ifftw().Re;
      var shift = peak.LocalizeMaximum();
      // The correlation wraps around, so indices past the midpoint stand for negative shifts; with
      // width 64 a maximum at x = 60 becomes -4.
      if (shift.X > peak.width / 2.0) shift.X -= peak.width;
      if (shift.Y > peak.height / 2.0) shift.Y -= peak.height;
      return shift;
    }
    /// <summary>
    /// Вычисляет смещение на основе фазовой корреляции.
		/// (shift в итоге получаем в fft формате, а shifted - в обычном)
		/// </summary>
		/// <param name="img">Первое изображение</param>
		/// <param name="other">Второе изображение</param>
		/// <param name="peak">Пик</param>
		/// <returns>Смещение</returns>
    public static PointF PhaseCorrelationShiftedW(this Img img, Img other, out Img peak)
    {
      var spectrum1 = img.Clone().Fftw(); // Формируем образ 1
      var spectrum2 = other.Clone().Fftw(); // Формируем образ 2
      spectrum2.Conj(); //комплексное сопряжение
      var re = ImgMath.Sub(ImgMath.Mul(spectrum1.Re.Clone(), spectrum2.Re), ImgMath.Mul(spectrum1.Im.Clone(), spectrum2.Im));
      var im = ImgMath.Add(ImgMath.Mul(spectrum1.Im.Clone(), spectrum2.Re), ImgMath.Mul(spectrum1.Re.Clone(), spectrum2.Im));

      var ccImg = ImgCplx.MakeFromTwoImagesNoCopy(re, im);
      peak = ImgFftCommon.FftShift(ccImg.Ifftw().Re);
      var shift = peak.LocalizeMaximum(); //Берём координаты точки с максимумом
      // Half the size, by integer division, turns the position in the shifted peak image into a
      // signed shift; with width 64 a maximum at x = 30 gives -2, and width 65 also subtracts 32.
      shift.X -= peak.width / 2;
      shift.Y -= peak.height / 2;
      return shift;
    }
    public static ImgCplx Fftw(this ImgCplx imgCplx)
    {
      Fftw2d(FftDirection.Forward, imgCplx.Re.data, imgCplx.Im.data, imgCplx.Re.width, imgCplx.Re.height);
      return imgCplx;
    }
    public static ImgCplx Ifftw(this ImgCplx imgCplx)
    {
      Fftw2d(FftDirection.Backward, imgCplx.Re.data, imgCplx.Im.data, imgCplx.Re.width, imgCplx.Re.height);
      return imgCplx;
    }
  }
}
