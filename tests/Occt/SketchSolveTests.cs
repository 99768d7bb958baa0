/*
 * Checks that the sketch solver meets its constraints over a flat list of parameter values. Values
 * turns numbers into parameters, and P builds a point from two indices into that list. Each test
 * fixes some parameters, links lines and points to them by index, and checks the values Solve
 * writes back, or that they stay put when it fails.
 */
using System;
using System.Collections.Generic;
using TELVIBEX.SketchSolve;
using Xunit;

namespace TELVIBEX.Tests.Occt;

public unsafe class SketchSolveTests
{
    private static List<Parameter> Values(params double[] values)
    {
        var parameters = new List<Parameter>();
        foreach (var v in values) parameters.Add(new Parameter { Value = v });
        return parameters;
    }

    /// <summary>
    /// x and y are indices into the parameter list, not coordinates, so lines that share an index
    /// share a point.
    /// </summary>
    private static Point P(int x, int y) => new Point { X = x, Y = y };

    [Fact]
    public void SolvesAFixedLengthHorizontalLineAndASquareCorner()
    {
        // Points A(0,1) B(2,3) C(5,4); the value parameters 6 and 7 are fixed lengths.
        var p = Values(0, 1, 2, 3, 5, 4, 3, 2);
        // A sits at (0,1), and both lengths (3 and 2) are fixed, so only B and C can move.
        p[0].Usage = p[1].Usage = p[6].Usage = p[7].Usage = Usage.Fixed;
        var ab = new Line { P1 = P(0, 1), P2 = P(2, 3) };
        var bc = new Line { P1 = P(2, 3), P2 = P(4, 5) };
        var constraints = new List<Constraint>
        {
            new Constraint { Type = ConstraintType.Horizontal, Line1 = ab },
            new Constraint { Type = ConstraintType.LineLength, Line1 = ab, Parameter = 6 },
            new Constraint { Type = ConstraintType.Perpendicular, Line1 = ab, Line2 = bc },
            new Constraint { Type = ConstraintType.LineLength, Line1 = bc, Parameter = 7 },
        };

        // Horizontal makes B.y 1, length 3 makes |B.x| 3, the right angle makes BC vertical so C.x
        // equals B.x, and length 2 puts C.y at 1 ± 2.
        Assert.True(new TELVIBEX.SketchSolve.Solver().Solve(p, constraints, true));

        Assert.Equal(0.0, p[0].Value);
        Assert.Equal(1.0, p[1].Value);
        Assert.Equal(1.0, p[3].Value, 6);
        Assert.Equal(3.0, Math.Abs(p[2].Value), 6);
        Assert.Equal(p[2].Value, p[4].Value, 6);
        Assert.Equal(2.0, Math.Abs(p[5].Value - 1.0), 6);
        // GetPointer reads each parameter's Pointer so it can be compared as an IntPtr; after
        // Solve every one must be zero.
        Assert.All(p, q => Assert.Equal(IntPtr.Zero, (IntPtr)GetPointer(q)));
    }

    [Fact]
    public void ReportsFailureForContradictoryDistances()
    {
        // Both points fixed one unit apart, but asked to be two units apart.
        var p = Values(0, 0, 1, 0, 2);
        foreach (var q in p) q.Usage = Usage.Fixed;
        var constraints = new List<Constraint>
        {
            new Constraint { Type = ConstraintType.PointToPointDistance, Point1 = P(0, 1), Point2 = P(2, 3), Parameter = 4 },
        };

        // All four coordinates are fixed, so the solver can't move anything to reach distance 2
        // and reports failure.
        Assert.False(new TELVIBEX.SketchSolve.Solver().Solve(p, constraints, false));
        // On failure the fixed value is left as it was.
        Assert.Equal(1.0, p[2].Value);
    }

    private static void* GetPointer(Parameter q) => q.Pointer;
}
