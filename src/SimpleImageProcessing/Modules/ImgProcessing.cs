/*
 * Applies point-wise intensity mappings (inversion, thresholding, range thresholding), a
 * difference-of-blurs edge map and a hole-filling pass that replaces zero pixels with the mean of
 * their non-zero 3x3 neighbours. Every method writes its result back into the given img and
 * returns that same instance.
 */
namespace Common.SimpleImageProcessing
{
    public static class ImgProcessing
    {
        public static Img Invert(this Img img, float maxcolor = 1)
        {
            for (int i = 0; i < img.data.Length; i++)
            {
                // With the default maxcolor of 1, pixel 0.2 becomes 0.8.
                img.data[i] = maxcolor - img.data[i];
            }
            return img;
        }
        public static Img Binarize(this Img img, float threshold = 0.5f, float under = 0, float over = 1)
        {
            for (int i = 0; i < img.data.Length; i++)
            {
                // The comparison is strict, so a pixel equal to threshold becomes under.
                img.data[i] = img.data[i] > threshold ? over : under;
            }
            return img;
        }
        public static Img BinarizeRange(this Img img, float thresholdLowerBound = 0.4f, float thresholdUpperBound = 0.6f,
            float colorOutOfRange = 0, float colorInRange = 1)
        {
            if (thresholdLowerBound > thresholdUpperBound)
            {
                float tmp = thresholdLowerBound;
                thresholdLowerBound = thresholdUpperBound;
                thresholdUpperBound = tmp;
            }
            for (int i = 0; i < img.data.Length; i++)
            {
                float q = img.data[i];
                // Both bounds are inclusive after they are ordered; with the defaults, 0.4 and 0.6
                // map to colorInRange.
                img.data[i] = (q >= thresholdLowerBound && q <= thresholdUpperBound) ? colorInRange : colorOutOfRange;
            } 
            return img;
        }
        public static Img Edges(this Img img, float G1 = 1, float G2 = 1.1f)
        {
            // Both blurs run on clones, so img is unchanged until the result is copied back; the
            // edge map is the first blur minus the second.
            var DOG = img.Clone().Blur(G1) - img.Clone().Blur(G2);
            var NDOG = ImgFilter.NormalizeContrastAndBrightness(DOG, 50, 16.6f);
            img.data = NDOG.data;
            img.width = NDOG.width;
            img.height = NDOG.height;
            return img;
        }
        /// <summary>
        /// This method replaces every zero pixel with average of non-zero surrounding ones. It is useful when
        /// you are performing convolution with functions that have holes (to avoid nasty effects).
        /// Runtime is O(n*m) where n and m are image sizes.
        /// </summary>
        public static Img SaltAndPepper(Img img)
        {
            Img res = img.EmptyClone();
            int kernel_width = 3;
            int kernel_height = 3;
            int width = img.width;
            int height = img.height;
            int kernel_half_width = kernel_width / 2;
            int kernel_half_height = kernel_height / 2;
            for (int ty = 0; ty < height; ty++)
            {
                for (int tx = 0; tx < width; tx++)
                {
                    float value = img.data[ty * img.width + tx];
                    // Non-zero pixels are copied unchanged; only zeros are filled.
                    if (value != 0)
                    {
                        res.data[ty * res.width + tx] = value;
                    }
                    else
                    {
                        double sum = 0;
                        int cnt = 0;
                        for (int ik = 0; ik < kernel_height; ik++)
                        {
                            for (int jk = 0; jk < kernel_width; jk++)
                            {
                                int yn = ty + (ik - kernel_half_height);
                                int xn = tx + (jk - kernel_half_width);
                                if (yn >= 0 && yn < height && xn >= 0 && xn < width)
                                {
                                    // Neighbours are read from the original img, so values filled
                                    // in this pass never feed later pixels. For example, a zero
                                    // pixel whose only non-zero neighbours are 2 and 4 becomes 3.
                                    float value2 = img.data[yn * img.width + xn];
                                    if (value2 != 0)
                                    {
                                        sum += value2;
                                        cnt++;
                                    }
                                }
                            }
                        }
                        // If every neighbour is zero, nothing is written and the pixel keeps
                        // whatever EmptyClone put there.
                        if (cnt != 0)
                        {
                            res.data[ty * res.width + tx] = (float)sum / cnt;
                        }
                    }
                }
            }
            img.data = res.data;
            img.width = res.width;
            img.height = res.height;
            return img;
        }
    }
}
