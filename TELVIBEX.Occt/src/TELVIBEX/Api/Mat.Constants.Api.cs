namespace TELVIBEX.Occt
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// A 3x3 matrix, laid out as the native gp_Mat (nine doubles, row by row).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Mat
    {
        private Mat3 _m;

        /// <summary>The matrix whose columns are col1, col2 and col3.</summary>
        public Mat(XYZ col1, XYZ col2, XYZ col3)
        {
            _m = Mat3.FromColumns(col1, col2, col3);
        }

        internal Mat3 Value3 => _m;

        /// <summary>The coefficient at row, col (1..3 each).</summary>
        public double Value(int row, int col) => _m[row - 1, col - 1];
    }

    public partial struct Quaternion
    {
        /// <summary>The rotation of the rotation matrix mat (its columns the turned X, Y and Z axes).</summary>
        public Quaternion(Mat mat)
        {
            this = FromMatrix(mat.Value3);
        }
    }

    /// <summary>
    /// The kernel's enumeration values under their flat C++ names, for callers that import them
    /// with `using static`.
    /// </summary>
    public static class Constants
    {
        public const TopAbs_ShapeEnum TopAbs_ShapeEnum_SHELL = TopAbs_ShapeEnum.SHELL;
        public const TopAbs_ShapeEnum TopAbs_ShapeEnum_FACE = TopAbs_ShapeEnum.FACE;
        public const TrsfForm TrsfForm_gp_Other = TrsfForm.Other;
    }
}
