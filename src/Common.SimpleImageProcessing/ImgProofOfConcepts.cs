/*
 * Median filters over a square window of radius (int)radius, plus an in-place LU factorization.
 * Median3 rebuilds a 256-bin histogram for every pixel. Median sorts the raw float window values.
 * Median1 and Median2 walk the rows in alternating directions and update histograms through the
 * private helpers, so each step touches only the pixels entering and leaving the window. Each
 * filter writes into an EmptyClone buffer, then moves its data, width and height into the input
 * Img and returns it. Ludcmp factors a square matrix stored row-major in an Img, using Pivot for
 * row swaps.
 */
using System;
using System.Linq;

namespace Common.SimpleImageProcessing
{
	public static class ImgProofOfConcepts
	{
		public static Img Median3(this Img img, float radius)
		{
			/*
			see also:
			https://stackoverflow.com/questions/473282/how-can-i-get-the-median-of-an-array
			 *  * */
			
			int r = (int)radius;
			Img imgout = img.EmptyClone();
			
			int[] hist = new int[256];
			
			for(int yc = 0; yc < img.height; yc++)
			{
				for(int xc = 0; xc < img.width; xc++)
				{
					// update histogram
					for(int i = 0; i < 256; i++)
					{
						hist[i] = 0;
					}
					for(int y = -r; y <= r; y++)
					{
						for(int x = -r; x <= r; x++)
						{
							int xt = xc + x;
							int yt = yc + y;
							
							// Window cells outside the image are skipped, so border pixels take
							// the median of fewer samples; with r=1 a corner pixel uses 4 instead
							// of 9.
							if((xt >= 0) && (xt < img.width) && (yt >= 0) && (yt < img.height))
							{
								float v = img.data[yt*img.width + xt];
								// Values are truncated and clamped into bins 0..255, so 300.7
								// lands in bin 255 and -2 in bin 0. The output is the bin index,
								// not the original float.
								int idx = Math.Max(0, Math.Min(255, (int)v));
								hist[idx]++;
							}
						}
					}
					
					// find median
					int count = 0;
					for(int i = 0; i < 256; i++) count += hist[i];
					// The median is the first bin whose running count exceeds count/2 truncated.
					// With 9 samples the threshold is 4, so the 5th smallest wins. With 6 samples
					// it is 3, so the 4th smallest, the upper of the two middle values, is taken.
					int hist_median = (int)((float)count/2f);
					
					count = 0;
					for(int i = 0; i < 256; i++)
					{
						count += hist[i];
						if(count > hist_median)
						{
							imgout.data[yc*imgout.width + xc] = i;
							break;
						}
					}
				}
			}
			
			img.data = imgout.data;
			img.width = imgout.width;
			img.height = imgout.height;
			return img;
		}
		
		/// <summary>
		/// Adds rows y_start..y_end, inclusive, of each column into that column's own histogram
		/// hist[x, bin]. Rows are not bounds-checked, so y_end must be below the image height.
		/// </summary>
		static void FillHistograms(Img img, int[,] hist, int y_start, int y_end)
		{
			for(int y = y_start; y <= y_end; y++)
			{
				for(int x = 0; x < img.width; x++)
				{
					int idx = (int)img.data[y*img.width + x];
					if(idx < 0) idx = 0;
					if(idx > 255) idx = 255;
					hist[x, idx]++;
				}
			}
		}
		static void MakeHistogramUnion(int[] H, int[,] hist, int x_start, int x_end)
		{
			for(int x = x_start; x <= x_end; x++)
			{
				for(int i = 0; i < 256; i++)
				{
					H[i] += hist[x, i];
				}
			}
		}
		static void AddHistogram(int[] H, int[,] hist, int x)
		{
			for(int i = 0; i < 256; i++)
				H[i] += hist[x, i];
		}
		static void SubHistogram(int[] H, int[,] hist, int x)
		{
			for(int i = 0; i < 256; i++)
				H[i] -= hist[x, i];
		}
		
