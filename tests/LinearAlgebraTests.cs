/*
 * Checks matrix routines on small hand-made matrices. It covers transpose and text display,
 * Cholesky factorisation and solve, LU decomposition with solve and inversion, iterative
 * inversion, the tridiagonal product and solve, and the row-pivoting Ludcmp with SwapRows.
 * Solutions are checked by multiplying back rather than against stored answers.
 */
using System;
using Common.SimpleImageProcessing;
using Xunit;

public class LinearAlgebraTests
{
    static Img Matrix(int rows, int columns, params float[] values)
    {
        var m = ImgConstruction.CreateMatrix(rows, columns);
        // Values fill the matrix row by row.
        m.data = values;
        return m;
    }

    static void AssertMatrix(Img expected, Img actual, int precision = 4)
    {
        Assert.Equal(expected.Rows, actual.Rows);
        Assert.Equal(expected.Columns, actual.Columns);
        for (int i = 0; i < expected.data.Length; i++) Assert.Equal(expected.data[i], actual.data[i], precision);
    }

    /// <summary>
    /// This matrix is shared across tests and only read.
    /// </summary>
    static readonly Img identity3 = Matrix(3, 3, 1, 0, 0, 0, 1, 0, 0, 0, 1);

    [Fact]
    public void TransposeAndShowAsMatrix()
    {
        var m = Matrix(2, 3, 1, 2, 3, 4, 5, 6);
        AssertMatrix(Matrix(3, 2, 1, 4, 2, 5, 3, 6), m.Clone().Transpose());
        Culture.Initialize();
        string nl = Environment.NewLine;
        // Each value takes eight characters with two decimals, and each row ends with a newline.
        Assert.Equal("    1.00    2.00    3.00" + nl + "    4.00    5.00    6.00" + nl, m.ShowAsMatrix());
    }

    [Fact]
    public void CholeskySolvesSymmetricPositiveDefiniteSystems()
    {
        var a = Matrix(3, 3, 4, 2, 2, 2, 5, 3, 2, 3, 6);
        var l = a.Clone().Cholesky();
        // For this matrix, L is [[2, 0, 0], [1, 2, 0], [1, 1, 2]]: 2 = sqrt(4), 1 = 2 / 2, 2 =
        // sqrt(5 - 1), 1 = (3 - 1) / 2 and 2 = sqrt(6 - 1 - 1).
        AssertMatrix(a, l * l.Clone().Transpose());
        Assert.Equal(0, l.data[0 * 3 + 1]);
        var b = Matrix(3, 1, 1, 2, 3);
        // CholeskyEvaluate solves a x = b from L alone, so the product with a must give b back.
        AssertMatrix(b, a * ImgLinearAlgebra.CholeskyEvaluate(l, b));
    }

    [Fact]
    public void LuDecompositionSolvesAndInverts()
    {
        var a = Matrix(3, 3, 2, 1, 1, 4, -6, 0, -2, 7, 2);
        ImgLinearAlgebra.LuDecomposition(a, out var l, out var u, out var order);
        // No rows are swapped here, so the order stays 0, 1, 2.
        Assert.Equal(new[] { 0, 1, 2 }, order);
        // L has a unit diagonal and U is upper triangular. With 2 as the first pivot, L's first
        // column is 1, 2, -1 and U's first row is 2, 1, 1.
        AssertMatrix(a, l * u);
        Assert.Equal(1, l.data[0]);
        Assert.Equal(0, u.data[1 * 3 + 0]);
        var b = Matrix(3, 1, 5, -2, 9);
        AssertMatrix(b, a * ImgLinearAlgebra.LuEvaluate(l, u, b, order));

        AssertMatrix(identity3, a * a.Clone().GetInversionMatrix());
        // Inversion gives null for a non-square matrix.
        Assert.Null(Matrix(2, 3, 1, 2, 3, 4, 5, 6).GetInversionMatrix());

        var nearIdentity = Matrix(3, 3, 1.1f, 0.1f, 0, 0, 0.9f, 0.1f, 0.1f, 0, 1);
        // The iterative inverse is checked to 3 decimals only.
        AssertMatrix(identity3, nearIdentity * nearIdentity.Clone().GetInversionMatrixIterative(), 3);
    }

    [Fact]
    public void TridiagonalSolveUndoesTheProduct()
    {
        // a is the sub-diagonal, b the diagonal and c the super-diagonal, so a[0] and c[3] never
        // enter the product.
        float[] a = { 0, 1, 2, 1 };
        float[] b = { 4, 5, 6, 5 };
        float[] c = { 1, 2, 1, 0 };
        float[] x = { 1, -2, 3, 0.5f };
        float[] y = ImgLinearAlgebra.EvalTridiagonal(a, b, c, x);
        Assert.Equal(new float[] { 4 * 1 + 1 * -2, 1 * 1 + 5 * -2 + 2 * 3, 2 * -2 + 6 * 3 + 1 * 0.5f, 1 * 3 + 5 * 0.5f }, y);
        // The solve overwrites y in place with the solution.
        ImgLinearAlgebra.SolveTridiagonal(a, b, c, y);
        for (int i = 0; i < x.Length; i++) Assert.Equal(x[i], y[i], 4);
    }

    [Fact]
    public void LudcmpPivotsRowsAndDecomposes()
    {
        var a = Matrix(3, 3, 1, 2, 3, 4, 5, 6, 7, 8, 10);
        var lu = a.Clone();
        // Ludcmp overwrites lu: the lower triangle with the diagonal holds L, and the part above
        // the diagonal holds U, whose diagonal is 1.
        int d = ImgProofOfConcepts.Ludcmp(lu, out int[] order);
        var l = ImgConstruction.CreateMatrix(3, 3);
        var u = ImgConstruction.CreateMatrix(3, 3);
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
            {
                if (j <= i) l.data[i * 3 + j] = lu.data[i * 3 + j];
                u.data[i * 3 + j] = j > i ? lu.data[i * 3 + j] : (i == j ? 1 : 0);
            }
        var permuted = ImgConstruction.CreateMatrix(3, 3);
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
                permuted.data[i * 3 + j] = a.data[order[i] * 3 + j];
        AssertMatrix(permuted, l * u);
        // order[i] is the row of a that ended up in row i, so the row starting with 7 comes first.
        Assert.Equal(new[] { 2, 0, 1 }, order);
        Assert.Equal(1, d);
        // A non-square matrix returns 0.
        Assert.Equal(0, ImgProofOfConcepts.Ludcmp(Matrix(2, 3, 1, 2, 3, 4, 5, 6), out order));

        var m = Matrix(2, 2, 1, 2, 3, 4);
        m.SwapRows(0, 1);
        Assert.Equal(new float[] { 3, 4, 1, 2 }, m.data);
        // Index 2 is outside this two-row matrix, and the swap leaves the matrix unchanged.
        m.SwapRows(0, 2);
        Assert.Equal(new float[] { 3, 4, 1, 2 }, m.data);
    }
}
