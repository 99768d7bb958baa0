/*
 * An interactive trim tool for 2D bodies. On mouse move it picks the trimmable 2D body nearest the
 * cursor, asks TrimAlgorithm for the preview geometry and shows it as a thick blue overlay. On
 * mouse up it trims that body against every other visible trimmable body, or deletes it outright
 * when nothing was cut, then commits to the undo handler. The preview is one AIS_Shape owned by
 * the tool: it is reused while its color is unchanged and removed on stop, after a trim, or when
 * the cursor leaves trimmable bodies.
 */
using System.Collections.Generic;
using OCC = TELVIBEX.Occt;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Interaction.Editors.Toolkits;

/// <summary>
/// 裁剪工具：
/// - 悬停预览（Hover Preview）：通过 TrimAlgorithm.ComputeKillPreview 计算将被裁掉的部分并以蓝色显示，
///   无法计算时以蓝色显示整条几何体。
/// - 执行裁剪（Trim Execution）：通过 TrimAlgorithm.TryTrim 裁剪；未能裁剪时删除整个物体。
/// </summary>
public class TrimTool : Tool {
    private static readonly Common.Color _PreviewBlue = new Common.Color( 0.13f, 0.59f, 0.95f ); // #2196F3

    private OCC.AIS_Shape _PreviewShape;                          // 预览几何体
    /// <summary>
    /// Null whenever no preview is displayed, which makes _ShowPreview build a new AIS object.
    /// </summary>
    private Common.Color? _CurrentPreviewColor;

    public TrimTool() {
        Id = "修剪工具";
    }

    protected override bool OnStart() {
        // Starts from an empty selection.
        if ( WorkspaceController.Selection.SelectedEntities.Count > 0 ) {
            WorkspaceController.Selection.SelectEntity( null, SelectionManager.SelectionMode.Exclusive );
        }

        OpenSelectionContext( SelectionContext.Options.IncludeAll );
        WorkspaceController.Selection.Update();
        SetCursor( null );
        SetHintMessage( Resources.Localization.Strings.Trim_Hint );
        return true;
    }

    protected override void OnStop() {
        _ClearPreview();
    }

    #region ===== 鼠标事件处理 =====

    public override bool OnMouseMove( MouseEventData data ) {
        Body body = data.DetectedEntity as Body;
        // The raw hit is replaced by the nearest trimmable body within tolerance, so a near miss
        // on an outline still previews.
        body = _RefineDetectedBody( body, data.PointOnPlane );

        if ( _IsTrim2D( body ) ) {
            // 设置裁剪光标并更新预览
            SetCursor( Cursors.Trim ?? Cursors.SelectShape );
            _UpdatePreview( body, data.PointOnPlane, data.DetectedBrepShape );

            // 清除高亮
            try {
                WorkspaceController.AisContext.ClearDetected( false );
            }
            catch { }
        } else {
            SetCursor( null );
            _ClearPreview();
        }

        return false;
    }

    public override bool OnMouseUp( MouseEventData data ) {
        Body body = data.DetectedEntity as Body;
        // Repeats the hover refinement, so the body trimmed matches the previewed one when the
        // scene is unchanged.
        body = _RefineDetectedBody( body, data.PointOnPlane );
        if ( !_IsTrim2D( body ) ) {
            return false;
        }

        // 收集场景中所有其他可裁剪体作为切割刀
        var cutters = _CollectOtherTrim2DBodies( body );
        // Returns false when nothing was cut, and that sends the body to deletion below.
        bool hasCut = TrimAlgorithm.TryTrim( body, data.PointOnPlane, cutters, WorkspaceController, data.DetectedBrepShape );

        if ( !hasCut ) {
            // 不相交或在物体外部，按业务逻辑直接删除这整个物体
            var bodies = new InteractiveEntity[] { body };
            // The body is unselected before deletion so the selection holds no deleted entity.
            WorkspaceController.Selection.ChangeEntitySelection(
                entitiesToSelect: new InteractiveEntity[0], // 取消选中
                entitiesToUnSelect: bodies
            );
            CoreContext.Current.Document.SafeDelete( bodies );
        }

        // Runs after both the trim and the delete path, so either result is committed.
        CoreContext.Current.UndoHandler.Commit();

        _ClearPreview();
        WorkspaceController.Invalidate();
        SetCursor( null );

        return true;
    }

