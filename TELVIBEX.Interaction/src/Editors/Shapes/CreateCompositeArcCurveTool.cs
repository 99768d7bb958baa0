/*
 * Builds a composite arc curve on the working plane from clicked points, with a PointAction
 * supplying snapping and cursor previews. The first click starts the curve, and the second fixes a
 * chord shown meanwhile as a dashed hint line. The third click adds the arc point, and each later
 * click adds one more point. From the second click on, the last list entry is a live point that
 * follows the cursor. Points are stored as 2D coordinates of the plane captured at start, with the
 * body positioned and rotated into that plane. Cancelling after the third click drops the live
 * point, commits the curve and selects it.
 */
using System.Diagnostics;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes;

public class CreateCompositeArcCurveTool : Tool
{
    #region Private Fields
    /// <summary>
    /// Names which click comes next; PointNext repeats for every further point.
    /// </summary>
    private enum Phase
    {
        Point1,
        Point2,
        Point3,
        PointNext
    }

    private Phase _CurrentPhase = Phase.Point1;
    private CompositeArcCurve? _PreviewShape;
    private Body? _PreviewBody;
    private PointAction? _PointAction;
    private Coord2DHudElement? _CoordHud;
    private TELVIBEX.Interaction.Visual.HintLine? _HintLine;
    private Pln _Plane;
    #endregion

    #region Tool Overrides
    public override bool AllowEditorTools => true;

    [Conditional("DEBUG")]
    private void _Log(string msg)
    {
    }

    /// <summary>
    /// The plane is captured last; the preview curve and body are created only on the first click.
    /// </summary>
    protected override bool OnStart()
    {
        WorkspaceController.Selection.SelectEntity(null, SelectionManager.SelectionMode.Exclusive);
        _PointAction = new PointAction();
        if (!StartAction(_PointAction))
            return false;
        _PointAction.Preview += _PointAction_Preview;
        _PointAction.Finished += _PointAction_Finished;

        _CoordHud = new Coord2DHudElement();
        Add(_CoordHud);

        _CurrentPhase = Phase.Point1;
        SetHintMessage(TELVIBEX.Resources.Localization.Strings.Hint_ClickStart);
        SetCursor(Cursors.SetPoint);

        _Plane = WorkspaceController.Workspace.WorkingPlane;
        return true;
    }

    protected override void Cleanup()
    {
        if (_PreviewBody != null)
        {
            WorkspaceController.VisualObjects.Remove(_PreviewBody);
            _PreviewBody.Remove();
        }
        Remove(_CoordHud!);
        Remove(_HintLine!);

        base.Cleanup();
    }

    /// <summary>
    /// In PointNext the last entry is the cursor-following live point, so removing it leaves only
    /// clicked points before committing.
    /// </summary>
    protected override bool OnCancel()
    {
        if (_CurrentPhase == Phase.PointNext)
        {
            if (_PreviewShape!.Points.Count > 0)
                _PreviewShape.Points.RemoveAt(_PreviewShape.Points.Count - 1);
            Commit();
            return false;
        }
        return base.OnCancel();
    }

    private void _PointAction_Preview(PointAction sender, PointAction.EventArgs args)
    {
        _CoordHud?.SetValues(args.PointOnPlane.X, args.PointOnPlane.Y);

        // Before the first point only coordinates are shown. In Point2 a hint line runs from the
        // first point to the cursor, and in later phases the live last entry is overwritten with
        // the cursor position.
        if (_CurrentPhase == Phase.Point1) return;

        var localPt = _ToLocal(args.Point);

        if (_CurrentPhase == Phase.Point2)
        {
            if (_HintLine == null)
            {
                _HintLine = new TELVIBEX.Interaction.Visual.HintLine(WorkspaceController, HintStyle.ThinDashed);
                Add(_HintLine);
            }
            var p1World = _ToWorld(_PreviewShape!.Points[0]);
            _HintLine.Set(p1World, args.Point);
        }
        else if (_CurrentPhase == Phase.Point3 || _CurrentPhase == Phase.PointNext)
        {
            // 更新正在移动的最后一个点
            int lastIdx = _PreviewShape!.Points.Count - 1;
            if (lastIdx >= 0)
            {
                _PreviewShape.Points[lastIdx] = localPt;
            }
        }
    }

