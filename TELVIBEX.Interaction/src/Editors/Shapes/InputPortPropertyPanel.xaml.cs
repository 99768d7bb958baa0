/*
 * Edits an input port's sixteen-bit trigger mask through two rows of BitEntry check items, along
 * with its message settings. Bit edits change only the pending mask, and Apply writes the pending
 * values to the port. Changes to Mask or ExpectedValue on the port side rebuild the pending mask
 * from the port. The enabled mask, derived from the board I/O map and the workspace's allowed
 * mask, greys out bits and forces them unchecked. When the workspace changes, disabled bits are
 * also stripped from the pending mask. Message properties pass straight through to the port.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Input;
using TELVIBEX.Common;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Auxiliary;
using TELVIBEX.Interaction.Editors.Topology;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Presentation;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    /// <summary>
    /// 输入端口属性面板：触发掩码的位图编辑 + 消息设置。
    ///
    ///   • Mask：16 位触发面 —— 任一触发面为 1 即触发（多触发割区）
    ///   • 操作逻辑：与 Body/Solid 的布尔操作一致，先在面板内累积暂存修改，
    ///     按下"应用"才回写 InputPort.Mask
    ///   • 旧数据（Mask/Expected 方式）在打开时自动迁移为 Mask 形式
    /// </summary>
    public partial class InputPortPropertyPanel : PropertyPanel
    {
        public InputPort InputPort { get; private set; }

        /// <summary>两行位渲染用的列表，每行 8 位，按位号从大到小排列。</summary>
        public List<BitEntry> BitsHigh { get; private set; }
        /// <summary>
        /// Holds bits 15 down to 8; BitsHigh holds bits 7 down to 0.
        /// </summary>
        public List<BitEntry> BitsLow { get; private set; }

        public ICommand ApplyCommand { get; private set; }

        // 暂存区：编辑在这里累积，按下"应用"才回写 InputPort
        private ushort _PendingMask;
        private ushort _PendingExpected;
        public ushort PendingMask
        {
            get => _PendingMask;
            // Raises HasPendingChanges only on a real change. Writes that go to the field directly
            // either come before binding or raise the notification themselves.
            private set { if (_PendingMask != value) { _PendingMask = value; RaisePropertyChanged(nameof(HasPendingChanges)); } }
        }
        public ushort PendingExpected
        {
            get => _PendingExpected;
            private set { if (_PendingExpected != value) { _PendingExpected = value; RaisePropertyChanged(nameof(HasPendingChanges)); } }
        }

        /// <summary>当前 PendingMask/Expected 跟 InputPort 的真实值是否有差异，用于控制"应用"按钮可用性。</summary>
        public bool HasPendingChanges =>
            InputPort is not null &&
            (_PendingMask != InputPort.Mask || _PendingExpected != InputPort.ExpectedValue);

        /// <summary>当前端口允许触发的通道掩码（来自工作流）。灰化态由此驱动。</summary>
        private ushort _EnabledMask;

        /// <summary>The workspace whose PropertyChanged this panel listens to.</summary>
        private TELVIBEX.Core.Workspace _SubscribedWorkspace;

        public override void Initialize(BaseObject instance)
        {
            InputPort = instance as InputPort;

            // 当前工作台允许的触发掩码；无工作台 → 全部允许。
            var workspace = InteractiveContext.Current?.WorkspaceController?.Workspace;
            // With no workspace, 0xFFFF allows all sixteen channels.
            ushort allowed = workspace?.AllowedInputMask ?? 0xFFFF;
            // Decides which bits can show as checked or be edited; it combines the board map with
            // the allowed mask.
            _EnabledMask = InputPort.ComputeEnabledMask(BoardIoMap.Current, allowed);

            // 旧数据迁移成触发掩码
            _PendingMask = InputPort.MigrateToTriggerMask(
                InputPort?.Mask ?? 0, InputPort?.ExpectedValue ?? 0, _EnabledMask);
            // The pending expected value is always zero, so Apply always leaves ExpectedValue at
            // 0.
            _PendingExpected = 0;

            // 16 位 bit 列表（每行按位号从大到小）
            BitsHigh = new List<BitEntry>();
            // Each entry reads panel state live through its back reference instead of copying the
            // mask.
            for (int i = 7; i >= 0; i--)
                BitsHigh.Add(new BitEntry(this, i));

            BitsLow = new List<BitEntry>();
            for (int i = 15; i >= 8; i--)
                BitsLow.Add(new BitEntry(this, i));

            // The command's can-execute state follows HasPendingChanges.
            ApplyCommand = new RelayCommand(_Apply, _CanApply);

            if (InputPort is not null)
                InputPort.PropertyChanged += _InputPort_PropertyChanged;

            if (workspace is not null)
                workspace.PropertyChanged += _Workspace_PropertyChanged;
            // Kept so Cleanup unsubscribes from this same workspace even if the current workspace
            // changes in the meantime.
            _SubscribedWorkspace = workspace;

            DataContext = this;
            // Bit lists, the command and the pending values are all set before InitializeComponent
            // so the first binding pass sees them.
            InitializeComponent();

            if (InputPort?.Body is not null)
            {
                EmbeddedBody?.Initialize(InputPort.Body);
            }

            RemoveSiblingPanelOfType<BodyPropertyPanel>();
        }

        public override void Cleanup()
        {
            EmbeddedBody?.Cleanup();

            if (InputPort is not null)
                InputPort.PropertyChanged -= _InputPort_PropertyChanged;
            // With InputPort null, HasPendingChanges is false and the message getters return their
            // defaults.
            InputPort = null;

            if (_SubscribedWorkspace is not null)
                _SubscribedWorkspace.PropertyChanged -= _Workspace_PropertyChanged;
            _SubscribedWorkspace = null;
        }

        private void _Workspace_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(TELVIBEX.Core.Workspace.AllowedInputMask))
            {
                // A sender that is not a Workspace is treated as allowing all channels.
                ushort allowed = sender is TELVIBEX.Core.Workspace ws ? ws.AllowedInputMask : (ushort)0xFFFF;
                _EnabledMask = InputPort.ComputeEnabledMask(BoardIoMap.Current, allowed);

                // 工作流切换后已不允许的触发通道从暂存掩码里摘掉（否则摘掉的 bit 残留到应用后的 InputPort.Mask）。
                ushort pending = (ushort)(_PendingMask & _EnabledMask);
                // Example: a pending mask of 0x0013 with a new enabled mask of 0x0003 gives
                // 0x0003, dropping bit 4; going through the setter raises HasPendingChanges.
                if (pending != _PendingMask) PendingMask = pending;

                // Every entry is refreshed because both IsEnabled and IsChecked depend on the
                // enabled mask.
                foreach (var b in BitsHigh) b.RaiseChanged();
                foreach (var b in BitsLow)  b.RaiseChanged();
            }
        }

        private void _Apply()
        {
            if (InputPort is null) return;

            // Both values are read before writing, because setting Mask can raise the port's
            // change event, whose handler here rewrites the pending fields.
            ushort mask     = _PendingMask;
            ushort expected = _PendingExpected;

            // Only values that differ are written.
            if (InputPort.Mask != mask)
                InputPort.Mask = mask;
            if (InputPort.ExpectedValue != expected)
                InputPort.ExpectedValue = expected;

            CommitChange();
            // Raised again because the pending values now match the port, which disables Apply.
            RaisePropertyChanged(nameof(HasPendingChanges));
        }

        private bool _CanApply() => HasPendingChanges;

        // Shape 端属性变化（外部代码设置 Mask / ExpectedValue）→ 同步暂存区
        private void _InputPort_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(InputPort.Mask):
                case nameof(InputPort.ExpectedValue):
                    if (InputPort is not null)
                    {
                        // Rebuilt from the port, so an external edit replaces any unapplied bit
                        // changes in the panel.
                        _PendingMask     = InputPort.MigrateToTriggerMask(
                            InputPort.Mask, InputPort.ExpectedValue, _EnabledMask);
                        _PendingExpected = 0;
                    }
                    if (BitsHigh is not null)
                        foreach (var b in BitsHigh) b.RaiseChanged();
                    if (BitsLow is not null)
                        foreach (var b in BitsLow)  b.RaiseChanged();
                    // Needed because the pending fields above were written directly, bypassing the
                    // setters' notifications.
                    RaisePropertyChanged(nameof(HasPendingChanges));
                    break;
                case nameof(InputPort.MessageEnabled):
                    RaisePropertyChanged(nameof(MessageEnabled));
                    break;
                case nameof(InputPort.Message):
                    RaisePropertyChanged(nameof(Message));
                    break;
            }
        }

        // ── Message 绑定属性（与 InputPort 双向同步） ──

        public bool MessageEnabled
        {
            get => InputPort?.MessageEnabled ?? false;
            set
            {
                if (InputPort is null) return;
                if (InputPort.MessageEnabled != value)
                    InputPort.MessageEnabled = value;
            }
        }

        public string Message
        {
            get => InputPort?.Message ?? string.Empty;
            set
            {
                if (InputPort is null) return;
                // A null from the binding is stored as an empty string, matching what the getter
                // returns when there is no port.
                string val = value ?? string.Empty;
                if (InputPort.Message != val)
                    InputPort.Message = val;
            }
        }

        /// <summary>用于 INotify 的 bit 单元 —— 渲染状态依赖当前暂存区，外部 set 后立即更新 IsChecked</summary>
        public class BitEntry : INotifyPropertyChanged
        {
            private readonly InputPortPropertyPanel _panel;
            private readonly int _bit;

            public BitEntry(InputPortPropertyPanel panel, int bit)
            {
                _panel = panel;
                _bit = bit;
            }

            public int Index => _bit;
            public string Label => _bit.ToString();
            public string Tip => BoardIoMap.Current.InputNameForBit(_bit);

            /// <summary>该通道是否允许触发（工作流门禁）–　false 则控件灰化，选中态不可改。</summary>
            public bool IsEnabled => _panel is not null && (_panel._EnabledMask & (1 << _bit)) != 0;

            public bool IsChecked
            {
                get
                {
                    // A disabled bit always reads unchecked, even if the pending mask contains it.
                    if (_panel is null || !IsEnabled) return false;
                    return (_panel._PendingMask & (1 << _bit)) != 0;
                }
                set
                {
                    if (_panel is null) return;
                    // 被工作流禁用的位不可改 → 恢复原状，面板保持可编辑
                    if (!IsEnabled) { RaiseChanged(); return; }

                    // Example for bit 3: checking it turns 0x0001 into 0x0009, and unchecking it
                    // turns 0x0009 back into 0x0001.
                    ushort cur = _panel._PendingMask;
                    ushort newMask = value
                        ? (ushort)(cur | (ushort)(1 << _bit))
                        : (ushort)(cur & ~(ushort)(1 << _bit));
                    // Goes through PendingMask so HasPendingChanges is raised.
                    _panel.PendingMask = newMask;
                    RaiseChanged();
                }
            }

            // IsChecked/IsEnabled 同一实例属性复用 _bit → 共用一套变更通知。
            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// Raises both properties together; used after any change to the pending or enabled
            /// mask.
            /// </summary>
            public void RaiseChanged()
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnabled)));
            }
        }
    }
}