    public override bool OnViewportRightClick( ViewportController viewportController ) {
        Stop();
        return true;
    }

    protected override bool OnCancel() {
        return true;
    }

    public override bool OnEntitySelectionChanging(
        IEnumerable<InteractiveEntity> entitiesToSelect,
        IEnumerable<InteractiveEntity> entitiesToUnSelect
    ) {
        return false;
    }

    #endregion

    #region ===== 辅助：二维体识别 =====

    /// <summary>
    /// A Body qualifies only if its shape is a Shape2D that is neither Text nor
    /// ImageGeneratedShape. Null and non-body entities fail the first check.
    /// </summary>
    private static bool _IsTrim2D( InteractiveEntity entity ) {
        if ( entity is not Body body ) return false;
        if ( body.Shape is not Shape2D ) return false;
        if ( body.Shape is Text ) return false;
        if ( body.Shape is ImageGeneratedShape ) return false;
        return true;
    }

    /// <summary>
    /// Uses the same filter as _IsTrim2D, limited to visible entities; skipping the excluded body
    /// keeps a body from cutting itself.
    /// </summary>
    private List<Body> _CollectOtherTrim2DBodies( Body excluded ) {
        var result = new List<Body>();
        foreach ( InteractiveEntity entity in WorkspaceController.VisualObjects.GetVisibleEntities() ) {
            if ( entity is not Body b || b == excluded ) continue;
            if ( b.Shape is not Shape2D || b.Shape is Text || b.Shape is ImageGeneratedShape ) continue;
            result.Add( b );
        }
        return result;
    }

    /// <summary>
    /// 在初始命中形体基础上，增加二维点击命中精细化处理：
    /// 计算所有二维几何体到点击点的距离，选取距离最近的二维形状。
    /// </summary>
    private Body _RefineDetectedBody(
        Body initial,
        OCC.Pnt clickPoint
    ) {
        // A trimmable initial hit keeps its distance with no tolerance check. Another body
        // replaces it only when strictly closer and under 50. Example: initial at 3.0 and another
        // at 2.5 gives the other; an untrimmable hit with all bodies at 60 gives null.
        Body best = _IsTrim2D( initial ) ? initial : null;
        double bestDist = best != null ? _PerimeterDistance( best, clickPoint ) : double.MaxValue;

        foreach ( InteractiveEntity entity in WorkspaceController.VisualObjects.GetVisibleEntities() ) {
            if ( entity is not Body b || b == initial ) continue;
            if ( !_IsTrim2D( b ) ) continue;

            double d = _PerimeterDistance( b, clickPoint );
            if ( d < bestDist && d < 50.0 ) { // 合理的 50mm 感应吸附容差
                bestDist = d;
                best = b;
            }
        }

        return best;
    }

    /// <summary>
    /// Distance from the click to the nearest edge of the transformed BRep, so a click deep inside
    /// an area is far away. A missing shape or an exception returns double.MaxValue, which can
    /// never win in _RefineDetectedBody.
    /// </summary>
    private static double _PerimeterDistance( Body body, OCC.Pnt clickPoint ) {
        if ( body?.Shape == null ) {
            return double.MaxValue;
        }

        try {
            OCC.TopoDS_Shape brep = body.GetTransformedBRep();
            if ( brep == null ) {
                return double.MaxValue;
            }

            // 构造 clickPoint 的临时顶点作为距离查询目标
            var vertexBuilder = new OCC.BRepBuilderAPI_MakeVertex( clickPoint );
            OCC.TopoDS_Vertex queryVertex = vertexBuilder.Vertex();

            double minDist = double.MaxValue;

            var explorer = new OCC.TopExp_Explorer( brep, OCC.TopAbs_ShapeEnum.TopAbs_EDGE );
            while ( explorer.More() ) {
                OCC.TopoDS_Edge edgeShape = OCC.TopoDS.Edge( explorer.Current() );

                var distanceTool = new OCC.BRepExtrema_DistShapeShape( edgeShape, queryVertex );
                // Edges without a solution are skipped; a shape with no edges returns
                // double.MaxValue.
                if ( distanceTool.IsDone() && distanceTool.NbSolution() >= 1 ) {
                    double dist = distanceTool.Value();
                    if ( dist < minDist ) {
                        minDist = dist;
                    }
                }

                explorer.Next();
            }

            return minDist;
        }
        catch {
            return double.MaxValue;
        }
    }

