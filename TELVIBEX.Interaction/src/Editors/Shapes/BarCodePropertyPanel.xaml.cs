/*
 * Drives a WPF property panel for a one-dimensional barcode shape. It exposes bindable settings
 * for format, size, font and auto-text, shows millimetre sizes in the workspace ruler unit, and
 * stages a chosen format in a pending field instead of writing it to the barcode at once.
 * Initialize subscribes to the barcode, the workspace and the interactive context and wires the
 * embedded body and text-content editors, and Cleanup undoes that. Applying first tries a prepared
 * edit that bundles the code-data and curve-transform drafts behind validity checks tied to an
 * edit lifetime counter. Otherwise it falls back to the text editor's own apply.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Common;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Dialogs;
using TELVIBEX.Interaction.Editors.Topology;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    /// <summary>
    /// BarCodePropertyPanel.xaml 的互動邏輯
    /// </summary>
    public partial class BarCodePropertyPanel : PropertyPanel, INotifyPropertyChanged, IPropertyTopologyDraftPage
    {
        /// <summary>
        /// Incremented by Initialize and Cleanup. Prepared edits capture it and stop acting once it
        /// differs, so a callback from an earlier binding cannot touch a newly bound barcode.
        /// </summary>
        private int _BarCodeEditLifetime;
        /// <summary>
        /// Incremented on every accepted SelectedFormat change. A prepared edit captures it, so
        /// choosing another format after preparation invalidates that edit and keeps the newer
        /// choice from being cleared on accept.
        /// </summary>
        private long _BarCodeFormatVersion;
        /// <summary>
        /// True while a prepared edit's guard scope is entered; TryPrepareObjectEdit refuses to
        /// prepare another edit during that time.
        /// </summary>
        private bool _BarCodeApplying;
        /// <summary>
        /// Format chosen in the panel but not yet applied; null means the barcode's stored format
        /// is shown.
        /// </summary>
        private BarcodeFormat? _PendingFormat;

        TELVIBEX.Interaction.Panels.PropertyTopologyDraft IPropertyTopologyDraftPage.CaptureTopologyDraft()
        {
            // The draft is keyed to this panel type, the barcode and its Engraving; the Add call's
            // last argument records whether a format was staged at all.
            var draft = new TELVIBEX.Interaction.Panels.PropertyTopologyDraft(typeof(BarCodePropertyPanel), BarCode, BarCode?.Engraving);
            draft.Add("Format", _PendingFormat, _PendingFormat.HasValue);
            return draft;
        }

        void IPropertyTopologyDraftPage.RestoreTopologyDraft(TELVIBEX.Interaction.Panels.PropertyTopologyDraft draft)
        {
            // A draft taken for a different Engraving object must not be replayed onto this
            // barcode, so a mismatch throws instead of restoring.
            if (!ReferenceEquals(draft.Config, BarCode?.Engraving))
                throw new InvalidOperationException("The barcode draft target changed.");
            // When the draft has no Format entry the current pending format is kept; the binding
            // is refreshed either way.
            if (draft.Fields.TryGetValue("Format", out var format))
                _PendingFormat = (BarcodeFormat?)format.Token;
            RaisePropertyChanged(nameof(SelectedFormat));
        }

        /// <summary>
        /// Returns NotHandled only when neither a shape conversion nor a prepared curve draft is
        /// pending, which lets ApplyPendingChanges take its fallback path. Group text targets with
        /// a pending conversion are handed to the text editor as a whole. Otherwise the barcode
        /// draft is validated and a prepared edit is built and applied. Every failure ends as
        /// Rejected, with a warning in all cases except cancellation.
        /// </summary>
        private PreparedBodyApplyResult TryApplyPreparedBarCode()
        {
            if (EmbeddedTextContent?.IsGroupTextTarget == true
                && EmbeddedTextContent.HasPendingShapeConversion)
                return EmbeddedTextContent.TryApplyGroupConversion(this, EmbeddedBody);
            if (EmbeddedTextContent?.HasPendingShapeConversion != true
                && EmbeddedBody?.CurveTransformGroup?.HasPreparedCurveDraft != true)
                return PreparedBodyApplyResult.NotHandled;
            // Comparing to false rather than testing for true lets a null EmbeddedTextContent pass
            // this step; TryPrepareObjectEdit then refuses it.
            if (EmbeddedTextContent?.ValidateBarcodeDraft(_PendingFormat, true) == false)
                return PreparedBodyApplyResult.Rejected;
            try
            {
                // When TryPrepareObjectEdit returns false, control leaves the try block and
                // reaches the generic invalid-input warning below.
                if (TryPrepareObjectEdit(out var prepared))
                {
                    PreparedPropertyPageEdit.Apply(new[] { prepared });
                    return PreparedBodyApplyResult.Applied;
                }
            }
            catch (OperationCanceledException)
            {
                return PreparedBodyApplyResult.Rejected;
            }
            catch (TELVIBEX.Core.Auxiliary.SurfaceMappingException ex)
            {
                // The full exception text goes to the diagnostic record, while the operator sees
                // only the message passed through OperatorErrorText.ForDisplay.
                OperatorErrorText.RecordDiagnostic(ex.ToString());
                var message = OperatorErrorText.ForDisplay(ex.Message);
                Messages.Warning(message);
                return PreparedBodyApplyResult.Rejected;
            }
            catch (CylinderProjectionValidationException ex)
            {
                OperatorErrorText.RecordDiagnostic(ex.ToString());
                Messages.Warning(ex.UserMessage);
                return PreparedBodyApplyResult.Rejected;
            }
            catch (ArgumentException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            // ArgumentException, InvalidOperationException and a refused preparation all end here
            // with the same localized invalid-input warning.
            Messages.Warning(Tr.T("PropertyApplyAll_Invalid"));
            return PreparedBodyApplyResult.Rejected;
        }

        /// <summary>
        /// Builds, but does not apply, one PreparedPropertyPageEdit covering the barcode's code
        /// data and the curve-transform parts. It returns false and leaves edit null if the panel
        /// is mid-apply or the barcode is detached. It also refuses if the barcode's model is not
        /// the current document, the layer is locked or the user lacks EntityProperty permission.
        /// The same happens if the draft format fails validation or either draft cannot be
        /// captured.
        /// </summary>
        internal override bool TryPrepareObjectEdit(out PreparedPropertyPageEdit edit)
        {
            edit = null;
            if (EmbeddedTextContent?.IsGroupTextTarget == true
                && EmbeddedTextContent.HasPendingShapeConversion)
            {
                // Group text targets with a pending conversion are prepared by the text editor
                // instead, so none of the barcode checks below apply to them.
                return EmbeddedTextContent.TryPrepareGroupConversion(this, EmbeddedBody, out edit);
            }
            var barcode = BarCode;
            var body = barcode?.Body;
            var owner = body?.Model;
            // The current context and workspace are captured so that Current can detect a switch
            // between preparation and apply.
            var context = InteractiveContext.Current;
            var workspace = _TargetWorkspace;
            var group = EmbeddedBody?.CurveTransformGroup;
            if (_BarCodeApplying || owner == null || group == null || EmbeddedTextContent == null
                || !ReferenceEquals(context?.Document, owner) || body.Layer?.IsLocked == true
                || !UserAccessRuntime.HasPermission(UserPermission.EntityProperty)
                || !EmbeddedTextContent.ValidateBarcodeDraft(_PendingFormat, true)
                || !group.TryCaptureCurveDraft(out var transform)
                || !EmbeddedTextContent.TryCapturePreparedCode(out var content))
                return false;
            // Snapshots of the lifetime, format version and pending format; the closures below
            // compare against them to detect any change made after preparation.
            var lifetime = _BarCodeEditLifetime;
            var formatVersion = _BarCodeFormatVersion;
            var parentFormat = _PendingFormat;
            // True while the panel still targets the same barcode, body, model, context and
            // workspace objects, and the same transform group. It also requires that the model
            // still finds the barcode by its Guid and that the edit lifetime has not moved on.
            bool Current()
                => lifetime == _BarCodeEditLifetime && ReferenceEquals(BarCode, barcode)
                   && ReferenceEquals(barcode.Body, body) && ReferenceEquals(body.Model, owner)
                   && ReferenceEquals(owner.FindInstance(barcode.Guid), barcode)
                   && ReferenceEquals(InteractiveContext.Current, context)
                   && ReferenceEquals(context.Document, owner)
                   && ReferenceEquals(_TargetWorkspace, workspace)
                   && ReferenceEquals(EmbeddedBody.CurveTransformGroup, group);
            // Adds to Current the checks that the staged format is unchanged, both drafts are
            // still current, and the layer lock and permission still allow editing. The edit
            // receives this as its validity check.
            bool Valid()
                => Current()
                   && _BarCodeFormatVersion == formatVersion
                   && _PendingFormat == parentFormat
                   && content.IsCurrent
                   && transform.IsCurrent
                   && body.Layer?.IsLocked != true
                   && UserAccessRuntime.HasPermission(UserPermission.EntityProperty);
            try
            {
                // Copied so that the format override below does not alter the captured content's
                // own Values.
                var preparedValues = new Dictionary<CodeDataField, object>(content.Values);
                if (parentFormat.HasValue)
                {
                    // If the text draft carries its own format and it differs from the panel's
                    // pending one, preparation is refused rather than picking one. Example: a
                    // draft Format of Code39 with a pending EAN_13 returns false, while a draft
                    // with no Format entry simply receives EAN_13.
                    if (preparedValues.TryGetValue(CodeDataField.Format, out var draftFormat)
                        && !Equals(draftFormat, parentFormat.Value))
                    {
                        return false;
                    }
                    preparedValues[CodeDataField.Format] = parentFormat.Value;
                }

                // The code-data part comes first, followed by whatever parts the transform draft
                // produces from the same values.
                var parts = new List<PreparedObjectEditPart>
                {
                    barcode.PrepareCodeDataEdit(owner, preparedValues)
                };
                parts.AddRange(transform.PrepareParts(
                    owner,
                    null,
                    preparedValues,
                    null,
                    null));

                // Checked again after building the parts, in case building them changed any of the
                // watched state.
                if (!Valid()) return false;
                edit = new PreparedPropertyPageEdit(
                    this,
                    owner,
                    parts,
                    Valid,
                    () =>
                    {
                        // Scopes are entered in the order applying flag, content, transform. If
                        // one throws, those already entered are released before the exception
                        // propagates.
                        var scopes = new List<IDisposable>();
                        try
                        {
                            scopes.Add(PreparedPropertyPageEdit.Enter(
                                () => _BarCodeApplying,
                                value =>
                                {
                                    // A guard released after the panel was rebound must not flip
                                    // the flag for the new binding.
                                    if (lifetime == _BarCodeEditLifetime)
                                        _BarCodeApplying = value;
                                }));
                            scopes.Add(content.Begin());
                            scopes.Add(transform.Begin());
                            return new BarCodeApplyGuards(scopes);
                        }
                        catch
                        {
                            new BarCodeApplyGuards(scopes).Dispose();
                            throw;
                        }
                    },
                    () =>
                    {
                        // After a rebind the accept step does nothing, leaving the new binding's
                        // drafts untouched.
                        if (!Current()) return;
                        content.Accept();
                        transform.Accept();
                        // The pending format is cleared only if the user did not pick another
                        // format after preparation; the bindings are refreshed either way.
                        if (_BarCodeFormatVersion == formatVersion && _PendingFormat == parentFormat)
                            _PendingFormat = null;
                        RaisePropertyChanged(nameof(SelectedFormat));
                        RaisePropertyChanged(nameof(FormatDescription));
                        RaisePropertyChanged(nameof(IsChecksumOptionVisible));
                    });
                return true;
            }
            catch (ArgumentException)
            {
                // Failures while building the parts are reported as a refused preparation rather
                // than as exceptions.
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// Holds the scopes entered for one apply and releases them in the reverse order of entry,
        /// passing each Dispose call through ObjectEditTransaction.Notify.
        /// </summary>
        private sealed class BarCodeApplyGuards : IDisposable
        {
            private List<IDisposable> _Guards;
            internal BarCodeApplyGuards(List<IDisposable> guards) => _Guards = guards;
            public void Dispose()
            {
                var guards = _Guards;
                // Clearing the field before releasing makes a second Dispose a no-op.
                _Guards = null;
                if (guards == null) return;
                foreach (var guard in guards.AsEnumerable().Reverse())
                    ObjectEditTransaction.Notify(guard.Dispose);
            }
        }
        /// <summary>
        /// Prepares this panel's share of an apply-all for the given owner model. It is blocked if
        /// there is no curve-transform group or the barcode is neither a direct nor a selected
        /// child. It is also blocked, with the group's reason, if the group cannot capture its
        /// remainder, and when preparation fails or yields an edit for another model. Otherwise
        /// Ready receives the prepared edit plus a check that the captured remainder is still
        /// current.
        /// </summary>
        internal PropertyPageApplyAllState CaptureConversionApplyAll(Model owner)
        {
            var group = EmbeddedBody?.CurveTransformGroup;
            if (group == null || !PropertyPageApplyAllState.IsDirectOrSelectedChild(BarCode))
                return PropertyPageApplyAllState.Blocked(this, "PropertyApplyAll_UnsupportedProxy");
            if (!group.TryCaptureApplyAllCurveRemainder(
                    out var rest,
                    out var remainderReason))
                return PropertyPageApplyAllState.Blocked(this, "PropertyApplyAll_UnsupportedDraft", remainderReason);
            if (!TryPrepareObjectEdit(out var owned) || owned.Owner != owner)
                return PropertyPageApplyAllState.Blocked(this, "PropertyApplyAll_Invalid");
            return PropertyPageApplyAllState.Ready(
                owned,
                () => rest.IsCurrent,
                this, EmbeddedBody, group, EmbeddedTextContent);
        }

        // 提供給 ComboBox 綁定的格式清單（僅一維條碼）
        private static readonly List<BarcodeFormat> _OneDFormats = new()
        {
            BarcodeFormat.Code128,
            BarcodeFormat.CODE_128_A,
            BarcodeFormat.Code128B,
            BarcodeFormat.Code128C,
            BarcodeFormat.US_POSTNET,
            BarcodeFormat.MSI,
            BarcodeFormat.EAN_128,
            BarcodeFormat.UCC_128,
            BarcodeFormat.EAN_13,
            BarcodeFormat.EAN_8,
            BarcodeFormat.UPC_A,
            BarcodeFormat.UPC_E,
            BarcodeFormat.ITF,
            BarcodeFormat.Code25,
            BarcodeFormat.FIM,
            BarcodeFormat.Codabar,
            BarcodeFormat.Code39,
            BarcodeFormat.Code93,
            BarcodeFormat.EAN_13_PLUS_2,
            BarcodeFormat.EAN_13_PLUS_5,
            BarcodeFormat.EAN_8_PLUS_2,
            BarcodeFormat.EAN_8_PLUS_5,
            BarcodeFormat.UPC_A_PLUS_2,
            BarcodeFormat.UPC_A_PLUS_5,
            BarcodeFormat.UPC_E_PLUS_2,
            BarcodeFormat.UPC_E_PLUS_5,
        };

        /// <summary>
        /// 當前條碼物件，用於綁定
        /// </summary>
        public BarCode BarCode { get; private set; }

        /// <summary>
        /// Workspace whose ruler unit drives the unit label and size conversion. It is replaced
        /// when the context switches workspace, and its PropertyChanged subscription moves along
        /// with it.
        /// </summary>
        private Workspace _TargetWorkspace;

        /// <summary>
        /// 依照目標 Workspace 的單位回傳 "Millimeter" 或 "Inch"，作為標籤後綴。
        /// </summary>
        public string LengthUnitLabel
        {
            get => _TargetWorkspace?.RulerUnit == Workspace.RulerUnits.Inch
                ? Tr.T("Common_Inch")
                : Tr.T("Common_Millimeter");
        }

        /// <summary>
        /// 顯示用條碼寬度：依當前單位轉換（MM 原樣；Inch = MM / 25.4）。
        /// 內部 BarCode 永遠以 mm 儲存，這裡僅作為 UI 顯示/輸入轉換。
        /// </summary>
        public double CodeWidthDisplay
        {
            // With no barcode the display reads 0 in either unit.
            get => _ToDisplayUnits(BarCode?.CodeWidth ?? 0.0);
            set
            {
                if (BarCode == null) return;
                var mmValue = _FromDisplayUnits(value);
                // Writes only when the converted value differs from the stored width by more than
                // 1e-10 mm. For example, a display of 2 in becomes 50.8 mm, and the width is
                // written only if it is not already that.
                if (Math.Abs(BarCode.CodeWidth - mmValue) > 1e-10)
                {
                    BarCode.CodeWidth = mmValue;
                }
            }
        }

        /// <summary>
        /// 顯示用條碼高度：同上。
        /// </summary>
        public double CodeHeightDisplay
        {
            // Same null and tolerance handling as CodeWidthDisplay, applied to CodeHeight.
            get => _ToDisplayUnits(BarCode?.CodeHeight ?? 0.0);
            set
            {
                if (BarCode == null) return;
                var mmValue = _FromDisplayUnits(value);
                if (Math.Abs(BarCode.CodeHeight - mmValue) > 1e-10)
                {
                    BarCode.CodeHeight = mmValue;
                }
            }
        }

        /// <summary>
        /// Barcode format list, only one-dimensional.
        /// </summary>
        public IEnumerable<BarcodeFormat> Formats
        {
            // Returns the shared static list, so the selector offers only these formats even
            // though the descriptions and sample content also cover DataMatrix and UserDefine.
            get => _OneDFormats;
        }

        /// <summary>
        /// Currently selected format.
        /// </summary>
        public BarcodeFormat SelectedFormat
        {
            // Resolution order: the staged format, then the barcode's stored format, then Code128
            // when there is no barcode.
            get => _PendingFormat ?? BarCode?.Format ?? BarcodeFormat.Code128;
            set
            {
                // Compared against the effective value, so picking the format already shown stages
                // nothing. Picking the stored format while another one is pending does stage it
                // explicitly.
                if (SelectedFormat == value) return;
                _PendingFormat = value;
                // Bumping the version invalidates any edit prepared before this choice.
                _BarCodeFormatVersion++;
                RaisePropertyChanged(nameof(SelectedFormat));
                RaisePropertyChanged(nameof(FormatDescription));
                RaisePropertyChanged(nameof(IsChecksumOptionVisible));
            }
        }

        /// <summary>
        /// Whether to show the ReadableContent (HRI) / checksum options.
        /// </summary>
        public bool IsChecksumOptionVisible
        {
            get
            {
                // Without a barcode the options stay hidden. With one, visibility follows the
                // effective format, so it changes as soon as a format is staged, before anything
                // is applied.
                if (BarCode == null) return false;
                return SelectedFormat switch
                {
                    BarcodeFormat.EAN_13 => true,
                    BarcodeFormat.EAN_8 => true,
                    BarcodeFormat.UPC_A => true,
                    BarcodeFormat.UPC_E => true,
                    BarcodeFormat.EAN_13_PLUS_2 => true,
                    BarcodeFormat.EAN_13_PLUS_5 => true,
                    BarcodeFormat.EAN_8_PLUS_2 => true,
                    BarcodeFormat.EAN_8_PLUS_5 => true,
                    BarcodeFormat.UPC_A_PLUS_2 => true,
                    BarcodeFormat.UPC_A_PLUS_5 => true,
                    BarcodeFormat.UPC_E_PLUS_2 => true,
                    BarcodeFormat.UPC_E_PLUS_5 => true,
                    BarcodeFormat.MSI => true,
                    BarcodeFormat.US_POSTNET => true,
                    BarcodeFormat.Code39 => true,
                    BarcodeFormat.Codabar => true,
                    BarcodeFormat.ITF => true,
                    _ => false
                };
            }
        }

        /// <summary>
        /// Collection of auto-text configurations.
        /// </summary>
        public ObservableCollection<AutoTextConfig> AutoTextConfigs => AutoTextDialog.GlobalConfigs;

        public AutoTextConfig SelectedAutoTextConfig
        {
            get
            {
                // Shows a config only when exactly one is in effect; none or several yield null.
                var configs = BarCode?.GetEffectiveAutoTextConfigs();
                return configs?.Count == 1 ? configs[0] : null;
            }
            set
            {
                // A null selection is ignored. The change is committed and announced only when
                // ApplyLegacySingleSelection reports that it took effect.
                if (BarCode != null && value != null
                    && AutoTextDialog.ApplyLegacySingleSelection(BarCode, value))
                {
                    CommitChange();
                    base.RaisePropertyChanged(nameof(SelectedAutoTextConfig));
                }
            }
        }

        /// <summary>
        /// Returns the description text for the currently selected format, bound to the format description label.
        /// </summary>
        public string FormatDescription
        {
            get
            {
                // Empty without a barcode; otherwise the description follows the effective,
                // possibly staged, format.
                if (BarCode == null) return "";
                return GetDescription(SelectedFormat);
            }
        }

        /// <summary>
        /// Gets short default data suitable for the given barcode format.
        /// </summary>
        private static string GetDefaultContentForFormat(BarcodeFormat format)
        {
            // The fixed-length EAN/UPC samples and their add-on variants all pass
            // IsValidContentForFormat. Each add-on sample is the main sample, including its check
            // digit, followed by 2 or 5 supplement digits, and any format not listed gets 123456.
            return format switch
            {
                // EAN-13 → 12 digits + check digit
                BarcodeFormat.EAN_13 => "6901234567892",
                BarcodeFormat.EAN_8 => "12345670",
                BarcodeFormat.UPC_A => "012345678905",
                BarcodeFormat.UPC_E => "0000019",    // zero-compressed UPC-E sample
                BarcodeFormat.EAN_13_PLUS_2 => "690123456789212",
                BarcodeFormat.EAN_13_PLUS_5 => "690123456789212345",
                BarcodeFormat.EAN_8_PLUS_2 => "1234567012",
                BarcodeFormat.EAN_8_PLUS_5 => "1234567012345",
                BarcodeFormat.UPC_A_PLUS_2 => "01234567890512",
                BarcodeFormat.UPC_A_PLUS_5 => "01234567890512345",
                BarcodeFormat.UPC_E_PLUS_2 => "000001912",
                BarcodeFormat.UPC_E_PLUS_5 => "000001912345",
                // Variable-length
                BarcodeFormat.ITF => "123456",
                BarcodeFormat.Code25 => "123456",
                BarcodeFormat.MSI => "123456",
                BarcodeFormat.US_POSTNET => "123456",
                BarcodeFormat.Codabar => "A123456A",
                BarcodeFormat.Code39 => "ABC123",
                BarcodeFormat.FIM => "A",
                BarcodeFormat.EAN_128 => "[01]69012345678925",
                BarcodeFormat.UCC_128 => "[01]69012345678925",
                BarcodeFormat.DataMatrixEcc200 => "123456",
                BarcodeFormat.DATA_MATRIX_ECC_000_140 => "123456",
                BarcodeFormat.UserDefine => "255,0,170,85",
                _ => "123456",
            };
        }

        /// <summary>
        /// Determines whether the content conforms to the fixed digit length and patterns required by each format.
        /// </summary>
        private static bool IsValidContentForFormat(string content, BarcodeFormat format)
        {
            // Null is treated as empty, and empty content is invalid for every format, including
            // those the default branch would otherwise accept.
            if (content == null) content = string.Empty;
            if (content.Length == 0) return false;

            bool IsAllDigits(string s) => s.All(char.IsDigit);

            switch (format)
            {
                // EAN-13, EAN-8 and UPC-A accept the main digits alone (12, 7 or 11 of them), or
                // with one more digit that must be the correct mod-10 check digit.
                case BarcodeFormat.EAN_13:
                    return IsAllDigits(content)
                        && (content.Length == 12 || (content.Length == 13 && HasValidMod10CheckDigit(content)));
                case BarcodeFormat.EAN_8:
                    return IsAllDigits(content)
                        && (content.Length == 7 || (content.Length == 8 && HasValidMod10CheckDigit(content)));
                case BarcodeFormat.UPC_A:
                    return IsAllDigits(content)
                        && (content.Length == 11 || (content.Length == 12 && HasValidMod10CheckDigit(content)));
                // UPC-E is checked only for length 7 or 8 and a leading 0 or 1; no check digit is
                // verified.
                case BarcodeFormat.UPC_E:
                    if (!IsAllDigits(content)) return false;
                    if (content.Length != 7 && content.Length != 8) return false;
                    if (content[0] != '0' && content[0] != '1') return false;
                    return true;
                // Combined / add-on barcodes: main + 2 or 5 supplement digits,
                // optional trailing main check.
                case BarcodeFormat.EAN_13_PLUS_2:
                    return IsValidEanUpcPlus(content, 12, 13, 2);
                case BarcodeFormat.EAN_13_PLUS_5:
                    return IsValidEanUpcPlus(content, 12, 13, 5);
                case BarcodeFormat.EAN_8_PLUS_2:
                    return IsValidEanUpcPlus(content, 7, 8, 2);
                case BarcodeFormat.EAN_8_PLUS_5:
                    return IsValidEanUpcPlus(content, 7, 8, 5);
                case BarcodeFormat.UPC_A_PLUS_2:
                    return IsValidEanUpcPlus(content, 11, 12, 2);
                case BarcodeFormat.UPC_A_PLUS_5:
                    return IsValidEanUpcPlus(content, 11, 12, 5);
                case BarcodeFormat.UPC_E_PLUS_2:
                    return IsValidUpcEPlus(content, 2);
                case BarcodeFormat.UPC_E_PLUS_5:
                    return IsValidUpcEPlus(content, 5);
                case BarcodeFormat.ITF:
                    // ITF encodes digits in pairs, so the length must be even: 123456 passes and
                    // 12345 fails.
                    return IsAllDigits(content) && content.Length % 2 == 0;
                case BarcodeFormat.Code25:
                case BarcodeFormat.MSI:
                case BarcodeFormat.US_POSTNET:
                    return IsAllDigits(content);
                case BarcodeFormat.Code39:
                    // The alphabet holds only upper-case letters, so abc fails while ABC123
                    // passes.
                    const string code39Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ $%+-./";
                    return content.All(c => code39Alphabet.IndexOf(c) >= 0);
                case BarcodeFormat.Codabar:
                    // Requires guard characters A to D at both ends, so the shortest valid content
                    // is two characters; the characters between the guards are not checked.
                    return content.Length >= 2
                        && IsCodabarGuard(content[0])
                        && IsCodabarGuard(content[^1]);
                case BarcodeFormat.FIM:
                    return content.Length == 1 && "ABCDE".IndexOf(content[0]) >= 0;
                // Formats without a rule here, such as the Code128 variants, Code93, EAN_128 and
                // UCC_128, accept any non-empty content.
                default:
                    return true;
            }
        }

        // EAN/UPC-A add-ons: main digits without or with a trailing mod10 check,
        // followed by the supplement digits; all digits.
        private static bool IsValidEanUpcPlus(string content, int mainNoSum, int mainWithSum, int suppLen)
        {
            // The content must hold at least one main digit besides the supplement. For
            // EAN_13_PLUS_2, 14 digits give a 12-digit main part that passes without a check. 15
            // digits give a 13-digit main part whose last digit must pass the mod-10 check, and
            // any other main length fails.
            if (content.Length < suppLen + 1 || !content.All(char.IsDigit)) return false;
            int mainLen = content.Length - suppLen;
            if (mainLen == mainNoSum) return true;
            return mainLen == mainWithSum
                && HasValidMod10CheckDigit(content.Substring(0, mainLen));
        }

        // UPC-E add-ons: 7 or 8 main digits starting with 0 or 1,
        // followed by the supplement digits; all digits.
        private static bool IsValidUpcEPlus(string content, int suppLen)
        {
            // As with UPC_E, the main part must be 7 or 8 digits starting with 0 or 1, and no
            // check digit is verified. For example, 000001912 with suppLen 2 has a 7-digit main
            // part and passes.
            if (content.Length < suppLen + 1 || !content.All(char.IsDigit)) return false;
            int mainLen = content.Length - suppLen;
            return (mainLen == 7 || mainLen == 8) && (content[0] == '0' || content[0] == '1');
        }

        private static bool IsCodabarGuard(char c) => c is 'A' or 'B' or 'C' or 'D';

        /// <summary>
        /// Treats the last digit as the check digit and weights the others 3, 1, 3, ... starting
        /// from the digit next to it. For 12345670 the sum is 7·3+6+5·3+4+3·3+2+1·3 = 60, and (10 -
        /// 60 % 10) % 10 = 0 matches the final 0. The outer % 10 turns a remainder of 0 into a
        /// check of 0 rather than 10.
        /// </summary>
        private static bool HasValidMod10CheckDigit(string digits)
        {
            // Fewer than two digits leaves nothing to check against, so such input is rejected.
            if (string.IsNullOrEmpty(digits) || !digits.All(char.IsDigit) || digits.Length < 2)
                return false;

            int sum = 0;
            bool factorThree = true;
            for (int i = digits.Length - 2; i >= 0; i--)
            {
                int digit = digits[i] - '0';
                sum += factorThree ? digit * 3 : digit;
                factorThree = !factorThree;
            }

            int expectedCheck = (10 - (sum % 10)) % 10;
            return expectedCheck == digits[^1] - '0';
        }

        /// <summary>
        /// Returns the full description text for the given format.
        /// </summary>
        private static string GetDescription(BarcodeFormat format)
        {
            // Any format not listed falls back to the generic Barcode_DescDefault text.
            return format switch
            {
                BarcodeFormat.CODE_128_A => Tr.T("Barcode_DescCode128A"),
                BarcodeFormat.Code128B => Tr.T("Barcode_DescCode128B"),
                BarcodeFormat.Code128C => Tr.T("Barcode_DescCode128C"),
                BarcodeFormat.US_POSTNET => Tr.T("Barcode_DescPostNet"),
                BarcodeFormat.MSI => Tr.T("Barcode_DescMsi"),
                BarcodeFormat.Code128 => Tr.T("Barcode_DescCode128"),
                BarcodeFormat.DataMatrixEcc200 => Tr.T("Barcode_DescDataMatrixEcc200"),
                BarcodeFormat.DATA_MATRIX_ECC_000_140 => Tr.T("Barcode_DescDataMatrixEcc000140"),
                BarcodeFormat.UserDefine => Tr.T("Barcode_DescUserDefine"),
                BarcodeFormat.EAN_13 => Tr.T("Barcode_DescEan13"),
                BarcodeFormat.EAN_8 => Tr.T("Barcode_DescEan8"),
                BarcodeFormat.UPC_A => Tr.T("Barcode_DescUpcA"),
                BarcodeFormat.UPC_E => Tr.T("Barcode_DescUpcE"),
                BarcodeFormat.ITF => Tr.T("Barcode_DescItf"),
                BarcodeFormat.Codabar => Tr.T("Barcode_DescCodabar"),
                BarcodeFormat.Code39 => Tr.T("Barcode_DescCode39"),
                BarcodeFormat.Code93 => Tr.T("Barcode_DescCode93"),
                BarcodeFormat.Code25 => Tr.T("Barcode_DescCode25"),
                BarcodeFormat.FIM => Tr.T("Barcode_DescFim"),
                BarcodeFormat.EAN_128 => Tr.T("Barcode_DescEan128"),
                BarcodeFormat.UCC_128 => Tr.T("Barcode_DescUcc128"),
                BarcodeFormat.EAN_13_PLUS_2 => Tr.T("Barcode_DescEan13Plus2"),
                BarcodeFormat.EAN_13_PLUS_5 => Tr.T("Barcode_DescEan13Plus5"),
                BarcodeFormat.EAN_8_PLUS_2 => Tr.T("Barcode_DescEan8Plus2"),
                BarcodeFormat.EAN_8_PLUS_5 => Tr.T("Barcode_DescEan8Plus5"),
                BarcodeFormat.UPC_A_PLUS_2 => Tr.T("Barcode_DescUpcAPlus2"),
                BarcodeFormat.UPC_A_PLUS_5 => Tr.T("Barcode_DescUpcAPlus5"),
                BarcodeFormat.UPC_E_PLUS_2 => Tr.T("Barcode_DescUpcEPlus2"),
                BarcodeFormat.UPC_E_PLUS_5 => Tr.T("Barcode_DescUpcEPlus5"),
                _ => Tr.T("Barcode_DescDefault")
            };
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public BarCodePropertyPanel()
        {
        }

        /// <summary>
        /// Initialize from Shape
        /// </summary>
        /// <param name="instance"></param>
        public override void Initialize(BaseObject instance)
        {
            // Bumping the lifetime first makes any edit prepared for a previous binding stale, and
            // any format staged under that binding is dropped.
            _BarCodeEditLifetime++;
            _PendingFormat = null;
            // A non-barcode instance leaves BarCode null, so the bound properties show their
            // defaults and preparation refuses.
            BarCode = instance as BarCode;
            if (BarCode != null)
            {
                BarCode.PropertyChanged += BarCode_PropertyChanged;
            }

            // 取得目前 Workspace 以換算單位標籤
            _TargetWorkspace = InteractiveContext.Current?.Workspace;
            if (_TargetWorkspace != null)
            {
                _TargetWorkspace.PropertyChanged += _Workspace_PropertyChanged;
            }
            // Monitor global context switches to ensure the panel label is up-to-date.
            var context = InteractiveContext.Current;
            if (context != null)
            {
                context.PropertyChanged += _Context_PropertyChanged;
            }

            // Set DataContext = this before InitializeComponent.
            DataContext = this;

            InitializeComponent();
            if (BarCode?.Body != null)
            {
                EmbeddedBody?.Initialize(BarCode.Body);
                if (EmbeddedBody != null)
                    EmbeddedBody.ApplyRequested += EmbeddedBody_ApplyRequested;
            }
            // Removes any sibling BodyPropertyPanel; body properties are edited through
            // EmbeddedBody in this panel.
            this.RemoveSiblingPanelOfType<BodyPropertyPanel>();
            EmbeddedTextContent?.Initialize(instance);
            EmbeddedTextContent?.EnablePreparedCodeDraft();
            if (EmbeddedBody != null)
            {
                if (BarCode?.Body != null)
                {
                    // The curve draft and the prepared-apply hook are set up only when the barcode
                    // has a body; without one, the body editor has no prepared path into this
                    // panel.
                    EmbeddedBody.CurveTransformGroup.EnableCurveDraft(
                        BarCode.Body,
                        BarCode,
                        _TargetWorkspace);
                    EmbeddedBody.PreparedApply = TryApplyPreparedBarCode;
                }
            }
        }

        /// <summary>
        /// Cleanup
        /// </summary>
        public override void Cleanup()
        {
            // Bumping the lifetime makes the guards and accept callbacks of edits prepared before
            // cleanup do nothing.
            _BarCodeEditLifetime++;
            if (EmbeddedBody != null)
                EmbeddedBody.ApplyRequested -= EmbeddedBody_ApplyRequested;
            EmbeddedBody?.Cleanup();
            EmbeddedTextContent?.Cleanup();
            if (BarCode != null)
            {
                BarCode.PropertyChanged -= BarCode_PropertyChanged;
                BarCode = null;
            }
            if (_TargetWorkspace != null)
            {
                _TargetWorkspace.PropertyChanged -= _Workspace_PropertyChanged;
            }
            var context = InteractiveContext.Current;
            if (context != null)
            {
                context.PropertyChanged -= _Context_PropertyChanged;
            }
        }

        private void EmbeddedBody_ApplyRequested(object sender, EventArgs e)
        {
            ApplyPendingChanges();
        }

        /// <summary>
        /// Applies staged changes.
        /// </summary>
        public override void ApplyPendingChanges()
        {
            // Order matters here. A prepared apply, whether applied or rejected, ends the call.
            // Next, a pending shape conversion is applied by the text editor alone, leaving the
            // staged format untouched. Otherwise the staged format is pushed into the text editor
            // before it applies.
            if (TryApplyPreparedBarCode() != PreparedBodyApplyResult.NotHandled)
                return;
            if (EmbeddedTextContent?.HasPendingShapeConversion == true)
            {
                EmbeddedTextContent.ApplyPendingChanges();
                return;
            }
            if (EmbeddedTextContent != null && _PendingFormat.HasValue)
                EmbeddedTextContent.SelectedFormat = _PendingFormat.Value;
            EmbeddedTextContent?.ApplyPendingChanges();

            // The staged format is dropped only once the barcode reports that same format, so a
            // failed apply keeps it staged.
            if (BarCode != null && _PendingFormat == BarCode.Format) _PendingFormat = null;
        }

        private void _Context_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // On a workspace switch the ruler-unit subscription moves to the new workspace before
            // the unit-dependent values are re-read.
            if (e.PropertyName == nameof(InteractiveContext.Workspace))
            {
                _UpdateWorkspaceSubscription();
                _RaiseLengthRelatedPropertiesChanged();
            }
        }

        private void _Workspace_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Workspace.RulerUnit))
            {
                _RaiseLengthRelatedPropertiesChanged();
            }
        }

        /// <summary>
        /// Detaches from the old workspace before attaching to the new one, so RulerUnit changes
        /// are heard from only one workspace.
        /// </summary>
        private void _UpdateWorkspaceSubscription()
        {
            if (_TargetWorkspace != null)
            {
                _TargetWorkspace.PropertyChanged -= _Workspace_PropertyChanged;
            }
            _TargetWorkspace = InteractiveContext.Current?.Workspace;
            if (_TargetWorkspace != null)
            {
                _TargetWorkspace.PropertyChanged += _Workspace_PropertyChanged;
            }
        }

        private void _RaiseLengthRelatedPropertiesChanged()
        {
            RaisePropertyChanged(nameof(LengthUnitLabel));
            RaisePropertyChanged(nameof(CodeWidthDisplay));
            RaisePropertyChanged(nameof(CodeHeightDisplay));
        }
        /// <summary>
        /// BarCode property changed → update property panel bindings
        /// </summary>
        private void BarCode_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Maps barcode property names to the panel properties derived from them; other changes
            // raise nothing here.
            if (e.PropertyName == nameof(BarCode.Format))
            {
                RaisePropertyChanged(nameof(SelectedFormat));
                RaisePropertyChanged(nameof(FormatDescription));
                RaisePropertyChanged(nameof(IsChecksumOptionVisible));
            }
            else if (e.PropertyName == nameof(BarCode.AutoText))
            {
                RaisePropertyChanged(nameof(SelectedAutoTextConfig));
            }
            else if (e.PropertyName == nameof(BarCode.CodeWidth))
            {
                RaisePropertyChanged(nameof(CodeWidthDisplay));
            }
            else if (e.PropertyName == nameof(BarCode.CodeHeight))
            {
                RaisePropertyChanged(nameof(CodeHeightDisplay));
            }
        }

        /// <summary>
        /// Select font button click
        /// </summary>
        private void SelectFont_Click(object sender, RoutedEventArgs e)
        {
            if (BarCode == null) return;
            // The font path and size are written only when the dialog is confirmed.
            var dlg = new FontSelectionDialog(BarCode.FontSize, BarCode.FontPath);
            dlg.Owner = Application.Current.MainWindow;
            if (dlg.ShowDialog() == true)
            {
                BarCode.FontPath = dlg.ResultPath;
                BarCode.FontSize = dlg.SelectedSize;
            }
        }

        /// <summary>
        /// Event handler to open the Auto-Text Format dialog.
        /// </summary>
        private void EditAutoTextFormat_Click(object sender, RoutedEventArgs e)
        {
            if (BarCode == null) return;

            // The dialog takes the text config of the editing object directly.
            var dialog = new AutoTextDialog(BarCode.AutoText);
            dialog.Owner = Application.Current.MainWindow;

            // Display the dialog modally.
            if (dialog.ShowDialog() == true)
            {
                // 由對話框單一設定回掛目前條碼的 AutoText。
                dialog.GetConfig();
                // A config selected in the dialog takes precedence; otherwise the result of the
                // dialog's GetConfig is assigned.
                if (dialog.SelectedConfig != null)
                {
                    BarCode.AutoText = dialog.SelectedConfig;
                }
                else
                {
                    BarCode.AutoText = dialog.GetConfig();
                }
                // 無焦點變更事件可觸發寫回：直接提交以點亮 Apply 按鈕。
                CommitChange();
            }
        }

        // 將內部的 mm 值轉換為「顯示單位」（MM 不變、Inch = MM / 25.4）
        private double _ToDisplayUnits(double mmValue)
        {
            // Example: 25.4 mm displays as 1 in. Any unit other than Inch, or a missing workspace,
            // shows millimetres unchanged.
            return _TargetWorkspace?.RulerUnit == Workspace.RulerUnits.Inch
                ? mmValue / 25.4
                : mmValue;
        }

        // Convert into MM (the internal memory unit) based on the current display unit (Inch = Inch × 25.4)
        private double _FromDisplayUnits(double displayValue)
        {
            // Inverse of _ToDisplayUnits: 2 in becomes 50.8 mm.
            return _TargetWorkspace?.RulerUnit == Workspace.RulerUnits.Inch
                ? displayValue * 25.4
                : displayValue;
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for the given name whenever anything is subscribed.
        /// </summary>
        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
