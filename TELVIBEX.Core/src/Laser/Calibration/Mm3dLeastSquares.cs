/*
 * Fits linear least-squares models. Solve copies the design matrix and reduces it to
 * upper-triangular form with Householder reflections, applying each reflection to a copy of the
 * observations in the same pass. It then back-substitutes to get the coefficients. Quadratic
 * builds a six-term row for one point, and Value takes the dot product of fitted coefficients with
 * such a row. A caller can therefore build design rows with Quadratic, fit them with Solve, then
 * predict with Value.
 */
namespace TELVIBEX.Core.Laser.Calibration
{
/// <summary>
/// Finite least-squares helpers, independent of disk I/O.
/// </summary>
internal static class Mm3dLeastSquares
{
    /// <summary>
    /// Solves an overdetermined least-squares system with Householder QR.
    /// The design and observation vectors are copied, so the caller's
    /// arrays are left unchanged.
    /// </summary>
    internal static double[] Solve(double[][] design, double[] observations)
    {
        int rows = design.Length, columns = design[0].Length;
        // Requires strictly more rows than columns, so the six-term quadratic basis needs at least
        // seven points, and all values must be finite.
        if (rows <= columns || observations.Length != rows ||
            design.Any(r => r.Length != columns ||
                r.Any(v => !double.IsFinite(v))) ||
            observations.Any(v => !double.IsFinite(v)))
            throw new InvalidDataException(
                "Fitting requires finite, overdetermined measurements.");
        double[][] r = design.Select(row => (double[])row.Clone()).ToArray();
        double[] q = (double[])observations.Clone();
        double largeNorm = 0;
        double smallNorm = double.PositiveInfinity;
        for (int column = 0; column < columns; column++)
        {
            double norm = Math.Sqrt(Enumerable.Range(column, rows - column)
                .Sum(i => r[i][column] * r[i][column]));
            largeNorm = Math.Max(largeNorm, norm);
            smallNorm = Math.Min(smallNorm, norm);
            // The norm is taken over the not yet reduced part of the column. A column whose norm
            // is nearly zero, or which falls below 1e-8 of the largest norm seen so far, fails
            // here rather than yielding huge coefficients.
            if (norm < 1e-10 || smallNorm < largeNorm * 1e-8)
                throw new InvalidDataException(
                    "The measured positions cannot determine this fit " +
                    "reliably.");
            // Giving alpha the sign opposite to the diagonal entry avoids cancellation in v[0] -
            // alpha.
            double alpha = r[column][column] >= 0 ? -norm : norm;
            var v = new double[rows - column];
            for (int row = column; row < rows; row++) v[row - column] =
                r[row][column];
            v[0] -= alpha;
            double vv = v.Sum(x => x * x);
            // Applies the reflection H = I - 2vvᵀ/vv to this column and every later one, which
            // zeroes the entries below the diagonal of the current column.
            for (int later = column; later < columns; later++)
            {
                double dot = 0;
                for (int row = column; row < rows; row++)
                    dot += v[row - column] * r[row][later];
                for (int row = column; row < rows; row++)
                    r[row][later] -= 2 * v[row - column] * dot / vv;
            }
            // The same reflection is applied to the observations, so q ends up as Qᵀ times the
            // observations.
            double rhs = 0;
            for (int row = column; row < rows; row++)
                rhs += v[row - column] * q[row];
            for (int row = column; row < rows; row++)
                q[row] -= 2 * v[row - column] * rhs / vv;
        }
        var coefficients = new double[columns];
        // Back substitution on the upper triangle uses only the first columns entries of q; the
        // remaining entries hold residual components.
        for (int column = columns - 1;column >= 0; column--)
        {
            double total = q[column];
            for (int later = column + 1; later < columns; later++)
                total -= r[column][later] * coefficients[later];
            coefficients[column] = total / r[column][column];
        }
        if (coefficients.Any(x => !double.IsFinite(x)))
            throw new InvalidDataException("Non-finite fit.");
        return coefficients;
    }

    /// <summary>Quadratic basis in x and y.</summary>
    internal static double[] Quadratic(double x, double y) =>
        new[] { 1.0, x, y, x * x, x * y, y * y };

    internal static double Value(double[] coefficients, double[] basis) =>
        coefficients.Zip(basis, (a, b) => a * b).Sum();
}
}