		/// <summary>
		/// Out-of-image coordinates are ignored here and in SubHistPoint, which is how the moving
		/// window shrinks at the borders without special cases in the caller.
		/// </summary>
		static void AddHistPoint(Img img, int[,] histogram, int hist_idx, int x, int y)
		{
			if((x < 0) || (x >= img.width) || (y < 0) || (y >= img.height)) return;
			
			int idx = (int)img.data[y*img.width + x];
			if(idx < 0) idx = 0;
			if(idx > 255) idx = 255;
			histogram[hist_idx, idx]++;
		}
		static void SubHistPoint(Img img, int[,] histogram, int hist_idx, int x, int y)
		{
			if((x < 0) || (x >= img.width) || (y < 0) || (y >= img.height)) return;
			
			int idx = (int)img.data[y*img.width + x];
			if(idx < 0) idx = 0;
			if(idx > 255) idx = 255;
			histogram[hist_idx, idx]--;
		}
		static float HistogramMedian(int[] H)
		{
			int count = 0;
			for(int i = 0; i < 256; i++) count += H[i];
			int hist_median = (int)((float)count/2f);
			
			count = 0;
			for(int i = 0; i < 256; i++)
			{
				count += H[i];
				if(count > hist_median)
				{
					return i;
				}
			}
			
			return 0;
		}

		/// <summary>
		/// hist holds one histogram per image column covering rows y-r..y+r. H is the sum of the
		/// column histograms inside the horizontal window. Each step shifts one column down a row,
		/// adds it to H and subtracts the column that left. Expects r no larger than the width and
		/// smaller than the height, since the initial fill and union are not bounds-checked.
		/// </summary>
		public static Img Median1(this Img img, float radius)
		{
			Img imgout = img.EmptyClone();
			int[] H = new int[256];
			int[,] hist = new int[img.width, 256];
			
			int r = (int)radius;
			//------------- init -----------------
			FillHistograms(img, hist, 0, r); // fill column histograms from rows 0 to r
			MakeHistogramUnion(H, hist, 0, r-1);// make union from 0 to r -1, exclude x = r
			// Columns from r onward are left holding rows 0..r-1 because the loop adds row y+r
			// (that is, r in row 0) to each column as it enters the window. Without this
			// subtraction that row would be counted twice.
			for(int x = r; x < img.width; x++)
				SubHistPoint(img, hist, x, x, r);   // subtract the points y = r of x >= r, added as each column enters
			//------------------------------------
			
			for(int y = 0; y < img.height; y++)
			{
				int dir = ((y % 2) == 0) ? 1 : -1;
				
				int pp0;
				int pp1;
				int pp2;
				
				// pp0 is the output column, pp1 the column entering the window (pp0 ± r) and pp2
				// the one leaving (pp0 ∓ (r+1)). Example with r=1, width 5, right to left: pp0=4,
				// pp1=3, pp2=6. The first step adds column 3 to H, which already holds column 4,
				// and removes nothing.
				if(dir == 1) {pp0 = 0; pp1 = pp0 + r; pp2 = pp0 - r - 1;}
				else 		 {pp0 = img.width-1; pp1 = img.width-1-r; pp2 = img.width-1+r+1;}
				
				if(y > 0)
				{
					// move the columns of the window beside pp1 one row down, and rebuild H from them
					int x_start = (dir == 1) ? 0 : img.width - r;
					// These r columns on the starting side are shifted here and the rest as pp1
					// reaches them, so each column moves down exactly one row per image row.
					for(int x = x_start; x < x_start + r; x++)
					{
						SubHistPoint(img, hist, x, x, y-r-1);
						AddHistPoint(img, hist, x, x, y+r);
					}
					Array.Clear(H, 0, H.Length);
					MakeHistogramUnion(H, hist, x_start, x_start + r - 1);
				}
				
				for(int p = 0; p < img.width; p++)
				{
					if((pp1 >= 0) && (pp1 < img.width))
					{
						SubHistPoint(img, hist, pp1, pp1, y-r-1);     // remove last point
						AddHistPoint(img, hist, pp1, pp1, y+r);       // add new point
						AddHistogram(H, hist, pp1);                     // add new histogram
					}
					
					// pp2 lies outside the image for the first r+1 steps of a row, before any
					// column has left, and pp1 lies outside for the last r steps.
					if((pp2 >= 0) && (pp2 < img.width))
					{
						SubHistogram(H, hist, pp2);  // remove histogram at out of window
					}
					
					imgout.data[y*imgout.width + pp0] = HistogramMedian(H); // find median of H histogram
					
					if(dir == 1)
					{
						pp0++;
						pp1++;
						pp2++;
					}
					else
					{
						pp0--;
						pp1--;
						pp2--;
					}
				}
			}
			
			img.data = imgout.data;
			img.width = imgout.width;
			img.height = imgout.height;
			
			
			return img;
		}
		
