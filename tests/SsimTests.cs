/*
 * Checks the structural similarity map variants through one delegate type, so each theory runs
 * against all three. Identical images must score about 1 and distinct textures well below it, with
 * a map the image's size. Mismatched sizes must give 0 and no map.
 */
using Common.SimpleImageProcessing;
using Xunit;

public class SsimTests
{
    /// <summary>
    /// Matches the shared signature of the three map methods so the theory data can hold them.
    /// </summary>
    public delegate float SsimMap(Img img, Img other, out Img map, float k1, float k2);

    public static TheoryData<SsimMap> Maps => new TheoryData<SsimMap>
    {
        (Img a, Img b, out Img map, float k1, float k2) => a.SsimMap(b, out map, k1, k2),
        (Img a, Img b, out Img map, float k1, float k2) => a.SsimMapNoEdges(b, out map, k1, k2),
        (Img a, Img b, out Img map, float k1, float k2) => a.SsimMapFast(b, out map, k1, k2),
    };

    [Theory]
    [MemberData(nameof(Maps))]
    public void IdenticalImagesScoreAboveDifferentOnes(SsimMap ssim)
    {
        var a = TestImages.Rounded(TestImages.Texture(48, 40, 1));
        var b = TestImages.Rounded(TestImages.Texture(48, 40, 2));
        float same = ssim(a, a.Clone(), out var sameMap, 0.01f, 0.03f);
        float different = ssim(a, b, out var differentMap, 0.01f, 0.03f);
        Assert.Equal(1, same, 3);
        Assert.InRange(different, 0.3, 0.8);
        Assert.Equal(48, sameMap.width);
        Assert.Equal(40, sameMap.height);
        // Pixel (24, 20) lies in the middle of the 48 x 40 map.
        Assert.Equal(1, sameMap.data[20 * 48 + 24], 3);
        Assert.True(differentMap.data[20 * 48 + 24] < 0.9);
    }

    [Theory]
    [MemberData(nameof(Maps))]
    public void ImagesOfDifferentSizesScoreZeroWithoutMap(SsimMap ssim)
    {
        Assert.Equal(0, ssim(new Img(8, 8), new Img(8, 9), out var map, 0.01f, 0.03f));
        Assert.Null(map);
    }

    [Fact]
    public void Ssim1IsTheScoreOfTheMap()
    {
        var a = TestImages.Rounded(TestImages.Texture(48, 40, 1));
        var b = TestImages.Rounded(TestImages.Texture(48, 40, 2));
        // Ssim1 must equal what SsimMap returns with its default constants.
        Assert.Equal(a.SsimMap(b, out _), a.Ssim1(b));
    }
}
