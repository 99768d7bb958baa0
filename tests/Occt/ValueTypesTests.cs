/*
 * Checks the geometry value types: transforms, quaternions, planes, frames and colour conversion.
 * Near compares points by distance and prints the actual point on failure. Each test builds values
 * with known results and checks them by transforming sample points, since matrix entries and
 * angles can differ while the effect stays the same.
 */
using System;
using TELVIBEX.Occt;
using Xunit;

namespace TELVIBEX.Tests.Occt;

public class ValueTypesTests
{
    /// <summary>
    /// Points count as equal when they are less than 1e-9 apart.
    /// </summary>
    static void Near(Pnt expected, Pnt actual) => Assert.True(expected.Distance(actual) < 1e-9, $"({actual.X}, {actual.Y}, {actual.Z})");

    [Fact]
    public void ComposedTransformAppliesRightFirstAndInvertsBack()
    {
        var turnZ = new Trsf(new Ax1(new Pnt(1, 0, 0), Dir.DZ), Math.PI / 2);
        var turnX = new Trsf(new Ax1(Pnt.Origin, Dir.DX), Math.PI / 2);
        var move = new Trsf(new Vec(0, 0, 5));
        var scale = new Trsf();
        scale.SetScale(Pnt.Origin, 2);
        var all = move.Multiplied(turnZ).Multiplied(turnX).Multiplied(scale);
        var p = new Pnt(0, 0.5, 0);
        // Scaled to (0,1,0), turned about X to (0,0,1), about the Z axis through (1,0,0) to
        // (1,-1,1), lifted by 5.
        Near(new Pnt(1, -1, 6), p.Transformed(all));
        // Applying the inverse after the composition must bring the point back.
        Near(p, p.Transformed(all).Transformed(all.Inverted()));
    }

    [Fact]
    public void DefaultTrsfIsIdentity()
    {
        // A default-initialised Trsf must act as the identity in products, in inversion and in its
        // reported form.
        Trsf unset = default;
        var move = new Trsf(new Vec(1, 2, 3));
        Near(new Pnt(1, 2, 3), Pnt.Origin.Transformed(unset.Multiplied(move)));
        Near(new Pnt(4, 5, 6), new Pnt(4, 5, 6).Transformed(unset.Inverted()));
        Assert.Equal(TrsfForm.Identity, unset.Form);
    }

    [Fact]
    public void QuaternionRotationMatchesAxisAngleAndEulerRoundTrip()
    {
        // The axis (1,2,2) has length 3, so both rotations must normalise it the same way.
        var axis = new Vec(1, 2, 2);
        var q = new Quaternion(axis, 0.7);
        var byAxis = new Trsf();
        byAxis.SetRotation(new Ax1(Pnt.Origin, new Dir(axis)), 0.7);
        var p = new Pnt(3, -1, 4);
        Near(p.Transformed(byAxis), p.Transformed(new Trsf(q)));
        var r = byAxis.GetRotation();
        // The rotation read back from the transform must match the quaternion's components, not
        // only its effect.
        Assert.True(Math.Abs(r.X - q.X) + Math.Abs(r.Y - q.Y) + Math.Abs(r.Z - q.Z) + Math.Abs(r.W - q.W) < 1e-12);

        double a = 0, b = 0, c = 0;
        q.GetEulerAngles(EulerSequence.Intrinsic_ZYX, ref a, ref b, ref c);
        var back = new Quaternion();
        back.SetEulerAngles(EulerSequence.Intrinsic_ZYX, a, b, c);
        // The Euler angles are compared by their effect on a point, not by value, because more
        // than one set of angles gives the same turn.
        Near(p.Transformed(new Trsf(q)), p.Transformed(new Trsf(back)));
        // Intrinsic ZYX turns about Z first: a pure Z turn comes back as the first angle.
        new Quaternion(Dir.DZ.ToVec(), 0.3).GetEulerAngles(EulerSequence.Intrinsic_ZYX, ref a, ref b, ref c);
        Assert.Equal(0.3, a, 12);
    }

