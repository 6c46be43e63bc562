/*
 * Runs the filters on small synthetic images with known answers: one bright pixel for smoothing, a
 * constant image for Vanvliet edges, a 0/100 step for Sobel and Edges, salted texture for medians
 * and analytic surfaces for background fits.
 */
using System;
using Common.SimpleImageProcessing;
using Xunit;

public class FilterTests
{
    /// <summary>
    /// Vanvliet is applied along x then y to smooth in two dimensions like the others.
    /// </summary>
    public static TheoryData<Func<Img, Img>> Smoothings => new TheoryData<Func<Img, Img>>
    {
        img => img.Blur(2),
        img => img.BoxBlur(2),
        img => img.GaussianIir2d(3),
        img => img.Vanvliet(2, 'x').Vanvliet(2, 'y'),
    };

    [Theory]
    [MemberData(nameof(Smoothings))]
    public void SmoothingSpreadsABrightPixelSymmetricallyAndKeepsItsTotal(Func<Img, Img> smooth)
    {
        var img = new Img(31, 31);
        img.data[15 * 31 + 15] = 1000;
        var smoothed = smooth(img);
        // Each smoothing must keep the total of 1000 within 0.5, leave at most half on the centre,
        // reach two pixels away, and then be mirror-symmetric and equal along both axes.
        float total = 0;
        foreach (var v in smoothed.data) total += v;
        Assert.Equal(1000, total, 0.5);
        Assert.InRange(smoothed.data[15 * 31 + 15], 1, 500);
        Assert.True(smoothed.data[15 * 31 + 17] > 1);
        for (int d = 1; d < 15; d++)
        {
            Assert.Equal(smoothed.data[15 * 31 + 15 + d], smoothed.data[15 * 31 + 15 - d], 2);
            Assert.Equal(smoothed.data[(15 + d) * 31 + 15], smoothed.data[(15 - d) * 31 + 15], 2);
            Assert.Equal(smoothed.data[15 * 31 + 15 + d], smoothed.data[(15 + d) * 31 + 15], 2);
        }
    }

    [Fact]
    public void VanvlietWithBoundaryConditionsKeepsAConstantImageAlongBothAxes()
    {
        foreach (char axis in new[] { 'x', 'y' })
        {
            // With boundary conditions on, a constant 1 must stay 1 within 1e-3 right up to the
            // edges.
            var smoothed = new Img(20, 20, 1).Vanvliet(2, axis, true);
            Assert.All(smoothed.data, v => Assert.Equal(1, v, 1e-3));
        }
    }

    static Img Step(bool alongX)
    {
        var img = new Img(16, 16);
        for (int y = 0; y < 16; y++)
            for (int x = 0; x < 16; x++)
                img.data[y * 16 + x] = (alongX ? x : y) >= 8 ? 100 : 0;
        return img;
    }

    [Fact]
    public void SobelFindsTheStepEdgeAndItsDirection()
    {
        foreach (bool alongX in new[] { true, false })
        {
            var magnitude = Step(alongX).Sobel(out var directions);
            var gradientDirections = Step(alongX).GradientDirections();
            for (int y = 1; y < 15; y++)
                for (int x = 1; x < 15; x++)
                {
                    int across = alongX ? x : y;
                    // Sobel weights 1, 2, 1 times the 100 step give 400 on both columns beside the
                    // step, 7 and 8, and 0 elsewhere.
                    Assert.Equal(across == 7 || across == 8 ? 400 : 0, magnitude.data[y * 16 + x]);
                    Assert.Equal(directions.data[y * 16 + x], gradientDirections.data[y * 16 + x]);
                }
            Assert.Equal(alongX ? -Math.PI / 2 : Math.PI, directions.data[alongX ? 5 * 16 + 8 : 8 * 16 + 5], 5);
        }
    }

    [Fact]
    public void EdgesBrightenOneSideOfAStepAndDarkenTheOther()
    {
        var edges = Step(true).Edges(1, 1.1f);
        // Far from the step the output sits at mid grey 127.5; left of the step it darkens below
        // 80, right of it brightens above 175.
        Assert.Equal(127.5, edges.data[8 * 16 + 2], 0.5);
        Assert.True(edges.data[8 * 16 + 6] < 80);
        Assert.True(edges.data[8 * 16 + 9] > 175);
    }

    [Fact]
    public void MedianRemovesSaltNoise()
    {
        // Blurring first keeps each pixel near its neighbours, so a radius-1 median replacing the
        // 255 spikes lands within 10 of the clean value.
        var img = TestImages.Rounded(TestImages.Texture(20, 15)).BoxBlur(3);
        var salted = img.Clone();
        salted.data[7 * 20 + 9] = 255;
        salted.data[3 * 20 + 15] = 255;
        var median = salted.Median(1);
        Assert.InRange(median.data[7 * 20 + 9], img.data[7 * 20 + 9] - 10, img.data[7 * 20 + 9] + 10);
        Assert.InRange(median.data[3 * 20 + 15], img.data[3 * 20 + 15] - 10, img.data[3 * 20 + 15] + 10);
    }

