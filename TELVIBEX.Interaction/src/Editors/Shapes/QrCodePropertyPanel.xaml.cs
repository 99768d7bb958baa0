/*
 * Property panel for a 2D barcode shape that keeps uncommitted drafts of the barcode format, the
 * size mode, the invert flag and per-mode width and height text. It merges them with the embedded
 * text content and curve-transform drafts into one prepared edit. TryPrepareObjectEdit gathers a
 * capture from each part and merges their field values. It builds an edit whose IsCurrent check,
 * Begin guards and Accept step all depend on the panel's lifetime and version counters staying
 * unchanged since capture. Initialize bumps the lifetime and subscribes to the code, workspace and
 * context; Cleanup bumps it again and unsubscribes, so an edit prepared earlier becomes stale.
 * Sizing text is shown in the ruler unit and multiplied by 25.4 when captured in inches, and
 * topology draft capture and restore save and reload the dirty fields.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Core.Topology;
using static TELVIBEX.Core.Workspace;
using TELVIBEX.Interaction.Dialogs;
using TELVIBEX.Interaction.Editors.Topology;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    /// <summary>
    /// QrCodePropertyPanel.xaml 的交互逻辑
    /// </summary>
    public partial class QrCodePropertyPanel : Panels.PropertyPanel, INotifyPropertyChanged, Panels.IPropertyTopologyDraftPage
    {
        /// <summary>
        /// Incremented by Initialize and Cleanup; captured closures compare against it to detect
        /// that the panel has been retargeted since an edit was prepared.
        /// </summary>
        int _QrEditLifetime;
        /// <summary>
        /// Set through the guard entered in Begin while a prepared edit runs; TryPrepareObjectEdit
        /// refuses to prepare another edit while it is set.
        /// </summary>
        bool _QrApplying;
        /// <summary>
        /// The mode shown in the combo box and the mode last read from or accepted into the model;
        /// they differ only while the user has changed the mode without applying.
        /// </summary>
        QrSizeMode _QrSizeMode, _QrAcceptedSizeMode;
        bool _QrAcceptedInvert;
        /// <summary>
        /// Ready is true only while a code is loaded. Refreshing suppresses the control change
        /// handlers while the panel writes its own controls. Applying blocks refresh and capture
        /// while a sizing edit runs.
        /// </summary>
        bool _QrSizingReady, _QrSizingRefreshing, _QrSizingApplying;
        /// <summary>
        /// Unit the sizing texts are written in; it follows the workspace ruler only on reset or
        /// when the whole draft is clean, so dirty text keeps the unit it was typed in.
        /// </summary>
        RulerUnits _QrSizingUnit;
        /// <summary>
        /// Bumped on every user sizing change, on Cleanup and on restore, so a QrSizingCapture
        /// taken earlier stops being current.
        /// </summary>
        long _QrSizeVersion;
        TELVIBEX.Core.Workspace? _TargetWorkspace;
        InteractiveContext? _SubscribedContext;
        /// <summary>
        /// Format chosen in the list but not yet written to the model; null means the model's own
        /// format is shown.
        /// </summary>
        BarcodeFormat? _PendingFormat;
        /// <summary>
        /// Bumped whenever the pending format changes, so prepared edits that captured an older
        /// pending format fail IsCurrent.
        /// </summary>
        long _QrFormatVersion;
        /// <summary>
        /// One text draft per size mode, so switching modes keeps what was typed for each mode.
        /// </summary>
        readonly Dictionary<QrSizeMode, QrSizeInputs> _QrSizeInputs = [];
        /// <summary>
        /// Returns NotHandled when neither a shape conversion nor a curve draft is pending, leaving
        /// ApplyPendingChanges to use its direct path. Otherwise it applies a prepared edit or
        /// warns and returns Rejected. A group text target with a pending conversion is delegated
        /// whole to the text content.
        /// </summary>
        PreparedBodyApplyResult TryApplyPreparedQr()
        {
            if (EmbeddedTextContent?.IsGroupTextTarget == true && EmbeddedTextContent.HasPendingShapeConversion)
                return EmbeddedTextContent.TryApplyGroupConversion(this, EmbeddedBody);
            if (EmbeddedTextContent?.HasPendingShapeConversion != true && EmbeddedBody?.CurveTransformGroup?.HasPreparedCurveDraft != true)
                return PreparedBodyApplyResult.NotHandled;

            // Argument and invalid-operation failures while preparing or applying fall through to
            // the same warning as a prepare that returns false.
            try
            {
                if (TryPrepareObjectEdit(out Panels.PreparedPropertyPageEdit edit))
                {
                    Panels.PreparedPropertyPageEdit.Apply([edit]);
                    return PreparedBodyApplyResult.Applied;
                }
            }
            catch (ArgumentException)
            {
            }
            catch (InvalidOperationException)
            {
            }

            Messages.Warning(Tr.T("PropertyApplyAll_Invalid"));
            return PreparedBodyApplyResult.Rejected;
        }
        /// <summary>
        /// Builds one edit combining the code data parts (text content, sizing, format) with the
        /// curve transform parts for the same owning model. It returns false with a null edit when
        /// any precondition fails: an apply already running, no owner, a different document in the
        /// context, a locked layer, no edit permission, or a sub-draft that cannot be captured.
        /// </summary>
        internal override bool TryPrepareObjectEdit(out Panels.PreparedPropertyPageEdit edit)
        {
            edit = null;
            if (EmbeddedTextContent?.IsGroupTextTarget == true && EmbeddedTextContent.HasPendingShapeConversion)
                return EmbeddedTextContent.TryPrepareGroupConversion(this, EmbeddedBody, out edit);

            var code = QrCode;
            var body = code?.Body;
            var owner = body?.Model;
            var context = InteractiveContext.Current;
            var workspace = _TargetWorkspace;
            var group = EmbeddedBody?.CurveTransformGroup;
            if (_QrApplying || owner is null || group is null || EmbeddedTextContent is null
                || context?.Document != owner || body.Layer?.IsLocked == true || !Common.UserAccessRuntime.HasPermission(Common.UserPermission.Edit)
                || !group.TryCaptureCurveDraft(out var transform) || !EmbeddedTextContent.TryCapturePreparedCode(out var content)
                || !TryCaptureQrSizing(out var sizing))
                return false;

            // Snapshot of the counters and the pending format, so IsCurrent, Begin and Accept can
            // tell whether anything changed after preparation.
            var lifetime = _QrEditLifetime;
            var version = _QrFormatVersion;
            var parentFormat = _PendingFormat;
            try
            {
                // Content values are copied first and sizing values are added with Add, which
                // throws ArgumentException on a duplicate field; that is caught below as a failed
                // prepare.
                var data = new Dictionary<CodeDataField, object>(content.Values);
                foreach (var (field, value) in sizing.Values)
                    data.Add(field, value);
                // A pending format overrides the content's format; if the content already carries
                // a different format, the two drafts conflict and nothing is prepared.
                if (parentFormat is { } acceptedFormat)
                {
                    if (data.TryGetValue(CodeDataField.Format, out var prepared) && !Equals(prepared, acceptedFormat)) return false;
                    data[CodeDataField.Format] = acceptedFormat;
                }

                List<PreparedObjectEditPart> parts = [code!.PrepareCodeDataEdit(owner!, data)];
                parts.AddRange(transform.PrepareParts(owner!));
                // Preparing the parts may have changed the panel, so the edit is built only if the
                // captured state still holds.
                if (!IsCurrent()) return false;
                edit = new(this, owner!, parts, IsCurrent, Begin, Accept);
                return true;
            }
            catch (ArgumentException) { return false; }
            catch (InvalidOperationException) { return false; }

            // True only while every captured reference and counter still matches. That covers the
            // code, body, model, context, workspace, curve group, lifetime, format version and
            // pending format. Each sub-capture must still be current, the layer unlocked and edit
            // permission held.
            bool IsCurrent()
                => lifetime == _QrEditLifetime && ReferenceEquals(QrCode, code) && ReferenceEquals(code.Body, body) && ReferenceEquals(body.Model, owner)
                   && ReferenceEquals(owner.FindInstance(code.Guid), code) && ReferenceEquals(InteractiveContext.Current, context)
                   && ReferenceEquals(context.Document, owner) && ReferenceEquals(_TargetWorkspace, workspace)
                   && ReferenceEquals(EmbeddedBody.CurveTransformGroup, group) && _QrFormatVersion == version
                   && _PendingFormat == parentFormat && content.IsCurrent && transform.IsCurrent && sizing.IsCurrent
                   && body.Layer?.IsLocked != true && Common.UserAccessRuntime.HasPermission(Common.UserPermission.Edit);

            // Enters the panel's applying guard and then each sub-capture's guard in order. If any
            // Enter throws, the guards already taken are disposed, last first, before rethrowing.
            IDisposable Begin()
            {
                List<IDisposable> guards = [];
                try
                {
                    // The setter ignores setting the flag once the lifetime has moved on. Clearing
                    // it is always allowed, because no new edit can be prepared while it is set.
                    guards.Add(Panels.PreparedPropertyPageEdit.Enter(() => _QrApplying, value => { if (lifetime == _QrEditLifetime || !value) _QrApplying = value; }));
                    guards.Add(content.Begin());
                    guards.Add(transform.Begin());
                    guards.Add(sizing.Begin());
                    return new QrApplyGuards(guards);
                }
                catch
                {
                    new QrApplyGuards(guards).Dispose();
                    throw;
                }
            }
            // Marks each sub-draft accepted. The pending format is cleared only if it was not
            // changed after capture, so a newer choice survives the apply.
            void Accept()
            {
                if (!IsCurrent()) return;
                content.Accept();
                transform.Accept();
                sizing.Accept();
                if (_QrFormatVersion == version && _PendingFormat == parentFormat) _PendingFormat = null;
                RaisePropertyChanged(nameof(SelectedFormat));
                RaisePropertyChanged(nameof(FormatDescription));
                RaisePropertyChanged(nameof(IsDataMatrixSelected));
            }
        }
        /// <summary>
        /// Pre-check for apply-all. The code must be direct or a selected child, the curve group
        /// must yield a remainder, and the prepared edit must target the given owner. Otherwise a
        /// Blocked state carrying a localization key is returned. The Ready state re-checks the
        /// remainder through rest.IsCurrent.
        /// </summary>
        internal Panels.PropertyPageApplyAllState CaptureApplyAll(Model? owner)
        {
            var group = EmbeddedBody?.CurveTransformGroup;
            if (group is null || !Panels.PropertyPageApplyAllState.IsDirectOrSelectedChild(QrCode))
                return Panels.PropertyPageApplyAllState.Blocked(this, "PropertyApplyAll_UnsupportedProxy");
            if (!group.TryCaptureApplyAllCurveRemainder(out var rest, out var remainder))
                return Panels.PropertyPageApplyAllState.Blocked(this, "PropertyApplyAll_UnsupportedDraft", remainder);
            if (!TryPrepareObjectEdit(out var edit) || !ReferenceEquals(edit.Owner, owner))
                return Panels.PropertyPageApplyAllState.Blocked(this, "PropertyApplyAll_Invalid");
            return Panels.PropertyPageApplyAllState.Ready(edit, () => rest.IsCurrent, this, EmbeddedBody, group, EmbeddedTextContent);
        }
        public string FixedFrameLabel => QrModuleLoc.T("QrSize_FixedFrame");
        public string FixedCellLabel => QrModuleLoc.T("QrSize_FixedCell");
        /// <summary>
        /// Reflects the unit the draft texts are written in, which can lag the workspace while the
        /// draft is dirty, unlike LengthUnitLabel.
        /// </summary>
        public string QrSizingUnitLabel => _QrSizingUnit == RulerUnits.Inch ? Tr.T("Common_Inch") : Tr.T("Common_Millimeter");
        /// <summary>
        /// Resets all sizing drafts from the current code; with no code Ready stays false, so later
        /// refreshes and handlers do nothing.
        /// </summary>
        void InitializeQrSizingDraft()
        {
            _QrSizeInputs.Clear();
            _QrSizingReady = QrCode is not null;
            _QrSizeMode = _QrAcceptedSizeMode = QrCode?.SizeMode ?? QrSizeMode.FixedFrame;
            _QrAcceptedInvert = QrCode?.Invert == true;
            _QrSizingUnit = _TargetWorkspace?.RulerUnit ?? RulerUnits.Millimeter;
            RefreshQrSizingDraft(reset: true);
        }
        /// <summary>
        /// Divides by 25.4 for inches, so 50.8 becomes "2". The invariant format keeps up to six
        /// decimals without trailing zeros and parses back with the invariant culture in
        /// TryCaptureQrSizing.
        /// </summary>
        string SizeText(double value)
            => (value / (_QrSizingUnit == RulerUnits.Inch ? 25.4 : 1)).ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// Re-reads the model into the drafts without overwriting user edits. An input whose text
        /// still equals its accepted text follows the model, while a changed one keeps its text.
        /// With reset every field is overwritten.
        /// </summary>
        void RefreshQrSizingDraft(bool reset = false)
        {
            if (!_QrSizingReady || QrCode is null || _QrSizingApplying || _QrSizingRefreshing) return;
            _QrSizingRefreshing = true;
            try
            {
                var modeClean = _QrSizeMode == _QrAcceptedSizeMode;
                var invertClean = QrSizeInvert.IsChecked == _QrAcceptedInvert;
                // Units switch only when nothing is dirty, because clean texts are about to be
                // rewritten in the new unit, while dirty ones would be read in a unit they were
                // not typed in.
                if (reset || (modeClean && invertClean && _QrSizeInputs.Values.All(input => !input.Dirty))) _QrSizingUnit = _TargetWorkspace?.RulerUnit ?? RulerUnits.Millimeter;
                foreach (QrSizeMode mode in Enum.GetValues<QrSizeMode>())
                {
                    if (!_QrSizeInputs.TryGetValue(mode, out var input))
                        _QrSizeInputs.Add(mode, input = new());
                    // FixedCell edits the cell size; every other mode edits the overall code size.
                    var x = SizeText(mode == QrSizeMode.FixedCell ? QrCode.CellWidth : QrCode.CodeWidth);
                    var y = SizeText(mode == QrSizeMode.FixedCell ? QrCode.CellHeight : QrCode.CodeHeight);
                    if (reset || input.X == input.AcceptedX) input.X = input.AcceptedX = x;
                    if (reset || input.Y == input.AcceptedY) input.Y = input.AcceptedY = y;
                }
                if (reset || modeClean) _QrSizeMode = _QrAcceptedSizeMode = QrCode.SizeMode;
                if (reset || invertClean) QrSizeInvert.IsChecked = _QrAcceptedInvert = QrCode.Invert;
                // Setting the index raises QrSizeModeChanged, which returns at once because
                // Refreshing is set.
                QrSizeModeChoice.SelectedIndex = (int)_QrSizeMode;
                ShowQrSizeInputs();
                RaisePropertyChanged(nameof(QrSizingUnitLabel));
            }
            finally { _QrSizingRefreshing = false; }
        }
        /// <summary>
        /// Writes the current mode's texts into the boxes while holding the refreshing flag, so
        /// TextChanged does not record them as user input. The caller's flag value is restored
        /// afterwards.
        /// </summary>
        void ShowQrSizeInputs()
        {
            if (!_QrSizeInputs.TryGetValue(_QrSizeMode, out var input)) return;
            var refreshing = _QrSizingRefreshing;
            _QrSizingRefreshing = true;
            try { QrSizeX.Text = input.X; QrSizeY.Text = input.Y; }
            finally { _QrSizingRefreshing = refreshing; }
        }
        void QrSizeModeChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only indexes 0 and 1 are taken as a size mode; other values, such as -1 for no
            // selection, are ignored.
            if (!_QrSizingReady || _QrSizingRefreshing || QrSizeModeChoice.SelectedIndex is < 0 or > 1) return;
            _QrSizeMode = (QrSizeMode)QrSizeModeChoice.SelectedIndex;
            _QrSizeVersion++;
            ShowQrSizeInputs();
        }
        void QrSizeTextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_QrSizingReady || _QrSizingRefreshing || !_QrSizeInputs.TryGetValue(_QrSizeMode, out var input)) return;
            // Any sender other than the X box is treated as the Y box.
            if (sender == QrSizeX) input.X = QrSizeX.Text; else input.Y = QrSizeY.Text;
            _QrSizeVersion++;
        }
        /// <summary>
        /// The invert state is read from the checkbox at capture time, so only the version needs
        /// bumping here.
        /// </summary>
        void QrSizeInvertChanged(object sender, RoutedEventArgs e) { if (_QrSizingReady && !_QrSizingRefreshing) _QrSizeVersion++; }
        /// <summary>
        /// Disposes the collected guards once, last entered first, each through
        /// ObjectEditTransaction.Notify; a second Dispose finds the list already cleared and does
        /// nothing.
        /// </summary>
        sealed class QrApplyGuards : IDisposable
        {
            List<IDisposable>? _Guards;
            internal QrApplyGuards(List<IDisposable> guards)
            {
                _Guards = guards;
            }
            public void Dispose()
            {
                var guards = _Guards;
                _Guards = null;
                if (guards is null) return;
                foreach (var guard in guards.AsEnumerable().Reverse())
                    ObjectEditTransaction.Notify(guard.Dispose);
            }
        }
        /// <summary>
        /// User-typed texts and the texts last matching the model. Dirty compares them exactly as
        /// strings, so "10" and "10.0" count as different.
        /// </summary>
        sealed class QrSizeInputs
        {
            internal string X = "", Y = "", AcceptedX = "", AcceptedY = "";
            internal bool Dirty => X != AcceptedX || Y != AcceptedY;
        }
        /// <summary>
        /// Snapshot of the sizing draft taken at prepare time: target, counters, shown mode, box
        /// texts, checkbox state and both units, plus the field values to write.
        /// </summary>
        sealed class QrSizingCapture
        {
            readonly QrCodePropertyPanel _Page;
            readonly QrCode _Code;
            readonly int _Lifetime;
            readonly long _Version;
            readonly QrSizeMode _Mode;
            readonly string _X, _Y;
            readonly bool? _Invert;
            readonly RulerUnits _DisplayUnit;
            readonly RulerUnits? _WorkspaceUnit;
            internal IReadOnlyDictionary<CodeDataField, object> Values { get; }
            internal QrSizingCapture(QrCodePropertyPanel page, Dictionary<CodeDataField, object> values)
            {
                _Page = page;
                _Code = page.QrCode!;
                _Lifetime = page._QrEditLifetime;
                _Version = page._QrSizeVersion;
                _Mode = page._QrSizeMode;
                _X = page.QrSizeX.Text;
                _Y = page.QrSizeY.Text;
                _Invert = page.QrSizeInvert.IsChecked;
                _DisplayUnit = page._QrSizingUnit;
                _WorkspaceUnit = page._TargetWorkspace?.RulerUnit;
                Values = values;
            }
            /// <summary>
            /// Whether the panel still shows the same code in the same lifetime. It is used alone
            /// where only the target matters, and inside IsCurrent together with the finer checks.
            /// </summary>
            bool SameTarget => _Page._QrSizingReady && ReferenceEquals(_Code, _Page.QrCode) && _Lifetime == _Page._QrEditLifetime;
            internal bool IsCurrent => SameTarget && _Version == _Page._QrSizeVersion && _Mode == _Page._QrSizeMode
                                        && _X == _Page.QrSizeX.Text && _Y == _Page.QrSizeY.Text && _Invert == _Page.QrSizeInvert.IsChecked
                                        && _DisplayUnit == _Page._QrSizingUnit && _WorkspaceUnit == _Page._TargetWorkspace?.RulerUnit;
            /// <summary>
            /// When the apply ends, the flag is cleared and the sizing draft is refreshed from the
            /// model of the target the panel shows at that time. A target shown since then gets the
            /// full reset that its Initialize skipped while the flag was set.
            /// </summary>
            internal IDisposable Begin()
                => Panels.PreparedPropertyPageEdit.Enter(() => _Page._QrSizingApplying,
                    value => { if (SameTarget || !value) _Page._QrSizingApplying = value; if (!value) _Page.RefreshQrSizingDraft(reset: !SameTarget); });
            /// <summary>
            /// If a box still holds the applied text, that text becomes accepted as typed. If the
            /// user typed something else meanwhile, accepted takes the model's new value, so the
            /// newer text stays dirty. The model's mode and invert are then recorded as accepted.
            /// </summary>
            internal void Accept()
            {
                if (!SameTarget) return;
                var input = _Page._QrSizeInputs[_Mode];
                input.AcceptedX = input.X == _X ? _X : _Page.SizeText(_Mode == QrSizeMode.FixedCell ? _Code.CellWidth : _Code.CodeWidth);
                input.AcceptedY = input.Y == _Y ? _Y : _Page.SizeText(_Mode == QrSizeMode.FixedCell ? _Code.CellHeight : _Code.CodeHeight);
                _Page._QrAcceptedSizeMode = _Code.SizeMode;
                _Page._QrAcceptedInvert = _Code.Invert;
            }
        }
        /// <summary>
        /// Produces only the fields that differ: mode and invert when they differ from the model,
        /// and a width or height when its text differs from the accepted text. Unparsable,
        /// infinite, zero or negative numbers fail the capture; "2" in inches becomes 50.8.
        /// </summary>
        bool TryCaptureQrSizing(out QrSizingCapture capture)
        {
            capture = null;
            if (!_QrSizingReady || _QrSizingApplying || QrCode is null || !_QrSizeInputs.TryGetValue(_QrSizeMode, out var input)) return false;
            var values = new Dictionary<CodeDataField, object>();
            bool Read(string raw, string accepted, CodeDataField field)
            {
                // Untouched text is not written, so the rounding in SizeText never changes the
                // model.
                if (raw == accepted) return true;
                if (!double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value) || value <= 0)
                    return false;
                values[field] = value * (_QrSizingUnit == RulerUnits.Inch ? 25.4 : 1);
                return true;
            }

            if (_QrSizeMode != QrCode.SizeMode) values[CodeDataField.SizeMode] = _QrSizeMode;
            if (QrSizeInvert.IsChecked != QrCode.Invert) values[CodeDataField.Invert] = QrSizeInvert.IsChecked == true;
            if (!Read(input.X, input.AcceptedX, _QrSizeMode == QrSizeMode.FixedCell ? CodeDataField.CellWidth : CodeDataField.CodeWidth)
                || !Read(input.Y, input.AcceptedY, _QrSizeMode == QrSizeMode.FixedCell ? CodeDataField.CellHeight : CodeDataField.CodeHeight))
                return false;

            capture = new(this, values);
            // The new snapshot is checked against the panel immediately, and the capture fails if
            // they already disagree.
            return capture.IsCurrent;
        }
        /// <summary>
        /// Records the pending format, the size mode, the invert state and each mode's X and Y text
        /// under keys like "FixedCell/X". Each is flagged dirty when it differs from its accepted
        /// value, and the sizing unit is kept as the presentation.
        /// </summary>
        Panels.PropertyTopologyDraft Panels.IPropertyTopologyDraftPage.CaptureTopologyDraft()
        {
            Panels.PropertyTopologyDraft draft = new(typeof(QrCodePropertyPanel), QrCode, QrCode?.Engraving) { Presentation = _QrSizingUnit };
            draft.Add(nameof(_PendingFormat), _PendingFormat, _PendingFormat != null);
            draft.Add(nameof(_QrSizeMode), _QrSizeMode, _QrSizeMode != _QrAcceptedSizeMode);
            draft.Add(nameof(QrSizeInvert), QrSizeInvert.IsChecked, QrSizeInvert.IsChecked != _QrAcceptedInvert);
            foreach (var (mode, input) in _QrSizeInputs)
            {
                draft.Add(mode + "/X", input.X, input.X != input.AcceptedX);
                draft.Add(mode + "/Y", input.Y, input.Y != input.AcceptedY);
            }
            return draft;
        }
        /// <summary>
        /// Throws if the draft belongs to another engraving config. Fields are restored with
        /// Refreshing held so control events are not recorded as edits. Afterwards both versions
        /// are bumped, so edits prepared before the restore are no longer current.
        /// </summary>
        void Panels.IPropertyTopologyDraftPage.RestoreTopologyDraft(Panels.PropertyTopologyDraft draft)
        {
            if (!ReferenceEquals(draft.Config, QrCode?.Engraving)) throw new InvalidOperationException("The QR draft target changed.");
            _QrSizingRefreshing = true;
            try
            {
                if (draft.Presentation is RulerUnits unit) _QrSizingUnit = unit;
                if (draft.Fields.TryGetValue(nameof(_PendingFormat), out var format)) _PendingFormat = (BarcodeFormat?)format.Token;
                if (draft.Fields.TryGetValue(nameof(_QrSizeMode), out var mode)) _QrSizeMode = (QrSizeMode)mode.Token;
                if (draft.Fields.TryGetValue(nameof(QrSizeInvert), out var invert)) QrSizeInvert.IsChecked = (bool?)invert.Token;
                // Only modes already present in the input dictionary are restored; draft keys for
                // other modes are ignored.
                foreach (var (key, input) in _QrSizeInputs)
                {
                    if (draft.Fields.TryGetValue(key + "/X", out var x)) input.X = (string)x.Token;
                    if (draft.Fields.TryGetValue(key + "/Y", out var y)) input.Y = (string)y.Token;
                }
                QrSizeModeChoice.SelectedIndex = (int)_QrSizeMode;
                ShowQrSizeInputs();
            }
            finally
            {
                _QrSizingRefreshing = false;
            }
            _QrSizeVersion++;
            _QrFormatVersion++;
            RaisePropertyChanged(nameof(SelectedFormat));
            RaisePropertyChanged(nameof(FormatDescription));
            RaisePropertyChanged(nameof(IsDataMatrixSelected));
            RaisePropertyChanged(nameof(QrSizingUnitLabel));
        }

        public QrCode? QrCode { get; private set; }
        /// <summary>
        /// Follows the workspace ruler directly and shows millimetres when no workspace is known.
        /// </summary>
        public string LengthUnitLabel
        {
            get
            {
                var workspace = _TargetWorkspace;
                return workspace != null && workspace.RulerUnit == RulerUnits.Inch
                    ? Tr.T("Common_Inch")
                    : Tr.T("Common_Millimeter");
            }
        }

        /// <summary>
        /// Bound in display units. The setter converts back and writes only when the difference
        /// exceeds 1e-10, skipping values that differ only by rounding.
        /// </summary>
        public double CodeWidthDisplay
        {
            get => _ToDisplayUnits(QrCode?.CodeWidth ?? 0);
            set
            {
                if (QrCode == null)
                    return;

                double mmValue = _FromDisplayUnits(value);
                if (Math.Abs(QrCode.CodeWidth - mmValue) > 1e-10)
                    QrCode.CodeWidth = mmValue;
            }
        }

        public double CodeHeightDisplay
        {
            get => _ToDisplayUnits(QrCode?.CodeHeight ?? 0);
            set
            {
                if (QrCode == null)
                    return;

                double mmValue = _FromDisplayUnits(value);
                if (Math.Abs(QrCode.CodeHeight - mmValue) > 1e-10)
                    QrCode.CodeHeight = mmValue;
            }
        }

        public IEnumerable<BarcodeFormat> Formats => _TwoDFormats;

        /// <summary>
        /// A pending format takes priority over the model's, with QR_CODE when there is no code.
        /// The setter only records the pending value; the model is written at apply time.
        /// </summary>
        public BarcodeFormat SelectedFormat
        {
            get => _PendingFormat ?? QrCode?.Format ?? BarcodeFormat.QR_CODE;
            set
            {
                if (SelectedFormat != value)
                {
                    _PendingFormat = value;
                    _QrFormatVersion++;
                    RaisePropertyChanged(nameof(SelectedFormat));
                    RaisePropertyChanged(nameof(FormatDescription));
                    RaisePropertyChanged(nameof(IsDataMatrixSelected));
                }
            }
        }

        public ObservableCollection<AutoTextConfig> AutoTextConfigs => AutoTextDialog.GlobalConfigs;

        /// <summary>
        /// Shown only when exactly one effective config exists, otherwise null. Setting a value
        /// applies it as the single selection and commits at once.
        /// </summary>
        public AutoTextConfig? SelectedAutoTextConfig
        {
            get
            {
                var configs = QrCode?.GetEffectiveAutoTextConfigs();
                return configs?.Count == 1 ? configs[0] : null;
            }
            set
            {
                if (QrCode != null && value != null && AutoTextDialog.ApplyLegacySingleSelection(QrCode, value))
                {
                    CommitChange();
                    RaisePropertyChanged(nameof(SelectedAutoTextConfig));
                }
            }
        }

        public string FormatDescription => QrCode == null ? "" : GetDescription(SelectedFormat);

        /// <summary>
        /// True for DataMatrix, DataMatrixEcc000_140 and UserDefine, judged by the pending format
        /// when one exists.
        /// </summary>
        public bool IsDataMatrixSelected
        {
            get
            {
                var fmt = SelectedFormat;
                return fmt == BarcodeFormat.DataMatrix
                    || fmt == BarcodeFormat.DataMatrixEcc000_140
                    || fmt == BarcodeFormat.UserDefine;
            }
        }

        /// <summary>
        /// Unlike format and size, this setter writes to the model and commits immediately.
        /// </summary>
        public int DataMatrixErrorCorrectionLevel
        {
            get => QrCode?.DataMatrixErrorCorrectionLevel ?? 0;
            set
            {
                if (QrCode == null)
                    return;

                if (QrCode.DataMatrixErrorCorrectionLevel != value)
                {
                    QrCode.DataMatrixErrorCorrectionLevel = value;
                    CommitChange();
                    RaisePropertyChanged(nameof(DataMatrixErrorCorrectionLevel));
                }
            }
        }

        /// <summary>
        /// Formats offered in the list; GetDescription has a dedicated localized text for each of
        /// them.
        /// </summary>
        private static readonly List<BarcodeFormat> _TwoDFormats = new()
        {
            BarcodeFormat.QR_CODE,
            BarcodeFormat.Aztec,
            BarcodeFormat.DataMatrix,
            BarcodeFormat.DataMatrixEcc000_140,
            BarcodeFormat.UserDefine,
            BarcodeFormat.PDF417,
            BarcodeFormat.PDF417Truncated,
            BarcodeFormat.MicroPDF417,
            BarcodeFormat.MicroQRCode,
            BarcodeFormat.MaxiCode,
        };

        public QrCodePropertyPanel()
        {
        }

        /// <summary>
        /// The lifetime bump invalidates older edits, and the workspace must be known before
        /// InitializeQrSizingDraft picks the unit. InitializeComponent must create the sizing
        /// controls before the draft writes to them. The embedded body and text content are then
        /// set up, and the curve draft and the prepared apply hook are enabled.
        /// </summary>
        public override void Initialize(TELVIBEX.Common.BaseObject instance)
        {
            _QrEditLifetime++;
            QrCode = instance as QrCode;
            if (QrCode != null)
                QrCode.PropertyChanged += QrCode_PropertyChanged;

            _TargetWorkspace = InteractiveContext.Current?.Workspace;
            if (_TargetWorkspace != null)
                _TargetWorkspace.PropertyChanged += _Workspace_PropertyChanged;

            var context = InteractiveContext.Current;
            _SubscribedContext = context;
            if (context != null)
                context.PropertyChanged += _Context_PropertyChanged;

            DataContext = this;
            InitializeComponent();
            InitializeQrSizingDraft();

            if (QrCode?.Body != null)
            {
                EmbeddedBody?.Initialize(QrCode.Body);
                if (EmbeddedBody != null)
                    EmbeddedBody.ApplyRequested += EmbeddedBody_ApplyRequested;
            }
            EmbeddedTextContent?.Initialize(instance);
            EmbeddedTextContent?.EnablePreparedCodeDraft();
            if (EmbeddedBody != null && QrCode?.Body != null)
            {
                EmbeddedBody.CurveTransformGroup.EnableCurveDraft(QrCode.Body, QrCode, _TargetWorkspace);
                EmbeddedBody.PreparedApply = TryApplyPreparedQr;
            }
            this.RemoveSiblingPanelOfType<BodyPropertyPanel>();
        }

        /// <summary>
        /// Clearing Ready and bumping both counters first makes any pending capture or prepared
        /// edit stale before the subscriptions are removed.
        /// </summary>
        public override void Cleanup()
        {
            _QrSizingReady = false;
            _QrSizeVersion++;
            _QrEditLifetime++;
            if (EmbeddedBody != null)
                EmbeddedBody.ApplyRequested -= EmbeddedBody_ApplyRequested;
            EmbeddedBody?.Cleanup();
            EmbeddedTextContent?.Cleanup();
            if (QrCode != null)
            {
                QrCode.PropertyChanged -= QrCode_PropertyChanged;
                QrCode = null;
            }

            if (_TargetWorkspace != null)
                _TargetWorkspace.PropertyChanged -= _Workspace_PropertyChanged;

            var context = _SubscribedContext;
            _SubscribedContext = null;
            if (context != null)
                context.PropertyChanged -= _Context_PropertyChanged;
        }

        void EmbeddedBody_ApplyRequested(object? sender, EventArgs e) => ApplyPendingChanges();

        /// <summary>
        /// The prepared path runs first. Only when it reports NotHandled does this fall back to a
        /// pending shape conversion, or write the pending format directly before applying the text
        /// content.
        /// </summary>
        public override void ApplyPendingChanges()
        {
            if (TryApplyPreparedQr() != PreparedBodyApplyResult.NotHandled)
                return;
            if (EmbeddedTextContent?.HasPendingShapeConversion == true)
            {
                EmbeddedTextContent.ApplyPendingChanges();
                return;
            }
            if (QrCode != null && _PendingFormat.HasValue && QrCode.Format != _PendingFormat.Value)
            {
                QrCode.Format = _PendingFormat.Value;
                _PendingFormat = null;
                RaisePropertyChanged(nameof(SelectedFormat));
                RaisePropertyChanged(nameof(FormatDescription));
                RaisePropertyChanged(nameof(IsDataMatrixSelected));
            }
            EmbeddedTextContent?.ApplyPendingChanges();
        }

        /// <summary>
        /// A workspace swap moves the ruler subscription and refreshes every unit-dependent value.
        /// </summary>
        void _Context_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(InteractiveContext.Workspace))
            {
                _UpdateWorkspaceSubscription();
                _RaiseLengthRelatedPropertiesChanged();
            }
        }

        void _Workspace_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(TELVIBEX.Core.Workspace.RulerUnit))
            {
                _RaiseLengthRelatedPropertiesChanged();
            }
        }

        void _UpdateWorkspaceSubscription()
        {
            if (_TargetWorkspace != null)
                _TargetWorkspace.PropertyChanged -= _Workspace_PropertyChanged;

            _TargetWorkspace = InteractiveContext.Current?.Workspace;
            if (_TargetWorkspace != null)
                _TargetWorkspace.PropertyChanged += _Workspace_PropertyChanged;
        }

        /// <summary>
        /// Refreshes the sizing draft, which re-reads the unit only when the draft is clean, then
        /// the unit label and size displays.
        /// </summary>
        void _RaiseLengthRelatedPropertiesChanged()
        {
            RefreshQrSizingDraft();
            RaisePropertyChanged(nameof(LengthUnitLabel));
            RaisePropertyChanged(nameof(CodeWidthDisplay));
            RaisePropertyChanged(nameof(CodeHeightDisplay));
        }

        /// <summary>
        /// Every model change refreshes the sizing draft first, keeping untouched inputs in sync;
        /// specific properties then refresh their bound values.
        /// </summary>
        void QrCode_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            RefreshQrSizingDraft();
            if (e.PropertyName == nameof(QrCode.Format))
            {
                RaisePropertyChanged(nameof(SelectedFormat));
                RaisePropertyChanged(nameof(FormatDescription));
                RaisePropertyChanged(nameof(IsDataMatrixSelected));
            }
            if (e.PropertyName == nameof(QrCode.DataMatrixErrorCorrectionLevel))
            {
                RaisePropertyChanged(nameof(DataMatrixErrorCorrectionLevel));
            }
            if (e.PropertyName == "AutoText")
            {
                RaisePropertyChanged(nameof(SelectedAutoTextConfig));
            }
            else if (e.PropertyName == nameof(QrCode.CodeWidth))
            {
                RaisePropertyChanged(nameof(CodeWidthDisplay));
            }
            else if (e.PropertyName == nameof(QrCode.CodeHeight))
            {
                RaisePropertyChanged(nameof(CodeHeightDisplay));
            }
        }

        /// <summary>
        /// Opens the auto-text dialog over the main window. On OK the selected config is used if
        /// one was picked, otherwise the dialog's own config, and the change is committed.
        /// </summary>
        private void EditAutoTextFormat_Click(object sender, RoutedEventArgs e)
        {
            if (QrCode == null)
                return;

            var configWindow = new AutoTextDialog(QrCode.AutoText);
            configWindow.Owner = Application.Current.MainWindow;
            if (configWindow.ShowDialog() == true)
            {
                _ = configWindow.GetConfig();
                if (configWindow.SelectedConfig != null)
                {
                    QrCode.AutoText = configWindow.SelectedConfig;
                }
                else
                {
                    QrCode.AutoText = configWindow.GetConfig();
                }
                CommitChange();
            }
        }

        /// <summary>
        /// Divides by 25.4 only when the workspace ruler is inches; with no workspace, values pass
        /// through unchanged as millimetres.
        /// </summary>
        private double _ToDisplayUnits(double mmValue)
        {
            var workspace = _TargetWorkspace;
            if (workspace == null || workspace.RulerUnit != RulerUnits.Inch)
                return mmValue;

            return mmValue / 25.4;
        }

        private double _FromDisplayUnits(double displayValue)
        {
            var workspace = _TargetWorkspace;
            if (workspace == null || workspace.RulerUnit != RulerUnits.Inch)
                return displayValue;

            return displayValue * 25.4;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Maps each listed format to its localized description; any other value gets the default
        /// text.
        /// </summary>
        private static string GetDescription(BarcodeFormat format) => format switch
        {
            BarcodeFormat.QR_CODE => Tr.T("Qr_DescQrCode"),
            BarcodeFormat.Aztec => Tr.T("Qr_DescAztec"),
            BarcodeFormat.DataMatrix => Tr.T("Qr_DescDataMatrixEcc200"),
            BarcodeFormat.DataMatrixEcc000_140 => Tr.T("Qr_DescDataMatrixEcc000140"),
            BarcodeFormat.UserDefine => Tr.T("Qr_DescUserDefine"),
            BarcodeFormat.PDF417 => Tr.T("Qr_DescPdf417"),
            BarcodeFormat.PDF417Truncated => Tr.T("Qr_DescPdf417Truncated"),
            BarcodeFormat.MicroPDF417 => Tr.T("Qr_DescMicroPdf417"),
            BarcodeFormat.MicroQRCode => Tr.T("Qr_DescMicroQrCode"),
            BarcodeFormat.MaxiCode => Tr.T("Qr_DescMaxiCode"),
            _ => Tr.T("Qr_DescDefault"),
        };
    }
}
