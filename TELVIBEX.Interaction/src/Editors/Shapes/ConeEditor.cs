/*
 * Lets the user resize a cone in the viewport by dragging a box-shaped scale handle that encloses
 * it. Starting tools hooks the static shape-change event and creates the handle, and every later
 * change to the cone refits the handle box. Each drag preview turns the handle's accumulated drag
 * into a new radius, height and body position, measured from values captured before the drag
 * began. These values go straight to the cone, or to a mapped resize preview when one can be made,
 * which is applied when the drag finishes.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes;

public sealed class ConeEditor : Editor<Cone>
{
    /// <summary>
    /// Slot 0 shows the radius and slot 1 the height; each is created on the first preview that
    /// changes its value and removed when the drag finishes.
    /// </summary>
    private LabelHudElement[] _HudElements = new LabelHudElement[2];
    Solid3DBoxAction _ScaleAction;
    /// <summary>
    /// Null between drags; set once per drag from the sign of the starting height, and then used to
    /// decide when a height delta is negated.
    /// </summary>
    bool? _HeightDirection;
    /// <summary>
    /// Size and position are captured only while no drag runs, so each preview measures from the
    /// start of the drag rather than from the previous preview.
    /// </summary>
    double _StartHeight;
    double _StartRadius;
    Pnt _StartPosition;
    bool _IsScaling;
    MappedPrimitiveResizePreview _MappedResize;

    [AutoRegister]
    static internal void Register()
    {
        RegisterEditor<ConeEditor>();
    }

    #region Methods

    protected override void OnStart()
    {
        CreatePanel<ConePropertyPanel>(Entity);
    }

    protected override void OnToolsStart()
    {
        // When the controller reports this for the body, no handle is created and no shape event
        // is hooked.
        if (WorkspaceController.UsesModelSelectionColor(Entity?.Body))
        {
            return;
        }

        // Shape.ShapeChanged is static, so this subscription must be undone in OnToolsStop or the
        // static event keeps a reference to the editor.
        Shape.ShapeChanged += _Shape_ShapeChanged;
        _ShowAction();
    }

    protected override void OnToolsStop()
    {
        _IsScaling = false;
        _HudElements.Fill(null);
        _MappedResize = null;
        _ScaleAction = null;
        Shape.ShapeChanged -= _Shape_ShapeChanged;
    }

    private void _Shape_ShapeChanged(Shape shape)
    {
        if (shape == Entity)
        {
            _UpdateActions();
        }
    }

    private void _ShowAction()
    {
        if (Entity?.Body == null)
        {
            StopAllActions();
            _MappedResize = null;
            _ScaleAction = null;
            return;
        }
        // The handle is created once and reused; later calls only refit its box.
        if (_ScaleAction == null)
        {
            _ScaleAction = new Solid3DBoxAction(false, Entity.Body, true);
            _ScaleAction.Preview += _ScaleAction_Preview;
            _ScaleAction.Finished += _ScaleAction_Finished;
            StartAction(_ScaleAction);
        }
        _UpdateActions();
    }

    private void _UpdateActions()
    {
        if (_ScaleAction == null)
        {
            return;
        }
        // During a drag with a mapped preview the cone itself is unchanged, so only the preview is
        // refreshed and the box is not refit.
        if (_IsScaling && _MappedResize != null)
        {
            _MappedResize.Update(_ScaleAction);
            return;
        }

        if (!_IsScaling)
        {
            _StartHeight = Entity.Height;
            _StartRadius = Entity.Radius;
            _StartPosition = Entity.Body.Position;
        }
        // Local box around the cone: half-width R about the axis, from Z 0 up to the height. For
        // example, R 5 and height 10 give (-5,-5,0) to (5,5,10), and the body transformation
        // places the box in the world.
        Bnd_Box boxGeometry = new Bnd_Box(new Pnt(-Entity.Radius, -Entity.Radius, 0), new Pnt(Entity.Radius, Entity.Radius, Entity.Height));
        _ScaleAction.SetBoxGeometry(boxGeometry, Entity.Body.GetTransformation());
    }

    private void _ScaleAction_Preview(Solid3DBoxAction sender, Solid3DBoxAction.EventArgs args)
    {
        if (!_IsScaling)
        {
            // Tried only on the first preview of a drag; when TryCreate gives null, the cone is
            // edited directly.
            _MappedResize = MappedPrimitiveResizePreview.TryCreate(Entity);
        }
        _IsScaling = true;
        SetHintMessage("_" + Tr.T("Hud_ScaleManipCylinder"));

        double height = 0;
        double radius = 0;
        Pnt position = _StartPosition;
        var isScaleAroundCenter = args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Control);
        // Half the drag goes into the radius because the diameter spans both sides. Dragging by 4
        // with direction (1,0,0) gives a delta of 2, so radius 5 becomes 7, and the shift further
        // down keeps the opposite side in place. With Control the delta doubles to 4, and both
        // sides move by 4.
        var deltaRadius = args.DeltaSum * 0.5 * Math.Max(args.Direction.X.Abs(), args.Direction.Y.Abs());
        if (deltaRadius != 0)
        {
            if (isScaleAroundCenter)
            {
                deltaRadius *= 2;
            }
            radius = _StartRadius + deltaRadius;
            if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift))
            {
                radius = Maths.RoundToNearest(radius, WorkspaceController.Workspace.GridStep);
            }
            // A non-positive radius leaves the last preview as it is.
            if (radius <= 0)
            {
                return;
            }
            // Recomputed after grid rounding so the position shift matches the rounded radius;
            // rounding back to the start value skips this preview.
            deltaRadius = radius - _StartRadius;
            if (deltaRadius == 0)
            {
                return;
            }
        }
        var deltaHeight = args.DeltaSum * args.Direction.Z;
        if (deltaHeight != 0)
        {
            // For a positive start height, a handle whose direction has negative Z flips the
            // delta. For example, a drag of 3 on Z -1 gives -3, which is flipped to 3, so height
            // 10 becomes 13.
            _HeightDirection ??= _StartHeight > 0;
            if ((args.Direction.Z < 0) == _HeightDirection)
            {
                deltaHeight *= -1;
            }

            if (isScaleAroundCenter)
            {
                deltaHeight *= 2;
            }

            height = _StartHeight + deltaHeight;
            if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift))
            {
                height = Maths.RoundToNearest(height, WorkspaceController.Workspace.GridStep);
            }
            deltaHeight = height - _StartHeight;
            if (deltaHeight == 0)
            {
                return;
            }
        }       

        // Preview
        if (height != 0)
        {
            // With Control the body moves back by half the change so both ends move. For example,
            // a change of 6 shifts the position by -3 along the body's rotated Z axis.
            if (isScaleAroundCenter)
            {
                position.Translate(Dir.DZ.ToVec(deltaHeight * -0.5).Transformed(new Trsf(Entity.Body.Rotation)));
            }
            else if (args.Direction.Z < 0 == _HeightDirection)
            {
                // Dragging the low-Z handle moves the body by the whole change against its Z axis,
                // so the other end stays where it was.
                position.Translate(Dir.DZ.ToVec(-deltaHeight).Transformed(new Trsf(Entity.Body.Rotation)));
            }

            if (_MappedResize != null)
            {
                _MappedResize["Height"] = height;
            }
            else
            {
                Entity.Height = height;
            }
            if (_HudElements[1] == null)
            {
                _HudElements[1] = new LabelHudElement();
                Add(_HudElements[1]);
            }

            _HudElements[1]?.SetValue("Height: " + height.ToInvariantString("F2") + " mm");
        }          

        // Zero here means the drag did not touch the radius, since a changed radius has already
        // been checked to be positive.
        if (radius != 0)
        {
            if (_MappedResize != null)
            {
                _MappedResize["Radius"] = radius;
            }
            else
            {
                Entity.Radius = radius;
            }
            // Only the signs of the handle direction's X and Y are kept, so the position moves by
            // deltaRadius toward the dragged side, in the body's rotated frame.
            var direction = new Vec(Math.Sign(args.Direction.X), Math.Sign(args.Direction.Y), 0);
            if (direction != Vec.Zero && !isScaleAroundCenter)
            {
                position.Translate(direction.Scaled(deltaRadius)
                    .Transformed(new Trsf(Entity.Body.Rotation)));
            }

            if (_HudElements[0] == null)
            {
                _HudElements[0] = new LabelHudElement();
                Add(_HudElements[0]);
            }

            _HudElements[0]?.SetValue("Radius:  " + radius.ToInvariantString("F2") + " mm");
        }

        if (_MappedResize != null)
        {
            _MappedResize.Position = position;
            _MappedResize.Update(_ScaleAction);
        }
        else
        {
            Entity.Body.Position = position;
        }
    }

    private void _ScaleAction_Finished(Solid3DBoxAction sender, Solid3DBoxAction.EventArgs args)
    {
        // The field is cleared before Apply, so if a shape change is raised meanwhile,
        // _UpdateActions does not route it back into the mapped preview.
        var mapped = _MappedResize;
        _MappedResize = null;
        if (mapped != null)
        {
            mapped.Apply();
        }
        _IsScaling = false;
        // Changes are committed only for a drag whose accumulated delta is not zero.
        if (!args.DeltaSum.IsEqual(0, double.Epsilon))
        {
            CommitChanges();
        }

        _HudElements.ForEach(Remove);
        _HudElements.Fill(null);

        RemoveHintMessage();
        // With _IsScaling now false, this captures the new size and position as the next start
        // values and refits the handle.
        _UpdateActions();
        // Cleared so the next drag picks its height direction afresh.
        _HeightDirection = null;
    }

    #endregion Methods
}