    private void _PointAction_Finished(PointAction action, PointAction.EventArgs args)
    {
        // Points that are not object snaps are passed through Rounded() before being converted to
        // plane coordinates.
        var snappedWorld = args.IsObjectSnap ? args.Point : args.Point.Rounded();
        var localPt = _ToLocal(snappedWorld);

        if (_CurrentPhase == Phase.Point1)
        {
            _EnsurePreviewCreated();
            _PreviewShape!.Points.Add(localPt);
            _CurrentPhase = Phase.Point2;
            SetHintMessage(TELVIBEX.Resources.Localization.Strings.Hint_ClickSecondChord);
        }
        else if (_CurrentPhase == Phase.Point2)
        {
            // The first point stays fixed, and two copies of the second are appended: one fixed,
            // one the live point. A click within 1e-5 of the first point is ignored.
            if (localPt.Distance(_PreviewShape!.Points[0]) < 1e-5) return;
            _PreviewShape.Points.Add(localPt);
            _PreviewShape.Points.Add(localPt);
            Remove(_HintLine!);
            _HintLine = null;
            _CurrentPhase = Phase.Point3;
            SetHintMessage(TELVIBEX.Resources.Localization.Strings.Hint_ClickThirdArc);
        }
        else if (_CurrentPhase == Phase.Point3)
        {
            // The list is [p1, p2, live]. The live entry becomes p3 and a new live entry is
            // appended, and clicks within 1e-5 of p2 are ignored.
            if (localPt.Distance(_PreviewShape!.Points[1]) < 1e-5) return;
            int lastIdx = _PreviewShape.Points.Count - 1;
            _PreviewShape.Points[lastIdx] = localPt;
            _PreviewShape.Points.Add(localPt);
            _CurrentPhase = Phase.PointNext;
            SetHintMessage(TELVIBEX.Resources.Localization.Strings.Hint_ClickMoreTangentArcs);
        }
        else if (_CurrentPhase == Phase.PointNext)
        {
            // With [p1, p2, p3, live], lastIdx is 3 and the click is compared against p3, the last
            // fixed point, before it replaces the live entry and a new one is appended.
            int lastIdx = _PreviewShape!.Points.Count - 1;
            if (localPt.Distance(_PreviewShape.Points[lastIdx - 1]) < 1e-5) return;
            _PreviewShape.Points[lastIdx] = localPt;
            _PreviewShape.Points.Add(localPt);
        }

        // Resetting the action lets it deliver the next point.
        action.Reset();
    }
    public override bool OnViewportRightClick(ViewportController viewportController)
    {
        Cancel(false);
        return true;
    }

    /// <summary>
    /// The body is added to the document and the changes are committed. _PreviewBody is nulled
    /// before Stop, so Cleanup, which removes a non-null _PreviewBody, leaves the committed body
    /// alone. The controller is held locally for the selection after Stop.
    /// </summary>
    private void Commit()
    {
        var visual = WorkspaceController.VisualObjects.Get(_PreviewBody!);
        if (visual != null) visual.IsSelectable = true;

        InteractiveContext.Current!.Document!.Add(_PreviewBody!, true);
        CommitChanges();

        var body = _PreviewBody;
        var controller = WorkspaceController;

        _PreviewBody = null;
        Stop();

        controller.Selection.SelectEntity(body, SelectionManager.SelectionMode.Exclusive);
        controller.Invalidate(false);
    }

    private void _EnsurePreviewCreated()
    {
        if (_PreviewShape != null) return;
        _PreviewShape = new CompositeArcCurve();
        _PreviewBody = Body.Create(_PreviewShape);
        // Placing the body at the plane origin with the working-plane rotation makes the stored 2D
        // plane coordinates land on the plane.
        _PreviewBody.Position = _Plane.Location;
        _PreviewBody.Rotation = WorkspaceController.Workspace.GetWorkingPlaneRotation();
        var visual = WorkspaceController.VisualObjects.Get(_PreviewBody!, true);
        if (visual != null) visual.IsSelectable = false;
    }

    private Pnt2d _ToLocal(Pnt pWorld)
    {
        _Plane.Parameters(pWorld, out double u, out double v);
        return new Pnt2d(u, v);
    }

    private Pnt _ToWorld(Pnt2d pLocal)
    {
        return ElSLib.Value(pLocal.X, pLocal.Y, _Plane);
    }
    #endregion
}
