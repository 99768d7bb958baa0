/*
 * Edits a delay timer's delay in milliseconds and its body's X and Y position, converting
 * positions between stored millimetres and the current workspace's ruler unit. Initialize hooks
 * the timer, its body, the interactive context and the current workspace, then builds the UI and
 * hands the body to the embedded body panel. Cleanup detaches the same handlers. Changes to the
 * timer or body, a workspace switch or a ruler unit change come back as property notifications, so
 * bindings re-read the converted values.
 */
using System;
using System.ComponentModel;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Resources.Localization;

using TELVIBEX.Interaction.Editors.Topology;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    public partial class DelayTimerPropertyPanel : PropertyPanel
    {
        public DelayTimerPropertyPanel()
        {
        }

        public DelayTimer DelayTimer { get; private set; }

        // 当前工作区：订阅其属性变更，按长度单位换算显示值
        private Workspace _TargetWorkspace = null;

        // 当前工作区长度单位标签（mm / inch），绑定到 UI 用于显示
        public string LengthUnitLabel => _TargetWorkspace != null && _TargetWorkspace.RulerUnit == Workspace.RulerUnits.INCH ?
            Tr.T("Common_Inch") : Tr.T("Common_Millimeter");

        /// <summary>
        /// Positions are stored in millimetres. In inch mode 50.8 mm displays as 2; otherwise the
        /// value passes through unchanged, and with no workspace millimetres are assumed.
        /// </summary>
        private double _ToDisplay(double mm) => _TargetWorkspace != null && _TargetWorkspace.RulerUnit == Workspace.RulerUnits.INCH
                ? mm / 25.4
                : mm;

        /// <summary>
        /// Inverse of _ToDisplay, so entering 2 in inch mode stores 50.8 mm.
        /// </summary>
        private double _FromDisplay(double v) => _TargetWorkspace != null && _TargetWorkspace.RulerUnit == Workspace.RulerUnits.INCH
                ? v * 25.4
                : v;

        // ── 功能属性：延时时间（毫秒） ───────────────────────────

        public int DelayMs
        {
            get => DelayTimer?.DelayMs ?? 0;
            set
            {
                if (DelayTimer == null) return;
                // Negative delays are clamped to 0, so -5 stores 0, and the timer is written only
                // when the clamped value differs.
                int clamped = value < 0 ? 0 : value;
                if (DelayTimer.DelayMs != clamped) DelayTimer.DelayMs = clamped;
            }
        }

        public double WorldCenterX
        {
            get => DelayTimer?.Body != null ? _ToDisplay(DelayTimer.Body.Position.X) : 0.0;
            set
            {
                if (DelayTimer?.Body == null) return;
                var p = DelayTimer.Body.Position;
                // The typed value is converted to millimetres before comparing, so the 1e-05
                // tolerance is in millimetres whichever unit is shown.
                double x = _FromDisplay(value);
                if (Math.Abs(p.X - x) > 1e-05)
                {
                    // A new point keeps Y and Z and replaces only X. This setter raises nothing
                    // itself; the shown value refreshes when a Position change reaches
                    // _Body_PropertyChanged.
                    DelayTimer.Body.Position = new Occt.Pnt(x, p.Y, p.Z);
                }
            }
        }

        public double WorldCenterY
        {
            get => DelayTimer?.Body != null ? _ToDisplay(DelayTimer.Body.Position.Y) : 0.0;
            set
            {
                if (DelayTimer?.Body == null) return;
                var p = DelayTimer.Body.Position;
                double y = _FromDisplay(value);
                if (Math.Abs(p.Y - y) > 1e-05)
                {
                    DelayTimer.Body.Position = new Occt.Pnt(p.X, y, p.Z);
                }
            }
        }

        public override void Initialize(BaseObject instance)
        {
            DelayTimer = instance as DelayTimer;

            if (DelayTimer != null)
            {
                DelayTimer.PropertyChanged += _DelayTimer_PropertyChanged;
                if (DelayTimer.Body != null)
                {
                    DelayTimer.Body.PropertyChanged += _Body_PropertyChanged;
                }
            }

            // 订阅交互上下文，以便工作区切换时更新
            if (InteractiveContext.Current is InteractiveContext ctx)
            {
                ctx.PropertyChanged += this._Context_PropertyChanged;
            }
            // Picks up the workspace that is current at this moment; later switches arrive through
            // _Context_PropertyChanged.
            _UpdateWorkspaceSubscription();

            this.InitializeComponent();

            if (DelayTimer?.Body != null)
            {
                // The embedded body panel is initialized only after InitializeComponent, and only
                // when the timer has a body.
                EmbeddedBody?.Initialize(DelayTimer.Body);
            }

            this.RemoveSiblingPanelOfType<BodyPropertyPanel>();
        }

        public override void Cleanup()
        {
            EmbeddedBody?.Cleanup();

            if (DelayTimer != null)
            {
                DelayTimer.PropertyChanged -= _DelayTimer_PropertyChanged;
                if (DelayTimer.Body != null)
                {
                    DelayTimer.Body.PropertyChanged -= _Body_PropertyChanged;
                }
            }

            // Cleared only after the timer and body handlers are detached, since detaching needs
            // the timer reference.
            DelayTimer = null;

            if (InteractiveContext.Current is InteractiveContext ctx) ctx.PropertyChanged -= _Context_PropertyChanged;

            if (_TargetWorkspace != null) _TargetWorkspace.PropertyChanged -= _Workspace_PropertyChanged;
            _TargetWorkspace = null;
        }

        private void _DelayTimer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(DelayTimer.DelayMs)) RaisePropertyChanged(nameof(DelayMs));
        }

        private void _Body_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(DelayTimer.Body.Position))
            {
                RaisePropertyChanged(nameof(WorldCenterX));
                RaisePropertyChanged(nameof(WorldCenterY));
            }
        }

        private void _Context_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(InteractiveContext.Workspace))
            {
                // A workspace switch may change the ruler unit, so the subscription moves to the
                // new workspace and every displayed value is re-read.
                _UpdateWorkspaceSubscription();
                _RaiseAllPropertiesChanged();
            }
        }

        private void _Workspace_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Workspace.RulerUnit)) _RaiseAllPropertiesChanged();
        }

        // 订阅或取消订阅当前工作区的属性变更通知
        private void _UpdateWorkspaceSubscription(Workspace newWorkspace = null)
        {
            // The old workspace is detached before the new one is attached, so at most one
            // workspace drives refreshes. With no argument the context's current workspace is
            // used, and if that is null no subscription is left.
            if (_TargetWorkspace != null) _TargetWorkspace.PropertyChanged -= _Workspace_PropertyChanged;
            _TargetWorkspace = newWorkspace ?? InteractiveContext.Current?.Workspace;
            if (_TargetWorkspace != null) _TargetWorkspace.PropertyChanged += _Workspace_PropertyChanged;
        }

        private void _RaiseAllPropertiesChanged()
        {
            RaisePropertyChanged(nameof(LengthUnitLabel));
            RaisePropertyChanged(nameof(WorldCenterX));
            RaisePropertyChanged(nameof(WorldCenterY));
            RaisePropertyChanged(nameof(DelayMs));
        }
    }
}
