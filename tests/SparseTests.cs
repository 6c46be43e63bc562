/*
 * Tests sparse sampling and the interpolations that rebuild an image from its samples. Sparse must
 * keep about the asked percentage of pixels at their value. The rebuilding tests sample a linear
 * ramp on a fixed lattice, interpolate it with each method, and compare the result with the ramp
 * away from the borders or at chosen pixels.
 */
using System;
using System.Linq;
using Common.SimpleImageProcessing;
using Xunit;

public class SparseTests
{
    [Theory]
    [InlineData("RANDOM")]
    [InlineData("FLOYD")]
    [InlineData("UNIFORM")]
    public void SparseKeepsAboutTheAskedShareOfPixels(string method)
    {
        // Asking for 20 on a 100 x 100 image of 50s should keep 17 to 23 percent of the pixels,
        // and each one is either dropped to 0 or keeps 50.
        var img = new Img(100, 100, 50).Sparse(method, 20);
        Assert.InRange(img.data.Count(v => v != 0) / 10000.0, 0.17, 0.23);
        Assert.All(img.data, v => Assert.True(v == 0 || v == 50));
    }

    /// <summary>
    /// The value is 50 + x + 0.5y, so it spans 50 at (0, 0) to 133.5 at (59, 49).
    /// </summary>
    static Img Ramp()
    {
        var ramp = new Img(60, 50);
        for (int y = 0; y < 50; y++)
            for (int x = 0; x < 60; x++)
                ramp.data[y * 60 + x] = 50 + x + 0.5f * y;
        return ramp;
    }

    static Img Samples(Img img)
    {
        var samples = img.EmptyClone();
        for (int y = 0; y < img.height; y++)
            for (int x = 0; x < img.width; x++)
                if ((x + 3 * y) % 7 == 0) samples.data[y * img.width + x] = img.data[y * img.width + x];
        return samples;
    }

    public static TheoryData<Func<Img, Img>> Interpolations => new TheoryData<Func<Img, Img>>
    {
        img => img.InterpolateSparse("gauss"),
        img => img.InterpolateSparse("linear"),
        img => img.InterpolateSparse("X"),
        img => img.InterpolateSparseLinear(),
    };

    [Theory]
    [MemberData(nameof(Interpolations))]
    public void InterpolationRebuildsASmoothRampFromItsSamples(Func<Img, Img> interpolate)
    {
        var ramp = Ramp();
        var rebuilt = interpolate(Samples(ramp));
        // Only the interior, 8 pixels in from each edge, must be rebuilt to within 1.0.
        for (int y = 8; y < 42; y++)
            for (int x = 8; x < 52; x++)
                Assert.Equal(ramp.data[y * 60 + x], rebuilt.data[y * 60 + x], 1.0);
    }

    [Fact]
    public void LanczosInterpolationStaysWithinTheRangeOfTheSamples()
    {
        var samples = Samples(Ramp());
        samples.MinMax(out _, out float sampleMax);
        var rebuilt = samples.Clone().InterpolateSparse("lanczos");
        Assert.Equal(60, rebuilt.width);
        rebuilt.MinMax(out float min, out float max);
        // (0, 0) is a sample holding the ramp's minimum, 50.
        Assert.Equal(50, min);
        Assert.Equal(sampleMax, max);
    }

    [Fact]
    public void LinearInterpolationAlongOneAxisFillsBetweenSamples()
    {
        var ramp = Ramp();
        var samples = Samples(ramp);
        var alongX = samples.InterpolateSparseLinear("X");
        var alongY = samples.InterpolateSparseLinear("Y");
        Assert.Equal(ramp.data[10 * 60 + 20], alongX.data[10 * 60 + 20], 3);
        // In row 10 the first sample is at x = 5, because (5 + 30) % 7 == 0, so pixels left of it
        // stay 0; likewise column 10 has its first sample at y = 6.
        Assert.Equal(0, alongX.data[10 * 60 + 0]);
        Assert.Equal(ramp.data[20 * 60 + 10], alongY.data[20 * 60 + 10], 3);
        Assert.Equal(0, alongY.data[0 * 60 + 10]);
        Assert.Equal(alongX.data, samples.InterpolateSparse("X").data);
        Assert.Equal(alongY.data, samples.InterpolateSparse("Y").data);
    }
}
