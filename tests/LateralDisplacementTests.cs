using Common.SimpleImageProcessing;
using Xunit;

public class LateralDisplacementTests
{
    [Fact]
    public void SimulatedDisplacementIsFoundAtItsLine()
    {
        var img = TestImages.Texture(64, 48);
        var distorted = img.Clone().LateralDistortionImage(30);
        for (int x = 0; x < 64; x++)
        {
            Assert.Equal(img.data[29 * 64 + x], distorted.data[29 * 64 + x]);
            Assert.Equal(img.data[30 * 64 + System.Math.Max(0, x - 4)], distorted.data[30 * 64 + x]);
        }

        var checking = new LateralDisplacementChecking();
        double[] correlation = checking.CorrelateLines(img, distorted);
        double[] filtered = checking.BilateralFilter1D(correlation, 0.06, 3, 5);
        Assert.Equal(new[] { 30 }, checking.IdentifyPeaks(checking.Diff(filtered), 0.125));
    }
}