		// adds the column pixels when plus_minus is positive, removes them otherwise
		static void Updatecol(Img img, int[] H, int icol, int y1, int y2, int plus_minus)
		{
			// Rows y1..y2 are inclusive and not bounds-checked, so Median2 passes them already
			// clipped to the image; Updaterow works the same way along a row.
			if(plus_minus > 0)
			{
				for(int irow = y1; irow <= y2; irow++)
				{
					int idx = (int)img.data[irow*img.width + icol];
					if(idx < 0) idx = 0;
					if(idx > 255) idx = 255;
					H[idx]++;
				}
			}
			else 
			{
				for(int irow = y1; irow <= y2; irow++)
				{
					int idx = (int)img.data[irow*img.width + icol];
					if(idx < 0) idx = 0;
					if(idx > 255) idx = 255;
					H[idx]--;
				}
			}
		}
		// adds the row pixels when plus_minus is positive, removes them otherwise
		static void Updaterow(Img img, int[] H, int irow, int x1, int x2, int plus_minus)
		{
			if(plus_minus > 0)
			{
				for(int icol = x1; icol <= x2; icol++)
				{
					int idx = (int)img.data[irow*img.width + icol];
					if(idx < 0) idx = 0;
					if(idx > 255) idx = 255;
					H[idx]++;
				}
			}
			else 
			{
				for(int icol = x1; icol <= x2; icol++)
				{
					int idx = (int)img.data[irow*img.width + icol];
					if(idx < 0) idx = 0;
					if(idx > 255) idx = 255;
					H[idx]--;
				}
			}
		}
		
