/*
 * Checks the per-pixel arithmetic and range operations of Img, integral images, weighted sums of
 * several images and hashing. It also compares separable with full convolution, and tests the
 * cross-correlation error and translation search that locate a crop inside its source. Row builds
 * one-line images so inputs and outputs can be written as literal arrays.
 */
using System;
using Common.SimpleImageProcessing;
using Xunit;

public class ImgMathTests
{
    static Img Row(params float[] values)
    {
        // The image takes the given array as its data, so the row's length sets the width.
        return new Img(values.Length, 1) { data = values };
    }

    static void AssertRow(Img actual, params float[] expected)
    {
        // Comparing to 5 decimals allows for results of transcendental functions that are not
        // exact in float.
        for (int i = 0; i < expected.Length; i++) Assert.Equal(expected[i], actual.data[i], 5);
    }

    [Fact]
    public void ElementWiseOperationsWorkPixelByPixel()
    {
        Assert.Equal(new float[] { 3, -8 }, Row(1, 2).Mul(Row(3, -4)).data);
        Assert.Equal(new float[] { 4, -2 }, Row(1, 2).Add(Row(3, -4)).data);
        Assert.Equal(new float[] { -2, 6 }, Row(1, 2).Sub(Row(3, -4)).data);
        // The result is 2 * this + 1 * other + 4: for the first pixel 2 * 1 + 3 + 4 = 9, and for
        // the second 4 - 4 + 4 = 4.
        Assert.Equal(new float[] { 9, 4 }, Row(1, 2).LinearCombine(Row(3, -4), 2, 1, 4).data);
        Assert.Equal(new float[] { 2, -0.5f }, Row(6, 2).Div(Row(3, -4)).data);
        Assert.Equal(new float[] { 3, 1 }, Row(6, 2).Div(2).data);
        Assert.Equal(new float[] { 8, 27 }, Row(2, 3).Pow(3).data);
        Assert.Equal(new float[] { 4, 9 }, Row(-2, 3).Sqr().data);
        Assert.Equal(new float[] { 2, 3 }, Row(4, 9).Sqrt().data);
        Assert.Equal(new float[] { 2, 3 }, Row(-2, 3).Abs().data);
        AssertRow(Row(1, (float)Math.E).Log(), 0, 1);
        AssertRow(Row(0, 1).Exp(), 1, (float)Math.E);
        AssertRow(Row(0, (float)(Math.PI / 2)).Sin(), 0, 1);
        AssertRow(Row(0, (float)Math.PI).Cos(), 1, -1);
        AssertRow(Row((float)(Math.PI / 4)).Tan(), 1);
        Assert.Equal(Math.PI, ImgMath.Deg2Rad(180), 10);
        Assert.Equal(90, ImgMath.Rad2Deg(Math.PI / 2), 10);
    }

    [Fact]
    public void RangeOperationsMapClampAndReplaceValues()
    {
        // The smallest value maps to 10 and the largest to 20 linearly, so 4 lands halfway, at 15.
        Assert.Equal(new float[] { 10, 15, 20 }, Row(2, 4, 6).Normalize(10, 20).data);
        // The upper bound comes first: 0 rises to 1 and 9 drops to 5.
        Assert.Equal(new float[] { 1, 4, 5 }, Row(0, 4, 9).ClampValues(5, 1).data);
        // Values outside [1, 5] are replaced by -1 rather than clamped.
        Assert.Equal(new float[] { -1, 4, -1 }, Row(0, 4, 9).ModifyValuesOutOfRange(5, 1, -1).data);
        // Each value is scaled, then shifted: 1 * 2 + 1 = 3 and 3 * 2 + 1 = 7.
        Assert.Equal(new float[] { 3, 7 }, Row(1, 3).ScaleAndAddValue(2, 1).data);
    }

