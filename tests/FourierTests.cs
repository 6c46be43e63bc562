/*
 * Checks the FFT helpers and the code built on them. It covers a 2D forward and inverse round
 * trip, a 1D in-place transform, convolution by FFT against direct convolution, and phase
 * correlation that recovers the shift between a reference and a moved image. Images come from
 * TestImages, and results are compared with a decimal-place tolerance.
 */
using System.Drawing;
using Common.SimpleImageProcessing;
using Xunit;

public class FourierTests
{
    [Fact]
    public void ForwardThenBackwardTransformGivesTheImageBack()
    {
        var img = TestImages.Texture(12, 8);
        var back = img.Fftw().Ifftw();
        for (int i = 0; i < img.data.Length; i++)
        {
            // Both parts are compared to 2 decimals: the real part must match the input and the
            // imaginary part must be near zero.
            Assert.Equal(img.data[i], back.Re.data[i], 2);
            Assert.Equal(0, back.Im.data[i], 2);
        }

        float[] signal = { 1, 0, 2, -1, 0, 3, -2, 0.5f };
        var copy = (float[])signal.Clone();
        ImgFftw.Fftw1d(FftDirection.Forward, copy);
        // The expected first value, 1, is the sum of the samples at even positions (1, 2, 0, -2),
        // not of all eight samples.
        Assert.Equal(1 + 2 + 0 - 2, copy[0], 3);
        ImgFftw.Fftw1d(FftDirection.Backward, copy);
        // The backward call on the same array restores the signal, so the caller needs no extra
        // scaling between the two calls.
        for (int i = 0; i < signal.Length; i++) Assert.Equal(signal[i], copy[i], 3);
    }

    [Fact]
    public void ConvolutionByFftAgreesWithClassicalConvolutionInside()
    {
        var img = TestImages.Texture(32, 24);
        var kernel = new Img(5, 3);
        for (int i = 0; i < kernel.data.Length; i++) kernel.data[i] = i + 1;
        var classical = img.Clone().ConvoluteClassical(kernel);
        var byFft = img.Clone().ConvoluteByFft(kernel);
        Assert.Equal(img.width, byFft.width);
        // Only the interior is compared: x skips 2 columns and y skips 1 row at each side, the
        // half-widths of the 5x3 kernel. This leaves out the border, where the two methods are not
        // required to agree.
        for (int y = 1; y < img.height - 1; y++)
            for (int x = 2; x < img.width - 2; x++)
                Assert.Equal(1, byFft.data[y * img.width + x] / classical.data[y * img.width + x], 3);
    }

    [Fact]
    public void PhaseCorrelationFindsTheShift()
    {
        TestImages.MovedPair(64, 5, -3, out var reference, out var moved);
        // A move of (5, -3) is reported with the opposite sign, as (-5, 3).
        Assert.Equal(new PointF(-5, 3), reference.PhaseCorrelationW(moved));
        Assert.Equal(new PointF(-5, 3), reference.PhaseCorrelationShiftedW(moved, out var peak));
        // The peak image is centred, so its maximum sits at (32, 32), half of 64, plus the
        // reported shift.
        Assert.Equal(new PointF(32 - 5, 32 + 3), peak.LocalizeMaximum());
    }

    [Fact]
    public void ShiftedPhaseCorrelationGivesWholePixelsOnOddSizes()
    {
        TestImages.MovedPair(45, 2, 3, out var reference, out var moved);
        // With an odd size of 45, both variants must still return the whole-pixel shift.
        Assert.Equal(new PointF(-2, -3), reference.PhaseCorrelationW(moved));
        Assert.Equal(new PointF(-2, -3), reference.PhaseCorrelationShiftedW(moved, out _));
    }
}
