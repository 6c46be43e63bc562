namespace Common.SimpleImageProcessing
{
  /// <summary>
  /// Complex image: real and imaginary parts
  /// </summary>
  public class ImgCplx
  {
    public Img Re { get; set; }
    public Img Im { get; set; }

    /// <summary>
    /// Complex image with the copy of img as real part and a zero imaginary part
    /// </summary>
    public ImgCplx(Img img) : this(img.Clone(), img.EmptyClone())
    {
    }

    ImgCplx(Img re, Img im)
    {
      Re = re;
      Im = im;
    }

    /// <summary>
    /// Complex image made of the two images themselves
    /// </summary>
    public static ImgCplx MakeFromTwoImagesNoCopy(Img re, Img im)
    {
      return new ImgCplx(re, im);
    }

    /// <summary>
    /// Complex conjugation in place
    /// </summary>
    public ImgCplx Conj()
    {
      ImgMath.ScaleAndAddValue(Im, -1);
      return this;
    }

    /// <summary>
    /// Pixel-by-pixel complex product
    /// </summary>
    public static ImgCplx Mul(ImgCplx a, ImgCplx b)
    {
      var re = ImgMath.Sub(ImgMath.Mul(a.Re.Clone(), b.Re), ImgMath.Mul(a.Im.Clone(), b.Im));
      var im = ImgMath.Add(ImgMath.Mul(a.Re.Clone(), b.Im), ImgMath.Mul(a.Im.Clone(), b.Re));
      return new ImgCplx(re, im);
    }
  }
}
