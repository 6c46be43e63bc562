/*
 * Checks lateral displacement detection. An image with a simulated sideways shift is compared line
 * by line with its source; the correlations are smoothed, differenced and searched for peaks to
 * report the displaced line. It also checks pairwise line correlation, Diff and BilateralFilter1D
 * on plain arrays, and the text and CSV outputs.
 */
using System.Collections.Generic;
using System.IO;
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

    [Fact]
    public void LineCorrelationsPointAtTheDisplacedLine()
    {
        // Every line of the image is the same row, so neighbouring lines correlate perfectly
        // except across the shift.
        var row = TestImages.Texture(64, 8).SubImage(0, 3, 64, 1);
        var img = new Img(64, 40);
        for (int y = 0; y < 40; y++) img.DrawImage(new Pt(0, y), row);
        var distorted = img.Clone().LateralDistortionImage(25);
        var checking = new LateralDisplacementChecking();

        double[] pairs = checking.CorrelatePairsOfLines(distorted);
        Assert.Equal(39, pairs.Length);
        Assert.Equal(1, pairs[23], 5);
        Assert.True(pairs[24] < 0.9);
        Assert.Equal(1, pairs[25], 5);

        double[] correlation = checking.CorrelateLines(img, distorted);
        double[] diff = checking.Diff(correlation);
        Assert.Equal(0, diff[0]);
        // Diff holds the previous value minus the current one, so a drop in correlation becomes a
        // positive peak at the line where it starts. The first entry has no predecessor and is 0.
        Assert.Equal(correlation[24] - correlation[25], diff[25], 10);
        Assert.Equal(new[] { 25 }, checking.IdentifyPeaks(diff, 0.01));
        double[] step = { 0, 0, 0, 0, 1, 1, 1, 1 };
        double[] filtered = checking.BilateralFilter1D(step, 0.06, 3, 2);
        // A clean step comes out unchanged, because the filter keeps the edge.
        for (int i = 0; i < step.Length; i++) Assert.Equal(step[i], filtered[i], 5);

        // Each line number is followed by a colon, and an empty list gives an empty string.
        Assert.Equal("25:30:", checking.ShowProblematicLines(new List<int> { 25, 30 }));
        Assert.Equal("", checking.ShowProblematicLines(new List<int>()));
        string file = Path.Combine(Path.GetTempPath(), "LateralDisplacementTests.csv");
        checking.WriteArrayToCSV(file, new double[] { 1, 2 }, new double[] { 3 });
        // After the line index there is one column per array, with every field followed by ", ";
        // the shorter array leaves an empty cell.
        Assert.Equal(new[] { "line, c_00, c_01, ", "0, 1, 3, ", "1, 2, , " }, File.ReadAllLines(file));
        File.Delete(file);
    }
}
