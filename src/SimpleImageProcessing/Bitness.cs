namespace Common.SimpleImageProcessing
{
    /// <summary>
    /// Bits of a grey-scale pixel.
    /// </summary>
    public enum Bitness
    {
        Gray8 = 8,
        Gray16 = 16
    }
}
