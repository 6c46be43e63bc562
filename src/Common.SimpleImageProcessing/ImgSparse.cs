/*
 * Turns a dense image into a sparse one by keeping a share of pixels and leaving the rest zero,
 * ready for reconstruction. Sparse picks a pattern by case-insensitive name (random choice,
 * dithered noise or a hexagonal lattice), runs it on a clone and moves the result into the input
 * Img.
 */
using System;

namespace Common.SimpleImageProcessing
{
	public static class ImgSparse
	{
		public static Img Sparse(this Img img, string method, double ProcentualCoverage = 20)
		{
			// Any name other than FLOYD or UNIFORM gets the random pattern.
			method = method.ToUpper();
			
			Img imgout = null;
			
			switch(method)
			{
				case "RANDOM":
					 imgout = SparseRandom(img.Clone(),ProcentualCoverage);
					 break;
				case "FLOYD":
					 imgout = SparseFloyd(img.Clone(),ProcentualCoverage);
					 break;
				case "UNIFORM":	// https://en.wikipedia.org/wiki/Hexagonal_periodic_structure
					 imgout = SparseTriangular(img.Clone(),ProcentualCoverage);
					 break;;
				default:
					 imgout = SparseRandom(img.Clone(),ProcentualCoverage);
					 break;;
					 
			}
			
			img.data = imgout.data;
			img.width = imgout.width;
			img.height = imgout.height;
			return img;
		}
		
		static float Clamp(float x, float min, float max)
		{
			if(x < min) x = min;
			if(x > max) x = max;
			return x;
		}
		static float MakeRandomFromRange(Random R, float min, float max)
		{
			double v = R.NextDouble()*(max - min) + min;
			return (float)v;
		}

		public static Img SparseRandom(this Img img, double ProcentualCoverage = 20)
		{
			Img allcenter = img.EmptyClone();
			Random r = new Random();

			// Each pixel is kept independently with probability coverage/100, so 20 keeps about
			// one pixel in five, with the exact count varying per call.
			double pointsPROC = ((double)ProcentualCoverage)/100;
			
			for(int y = 0; y < img.height; y++)
			{
				for(int x = 0; x < img.width; x++)
				{
					double rnd = r.NextDouble(); // 0..1
					
					if(rnd < pointsPROC)
					{
						float valu = img.data[y*img.width + x];
						// A kept zero becomes 1 so it stays distinguishable from the zeros that
						// mark empty pixels.
						if(valu == 0) valu = 1;
						allcenter.data[y*allcenter.width + x] = valu;
					}
				}
			}
			
			img.data = allcenter.data;
			img.width = allcenter.width;
			img.height = allcenter.height;
			return img;
		}

		public static Img SparseFloyd(this Img img, double coveragePROC = 20)
		{
			Random r = new Random();

			// Noise is centred on coverage percent of 255 (20 gives 51) with ±3 jitter and clamped
			// to 0..255. Pixels the dither turns to 255 become the samples.
			float threshold_for_dithering = (float) ((255d*coveragePROC)/100);

			Img noise = new Img(img.width, img.height, 0, Bitness.Gray8);
			
			for(int i = 0; i < noise.data.Length; i++)
			{
				float rnd = MakeRandomFromRange(r, threshold_for_dithering - 3, threshold_for_dithering + 3);
				float val = Clamp(rnd, 0, 255);
				noise.data[i] = val;
			}
			
			Img binary = ImgFilter.Floyd(noise.Clone(), 0, 255, 128);
			Img centersSparsed = img.EmptyClone();
			
			for(int i = 0; i < binary.data.Length; i++)
			{
				if(binary.data[i] == 255)
				{
					float valu = img.data[i];
					if(valu == 0) valu = 1;
					centersSparsed.data[i] = valu;
				}
			}
			
			img.data = centersSparsed.data;
			img.width = centersSparsed.width;
			img.height = centersSparsed.height;
			return img;
		}

		public static Img SparseTriangular(this Img img, double coveragePROC = 20)
		{
			// (pi*r*r)/(2*r*r*sqrt(3)/2) - coverage
			//69.7668%, R=sqrt(2/sqrt(3)*(100/69.7668)), d=sqrt(3/(2*sqrt(3))*(100/69.7668))
			//75%...........R=sqrt(2/sqrt(3)*(100/75)),........d=sqrt(3/(2*sqrt(3))*(100/75))
			//80%...........R=sqrt(2/sqrt(3)*(100/80)),........d=sqrt(3/(2*sqrt(3))*(100/80))
			//85%...........R=sqrt(2/sqrt(3)*(100/85)),........d=sqrt(3/(2*sqrt(3))*(100/85))

			double d = Math.Sqrt(2/Math.Sqrt(3.0)*(100.0/coveragePROC));
			// d is the spacing along a row and r the spacing between rows, and their product is
			// 100/coverage pixels per point. At 20%, d≈2.40, r≈2.08 and d*r=5.
			double r = Math.Sqrt(3.0/(2*Math.Sqrt(3.0))*(100.0/coveragePROC));
			
			int iStartHorSep = 0;
			Img allcenter = img.EmptyClone();
			for(double fy = 0; fy < img.height; fy += r)
			{
				int Y = (int)fy;
				// Odd rows start half a spacing to the right, which gives the triangular
				// arrangement; positions are truncated to int.
				for(double fx = (iStartHorSep % 2)*d/2; fx < img.width; fx += d)
				{
					int X = (int)fx;
					allcenter.data[Y*allcenter.width + X] = img.data[Y*img.width + X];
				}
				iStartHorSep++;
			}
			
			img.data = allcenter.data;
			img.width = allcenter.width;
			img.height = allcenter.height;
			return img;
		}
	}
}