    [Fact]
    public void HistogramMedianAgreesWithMedian()
    {
        var img = TestImages.Rounded(TestImages.Texture(21, 16));
        // All three histogram medians must match the plain median of radius 2 exactly.
        Assert.Equal(img.Clone().Median(2).data, img.Clone().Median3(2).data);
        Assert.Equal(img.Clone().Median(2).data, img.Clone().Median1(2).data);
        Assert.Equal(img.Clone().Median(2).data, img.Clone().Median2(2).data);
    }

    [Fact]
    public void FloydDitheringKeepsTheMean()
    {
        var img = new Img(40, 40, 100);
        // Dithering between 0 and 255 leaves only those two values yet keeps the mean of 100
        // within 2.
        var dithered = img.Floyd(0, 255, 128);
        Assert.All(dithered.data, v => Assert.True(v == 0 || v == 255));
        Assert.Equal(100, dithered.Mean(), 2.0);
    }

    [Fact]
    public void PointOperationsMapEachPixel()
    {
        var img = new Img(4, 1) { data = new float[] { 0.1f, 0.4f, 0.6f, 0.9f } };
        Assert.Equal(new[] { 0.9f, 0.6f, 0.4f, 0.1f }, img.Clone().Invert().data, new FloatComparer());
        Assert.Equal(new float[] { 0, 0, 1, 1 }, img.Clone().Binarize().data);
        Assert.Equal(new float[] { 5, 5, 9, 9 }, img.Clone().Binarize(0.5f, 5, 9).data);
        // Plain Binarize splits these between 0.4 and 0.6; BinarizeRange marks with 1 the values
        // between 0.3 and 0.7.
        Assert.Equal(new float[] { 0, 1, 1, 0 }, img.Clone().BinarizeRange(0.7f, 0.3f).data);

        var holes = new Img(3, 3) { data = new float[] { 1, 0, 3, 0, 0, 0, 5, 0, 0 } };
        // Zeros take values from non-zero neighbours, 2 between 1 and 3, while the corner whose
        // neighbours are all zero stays 0.
        Assert.Equal(new float[] { 1, 2, 3, 3, 3, 3, 5, 5, 0 }, ImgProcessing.SaltAndPepper(holes).data);

        var texture = TestImages.Texture(30, 30).ScaleAndAddValue(0.2f, 10);
        var normalized = texture.NormalizeContrastAndBrightness(50, 10);
        float variance = normalized.VarianceMean(out float mean);
        // Mean 127.5 and deviation 25.5 equal 50 % and 10 % of 255; a constant image, with no
        // spread, maps wholly to 127.5.
        Assert.Equal(127.5, mean, 0.5);
        Assert.Equal(25.5, Math.Sqrt(variance), 0.5);
        Assert.All(new Img(5, 5, 80).NormalizeContrastAndBrightness(50, 10).data, v => Assert.Equal(127.5f, v));
    }

    class FloatComparer : System.Collections.Generic.IEqualityComparer<float>
    {
        public bool Equals(float a, float b) => Math.Abs(a - b) < 1e-5;
        /// <summary>
        /// Every value hashes to 0, so comparison always falls through to the 1e-5 tolerance in
        /// Equals.
        /// </summary>
        public int GetHashCode(float v) => 0;
    }
    [Fact]
    public void BackgroundFitsReproduceQuadricAndCubicSurfaces()
    {
        var quadric = new Img(40, 30);
        var cubic = new Img(40, 30);
        for (int y = 0; y < 30; y++)
            for (int x = 0; x < 40; x++)
            {
                // u and v centre the coordinates to about -0.5..0.5; each fit must reproduce its
                // own surface within 0.05, while a quadric fit of the cubic must miss by a mean
                // absolute error above 0.5.
                float u = (x - 20) / 40f, v = (y - 15) / 30f;
                quadric.data[y * 40 + x] = 100 + 30 * u - 20 * v + 50 * u * u + 40 * u * v - 60 * v * v;
                cubic.data[y * 40 + x] = quadric.data[y * 40 + x] + 80 * u * u * u - 30 * u * v * v;
            }
        var fitQuadric = quadric.Clone().BackgroundQuadric();
        var fitCubic = cubic.Clone().BackgroundCubic();
        Assert.Equal(40, fitCubic.width);
        Assert.Equal(30, fitCubic.height);
        for (int i = 0; i < quadric.data.Length; i++)
        {
            Assert.Equal(quadric.data[i], fitQuadric.data[i], 0.05);
            Assert.Equal(cubic.data[i], fitCubic.data[i], 0.05);
        }
        Assert.True(cubic.Clone().BackgroundQuadric().Mae(cubic) > 0.5);
    }
}
