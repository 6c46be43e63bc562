/*
 * Checks statistics on small images whose results can be worked out by hand: error measures,
 * sharpness, histograms and their images, and peak finding. Levels builds a 100-pixel image with
 * known counts per gray level, scaled by 256 for 16-bit, so the same histogram results must hold
 * at both bit depths.
 */
using System;
using Common.SimpleImageProcessing;
using Xunit;

public class StatisticsTests
{
    [Fact]
    public void StatisticsOfKnownImages()
    {
        var a = new Img(2, 2) { data = new float[] { 1, 2, 3, 4 } };
        var b = new Img(2, 2) { data = new float[] { 1, 2, 3, 6 } };
        a.MinMax(out float min, out float max);
        Assert.Equal(1, min);
        Assert.Equal(4, max);
        // Squared deviations from 2.5 sum to 5, divided by n - 1 = 3.
        Assert.Equal(5 / 3.0, a.VarianceMean(out float mean), 5);
        Assert.Equal(2.5, mean);
        Assert.Equal(5 / 3.0, a.Variance(), 5);
        Assert.Equal(2.5, a.Mean());
        // Only the last pixel differs, by 2: squared error 4 over 4 pixels gives 1, absolute error
        // 2 over 4 gives 0.5.
        Assert.Equal(1, a.Mse(b));
        Assert.Equal(1, a.Rmse(b));
        Assert.Equal(1, a.Rmsd(b));
        Assert.Equal(0.5, a.Mae(b));
        // 30 is the sum of squares of a and 4 the summed squared error; 16 is the squared maximum
        // of a over the mean squared error of 1.
        Assert.Equal(10 * Math.Log10(30 / 4.0001), a.Snr(b), 4);
        Assert.Equal(10 * Math.Log10(16 / 1.0001), a.Psnr(b), 4);
        Assert.Equal(20 * Math.Log10(255), a.Psnr(b, 255f), 4);
        Assert.Equal(4, a.Psnr(a.Clone(), 255f));

        var ramp = new Img(4, 4);
        for (int i = 0; i < 16; i++) ramp.data[i] = i % 4 + 10 * (i / 4);
        ramp.Sharpness(out float xy, out float x, out float y);
        // Across a row values rise by 1 and down a column by 10, matching y = 10x; xy is their
        // sum.
        Assert.Equal(new[] { 44f, 4, 40 }, new[] { xy, x, y });
        Assert.Equal(44, ramp.SharpnessL1NormXy());
    }

    [Fact]
    public void SsimScoresIdenticalImagesAboveDifferentOnes()
    {
        var a = TestImages.Rounded(TestImages.Texture(300, 260, 1));
        var b = TestImages.Rounded(TestImages.Texture(300, 260, 2));
        Assert.Equal(1, a.Ssim(a.Clone()), 2);
        Assert.InRange(a.Ssim(b), 0.3, 0.8);
        Assert.Equal(1, a.DownscaledSsim(a.Clone()), 2);
        Assert.InRange(a.DownscaledSsim(b), 0.3, 0.8);
    }

    static Img Levels(Bitness bits)
    {
        var img = new Img(10, 10, 0, bits);
        float[] values = { 0, 5, 100, 200, 255 };
        int[] counts = { 10, 20, 50, 15, 5 };
        for (int level = 0, i = 0; level < 5; level++)
            for (int n = 0; n < counts[level]; n++)
                img.data[i++] = values[level] * (bits == Bitness.Gray16 ? 256 : 1);
        return img;
    }

