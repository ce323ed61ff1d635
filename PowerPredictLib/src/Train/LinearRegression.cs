/*
 * Supplies dense matrix helpers over jagged double arrays (create, identity, transpose, product,
 * add, scale, first-column extraction and inverse) that chain into a closed-form regression, and a
 * scorer that applies an intercept-first parameter vector to validation rows. Each helper returns
 * new arrays and none changes its inputs; shapes are read from row 0, so rows are expected to be
 * equally long.
 */
using System;
using System.Linq;

namespace PowerPredictLib.Train
{
    /// <summary>
    /// Matrices as arrays of rows, for the ridge regression of the training.
    /// </summary>
    public static class LinearRegression
    {
        /// <summary>
        /// Each row is its own zero-filled array, which lets MatrixProduct accumulate with +=
        /// without clearing first.
        /// </summary>
        public static double[][] MatrixCreate(int rows, int cols) => Enumerable.Range(0, rows).Select(_ => new double[cols]).ToArray();

        public static double[][] MatrixIdentity(int n)
        {
            var result = MatrixCreate(n, n);
            for (int i = 0; i < n; i++)
            {
                result[i][i] = 1;
            }
            return result;
        }

        public static double[][] MatrixTranspose(double[][] matrix)
        {
            // An n×m input gives an m×n result.
            var result = MatrixCreate(matrix[0].Length, matrix.Length);
            for (int i = 0; i < matrix.Length; i++)
            {
                for (int j = 0; j < matrix[0].Length; j++)
                {
                    result[j][i] = matrix[i][j];
                }
            }
            return result;
        }

        public static double[][] MatrixProduct(double[][] a, double[][] b)
        {
            // Only the inner sizes are checked: a is p×q, b must be q×r, and the result is p×r;
            // for example, 3×2 times 2×1 gives 3×1.
            if (a[0].Length != b.Length)
            {
                throw new ArgumentException("Non-conformable matrices.");
            }
            var result = MatrixCreate(a.Length, b[0].Length);
            for (int i = 0; i < a.Length; i++)
            {
                for (int j = 0; j < b[0].Length; j++)
                {
                    for (int k = 0; k < b.Length; k++)
                    {
                        result[i][j] += a[i][k] * b[k][j];
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Shapes are not checked here; b needs at least as many rows and columns as a.
        /// </summary>
        public static double[][] MatrixAdd(double[][] a, double[][] b) =>
            a.Select((row, i) => row.Select((v, j) => v + b[i][j]).ToArray()).ToArray();

        public static double[][] MatrixMulti(double[][] matrix, double factor) =>
            matrix.Select(row => row.Select(v => v * factor).ToArray()).ToArray();

        /// <summary>
        /// Keeps column 0, turning an n×1 result such as Xᵀy into a plain vector.
        /// </summary>
        public static double[] MatrixToVector(double[][] matrix) => matrix.Select(row => row[0]).ToArray();

        /// <summary>
        /// Gauss-Jordan elimination with partial pivoting; throws when the matrix is singular.
        /// </summary>
        public static double[][] MatrixInverse(double[][] matrix)
        {
            int n = matrix.Length;
            // Works on a row-by-row copy so that swapping and scaling rows leaves the caller's
            // matrix unchanged.
            var a = matrix.Select(row => row.ToArray()).ToArray();
            var result = MatrixIdentity(n);
            for (int col = 0; col < n; col++)
            {
                // Chooses the row at or below col with the largest magnitude in this column;
                // OrderByDescending is stable, so ties go to the upper row.
                int pivot = Enumerable.Range(col, n - col).OrderByDescending(r => Math.Abs(a[r][col])).First();
                if (Math.Abs(a[pivot][col]) < 1e-12)
                {
                    throw new InvalidOperationException("The matrix is singular.");
                }
                (a[col], a[pivot]) = (a[pivot], a[col]);
                (result[col], result[pivot]) = (result[pivot], result[col]);
                // After the swap, the pivot row is divided by its pivot; for example, row [4, 2]
                // becomes [1, 0.5]. Applying each operation to result as well builds the inverse.
                double scale = a[col][col];
                for (int j = 0; j < n; j++)
                {
                    a[col][j] /= scale;
                    result[col][j] /= scale;
                }
                for (int r = 0; r < n; r++)
                {
                    if (r == col)
                    {
                        continue;
                    }
                    // Subtracting factor times the pivot row zeroes column col in every other row.
                    double factor = a[r][col];
                    for (int j = 0; j < n; j++)
                    {
                        a[r][j] -= factor * a[col][j];
                        result[r][j] -= factor * result[col][j];
                    }
                }
            }
            // a has been reduced to the identity, so result now holds the inverse.
            return result;
        }

        /// <summary>
        /// R² and mean absolute error of the fit on rows of features followed by the label;
        /// parameter[0] is the intercept.
        /// </summary>
        public static (double, double) RSquared(double[][] data, double[] parameter)
        {
            // No validation rows: nothing explained and no error.
            if (data.Length == 0)
            {
                return (0, 0);
            }

            // The last column is the label, and the columns before it pair with parameter[1..].
            var labels = data.Select(row => row[row.Length - 1]).ToArray();
            // For example, row [2, 3, 10] with parameter [1, 0.5, 2] predicts 1 + 2*0.5 + 3*2 = 8,
            // a residual of 2.
            var predictions = data.Select(row => parameter[0] + row.Take(row.Length - 1).Select((x, j) => x * parameter[j + 1]).Sum()).ToArray();
            double mean = labels.Average();
            double ssRes = labels.Select((y, i) => (y - predictions[i]) * (y - predictions[i])).Sum();
            double ssTot = labels.Select(y => (y - mean) * (y - mean)).Sum();
            double mae = labels.Select((y, i) => Math.Abs(y - predictions[i])).Average();
            return (1 - ssRes / ssTot, mae);
        }
    }
}
