/*
 * Rebuilds a dense image from a sparse one, where nonzero pixels are samples and zeros are gaps.
 * InterpolateSparse sends X, Y, XY and YX, in any case, to a 1D linear routine, and every other
 * name to ImgSparseInterpolateAlgorithm. That class derives a block size M and window size L from
 * sample density and K, and lists sample ids per M×M block. Each block's Win then evaluates
 * EvalSimpleSumGaussians for its own pixels in parallel, and the result is clamped to the sample
 * value range before replacing the input Img's data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Common.SimpleImageProcessing
{
	public static class ImgSparseInterpolation
	{
		public static Img InterpolateSparse(this Img img, string method = "gauss", float sigmaKoef = 0.4f, int K = 9)
		{
			string m = method.ToUpper();
			
			if(
			   (m == "X") ||
			   (m == "Y") ||
			   (m == "XY") ||
			   (m == "YX")
			   )
			{
				// 1D- interpolation
				
				return ImgInterpolate.InterpolateSparseLinear(img.Clone(), m);
			}
			
			// more complex 2D interpolation
			
			ImgSparseInterpolateAlgorithm alg = new ImgSparseInterpolateAlgorithm();
			
			return alg.Interpolate(img, method, sigmaKoef, K); // gauss, lanczos, linear
		}
	}
	
	// in-situ interpolation - do not introduce noise into image
	
	public class ImgSparseInterpolateAlgorithm
	{
		int winY, winX;
		Win[,] wins;
		/// <summary>
		/// Samples in scan order; an id stored in Win.Ids is an index into this list, since PID
		/// counts in step with Add.
		/// </summary>
		List<PtVal> lstPoints = new List<PtVal>();
		
		Random R = new Random();
		
		int L, M;
		float sigma;
		
		/// <summary>
		/// Set by AnalyzeSparse; FixOutPoints clamps every output pixel into this range.
		/// </summary>
		float MinValueRange, MaxValueRange;  // autorange detected using max and min - may be set manually
		
		Img srcIm, outIm;
		double MaxcolorInSourceImage;
		
		string method = "gauss";
		
		public Img Interpolate(Img sourceImage, string amethod = "gauss", float sigmaKoef = 0.4f, int K = 9)
		{
			method = amethod;
			
			srcIm = sourceImage;
			
			int total = AnalyzeSparse(srcIm);
			int wh = srcIm.width*srcIm.height;
			double covProc = 100*((double)total / (double)wh);
			
			ImageProcessingInternalLogging.Info("W x H = {0} x {1},  bit {2}", srcIm.width, srcIm.height, srcIm.Bits);
			ImageProcessingInternalLogging.Info("Total pixels(WxH) = {0}, NonZero = {1},  Coverage={2:0.00} %", wh, total, covProc);
			ImageProcessingInternalLogging.Info("ValuesRange = [{0}, {1} ]", this.MinValueRange, this.MaxValueRange);
			ImageProcessingInternalLogging.Info("Method = {0}, sigmaCoef= {1:F2}, K={2} ", method, sigmaKoef, K);
			
			// Pixels per sample: 5 at 20% coverage, so with K=9, L=(int)(0.99+sqrt(45))=7.
			double WH_to_P = (double)(srcIm.width*srcIm.height) / (double)(total);
			
			L = (int)(0.99 + Math.Sqrt(K*WH_to_P)); // size of window, (reconstruction window = 2 * L + 1)
			
			// L is made odd, then M=(L+1)/2 is made odd too, so L=2M-1 holds in every case.
			// Continuing the example, M=4 becomes 5 and L becomes 9.
			if((L%2) == 0) L++;
			
			// M - size of grid window
			M = (L + 1)/2;
			if((M%2) == 0)
			{
				M++;
				L = 2*M - 1;
			}

			// dr is the SparseTriangular spacing d for the measured coverage, so sigma follows
			// typical sample spacing: 2.40 at 20%, times 0.4, gives about 0.96.
			double dr = Math.Sqrt(2.0/Math.Sqrt(3.0)*(100.0/covProc));
			sigma = (float)(sigmaKoef*dr);
			
			ImageProcessingInternalLogging.Info("d_ = {0:F3}", dr);
			ImageProcessingInternalLogging.Info("sigma = {0:F3}", sigma);

			MaxcolorInSourceImage = ImgStatistics.CalculateIntegerMaxColor(srcIm);
			
			outIm = srcIm.EmptyClone();
			
			DoReconstruction();
			
			// ================ Fix data, due to floating point effect ================
			FixOutPoints(outIm);
			//========================================================================
			
			sourceImage.data = outIm.data;
			sourceImage.width = outIm.width;
			sourceImage.height = outIm.height;
			
			return sourceImage;
		}
		
		void CreateWindows()
		{
			//--------------- create windows -------------
			
			winY = srcIm.height / M + ((srcIm.height % M) > 0 ? 1 : 0);
			winX = srcIm.width / M + ((srcIm.width % M) > 0 ? 1 : 0);
			
			wins = new Win[winY, winX];
			
			Parallel.For(0, winY,  wy=>{
			            for(int wx = 0; wx < winX; wx++)
						{
							wins[wy, wx] = new Win();

							int yc = wy*M + M/2;
			            	int xc = wx*M + M/2;
			            	
			            	wins[wy, wx].Ys = yc;
			            	wins[wy, wx].Xs = xc;
						}
			         });
			
			//---------------- fill windows with ids of points
			{
				int RRR = 5; // extended size for search
				int PID = 0;    // point id
				for(int y = 0; y < srcIm.height; y++)
				{
					for(int x = 0; x < srcIm.width; x++)
					{
						float val = srcIm.data[y*srcIm.width + x];
						if(val != 0)
						{
							lstPoints.Add(new PtVal(x, y, val));
							
							// A sample is registered in every block within RRR blocks whose center
							// is at most L/2 away on both axes; with L=9 that is up to 4 pixels,
							// so one sample can sit in several blocks.
							int iyc = y / M;
							int ixc = x / M;
							
							for(int wiy0 = -RRR; wiy0 <= RRR; wiy0++)
							{
								for(int wix0 = -RRR; wix0 <= RRR; wix0++)
								{
									int wiy = iyc + wiy0;
									int wix = ixc + wix0;
									
									int wyc = wiy*M + M/2;
									int wxc = wix*M + M/2;
									
									int dy_ext = 2*Math.Abs(y - wyc); // extended difference, multiply by 2 to not mitss point in centerwindow, which contain 2*L+1 square, not 2*M+1 square, (only easter egg)
									int dx_ext = 2*Math.Abs(x - wxc);
									
									if((wiy >= 0) && (wiy < winY) && (wix >= 0) && (wix < winX) && (dy_ext <= L) && (dx_ext <= L))
									{
										wins[wiy, wix].Ids.Add(PID);
									}
								}
							}
							
							PID++;
						}
					}
				}
			}

			ImageProcessingInternalLogging.Info("Points: {0}", lstPoints.Count);
			ImageProcessingInternalLogging.Info("Wins: winY={0} winX={1}", winY, winX);
			
			// now we need to fill grid windows
		}

		void GoThroughWindows()
		{
			int outw = outIm.width;
			int outh = outIm.height;

			// LANCZOS and LINEAR, in any case, select other kernels; every other name, gauss
			// included, uses the Gaussian.
			int imethod = (int)LocalAverageMode.Gaussian;
			if(method.ToUpper() == "LANCZOS") imethod = (int)LocalAverageMode.Lancozos10;
			if(method.ToUpper() == "LINEAR") imethod = (int)LocalAverageMode.Triangle1;

			// Each block writes only its own M×M pixels, so parallel rows of blocks never share a
			// pixel. The bounds check drops the parts of edge blocks that lie past the image.
			Parallel.For(0, winY,  wy=>{
			             for(int wx = 0; wx < winX; wx++)
						 {
							 Win W = wins[wy, wx];

							 int sy = wy*M;// start block y
							 int sx = wx*M;// start block x
							 
							 for(int L0y = 0; L0y < M; L0y++)
							 {
								 for(int L0x = 0; L0x < M; L0x++)
								 {
									 int yy = sy + L0y;
									 int xx = sx + L0x;
									 
									 if(xx < outw && yy < outh)
									 {
										 float val1 = W.EvalSimpleSumGaussians(lstPoints, yy, xx, sigma, imethod);
										 outIm.data[yy*outIm.width+xx] = val1;
									 }
								 }
							 }
						 }
			         });
		}
		
		void DoReconstruction()
		{
			// CreateWindows must run first because it fills wins, winX, winY and lstPoints, which
			// GoThroughWindows reads.
			CreateWindows();
			GoThroughWindows();
		}
		
		void FixOutPoints(Img src)
		{
			for(int i = 0; i < src.data.Length; i++)
			{
				float v = src.data[i];
				
				if(v < MinValueRange) src.data[i] = MinValueRange;
				if(v > MaxValueRange) src.data[i] = MaxValueRange;
			}
		}
		
		/// <summary>
		/// Zero means no sample. min and max start from the first nonzero value rather than from 0,
		/// so a range such as 50..200 is not stretched down to 0.
		/// </summary>
		int AnalyzeSparse(Img im)
		{
			// analyze sparse to find total Points and Value Range of points
			int total = 0;
			
			float minvalreal = 0;
			float maxvalreal = 0;
			
			for(int j = 0; j < im.height; j++)
			{
				for(int i = 0; i < im.width; i++)
				{
					float v = im.data[j*im.width + i];
					
					if(v != 0)
					{
						if(total == 0)
						{
							minvalreal = v;
							maxvalreal = v;
						}
						else
						{
							if(v < minvalreal) minvalreal = v;
							if(v > maxvalreal) maxvalreal = v;
						}
						total++;
					}
				}
			}
			
			MinValueRange = minvalreal;
			MaxValueRange = maxvalreal;
			
			return total;
		}
	}
}