    [Theory]
    [InlineData(Bitness.Gray8)]
    [InlineData(Bitness.Gray16)]
    public void HistogramsCountTheLevels(Bitness bits)
    {
        var img = Levels(bits);
        var histogram = Histogram.Create(img);
        Assert.Equal(new[] { 0, 255 }, new[] { histogram.first, histogram.last });
        Assert.Equal(new long[] { 10, 5 }, new[] { histogram.black, histogram.white });
        Assert.Equal(20, histogram.data[5]);
        // (5 * 20 + 100 * 50 + 200 * 15 + 255 * 5) / 100 = 93.75.
        Assert.Equal(93.75, histogram.mean, 5);
        double secondMoment = (25 * 20 + 10000 * 50 + 40000 * 15 + 65025 * 5) / 100.0;
        // The variance field is compared with the square root of second moment minus squared mean.
        Assert.Equal(Math.Sqrt(secondMoment - 93.75 * 93.75), histogram.variance, 3);

        var clipped = Histogram.CreateEx(img, 0.15, 0.1, 5, 200);
        Assert.Equal(new[] { 5, 200 }, new[] { clipped.first, clipped.last });
        // Black counts levels 0 and 5 (10 + 20), white levels 200 and 255 (15 + 5); 30 of 100
        // pixels gives 0.3.
        Assert.Equal(new long[] { 30, 20 }, new[] { clipped.black, clipped.white });
        Assert.Equal(0.3, clipped.Black_pct, 5);

        long[] hist256 = img.Histogram256();
        // The 16-bit image, binned into 256 levels, must give the 8-bit counts.
        Assert.Equal(new long[] { 10, 20, 50, 15, 5 }, new[] { hist256[0], hist256[5], hist256[100], hist256[200], hist256[255] });
        float[] normalized = img.NormalizedHistogram256();
        Assert.Equal(256, normalized.Length);
        // Counts are divided by the pixel total: 50 / 100 and 20 / 100.
        Assert.Equal(0.5, normalized[100], 5);
        Assert.Equal(0.2, normalized[5], 5);
    }

    [Fact]
    public void HistogramImagesDrawABarForEachLevel()
    {
        var img = Levels(Bitness.Gray8);
        var normalizedImage = ImgStatistics.CreateNormalizedHistogramImage(img.NormalizedHistogram256());
        Assert.Equal(256, normalizedImage.width);
        Assert.Equal(120, normalizedImage.height);
        // Bars are drawn as 0 on a 255 background from the bottom row up, so the taller bar of
        // level 100 starts higher than that of level 5.
        Assert.Equal(0, normalizedImage.data[19 * 256 + 100]);
        Assert.Equal(255, normalizedImage.data[18 * 256 + 100]);
        Assert.Equal(0, normalizedImage.data[72 * 256 + 5]);
        Assert.Equal(255, normalizedImage.data[70 * 256 + 5]);

        var countImage = ImgStatistics.CreateHistogramImage(img.Histogram256(), 256, 120);
        Assert.Equal(0, countImage.data[19 * 256 + 100]);
        Assert.Equal(255, countImage.data[18 * 256 + 100]);
        Assert.Equal(0, countImage.data[71 * 256 + 5]);
        Assert.Equal(255, countImage.data[70 * 256 + 5]);
        // Level 50 has no pixels, so its column stays 255 even near the bottom.
        Assert.Equal(255, countImage.data[100 * 256 + 50]);

        var picture = Histogram.Create(img).MakeImage();
        Assert.Equal(140, picture.height);
        Assert.Equal(0, picture.data[0 * 256 + 100]);
        Assert.Equal(0, picture.data[83 * 256 + 200]);
        Assert.Equal(255, picture.data[82 * 256 + 200]);
        Assert.Equal(255, picture.data[119 * 256 + 50]);
        // Rows from 121 down hold 50 in column 50, below the 120-row plot.
        Assert.Equal(255, picture.data[120 * 256 + 50]);
        Assert.Equal(50, picture.data[121 * 256 + 50]);
        Assert.Equal(50, picture.data[139 * 256 + 50]);
    }

    [Fact]
    public void PeaksAreTheLargestValues()
    {
        var img = new Img(5, 4);
        img.data[2 * 5 + 3] = 9;
        img.data[1 * 5 + 1] = 7;
        img.data[3 * 5 + 4] = 8;
        Assert.Equal(new System.Drawing.PointF(3, 2), img.LocalizeMaximum());
        var peaks = img.TakeMax(3);
        // TakeMax lists the three largest values in ascending order, so the middle one is 8 at (4,
        // 3).
        Assert.Equal(new[] { 7f, 8, 9 }, new[] { peaks[0].Value, peaks[1].Value, peaks[2].Value });
        Assert.Equal(4, peaks[1].Location.X);
        Assert.Equal(3, peaks[1].Location.Y);
    }
}
