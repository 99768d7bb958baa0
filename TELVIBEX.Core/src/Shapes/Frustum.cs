using System;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Common.Serialization;

using TELVIBEX.Occt;
using TELVIBEX.Common;

namespace TELVIBEX.Core.Shapes;

/// <summary>
/// Frustum - a truncated cone with different bottom and top radii.
/// Equal radii give a cylinder; a top radius of zero gives a cone.
/// </summary>
[SerializeType]
public sealed class Frustum : Shape
{
    private double _CenterX;
    private double _CenterY;
    private double _BottomRadius;
    private double _TopRadius;
    private double _Height;
    private double _SegmentAngle;

    /// <summary> X of the center </summary>
    [SerializeMember] public double CenterX { get => _CenterX; set { if (_CenterX != value) { SaveUndo(); _CenterX = value; Invalidate(); RaisePropertyChanged(); } } }
    
    /// <summary> Y of the center </summary>
    [SerializeMember] public double CenterY { get => _CenterY; set { if (_CenterY != value) { SaveUndo(); _CenterY = value; Invalidate(); RaisePropertyChanged(); } } }

    /// <summary> Bottom radius </summary>
    [SerializeMember] public double BottomRadius { get => _BottomRadius; set { if (_BottomRadius != value) { SaveUndo(); _BottomRadius = value >= 0.001 ? value : 0.001; Invalidate(); RaisePropertyChanged(); } } }
    
    /// <summary> Top radius; zero gives a cone </summary>
    [SerializeMember] public double TopRadius { get => _TopRadius; set { if (_TopRadius != value) { SaveUndo(); _TopRadius = value >= 0.0 ? value : 0.0; Invalidate(); RaisePropertyChanged(); } } }
    
    /// <summary> Height </summary>
    [SerializeMember] public double Height { get => _Height; set { if (_Height != value) { SaveUndo(); _Height = Math.Abs(value) >= 0.001 ? value : 0.001; Invalidate(); RaisePropertyChanged(); } } }

    /// <summary> Segment angle in degrees (default 360 degrees) </summary>
    [SerializeMember] public double SegmentAngle { get => _SegmentAngle; set { if (_SegmentAngle != value) { SaveUndo(); _SegmentAngle = DoubleExtensions.Clamp(value, 0, 360); Invalidate(); RaisePropertyChanged(); } } }

    public override ShapeType ShapeType => ShapeType.Solid;

    /// <summary>
    /// Creates a frustum with the given radii and height.
    /// </summary>
    public static Frustum Create ( double bottomRadius, double topRadius, double height )
    {
        // Writes fields directly, so there is no clamping and no undo here. MakeInternal clamps
        // the values again.
        var frustum = new Frustum
        {
            _BottomRadius = bottomRadius,
            _TopRadius = topRadius,
            _Height = height
        };
        return frustum;
    }

    public Frustum ()
    {
        _CenterX = 0.0;
        _CenterY = 0.0;
        _BottomRadius = 1.0;
        _TopRadius = 0.5;
        _Height = 2.0;
        _SegmentAngle = 360.0;
    }

    protected override bool MakeInternal ( Shape.MakeFlags flags )
    {
        // Clamped again because Create bypasses the setters.
        var bR = BottomRadius >= 0.001 ? BottomRadius : 0.001;
        var tR = TopRadius >= 0.0 ? TopRadius : 0.0;
        var h = Math.Abs( Height ) >= 0.001 ? Math.Abs( Height ) : 0.001;

        // Radii within 1e-4 of each other, such as 1.0 and 1.00005, are built as a cylinder.
        if ( Math.Abs( bR - tR ) < 1.0e-4 )
        {
            // Equal radii: a full cylinder or a cylinder segment
            var segmentAngleChecker = SegmentAngle;
            // An angle of 0 means a full cylinder, not an empty one.
            bool isFullCylinder = segmentAngleChecker <= 0d || segmentAngleChecker >= 360d;
            
            using var cylinderMaker = isFullCylinder 
                ? new BRepPrimAPI_MakeCylinder( bR, h )
                : new BRepPrimAPI_MakeCylinder( bR, h, DoubleExtensions.ToRad( DoubleExtensions.Clamp( SegmentAngle, 0.001, 360.0 ) ) );
            TopoDS_Shape cylinderShape = cylinderMaker.Solid();

            // A negative height moves the solid down by the height
            if ( Height < 0 )
            {
                // The primitive spans Z 0..h, so a Height of -2 moves it to -2..0.
                cylinderShape = cylinderShape.Moved( new TopLoc_Location( new Trsf( Pnt.Origin, new Pnt( 0, 0, Height ) ) ) );
            }

            // Move to the center
            var trsf = new Trsf();
            trsf.SetTranslation( new Vec( CenterX, CenterY, 0 ) );
            // Moves in XY only; the base or top stays on Z = 0.
            cylinderShape = cylinderShape.Moved( new TopLoc_Location( trsf ) );

            BRep = cylinderShape;
            return base.MakeInternal( flags );
        }
        else
        {
            // Segment angle in radians, only when it is not a full circle
            double? angleParam = null;
            // As with the cylinder, 0 and 360 both give the full solid.
            if ( SegmentAngle > 0 && SegmentAngle < 360 )
            {
                angleParam = DoubleExtensions.ToRad( DoubleExtensions.Clamp( SegmentAngle, 0, 360 ) );
            }

            // Any exception while building the cone returns false and leaves BRep unchanged. The
            // cylinder branch has no such guard.
            try
            {
                // tR may be 0, which closes the top to an apex.
                using var makeAPI = angleParam.HasValue 
                    ? new BRepPrimAPI_MakeCone( bR, tR, h, angleParam.Value )
                    : new BRepPrimAPI_MakeCone( bR, tR, h );

                TopoDS_Shape coneShape = makeAPI.Solid();
                
                // A negative height moves the solid down by the height
                if ( Height < 0 )
                {
                    coneShape = coneShape.Moved( new TopLoc_Location( new Trsf( Pnt.Origin, new Pnt( 0, 0, Height ) ) ) );
                }

                // Move to the center
                var trsf = new Trsf();
                trsf.SetTranslation( new Vec( CenterX, CenterY, 0 ) );
                coneShape = coneShape.Moved( new TopLoc_Location( trsf ) );

                BRep = coneShape;
                return base.MakeInternal( flags );
            }
            catch
            {
                return false;
            }
        }
    }
}