    #endregion

    #region ===== 预览绘制 =====

    private void _UpdatePreview( Body body, OCC.Pnt clickPoint, OCC.TopoDS_Shape detectedSubShape ) {
        var cutters = _CollectOtherTrim2DBodies( body );
        var keepCurvesLocal = TrimAlgorithm.ComputeKillPreview( body, clickPoint, cutters, detectedSubShape );

        // At least two points are needed to form an edge.
        if ( keepCurvesLocal != null && keepCurvesLocal.Count >= 2 ) {
            OCC.TopoDS_Wire wire = _BuildWireFromPoints( keepCurvesLocal );
            if ( wire != null ) {
                _ShowPreview( wire, _PreviewBlue );
                return;
            }
        }

        // 无交点时绘制整条几何体
        try {
            var brep = body.GetTransformedBRep();
            if ( brep != null ) {
                _ShowPreview( brep, _PreviewBlue );
                return;
            }
        }
        catch { }

        // Reached when the body has no BRep or reading it threw.
        _ClearPreview();
    }

    private void _ShowPreview( OCC.TopoDS_Shape shape, Common.Color color ) {
        var ais = WorkspaceController.AisContext;

        // A new AIS object is built when none exists or the color differs. Otherwise the existing
        // one takes the new shape and is redisplayed.
        if ( _PreviewShape == null || !_CurrentPreviewColor.HasValue || _CurrentPreviewColor.Value != color ) {
            if ( _PreviewShape != null ) {
                try { ais.Remove( _PreviewShape, updateViewer: false ); }
                catch { }
            }

            _PreviewShape = new OCC.AIS_Shape( shape );
            _PreviewShape.SetColor( color.ToQuantityColor() );
            _PreviewShape.Attributes().WireAspect().SetWidth( 3.0 );
            _PreviewShape.SetZLayer( -2 );
            ais.Display( _PreviewShape, updateViewer: false );
            _CurrentPreviewColor = color;
        }
        else {
            _PreviewShape.SetShape( shape );
            ais.Redisplay( _PreviewShape, updateViewer: false );
        }

        // Every display call above passes updateViewer false, and this invalidate requests the
        // redraw.
        WorkspaceController.Invalidate();
    }

    private void _ClearPreview() {
        if ( _PreviewShape == null ) {
            return;
        }

        try {
            // The null-conditionals let OnStop run even when the controller or its context is
            // gone.
            WorkspaceController?.AisContext?.Remove( _PreviewShape, updateViewer: false );
        }
        catch { }

        // Resetting both fields makes the next _ShowPreview build a fresh object.
        _PreviewShape = null;
        _CurrentPreviewColor = null;
        WorkspaceController?.Invalidate();
    }

    private static OCC.TopoDS_Wire _BuildWireFromPoints( IList<OCC.Pnt2d> pts ) {
        try {
            var wireBuilder = new OCC.BRepBuilderAPI_MakeWire();
            int edgeCount = 0;

            // Consecutive points become straight edges on the Z=0 plane. Segments shorter than
            // 1e-6 are dropped, so (0,0),(0,0),(5,0) yields one edge.
            for ( int i = 1; i < pts.Count; i++ ) {
                OCC.Pnt p1 = new OCC.Pnt( pts[i - 1].X, pts[i - 1].Y, 0 );
                OCC.Pnt p2 = new OCC.Pnt( pts[i].X, pts[i].Y, 0 );

                if ( p1.Distance( p2 ) >= 1e-6 ) {
                    var edgeObj = new OCC.BRepBuilderAPI_MakeEdge( p1, p2 );
                    OCC.TopoDS_Edge edge = edgeObj.Edge();
                    wireBuilder.Add(
                        edge
                    );
                    edgeCount++;
                }
            }

            // Null when every point coincides, the builder fails or anything throws, and then
            // _UpdatePreview falls back to the whole body.
            return edgeCount > 0 && wireBuilder.IsDone() ? wireBuilder.Wire() : null;
        }
        catch {
            return null;
        }
    }

    #endregion
}
