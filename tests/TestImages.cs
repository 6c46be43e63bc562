using System;
using Common.SimpleImageProcessing;

/// <summary>
/// Images made for the tests.
/// </summary>
internal static class TestImages
{
    /// <summary>
    /// Smooth random texture in [0, 255], like a microscope image.
    /// </summary>
    public static Img Texture(int width, int height, int seed = 1)
    {
        var random = new Random(seed);
        var img = new Img(width, height);
        for (int i = 0; i < img.data.Length; i++) img.data[i] = random.Next(256);
        // Blurring narrows the range, so the result is stretched back to the full 0 to 255.
        return img.Blur(2).Normalize(0, 255);
    }

    /// <summary>
    /// Two windows of one texture: the content of moved lies (dx, dy) further than in reference.
    /// </summary>
    public static void MovedPair(int size, int dx, int dy, out Img reference, out Img moved)
    {
        // A margin of 20 on each side keeps offsets of up to 20 pixels inside the texture.
        var texture = Texture(size + 40, size + 40);
        reference = texture.Clone().SubImage(20, 20, size, size);
        moved = texture.Clone().SubImage(20 - dx, 20 - dy, size, size);
    }

    /// <summary>
    /// The image with its values rounded, as an 8 or 16 bit image holds them.
    /// </summary>
    public static Img Rounded(Img img, Bitness bits = Bitness.Gray8)
    {
        var res = img.Clone();
        res.Bits = bits;
        // Rounding makes the float data match what an integer image can hold.
        for (int i = 0; i < res.data.Length; i++) res.data[i] = (float)Math.Round(res.data[i]);
        return res;
    }
}
