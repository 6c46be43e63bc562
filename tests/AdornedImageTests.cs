/*
 * Checks that Img pixels survive conversion to RawImage and AdornedImage and back through each
 * converter, and that ImageUtils moves, scales and thumbnails adorned images. Integer round trips
 * are compared exactly, divided or interpolated results to a tolerance, and context and metadata
 * must follow the image.
 */
using System;
using Common.SimpleImageProcessing;
using Fei.Imaging;
using Xunit;

public class AdornedImageTests
{
    [Theory]
    [InlineData(Bitness.Gray8, 1f)]
    [InlineData(Bitness.Gray16, 250f)]
    public void ConversionsKeepPixelsAndContext(Bitness bits, float scale)
    {
        // Rounding makes the pixels whole numbers, so they can come back exactly from integer
        // storage.
        var img = TestImages.Rounded(TestImages.Texture(20, 10).ScaleAndAddValue(scale), bits);
        RawImage raw = img.ConvertToRawImage();
        Assert.Equal(20, raw.Descriptor.Width);
        Assert.Equal(10, raw.Descriptor.Height);
        Assert.Equal((int)bits, raw.Descriptor.Bits);
        var adorned = new AdornedImage(raw) { ContextAsString = "[Image]\nWidth=20" };

        var fromRaw = ImgAdornedTypeConvertor.CreateFromRawImage(raw);
        var fromAdorned = ImgAdornedTypeConvertor.CreateFrom(adorned);
        var fromObject = ImgAdornedTypeConvertor.TryCreateFrom(adorned);
        // With true this call, like CreateOrJustUpdate1 below on a null reference, must give
        // pixels divided by CalculateIntegerMaxColor, checked to five decimals in the loop.
        var divided = ImageProcessing2.CreateFrom(adorned, true);
        Img updated = null;
        ImgAdornedTypeConvertor.CreateOrJustUpdate1(ref updated, raw, true);
        Assert.Equal(bits, fromRaw.Bits);
        Assert.Equal(img.data, fromRaw.data);
        Assert.Equal(img.data, ImgAdornedTypeConvertor.TryCreateFrom(raw).data);
        Assert.Equal(img.data, fromAdorned.data);
        Assert.Equal(img.data, fromObject.data);
        Assert.Equal(adorned.ContextAsString, fromAdorned.ContextAsString);
        Assert.Equal(adorned.ContextAsString, divided.ContextAsString);
        float max = img.CalculateIntegerMaxColor();
        for (int i = 0; i < img.data.Length; i++)
        {
            Assert.Equal(img.data[i] / max, divided.data[i], 5);
            Assert.Equal(img.data[i] / max, updated.data[i], 5);
        }
        // A non-image argument must yield null, not an exception.
        Assert.Null(ImgAdornedTypeConvertor.TryCreateFrom("not an image"));
    }

    [Fact]
    public void ConversionToRawImageClampsToTheRange()
    {
        // Out-of-range values must clamp: -5 to 0 and 300 to 255 at 8 bits; as Gray16 the ceiling
        // is 65535, so 70000 clamps there.
        var img = new Img(2, 1, 0, Bitness.Gray8);
        img.data[0] = -5;
        img.data[1] = 300;
        Assert.Equal(new float[] { 0, 255 }, ImgAdornedTypeConvertor.CreateFromRawImage(img.ConvertToRawImage()).data);
        img.Bits = Bitness.Gray16;
        img.data[1] = 70000;
        Assert.Equal(new float[] { 0, 65535 }, ImgAdornedTypeConvertor.CreateFromRawImage(img.ConvertToRawImage()).data);
    }

    [Fact]
    public void ImageUtilsMoveAndScaleImages()
    {
        var img = TestImages.Rounded(TestImages.Texture(40, 30));
        var adorned = new AdornedImage(img.ConvertToRawImage()) { ContextAsString = "context" };

        // Moving by (3, -2) shifts content 3 right and 2 up, so moved (x, y) equals original (x -
        // 3, y + 2); the first 3 columns and last 2 rows have no source and are 0.
        ImageUtils.MoveImage(adorned, 3, -2);
        var moved = ImgAdornedTypeConvertor.CreateFrom(adorned);
        for (int y = 0; y < 30; y++)
            for (int x = 0; x < 40; x++)
                Assert.Equal(x >= 3 && y < 28 ? img.data[(y + 2) * 40 + x - 3] : 0, moved.data[y * 40 + x]);

        adorned = new AdornedImage(img.ConvertToRawImage());
        // A half-pixel move makes pixel 10 of a row the mean of original pixels 9 and 10, within
        // rounding.
        ImageUtils.MoveImage(adorned, 0.5, 0.0);
        var half = ImgAdornedTypeConvertor.CreateFrom(adorned);
        Assert.Equal((img.data[5 * 40 + 9] + img.data[5 * 40 + 10]) / 2, half.data[5 * 40 + 10], 0);

        adorned.ContextAsString = "context";
        var scaled = ImageUtils.Scale(adorned, 20, 15);
        Assert.Equal(20, scaled.Image.Descriptor.Width);
        Assert.Equal(15, scaled.Image.Descriptor.Height);
        Assert.Equal("context", scaled.ContextAsString);
        var small = ImgAdornedTypeConvertor.CreateFrom(scaled);
        var original = ImgAdornedTypeConvertor.CreateFrom(adorned);
        // Halving each axis maps output (3, 4) to source (6.5, 8.5), the middle of columns 6–7 and
        // rows 8–9, so the expected value is that block's mean.
        float blockMean = (original.data[8 * 40 + 6] + original.data[8 * 40 + 7] + original.data[9 * 40 + 6] + original.data[9 * 40 + 7]) / 4;
        Assert.Equal(blockMean, small.data[4 * 20 + 3], 0);

        // A thumbnail 10 wide keeps the 40:30 aspect, 30 × 10 / 40 = 7.5, expected as 7.
        var thumb = ImageUtils.MakeThumbNail(adorned, 10);
        Assert.Equal(10, thumb.Image.Descriptor.Width);
        Assert.Equal(7, thumb.Image.Descriptor.Height);
        Assert.Equal("context", thumb.ContextAsString);
        Assert.Equal(adorned.Metadata.Serialize(), thumb.Metadata.Serialize());
    }
}
