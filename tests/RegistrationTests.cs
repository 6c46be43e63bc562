/*
 * Checks image registration on texture pairs with a known offset: TestImages.MovedPair cuts two
 * windows from one blurred random texture, RegistrationX or ImageProcessing2 measures the shift,
 * and AssertShift compares it with the negated offset. Other tests cover confirming a preferred
 * strategy by the others, the robust confidence threshold, 16-bit contrast stretching and argument
 * checks.
 */
using System;
using System.Collections.Generic;
using Common.SimpleImageProcessing;
using Fei.Imaging;
using Xunit;

public class RegistrationTests
{
    /// <summary>
    /// Every strategy tested; passed as the set that may confirm the preferred one.
    /// </summary>
    static readonly List<Strategy> strategies = new List<Strategy> { Strategy.SingleCenter, Strategy.FourCenter, Strategy.FiveCenter, Strategy.EightCenter, Strategy.Direct };

    /// <summary>
    /// Accepts a shift within half a pixel on each axis, and shows the registration message if it
    /// failed.
    /// </summary>
    static void AssertShift(float x, float y, RegistrationInfo info)
    {
        Assert.True(info.Successfull, info.Message);
        Assert.InRange(info.ShiftInPixels.X, x - 0.5, x + 0.5);
        Assert.InRange(info.ShiftInPixels.Y, y - 0.5, y + 0.5);
    }

    [Theory]
    [InlineData(Strategy.SingleCenter)]
    [InlineData(Strategy.FourCenter)]
    [InlineData(Strategy.FiveCenter)]
    [InlineData(Strategy.EightCenter)]
    [InlineData(Strategy.Direct)]
    public void EachStrategyFindsTheShift(Strategy strategy)
    {
        // The moved window starts at (20 - 6, 20 + 4) = (14, 24), so its content lies (6, -4)
        // further than in the reference; the expected shift is the negation, (-6, 4).
        TestImages.MovedPair(256, 6, -4, out var reference, out var moved);
        var info = RegistrationX.Register(reference, moved, 2, strategy);
        Assert.Equal(strategy, info.Strategy);
        AssertShift(-6, 4, info);
    }

    [Fact]
    public void RegisterConfirmsThePreferredStrategyByTheOthers()
    {
        TestImages.MovedPair(256, -7, 3, out var reference, out var moved);
        // ShiftInMeters is expected to be 0.5 times ShiftInPixels, so 0.5 acts as the pixel size.
        var info = RegistrationX.Register(reference, moved, 0.5, 2, 1, Strategy.FourCenter, strategies, 2);
        Assert.Equal(Strategy.FourCenter, info.Strategy);
        AssertShift(7, -3, info);
        Assert.Equal(0, info.Error);
        Assert.Equal(0.5f * info.ShiftInPixels.X, info.ShiftInMeters.X);
    }

    [Fact]
    public void FiveCenterCentresItsMiddleWindowOnLargerImages()
    {
        TestImages.MovedPair(400, 6, -4, out var reference, out var moved);
        AssertShift(-6, 4, RegistrationX.Register(reference, moved, 2, Strategy.FiveCenter));
    }

    [Fact]
    public void StretchingContrastKeepsTheRangeOfSixteenBitImages()
    {
        var img = TestImages.Rounded(TestImages.Texture(64, 64));
        var deep = TestImages.Rounded(img * 256, Bitness.Gray16);
        RegistrationX.ShiftOffsetStretchContrastInPlace(deep, 0.5f, 0.1f);
        RegistrationX.ShiftOffsetStretchContrastInPlace(img, 0.5f, 0.1f);
        // Each 16-bit value, divided by 256, must stay within one level of the 8-bit result, so
        // stretching keeps the 16-bit range.
        for (int i = 0; i < img.data.Length; i++)
            Assert.InRange(deep.data[i], 256 * img.data[i] - 256, 256 * img.data[i] + 256);
    }

    [Fact]
    public void RegisterRobustKeepsConfidentResults()
    {
        TestImages.MovedPair(256, 4, 5, out var reference, out var moved);
        // The final 0.9 is the confidence the kept result must reach.
        var info = RegistrationX.RegisterRobust(reference, moved, 1, 2, 1, Strategy.Direct, strategies, 2, 0.9f);
        Assert.Equal(Strategy.Direct, info.Strategy);
        AssertShift(-4, -5, info);
        Assert.True(info.Confidence >= 0.9, info.ToString());
    }

    [Fact]
    public void SingleCenterRegistersAdornedImages()
    {
        TestImages.MovedPair(128, 3, 2, out var reference, out var moved);
        var info = ImageProcessing2.RegisterSingleCenter(new AdornedImage(TestImages.Rounded(reference).ConvertToRawImage()),
            new AdornedImage(TestImages.Rounded(moved).ConvertToRawImage()), 2, 1);
        AssertShift(-3, -2, info);
    }

    [Fact]
    public void RegistrationThatNoOtherStrategyConfirmsFails()
    {
        TestImages.MovedPair(256, 4, 5, out var reference, out var moved);
        // With FourCenter the only listed strategy, nothing else can confirm it, so a failed
        // result with Strategy.None is expected.
        var info = RegistrationX.Register(reference, moved, 1, 2, 1, Strategy.FourCenter, new List<Strategy> { Strategy.FourCenter }, 2);
        Assert.False(info.Successfull);
        Assert.Equal(Strategy.None, info.Strategy);
        Assert.StartsWith("RegisterMultiCenter", info.Message);
    }

    [Fact]
    public void RegisterRejectsMissingAndMismatchedImagesAndUnknownStrategies()
    {
        var img = new Img(32, 32);
        Assert.Throws<ArgumentNullException>(() => RegistrationX.Register(null, img, 2, Strategy.Direct));
        // xUnit's Assert.Throws matches the exact type, so a plain Exception is required, not a
        // subclass.
        Assert.Throws<Exception>(() => RegistrationX.Register(img, new Img(32, 16), 2, Strategy.Direct));
        Assert.Throws<NotImplementedException>(() => RegistrationX.Register(img, img, 2, Strategy.None));
    }
}
