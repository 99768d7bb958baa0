using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Core.Shapes;

/// <summary>
/// FreehandCurve (Free Hand Curve).
/// Stores a set of vertices and forms an open polyline or a closed curve.
/// </summary>
[SerializeType]
public sealed class FreehandCurve : Shape2D, IEngravable, IResizableShape, INodeEditable, IDisplay2DProvider, ICreationPreview
{
    private Pnt[] _Points;
    private bool _IsClosed;
    private double _SkewAngle;
    private double _SkewAngleY;

    /// <summary>
    /// Vertices (X,Y,Z) of the curve.
    /// </summary>
    [SerializeMember]
    public Pnt[] Points
    {
        get => _Points;
        set
        {
            // Reference comparison: editing the current array in place triggers no undo, rebuild
            // or notification, so callers must assign a new array.
            if ( _Points != value )
            {
                // Undo is saved before the field changes so that it captures the old value.
                SaveUndo();
                _Points = value;
                Invalidate();
                RaisePropertyChanged();
            }
        }
    }

    /// <summary>
    /// Whether to close.
    /// </summary>
    [SerializeMember]
    public bool IsClosed
    {
        get => _IsClosed;
        set
        {
            if ( _IsClosed != value )
            {
                SaveUndo();
                _IsClosed = value;
                Invalidate();
                RaisePropertyChanged();
            }
        }
    }

    #region IResizableShape Implementation

    /// <summary>
    /// Gets the current width and height of the curve,
    /// taken from the bounding box of its vertices.
    /// </summary>
    public void GetDimensions( out double width, out double height )
    {
        CalculateBounds( out double minX, out double maxX, out double minY, out double maxY );
        // Empty curves and curves whose points all share one axis value still report 0.001, never
        // zero.
        width = Math.Max( 0.001, maxX - minX );
        height = Math.Max( 0.001, maxY - minY );
    }

    /// <summary>
    /// Resizes the curve to the new width and height
    /// by scaling the vertex coordinates.
    /// </summary>
    public void SetDimensions(double newWidth, double newHeight)
    {
        if (_Points == null || _Points.Length == 0)
        {
            return;
        }

        // The sign is dropped, so a negative size resizes but never mirrors.
        newWidth = Math.Abs(newWidth);
        newHeight = Math.Abs(newHeight);

        if (newWidth < 0.001) newWidth = 0.001;
        if (newHeight < 0.001) newHeight = 0.001;

        CalculateBounds(out double oldMinX, out double oldMaxX, out double oldMinY, out double oldMaxY);
        
        double currentWidth = oldMaxX - oldMinX;
        double currentHeight = oldMaxY - oldMinY;

        // With all points on one X (or Y), the axis is scaled as if it were 1 wide, which moves
        // the points rather than stretching them.
        if (currentWidth < 1E-6) currentWidth = 1.0;
        if (currentHeight < 1E-6) currentHeight = 1.0;

        // Scaling is about the origin, not the bounding box. For example, X 10..20 with a new
        // width of 20 gives scale 2, so X becomes 20..40 and the box minimum moves.
        double scaleX = newWidth / currentWidth;
        double scaleY = newHeight / currentHeight;

        Pnt[] newPoints = new Pnt[_Points.Length];
        for (int i = 0; i < _Points.Length; i++)
        {
            Pnt p = _Points[i];
            double newX = p.X * scaleX;
            double newY = p.Y * scaleY;
            // Z is kept unchanged.
            newPoints[i] = new Pnt(newX, newY, p.Z);
        }

        // Assigned through the property so that undo, rebuild and notification happen once for the
        // whole resize.
        Points = newPoints;
    }

    public void GetBoundingBoxMin(out double minX, out double minY)
    {
        CalculateBounds(out minX, out _, out minY, out _);
    }

    private void CalculateBounds(out double minX, out double maxX, out double minY, out double maxY)
    {
        if (_Points == null || _Points.Length == 0)
        {
            minX = maxX = minY = maxY = 0;
            return;
        }

        // Sentinels that any single point replaces, so they never survive a non-empty array.
        minX = double.MaxValue;
        minY = double.MaxValue;
        maxX = double.MinValue;
        maxY = double.MinValue;

        foreach (var p in _Points)
        {
            if (p.X < minX) minX = p.X;
            if (p.X > maxX) maxX = p.X;
            if (p.Y < minY) minY = p.Y;
            if (p.Y > maxY) maxY = p.Y;
        }
    }

    /// <summary>
    /// Freehand curves do not keep their aspect ratio when resized.
    /// </summary>
    public bool KeepAspectRatio => false;
    #endregion