    [Fact]
    public void PlaneParametersAndValueRoundTripOnOrthonormalFrame()
    {
        // Normal (1,1,1) through (1,2,3) is a plane with no axis-aligned frame, which tests the
        // derived X and Y directions.
        var plane = new Pln(new Pnt(1, 2, 3), new Dir(1, 1, 1));
        var frame = plane.Position;
        Assert.Equal(0, frame.XDirection.ToVec().Dot(frame.Direction.ToVec()), 12);
        Assert.Equal(0, frame.YDirection.ToVec().Dot(frame.XDirection.ToVec()), 12);
        // The scalar triple product X × Y · N being 1 shows that the frame is right-handed and
        // unit length.
        Assert.Equal(1, frame.XDirection.ToVec().Crossed(frame.YDirection.ToVec()).Dot(frame.Direction.ToVec()), 12);
        var onPlane = plane.Value(new Pnt2d(4, -2));
        Assert.Equal(0, plane.Distance(onPlane), 12);
        // Moving the point 7 units along the normal leaves its plane parameters unchanged, because
        // Parameters projects onto the plane.
        var uv = plane.Parameters(onPlane.Translated(new Dir(1, 1, 1).ToVec(7)));
        Assert.Equal(4, uv.X, 12);
        Assert.Equal(-2, uv.Y, 12);
        // The X direction given to Ax3 is projected into the plane normal to the main direction.
        var ax3 = new Ax3(Pnt.Origin, Dir.DZ, new Dir(1, 0, 1));
        // (1,0,1) loses its Z part and becomes (1,0,0) after normalising, so its X is exactly 1.
        Assert.Equal(1, ax3.XDirection.X, 12);
    }

    [Fact]
    public void MirrorAndFrameChange()
    {
        var mirror = new Trsf();
        mirror.SetMirror(new Ax2(new Pnt(0, 1, 0), Dir.DY));
        // The mirror plane is y = 1, so y = 2 maps to y = 0.
        Near(new Pnt(1, 0, 3), new Pnt(1, 2, 3).Transformed(mirror));
        // A mirror applied twice is the identity.
        Near(new Pnt(1, 2, 3), new Pnt(1, 2, 3).Transformed(mirror.Multiplied(mirror)));
        // From a frame shifted by (5,2) into the global frame, its origin lands on (5,2).
        var shifted = new Ax3(new Pnt(5, 2, 0), Dir.DZ, Dir.DX);
        Near(new Pnt(5, 2, 0), Pnt.Origin.Transformed(new Trsf(shifted, Ax3.XOY)));
    }

    [Fact]
    public void SetValuesKeepsTheGivenMatrix()
    {
        var t = new Trsf();
        // A quarter turn about Z scaled by 3, then moved by (7,8,9).
        t.SetValues(0, -3, 0, 7, 3, 0, 0, 8, 0, 0, 3, 9);
        Assert.Equal(3, t.ScaleFactor(), 12);
        Assert.Equal(-3, t.Value(1, 2), 12);
        Assert.Equal(9, t.Value(3, 4), 12);
        // (1,0,0) goes to (0,3,0) under the matrix, then to (7,11,9) after the move.
        Near(new Pnt(7, 11, 9), new Pnt(1, 0, 0).Transformed(t));
        Near(new Pnt(1, 0, 0), new Pnt(7, 11, 9).Transformed(t.Inverted()));
    }

    [Fact]
    public void ApproximateGammaFollowsTheSrgbCurve()
    {
        // The 2.2 power approximations stay near the sRGB curve: linear 0.5 encodes to about 0.73.
        var srgb = global::TELVIBEX.Occt.Quantity_Color.Convert_LinearRGB_To_sRGB(0.5);
        Assert.True(Math.Abs(global::TELVIBEX.Occt.Quantity_Color.Convert_LinearRGB_To_sRGB_approx22(0.5f) - srgb) < 0.02);
        Assert.True(Math.Abs(global::TELVIBEX.Occt.Quantity_Color.Convert_sRGB_To_LinearRGB_approx22((float)srgb) - 0.5) < 0.02);
    }
}
