namespace Common.SimpleImageProcessing
{
    /// <summary>
    /// Weight of the points in a local weighted average.
    /// </summary>
    public enum LocalAverageMode
    {
        Gaussian = 1,
        Lancozos10 = 2,
        Triangle1 = 3
    }
}
