// The solve core of the sketch solver (fty), native-compiled in the shipped assembly and absent
// from these sources, written here from its callers: ftx hands it the Variable parameters as
// pointers and the constraints in their native 208-byte form (32-bit pointer slots, see fwi and
// TELVIBEX.SketchSolve.Solver). It moves the variables by damped least squares (Levenberg-Marquardt
// over a finite-difference Jacobian) until the constraint errors vanish.
#pragma warning disable 1591

using System;
using ConstraintType = TELVIBEX.SketchSolve.ConstraintType;

/// <summary>
/// A point of the native solver: two 32-bit pointers to its X and Y parameters.
/// </summary>
public unsafe partial struct point
{
    /// <summary>
    /// Each coordinate is held as a 32-bit slot rather than a real pointer, so a point takes 8
    /// bytes, and SketchX and SketchY can overlay it on any 8-byte pair inside a native constraint.
    /// </summary>
    private int _x;
    private int _y;

    /// <summary>
    /// The getter widens the stored int through nint before it becomes a pointer, and the setter
    /// keeps only the low 32 bits of the address.
    /// </summary>
    public double* x { get => (double*)(nint)_x; set => _x = (int)(nint)value; }
    public double* y { get => (double*)(nint)_y; set => _y = (int)(nint)value; }
}

internal partial class Module1
{
    /// <summary>
    /// Returns 0 when every constraint holds within the tolerance (1e-10 on the summed squared
    /// errors when isFine is set, 1e-6 otherwise) and 1 when it gives up; the variables keep the
    /// best values found either way.
    /// </summary>
    internal static unsafe int fty(Solver* self, double** x, int xLength, constraint* cons, int consLength, int isFine)
    {
        // Both tolerances bound the summed squared errors, not any single error, so with isFine
        // set the errors together must satisfy e1² + e2² + ... < 1e-10.
        double tolerance = isFine != 0 ? 1e-10 : 1e-6;
        // The size of r must match exactly what SketchResidual writes, so the count comes from the
        // same per-type rule: two entries for the four point-pair types and one for every other
        // type.
        int residualCount = 0;
        for (int i = 0; i < consLength; i++)
            residualCount += SketchResidualCount(SketchConstraint(cons, i));

        var r = new double[residualCount];
        double error = SketchErrors(cons, consLength, r);
        // Already within tolerance, so the variables are left untouched.
        if (error < tolerance) return 0;
        // The error is not yet small enough here, and with no variables to move it cannot shrink.
        if (xLength == 0) return 1;

        var jacobian = new double[residualCount, xLength];
        var trial = new double[residualCount];
        var normal = new double[xLength, xLength];
        var gradient = new double[xLength];
        var start = new double[xLength];
        var step = new double[xLength];
        // Lambda carries over from one iteration to the next. An accepted step divides it by 3,
        // and every rejected or singular try multiplies it by 4.
        double lambda = 1e-3;

        // Each pass rebuilds the Jacobian at the current point. There are at most 500 passes, and
        // the loop also ends once an accepted step brings the error under tolerance.
        for (int iteration = 0; iteration < 500 && error >= tolerance; iteration++)
        {
            // Central differences, one variable at a time.
            for (int j = 0; j < xLength; j++)
            {
                double saved = *x[j];
                // The step scales with the value. A variable at 250 is nudged by 2.5e-5, and one
                // at 0.3 by the floor of 1e-7.
                double h = 1e-7 * Math.Max(1.0, Math.Abs(saved));
                *x[j] = saved + h;
                // This fills trial with the errors at saved + h. The overload on the next call
                // evaluates saved - h and stores the difference into column j.
                SketchErrors(cons, consLength, trial);
                *x[j] = saved - h;
                SketchErrors(cons, consLength, jacobian, j, trial, h);
                *x[j] = saved;
            }

            // This forms the normal equations: gradient holds -Jᵀr and normal holds JᵀJ, both
            // using r from the current accepted point.
            for (int a = 0; a < xLength; a++)
            {
                double g = 0.0;
                for (int k = 0; k < residualCount; k++) g += jacobian[k, a] * r[k];
                gradient[a] = -g;
                for (int b = 0; b < xLength; b++)
                {
                    double s = 0.0;
                    for (int k = 0; k < residualCount; k++) s += jacobian[k, a] * jacobian[k, b];
                    normal[a, b] = s;
                }
                // The start is kept so that a rejected trial step can be undone.
                start[a] = *x[a];
            }

            bool improved = false;
            // The retries stop once lambda reaches 1e12. At that point the damping dominates and
            // the step is tiny.
            while (!improved && lambda < 1e12)
            {
                if (SketchSolveDamped(normal, gradient, lambda, step))
                {
                    // Each trial step is taken from the saved start, not from the previous trial.
                    for (int j = 0; j < xLength; j++) *x[j] = start[j] + step[j];
                    double next = SketchErrors(cons, consLength, trial);
                    // Only a strict decrease is accepted. An equal error counts as a failure and
                    // raises lambda.
                    if (next < error)
                    {
                        error = next;
                        // r must hold the residuals at the accepted point, because trial is
                        // overwritten by the next pass's difference samples.
                        Array.Copy(trial, r, residualCount);
                        lambda = Math.Max(lambda / 3.0, 1e-12);
                        improved = true;
                        // Leaving the loop here skips the lambda increase below.
                        break;
                    }
                }
                lambda *= 4.0;
            }

            if (!improved)
            {
                // No damping gave a lower error, so the variables go back to the last accepted
                // point and the solve stops.
                for (int j = 0; j < xLength; j++) *x[j] = start[j];
                break;
            }
        }

        return error < tolerance ? 0 : 1;
    }

