/*
 * Backs the editing page for a text shape: the font-size dialog, the height and spacing boxes of
 * rectangle text, bold and italic choices for the primary and other fonts, text-jump settings, and
 * turning a text inside a group into a code or a code back into a text. Unapplied user edits live
 * in nullable draft fields, and null means "show what the target or its font file says". Each
 * draft setter bumps _CodeDraftVersion, and a prepared conversion edit stays current only while
 * that counter, the target and the captured drafts are unchanged. The Sync methods drop drafts
 * when the target changes or while undo is restoring.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

using TELVIBEX.Core;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Editors.Topology;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Resources.Localization;

using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Shapes.Primitives;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    public partial class TextContentPropertyPanel : PropertyPanel, IPropertyTopologyDraftPage, INotifyPropertyChanged
    {
        /// <summary>
        /// Set while a size refresh waits on the dispatcher, so repeated requests collapse into one
        /// pending callback.
        /// </summary>
        private bool _RectangleSizeRefreshQueued;

        /// <summary>
        /// Target the style drafts were made for; SyncTextStyleDraft compares it with Target to
        /// drop drafts left from a previous shape.
        /// </summary>
        private Text _TextStyleTarget;
        /// <summary>
        /// Null means no user choice, so the matching getter falls back to the font file's face
        /// style or the target's flag.
        /// </summary>
        private bool? _PrimaryBoldDraft;
        private bool? _PrimaryItalicDraft;
        private bool? _OtherBoldDraft;
        private bool? _OtherItalicDraft;

        /// <summary>
        /// Target the jump drafts belong to; the drafts are cleared when it no longer matches
        /// Target.
        /// </summary>
        private Text _TextJumpTarget;
        private bool? _TextJumpEnabledDraft;
        private string _TextJumpSizeDraft;

        private bool _OtherFontDraftChanged;
        private bool _RefreshingOtherFonts;
        private FontEntry _SelectedOtherFont;


        private bool _PreparedCodeDraft;
        private bool _ApplyingCodeDraft;
        private bool _UpdatingCodeSpacingMode;
        /// <summary>
        /// Bumped by the style and jump setters; TryPrepareGroupConversion records it, and its
        /// prepared edit stops being current once the value moves on.
        /// </summary>
        private long _CodeDraftVersion;
        private long _CodeFormatDraftVersion;
        private long _CodeSpacingDraftVersion;
        /// <summary>
        /// Last text the panel itself wrote into the spacing box; if the box still shows it, the
        /// user has not typed over it and a refresh may replace it.
        /// </summary>
        private string _CodeAcceptedSpacingText;
        private string _CodeAcceptedHeightText;
        private TextSpacingMode? _PendingCodeSpacingMode;

        /// <summary>
        /// Weak, so a pending focus request does not keep a deleted text alive.
        /// </summary>
        private static WeakReference<Text> _InitialContentFocusTarget;

        /// <summary>The content box takes focus when the page first opens for this newly placed text.</summary>
        internal static void RequestInitialContentFocus(Text text)
        {
            // Replaces any earlier request, so only the most recently placed text gets initial
            // focus.
            _InitialContentFocusTarget = new WeakReference<Text>(text);
        }

        private object _TargetDocument;
        private bool _Initializing;
        private bool _UpdatingTextBoxes;
        private bool _ApplyingPendingChanges;
        private bool _WritingAutoTextConfigs;
        private bool _SynchronizingAutoTextConfigs;
        private bool _FontDraftChanged;
        private bool _UpdatingContentTextBox;
        private bool _FontImportPending;
        private long _FontCatalogRequest;
        private FontEntry _PreviewFont;
        private FontEntry _PendingPreviewFont;
        private System.Windows.Threading.DispatcherTimer _FontPreviewTimer;
        private BarcodeFormat? _PendingFormat;
        private FontTypeOption _SelectedFontType;
        private FontEntry _SelectedFont;
        private Dictionary<TextFontType, List<FontEntry>> _AllFontsByType;

        /// <summary>
        /// Returns true when the content can be used with the format: an authored-only check passes
        /// an unchanged barcode, and non-barcode fonts, QR codes and auto text skip the encode
        /// check. Content comes from the content box, else the code's Content, else TextContent.
        /// The error label is updated to match the result.
        /// </summary>
        internal bool ValidateBarcodeDraft(BarcodeFormat? formatOverride = null, bool authoredOnly = false)
        {
            var format = formatOverride ?? SelectedFormat;
            var content = TbContent?.Text ?? (Target as CodeBase)?.Content ?? Target?.TextContent;
            bool unchanged = authoredOnly &&
                             Target is BarCode barcode &&
                             format == barcode.Format &&
                             (barcode.AutoTextEnabled || content == barcode.Content);
            bool valid = unchanged ||
                         !IsBarcodeFontSelected ||
                         Target is QrCode ||
                         (Target?.AutoTextEnabled ?? false) ||
                         BarCode.CanEncodeContent(content, format, (Target as BarCode)?.AddChecksum ?? false);
            if (BarcodeContentError != null)
            {
                BarcodeContentError.Text = valid
                    ? ""
                    : string.Format(Tr.T("Barcode_InvalidContentForFormat"),
                        BarcodeFormatNameConverter.FormatName(format));
                BarcodeContentError.Visibility = valid ? Visibility.Collapsed : Visibility.Visible;
                // UpdateLayout first, so the error label that was just made visible has a position
                // before it is scrolled into view.
                if (!valid && IsLoaded)
                {
                    UpdateLayout();
                    BarcodeContentError.BringIntoView();
                }
            }
            return valid;
        }

        /// <summary>
        /// Exact type match: subclasses of Text other than RectangleText do not get the font-size
        /// editor.
        /// </summary>
        private bool HasFontSizeEditor => Target is RectangleText ||
                                         Target?.GetType() == typeof(Core.Shapes.Text);

        public Visibility FontSizeVisibility =>
            HasFontSizeEditor ? Visibility.Visible : Visibility.Collapsed;

        public Visibility HeightLabelVisibility =>
            HasFontSizeEditor ? Visibility.Collapsed : Visibility.Visible;

        internal FontSizeDialog CreateFontSizeDialog()
        {
            // A height below 0.001, not finite, or not parseable as an invariant-culture number
            // (for example "0.0005" or "abc") gives no dialog.
            if (!_CanEditTarget(null) || !HasFontSizeEditor ||
                !double.TryParse(TbHeight.Text, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var height) ||
                !double.IsFinite(height) || height < 1E-3)
            {
                return null;
            }
            var target = Target;
            var context = InteractiveContext.Current;
            var workspace = context?.Workspace;
            var owner = target.Body?.Model;
            var unit = workspace?.RulerUnit;
            // The target must belong to the current document, be found there by its Guid, and be a
            // direct or selected child.
            if (owner is null || context?.Document != owner ||
                owner.FindInstance(target.Guid) != target ||
                !PropertyPageApplyAllState.IsDirectOrSelectedChild(target))
            {
                return null;
            }
            // Signature and topology draft are captured now so ApplyToDraft can refuse to write
            // once anything shifted while the dialog was open.
            var signature = target.DisplaySignature;
            var before = ((IPropertyTopologyDraftPage)this).CaptureTopologyDraft();
            var dialog = new FontSizeDialog(
                height, unit == Core.Workspace.RulerUnits.Inch)
            {
                Owner = Window.GetWindow(this),
                ApplyToDraft = value =>
                {
                    // Every condition checked before the dialog opened is checked again, plus an
                    // unchanged ruler unit, signature and draft.
                    if (!_CanEditTarget(target) ||
                        InteractiveContext.Current != context ||
                        context?.Workspace != workspace ||
                        workspace?.RulerUnit != unit ||
                        context?.Document != owner ||
                        target.Body?.Model != owner ||
                        owner.FindInstance(target.Guid) != target ||
                        !PropertyPageApplyAllState.IsDirectOrSelectedChild(target) ||
                        target.DisplaySignature != signature ||
                        !SameConversionDraft(before))
                    {
                        return false;
                    }
                    // G17 keeps every digit of the double, so parsing the box gives back exactly
                    // the value the dialog produced.
                    TbHeight.Text = value.ToString("G17",
                        System.Globalization.CultureInfo.InvariantCulture);
                    // Only the height box is written; the model is changed when the page's draft
                    // is applied.
                    return true;
                }
            };
            return dialog;
        }

        private void FontSizeButton_Click(object sender, RoutedEventArgs e)
        {
            CreateFontSizeDialog()?.ShowDialog();
        }

        private void QueueRectangleSizeRefresh()
        {
            if (_RectangleSizeRefreshQueued)
            {
                return;
            }

            _RectangleSizeRefreshQueued = true;
            // The flag is cleared inside the callback before refreshing, so a request made during
            // the refresh can queue again. Target is re-checked because it may have changed before
            // the callback runs.
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.DataBind,
                (Action)(() =>
                {
                    _RectangleSizeRefreshQueued = false;
                    if (Target is RectangleText)
                    {
                        _RefreshSizeTextBoxes();
                    }
                }));
        }

        private void RefreshRectangleSizeTextBoxes()
        {
            // While a code draft is applied, the boxes are not overwritten with values from the
            // conversion in progress.
            if (_ApplyingCodeDraft)
            {
                return;
            }
            // Marks the writes below as the panel's own; the finally block clears the flag even if
            // formatting throws.
            _UpdatingTextBoxes = true;
            try
            {
                var spacingText = _GetActiveSpacing()
                    .ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                // The box is overwritten only when the user has not edited it: nothing accepted
                // yet, still the accepted text, or already equal to the new value. With "1.5"
                // accepted and "2" typed, the "2" stays.
                if (_CodeAcceptedSpacingText is null ||
                    TbSpacing.Text == _CodeAcceptedSpacingText ||
                    TbSpacing.Text == spacingText)
                {
                    // Chained assignment, so the accepted text and the box get the same string.
                    _CodeAcceptedSpacingText =
                    TbSpacing.Text = spacingText;
                }
                // Same rule as spacing, except a box that happens to match the new value does not
                // count.
                if (_CodeAcceptedHeightText is null ||
                    TbHeight.Text == _CodeAcceptedHeightText)
                {
                    // Three decimals at most, e.g. 12.34567 becomes "12.346" and 10 becomes "10".
                    TbHeight.Text = _CodeAcceptedHeightText = GetEffectiveHeight(Target)
                        .ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            finally
            {
                _UpdatingTextBoxes = false;
            }
        }

        /// <summary>
        /// After a height is committed, the box is swapped for the committed value only if it still
        /// shows what was submitted; "10.0004" committed as 10 shows "10". The accepted text always
        /// moves to the committed value, so the next refresh treats it as the baseline.
        /// </summary>
        private void AcceptRectangleHeightDraft(string submitted)
        {
            var committed = GetEffectiveHeight(Target)
                .ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            _UpdatingTextBoxes = true;
            try
            {
                if (TbHeight.Text == submitted)
                {
                    TbHeight.Text = committed;
                }
                _CodeAcceptedHeightText = committed;
            }
            finally
            {
                _UpdatingTextBoxes = false;
            }
        }
        private string PrimaryStylePath
        {
            get
            {
                // The newly chosen font counts only when the font draft changed and it is a TTF;
                // otherwise the target's own font path is used.
                return _FontDraftChanged && _SelectedFont?.FontType == TextFontType.Ttf
                    ? _SelectedFont.FullPath
                    : Target?.FontPath;
            }
        }

        private string OtherStylePath
        {
            get
            {
                // The draft or stored other-font path is used when non-empty; a null or empty path
                // falls back to the primary style path.
                return (_OtherFontDraftChanged ? _SelectedOtherFont?.FullPath : Target?.OtherTtfFontPath)
                    is { Length: > 0 } ? (_OtherFontDraftChanged ? _SelectedOtherFont.FullPath : Target.OtherTtfFontPath) : PrimaryStylePath;
            }
        }

        public bool PrimaryFontBold
        {
            // A draft wins. Otherwise bold if the face file itself is bold, or if the target is
            // bold and the font is unchanged; after a font change the target's old flag is
            // ignored.
            get => (_PrimaryBoldDraft ?? (FontFileResolver.GetFaceStyle(PrimaryStylePath).Bold ||
                    (!_FontDraftChanged && (Target?.IsBold ?? false))));
            set
            {
                // No-op sets leave the version counter and notifications alone.
                if (PrimaryFontBold == value)
                {
                    return;
                }
                _PrimaryBoldDraft = value;
                TextStyleDraftChanged();
            }
        }

        public bool PrimaryFontItalic
        {
            get => (_PrimaryItalicDraft ?? (FontFileResolver.GetFaceStyle(PrimaryStylePath).Italic ||
                    (!_FontDraftChanged && (Target?.IsItalic ?? false))));
            set
            {
                if (PrimaryFontItalic == value)
                {
                    return;
                }
                _PrimaryItalicDraft = value;
                TextStyleDraftChanged();
            }
        }

        public bool OtherFontBold
        {
            // ?? binds looser than ||, so the draft wins; otherwise the target's effective flag is
            // used while the other font is unchanged, and the chosen file's face after a change.
            get => _OtherBoldDraft ?? (!_OtherFontDraftChanged && (Target?.EffectiveOtherIsBold ?? false)) ||
                   (_OtherFontDraftChanged && FontFileResolver.GetFaceStyle(_SelectedOtherFont?.FullPath).Bold);
            set
            {
                if (OtherFontBold == value)
                {
                    return;
                }
                _OtherBoldDraft = value;
                TextStyleDraftChanged();
            }
        }

        public bool OtherFontItalic
        {
            get => _OtherItalicDraft ?? (!_OtherFontDraftChanged && (Target?.EffectiveOtherIsItalic ?? false)) ||
                   (_OtherFontDraftChanged && FontFileResolver.GetFaceStyle(_SelectedOtherFont?.FullPath).Italic);
            set
            {
                if (OtherFontItalic == value)
                {
                    return;
                }
                _OtherItalicDraft = value;
                TextStyleDraftChanged();
            }
        }

        /// <summary>
        /// TTF only; enabled when bold is already on and can be turned off, or a bold file with the
        /// current italic setting exists.
        /// </summary>
        public bool CanChangePrimaryBold =>
            IsTtfFontSelected && (PrimaryFontBold ||
                                  FontFileResolver.GetVariantPath(
                                      PrimaryStylePath, true, PrimaryFontItalic) != null);

        public bool CanChangePrimaryItalic =>
            IsTtfFontSelected && (PrimaryFontItalic ||
                                  FontFileResolver.GetVariantPath(
                                      PrimaryStylePath, PrimaryFontBold, true) != null);

        public bool CanChangeOtherBold =>
            IsTtfFontSelected && (OtherFontBold ||
                                  FontFileResolver.GetVariantPath(
                                      OtherStylePath, true, OtherFontItalic) != null);

        public bool CanChangeOtherItalic =>
            IsTtfFontSelected && (OtherFontItalic ||
                                  FontFileResolver.GetVariantPath(
                                      OtherStylePath, OtherFontBold, true) != null);

        /// <summary>
        /// Asks the resolver for the nearest supported combination and stores both flags as drafts
        /// when it differs from the current choice.
        /// </summary>
        private void NormalizeChosenFontStyle(bool other)
        {
            if (!IsTtfFontSelected)
            {
                return;
            }
            var bold = other ? OtherFontBold : PrimaryFontBold;
            var italic = other ? OtherFontItalic : PrimaryFontItalic;
            var adjusted =
                FontFileResolver.GetSupportedFaceStyle(
                    other ? OtherStylePath : PrimaryStylePath, bold, italic);
            if (adjusted.Bold == bold && adjusted.Italic == italic)
            {
                return;
            }
            if (other) { _OtherBoldDraft = adjusted.Bold; _OtherItalicDraft = adjusted.Italic; }
            else { _PrimaryBoldDraft = adjusted.Bold; _PrimaryItalicDraft = adjusted.Italic; }
        }

        /// <summary>
        /// The style properties depend on each other, so one change re-raises all eight and makes
        /// pending prepared edits stale.
        /// </summary>
        private void TextStyleDraftChanged()
        {
            _CodeDraftVersion++;
            RaiseTextStyleState();
        }

        private void RaiseTextStyleState()
        {
            foreach (string name in new[]
            {
                nameof(PrimaryFontBold), nameof(PrimaryFontItalic),
                nameof(OtherFontBold), nameof(OtherFontItalic),
                nameof(CanChangePrimaryBold), nameof(CanChangePrimaryItalic),
                nameof(CanChangeOtherBold), nameof(CanChangeOtherItalic)
            })
            {
                RaisePropertyChanged(name);
            }
        }

        private void SyncTextStyleDraft()
        {
            // While undo restores, drafts are dropped so the restored values show instead of old
            // choices.
            if (!ReferenceEquals(_TextStyleTarget, Target) ||
                CoreContext.Current?.UndoHandler?.IsRestoring == true)
            {
                _TextStyleTarget = Target;
                _PrimaryBoldDraft = _PrimaryItalicDraft =
                    _OtherBoldDraft = _OtherItalicDraft = null;
            }
            RaiseTextStyleState();
        }

        private TextStyleDraft CaptureTextStyleDraft() =>
            new TextStyleDraft(_PrimaryBoldDraft, _PrimaryItalicDraft,
                _OtherBoldDraft, _OtherItalicDraft);

        /// <summary>
        /// Clears only drafts still equal to the captured ones; a choice changed after capture
        /// survives. With Bold=true captured and false chosen since, the false draft stays.
        /// </summary>
        private void AcceptTextStyleDraft(TextStyleDraft draft)
        {
            if (_PrimaryBoldDraft == draft.Bold) _PrimaryBoldDraft = null;
            if (_PrimaryItalicDraft == draft.Italic) _PrimaryItalicDraft = null;
            if (_OtherBoldDraft == draft.OtherBold) _OtherBoldDraft = null;
            if (_OtherItalicDraft == draft.OtherItalic) _OtherItalicDraft = null;
            SyncTextStyleDraft();
        }

        /// <summary>
        /// SetPrimaryFontStyle can switch FontPath as well as the flags, so the whole tuple is
        /// compared before and after. A missing draft keeps the current flag or what the face file
        /// requires. Other-font flags are set only when they differ. Returns whether anything
        /// changed.
        /// </summary>
        private static bool ApplyTextStyleDraft(
            Text text, TextStyleDraft draft)
        {
            bool changed = false;
            if (draft.Bold is not null || draft.Italic is not null)
            {
                var before = (text.FontPath, text.IsBold, text.IsItalic);
                var required = FontFileResolver.GetFaceStyle(text.FontPath);
                text.SetPrimaryFontStyle(draft.Bold ?? text.IsBold || required.Bold,
                    draft.Italic ?? text.IsItalic || required.Italic);
                changed = changed || before != (text.FontPath, text.IsBold, text.IsItalic);
            }
            if (draft.OtherBold is { } ob && text.OtherIsBold != ob)
            { text.OtherIsBold = ob; changed = true; }
            if (draft.OtherItalic is { } oi && text.OtherIsItalic != oi)
            { text.OtherIsItalic = oi; changed = true; }
            return changed;
        }

        /// <summary>
        /// True for any text in a group; IsSelectedGroupText also requires it to be the group's
        /// selected child.
        /// </summary>
        internal bool IsGroupTextTarget => Target?.Body?.Shape is Group2D;

        internal bool IsSelectedGroupText
        {
            get
            {
                return Target?.Body?.Shape is Group2D group &&
                       group.TryGetSelectedChild(out _, out var child) &&
                       child.Shape == Target;
            }
        }

        internal void EnableGroupConversionBody(
            BodyPropertyPanel bodyPage,
            PropertyPanel host)
        {
            // Only the selected child of a group is handled; the body page's apply is rerouted
            // through the conversion.
            if (!IsSelectedGroupText || bodyPage is null)
            {
                return;
            }
            bodyPage.CurveTransformGroup.EnableCurveDraft(
                Target.Body, Target, InteractiveContext.Current?.Workspace);
            bodyPage.PreparedApply = () => TryApplyGroupConversion(host, bodyPage);
        }

        internal PreparedBodyApplyResult TryApplyGroupConversion(
            PropertyPanel host, BodyPropertyPanel bodyPage)
        {
            // NotHandled lets the caller's normal apply run when there is no group conversion to
            // do.
            if (!IsGroupTextTarget || !HasPendingShapeConversion)
            {
                return PreparedBodyApplyResult.NotHandled;
            }
            string reason;
            try
            {
                if (TryPrepareGroupConversion(host, bodyPage, out var edit, out reason))
                {
                    PreparedPropertyPageEdit.Apply(new[] { edit });
                    return PreparedBodyApplyResult.Applied;
                }
            }
            catch (OperationCanceledException)
            {
                return PreparedBodyApplyResult.Rejected;
            }
            catch (SurfaceMappingException error)
            {
                OperatorErrorText.RecordDiagnostic(error.ToString());
                Messages.Warning(
                    OperatorErrorText.ForDisplay(error.Message));
                return PreparedBodyApplyResult.Rejected;
            }
            catch (CylinderProjectionValidationException error)
            {
                OperatorErrorText.RecordDiagnostic(error.ToString());
                Messages.Warning(error.UserMessage);
                return PreparedBodyApplyResult.Rejected;
            }
            catch (Exception error) when (error is InvalidOperationException or ArgumentException)
            {
                // Falls through to the shared warning below, as a failed prepare with a reason
                // does.
                reason = DescribeTextApplyException(error);
            }
            Messages.Warning(reason);
            return PreparedBodyApplyResult.Rejected;
        }

        internal bool TryPrepareGroupConversion(
            PropertyPanel host, BodyPropertyPanel bodyPage,
            out PreparedPropertyPageEdit edit)
        {
            if (TryPrepareGroupConversion(
                    host, bodyPage, out edit, out _))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Prepares the conversion of a text inside a group into a code, or of a code back into a
        /// text, as one edit: the replacement is built detached (Text.CreatePreparedConversion)
        /// from the chosen font kind and font, and takes the child's place through the group
        /// (Group2D.PrepareChildTextReplacement). The edit stays valid while the target, the
        /// drafts and the transform draft are as captured here.
        /// </summary>
        internal bool TryPrepareGroupConversion(
            PropertyPanel host, BodyPropertyPanel bodyPage,
            out PreparedPropertyPageEdit edit, out string reason)
        {
            edit = null;
            var text = Target;
            var body = text?.Body;
            var owner = body?.Model;
            var group = bodyPage?.CurveTransformGroup;
            // A conversion already being applied, a missing owner or transform group, or a
            // different current document all count as stale.
            if (!IsGroupTextTarget || !HasPendingShapeConversion || _ApplyingCodeDraft || owner == null ||
                group == null || InteractiveContext.Current?.Document != owner)
            {
                reason = Tr.T("PropertyApplyAll_Stale");
                return false;
            }
            reason = TextApplyAccessFailure(body);
            if (reason != null) return false;
            // The transform draft must be captured now; a field that fails names the reason.
            if (!group.TryCaptureCurveDraft(out var transform, out var transformField))
            {
                reason = TextTransformFailure(transformField);
                return false;
            }
            var before = ((IPropertyTopologyDraftPage)this).CaptureTopologyDraft();
            var version = _CodeDraftVersion;
            // Font kind and font are captured now, so the replacement built at apply time uses
            // this selection even if the combo boxes change.
            var font = new ConversionFont(_SelectedFontType.IsBarcodeFont, _SelectedFontType.Type, _SelectedFont);
            // The edit's validity check: same target and body, version unchanged, no apply
            // running, transform draft and topology draft unchanged, and the identical font object
            // and kind still selected.
            bool Current() => Target == text && ReferenceEquals(text.Body, body) && version == _CodeDraftVersion &&
                !_ApplyingCodeDraft && group.CurveTransformDraftMatches(transform) && SameConversionDraft(before) &&
                ReferenceEquals(_SelectedFont, font.Font) && _SelectedFontType?.IsBarcodeFont == font.Barcode &&
                _SelectedFontType.Type == font.Type;
            try
            {
                var capture = Group2D.CaptureSelectedChildPlacement(body, text);
                // The first callback builds a code or a text; the second applies the captured font
                // only when the result is a text.
                var replacement = Text.CreatePreparedConversion(
                    () => font.Barcode ? _ConvertTargetToBarCode(false) : _ConvertTargetToText(font.Type, false),
                    created => { if (!font.Barcode) _ApplyFontSelection(created, font.Font); });
                var parts = new List<PreparedObjectEditPart> { Group2D.PrepareChildTextReplacement(owner, capture, replacement) };
                // The begin callback enters the draft guard and the transform; nothing extra is
                // done at the end.
                edit = new(host, owner, parts, Current, () => BeginGroupConversion(transform), () => { });
                return true;
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            { reason = DescribeTextApplyException(ex); return false; }
        }


        /// <summary>
        /// If transform.Begin throws, the guard that already set _ApplyingCodeDraft is disposed
        /// before rethrowing, so the flag is not left set.
        /// </summary>
        private IDisposable BeginGroupConversion(TransformablePropertyGroup.CurveTransformCapture transform)

        {
            var draftGuards = PreparedPropertyPageEdit.Enter(
                () => _ApplyingCodeDraft,
                value => _ApplyingCodeDraft = value);
            try
            {
                return new ConversionGuards(draftGuards, transform.Begin());
            }
            catch
            {
                draftGuards.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Order-insensitive comparison: counts must match and each key must exist in the snapshot
        /// with an equal token. Before {A,B} and now {A,B,C} fails on the count.
        /// </summary>
        private bool SameConversionDraft(PropertyTopologyDraft before)
        {
            var current = ((IPropertyTopologyDraftPage)this).CaptureTopologyDraft();
            return current.Fields.Count == before.Fields.Count && current.Fields.All(pair =>
                before.Fields.TryGetValue(pair.Key, out var old) &&
                Equals(pair.Value.Token, old.Token));
        }

        /// <summary>
        /// Without a pending conversion the plain-text path is used; otherwise the embedded body's
        /// transform group takes part.
        /// </summary>
        internal override bool TryPrepareObjectEdit(out PreparedPropertyPageEdit edit)
        {
            if (!HasPendingShapeConversion)
            {
                return TryPreparePlainText(out edit, out _);
            }
            return TryPrepareGroupConversion(
                this, EmbeddedBody, out edit);
        }

        internal PropertyPageApplyAllState CaptureConversionApplyAll(Model owner)
        {
            if (!HasPendingShapeConversion)
            {
                // Only an exact Text without a conversion takes the plain-text path.
                if (Target?.GetType() == typeof(Text))
                {
                    return CapturePlainTextApplyAll(owner);
                }
            }
            var transform = EmbeddedBody?.CurveTransformGroup;
            if (transform is null)
            {
                return PropertyPageApplyAllState.Blocked(this, "PropertyApplyAll_Stale");
            }
            // Transform edits that the conversion does not include must be captured as a
            // remainder, or apply-all is blocked.
            if (!transform.TryCaptureApplyAllCurveRemainder(
                    out var rest, out var reason))
            {
                return PropertyPageApplyAllState.Blocked(
                    this, "PropertyApplyAll_UnsupportedDraft", reason);
            }
            if (!TryPrepareGroupConversion(
                    this, EmbeddedBody, out var edit, out var failure))
            {
                return PropertyPageApplyAllState.BlockedWithDetail(this, failure, "");
            }
            // An edit prepared against a different model than the one being applied to is stale.
            if (!ReferenceEquals(edit.Owner, owner))
            {
                return PropertyPageApplyAllState.Blocked(this, "PropertyApplyAll_Stale");
            }
            // Ready also depends on the transform remainder still being current.
            return PropertyPageApplyAllState.Ready(
                edit, () => rest.IsCurrent, this, EmbeddedBody, transform);
        }

        /// <summary>
        /// False also when no font type is selected.
        /// </summary>
        public bool IsTextJumpAvailable =>
            _SelectedFontType?.IsBarcodeFont == false;


        public bool TextJumpEnabled
        {
            get => _TextJumpEnabledDraft ?? (Target?.JumpEnabled ?? false);
            set
            {
                if (TextJumpEnabled == value)
                {
                    return;
                }
                _TextJumpEnabledDraft = value;
                _CodeDraftVersion++;
                RaisePropertyChanged(nameof(TextJumpEnabled));
            }
        }

        public string TextJumpSize
        {
            // Shows the draft if one exists, else the target's jump size, else 0.05, with up to
            // nine decimals in invariant culture.
            get => _TextJumpSizeDraft ??
                   (Target?.JumpSize ?? 0.05).ToString(
                       "0.#########",
                       System.Globalization.CultureInfo.InvariantCulture);
            set
            {
                if (TextJumpSize == value)
                {
                    return;
                }
                _TextJumpSizeDraft = value;
                _CodeDraftVersion++;
                RaisePropertyChanged(nameof(TextJumpSize));
            }
        }

        /// <summary>
        /// Same reset rule as SyncTextStyleDraft: a new target or an undo restore drops the jump
        /// drafts; all three properties are always re-raised.
        /// </summary>
        private void SyncTextJumpDraft()
        {
            if (!ReferenceEquals(_TextJumpTarget, Target) ||
                CoreContext.Current?.UndoHandler?.IsRestoring == true)
            {
                _TextJumpTarget = Target;
                _TextJumpEnabledDraft = null;
                _TextJumpSizeDraft = null;
            }
            RaisePropertyChanged(nameof(TextJumpEnabled));
            RaisePropertyChanged(nameof(TextJumpSize));
            RaisePropertyChanged(nameof(IsTextJumpAvailable));
        }
    }
}
