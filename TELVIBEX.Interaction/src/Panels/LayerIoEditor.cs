/*
 * Stages edits to a layer's input and output settings before they are written back. Cancel takes
 * the layer's IoSettings as a baseline and spreads it into modes, text fields and two sets of
 * sixteen tri-state PortBit objects, and user edits then mark the editor dirty. TryApply validates
 * the edits, packs the bits back into masks, writes a new settings record onto the layer, commits
 * an undo step and reloads. Layer and access-change events keep the view current, and Dispose
 * detaches them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Threading;
using TELVIBEX.Common;
using TELVIBEX.Core.Topology;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels
{
    public sealed class LayerIoEditor : BaseObject, IDisposable
    {
        /// <summary>
        /// One bit of a sixteen-bit port: a null State leaves the bit out of the mask, while true
        /// or false is the bit's level. Every State change goes through the editor's Changed, so a
        /// change made outside a load marks the editor dirty.
        /// </summary>
        public sealed class PortBit : BaseObject
        {
            private readonly LayerIoEditor _Editor;
            private readonly bool _Output;
            private bool? _State;
            public int Index { get; }
            public string Label => Index.ToString(CultureInfo.InvariantCulture);
            /// <summary>
            /// In whole-port mode every output bit is written, so output bits offer only true or
            /// false; input bits always allow null.
            /// </summary>
            public bool IsThreeState => !_Output || !_Editor.OutputWholePort;
            /// <summary>
            /// In per-bit output mode only bits 0 to 7 can be set, and TryApply also rejects any
            /// upper output bit unless the whole port is written.
            /// </summary>
            public bool IsEnabled => !_Output || _Editor.OutputWholePort || Index < 8;
            public string Hint => LayerIoText.T(_Output ? "OutputBitHint" : "InputBitHint");
            public bool? State
            {
                get => _State;
                set
                {
                    if (_State == value)
                    {
                        return;
                    }
                    _State = value;
                    RaisePropertyChanged(nameof(State));
                    _Editor.Changed(nameof(HasPendingChanges));
                }
            }

            internal PortBit(LayerIoEditor editor, int index, bool output)
            {
                _Editor = editor;
                Index = index;
                _Output = output;
            }

            /// <summary>
            /// IsThreeState and IsEnabled read the editor's flag but raise no notifications
            /// themselves, so this is called whenever OutputWholePort changes.
            /// </summary>
            internal void RefreshMode()
            {
                RaisePropertyChanged(nameof(IsThreeState));
                RaisePropertyChanged(nameof(IsEnabled));
            }
        }

        private readonly Model _Owner;
        private readonly Layer _Layer;
        /// <summary>
        /// Checked by TryApply; when it returns false, the apply fails as stale.
        /// </summary>
        private readonly Func<bool> _IsActive;
        /// <summary>
        /// Settings read from the layer at the last Cancel. Edits are merged into a copy of it, and
        /// a layer value that differs from it signals a change made elsewhere.
        /// </summary>
        private LayerIoSettings _Baseline;
        /// <summary>
        /// True only inside Cancel, so the setters that Cancel calls send notifications without
        /// marking the editor dirty.
        /// </summary>
        private bool _Loading;
        private bool _Dirty;
        private bool _Disposed;
        /// <summary>
        /// Set while TryApply writes to the layer, so that LayerChanged ignores the editor's own
        /// write.
        /// </summary>
        private bool _Applying;
        private LayerInputMode _InputMode;
        private LayerOutputTrigger _OutputTrigger;
        private bool _WholePort;
        private bool _Clear;
        private string _Timeout;
        private string _Delay;
        private string _Error;
        /// <summary>
        /// Captured on the constructing thread; AccessChanged marshals its notifications to it.
        /// </summary>
        private readonly Dispatcher _Dispatcher = Dispatcher.CurrentDispatcher;

        public Layer Layer => _Layer;
        public string LayerName => _Layer.Name;
        public bool HasPendingChanges => _Dirty;
        public bool CanEdit => UserAccessRuntime.HasPermission(UserPermission.EditLayerIO);
        public bool CanApply => !_Disposed && CanEdit && HasPendingChanges;
        public string Error { get => _Error; private set { _Error = value; RaisePropertyChanged(nameof(Error)); } }
        public bool HasInput => InputMode != LayerInputMode.Disabled;
        public bool IsWaiting => InputMode == LayerInputMode.Wait;
        public bool HasOutput => OutputTrigger != LayerOutputTrigger.Disabled;
        public bool HasClearDelay => HasOutput && ClearOutputAutomatically;
        public IReadOnlyList<PortBit> InputBits { get; }
        public IReadOnlyList<PortBit> OutputBits { get; }
        /// <summary>
        /// Yields bits 15 down to 8, highest first, so a display reads like a binary number; the
        /// Low views yield 7 down to 0.
        /// </summary>
        public IEnumerable<PortBit> InputHigh => InputBits.Skip(8).Reverse();
        public IEnumerable<PortBit> InputLow => InputBits.Take(8).Reverse();
        public IEnumerable<PortBit> OutputHigh => OutputBits.Skip(8).Reverse();
        public IEnumerable<PortBit> OutputLow => OutputBits.Take(8).Reverse();
        public KeyValuePair<LayerInputMode, string>[] InputModes { get; } = [
            new(LayerInputMode.Disabled, LayerIoText.T(nameof(LayerInputMode.Disabled))),
            new(LayerInputMode.Wait, LayerIoText.T(nameof(LayerInputMode.Wait))),
            new(LayerInputMode.Match, LayerIoText.T(nameof(LayerInputMode.Match)))
        ];
        public KeyValuePair<LayerOutputTrigger, string>[] OutputTriggers { get; } = [
            new(LayerOutputTrigger.Disabled, LayerIoText.T(nameof(LayerOutputTrigger.Disabled))),
            new(LayerOutputTrigger.BeforeMarking, LayerIoText.T(nameof(LayerOutputTrigger.BeforeMarking))),
            new(LayerOutputTrigger.AfterMarking, LayerIoText.T(nameof(LayerOutputTrigger.AfterMarking)))
        ];

        public LayerInputMode InputMode
        {
            get => _InputMode;
            set { if (_InputMode == value) return; _InputMode = value; Changed(nameof(InputMode)); RaisePropertyChanged(nameof(HasInput)); RaisePropertyChanged(nameof(IsWaiting)); }
        }
        public LayerOutputTrigger OutputTrigger
        {
            get => _OutputTrigger;
            set { if (_OutputTrigger == value) return; _OutputTrigger = value; Changed(nameof(OutputTrigger)); RaisePropertyChanged(nameof(HasOutput)); RaisePropertyChanged(nameof(HasClearDelay)); }
        }
        public string InputTimeoutText
        {
            get => _Timeout;
            set { if (_Timeout == value) return; _Timeout = value; Changed(nameof(InputTimeoutText)); }
        }
        public string OutputDelayText
        {
            get => _Delay;
            set { if (_Delay == value) return; _Delay = value; Changed(nameof(OutputDelayText)); }
        }
        public bool ClearOutputAutomatically
        {
            get => _Clear;
            set { if (_Clear == value) return; _Clear = value; Changed(nameof(ClearOutputAutomatically)); RaisePropertyChanged(nameof(HasClearDelay)); }
        }
        public bool OutputWholePort
        {
            get => _WholePort;
            set
            {
                if (_WholePort == value)
                {
                    return;
                }
                _WholePort = value;
                // Switching on gives every unset output bit the level false, so all sixteen bits
                // have a level. Switching off returns bits 8 to 15 to null, because per-bit mode
                // allows only the low byte. Each of these State changes also marks the editor
                // dirty.
                foreach (PortBit bit in OutputBits)
                {
                    if (value && bit.State == null)
                    {
                        bit.State = false;
                    }
                    else if (!value && bit.Index >= 8)
                    {
                        bit.State = null;
                    }
                    bit.RefreshMode();
                }
                Changed(nameof(OutputWholePort));
            }
        }

        public LayerIoEditor(Model owner, Layer layer, Func<bool> isActive)
        {
            _Owner = owner ?? throw new ArgumentNullException(nameof(owner));
            _Layer = layer ?? throw new ArgumentNullException(nameof(layer));
            _IsActive = isActive ?? throw new ArgumentNullException(nameof(isActive));
            // TryApply checks this again, because the layer may be removed from the document
            // later.
            if (!owner.Layers.Contains(layer))
            {
                throw new ArgumentException("Layer does not belong to this document.", nameof(layer));
            }
            // Sixteen bits each for input and output, indexed 0 to 15 to match mask bit positions.
            InputBits = Enumerable.Range(0, 16).Select(index => new PortBit(this, index, false)).ToArray();
            OutputBits = Enumerable.Range(0, 16).Select(index => new PortBit(this, index, true)).ToArray();
            _Layer.PropertyChanged += LayerChanged;
            UserAccessRuntime.Changed += AccessChanged;
            // Loads the layer's current settings as the baseline and leaves the editor clean.
            Cancel();
        }

        private void AccessChanged(object? sender, EventArgs e)
        {
            void Refresh()
            {
                // A queued Refresh may run after Dispose, so it checks the flag again.
                if (_Disposed)
                {
                    return;
                }
                RaisePropertyChanged(nameof(CanEdit));
                RaisePropertyChanged(nameof(CanApply));
            }
            // The event may arrive on any thread, so the notifications are raised directly on the
            // dispatcher thread or queued to it.
            if (_Dispatcher.CheckAccess())
            {
                Refresh();
            }
            else
            {
                _ = _Dispatcher.BeginInvoke(Refresh);
            }
        }

        private void Changed(string property)
        {
            // During Cancel the values come from the baseline, so they do not count as edits.
            if (!_Loading)
            {
                _Dirty = true;
                Error = null;
            }
            RaisePropertyChanged(property);
            RaisePropertyChanged(nameof(HasPendingChanges));
            RaisePropertyChanged(nameof(CanApply));
        }

        private void LayerChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Layer.Name))
            {
                RaisePropertyChanged(nameof(LayerName));
            }
            // Only IoSettings changes made by others matter here. With no pending edits the editor
            // reloads; otherwise the edits are kept, and if the layer now differs from the
            // baseline, Error reports the conflict and TryApply will refuse.
            if (e.PropertyName != nameof(Layer.IoSettings) || _Applying)
            {
                return;
            }
            if (!_Dirty)
            {
                Cancel();
            }
            else if (_Layer.IoSettings != _Baseline)
            {
                Error = LayerIoText.T("Changed");
            }
        }

        public void Cancel()
        {
            if (_Disposed)
            {
                return;
            }
            _Loading = true;
            try
            {
                _Baseline = _Layer.IoSettings;
                InputMode = _Baseline.InputMode;
                OutputTrigger = _Baseline.OutputTrigger;
                InputTimeoutText = _Baseline.InputTimeoutMilliseconds.ToString(CultureInfo.CurrentCulture);
                OutputDelayText = _Baseline.OutputDelayMilliseconds.ToString(CultureInfo.CurrentCulture);
                ClearOutputAutomatically = _Baseline.ClearOutputAutomatically;
                // Assigns the field instead of using the OutputWholePort setter, which would
                // rewrite the bit states; the bits are set from the baseline below.
                _WholePort = _Baseline.OutputWholePort;
                RaisePropertyChanged(nameof(OutputWholePort));
                foreach (PortBit bit in InputBits)
                {
                    // Example: InputMask 0x0005 and InputExpected 0x0001 give bit 0 true, bit 1
                    // null and bit 2 false.
                    bit.State = (_Baseline.InputMask & (1 << bit.Index)) == 0 ? null : (_Baseline.InputExpected & (1 << bit.Index)) != 0;
                }
                foreach (PortBit bit in OutputBits)
                {
                    // In whole-port mode every bit takes its level from OutputValue whatever
                    // OutputMask holds; otherwise a clear mask bit leaves the bit null.
                    bit.State = _WholePort || (_Baseline.OutputMask & (1 << bit.Index)) != 0 ? (_Baseline.OutputValue & (1 << bit.Index)) != 0 : null;
                    bit.RefreshMode();
                }
                // The setters above ran with _Loading set and so sent no clean state, which is why
                // these notifications are raised here.
                _Dirty = false;
                Error = null;
                RaisePropertyChanged(nameof(HasPendingChanges));
                RaisePropertyChanged(nameof(CanApply));
            }
            finally
            {
                _Loading = false;
            }
        }

        public bool TryApply()
        {
            // Fails as stale if the editor is disposed, its host reports inactive, another
            // document is current or the layer has left the document. Because this comes before
            // the clean shortcut, even an unchanged editor reports stale.
            if (_Disposed || !_IsActive() || !ReferenceEquals(InteractiveContext.Current?.Document, _Owner) || !_Owner.Layers.Contains(_Layer))
            {
                Error = LayerIoText.T("Stale");
                return false;
            }
            if (!_Dirty)
            {
                return true;
            }
            if (!CanEdit)
            {
                Error = Tr.T("UserAccess_PermissionDeniedTitle");
                return false;
            }
            // Refuses to overwrite a change made to the layer since the baseline was taken; Cancel
            // reloads the layer's current settings.
            if (_Layer.IoSettings != _Baseline)
            {
                Error = LayerIoText.T("Changed");
                return false;
            }
            if (!Enum.IsDefined(InputMode) || !Enum.IsDefined(OutputTrigger))
            {
                Error = LayerIoText.T("InvalidMode");
                return false;
            }
            bool timeoutOk = int.TryParse(InputTimeoutText, NumberStyles.Integer, CultureInfo.CurrentCulture, out int timeout);
            // The timeout is checked only in Wait mode, where values of -1 and above are accepted.
            // In other modes an unparsable timeout keeps the baseline value.
            if (IsWaiting && (!timeoutOk || timeout < -1))
            {
                Error = LayerIoText.T("InvalidTimeout");
                return false;
            }
            bool delayOk = int.TryParse(OutputDelayText, NumberStyles.Integer, CultureInfo.CurrentCulture, out int delay);
            ushort outputMask = Mask(OutputBits);
            // Output counts as active when a trigger is set and either the whole port is written
            // or at least one bit has a level. The delay is validated only for active output that
            // clears automatically.
            bool active = HasOutput && (OutputWholePort || outputMask != 0);
            if (active && ClearOutputAutomatically && (!delayOk || delay < 0))
            {
                Error = LayerIoText.T("InvalidDelay");
                return false;
            }
            // 0xFF00 selects bits 8 to 15.
            if (active && !OutputWholePort && (outputMask & 0xFF00) != 0)
            {
                Error = LayerIoText.T("UpperOutput");
                return false;
            }
            // Copies the baseline record and replaces only the edited fields, so any other
            // settings carry over. Example: input bit 0 true and bit 2 false give InputMask 0x0005
            // and InputExpected 0x0001.
            var next = _Baseline with
            {
                InputMode = InputMode,
                InputMask = Mask(InputBits),
                InputExpected = Value(InputBits),
                InputTimeoutMilliseconds = timeoutOk ? timeout : _Baseline.InputTimeoutMilliseconds,
                OutputTrigger = OutputTrigger,
                OutputMask = outputMask,
                OutputValue = Value(OutputBits),
                OutputWholePort = OutputWholePort,
                ClearOutputAutomatically = ClearOutputAutomatically,
                OutputDelayMilliseconds = delayOk ? delay : _Baseline.OutputDelayMilliseconds
            };
            next.Validate();
            // An identical record writes nothing and adds no undo step.
            if (next != _Baseline)
            {
                _Applying = true;
                try
                {
                    _Layer.IoSettings = next;
                    _Owner.UndoHandler.Commit();
                }
                finally
                {
                    _Applying = false;
                }
            }
            // Reloads from the layer, so the written settings become the new baseline and the
            // editor is clean.
            Cancel();
            return true;
        }

        /// <summary>
        /// Mask sets the bit of each non-null PortBit, and Value sets the bit of each true one.
        /// Indexes run 0 to 15, so the result fits in a ushort.
        /// </summary>
        private static ushort Mask(IEnumerable<PortBit> bits) => (ushort)bits.Where(bit => bit.State != null).Aggregate(0, (mask, bit) => mask | (1 << bit.Index));
        private static ushort Value(IEnumerable<PortBit> bits) => (ushort)bits.Where(bit => bit.State == true).Aggregate(0, (mask, bit) => mask | (1 << bit.Index));

        public void Dispose()
        {
            if (_Disposed)
            {
                return;
            }
            _Disposed = true;
            // Removing the handler from the static event stops it from keeping the editor alive.
            // CanApply is raised so that bindings see it turn false.
            _Layer.PropertyChanged -= LayerChanged;
            UserAccessRuntime.Changed -= AccessChanged;
            RaisePropertyChanged(nameof(CanApply));
        }
    }
}
