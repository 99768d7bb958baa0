namespace TELVIBEX.SketchSolve
{
    /// <summary>
    /// The kinds of constraint the solver understands. Each names the Constraint fields it reads;
    /// Parameter is the index of the value parameter (a distance, radius or angle in radians).
    /// </summary>
    public enum ConstraintType
    {
        /// <summary>Point1 and Point2 coincide.</summary>
        PointOnPoint,
        /// <summary>Point1 and Point2 lie Parameter apart.</summary>
        PointToPointDistance,
        /// <summary>Point1 lies on the infinite line through Line1.</summary>
        PointOnLine,
        /// <summary>Point1 lies Parameter away from the infinite line through Line1.</summary>
        PointToLineDistance,
        /// <summary>Line1 is horizontal.</summary>
        Horizontal,
        /// <summary>Line1 is vertical.</summary>
        Vertical,
        /// <summary>Line1 is Parameter long.</summary>
        LineLength,
        /// <summary>Line1 and Line2 have the same length.</summary>
        EqualLength,
        /// <summary>Line1 and Line2 are parallel.</summary>
        Parallel,
        /// <summary>Line1 and Line2 are perpendicular.</summary>
        Perpendicular,
        /// <summary>Line2 is turned Parameter radians from Line1, counter-clockwise.</summary>
        LineToLineAngle,
        /// <summary>Point1 and Line1's middle coincide.</summary>
        PointOnLineMidpoint,
        /// <summary>Point1 lies on Circle1.</summary>
        PointOnCircle,
        /// <summary>Circle1's radius is Parameter.</summary>
        CircleRadius,
        /// <summary>Line1 touches Circle1.</summary>
        TangentToCircle,
        /// <summary>Circle1 and Circle2 have the same radius.</summary>
        EqualRadius,
        /// <summary>Circle1 and Circle2 share their centre.</summary>
        Concentric,
        /// <summary>Point1 and Point2 are mirror images about SymLine.</summary>
        SymmetricPoints,
        /// <summary>Arc1's start and end lie at the same distance from its centre.</summary>
        ArcRules,
        /// <summary>Point1 lies on the circle that carries Arc1.</summary>
        PointOnArc
    }
}
