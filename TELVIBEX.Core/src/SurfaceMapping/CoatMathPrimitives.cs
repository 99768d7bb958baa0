/*
 * Small vector and rigid-frame arithmetic for coat-local coordinates. CoatPoint supplies the
 * vector operations, and CoatLocalFrame uses them to map points and directions between a frame and
 * world space and to chain frames. A frame is stored as a row-major 3x4 matrix, and reading one
 * back checks that it is still rigid.
 */
namespace TELVIBEX.Core.SurfaceMapping;

/// <summary>Three coefficient coat-local coordinate vector.</summary>
readonly record struct CoatPoint(double X, double Y, double Z = 0)
{
    /// <summary>
    /// The round-trip format keeps every bit of each coordinate in the text.
    /// </summary>
    public override string ToString() => $"({X:R},{Y:R},{Z:R})";
    public static CoatPoint operator +(CoatPoint a, CoatPoint b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static CoatPoint operator -(CoatPoint a, CoatPoint b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static CoatPoint operator *(CoatPoint a, double s) => new(a.X * s, a.Y * s, a.Z * s);
    public double Dot(CoatPoint b) => X * b.X + Y * b.Y + Z * b.Z;
    public CoatPoint Cross(CoatPoint b) => new(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);
    public double Length => Math.Sqrt(Dot(this));
    /// <summary>
    /// There is no zero-length check: a zero vector gives a division by zero, so its components
    /// come out non-finite.
    /// </summary>
    public CoatPoint Unit => this * (1 / Length);
    public bool IsFinite => double.IsFinite(X) && double.IsFinite(Y) && double.IsFinite(Z);
}

/// <summary>Rigid right handed coordinate frame with an origin and three unit axes.</summary>
readonly record struct CoatLocalFrame(CoatPoint Origin, CoatPoint X, CoatPoint Y, CoatPoint Z)
{
    public static CoatLocalFrame Identity => new(new(0, 0, 0), new(1, 0, 0), new(0, 1, 0), new(0, 0, 1));

    public CoatPoint ToWorld(CoatPoint local) => Origin + X * local.X + Y * local.Y + Z * local.Z;

    /// <summary>
    /// Dot products invert ToWorld only because Validate holds the axes orthonormal.
    /// </summary>
    public CoatPoint ToLocal(CoatPoint world)
    {
        CoatPoint r = world - Origin;
        return new(r.Dot(X), r.Dot(Y), r.Dot(Z));
    }

    /// <summary>
    /// Directions ignore the origin, so only rotation applies.
    /// </summary>
    public CoatPoint VectorToWorld(CoatPoint v) => X * v.X + Y * v.Y + Z * v.Z;

    /// <summary>
    /// The given frame is expressed in this frame; the result satisfies a.Compose(b).ToWorld(p) ==
    /// a.ToWorld(b.ToWorld(p)).
    /// </summary>
    public CoatLocalFrame Compose(CoatLocalFrame local) => new(
        ToWorld(local.Origin), VectorToWorld(local.X), VectorToWorld(local.Y), VectorToWorld(local.Z));

    /// <summary>
    /// Columns are the X, Y and Z axes and then the origin; for Identity each row is 1,0,0,0 then
    /// 0,1,0,0 then 0,0,1,0.
    /// </summary>
    public double[] ToRowMajor3x4() => new[]
    {
        X.X, Y.X, Z.X, Origin.X,
        X.Y, Y.Y, Z.Y, Origin.Y,
        X.Z, Y.Z, Z.Z, Origin.Z,
    };

    /// <summary>
    /// Reverses ToRowMajor3x4 by taking columns back as axes and origin, then rejects anything not
    /// rigid.
    /// </summary>
    public static CoatLocalFrame FromRowMajor3x4(double[] v)
    {
        if (v.Length != 12) throw new ArgumentException("A frame requires twelve coefficients");
        CoatLocalFrame result = new(new(v[3], v[7], v[11]), new(v[0], v[4], v[8]), new(v[1], v[5], v[9]),
            new(v[2], v[6], v[10]));
        result.Validate();
        return result;
    }

    public void Validate()
    {
        // Axes must be unit length and pairwise perpendicular within 1e-8; the triple product
        // X×Y·Z near +1 rejects a left-handed frame, whose product is −1.
        if (!Origin.IsFinite || !X.IsFinite || !Y.IsFinite || !Z.IsFinite ||
            Math.Abs(X.Length - 1) > 1e-8 || Math.Abs(Y.Length - 1) > 1e-8 || Math.Abs(Z.Length - 1) > 1e-8 ||
            Math.Abs(X.Dot(Y)) > 1e-8 || Math.Abs(X.Dot(Z)) > 1e-8 || Math.Abs(Y.Dot(Z)) > 1e-8 ||
            X.Cross(Y).Dot(Z) < .99999999)
            throw new ArgumentException("Coat frame must be a finite rigid right handed coordinate system");
    }
}
