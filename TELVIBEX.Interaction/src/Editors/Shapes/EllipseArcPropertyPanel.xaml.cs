/*
 * Edits an elliptic arc's center, half-axis lengths, start and end angles and equal-radius flag as
 * a pending draft, and commits it together with the pose draft of the embedded body pane. User
 * edits go into the _Pending* fields and set bits in _EditedFields. _LoadPendingFromArc refreshes
 * the fields that are not flagged whenever the arc, its body pose, the workspace or the ruler unit
 * changes. Every apply path (Enter key, ApplyPendingChanges and the embedded pane's PreparedApply)
 * goes through TryPrepareObjectEdit. That method snapshots the boxes, the flags and the unit, and
 * builds an edit whose validity check compares all of them again along with the target identity,
 * layer lock and edit permission. Initialize must run before any of this, and Cleanup removes
 * every subscription it made.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Topology;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Interaction.Editors.Topology;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Presentation;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;
using Tr = TELVIBEX.Resources.Localization.Tr;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    /// <summary>
    /// ==================================================================================
    /// EllipseArcPropertyPanel - 椭圆弧属性修改面板
    /// </summary>
    /// <remarks>
    /// <para>椭圆弧由中心、长短半轴和起止角定义。</para>
    /// <para>眼下单位、坐标转换、拉伸边界和相等半径联动都属于同一组属性编辑状态机，
    /// 不能根据“文本框为空”这类隐含状态重新推断用户意图。</para>
    /// <para>面板只在该椭圆弧仍拥有同一个 Body 容器时读取或提交，
    /// 避免用户离开选择后把旧草稿写回已经变化的图形。</para>
    /// </remarks>
    public partial class EllipseArcPropertyPanel : PropertyPanel
    {
        #region 依赖字段

        /// <summary>
        /// Workspace whose ruler unit drives unit conversion. _UpdateWorkspaceSubscription replaces
        /// it and moves the PropertyChanged handler with it. It can be null, in which case no
        /// conversion happens.
        /// </summary>
        private Workspace _TargetWorkspace;
        /// <summary>
        /// True only while an ApplyScope is open. Arc and body change handlers ignore events during
        /// that time, so the commit's own updates do not reload the draft partway through.
        /// TryPrepareObjectEdit and ApplyArcDraft refuse to run while it is set.
        /// </summary>
        private bool _IsApplyingPendingChanges;
        /// <summary>
        /// Re-entry guard for _LoadPendingFromArc, since raising change notifications can loop back
        /// into it.
        /// </summary>
        private bool _InternalUpdate;
        /// <summary>
        /// Bits for the fields the user has changed since the last full reload. Fields that are not
        /// flagged are refreshed from the arc, and ValueOrNull submits them as null (no change)
        /// unless their box text differs.
        /// </summary>
        private EditedFields _EditedFields;
        /// <summary>
        /// Pending center and half-axis values, kept in display units (inches when the ruler is
        /// imperial).
        /// </summary>
        private double _PendingCenterXDisplay;
        private double _PendingCenterYDisplay;
        private double _PendingRadiusXDisplay;
        private double _PendingRadiusYDisplay;
        /// <summary>
        /// Pending angles, stored exactly as read from the arc, with no unit conversion.
        /// </summary>
        private double _PendingStartAngle;
        private double _PendingEndAngle;
        private bool _PendingEqualRadius;
        /// <summary>
        /// The context instance that was subscribed. Cleanup uses it so it unsubscribes from that
        /// same object even if InteractiveContext.Current has changed since.
        /// </summary>
        private InteractiveContext _SubscribedContext;

        #endregion

        #region 核心方法

        /// <summary>
        /// Builds a prepared edit without modifying anything. It returns false during an apply,
        /// when the embedded pane has no curve transform group, when the target is stale, when the
        /// layer is locked, when edit permission is missing, or when the pose draft cannot be
        /// captured.
        /// </summary>
        internal override bool TryPrepareObjectEdit(out PreparedPropertyPageEdit edit)
        {
            edit = null;
            EllipticArc arc = Arc;
            Body body = arc?.Body;
            Model owner = body?.Model;
            Workspace workspace = _TargetWorkspace;
            InteractiveContext context = InteractiveContext.Current;
            TransformablePropertyGroup group = EmbeddedBody?.CurveTransformGroup;
            if (_IsApplyingPendingChanges ||
                group is null ||
                !IsCurrentTarget(arc, body, owner, workspace, context, group) ||
                body.Layer?.IsLocked == true ||
                !UserAccessRuntime.HasPermission(UserPermission.Edit) ||
                !group.TryCaptureCurveDraft(out TransformablePropertyGroup.CurveTransformCapture transform))
                return false;

            // Snapshot of each box's text and value in a fixed order. The indices 0 to 5 passed to
            // ValueOrNull below must match this order.
            var inputs = new[]
            {
                ArcCenterX, ArcCenterY, ArcRadiusX, ArcRadiusY, ArcStartAngle, ArcEndAngle
            }.Select(control => new Input(control, control.Text, control.Value)).ToArray();
            // The flags, the equal-radius state and the unit are captured so that Current can
            // detect any change between preparing and applying.
            EditedFields fields = _EditedFields;
            bool equal = _PendingEqualRadius;
            Workspace.RulerUnits unit = workspace.RulerUnit;
            try
            {
                // ValueOrNull throws ArgumentException for an unparsable or non-finite box; the
                // catch below turns that into a false return.
                double? centerX = ValueOrNull(inputs, fields, 0, EditedFields.CenterX);
                double? centerY = ValueOrNull(inputs, fields, 1, EditedFields.CenterY);
                double? radiusX = ValueOrNull(inputs, fields, 2, EditedFields.RadiusX);
                // When equal radius is pending, the Y half-axis is passed as null and only the X
                // value drives both axes. The equal flag itself is passed only when the user
                // toggled it, and as null otherwise.
                var inspector = new ArcInspectorDraft(
                    radiusX,
                    equal ? null : ValueOrNull(inputs, fields, 3, EditedFields.RadiusY),
                    ValueOrNull(inputs, fields, 4, EditedFields.StartAngle, false),
                    ValueOrNull(inputs, fields, 5, EditedFields.EndAngle, false),
                    (fields & EditedFields.EqualRadius) != 0 ? equal : null);
                // The center goes to the pose transform parts, while the shape values travel in
                // the inspector draft.
                var parts = transform.PrepareParts(owner, centerX: centerX, centerY: centerY, arcInspector: inspector);
                // True only if nothing changed since the snapshot. For example, typing in a box
                // after preparation changes its Text, so that Input's IsCurrent fails.
                bool InputsCurrent() =>
                    _EditedFields == fields &&
                    _PendingEqualRadius == equal &&
                    inputs.All(input => input.IsCurrent);
                // Full staleness check; the prepared edit re-runs it before it applies.
                bool Current() =>
                    IsCurrentTarget(arc, body, owner, workspace, context, group) &&
                    workspace.RulerUnit == unit &&
                    transform.IsCurrent &&
                    InputsCurrent() &&
                    body.Layer?.IsLocked != true &&
                    UserAccessRuntime.HasPermission(UserPermission.Edit);
                // Rejects right away if something changed while the parts were being prepared.
                if (!Current())
                    return false;
                // The edit receives Current as its validity check, a factory for an ApplyScope
                // that opens the transform scope and sets the applying flag, and a completion
                // callback.
                edit = new PreparedPropertyPageEdit(this, owner, parts, Current, () => new ApplyScope(this, transform),
                    () =>
                    {
                        // After the apply, nothing is done if the target has changed.
                        if (!IsCurrentTarget(arc, body, owner, workspace, context, group))
                            return;
                        // Otherwise the pose draft is accepted.
                        transform.Accept();
                        // The pending values are fully reloaded only if the boxes are unchanged,
                        // so input typed during the apply is kept.
                        if (!InputsCurrent())
                            return;
                        _LoadPendingFromArc();
                        RaiseEndCoordinates();
                    });
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns an apply-all state for this panel against the given owner model. It is blocked
        /// with a resource key when the arc is neither a direct nor a selected child, when the
        /// remaining pose draft cannot be captured (the reason is passed along), or when the edit
        /// cannot be prepared or belongs to a different model.
        /// </summary>
        internal PropertyPageApplyAllState CaptureApplyAll(Model owner)
        {
            if (EmbeddedBody?.CurveTransformGroup is not { } group ||
                !PropertyPageApplyAllState.IsDirectOrSelectedChild(Arc))
                return PropertyPageApplyAllState.Blocked(this, "PropertyApplyAll_UnsupportedProxy", null);
            if (!group.TryCaptureApplyAllCurveRemainder(out TransformablePropertyGroup.ApplyAllCleanTransform remainder,
                    out string reason))
                return PropertyPageApplyAllState.Blocked(this, "PropertyApplyAll_UnsupportedDraft", reason);
            if (!TryPrepareObjectEdit(out PreparedPropertyPageEdit edit) || edit.Owner != owner)
                return PropertyPageApplyAllState.Blocked(this, "PropertyApplyAll_Invalid", null);
            // The ready state also depends on the captured pose remainder still being current.
            return PropertyPageApplyAllState.Ready(edit, () => remainder.IsCurrent, this, EmbeddedBody, group);
        }

        /// <summary>
        /// Prepares the draft and applies it immediately, reporting failures as status warnings. It
        /// returns Applied only when Apply returns without throwing.
        /// </summary>
        private PreparedBodyApplyResult ApplyArcDraft()
        {
            if (_IsApplyingPendingChanges || Arc == null)
                return PreparedBodyApplyResult.Rejected;
            try
            {
                // Preparation can fail because of stale state or an invalid box; both cases get
                // the same warning.
                if (!TryPrepareObjectEdit(out PreparedPropertyPageEdit edit))
                {
                    Messages.Warning(Tr.T("PropertyApplyAll_Invalid"));
                    return PreparedBodyApplyResult.Rejected;
                }
                // Apply takes a collection; this path passes a single edit.
                PreparedPropertyPageEdit.Apply([edit]);
                return PreparedBodyApplyResult.Applied;
            }
            catch (OperationCanceledException)
            {
                // A cancelled apply is rejected silently, with no message.
                return PreparedBodyApplyResult.Rejected;
            }
            catch (Core.Auxiliary.SurfaceMappingException exc)
            {
                // The full exception text goes to diagnostics, and a display form of the message
                // goes to the user.
                OperatorErrorText.RecordDiagnostic(exc.ToString());
                Messages.Warning(OperatorErrorText.ForDisplay(exc.Message));
            }
            catch (CylinderProjectionValidationException exc)
            {
                // 保留技术诊断，状态栏只展示面向用户的提示。
                OperatorErrorText.RecordDiagnostic(exc.ToString());
                Messages.Warning(exc.UserMessage);
            }
            catch (ArgumentException exc)
            {
                // Bad argument values are reported as invalid input, while invalid-operation
                // failures below are reported as stale state.
                OperatorErrorText.RecordDiagnostic(exc.ToString());
                Messages.Warning(Tr.T("PropertyApplyAll_Invalid"));
            }
            catch (InvalidOperationException exc)
            {
                OperatorErrorText.RecordDiagnostic(exc.ToString());
                Messages.Warning(Tr.T("PropertyApplyAll_Stale"));
            }
            return PreparedBodyApplyResult.Rejected;
        }

        /// <summary>
        /// 当前绑定椭圆弧图形。
        /// </summary>
        public EllipticArc Arc { get; private set; }

        /// <summary>
        /// 当前尺寸单位标签。
        /// </summary>
        public string LengthUnitLabel
        {
            get
            {
                // The label follows the same imperial test as _ToDisplayUnits, so it matches the
                // numbers it sits beside.
                return _TargetWorkspace?.RulerUnit == Workspace.RulerUnits.Imperial ? Tr.T("Common_Inch") : Tr.T("Common_Millimeter");
            }
        }

        /// <summary>
        /// 中心点 X 坐标（以当前工作区单位显示）。
        /// </summary>
        public double CenterXDisplay
        {
            get { return _PendingCenterXDisplay; }
            set
            {
                // Changes within 1E-10 are ignored, so a binding that echoes the same value back
                // does not flag the field as edited.
                if (Math.Abs(_PendingCenterXDisplay - value) <= 1E-10) return;
                _PendingCenterXDisplay = value;
                _EditedFields |= EditedFields.CenterX;
                RaisePropertyChanged(nameof(CenterXDisplay));
            }
        }

        /// <summary>
        /// 中心点 Y 坐标（以当前工作区单位显示）。
        /// </summary>
        public double CenterYDisplay
        {
            get { return _PendingCenterYDisplay; }
            set
            {
                if (Math.Abs(_PendingCenterYDisplay - value) <= 1E-10) return;
                _PendingCenterYDisplay = value;
                _EditedFields |= EditedFields.CenterY;
                RaisePropertyChanged(nameof(CenterYDisplay));
            }
        }

        /// <summary>
        /// X 方向半轴长度（以当前工作区单位显示）。
        /// </summary>
        public double RadiusXDisplay
        {
            get { return _PendingRadiusXDisplay; }
            set
            {
                // With equal radius on, changing X from 10 to 12 flags both axes and copies 12
                // into RadiusYDisplay, raising notifications for both.
                if (Math.Abs(_PendingRadiusXDisplay - value) <= 1E-10) return;
                _PendingRadiusXDisplay = value;
                _EditedFields |= EditedFields.RadiusX;
                // 相等半径状态是半轴编辑意图的一部分；把镜像的半轴作为一次草稿提交，
                // 避免先调 X 再核对 Y 时提交链把另一半轴覆盖回旧值。
                if (_PendingEqualRadius)
                    _EditedFields |= EditedFields.RadiusY;
                if (_PendingEqualRadius && Math.Abs(_PendingRadiusYDisplay - value) > 1E-10)
                {
                    _PendingRadiusYDisplay = value;
                    RaisePropertyChanged(nameof(RadiusYDisplay));
                }
                RaisePropertyChanged(nameof(RadiusXDisplay));
            }
        }

        /// <summary>
        /// Y 方向半轴长度（以当前工作区单位显示）。
        /// </summary>
        public double RadiusYDisplay
        {
            get { return _PendingRadiusYDisplay; }
            set
            {
                // Mirrors the X setter: with equal radius on, a Y edit is copied into X and flags
                // both axes.
                if (Math.Abs(_PendingRadiusYDisplay - value) <= 1E-10) return;
                _PendingRadiusYDisplay = value;
                _EditedFields |= EditedFields.RadiusY;
                // 同上：镜像半轴的用户值在点击“应用”前是一份完整草稿。
                if (_PendingEqualRadius)
                    _EditedFields |= EditedFields.RadiusX;
                if (_PendingEqualRadius && Math.Abs(_PendingRadiusXDisplay - value) > 1E-10)
                {
                    _PendingRadiusXDisplay = value;
                    RaisePropertyChanged(nameof(RadiusXDisplay));
                }
                RaisePropertyChanged(nameof(RadiusYDisplay));
            }
        }

        /// <summary>
        /// 起点 X 坐标（只读，根据角度计算）。
        /// </summary>
        public double StartXDisplay
        {
            // The start and end coordinates are read from the arc and the curve draft, not from
            // the pending fields, so they show the committed geometry under the current pose
            // draft.
            get { return WorldCoordinate(Arc?.StartPoint, true); }
        }

        /// <summary>
        /// 起点 Y 坐标（只读，根据角度计算）。
        /// </summary>
        public double StartYDisplay
        {
            get { return WorldCoordinate(Arc?.StartPoint, false); }
        }

        /// <summary>
        /// 终点 X 坐标（只读，根据角度计算）。
        /// </summary>
        public double EndXDisplay
        {
            get { return WorldCoordinate(Arc?.EndPoint, true); }
        }

        /// <summary>
        /// 终点 Y 坐标（只读，根据角度计算）。
        /// </summary>
        public double EndYDisplay
        {
            get { return WorldCoordinate(Arc?.EndPoint, false); }
        }

        /// <summary>
        /// 起始角度（弧度）。
        /// </summary>
        public double StartAngleDisplay
        {
            get { return _PendingStartAngle; }
            set
            {
                // Angles use the same 1E-10 tolerance but no unit conversion.
                if (Math.Abs(_PendingStartAngle - value) <= 1E-10) return;
                _PendingStartAngle = value;
                _EditedFields |= EditedFields.StartAngle;
                RaisePropertyChanged(nameof(StartAngleDisplay));
            }
        }

        /// <summary>
        /// 终止角度（弧度）。
        /// </summary>
        public double EndAngleDisplay
        {
            get { return _PendingEndAngle; }
            set
            {
                if (Math.Abs(_PendingEndAngle - value) <= 1E-10) return;
                _PendingEndAngle = value;
                _EditedFields |= EditedFields.EndAngle;
                RaisePropertyChanged(nameof(EndAngleDisplay));
            }
        }

        /// <summary>
        /// 是否相等半径。
        /// </summary>
        public bool EqualRadiusPending
        {
            get { return _PendingEqualRadius; }
            set
            {
                // Turning equal radius on flags both axes and copies X into Y; for example, X 10
                // and Y 6 both become 10. Turning it off flags only EqualRadius and leaves the Y
                // value as it is, now editable.
                if (_PendingEqualRadius == value) return;
                _PendingEqualRadius = value;
                _EditedFields |= EditedFields.EqualRadius;
                // 从可独立编辑切回相等半径时，用户改过的那根轴可能是镜像轴。
                // 同时提交两根轴，确保 _LoadPendingFromArc 不会把用户刚点击的轴读回旧值。
                if (_PendingEqualRadius)
                    _EditedFields |= EditedFields.RadiusX | EditedFields.RadiusY;
                if (_PendingEqualRadius && Math.Abs(_PendingRadiusYDisplay - _PendingRadiusXDisplay) > 1E-10)
                {
                    _PendingRadiusYDisplay = _PendingRadiusXDisplay;
                    RaisePropertyChanged(nameof(RadiusYDisplay));
                }
                RaisePropertyChanged(nameof(EqualRadiusPending));
                // Raised so the binding that enables the Y box follows the flag.
                RaisePropertyChanged(nameof(IsRadiusYEditable));
            }
        }

        /// <summary>
        /// Y 轴半径是否可编辑（相等半径未选中时才可编辑）。
        /// </summary>
        public bool IsRadiusYEditable
        {
            get
            {
                return !_PendingEqualRadius;
            }
        }

        #endregion

        #region 初始化

        /// <summary>
        /// Order matters here. Subscriptions and _TargetWorkspace come first, InitializeComponent
        /// creates the named boxes and EmbeddedBody, and the embedded pane is wired before the
        /// first load reads draft points.
        /// </summary>
        public override void Initialize(BaseObject instance)
        {
            Arc = instance as EllipticArc;
            if (Arc != null)
                Arc.PropertyChanged += new PropertyChangedEventHandler(_Arc_PropertyChanged);

            var context = InteractiveContext.Current;
            _SubscribedContext = context;
            if (context != null)
                context.PropertyChanged += new PropertyChangedEventHandler(_Context_PropertyChanged);

            _UpdateWorkspaceSubscription();

            InitializeComponent();
            // handledEventsToo is true, so Enter still reaches _KeyDown after a text box has
            // handled it.
            this.AddHandler(Keyboard.KeyDownEvent, new KeyEventHandler(_KeyDown), true);

            // 内嵌姿态 Pane 绑定同一个 Body 容器，弧参数与容器姿态通过同一份曲线草稿提交。
            if (Arc?.Body != null)
            {
                EmbeddedBody.Initialize(Arc.Body);
                // The curve draft is bound to the workspace that is current at this point.
                EmbeddedBody.CurveTransformGroup.EnableCurveDraft(Arc.Body, Arc, _TargetWorkspace);
                // The embedded pane's own apply goes through ApplyArcDraft, so arc and pose are
                // committed together.
                EmbeddedBody.PreparedApply = ApplyArcDraft;
                Arc.Body.PropertyChanged += _BodyPoseChanged;
            }

            // Full load: this clears the edited flags.
            _LoadPendingFromArc();
            this.RemoveSiblingPanelOfType<BodyPropertyPanel>();
        }

        /// <summary>
        /// Detaches the body handler before Arc is cleared, because the body is reached through
        /// Arc.
        /// </summary>
        public override void Cleanup()
        {
            if (Arc?.Body != null)
                Arc.Body.PropertyChanged -= _BodyPoseChanged;
            if (EmbeddedBody is not null)
            {
                EmbeddedBody.PreparedApply = null;
                EmbeddedBody.CurveTransformGroup.DisableCurveDraft();
            }
            EmbeddedBody?.Cleanup();

            // A new delegate still removes the handler, because delegate equality compares target
            // and method.
            this.RemoveHandler(Keyboard.KeyDownEvent, new KeyEventHandler(_KeyDown));

            if (Arc != null)
                Arc.PropertyChanged -= new PropertyChangedEventHandler(_Arc_PropertyChanged);

            Arc = null;

            // Unsubscribes from the stored instance, not from InteractiveContext.Current.
            var context = _SubscribedContext;
            _SubscribedContext = null;
            if (context != null)
                context.PropertyChanged -= new PropertyChangedEventHandler(_Context_PropertyChanged);

            if (_TargetWorkspace != null)
                _TargetWorkspace.PropertyChanged -= new PropertyChangedEventHandler(_Workspace_PropertyChanged);

            _TargetWorkspace = null;
        }

        /// <summary>
        /// Handles an arc changed from outside. Fields the user edited are kept and the rest are
        /// reloaded. The switch then raises the readouts that depend on each property, including
        /// the derived start and end coordinates.
        /// </summary>
        private void _Arc_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_IsApplyingPendingChanges) return;

            _LoadPendingFromArc(preserveEdited: true);

            switch (e.PropertyName)
            {
                case nameof(EllipticArc.CenterX):
                    RaisePropertyChanged(nameof(CenterXDisplay));
                    RaisePropertyChanged(nameof(StartXDisplay));
                    RaisePropertyChanged(nameof(StartYDisplay));
                    RaisePropertyChanged(nameof(EndXDisplay));
                    RaisePropertyChanged(nameof(EndYDisplay));
                    break;
                case nameof(EllipticArc.CenterY):
                    RaisePropertyChanged(nameof(CenterYDisplay));
                    RaisePropertyChanged(nameof(StartXDisplay));
                    RaisePropertyChanged(nameof(StartYDisplay));
                    RaisePropertyChanged(nameof(EndXDisplay));
                    RaisePropertyChanged(nameof(EndYDisplay));
                    break;
                case nameof(EllipticArc.RadiusX):
                    RaisePropertyChanged(nameof(RadiusXDisplay));
                    RaisePropertyChanged(nameof(StartXDisplay));
                    RaisePropertyChanged(nameof(StartYDisplay));
                    RaisePropertyChanged(nameof(EndXDisplay));
                    RaisePropertyChanged(nameof(EndYDisplay));
                    break;
                case nameof(EllipticArc.RadiusY):
                    RaisePropertyChanged(nameof(RadiusYDisplay));
                    RaisePropertyChanged(nameof(StartXDisplay));
                    RaisePropertyChanged(nameof(StartYDisplay));
                    RaisePropertyChanged(nameof(EndXDisplay));
                    RaisePropertyChanged(nameof(EndYDisplay));
                    break;
                case nameof(EllipticArc.EqualRadius):
                    RaisePropertyChanged(nameof(EqualRadiusPending));
                    RaisePropertyChanged(nameof(IsRadiusYEditable));
                    break;
                case nameof(EllipticArc.StartAngle):
                case nameof(EllipticArc.EndAngle):
                    RaisePropertyChanged(nameof(StartAngleDisplay));
                    RaisePropertyChanged(nameof(EndAngleDisplay));
                    RaiseEndCoordinates();
                    break;
                // These properties do not change any editable field; they only move the start and
                // end points.
                case nameof(EllipticArc.IsClockwise):
                case nameof(EllipticArc.SkewAngleY):
                case nameof(EllipticArc.Rotation):
                case nameof(EllipticArc.SkewAngle):
                    RaiseEndCoordinates();
                    break;
            }
        }

        #endregion

        #region 上下文和尺寸单位

        /// <summary>
        /// When the workspace changes, the subscription moves to the new workspace and everything
        /// unit-dependent is refreshed.
        /// </summary>
        private void _Context_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(InteractiveContext.Workspace))
            {
                _UpdateWorkspaceSubscription();
                _RaiseLengthRelatedPropertiesChanged();
            }
        }

        private void _Workspace_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Workspace.RulerUnit))
                _RaiseLengthRelatedPropertiesChanged();
        }

        private void _UpdateWorkspaceSubscription(Workspace newWorkspace = null)
        {
            // Detaches from the old workspace first. The new one can be null, which leaves the
            // panel with no subscription and no conversion.
            if (_TargetWorkspace != null)
                _TargetWorkspace.PropertyChanged -= new PropertyChangedEventHandler(_Workspace_PropertyChanged);

            _TargetWorkspace = newWorkspace ?? InteractiveContext.Current?.Workspace;
            if (_TargetWorkspace != null)
                _TargetWorkspace.PropertyChanged += new PropertyChangedEventHandler(_Workspace_PropertyChanged);
        }

        /// <summary>
        /// Uses a full reload that clears the edited flags, because pending lengths held in the old
        /// unit would be wrong in the new one.
        /// </summary>
        private void _RaiseLengthRelatedPropertiesChanged()
        {
            RaisePropertyChanged(nameof(LengthUnitLabel));
            _LoadPendingFromArc();
            RaisePropertyChanged(nameof(StartXDisplay));
            RaisePropertyChanged(nameof(StartYDisplay));
            RaisePropertyChanged(nameof(EndXDisplay));
            RaisePropertyChanged(nameof(EndYDisplay));
        }

        #endregion

        #region 事件处理

        public override void ApplyPendingChanges()
        {
            ApplyArcDraft();
        }

        /// <summary>
        /// Enter anywhere in the panel applies the draft and marks the key handled, except when the
        /// key comes from a button.
        /// </summary>
        private void _KeyDown(object sender, KeyEventArgs e)
        {
            // 按钮上的 Enter 交给按钮自身处理。
            if (e.Key != Key.Enter || e.OriginalSource is ButtonBase) return;
            ApplyArcDraft();
            e.Handled = true;
        }

        #endregion

        #region 私有方法

        /// <summary>
        /// 将椭圆弧的局部坐标转换为同一点通过容器姿态外层变换后的工作区单位坐标。
        /// </summary>
        private double WorldCoordinate(Pnt2d? local, bool horizontal)
        {
            // Returns 0 when there is no arc or no point.
            if (Arc == null || !local.HasValue) return 0;
            Pnt2d inspectorPoint = Arc.InspectorPoint(local.Value);
            // Prefers the point as the curve draft reports it. Otherwise it falls back to the
            // body's transformation, or identity when there is no body. For example, a world X of
            // 50.8 displays as 2 under the imperial ruler.
            if (EmbeddedBody?.CurveTransformGroup?.TryReadCurveDraftPoint(inspectorPoint, out double x, out double y) == true)
                return _ToDisplayUnits(horizontal ? x : y);

            Pnt world = new Pnt(inspectorPoint.X, inspectorPoint.Y, 0)
                .Transformed(Arc.Body?.GetTransformation() ?? Trsf.Identity);
            return _ToDisplayUnits(horizontal ? world.X : world.Y);
        }

        private void _BodyPoseChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only position, rotation and shape changes affect displayed coordinates; other body
            // properties are ignored.
            if (_IsApplyingPendingChanges || e.PropertyName is not (nameof(Body.Position) or nameof(Body.Rotation) or nameof(Body.Shape)))
                return;
            _LoadPendingFromArc(preserveEdited: true);
            RaiseEndCoordinates();
        }

        private void RaiseEndCoordinates()
        {
            RaisePropertyChanged(nameof(StartXDisplay));
            RaisePropertyChanged(nameof(StartYDisplay));
            RaisePropertyChanged(nameof(EndXDisplay));
            RaisePropertyChanged(nameof(EndYDisplay));
        }

        private void _LoadPendingFromArc(bool preserveEdited = false)
        {
            // Returns when there is no arc or when called re-entrantly.
            if (Arc == null || _InternalUpdate) return;
            _InternalUpdate = true;
            try
            {
                // 图形可能被画布拖拽或另一个属性命令更新。用户正在输入时只保留显式编辑的字段，
                // 避免另一个字段的回传覆盖草稿；选择切换时再完整同步新图形。
                if (!preserveEdited)
                    _EditedFields = EditedFields.None;

                // The center is shown in posed workspace coordinates through WorldCoordinate,
                // while the radii get only unit conversion.
                if ((_EditedFields & EditedFields.CenterX) == 0)
                    _PendingCenterXDisplay = WorldCoordinate(Arc.Center, true);
                if ((_EditedFields & EditedFields.CenterY) == 0)
                    _PendingCenterYDisplay = WorldCoordinate(Arc.Center, false);
                if ((_EditedFields & EditedFields.RadiusX) == 0)
                    _PendingRadiusXDisplay = _ToDisplayUnits(Arc.RadiusX);
                if ((_EditedFields & EditedFields.RadiusY) == 0)
                    _PendingRadiusYDisplay = _ToDisplayUnits(Arc.RadiusY);
                if ((_EditedFields & EditedFields.StartAngle) == 0)
                    _PendingStartAngle = Arc.StartAngle;
                if ((_EditedFields & EditedFields.EndAngle) == 0)
                    _PendingEndAngle = Arc.EndAngle;
                if ((_EditedFields & EditedFields.EqualRadius) == 0)
                    _PendingEqualRadius = Arc.EqualRadius;
            }
            finally
            {
                _InternalUpdate = false;
            }
            // Notifications are raised after the guard is released, for every field, including
            // those kept because they were flagged.
            RaisePropertyChanged(nameof(CenterXDisplay));
            RaisePropertyChanged(nameof(CenterYDisplay));
            RaisePropertyChanged(nameof(RadiusXDisplay));
            RaisePropertyChanged(nameof(RadiusYDisplay));
            RaisePropertyChanged(nameof(StartAngleDisplay));
            RaisePropertyChanged(nameof(EndAngleDisplay));
            RaisePropertyChanged(nameof(EqualRadiusPending));
            RaisePropertyChanged(nameof(IsRadiusYEditable));
        }

        private double _ToDisplayUnits(double mmValue)
        {
            // Imperial divides by 25.4, so 25.4 becomes 1. Any other unit, or no workspace, passes
            // the value through unchanged.
            return _TargetWorkspace?.RulerUnit == Workspace.RulerUnits.Imperial ? mmValue / 25.4 : mmValue;
        }

        private double _FromDisplayUnits(double displayValue)
        {
            // Exact inverse of _ToDisplayUnits; for example, 2 becomes 50.8 under the imperial
            // ruler.
            return _TargetWorkspace?.RulerUnit == Workspace.RulerUnits.Imperial ? displayValue * 25.4 : displayValue;
        }
        #endregion

        #region 内部成员

        /// <summary>
        /// Snapshot of one box. IsCurrent compares the text exactly and the value with Equals, so a
        /// NaN value still matches a NaN snapshot.
        /// </summary>
        private sealed record Input(ValueEditBox Control, string Text, double Value)
        {
            internal bool IsCurrent => Control.Text == Text && Control.Value.Equals(Value);
        }

        /// <summary>
        /// Each member is a distinct bit, so several fields combine with | and are tested with
        /// &amp;.
        /// </summary>
        [Flags]
        private enum EditedFields
        {
            None = 0,
            CenterX = 1,
            CenterY = 2,
            RadiusX = 4,
            RadiusY = 8,
            StartAngle = 16,
            EndAngle = 32,
            EqualRadius = 64
        }

        private bool IsCurrentTarget(EllipticArc arc, Body body, Model owner, Workspace workspace, InteractiveContext context,
            TransformablePropertyGroup group)
        {
            // True only when every captured object is non-null and still the one the panel, arc,
            // body, model and context point to. The FindInstance check confirms the arc is still
            // in the model, and the context must be the same instance as the current one.
            return arc != null &&
                body != null &&
                owner != null &&
                workspace != null &&
                Arc == arc &&
                arc.Body == body &&
                body.Model == owner &&
                arc.OwnerDocument == owner &&
                owner.FindInstance(arc.Guid) == arc &&
                ReferenceEquals(InteractiveContext.Current, context) &&
                context?.Document == owner &&
                context?.Workspace == workspace &&
                EmbeddedBody?.CurveTransformGroup == group &&
                PropertyPageApplyAllState.IsDirectOrSelectedChild(arc);
        }

        /// <summary>
        /// Throws for an unparsable or non-finite pending value. It returns null when the field is
        /// not flagged and the parsed pending value equals the box's committed value, meaning leave
        /// it unchanged.
        /// </summary>
        private double? ValueOrNull(Input[] inputs, EditedFields fields, int index, EditedFields field, bool isLength = true)
        {
            var input = inputs[index];
            if (!input.Control.TryGetPendingValue(out double value) || !double.IsFinite(value))
                throw new ArgumentException("The arc field contains an invalid number.");
            if ((fields & field) == 0 && value.Equals(input.Value))
                return null;
            // Lengths are converted back from display units; angles (isLength false) are returned
            // as they are.
            return isLength ? _FromDisplayUnits(value) : value;
        }

        /// <summary>
        /// 椭圆弧属性应用范围。
        /// </summary>
        private sealed class ApplyScope : IDisposable
        {
            /// <summary>
            /// Scope that opens the pose transform scope before setting the applying flag.
            /// </summary>
            private readonly EllipseArcPropertyPanel _Page;
            private readonly IDisposable _TransformScope;
            internal ApplyScope(EllipseArcPropertyPanel page, TransformablePropertyGroup.CurveTransformCapture transform)
            {
                _Page = page;
                _TransformScope = transform.Begin();
                page._IsApplyingPendingChanges = true;
            }

            public void Dispose()
            {
                // Dispose clears the applying flag even when disposing the transform scope throws.
                try { _TransformScope.Dispose(); }
                finally { _Page._IsApplyingPendingChanges = false; }
            }
        }
        #endregion
    }
}
