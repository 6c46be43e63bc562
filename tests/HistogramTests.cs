using Common.SimpleImageProcessing;
using Xunit;

public class HistogramTests
{
    [Fact]
    public void HistogramImageDrawsBarsAndGreyScale()
    {
        var img = new Img(10, 10, 50);
        for (int i = 0; i < 25; i++) img.data[i] = 200;
        var picture = Histogram.Create(img).MakeImage();
        Assert.Equal(256, picture.width);
        Assert.Equal(140, picture.height);
        Assert.Equal(0, picture.data[0 * 256 + 50]);
        Assert.Equal(0, picture.data[119 * 256 + 50]);
        Assert.Equal(255, picture.data[78 * 256 + 200]);
        Assert.Equal(0, picture.data[79 * 256 + 200]);
        Assert.Equal(255, picture.data[119 * 256 + 100]);
        Assert.Equal(255, picture.data[120 * 256 + 100]);
        Assert.Equal(100, picture.data[121 * 256 + 100]);
        Assert.Equal(100, picture.data[139 * 256 + 100]);
    }
}