    /// <summary>
    /// Determines whether this shape instance is only used as a temporary preview while the user drags out a freehand curve.
    /// Preview shapes must be created before host/document assignment and must not enter document or undo flows.
    /// </summary>
    public bool IsCreationPreview { get; private set; }

    public void EndPreview()
    {
        IsCreationPreview = false;
    }

    /// <summary>
    /// Sets the field directly, not through the setter, so the preview records no undo and raises
    /// no notification.
    /// </summary>
    internal static FreehandCurve CreatePreview( Pnt[] localPoints )
    {
        return new FreehandCurve
        {
            IsCreationPreview = true,
            _Points = localPoints
        };
    }

    protected override void SaveUndo( [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "", object value = null )
    {
        // While detached, nothing enters the undo history.
        if ( !TELVIBEX.Core.Shapes.CreationPreview.IsDetached( this ) )
            base.SaveUndo( propertyName, value );
    }

    protected override void RaisePropertyChanged( [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "" )
    {
        // While detached, only the runtime notification is raised, not the document one.
        if ( TELVIBEX.Core.Shapes.CreationPreview.IsDetached( this ) )
        {
            RaiseRuntimePropertyChanged( propertyName );
            return;
        }

        base.RaisePropertyChanged( propertyName );
    }


    /// <summary>
    /// Skew angle along X (radians)
    /// </summary>
    [TELVIBEX.Common.Serialization.SerializeMember]
    public double SkewAngle
    {
        get => _SkewAngle;
        set
        {
            if ( _SkewAngle != value )
            {
                SaveUndo();
                _SkewAngle = value;
                Invalidate();
                RaisePropertyChanged();
            }
        }
    }

    /// <summary>
    /// Skew angle along Y (radians)
    /// </summary>
    [TELVIBEX.Common.Serialization.SerializeMember]
    public double SkewAngleY
    {
        get => _SkewAngleY;
        set
        {
            if ( _SkewAngleY != value )
            {
                SaveUndo();
                _SkewAngleY = value;
                Invalidate();
                RaisePropertyChanged();
            }
        }
    }

    /// <summary>
    /// Corner points of the framework area.
    /// </summary>
    [TELVIBEX.Common.Serialization.SerializeMember]
    public ObservableCollection<Pnt> FrameworkCorners
    {
        get => _FrameworkCorners;
        set
        {
            if ( _FrameworkCorners != value )
            {
                SaveUndo();
                // Null becomes an empty collection. The corners do not feed the geometry, so there
                // is no Invalidate.
                _FrameworkCorners = value ?? new ObservableCollection<Pnt>();
                RaisePropertyChanged();
            }
        }
    }

    public override ShapeType ShapeType => ShapeType.Sketch;

    /// <summary>
    /// Creates a freehand curve.
    /// </summary>
    /// <param name="points">Vertices</param>
    /// <param name="isClosed">whether to close</param>
    public static FreehandCurve Create( IEnumerable<Pnt> points, bool isClosed = false )
    {
        // A null point sequence gives an empty curve, not a null array.
        return new FreehandCurve()
        {
            Points = points?.ToArray() ?? [],
            IsClosed = isClosed
        };
    }

    private ObservableCollection<Pnt> _FrameworkCorners = new();

    /// <summary>
    /// Engraving configuration
    /// </summary>
    [TELVIBEX.Common.Serialization.SerializeMember]
    public EngravingConfig Engraving { get; set; } = new ();

    private readonly List<TopoDS_Vertex> _GeneratedVertices = [];

    public FreehandCurve ()
    {
        _Points = Array.Empty<Pnt>();
        Engraving ??= new EngravingConfig();
    }

    /// <summary>
    /// Rebuilds BRep from the boolean paths if there are any, otherwise from the points. Only the
    /// points path fills the vertex cache and applies 3D engraving.
    /// </summary>
    protected override bool MakeInternal ( Shape.MakeFlags flags )
    {
        // Clear the cached vertices
        _GeneratedVertices.Clear();

        // 1. Preferred path: use the raw shared path segments for boolean rebuild.
        if (TransientCurvePaths != null && TransientCurvePaths.Count > 0)
        {
            // closeEnds is false, so closure comes only from the paths themselves.
            TopoDS_Shape tempWire = Boolean2DTool.RebuildAsWires( TransientCurvePaths, closeEnds: false );
            if ( tempWire != null )
            {
                TopoDS_Shape finalShape = tempWire;

                // Apply the skew
                if ( _SkewAngle != 0 || _SkewAngleY != 0 )
                {
                    gp_GTrsf gTrsf = new gp_GTrsf();
                    // Indices are 1-based (row, column); column 4 is translation and stays zero.
                    // The result is x' = x + y*tan(SkewAngle) and y' = y + x*tan(SkewAngleY). For
                    // example, at 45 degrees (0,2) becomes (2,2).
                    gTrsf.SetValue( 1, 1, 1.0 ); gTrsf.SetValue( 1, 2, Math.Tan( _SkewAngle ) ); gTrsf.SetValue( 1, 3, 0 ); gTrsf.SetValue( 1, 4, 0 );
                    gTrsf.SetValue( 2, 1, Math.Tan( _SkewAngleY ) ); gTrsf.SetValue( 2, 2, 1.0 ); gTrsf.SetValue( 2, 3, 0 ); gTrsf.SetValue( 2, 4, 0 );
                    gTrsf.SetValue( 3, 1, 0 ); gTrsf.SetValue( 3, 2, 0 ); gTrsf.SetValue( 3, 3, 1.0 ); gTrsf.SetValue( 3, 4, 0 );

                    // If the transform fails, the unskewed wire is kept with no error.
                    BRepBuilderAPI_GTransform skewXform = new BRepBuilderAPI_GTransform( tempWire, gTrsf, true );
                    if ( skewXform.IsDone() )
                        finalShape = skewXform.Shape();
                }

                // Returns here, so boolean-rebuilt curves are never projected for 3D engraving.
                BRep = finalShape;
                return base.MakeInternal( flags );
            }
        }

        // 2. fallback path: no transient paths available, build a polyline wire from the points
        if ( _Points == null || _Points.Length < 2 )
        {
            // With fewer than two points the shape is an empty compound and the build reports
            // failure.
            BRep = new TopoDS_Compound();
            return false;
        }

        var wb = new BRepBuilderAPI_MakePolygon();
        foreach ( var p in _Points )
        {
            wb.Add( p );
        }

        if ( _IsClosed )
        {
            // Adds the edge from the last point back to the first.
            wb.Close();
        }

        if ( !wb.IsDone() )
        {
            // Returns without assigning BRep, so the previously built shape stays.
            Messages.Error( Tr.T("Core_FreehandCurveCreationFailed"), null, null );
            return false;
        }

        var wire = wb.Wire();

        // Apply the skew
        if ( _SkewAngle != 0 || _SkewAngleY != 0 )
        {
            gp_GTrsf gTrsf = new gp_GTrsf();
            // Same skew as the boolean branch and as GetDisplayPolylines, so the model and the
            // display agree.
            gTrsf.SetValue( 1, 1, 1.0 ); gTrsf.SetValue( 1, 2, Math.Tan( _SkewAngle ) ); gTrsf.SetValue( 1, 3, 0 ); gTrsf.SetValue( 1, 4, 0 );
            gTrsf.SetValue( 2, 1, Math.Tan( _SkewAngleY ) ); gTrsf.SetValue( 2, 2, 1.0 ); gTrsf.SetValue( 2, 3, 0 ); gTrsf.SetValue( 2, 4, 0 );
            gTrsf.SetValue( 3, 1, 0 ); gTrsf.SetValue( 3, 2, 0 ); gTrsf.SetValue( 3, 3, 1.0 ); gTrsf.SetValue( 3, 4, 0 );

            var skewXform = new BRepBuilderAPI_GTransform( wire, gTrsf, true );
            if ( skewXform.IsDone() )
            {
                wire = TopoDS.Wire(skewXform.Shape());
            }
        }

        var result = wire;
        BRep = result;

        // Build the vertex cache
        UpdateVertexCache( wire );

        // 3. With 3D engraving enabled, build a backing model that covers the curve
        // and project the curve onto it. Slope and cylinder models are not handled here.
        if ( this.GetType() == typeof( FreehandCurve ) &&
             Engraving.Enable3D &&
             Engraving.Model3D != null &&
             Engraving.Model3D is not TELVIBEX.Core.Shapes.SlopeModel &&
             Engraving.Model3D is not TELVIBEX.Core.Shapes.CylinderModel )
        {
            // The bounds come from the skewed wire, so the backing model covers the skewed
            // outline.
            var bbox = new Bnd_Box();
            BRepBndLib.Add( BRep, bbox );
            if ( !bbox.IsVoid() )
            {
                double cMinX = 0 , cMinY = 0 , cMinZ = 0;
                double cMaxX = 0 , cMaxY = 0 , cMaxZ = 0;
                bbox.Get( ref cMinX , ref cMinY , ref cMinZ , ref cMaxX , ref cMaxY , ref cMaxZ );

                // 2D size of the curve
                double w = cMaxX - cMinX;
                double h = cMaxY - cMinY;

                // The backing model is larger than the curve by a padding on each side, centered on it.
                double padding = 2.0D;
                // A 10 x 4 curve with 2 of padding gives a 14 x 8 model centered on the curve.
                double solidW = w + padding * 2.0D;
                double solidH = h + padding * 2.0D;
                var solidCenter = new Pnt( ( cMinX + cMaxX ) / 2.0D , ( cMinY + cMaxY ) / 2.0D , 0.0D );

                // The body's transformation is passed so that the model and the projection use the
                // same placement.
                var currentTrsf = Body?.GetTransformation() ?? Trsf.Identity;
                var bigModel = Engraving.Model3D.MakeShape( solidW , solidH , solidCenter , currentTrsf );
                if ( bigModel != null )
                {
                    var visualShape = this.BRep;

                    // Use the projected curves when the projection gives a result.
                    var projectedCurves = TELVIBEX.Core.Auxiliary.ProjectionHelper.ProjectForEngraving( bigModel, this.BRep, this.Engraving, Body?.GetTransformation() ?? Trsf.Identity);
                    // An empty or null projection falls back to the flat wire.
                    if ( projectedCurves != null && projectedCurves.NbChildren() > 0 )
                    {
                        visualShape = projectedCurves;
                    }

                    var compBuilder = new BRep_Builder();
                    var finalEngravingShape = new TopoDS_Compound();
                    compBuilder.MakeCompound( finalEngravingShape );

                    // The backing model is only added when it is to be rendered.
                    if ( Engraving.Model3D.ShouldRender )
                        compBuilder.Add( finalEngravingShape, bigModel);

                    // The curves are always in the result; the backing model only when it is
                    // rendered.
                    compBuilder.Add( finalEngravingShape, visualShape );

                    BRep = finalEngravingShape;
                }
            }
        }

        return base.MakeInternal( flags );
    }

    /// <summary>
    /// Fills the vertex cache from the wire.
    /// </summary>
    private void UpdateVertexCache ( TopoDS_Wire wire )
    {
    }

    /// <summary>
    /// Gets the topological vertex at the given index.
    /// </summary>
    public TopoDS_Vertex GetVertex ( int index )
    {
        // The range check uses the point count, not the cache size.
        if ( _Points == null || index < 0 || index >= _Points.Length )
        {
            throw new ArgumentOutOfRangeException( nameof( index ) );
        }

        // Use the cached vertex if there is one
        if ( _GeneratedVertices.Count > index )
        {
            return _GeneratedVertices[ index ];
        }

        // Otherwise build it from the point
        var builder = new BRepBuilderAPI_MakeVertex( _Points[ index ] );
        // Not stored in the cache, so each call returns a new vertex.
        return builder.Vertex();
    }



    /// <summary>
    /// Number of vertices
    /// </summary>
    public int PointCount => _Points?.Length ?? 0;

    /// <summary>
    /// Curve paths kept from a boolean operation, used to rebuild the shape.
    /// No serialized, only used for transient data.
    /// </summary>
    public List<Boolean2DTool.CurvePath> TransientCurvePaths { get; set; }

    /// <summary>
    /// Exports straight segments between consecutive points, using X and Y only. Skew and Z are
    /// ignored.
    /// </summary>
    public List<Boolean2DTool.CurvePath> GetCurvePaths ()
    {
        var paths = new List<Boolean2DTool.CurvePath>();
        if ( _Points == null || _Points.Length < 2 )
            return paths;

        var path = new Boolean2DTool.CurvePath { IsClosed = _IsClosed, OperandIndex = 0 };

        for ( int i = 0; i < _Points.Length - 1; i++ )
        {
            var p1 = new TELVIBEX.Occt.Pnt2d(_Points[ i ].X, _Points[ i ].Y);
            var p2 = new TELVIBEX.Occt.Pnt2d(_Points[ i + 1 ].X, _Points[ i + 1 ].Y);
            var line = new Boolean2DTool.LineSegment(p1, p2);
            path.Segments.Add( line );
        }

        // A closed curve with only two points gets no closing segment, though the path is still
        // flagged closed.
        if ( _IsClosed && _Points.Length > 2 )
        {
            var p1 = new TELVIBEX.Occt.Pnt2d(_Points[ _Points.Length - 1 ].X, _Points[ _Points.Length - 1 ].Y);
            var p2 = new TELVIBEX.Occt.Pnt2d(_Points[ 0 ].X, _Points[ 0 ].Y);
            var line = new Boolean2DTool.LineSegment(p1, p2);
            path.Segments.Add( line );
        }

        paths.Add( path );
        return paths;
    }

    /// <summary>
    /// Takes only the first path and assumes its segments are chained, keeping the first start
    /// point and every end point. Z becomes 0, and skew and TransientCurvePaths are left as they
    /// are.
    /// </summary>
    public void SetCurvePaths ( List<Boolean2DTool.CurvePath> paths )
    {
        if ( paths == null || paths.Count == 0 )
            return;

        // Only the first path is used
        var firstPath = paths[ 0 ];
        if ( firstPath.Segments.Count == 0 )
            return;

        // Fields are written directly below, so the whole change is one undo entry named
        // "SetCurvePaths".
        SaveUndo( "SetCurvePaths" );

        var newPoints = new List<Pnt>();
        var firstSeg = firstPath.Segments[ 0 ];
        newPoints.Add( new Pnt( firstSeg.StartPoint.X, firstSeg.StartPoint.Y, 0 ) );

        foreach ( var seg in firstPath.Segments )
        {
            newPoints.Add( new Pnt( seg.EndPoint.X, seg.EndPoint.Y, 0 ) );
        }

        if ( firstPath.IsClosed && newPoints.Count > 2 )
        {
            // If the last point repeats the first one, drop it
            var head = newPoints[ 0 ];
            var tail = newPoints[ newPoints.Count - 1 ];
            // A closed path whose last end meets its first start would otherwise store that point
            // twice.
            if ( head.Distance( tail ) < 1E-06 )
            {
                newPoints.RemoveAt( newPoints.Count - 1 );
            }
        }

        _Points = newPoints.ToArray();
        _IsClosed = firstPath.IsClosed;
        Invalidate();
        RaisePropertyChanged( nameof( Points ) );
        RaisePropertyChanged( nameof( IsClosed ) );
    }

    /// <summary>
    /// Resizing rewrites the points, so no separate scale is kept.
    /// </summary>
    public double ScaleX => 1.0;
    public double ScaleY => 1.0;

    public IReadOnlyList<Pnt2d[]> GetDisplayPolylines()
    {
        IReadOnlyList<Pnt2d[]> baseLines;
        if ( TransientCurvePaths != null && TransientCurvePaths.Count > 0 )
        {
            // Boolean paths are flattened at a tolerance of 0.01.
            baseLines = Boolean2DTool.BuildDisplayPolylines( TransientCurvePaths, 0.01 );
        }
        else
        {
            if ( _Points == null || _Points.Length < 2 )
                return Array.Empty<Pnt2d[]>();

            var pts = new Pnt2d[_Points.Length + ( _IsClosed ? 1 : 0 )];
            for ( int i = 0; i < _Points.Length; i++ )
                pts[ i ] = new Pnt2d( _Points[ i ].X, _Points[ i ].Y );
            if ( _IsClosed )
                pts[ _Points.Length ] = pts[ 0 ];
            baseLines = new[] { pts };
        }
        
        if ( _SkewAngle == 0 && _SkewAngleY == 0 )
        {
            return baseLines;
        }

        double tanX = Math.Tan(_SkewAngle);
        double tanY = Math.Tan(_SkewAngleY);

        var skewedLines = new Pnt2d[baseLines.Count][];
        for ( int j = 0 ; j < baseLines.Count ; j++ )
        {
            var line = baseLines[ j ];
            var newLine = new Pnt2d[line.Length];
            skewedLines[ j ] = newLine;
            for ( int k = 0 ; k < line.Length ; k++ )
            {
                var ptDisp = line[ k ];
                newLine[ k ] = new Pnt2d( ptDisp.X + ptDisp.Y * tanX, ptDisp.Y + ptDisp.X * tanY );
            }
        }
        return skewedLines;
    }

    public IReadOnlyList<Pnt2d[]> GetBooleanPolylines( double localTolerance )
    {
        // Boolean and path output are the display polylines, skew included.
        return GetDisplayPolylines();
    }

    public IReadOnlyList<Pnt2d[]> GetPathPolylines( double localTolerance )
    {
        return GetDisplayPolylines();
    }

    public bool SupportsDirectHatch => DirectHatchHelper.SupportsLinearFill(Engraving);

    public IReadOnlyList<Pnt2d[]> GetDisplayHatches()
    {
        return DirectHatchHelper.Hatches(this, Engraving);
    }
}
