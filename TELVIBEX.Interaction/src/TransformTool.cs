/*
 * Lets the pointer move or turn the bodies that were selected when the tool started. OnStart
 * records the selected bodies and their placements. Each press re-records those placements as the
 * drag's start, works out the middle of the selection and opens a pending undo checkpoint. Each
 * move recomputes every body from its start placement, so nothing builds up from frame to frame.
 * The release applies the last point and commits the changes, while cancelling rolls the pending
 * changes back to the checkpoint; a mode change cancels any drag under way.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction;

/// <summary>
/// Moves or rotates the selected bodies with the pointer: a press starts a drag on the working
/// plane, moving the pointer moves the bodies by the distance dragged (Move) or turns them about
/// the middle of the selection by the angle dragged around it (Rotate), and the release makes the
/// drag one undo step. Tab switches the mode, Escape cancels the drag under way (or the tool),
/// Enter ends the tool.
/// </summary>
public sealed class TransformTool : Tool, INotifyPropertyChanged
{
    public enum Mode
    {
        Move,
        Rotate
    }

    /// <summary>
    /// Each selected body with its placement at the start of the current drag; _Apply always works
    /// from these, not from the body's live placement.
    /// </summary>
    private readonly List<(Body Body, Pnt Position, Quaternion Rotation)> _Targets = new();
    private Mode _CurrentMode;
    private bool _Dragging;
    private Pnt _DragStart;
    private Pnt _Center;
    /// <summary>
    /// The checkpoint opened at the press, or 0 when the workspace has no model.
    /// </summary>
    private int _DragCheckpoint;

    public TransformTool(Mode mode = Mode.Move)
    {
        _CurrentMode = mode;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public override bool AllowEditorTools => false;

    public Mode CurrentMode
    {
        get => _CurrentMode;
        set
        {
            if (_CurrentMode == value)
                return;
            // A drag begun in one mode is rolled back before the switch rather than carried on in
            // the other mode.
            _CancelDrag();
            _CurrentMode = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentMode)));
        }
    }

    protected override bool OnStart()
    {
        _Targets.Clear();
        foreach (var body in WorkspaceController.Selection.SelectedEntities.OfType<Body>())
            _Targets.Add((body, body.Position, body.Rotation));
        // Returns false when no body is selected.
        return _Targets.Count > 0;
    }

    public override bool OnMouseDown(MouseEventData data)
    {
        if (base.OnMouseDown(data))
            return true;
        // Re-recording here makes a second drag start from where the first one left the bodies,
        // not from where the tool began.
        _CaptureStart();
        _DragStart = data.PointOnPlane;
        // The plain average of the start positions; for example, bodies at x 0 and x 10 turn about
        // x 5.
        _Center = new Pnt(
            _Targets.Average(t => t.Position.X),
            _Targets.Average(t => t.Position.Y),
            _Targets.Average(t => t.Position.Z));
        _DragCheckpoint = WorkspaceController.Workspace.Model?.UndoHandler.CreatePendingCheckpoint() ?? 0;
        _Dragging = true;
        return true;
    }

    public override bool OnMouseMove(MouseEventData data)
    {
        if (base.OnMouseMove(data))
            return true;
        if (!_Dragging)
            return false;
        _Apply(data.PointOnPlane);
        WorkspaceController.Invalidate();
        return true;
    }

    public override bool OnMouseUp(MouseEventData data)
    {
        if (base.OnMouseUp(data))
            return true;
        if (!_Dragging)
            return false;
        _Apply(data.PointOnPlane);
        _Dragging = false;
        CommitChanges();
        WorkspaceController.Invalidate();
        return true;
    }

    public override bool OnKeyPressed(Key key, ModifierKeys modifierKeys)
    {
        if (base.OnKeyPressed(key, modifierKeys))
            return true;
        switch (key)
        {
            case Key.Tab:
                CurrentMode = _CurrentMode == Mode.Move ? Mode.Rotate : Mode.Move;
                return true;
            case Key.Escape:
                if (_Dragging)
                    _CancelDrag();
                else
                    Cancel(true);
                return true;
            case Key.Enter:
                // A drag that hasn't been released is rolled back before the tool ends.
                _CancelDrag();
                Stop();
                return true;
        }
        return false;
    }

    protected override void Cleanup()
    {
        _Dragging = false;
        _Targets.Clear();
        base.Cleanup();
    }

    /// <summary>
    /// Takes the bodies' current placement as the start of the next drag.
    /// </summary>
    private void _CaptureStart()
    {
        for (int i = 0; i < _Targets.Count; i++)
            _Targets[i] = (_Targets[i].Body, _Targets[i].Body.Position, _Targets[i].Body.Rotation);
    }

    private void _Apply(Pnt pointer)
    {
        if (_CurrentMode == Mode.Move)
        {
            var delta = new Vec(_DragStart, pointer);
            foreach (var (body, position, _) in _Targets)
                body.Position = position.Translated(delta);
            return;
        }
        var plane = WorkspaceController.Workspace.WorkingPlane;
        var normal = plane.Axis.Direction;
        var from = new Vec(_Center, _DragStart);
        var to = new Vec(_Center, pointer);
        // A pointer on the centre gives no direction, so the bodies stay where the last move put
        // them.
        if (from.SquareMagnitude() < 1e-18 || to.SquareMagnitude() < 1e-18)
            return;
        // Signed angle about the plane normal: with normal +Z, from (1,0,0) to (0,1,0) gives
        // atan2(1, 0) = 90°, and the reverse gives -90°.
        double angle = Math.Atan2(from.Crossed(to).Dot(normal.ToVec()), from.Dot(to));
        var turn = new Trsf();
        turn.SetRotation(new Ax1(_Center, normal), angle);
        // The same turn as a quaternion; multiplied in front of each start rotation, it applies
        // after that rotation.
        var rotation = new Quaternion(normal.ToVec(), angle);
        foreach (var (body, position, start) in _Targets)
        {
            body.Position = position.Transformed(turn);
            body.Rotation = rotation * start;
        }
    }

    private void _CancelDrag()
    {
        if (!_Dragging)
            return;
        _Dragging = false;
        // Drops every pending change made since the press, the placements included.
        WorkspaceController.Workspace.Model?.UndoHandler.RollbackPendingTo(_DragCheckpoint);
        WorkspaceController.Invalidate();
    }
}