		/// <summary>
		/// One histogram covers the whole window as it snakes through the image. Moving one pixel
		/// along a row adds the entering column and removes the leaving one over the clipped rows
		/// ymin..ymax. At a row end the window steps down by updating a row segment of the r+1 edge
		/// columns. Expects a width of at least 2r+1, since updates are not bounds-checked.
		/// </summary>
		public static Img Median2(this Img img, float radius)
		{
			//algorithm using cross move of median window like  this (starts from 0,0)
			/*
			 0 1 2 3 4 5
			25            6
			24            7
			23     0      8
			22            9
			21           10
			20 19 18 17 16 15
			
			*/
			int r = (int)radius;
			Img imgout = img.EmptyClone();
			
			int[] histogram = new int[256];
			
			// fill UPPER LEFT histogram
			for(int y = 0; y <= r; y++)
			{
				for(int x = 0; x <= r; x++)
				{
					int idx = (int)img.data[y*img.width + x];
					if(idx < 0) idx = 0;
					if(idx > 255) idx = 255;
					histogram[idx]++;
				}
			}
			
			imgout.data[0*imgout.width + 0] = HistogramMedian(histogram);
			
			int ystart = -r;
			int yend = r;
			
			int row = 0;
			
			while(true)
			{
				int ymin = Math.Max(0, ystart); 			  // start of update column 
				int ymax = Math.Min(img.height-1, yend);  	// end of update column
				
				// move histogram y+1 by x  ( Right ward)
				
				int x = 1;
				
				int x_minus_1 = -1;
				
				// ptr2 (x+r) is the next column to enter and x_minus_1+1 (x-r-1) the one to leave.
				// The first loop only adds because nothing has left while x ≤ r, and the last loop
				// only removes because x+r is past the image.
				int ptr2 = r+1;
				{
					while(x <= r)
					{
						Updatecol(img, histogram, ptr2, ymin, ymax, +1);
						imgout.data[row*imgout.width + x] = HistogramMedian(histogram);
						ptr2++;
						x++;
					}
				}
				
				{
					while(x <= img.width - 1 - r)
					{
						Updatecol(img, histogram, ptr2, ymin, ymax, +1);
						Updatecol(img, histogram, x_minus_1+1, ymin, ymax, -1);
						imgout.data[row*imgout.width + x] = HistogramMedian(histogram);
						ptr2++;
						x++;
						x_minus_1++;
					}
				}
				
				{
					while(x < img.width)
					{
						Updatecol(img, histogram, x_minus_1+1, ymin, ymax, -1);
						imgout.data[row*imgout.width + x] = HistogramMedian(histogram);
						x++;
						x_minus_1++;
					}
				}
				
				// update histgogram
				if(ystart >= 0)
				{
					// The step down happens at the right edge, where only the r+1 rightmost
					// columns are in the window. Rows above 0 or past the last row were never
					// counted, so they are skipped.
					Updaterow(img, histogram, ystart, img.width-1 - r, img.width-1, -1); // go to top
				}
				ystart++;
				if(yend < img.height-1)
				{
					yend++;
					Updaterow(img, histogram, yend, img.width-1 - r, img.width-1, +1); // go to bottom
				}
				
				row++;
				if(row >= img.height) break;
				
				//--------------------------------------------------
				
				ymin = Math.Max(0, ystart); 				// start of update column 
				ymax = Math.Min(img.height-1, yend);  	// end of update column
				
				imgout.data[row*imgout.width + (img.width-1)] = HistogramMedian(histogram);
				
				// move histogram y-1 by x (Left ward) from [w-2] to [k-1]
				int ptr1 = img.width-2;
				
				{
					while(ptr1 >= img.width-1 - r)
					{
						Updatecol(img, histogram, x_minus_1, ymin, ymax, +1);
						imgout.data[row*imgout.width + ptr1]=HistogramMedian(histogram);
						ptr1--;
						x_minus_1--;
					}
				}
				
				{
					while(ptr1 >= r)
					{
						Updatecol(img, histogram, ptr2-1, ymin, ymax, -1);
						Updatecol(img, histogram, x_minus_1, ymin, ymax, +1);
						imgout.data[row*imgout.width + ptr1] = HistogramMedian(histogram);
						ptr1--;
						x_minus_1--;
						ptr2--;
					}
				}
				
				
				{
					while(ptr1 >= 0)
					{
						Updatecol(img, histogram, ptr2-1, ymin, ymax, -1);
						imgout.data[row*imgout.width + ptr1] = HistogramMedian(histogram);
						ptr1--;
						ptr2--;
					}
				}

				// update histogram
				if(ystart >= 0) {Updaterow(img, histogram, ystart, 0, r, -1);}  // go to top
				ystart++;
				if(yend < img.height-1) {yend++; Updaterow(img, histogram, yend, 0, r, +1);}	// go to bottom

				//-----------------------------------
				row++;
				if(row >= img.height) break;
				
				imgout.data[row*imgout.width + 0] = HistogramMedian(histogram);
			}
			
			img.data = imgout.data;
			img.width = imgout.width;
			img.height = imgout.height;
			return img;
		}
		
