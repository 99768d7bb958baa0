using System;
using System.Diagnostics;

namespace TELVIBEX.SketchSolve
{
    /// <summary>
    /// Represents a constraint created in the solver
    /// </summary>
    [DebuggerDisplay("{Type,nq}")]
    public struct Constraint
    {
        /// <summary>
        /// The type of this constraint instance
        /// </summary>
        public ConstraintType Type;

        /// <summary>
        /// The point on which this constraint applies
        /// </summary>
        public Point Point1;

        /// <summary>
        /// The second point on which this constraint applies (optional)
        /// </summary>
        public Point Point2;

        /// <summary>
        /// The line on which this constraint applies
        /// </summary>
        public Line Line1;

        /// <summary>
        /// The second line on which this constraint applies (for angle and equal constraints)
        /// </summary>
        public Line Line2;

        /// <summary>
        /// The line on which to operate as reference for this symmetric operation
        /// </summary>
        public Line SymLine;

        /// <summary>
        /// The circle on which this constraint applies
        /// </summary>
        public Circle Circle1;

        /// <summary>
        /// The second circle on which this constraint applies
        /// </summary>
        public Circle Circle2;

        /// <summary>
        /// The arc on which this constraint applies
        /// </summary>
        public Arc Arc1;

        /// <summary>
        /// The second arc on which this constraint applies
        /// </summary>
        public Arc Arc2;

        /// <summary>
        /// The numerical value of this constraint
        /// </summary>
        public int Parameter;
    };
}