    [Fact]
    public void IntegralImageSumsTheRectangleFromTheOrigin()
    {
        var img = TestImages.Rounded(TestImages.Texture(6, 5));
        var integral = img.Clone().IntegralImage();
        for (int y = 0; y < 5; y++)
            for (int x = 0; x < 6; x++)
            {
                float sum = 0;
                for (int j = 0; j <= y; j++)
                    for (int i = 0; i <= x; i++)
                        sum += img.data[j * 6 + i];
                // Each output pixel is the sum of the rectangle from (0, 0) to (x, y) inclusive,
                // computed here by brute force.
                Assert.Equal(sum, integral.data[y * 6 + x]);
            }
    }

    [Fact]
    public void LinearCombinationOfImagesWeighsEachImage()
    {
        // The weighted sums are 2 * 1 + 0.5 * 10 = 7 and 2 * 2 + 0.5 * 20 = 14.
        var combination = ImgMath.CreateLinearCombinationOfImages(new[] { Row(1, 2), Row(10, 20) }, new[] { 2f, 0.5f });
        Assert.Equal(new float[] { 7, 14 }, combination.data);
        // Null is returned when the counts of images and weights differ, when the list is empty
        // and when it is null.
        Assert.Null(ImgMath.CreateLinearCombinationOfImages(new[] { Row(1, 2) }, new[] { 1f, 2f }));
        Assert.Null(ImgMath.CreateLinearCombinationOfImages(new Img[0], new float[0]));
        Assert.Null(ImgMath.CreateLinearCombinationOfImages(null, new[] { 1f }));
    }

    [Fact]
    public void EqualImagesHaveEqualHashes()
    {
        var img = TestImages.Texture(8, 8);
        Assert.Equal(img.ComputeHash(), img.Clone().ComputeHash());
        // The hash has length 32, is equal for a clone and changes when a single pixel changes.
        Assert.Equal(32, img.ComputeHash().Length);
        var other = img.Clone();
        other.data[5] += 1;
        Assert.NotEqual(img.ComputeHash(), other.ComputeHash());
    }

    [Fact]
    public void SeparableConvolutionAgreesWithClassicalConvolution()
    {
        var img = TestImages.Texture(20, 15);
        float[] kernelX = { 1, 3, -2 };
        float[] kernelY = { 2, 0, 1 };
        var kernel = new Img(3, 3);
        // The full kernel is the outer product kernelY[y] * kernelX[x], which the separable pass
        // must reproduce.
        for (int y = 0; y < 3; y++)
            for (int x = 0; x < 3; x++)
                kernel.data[y * 3 + x] = kernelY[y] * kernelX[x];
        var separable = img.Clone().ConvoluteSeparable(kernelX, kernelY);
        var classical = img.Clone().ConvoluteClassical(kernel);
        // The comparison covers the whole image, borders included, with an absolute tolerance of
        // 0.01.
        for (int i = 0; i < img.data.Length; i++) Assert.Equal(classical.data[i], separable.data[i], 0.01);

        // A one-element vertical kernel paired with a three-element horizontal one throws
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => img.ConvoluteSeparable(kernelX, new float[] { 1 }));
    }

    [Fact]
    public void TranslationFitFindsTheOffsetOfACrop()
    {
        var img = TestImages.Texture(60, 60);
        var crop = img.Clone().SubImage(10, 7, 30, 30);
        // The crop was cut at (10, 7), so placing it there gives an error of exactly 0.
        Assert.True(ImgMath.CrossCorelation(img, crop, 10, 7, out float error));
        Assert.Equal(0, error);
        Assert.True(ImgMath.CrossCorelation(img, crop, 11, 7, out error));
        Assert.True(error > 1);
        // Placements that leave the image, at the right edge or above the top, return false.
        Assert.False(ImgMath.CrossCorelation(img, crop, 60, 0, out error));
        Assert.False(ImgMath.CrossCorelation(img, crop, 0, -30, out error));

        var location = new Pt(7, 9);
        // Starting from (7, 9), which is off by (-3, +2), the search moves location to the true
        // place (10, 7).
        Assert.True(ImgMath.GetBestTranslationFit(img, crop, 4, 4, 1, 1, ref location));
        Assert.Equal(10, location.X);
        Assert.Equal(7, location.Y);
    }
}
