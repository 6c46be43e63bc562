/*
 * Finds blobs in a 30x20 image holding a 3x3 square and a U of two columns joined by a dimmer
 * bottom row, checking their numbers, sizes, centres and the visit map.
 */
using Common.SimpleImageProcessing;
using Xunit;

public class BlobTests
{
    static Img Spots()
    {
        var img = new Img(30, 20);
        for (int y = 3; y <= 5; y++)
            for (int x = 4; x <= 6; x++)
                img.data[y * 30 + x] = 200;
        for (int y = 8; y <= 14; y++)
        {
            img.data[y * 30 + 15] = 200;
            img.data[y * 30 + 19] = 180;
        }
        // The 120 row links the columns, so the U must come out as one blob of 7 + 7 + 3 = 17
        // points.
        for (int x = 16; x <= 18; x++) img.data[14 * 30 + x] = 120;
        return img;
    }

    [Fact]
    public void BlobsAreFoundWithTheirPointsAndCentres()
    {
        var blobs = new BlobFinderAlg().FindAllBlobs(Spots(), out var visits, 100, 50);
        Assert.Equal(new[] { 1, 2 }, blobs.Keys);
        Assert.Equal(9, blobs[1].Points.Count);
        Assert.Equal(17, blobs[2].Points.Count);
        Assert.Equal(1, visits.data[4 * 30 + 5]);
        Assert.Equal(2, visits.data[8 * 30 + 19]);
        // Background inside the U stays -1 in the visit map.
        Assert.Equal(-1, visits.data[10 * 30 + 17]);
        var centre = blobs[1].CalculateCenter();
        Assert.Equal(new[] { 5, 4 }, new[] { centre.X, centre.Y });
        centre = blobs[2].CalculateCenter();
        Assert.Equal(new[] { 17, 12 }, new[] { centre.X, centre.Y });

        // Starting on the dimmer column still gathers the whole U, numbered 1 in this call.
        var blob = new BlobFinderAlg().FindBlob(Spots(), 19, 8, 100, 50);
        Assert.Equal(17, blob.Points.Count);
        Assert.Equal(1, blob.BlobID);
    }
}
