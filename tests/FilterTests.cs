using Common.SimpleImageProcessing;
using Xunit;

public class FilterTests
{
    [Fact]
    public void BackgroundFitsReproduceQuadricAndCubicSurfaces()
    {
        var quadric = new Img(40, 30);
        var cubic = new Img(40, 30);
        for (int y = 0; y < 30; y++)
            for (int x = 0; x < 40; x++)
            {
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