    /// <summary>
    /// Constraints sit 208 bytes apart, so index 3 starts at byte 624.
    /// </summary>
    private static unsafe byte* SketchConstraint(constraint* cons, int index) => (byte*)cons + index * 208;

    /// <summary>
    /// The offset holds a 32-bit pointer slot, which is dereferenced as a double. Radii and
    /// constraint parameters are reached this way.
    /// </summary>
    private static unsafe double SketchValue(byte* c, int offset) => *(double*)(nint)(*(int*)(c + offset));

    /// <summary>
    /// The 8 bytes at offset are read as a point, and its X pointer is followed.
    /// </summary>
    private static unsafe double SketchX(byte* c, int offset) => *((point*)(c + offset))->x;

    private static unsafe double SketchY(byte* c, int offset) => *((point*)(c + offset))->y;

    private static unsafe int SketchResidualCount(byte* c)
    {
        // The first 4 bytes of a native constraint hold its type.
        switch ((ConstraintType)(*(int*)c))
        {
        case ConstraintType.PointOnPoint:
        case ConstraintType.PointOnLineMidpoint:
        case ConstraintType.Concentric:
        case ConstraintType.SymmetricPoints:
            return 2;
        // Unknown types still take one slot, which SketchResidual fills with 0.
        default:
            return 1;
        }
    }

    /// <summary>
    /// Writes every constraint's errors into r and returns their summed squares.
    /// </summary>
    private static unsafe double SketchErrors(constraint* cons, int consLength, double[] r)
    {
        // k runs across all constraints, so each one's errors follow the previous constraint's
        // errors in r.
        int k = 0;
        for (int i = 0; i < consLength; i++)
            k = SketchResidual(SketchConstraint(cons, i), r, k);
        double sum = 0.0;
        for (int i = 0; i < k; i++) sum += r[i] * r[i];
        return sum;
    }

    /// <summary>
    /// Evaluates the errors at the lower sample and stores the central difference against the
    /// upper sample into column j.
    /// </summary>
    private static unsafe void SketchErrors(constraint* cons, int consLength, double[,] jacobian, int j, double[] upper, double h)
    {
        // A fresh buffer is allocated on every call, so the caller's upper sample is not
        // overwritten.
        var lower = new double[upper.Length];
        SketchErrors(cons, consLength, lower);
        for (int k = 0; k < upper.Length; k++)
            jacobian[k, j] = (upper[k] - lower[k]) / (2.0 * h);
    }

