/*
 * Fills zero-valued gaps in a sparse image by linear interpolation between nonzero samples along
 * rows, along columns, or both. In the two-direction case the row and column results are averaged
 * with weights 0.5 and 0.5. Zeros before the first or after the last nonzero sample of a line stay
 * zero.
 */
namespace Common.SimpleImageProcessing
{
    public static class ImgInterpolate
    {
        public static Img InterpolateSparseLinear(this Img img, string method = "XY")
        {
            // The method name is matched case-insensitively, and unknown names fall to the
            // two-direction default.
            var s = method.ToUpper();
            switch (s)
            {
                case "X":
                    {
                        // Each case works on a clone, so the input image is left unchanged.
                        var temp = img.Clone();
                        temp.InterpolateSparseLinearInX();
                        return temp;
                    }

                case "Y":
                    {
                        var temp = img.Clone();
                        temp.InterpolateSparseLinearInY();
                        return temp;
                    }
                case "XY":
                case "YX":
                default:
                    {
                        var tempx = img.Clone();
                        var tempy = img.Clone();
                        tempx.InterpolateSparseLinearInX();
                        tempy.InterpolateSparseLinearInY();
                        // The row and column fills are weighted 0.5 each. Where one direction
                        // found no bracketing samples, its zero still counts in the average.
                        var comb = ImgMath.CreateLinearCombinationOfImages(new[] { tempx, tempy }, new[] { 0.5f, 0.5f });
                        return comb;
                    }
            }
        }

        public static void InterpolateSparseLinearInX(this Img img)
        {
            var n1 = 0;
            var n2 = 0;
            // State resets for each row, so n1 is always set from this row's first nonzero pixel
            // before it is used.
            for (var row = 0; row < img.height; row++) // y
            {
                var state = 0;
                for (var col = 0; col < img.width; col++)  // x
                {
                    switch (state)
                    {
                        case 0:
                            // When the first nonzero pixel is found, execution falls through with
                            // n2 equal to n1, which interpolates nothing.
                            if (img.data[row * img.width + col] != 0)
                            {
                                n1 = col;
                                state = 1;
                            }
                            break;
                        case 1:
                            break;
                        default:
                            continue;
                    }
                    if (img.data[row * img.width + col] == 0) continue;

                    // state == 1
                    n2 = col;
                    // The gap between the previous and current nonzero pixels is filled. For
                    // example, the row [0,2,0,0,8] fills column 2 with 4 and column 3 with 6.
                    LineInterpolateX(img, row, n1, n2);
                    state = 1;
                    // The current sample becomes the left end of the next gap.
                    n1 = n2;
                }
            }
        }

        public static void InterpolateSparseLinearInY(this Img img)
        {
            var n1 = 0;
            var n2 = 0;
            for (var col = 0; col < img.width; col++)
            {
                var state = 0;
                // This mirrors the row pass, walking down each column instead.
                for (var row = 0; row < img.height; row++)
                {
                    switch (state)
                    {
                        case 0:
                            if (img.data[row * img.width + col] != 0)
                            {
                                n1 = row;
                                state = 1;
                            }
                            break;
                        case 1:
                            break;
                        default:
                            continue;
                    }
                    if (img.data[row * img.width + col] == 0) continue;
                    n2 = row;
                    LineInterpolateY(img, n1, n2, col);
                    state = 1;
                    n1 = n2;
                }
            }
        }

        // Assert n2>n1
        private static void LineInterpolateX(Img im, int y, int x1, int x2)
        {
            var yv1 = im.data[y * im.width + x1];
            var yv2 = im.data[y * im.width + x2];
            for (var x = x1 + 1; x <= x2 - 1; x++)
            {
                // k1 runs from 0 at x1 toward 1 at x2, so the endpoints keep their values and only
                // the pixels strictly between them change.
                var k1 = (x - x1) * 1.0f / (x2 - x1);
                im.data[y * im.width + x] = k1 * yv2 + (1 - k1) * yv1;
            }
        }

        private static void LineInterpolateY(Img im, int y1, int y2, int x)
        {
            var yv1 = im.data[y1 * im.width + x];
            var yv2 = im.data[y2 * im.width + x];
            for (var y = y1 + 1; y <= y2 - 1; y++)
            {
                // This is the same weighting as in the row case, taken down column x from y1 to
                // y2.
                var k1 = (y - y1) * 1.0f / (y2 - y1);
                im.data[y * im.width + x] = k1 * yv2 + (1 - k1) * yv1;
            }
        }
    }
}
