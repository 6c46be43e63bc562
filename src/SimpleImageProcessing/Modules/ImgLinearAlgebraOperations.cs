using System;

namespace Common.SimpleImageProcessing
{
    /// <summary>
    /// Defines linear algebra operations on matrix-images.
    /// </summary>
    public static class ImgLinearAlgebra
    {
        /// <summary>
        /// Transpose image interpreted as an matrix, i.e. switching rows and columns in the image.
        /// </summary>
        /// <param name="img"></param>
        public static Img Transpose(this Img img)
        {
            // Element (r, c) of the source goes to (c, r), so the result has as many rows as the
            // source has columns. The row stride is width.
            int columns = img.Columns;
            int rows = img.Rows;
            var res = ImgConstruction.CreateMatrix(columns, rows);
            for (int c = 0; c < columns; c++)
            {
                for (int r = 0; r < rows; r++)
                {
                    res.data[c * res.width + r] = img.data[r * img.width + c];
                }
            }
            // The transposed buffer replaces the data of img in place, and the same instance is
            // returned so calls can be chained.
            img.data = res.data;
            img.width = res.width;
            img.height = res.height;
            return img;
        }
        /// <summary>
        /// Shows the image as a matrix.
        /// </summary>
        /// <param name="img"></param>
        /// <returns>Returns string consisting of rows with numbers images.data values separated with spaces.</returns>
        public static string ShowAsMatrix(this Img img)
        {
            string str = "";
            for (int r = 0; r < img.Rows; r++)
            {
                for (int c = 0; c < img.Columns; c++)
                {
                    // Each value is right-aligned in an 8-character field with two decimals, e.g.
                    // 3.14159 becomes "    3.14".
                    str += string.Format("{0,8:0.00}", img.data[r * img.width + c]);
                }
                str += System.Environment.NewLine;
            }
            return str;
        }
        /// <summary>
        /// Cholesky decomposition of the matrix-image.
        /// </summary>
        public static Img Cholesky(this Img img)
        {
            // Only the diagonal and the lower triangle of img are read, and L is written in the
            // same layout. Entries above the diagonal are never written. For [[4,2],[2,5]] the
            // result is L = [[2,0],[1,2]].
            int n = img.Columns;

            var L = new Img(n, n);

            for (int i = 0; i < n; i++)
            {
                for (int k = 0; k < (i + 1); k++)
                {
                    float sum = 0;
                    for (int j = 0; j < k; j++)
                        sum += L.data[i * L.width + j]
                                    * L.data[k * L.width + j];

                    // Row k < i was finished in an earlier pass, so L[k][k] already exists when it
                    // is used as a divisor. If the matrix is not positive definite, the diagonal
                    // term can go negative, and Math.Sqrt then gives NaN, which spreads to the
                    // later entries.
                    L.data[i * L.width + k] =
                            (float)((i == k) ? System.Math.Sqrt(img.data[i * img.width + i] - sum) :
                            (1.0 / L.data[k * L.width + k] *
                                           (img.data[i * img.width + k] - sum)));
                }
            }
            img.data = L.data;
            img.width = L.width;
            img.height = L.height;
            return img;
        }
        /// <summary>
        /// Evaluates Cholesky decomposed matrix-image over vector-image (column matrix).
        /// </summary>
        public static Img CholeskyEvaluate(Img L, Img b)
        {
            // Solves L·Lᵀ·x = b. Each column of b is an independent right-hand side and is solved
            // by forward and then backward substitution.
            int i = 0, j = 0;
            int s = b.Rows;
            var x = ImgConstruction.CreateMatrix(b.Rows, b.Columns);
            var y = ImgConstruction.CreateMatrix(b.Rows, b.Columns);
            for (j = 0; j < b.Columns; j++)
            {
                for (i = 0; i < s; i++)
                {
                    y.data[i * y.width + j] = b.data[i * b.width + j];
                    for (int q = 0; q < i; q++)
                    {
                        y.data[i * y.width + j] -= L.data[i * L.width + q] * y.data[q * y.width + j];
                    }
                    y.data[i * y.width + j] /= L.data[i * L.width + i];
                }
            }
            for (j = 0; j < b.Columns; j++)
            {
                i = s - 1;
                for (; i >= 0; i--)
                {
                    x.data[i * x.width + j] = y.data[i * y.width + j];
                    for (int q = (i + 1); q < s; q++)
                    {
                        // L[q][i] rather than L[i][q] reads L transposed, so the backward pass
                        // solves Lᵀ·x = y without building Lᵀ.
                        x.data[i * x.width + j] -= L.data[q * L.width + i] * x.data[q * x.width + j];
                    }
                    x.data[i * x.width + j] /= L.data[i * L.width + i];
                }
            }
            return x;
        }
        /// <summary>
        /// Fast evaluating of tridiagonal matrix over vector. Tridiagonal matrix stored as three diagonals.
        /// </summary>
        /// <param name="a">Subdiagonal.</param>
        /// <param name="b">Diagonal.</param>
        /// <param name="c">Superdiagonal.</param>
        /// <param name="x">Vector to be multiplied.</param>
        /// <returns>Result of multiplication.</returns>
        public static float[] EvalTridiagonal(float[] a, float[] b, float[] c, float[] x)
        {
            // Needs at least two elements: for n = 1, reading x[1] throws. a[0] and c[n-1] are
            // never read.
            int n = x.Length;

            var y = new float[n];

            y[0] = b[0] * x[0] + c[0] * x[1];
            for (int i = 1; i < (n - 1); i++)
                y[i] = a[i] * x[i - 1] + b[i] * x[i] + c[i] * x[i + 1];
            y[n - 1] = a[n - 1] * x[n - 2] + b[n - 1] * x[n - 1];
            return y;
        }
        /// <summary>
        /// Solving tridiagonal linear problem.
        /// </summary>
        public static void SolveTridiagonal(float[] a, float[] b, float[] c, float[] x)
        {
            // Tridiagonal elimination without pivoting. c is overwritten with scaled superdiagonal
            // values and x turns from the right-hand side into the solution. a[0] is never read.
            int n = a.Length;

            c[0] = c[0] / b[0];
            x[0] = x[0] / b[0];

            int i;
            float id;

            for (i = 1; i < n; i++)
            {
                // A zero value here produces an infinite factor, which then spreads to every later
                // row.
                id = 1.0f / (b[i] - a[i] * c[i - 1]);
                c[i] = c[i] * id;
                x[i] = (x[i] - a[i] * x[i - 1]) * id;
            }

            // backward sweep. In this case 'i' will not be higher than n-2
            i = n - 1;
            // Post-decrement runs the body for i = n-2 down to 0. For n = 1 it does not run at
            // all.
            while (i-- > 0)
                x[i] = x[i] - c[i] * x[i + 1];
        }
        /// <summary>
        /// Returns the row order for LU decomposition (identity order, no pivoting).
        /// </summary>
        public static int[] Pivotize(Img m)
        {
            // Returning the identity order means LuDecomposition divides by U[j][j] unchanged, so
            // a zero leading minor yields infinity or NaN.
            int n = m.Columns;
            var p = new int[n];
            for (int i = 0; i < n; i++)
            {
                p[i] = i;
            }
            return p;
        }
        /// <summary>
        /// Doelittle algorithm of LU decomposition.
        /// </summary>
        /// <param name="A">Matrix-image to be decomposed.</param>
        /// <param name="L">Out: Lower triangular matrix.</param>
        /// <param name="U">Out: Upper triangular matrix.</param>
        /// <param name="permut">Out: Changes of rows order.</param>
        public static void LuDecomposition(Img A, out Img L, out Img U, out int[] permut)
        {
            int n = A.Columns;

            L = new Img(n, n);
            U = new Img(n, n);
            permut = Pivotize(A);

            // Doolittle form: L has a unit diagonal. Column j of U is built before column j of L,
            // because L divides by U[j][j]. For [[4,3],[6,3]]: U = [[4,3],[0,-1.5]] and L =
            // [[1,0],[1.5,1]].
            for (int j = 0; j < n; j++)
            {
                L.data[j * L.width + j] = 1;
                for (int i = 0; i < (j + 1); i++)
                {
                    float s1 = 0;
                    for (int k = 0; k < i; k++)
                        s1 += U.data[k * U.width + j] * L.data[i * L.width + k];
                    U.data[i * U.width + j] = A.data[permut[i] * A.width + j] - s1;
                }
                // When i = j this recomputes L[j][j] as U[j][j]/U[j][j], which is 1 up to
                // rounding.
                for (int i = j; i < n; i++)
                {
                    float s2 = 0;
                    for (int k = 0; k < j; k++)
                        s2 += U.data[k * U.width + j] * L.data[i * L.width + k];
                    L.data[i * L.width + j] = (A.data[permut[i] * A.width + j] - s2) / U.data[j * U.width + j];
                }
            }
        }
        /// <summary>
        /// First evaluating vector over lower triangular matrix-image and second evaluating the result
        /// over upper triangular matrix-image. Returns the solution of LU decomposition problem A*x = b,
        /// where x is returned.
        /// </summary>
        public static Img LuEvaluate(Img L, Img U, Img b, int[] permut)
        {
            int i = 0, j = 0;
            int s = b.Rows;
            var x = ImgConstruction.CreateMatrix(b.Rows, b.Columns);
            var y = ImgConstruction.CreateMatrix(b.Rows, b.Columns);
            for (j = 0; j < b.Columns; j++)
            {
                for (i = 0; i < s; i++)
                {
                    // Rows of b are taken in permut order so they match the row order used to
                    // build L and U.
                    y.data[i * y.width + j] = b.data[permut[i] * b.width + j];
                    for (int q = 0; q < i; q++)
                    {
                        y.data[i * y.width + j] -= L.data[i * L.width + q] * y.data[q * y.width + j];
                    }
                    y.data[i * y.width + j] /= L.data[i * L.width + i];
                }
            }
            for (j = 0; j < b.Columns; j++)
            {
                i = s - 1;
                for (; i >= 0; i--)
                {
                    x.data[i * x.width + j] = y.data[i * y.width + j];
                    for (int q = (i + 1); q < s; q++)
                    {
                        x.data[i * x.width + j] -= U.data[i * U.width + q] * x.data[q * x.width + j];
                    }
                    x.data[i * x.width + j] /= U.data[i * U.width + i];
                }
            }
            return x;
        }
        /// <summary>
        /// Creates identity matrix (all zeroes, but maind diagonal consists of ones).
        /// </summary>
        private static Img CreateIdentityMatrix(int n)
        {
            Img res = ImgConstruction.CreateMatrix(n, n);
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++)
                {
                    // Both zeros and ones are written, so the result does not depend on how
                    // CreateMatrix initialises data.
                    res.data[i * res.width + j] = (i == j) ? 1 : 0;
                }
            }
            return res;
        }
        /// <summary>
        /// Returns inversion of a matrix-image using LU decomposition.
        /// </summary>
        public static Img GetInversionMatrix(this Img img)
        {               
            // A non-square input returns null and leaves img untouched.
            if (img.Rows != img.Columns)
            {
                return null;
            }
            int n = img.Rows;
            var E = CreateIdentityMatrix(n);
            Img L, U;
            int[] permut;

            LuDecomposition(img, out L, out U, out permut);

            // Solving A·X = E one identity column at a time gives the columns of the inverse.
            var res = LuEvaluate(L, U, E, permut);

            img.data = res.data;
            img.width = res.width;
            img.height = res.height;

            return img;
        }
        /// <summary>
        /// Returns inversion of a matrix-image using iterative approximation algorithm.
        /// </summary>
        public static Img GetInversionMatrixIterative(this Img img, int numiter = 10)
        {
            // Update X ← X·(2E − A·X), starting from E. With * as the matrix product, the residual
            // E − A·X is squared each step. It converges only while that residual shrinks: for the
            // 1×1 matrix 0.5, X goes 1, 1.5, 1.875, heading toward 2.
            var E2 = 2 * CreateIdentityMatrix(img.Rows);
            var E = CreateIdentityMatrix(img.Rows);
            var res = img.EmptyClone();
            var prev = E;
            int iter = 1;
            // The body runs numiter times, and once when numiter is 1 or less.
            do
            {
                res = prev * (E2 - img * prev);
                // The swap leaves the newest estimate in prev. res is overwritten on the next pass
                // anyway.
                var tmp = prev;
                prev = res;
                res = tmp;
            }
            while (iter++ < numiter);

            img.data = prev.data;
            img.width = prev.width;
            img.height = prev.height;

            return img;
        }
        /// <summary>
        /// Swaps 2 rows.
        /// </summary>
        public static void SwapRows(this Img img, int row1, int row2)
        {
            // An out-of-range row index makes this a silent no-op.
            if (row1 < 0 || row1 >= img.Rows || row2 < 0 || row2 >= img.Rows)
            {
                return;
            }
            for (int i = 0; i < img.width; i++)
            {
                float tmp = img.data[row1 * img.width + i];
                img.data[row1 * img.width + i] = img.data[row2 * img.width + i];
                img.data[row2 * img.width + i] = tmp;
            }
        }
    }
}
