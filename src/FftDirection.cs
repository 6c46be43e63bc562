namespace Common.SimpleImageProcessing
{
  /// <summary>
  /// Direction of the Fourier transform
  /// </summary>
  public enum FftDirection
  {
    Forward,
    Backward
  }
}
