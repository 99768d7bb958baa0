/*
 * Edits a text object drawn inside a rectangular frame. It shows the four margins in the
 * workspace's ruler unit (inch or millimetre) and converts them to millimetres when writing back,
 * and it hosts an embedded body panel and an embedded text-content panel. Initialize wires up the
 * model, context and workspace subscriptions and routes the body panel's apply through
 * TryApplyRectangleDraft, and Cleanup detaches them again. Applying builds a draft from the margin
 * boxes and the frame checkbox, together with a check that everything captured is still unchanged,
 * and hands both to EmbeddedTextContent. CaptureApplyAll reuses the same draft to report Ready or
 * Blocked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Topology;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Interaction.Editors.Topology;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;


namespace TELVIBEX.Interaction.Editors.Shapes
{
    /// <summary>
    /// 矩形文字属性面板
    /// 继承自 PropertyPanel，适用于带矩形边框的文字对象
    /// </summary>
    public partial class RectangleTextPropertyPanel : PropertyPanel
    {
        /// <summary>
        /// Chooses the display unit; when it is null, margins are shown and read as millimetres.
        /// Only _UpdateWorkspaceSubscription and Cleanup change it.
        /// </summary>
        private Workspace? _TargetWorkspace = null;

        internal override bool TryPrepareObjectEdit(out PreparedPropertyPageEdit? edit) =>
            TryPrepareRectangleDraft(out edit, out _);

        /// <summary>
        /// Builds the rectangle-text edit without applying it. On any failure it returns false with
        /// a localized message and edit left null.
        /// </summary>
        private bool TryPrepareRectangleDraft(out PreparedPropertyPageEdit? edit, out string? failure)
        {
            edit = null;
            var text = RectangleText;
            var workspace = _TargetWorkspace;
            var unit = workspace?.RulerUnit;
            var owner = text?.Body?.Model;
            var transform = EmbeddedBody?.CurveTransformGroup;
            // A missing text, owner model or transform group, or a text that is no longer the
            // direct or selected child, is reported as stale.
            if (text == null || owner == null || transform == null ||
                !PropertyPageApplyAllState.IsDirectOrSelectedChild(text))
            {
                failure = Tr.T("PropertyApplyAll_Stale");
                return false;
            }
            // The curve-transform remainder must be capturable first; when it is not, dependency
            // names the field whose pending edit blocks it, or is null when no such field applies.
            if (!transform.TryCaptureApplyAllCurveRemainder(out var remainder, out var dependency))
            {
                failure = dependency == null
                    ? Tr.T("Text_ApplyTransformUnavailable")
                    : Tr.F("Text_ApplyPendingTransform", Tr.T(
                        "PropertyApplyAll_Field_" + dependency));
                return false;
            }
            // Holds only the fields to change. A margin is added only when its box does not yield
            // a clean number, and ShowRect only when it differs from the model.
            var set = new Dictionary<TextDataField, object?>();
            (TextDataField Field, ValueEditBox Input, string Label)[] box =
            [
                (TextDataField.MarginTop, MarginTopInput, "RectTxt_Top"),
                (TextDataField.MarginLeft, MarginLeftInput, "RectTxt_Left"),
                (TextDataField.MarginBottom, MarginBottomInput, "RectTxt_Bottom"),
                (TextDataField.MarginRight, MarginRightInput, "RectTxt_Right")
            ];
            var guards = new List<Func<bool>>();
            // Snapshots each box's text, value, precision and binding dirty flag before deciding
            // anything, so the matching guard can detect later edits to that box.
            foreach (var (field, input, label) in box)
            {
                var raw = input.Text;
                var displayed = input.Value;
                var precision = input.Precision;
                var dirty = input.GetBindingExpression(ValueEditBox.ValueProperty)?.IsDirty == true;
                // Falls back to the typed pending value, which is converted to millimetres: 2
                // typed under inch units becomes 50.8. A missing or non-finite value fails with
                // that margin's label.
                if (!ApplyAllCleanNumber.TryCapture(input, displayed, out var number))
                {
                    if (!input.TryGetPendingValue(out var pending) || !double.IsFinite(pending))
                    {
                        failure = Tr.F("Text_ApplyMarginInvalid", Tr.T(label));
                        return false;
                    }
                    set[field] = _FromDisplayUnits(pending);
                }
                // Returns true only while this box's text, value, precision and dirty flag all
                // equal the snapshot. The last test compares (IsDirty == true) against the
                // captured flag.
                guards.Add(() =>
                    input.Text == raw && input.Value.Equals(displayed) && input.Precision == precision &&
                    input.GetBindingExpression(ValueEditBox.ValueProperty)?.IsDirty == true == dirty);
            }
            // IsChecked is three-state, and an indeterminate checkbox blocks the draft.
            var show = ShowRectInput.IsChecked;
            if (show == null)
            {
                failure = Tr.T("Text_ApplyFrameVisibility");
                return false;
            }
            if (show.Value != text.ShowRect) set[TextDataField.ShowRect] = show.Value;
            // The lambda reports whether the text, its owner model, the workspace, the ruler unit,
            // the checkbox, the transform remainder and every margin box still match what was
            // captured here.
            return EmbeddedTextContent.TryPrepareRectangleText(this, EmbeddedBody, set,
                () => ReferenceEquals(RectangleText, text) &&
                    ReferenceEquals(text.Body?.Model, owner) &&
                    ReferenceEquals(_TargetWorkspace, workspace) &&
                    (workspace?.RulerUnit ?? null) == unit &&
                    ShowRectInput.IsChecked == show && remainder.IsCurrent &&
                    guards.All(check => check()), out edit, out failure);
        }

        /// <summary>
        /// A prepare failure becomes a blocked state carrying the failure detail. A draft whose
        /// owner is not the requested model is blocked as stale.
        /// </summary>
        internal PropertyPageApplyAllState CaptureApplyAll(Model owner)
        {
            if (!TryPrepareRectangleDraft(out var prepared, out string? failure))
            {
                return PropertyPageApplyAllState.BlockedWithDetail(this, failure, "");
            }
            return prepared!.Owner != owner!
                ? PropertyPageApplyAllState.Blocked(this, "PropertyApplyAll_Stale")
                : PropertyPageApplyAllState.Ready(prepared, null, this, EmbeddedBody, EmbeddedTextContent,
                    EmbeddedBody.CurveTransformGroup);
        }

        /// <summary>
        /// Applied only when the draft was prepared and applied. Cancellation is rejected without a
        /// message, mapping and projection errors are recorded and shown as warnings, and argument
        /// or invalid-operation errors are turned into display text.
        /// </summary>
        private PreparedBodyApplyResult TryApplyRectangleDraft()
        {
            string? failure;
            try
            {
                if (TryPrepareRectangleDraft(out var edit, out failure))
                {
                    PreparedPropertyPageEdit.Apply([edit!]);
                    return PreparedBodyApplyResult.Applied;
                }
            }
            catch (OperationCanceledException)
            {
                return PreparedBodyApplyResult.Rejected;
            }
            catch (Core.Auxiliary.SurfaceMappingException ex)
            {
                OperatorErrorText.RecordDiagnostic(ex.ToString());
                Messages.Warning(OperatorErrorText.ForDisplay(ex.Message));
                return PreparedBodyApplyResult.Rejected;
            }
            catch (CylinderProjectionValidationException ex)
            {
                OperatorErrorText.RecordDiagnostic(ex.ToString());
                Messages.Warning(ex.UserMessage);
                return PreparedBodyApplyResult.Rejected;
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                failure = TextContentPropertyPanel.DescribeTextApplyException(ex);
            }
            // Reached both when preparation returned false and when an argument or
            // invalid-operation exception was caught; failure holds the message in each case.
            Messages.Warning(failure);
            return PreparedBodyApplyResult.Rejected;
        }

        public RectangleText? RectangleText { get; private set; }

        /// <summary>当前绑定的长度单位标签文本（交由 i18n 解析）</summary>
        public string LengthUnitLabel => _TargetWorkspace?.RulerUnit == Workspace.RulerUnits.Inch ? Tr.T("Common_Inch") : Tr.T("Common_Millimeter");

        /// <summary>将 mm 值转换为显示单位（英制时除以 25.4）</summary>
        private double _ToDisplayUnits(double mmValue) => _TargetWorkspace?.RulerUnit == Workspace.RulerUnits.Inch ? mmValue / 25.4 : mmValue;

        /// <summary>将显示单位值转换回 mm（英制时乘以 25.4）</summary>
        private double _FromDisplayUnits(double displayValue) => _TargetWorkspace?.RulerUnit == Workspace.RulerUnits.Inch ? displayValue * 25.4 : displayValue;

        /// <summary>文本上边距（显示单位）</summary>
        public double MarginTopDisplay
        {
            get => _ToDisplayUnits(RectangleText?.MarginTop ?? 0);
            set
            {
                if (RectangleText == null) return;
                double mmValue = _FromDisplayUnits(value);
                // Skips the write when the converted value is within 1e-10 mm of the stored one,
                // so rounding from the inch round trip does not rewrite an unchanged margin. A
                // null text makes the setter do nothing.
                if (Math.Abs(RectangleText.MarginTop - mmValue) > 0.0000000001) RectangleText.MarginTop = mmValue;
            }
        }

        /// <summary>文本左边距（显示单位）</summary>
        public double MarginLeftDisplay
        {
            get => _ToDisplayUnits(RectangleText?.MarginLeft ?? 0);
            set
            {
                if (RectangleText == null) return;
                double mmValue = _FromDisplayUnits(value);
                if (Math.Abs(RectangleText.MarginLeft - mmValue) > 0.0000000001) RectangleText.MarginLeft = mmValue;
            }
        }

        /// <summary>文本下边距（显示单位）</summary>
        public double MarginBottomDisplay
        {
            get => _ToDisplayUnits(RectangleText?.MarginBottom ?? 0);
            set
            {
                if (RectangleText == null) return;
                double mmValue = _FromDisplayUnits(value);
                if (Math.Abs(RectangleText.MarginBottom - mmValue) > 0.0000000001) RectangleText.MarginBottom = mmValue;
            }
        }

        /// <summary>文本右边距（显示单位）</summary>
        public double MarginRightDisplay
        {
            get => _ToDisplayUnits(RectangleText?.MarginRight ?? 0);
            set
            {
                if (RectangleText == null) return;
                double mmValue = _FromDisplayUnits(value);
                if (Math.Abs(RectangleText.MarginRight - mmValue) > 0.0000000001) RectangleText.MarginRight = mmValue;
            }
        }

        /// <summary>绑定属性对象（BaseObject 重写）</summary>
        public override void Initialize(BaseObject? instance)
        {
            // Any instance that is not a RectangleText leaves RectangleText null, and the margin
            // getters then return 0.
            RectangleText = instance as RectangleText;
            if (RectangleText != null) RectangleText.PropertyChanged += _RectangleText_PropertyChanged;
            if (InteractiveContext.Current is { } ctx) ctx.PropertyChanged += _Context_PropertyChanged;

            // Must run before EnableCurveDraft below, which receives _TargetWorkspace.
            _UpdateWorkspaceSubscription();

            // 设置数据上下文以启用 XAML 绑定
            DataContext = this;
            // 初始化 UI 组件（显式调用避免构造期依赖未完成初始化的元素）
            InitializeComponent();
            // 填充嵌入的边框外观子面板
            if (RectangleText?.Body != null)
                EmbeddedBody?.Initialize(RectangleText.Body);
            // 框架已显式初始化 EmbeddedBody；从同级顺序中移除避免重复调用

            RemoveSiblingPanelOfType<TELVIBEX.Interaction.Editors.Topology.BodyPropertyPanel>();

            // 初始化 EmbeddedTextContent
            EmbeddedTextContent.Initialize(instance);

            // 注入文字边框变更回调
            EmbeddedBody.CurveTransformGroup.EnableCurveDraft(RectangleText?.Body, RectangleText,
                _TargetWorkspace);
            // Points the body panel's apply at this panel's draft, so frame and margin changes are
            // applied as one prepared edit.
            EmbeddedBody.PreparedApply = TryApplyRectangleDraft;
            EmbeddedBody.ApplyRequested += _EmbeddedBody_ApplyRequested;
        }

        /// <summary>清理资源（BaseObject 重写）</summary>
        public override void Cleanup()
        {
            // Detaches in roughly the reverse order of Initialize and nulls RectangleText and
            // _TargetWorkspace, so a later Initialize starts without stale handlers.
            if (EmbeddedBody != null)
                EmbeddedBody.ApplyRequested -= _EmbeddedBody_ApplyRequested;
            EmbeddedTextContent?.Cleanup();
            EmbeddedBody?.Cleanup();
            if (RectangleText != null) RectangleText.PropertyChanged -= _RectangleText_PropertyChanged;
            RectangleText = null;
            if (InteractiveContext.Current is { } ctx) ctx.PropertyChanged -= _Context_PropertyChanged;
            if (_TargetWorkspace != null) _TargetWorkspace.PropertyChanged -= _Workspace_PropertyChanged;
            _TargetWorkspace = null;
        }

        /// <summary>
        /// Routes the embedded body panel's apply request through the same path as
        /// ApplyPendingChanges.
        /// </summary>
        private void _EmbeddedBody_ApplyRequested(object? sender, EventArgs e) => ApplyPendingChanges();

        public override void ApplyPendingChanges()
        {
            // The Applied or Rejected result is discarded here; any failure has already been shown
            // as a warning.
            TryApplyRectangleDraft();
        }

        /// <summary>矩形文字属性变化时通知 UI 刷新显示值</summary>
        private void _RectangleText_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Maps each model margin name to the matching display property; other property names
            // are ignored.
            switch (e.PropertyName)
            {
                case nameof(RectangleText.MarginTop):
                    RaisePropertyChanged(nameof(MarginTopDisplay));
                    break;
                case nameof(RectangleText.MarginLeft):
                    RaisePropertyChanged(nameof(MarginLeftDisplay));
                    break;
                case nameof(RectangleText.MarginBottom):
                    RaisePropertyChanged(nameof(MarginBottomDisplay));
                    break;
                case nameof(RectangleText.MarginRight):
                    RaisePropertyChanged(nameof(MarginRightDisplay));
                    break;
            }
        }

        /// <summary>InteractiveContext 属性变化时同步工作区订阅并刷新显示值</summary>
        private void _Context_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A new workspace can carry a different ruler unit, so the panel subscribes to it and
            // every length-related value is refreshed.
            if (e.PropertyName == nameof(InteractiveContext.Workspace))
            {
                _UpdateWorkspaceSubscription();
                _RaiseLengthRelatedPropertiesChanged();
            }
        }

        /// <summary>Workspace 属性变化时刷新显示值</summary>
        private void _Workspace_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Workspace.RulerUnit)) _RaiseLengthRelatedPropertiesChanged();
        }

        /// <summary>(Re)subscribes to workspace PropertyChanged and updates _TargetWorkspace.</summary>
        private void _UpdateWorkspaceSubscription(Workspace? newWorkspace = null)
        {
            // Unsubscribing the previous workspace first keeps at most one handler attached.
            // Without an argument, the context's current workspace is used.
            if (_TargetWorkspace != null) _TargetWorkspace.PropertyChanged -= _Workspace_PropertyChanged;
            _TargetWorkspace = newWorkspace ?? InteractiveContext.Current?.Workspace;
            if (_TargetWorkspace != null) _TargetWorkspace.PropertyChanged += _Workspace_PropertyChanged;
        }

        /// <summary>通知所有长度相关显示属性已更新</summary>
        private void _RaiseLengthRelatedPropertiesChanged()
        {
            // The unit label and all four margins depend on the ruler unit, so each is raised.
            RaisePropertyChanged(nameof(LengthUnitLabel));
            RaisePropertyChanged(nameof(MarginTopDisplay));
            RaisePropertyChanged(nameof(MarginLeftDisplay));
            RaisePropertyChanged(nameof(MarginBottomDisplay));
            RaisePropertyChanged(nameof(MarginRightDisplay));
        }
    }
}