    /// <summary>
    /// Writes this constraint's errors into r starting at k and returns the next free index. A
    /// line's second point is 8 bytes after its first, and a circle's radius slot is 8 bytes after
    /// its centre.
    /// </summary>
    private static unsafe int SketchResidual(byte* c, double[] r, int k)
    {
        // Offsets of the native constraint: point1 +4, point2 +12, line1 +20, line2 +36,
        // SymLine +52, circle1 +68, circle2 +80, arc1 +132, parameter +204.
        switch ((ConstraintType)(*(int*)c))
        {
        case ConstraintType.PointOnPoint:
            r[k++] = SketchX(c, 4) - SketchX(c, 12);
            r[k++] = SketchY(c, 4) - SketchY(c, 12);
            break;
        case ConstraintType.PointToPointDistance:
            r[k++] = SketchHypot(SketchX(c, 4) - SketchX(c, 12), SketchY(c, 4) - SketchY(c, 12)) - SketchValue(c, 204);
            break;
        case ConstraintType.PointOnLine:
            r[k++] = SketchSignedDistance(c, 20, SketchX(c, 4), SketchY(c, 4));
            break;
        case ConstraintType.PointToLineDistance:
            r[k++] = P2LDistanceE(SketchX(c, 20), SketchY(c, 20), SketchX(c, 28) - SketchX(c, 20), SketchY(c, 28) - SketchY(c, 20),
                SketchX(c, 4), SketchY(c, 4)) - SketchValue(c, 204);
            break;
        case ConstraintType.Horizontal:
            r[k++] = SketchY(c, 28) - SketchY(c, 20);
            break;
        case ConstraintType.Vertical:
            r[k++] = SketchX(c, 28) - SketchX(c, 20);
            break;
        case ConstraintType.LineLength:
            r[k++] = SketchLength(c, 20) - SketchValue(c, 204);
            break;
        case ConstraintType.EqualLength:
            r[k++] = SketchLength(c, 20) - SketchLength(c, 36);
            break;
        case ConstraintType.Parallel:
            // The normalised cross product is the sine of the angle between the lines. For
            // directions (1,0) and (0,2) it is 2/(1·2) = 1, and it falls to 0 when they are
            // parallel.
            r[k++] = SketchCross(c, 20, 36) / (SketchLength(c, 20) * SketchLength(c, 36));
            break;
        case ConstraintType.Perpendicular:
            // The normalised dot product is the cosine of the angle between the lines, which is 0
            // when they are square.
            r[k++] = SketchDot(c, 20, 36) / (SketchLength(c, 20) * SketchLength(c, 36));
            break;
        case ConstraintType.LineToLineAngle:
            {
                // Atan2 gives the signed angle from line1 to line2 in radians, and the parameter
                // is subtracted from it.
                double turn = Math.Atan2(SketchCross(c, 20, 36), SketchDot(c, 20, 36)) - SketchValue(c, 204);
                // Wrapping through sin and cos keeps the error within ±π. A measured 170° against
                // a target of -170° gives a turn of 340°, which becomes -20° rather than 340°.
                r[k++] = Math.Atan2(Math.Sin(turn), Math.Cos(turn));
            }
            break;
        case ConstraintType.PointOnLineMidpoint:
            r[k++] = SketchX(c, 4) - (SketchX(c, 20) + SketchX(c, 28)) / 2.0;
            r[k++] = SketchY(c, 4) - (SketchY(c, 20) + SketchY(c, 28)) / 2.0;
            break;
        case ConstraintType.PointOnCircle:
            r[k++] = SketchHypot(SketchX(c, 4) - SketchX(c, 68), SketchY(c, 4) - SketchY(c, 68)) - SketchValue(c, 76);
            break;
        case ConstraintType.CircleRadius:
            r[k++] = SketchValue(c, 76) - SketchValue(c, 204);
            break;
        case ConstraintType.TangentToCircle:
            // The absolute value makes the circle tangent from either side of the line.
            r[k++] = Math.Abs(SketchSignedDistance(c, 20, SketchX(c, 68), SketchY(c, 68))) - SketchValue(c, 76);
            break;
        case ConstraintType.EqualRadius:
            r[k++] = SketchValue(c, 76) - SketchValue(c, 88);
            break;
        case ConstraintType.Concentric:
            r[k++] = SketchX(c, 68) - SketchX(c, 80);
            r[k++] = SketchY(c, 68) - SketchY(c, 80);
            break;
        case ConstraintType.SymmetricPoints:
            {
                // The middle of the two points lies on the line, and their join is square to it.
                double mx = (SketchX(c, 4) + SketchX(c, 12)) / 2.0, my = (SketchY(c, 4) + SketchY(c, 12)) / 2.0;
                double dx = SketchX(c, 60) - SketchX(c, 52), dy = SketchY(c, 60) - SketchY(c, 52);
                r[k++] = SketchSignedDistance(c, 52, mx, my);
                // The join is projected onto the unit line direction, which gives 0 when the join
                // is perpendicular to the line.
                r[k++] = ((SketchX(c, 12) - SketchX(c, 4)) * dx + (SketchY(c, 12) - SketchY(c, 4)) * dy) / SketchHypot(dx, dy);
            }
            break;
        case ConstraintType.ArcRules:
            // The points at 144 and 152 must lie equally far from the point at 160.
            r[k++] = SketchHypot(SketchX(c, 144) - SketchX(c, 160), SketchY(c, 144) - SketchY(c, 160))
                - SketchHypot(SketchX(c, 152) - SketchX(c, 160), SketchY(c, 152) - SketchY(c, 160));
            break;
        case ConstraintType.PointOnArc:
            // point1 must lie as far from the point at 160 as the point at 144 does.
            r[k++] = SketchHypot(SketchX(c, 4) - SketchX(c, 160), SketchY(c, 4) - SketchY(c, 160))
                - SketchHypot(SketchX(c, 144) - SketchX(c, 160), SketchY(c, 144) - SketchY(c, 160));
            break;
        default:
            r[k++] = 0.0;
            break;
        }
        return k;
    }