		/// <summary>
		/// Exact median found by sorting the clipped window and taking element count/2; with R=1 a
		/// corner pixel has 4 samples and gets the 3rd smallest. Values are not quantized, so
		/// fractional values and values outside 0..255 survive.
		/// </summary>
		public static Img Median(this Img img, float radius)
		{
			int R = (int)radius;
			Img imgout = img.EmptyClone();
			
			int NN = 2*R + 1;
			int NN2 = NN*NN;
			
			float[] values = new float[NN2]; // place for pixels in window
				
			for(int y = 0; y < img.height; y++)
			{
				for(int x = 0; x < img.width; x++)
				{
					int count = 0;
					for(int iy = -R; iy <= R; iy++)
					{
						for(int ix = -R; ix <= R; ix++)
						{
							int xt = x + ix;
							int yt = y + iy;
							
							if((xt >= 0) && (xt < img.width) && (yt >= 0) && (yt < img.height))
							{
								float v = img.data[yt*img.width + xt];
								values[count++] = v;
							}
						}
					}
					
					Array.Sort(values, 0, count);
					
					float median = values[count/2];
					
					imgout.data[y*imgout.width + x] = median;
				}
			}
			
			
			img.data = imgout.data;
			img.width = imgout.width;
			img.height = imgout.height;
			return img;
		}
		
		/// <summary>
		/// Crout factorization with partial pivoting, done in place. Afterwards the lower triangle
		/// including the diagonal holds L, and the strict upper triangle holds U, whose diagonal is
		/// implicitly 1. Returns +1 or -1 for an even or odd number of row swaps, or 0 for a
		/// non-square matrix. order[k] gives the original row now at k.
		/// </summary>
		public static int Ludcmp(Img a, out int[] order)
		{
			int i, j, k, max;
			int d = 1;
			float big, temp;
			
			max = a.Rows; // get row size of matrix a
			order = new int[max];
			
			for(i = 0; i < max; i++) order[i] = i;
			
			if (a.Rows != a.Columns) return 0;
			
			if (Pivot(a, order, 0) != 0) d = -d;
			
			big = a.data[0*a.width + 0];
			temp = 1.0f / big;
			
			for (i = 1; i < max; i++)
			{
				a.data[0*a.width + i] = a.data[0*a.width + i] * temp;
			}
			
			// Step k completes column k of L from row k down, then pivots on that column, then
			// completes row k of U right of the diagonal, dividing by the new diagonal entry.
			for (k = 1; k < max - 1; k++)
			{
				for (i = k; i < max; i++)
				{
					temp = 0;
					for (j = 0; j < k; j++)
					{
						temp = temp + a.data[i*a.width + j] * a.data[j*a.width + k];
					}
					a.data[i*a.width + k] = a.data[i*a.width + k] - temp;
				}
				
				if (Pivot(a, order, k) != 0) d = -d;
				
				big = 1.0f / a.data[k*a.width + k];// 1/diag element
				for (j = k + 1; j < max; j++)
				{
					temp = 0.0f;
					for (i = 0; i < k; i++)
					{
						temp = temp + a.data[k*a.width + i] * a.data[i*a.width + j];
					}
					a.data[k*a.width + j] = (a.data[k*a.width + j] - temp) * big;
				}
			}
			
			temp = 0.0f;
			for (i = 0; i < max - 1; i++)
			{
				temp = temp + a.data[(max - 1)*a.width + i] * a.data[i*a.width + (max - 1)];
			}
			a.data[(max - 1)*a.width + (max - 1)] = a.data[(max - 1)*a.width + (max - 1)] - temp;
			
			return d;
		}
		
		/// <summary>
		/// Picks the row at or below jcol with the largest absolute value in column jcol. Ties keep
		/// the earlier row, and when jcol itself wins nothing is swapped and 0 is returned.
		/// </summary>
		static int Pivot(Img a, int[] order, int jcol)
		{
			int i, j;
			float pivot;
			int max = a.Rows;
			
			j = jcol;
			pivot = Math.Abs(a.data[j*a.width + j]);
			for (i = j + 1; i < max; i++)
			{
				float ltmp = Math.Abs(a.data[i*a.width + jcol]);
				if (ltmp > pivot) {
					pivot = ltmp;
					j = i;
				}
			}
			
			if (j == jcol) return 0;
			
			ImgLinearAlgebra.SwapRows(a, jcol, j);
			i = order[jcol];
			order[jcol] = order[j];
			order[j] = i;
			return 1;
		}
	}
}
