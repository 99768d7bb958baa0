/*
 * Lets the user resize a frustum in the viewport with a box manipulator and attaches a property
 * panel for it. When tools start, a Solid3DBoxAction is placed around the body, and its box is
 * rebuilt whenever the edited shape raises ShapeChanged. Each Preview event works out radii,
 * height and body position from the values captured at drag start plus the drag so far, and
 * updates HUD labels. Finished commits a non-zero drag, removes the labels and captures new start
 * values. OnToolsStop unhooks the shape listener.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using TELVIBEX.Common;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes;

/// <summary>
/// 圆台编辑器
/// </summary>
public sealed class FrustumEditor : Editor<Frustum>
{
    /// <summary>
    /// Label slots by index: 0 bottom radius, 1 top radius, 2 height; each is created the first
    /// time a drag changes that value.
    /// </summary>
    private LabelHudElement?[] _HudElements = new LabelHudElement?[3];
    private Solid3DBoxAction? _ScaleAction;
    /// <summary>
    /// Set on the first height change of a drag from the sign of the start height and reset to null
    /// in Finished, so the sign choice in Preview stays fixed for the whole drag.
    /// </summary>
    private bool? _HeightDirection;
    private double _StartHeight;
    private double _StartBottomRadius;
    private double _StartTopRadius;
    private Pnt _StartPosition;
    /// <summary>
    /// True from the first Preview until Finished; while set, _UpdateActions keeps the start
    /// values, so every preview is computed from the drag start and not from the previous preview.
    /// </summary>
    private bool _IsScaling;

    /// <inheritdoc/>
    protected override void OnStart()
    {
        CreatePanel<FrustumPropertyPanel>(Entity, PropertyPanelSortingKey.Shapes);
    }

    /// <inheritdoc/>
    protected override void OnToolsStart()
    {
        // When this check holds, neither the manipulator nor the shape listener is set up.
        if (WorkspaceController.UsesModelSelectionColor(Entity.Body))
        {
            return;
        }

        Shape.ShapeChanged += _Shape_ShapeChanged;
        _ShowAction();
    }

    /// <inheritdoc/>
    protected override void OnToolsStop()
    {
        _HudElements.Fill(null);
        _ScaleAction = null;
        Shape.ShapeChanged -= _Shape_ShapeChanged;
    }

    private void _Shape_ShapeChanged(Shape shape)
    {
        // ShapeChanged is raised for any shape, so only changes to the edited frustum rebuild the
        // box.
        if (ReferenceEquals(shape, Entity))
        {
            _UpdateActions();
        }
    }

    // 显示相关动作
    private void _ShowAction()
    {
        // Without a body there is nothing to manipulate, so running actions stop and the reference
        // is dropped; the next call creates a fresh action.
        if (Entity.Body == null)
        {
            StopAllActions();
            _ScaleAction = null;
            return;
        }

        // 缩放调整动作
        if (_ScaleAction == null)
        {
            _ScaleAction = new Solid3DBoxAction(false, Entity.Body);
            _ScaleAction.Preview += _ScaleAction_Preview;
            _ScaleAction.Finished += _ScaleAction_Finished;
            StartAction(_ScaleAction);
        }

        _UpdateActions();
    }

    // 更新动作几何
    private void _UpdateActions()
    {
        if (_ScaleAction == null)
        {
            return;
        }

        if (!_IsScaling)
        {
            // 记录初始大小
            _StartHeight = Entity.Height;
            _StartBottomRadius = Entity.BottomRadius;
            _StartTopRadius = Entity.TopRadius;
            _StartPosition = Entity.Body.Position;
        }

        // The box is square in XY with half-width equal to the larger radius and spans Z from 0 to
        // Height; e.g. radii 20 and 10, center (0,0) and height 30 give (-20,-20,0) to (20,20,30),
        // which the body transformation then places.
        var r = Math.Max(Entity.BottomRadius, Entity.TopRadius);
        var bb = new Bnd_Box(new Pnt(-r + Entity.CenterX, -r + Entity.CenterY, 0), new Pnt(r + Entity.CenterX, r + Entity.CenterY, Entity.Height));
        _ScaleAction.SetBoxGeometry(bb, Entity.Body.GetTransformation());
    }

    // 缩放动作预览事件
    private void _ScaleAction_Preview(Solid3DBoxAction sender, Solid3DBoxAction.EventArgs args)
    {
        _IsScaling = true;

        SetHintMessage(Tr.T("Hud_ScaleManipFrustum"));

        // Zero means this preview left the value unchanged; the blocks below apply only values
        // that were set.
        var height = 0d;
        var bottomRadius = 0d;
        var topRadius = 0d;
        var position = _StartPosition;
        // Shift doubles the change and keeps the center fixed instead of the opposite side.
        var altPressed = args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift);

        // Dragging one side face by d widens the 2r box by d, so the radius changes by d/2; e.g.
        // DeltaSum 10 along X gives 5.
        var deltaLength = args.DeltaSum * 0.5 * Math.Max(args.Direction.X.Abs(), args.Direction.Y.Abs());
        if (deltaLength != 0)
        {
            if (altPressed)
            {
                deltaLength *= 2;
            }

            bottomRadius = _StartBottomRadius + deltaLength;
            // The top radius grows by the start ratio so the taper is kept; e.g. radii 20/10 and
            // delta 5 give 25 and 12.5.
            topRadius = _StartTopRadius + deltaLength * (_StartTopRadius / _StartBottomRadius);

            // 锁定网格
            if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Control))
            {
                bottomRadius = Maths.RoundToNearest(bottomRadius, WorkspaceController.Workspace.GridStep);
                topRadius = Maths.RoundToNearest(topRadius, WorkspaceController.Workspace.GridStep);
            }

            // A non-positive bottom radius drops the whole preview, so the shape keeps the last
            // accepted preview, while the top radius is only clamped to 0.
            if (bottomRadius <= 0)
            {
                return; // 长度若是负的，则忽略
            }
            if (topRadius < 0)
            {
                topRadius = 0;
            }

            // Recomputed after grid rounding so the position shift below matches the radius
            // actually applied.
            deltaLength = bottomRadius - _StartBottomRadius;
            if (deltaLength == 0)
            {
                return; // 无变化
            }
        }

        var deltaHeight = args.DeltaSum * args.Direction.Z;
        if (deltaHeight != 0)
        {
            if (_HeightDirection == null)
            {
                _HeightDirection = _StartHeight > 0;
            }

            // E.g. start height 10 and a drag on the -Z face: _HeightDirection is true and Z is
            // negative, so the delta is negated.
            if (args.Direction.Z < 0 == _HeightDirection.Value)
            {
                deltaHeight *= -1;
            }

            if (altPressed)
            {
                deltaHeight *= 2;
            }

            height = _StartHeight + deltaHeight;

            // 锁定网格
            if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Control))
            {
                height = Maths.RoundToNearest(height, WorkspaceController.Workspace.GridStep);
            }

            deltaHeight = height - _StartHeight;
            if (deltaHeight == 0)
            {
                return; // 无变化
            }
        }

        if (height != 0)
        {
            if (altPressed)
            {
                // With Shift the body moves back half the height change along its local Z, so both
                // faces move equally; otherwise, for the face matched above, it moves by the full
                // change so the other face stays put.
                position.Translate(Dir.DZ.ToVec(deltaHeight * -0.5).Transformed(new Trsf(Entity.Body.Rotation)));
            }
            else if (args.Direction.Z < 0 == _HeightDirection!.Value)
            {
                position.Translate(Dir.DZ.ToVec(-deltaHeight).Transformed(new Trsf(Entity.Body.Rotation)));
            }

            // 设置高度
            Entity.Height = height;

            // 创建信息标注
            if (_HudElements[2] == null)
            {
                _HudElements[2] = new LabelHudElement();
                Add(_HudElements[2]!);
            }
            _HudElements[2]?.SetValue(Tr.T("Common_Height") + ": " + Entity.Height.ToInvariantString("F2") + " mm");
        }

        if (bottomRadius != 0)
        {
            // 设置半径
            Entity.BottomRadius = bottomRadius;
            Entity.TopRadius = topRadius;

            // 移动位置以便中心点固定
            var transMove = new Vec(Math.Sign(args.Direction.X), Math.Sign(args.Direction.Y), 0);
            if (transMove != Vec.Zero && !altPressed)
            {
                position.Translate(transMove.Scaled(deltaLength).Transformed(new Trsf(Entity.Body.Rotation)));
            }

            // 创建信息标注
            if (_HudElements[0] == null)
            {
                _HudElements[0] = new LabelHudElement();
                Add(_HudElements[0]!);
            }
            _HudElements[0]?.SetValue(Tr.T("Hud_BottomRadius") + ": " + Entity.BottomRadius.ToInvariantString("F2") + " mm");

            if (_HudElements[1] == null)
            {
                _HudElements[1] = new LabelHudElement();
                Add(_HudElements[1]!);
            }
            _HudElements[1]?.SetValue(Tr.T("Hud_TopRadius") + ": " + Entity.TopRadius.ToInvariantString("F2") + " mm");
        }

        // 设置 position
        Entity.Body.Position = position;
    }

    // 缩放动作完成事件
    private void _ScaleAction_Finished(Solid3DBoxAction sender, Solid3DBoxAction.EventArgs args)
    {
        // Cleared before _UpdateActions below so the final size becomes the next drag's start
        // values.
        _IsScaling = false;

        // A drag that ends where it started is not committed.
        if (!args.DeltaSum.IsEqual(0))
        {
            CommitChanges();
        }

        _HudElements.ForEach(Remove);
        _HudElements.Fill(null);

        RemoveHintMessage();

        _UpdateActions();
        _HeightDirection = null;
    }

    [AutoRegister]
    internal static void Register()
    {
        RegisterEditor<FrustumEditor>();
    }
}