    private static double SketchHypot(double dx, double dy) => Math.Sqrt(dx * dx + dy * dy);

    /// <summary>
    /// A line's end point is its start point's slot plus 8.
    /// </summary>
    private static unsafe double SketchLength(byte* c, int line) =>
        SketchHypot(SketchX(c, line + 8) - SketchX(c, line), SketchY(c, line + 8) - SketchY(c, line));

    private static unsafe double SketchCross(byte* c, int line1, int line2) =>
        (SketchX(c, line1 + 8) - SketchX(c, line1)) * (SketchY(c, line2 + 8) - SketchY(c, line2))
        - (SketchY(c, line1 + 8) - SketchY(c, line1)) * (SketchX(c, line2 + 8) - SketchX(c, line2));

    private static unsafe double SketchDot(byte* c, int line1, int line2) =>
        (SketchX(c, line1 + 8) - SketchX(c, line1)) * (SketchX(c, line2 + 8) - SketchX(c, line2))
        + (SketchY(c, line1 + 8) - SketchY(c, line1)) * (SketchY(c, line2 + 8) - SketchY(c, line2));

    /// <summary>
    /// Distance of (px, py) from the line through the line's two points, positive on its left.
    /// </summary>
    private static unsafe double SketchSignedDistance(byte* c, int line, double px, double py)
    {
        double dx = SketchX(c, line + 8) - SketchX(c, line), dy = SketchY(c, line + 8) - SketchY(c, line);
        // This is the 2D cross product of the direction and (p - start), divided by the length.
        // For the line (0,0)→(1,0) and the point (0,2) it gives (1·2 - 0)/1 = 2.
        return (dx * (py - SketchY(c, line)) - dy * (px - SketchX(c, line))) / SketchHypot(dx, dy);
    }

    /// <summary>
    /// Solves (N + lambda (diag N + I)) step = gradient by Gaussian elimination with partial
    /// pivoting; false when the system is singular.
    /// </summary>
    private static bool SketchSolveDamped(double[,] normal, double[] gradient, double lambda, double[] step)
    {
        int n = gradient.Length;
        // The augmented matrix has the right-hand side in column n.
        var a = new double[n, n + 1];
        for (int i = 0; i < n; i++)
        {
            for (int j = 0; j < n; j++) a[i, j] = normal[i, j];
            // Each diagonal entry becomes N[i,i] + lambda·(N[i,i] + 1). With N[i,i] = 2 and lambda
            // = 1e-3 that is 2.003. The +1 keeps the diagonal damped even where N[i,i] is zero.
            a[i, i] += lambda * (normal[i, i] + 1.0);
            a[i, n] = gradient[i];
        }
        for (int col = 0; col < n; col++)
        {
            int pivot = col;
            for (int i = col + 1; i < n; i++)
                if (Math.Abs(a[i, col]) > Math.Abs(a[pivot, col])) pivot = i;
            // Only an effectively zero pivot counts as singular. fty then raises lambda and tries
            // again.
            if (Math.Abs(a[pivot, col]) < 1e-300) return false;
            if (pivot != col)
                for (int j = col; j <= n; j++) (a[col, j], a[pivot, j]) = (a[pivot, j], a[col, j]);
            for (int i = col + 1; i < n; i++)
            {
                double f = a[i, col] / a[col, col];
                for (int j = col; j <= n; j++) a[i, j] -= f * a[col, j];
            }
        }
        // Back substitution walks the upper-triangular result from the last row up, using the step
        // entries already solved below each row.
        for (int i = n - 1; i >= 0; i--)
        {
            double s = a[i, n];
            for (int j = i + 1; j < n; j++) s -= a[i, j] * step[j];
            step[i] = s / a[i, i];
        }
        return true;
    }
}
