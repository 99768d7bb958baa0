/*
 * Fits E = A·Z² + B·Z + C to focus points by least squares. The code builds the 3×3 normal
 * equations from power sums of Z and solves them by Gaussian elimination, dividing by each
 * diagonal entry as it stands, without row swaps.
 */
using System.Collections.Generic;
using System.Linq;

namespace TELVIBEX.Interaction.Tools.Laser;

public static class MathUtils
{
    /// <summary>
    /// 最小二分算法，運算距離Z與能量E
    /// </summary>
    public static (double A, double B, double C) FitQuadratic(IEnumerable<FocusPoint> points)
    {
        var list = points.ToList();
        int n = list.Count;
        // Fewer than three points cannot fix a quadratic, so the result is (0, 0, 0).
        if (n < 3) return (0, 0, 0);

        double sumX = 0, sumX2 = 0, sumX3 = 0, sumX4 = 0;
        double sumY = 0, sumXY = 0, sumX2Y = 0;

        foreach (var p in list)
        {
            double x = p.Z;
            double y = p.E;
            double x2 = x * x;

            sumX += x;
            sumX2 += x2;
            sumX3 += x2 * x;
            sumX4 += x2 * x2;

            sumY += y;
            sumXY += x * y;
            sumX2Y += x2 * y;
        }

        // 構建聯立方程組的矩陣 (3x3)，第一列即 A*Sx⁴+B*Sx³+C*Sx² = SumX²Y
        double[,] matrix =
        {
            { sumX4, sumX3, sumX2 },
            { sumX3, sumX2, sumX },
            { sumX2, sumX,  n }
        };

        // The right-hand side is in the same row order as the matrix. For the points (−1, 2), (0,
        // 1) and (1, 2), the equations are 2A + 2C = 4, 2B = 0 and 2A + 3C = 5, which give A = 1,
        // B = 0 and C = 1.
        var right = new[] { sumX2Y, sumXY, sumY };

        var result = SolveLinearSystem(matrix, right);
        return (result[0], result[1], result[2]);
    }

    /// <summary>
    /// Changes both the matrix and right in place. It first clears everything below the diagonal,
    /// then solves from the last row upward.
    /// </summary>
    private static double[] SolveLinearSystem(double[,] matrix, double[] right)
    {
        int n = 3;
        // Gaussian Elimination
        for (int i = 0; i < n - 1; i++)
        {
            for (int j = i + 1; j < n; j++)
            {
                double t = matrix[j, i] / matrix[i, i];
                for (int k = i; k < n; k++)
                    matrix[j, k] -= t * matrix[i, k];
                right[j] -= t * right[i];
            }
        }

        double[] x = new double[n];
        for (int i = n - 1; i >= 0; i--)
        {
            double sum = 0;
            for (int j = i + 1; j < n; j++)
                sum += matrix[i, j] * x[j];
            x[i] = (right[i] - sum) / matrix[i, i];
        }

        return x;
    }
}
