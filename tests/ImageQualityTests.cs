/*
 * Checks ImageQuality measurements: contrast, brightness, focus and signal-to-noise. It checks
 * that they do not change between 8-bit and 16-bit depth, covers the contrast-and-brightness-only
 * variant with given black and white levels, and checks that LoadFromFile reads back the INI
 * report. Expected scores are rebuilt here with the similarity formula below.
 */
using System.IO;
using Common.SimpleImageProcessing;
using Xunit;

public class ImageQualityTests
{
    /// <summary>
    /// The result approaches 1 when x and y are equal and large compared with 0.01, and falls as
    /// they differ; the 0.01 keeps the denominator positive when both are 0.
    /// </summary>
    static double Similarity(double x, double y) => 2 * x * y / (x * x + y * y + 0.01);

    static Img TwoLevels()
    {
        var img = new Img(64, 64);
        // The left 32 columns are 100 and the right 32 are 156, so each level covers 2048 of the
        // 4096 pixels.
        for (int i = 0; i < img.data.Length; i++) img.data[i] = i % 64 < 32 ? 100 : 156;
        return img;
    }

    static Img Deep(Img img)
    {
        // Scaling by 256 and marking the result Gray16 gives the same picture at 16-bit depth.
        var deep = img * 256;
        deep.Bits = Bitness.Gray16;
        return deep;
    }

    [Fact]
    public void QualityIsMeasuredAlikeOn8And16Bits()
    {
        var quality = ImageQuality.MeasureFromImage(TwoLevels());
        Assert.Equal("64x64", quality.Size);
        // 28 is half the gap between the two levels (56 / 2) and 128 is their mean, both put on a
        // 0..1 scale by dividing by 255.
        Assert.Equal(100 * Similarity(28 / 255.0, 0.1666), quality.contrast, 3);
        Assert.Equal(100 * Similarity(128 / 255.0, 0.5), quality.brightness, 3);

        var texture = TestImages.Rounded(TestImages.Texture(64, 64));
        var sharp = ImageQuality.MeasureFromImage(texture);
        var deep = ImageQuality.MeasureFromImage(Deep(texture));
        Assert.Equal(sharp.contrast, deep.contrast, 3);
        Assert.Equal(sharp.brightness, deep.brightness, 3);
        Assert.Equal(sharp.focus, deep.focus, 3);
        Assert.Equal(sharp.signal_noise, deep.signal_noise, 3);
        // Blurring must lower the focus score.
        Assert.True(sharp.focus > ImageQuality.MeasureFromImage(texture.Clone().Blur(3)).focus);
    }

    [Fact]
    public void ContrastAndBrightnessAloneCountTheClampedLevels()
    {
        var img = TwoLevels();
        var full = ImageQuality.MeasureFromImage(img);
        foreach (var measured in new[] { img, Deep(img) })
        {
            // The levels 100 and 156 are passed on the 8-bit scale for the 16-bit image too, and
            // still give the same counts.
            var quality = ImageQuality.MeasureCBFromImage(measured, 0, 0, 100, 156);
            Assert.Equal(full.contrast, quality.contrast, 3);
            Assert.Equal(full.brightness, quality.brightness, 3);
            // This variant leaves focus at 0.
            Assert.Equal(0, quality.focus);
            // All 2048 pixels at 100 count as black and all 2048 at 156 count as white.
            Assert.Equal(2048, quality.H.black);
            Assert.Equal(2048, quality.H.white);
        }
    }

    [Fact]
    public void QualityReportsAreWrittenAndReadBack()
    {
        Culture.Initialize();
        var quality = ImageQuality.MeasureFromImage(TestImages.Rounded(TestImages.Texture(40, 30)));
        string info = quality.ShowInfo();
        // Each report line is indented by two spaces, and numbers carry two decimals.
        Assert.Contains(string.Format("  Contrast(%): {0:0.00}", quality.contrast), info);
        Assert.Contains(string.Format("  Focus(%): {0:0.00}", quality.focus), info);
        Assert.Contains(string.Format("  First: {0}", quality.H.first), info);

        // The file is deleted right after loading, before any assertion can fail and leave it
        // behind.
        string file = Path.Combine(Path.GetTempPath(), "ImageQualityTests.ini");
        File.WriteAllText(file, quality.ShowInfoAsINI());
        var loaded = ImageQuality.LoadFromFile(file);
        File.Delete(file);
        Assert.Equal(new[] { 40, 30 }, new[] { loaded.Width, loaded.Height });
        Assert.Equal(quality.contrast, loaded.contrast, 3);
        Assert.Equal(quality.brightness, loaded.brightness, 3);
        Assert.Equal(quality.focus, loaded.focus, 3);
        Assert.Equal(quality.signal_noise, loaded.signal_noise, 3);
        Assert.Equal(new[] { quality.H.first, quality.H.last }, new[] { loaded.H.first, loaded.H.last });
        Assert.Equal(new[] { quality.H.black, quality.H.white }, new[] { loaded.H.black, loaded.H.white });
        Assert.Equal(quality.H.mean, loaded.H.mean, 3);
        Assert.Equal(quality.H.variance, loaded.H.variance, 3);
    }
}
