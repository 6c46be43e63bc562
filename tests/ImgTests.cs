/*
 * Checks Img construction, cloning, operators and matrix multiplication. It also checks PGM files:
 * 8-bit saving and loading with INI and XML metadata, a 16-bit image being written at 8 bits, and
 * a raw 16-bit file read two bytes per pixel. Files go to the temp folder and are deleted at the
 * end of each test.
 */
using System.IO;
using Common.SimpleImageProcessing;
using Xunit;

public class ImgTests
{
    [Fact]
    public void ImagesAreCreatedClonedAndCombined()
    {
        // The image is 3 wide and 2 high, with every pixel 7, 16-bit depth, and INI and XML
        // context strings.
        var img = new Img(3, 2, 7, Bitness.Gray16, "[A]\nB=1", "<a/>");
        Assert.All(img.data, v => Assert.Equal(7, v));
        Assert.Equal(6, img.Pixels);

        // Clone copies pixels, bit depth and both context strings; changing the clone leaves the
        // source untouched.
        var clone = img.Clone();
        clone.data[0] = 1;
        Assert.Equal(7, img.data[0]);
        Assert.Equal(Bitness.Gray16, clone.Bits);
        Assert.Equal("[A]\nB=1", clone.ContextAsString);
        Assert.Equal("<a/>", clone.ContextAsXmlString);
        // EmptyClone keeps size and depth but zeroes the pixels.
        var empty = img.EmptyClone();
        Assert.Equal(new float[6], empty.data);
        Assert.Equal(Bitness.Gray16, empty.Bits);
        Assert.Equal(3, empty.width);

        // Operators return new images: clone holds 1, 7, 7, ... after its first pixel was set, and
        // img still holds all 7s afterwards.
        Assert.Equal(new float[] { 8, 14, 14, 14, 14, 14 }, (img + clone).data);
        Assert.Equal(new float[] { 6, 0, 0, 0, 0, 0 }, (img - clone).data);
        Assert.Equal(new float[] { 2, 14, 14, 14, 14, 14 }, (clone * 2).data);
        Assert.Equal((clone * 2).data, (2 * clone).data);
        Assert.Equal(new float[] { 0.5f, 3.5f, 3.5f, 3.5f, 3.5f, 3.5f }, (clone / 2).data);
        Assert.Equal(new float[] { -1, -7, -7, -7, -7, -7 }, (-clone).data);
        Assert.Equal(new float[] { 7, 7, 7, 7, 7, 7 }, img.data);

        // CreateMatrix takes rows, then columns, and data is stored row by row.
        var a = ImgConstruction.CreateMatrix(2, 3);
        a.data = new float[] { 1, 2, 3, 4, 5, 6 };
        var b = ImgConstruction.CreateMatrix(3, 1);
        b.data = new float[] { 1, 0, -1 };
        // A 2x3 matrix times a 3x1 matrix gives 2x1: 1 - 3 = -2 and 4 - 6 = -2.
        var product = a * b;
        Assert.Equal(2, product.Rows);
        Assert.Equal(1, product.Columns);
        Assert.Equal(new float[] { -2, -2 }, product.data);
    }

    [Fact]
    public void PgmFilesKeepPixelsAndMetadata()
    {
        string file = Path.Combine(Path.GetTempPath(), "ImgTests.pgm");
        var img = TestImages.Rounded(TestImages.Texture(13, 7));
        img.ContextAsString = "[Image]\nWidth=13\nHeight=7";
        img.ContextAsXmlString = "<Image>\n  <Width>13</Width>\n</Image>";
        ImgFormatExporter.SavePGM(img, file);

        var loaded = ImgFormatExporter.LoadPGM(file);
        Assert.Equal(13, loaded.width);
        Assert.Equal(7, loaded.height);
        Assert.Equal(Bitness.Gray8, loaded.Bits);
        Assert.Equal(img.data, loaded.data);
        Assert.Equal(img.ContextAsString, loaded.ContextAsString);
        Assert.Equal(img.ContextAsXmlString, loaded.ContextAsXmlString);
        Assert.Equal(img.data, Img.Load(file).data);
        // LoadMetadataPGM returns only the two context strings.
        ImgFormatExporter.LoadMetadataPGM(file, out string ini, out string xml);
        Assert.Equal(img.ContextAsString, ini);
        Assert.Equal(img.ContextAsXmlString, xml);

        var deep = img * 256;
        deep.Bits = Bitness.Gray16;
        // A 16-bit image saved as PGM loads back as 8-bit, with the values it had before the
        // scaling by 256.
        ImgFormatExporter.SavePGM(deep, file);
        var loaded16 = Img.Load(file);
        Assert.Equal(Bitness.Gray8, loaded16.Bits);
        Assert.Equal(img.data, loaded16.data);
        File.Delete(file);
    }

    [Fact]
    public void SixteenBitPgmFilesLoadTwoBytesAPixel()
    {
        string file = Path.Combine(Path.GetTempPath(), "ImgTests16.pgm");
        // A maxval of 65535 makes the reader take two bytes per pixel, most significant first.
        var header = System.Text.Encoding.ASCII.GetBytes("P5\n2 1\n65535\n");
        var bytes = new byte[header.Length + 4];
        header.CopyTo(bytes, 0);
        new byte[] { 1, 2, 3, 232 }.CopyTo(bytes, header.Length);
        File.WriteAllBytes(file, bytes);

        var loaded = ImgFormatExporter.LoadPGM(file);
        Assert.Equal(Bitness.Gray16, loaded.Bits);
        // 1 * 256 + 2 = 258 and 3 * 256 + 232 = 1000.
        Assert.Equal(new float[] { 258, 1000 }, loaded.data);
        File.Delete(file);
    }
}
