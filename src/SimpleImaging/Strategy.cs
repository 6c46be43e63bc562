namespace Common.SimpleImageProcessing
{
    /// <summary>
    /// Configuration of the windows a registration correlates.
    /// </summary>
    public enum Strategy
    {
        None,
        SingleCenter,
        FourCenter,
        FiveCenter,
        EightCenter,
        Direct,
        Turbo
    }

    /// <summary>
    /// Preprocessing of the images before a registration.
    /// </summary>
    public enum PreprocessingType
    {
        None,
        Edges,
        Gradients
    }
}
