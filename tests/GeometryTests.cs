/*
 * Checks the geometric transforms on small synthetic images. It covers rotation by 90 and 180
 * degrees, cropping by coordinates or by an ImageArea, resizing a horizontal ramp, and the Hough
 * image of a vertical line. Results are checked pixel by pixel against index formulas.
 */
using System.Drawing;
using Common.SimpleImageProcessing;
using Xunit;

public class GeometryTests
{
    [Fact]
    public void RotationTurnsTheImageAroundItsCentre()
    {
        // With 11 x 11 pixels the centre falls on pixel (5, 5), so every pixel lands on a pixel
        // and values are compared exactly.
        var img = TestImages.Texture(11, 11);
        var quarter = img.Clone().Rotate(90);
        var half = img.Clone().Rotate(180);
        for (int y = 0; y < 11; y++)
            for (int x = 0; x < 11; x++)
            {
                // Output (x, y) of the 90-degree turn reads row x, column 10 - y of the source. At
                // (0, 0) that is index 10, so the source's top-right pixel becomes the top-left
                // one.
                Assert.Equal(img.data[x * 11 + 10 - y], quarter.data[y * 11 + x]);
                Assert.Equal(img.data[(10 - y) * 11 + 10 - x], half.data[y * 11 + x]);
            }
    }

    [Fact]
    public void SubImageCutsTheRegion()
    {
        var img = TestImages.Texture(10, 8);
        var cut = img.Clone().SubImage(3, 2, 4, 5);
        var area = img.Clone().SubImage(ImageArea.CreateX1Y1WidthHeight(3, 2, 4, 5));
        Assert.Equal(4, cut.width);
        Assert.Equal(5, cut.height);
        Assert.Equal(cut.data, area.data);
        // The crop starts at (3, 2), so cut pixel (3, 4) is source pixel (3 + 3, 4 + 2) = (6, 6).
        Assert.Equal(img.data[6 * 10 + 6], cut.data[4 * 4 + 3]);
    }

    [Fact]
    public void ResizeScalesARamp()
    {
        var ramp = new Img(40, 20);
        for (int i = 0; i < ramp.data.Length; i++) ramp.data[i] = i % 40;
        // A single argument keeps the aspect ratio, so 40 x 20 becomes 20 x 10.
        var smaller = ramp.Clone().Resize(20);
        var larger = ramp.Clone().Resize(80, 30);
        Assert.Equal(new Size(20, 10), new Size(smaller.width, smaller.height));
        Assert.Equal(new Size(80, 30), new Size(larger.width, larger.height));
        // Each ramp value equals its column, so halving the width doubles the value per column;
        // the outer two pixels on each side are left out.
        for (int y = 2; y < 8; y++)
            for (int x = 2; x < 18; x++)
                Assert.Equal(2 * x, smaller.data[y * 20 + x], 3);
        // Doubling the width halves the value per column; the ramp is constant down each column,
        // so the new height of 30 does not change the values.
        for (int y = 3; y < 27; y++)
            for (int x = 3; x < 77; x++)
                Assert.Equal(0.5 * x, larger.data[y * 80 + x], 3);
    }

    [Fact]
    public void HoughImagePeaksAtTheAngleAndDistanceOfALine()
    {
        var img = new Img(32, 32);
        for (int y = 0; y < 32; y++) img.data[y * 32 + 20] = 1;
        var hough = img.HoughImage();
        Assert.Equal(180, hough.width);
        // The peak is at column 0, row 27 (20 - 16 + 23), and its value of 32 equals the number of
        // line pixels.
        Assert.Equal(new PointF(0, 20 - 16 + 23), hough.LocalizeMaximum());
        Assert.Equal(32, hough.data[27 * 180 + 0]);
    }
}
