/*
 * Manages the text panel's unapplied edits (jump settings, secondary TTF font, code content,
 * spacing mode, spacing and height) and turns them into prepared edits that run later. Values
 * typed into the panel's text boxes are compared against recorded "accepted" baseline strings, and
 * only values that differ become fields of the edit. Version counters rise on user typing, and the
 * guard flags stop the panel's own writes to the boxes from counting as typing. TryPrepareText
 * snapshots all of this state, and its Current closure rechecks the snapshot so a stale edit is
 * refused. EnablePreparedCodeDraft must run before the code-draft paths do anything.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Editors.Topology;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes;

public partial class TextContentPropertyPanel
{
	/// <summary>
	/// Parses TextJumpSize with the invariant culture and accepts only finite values of zero or
	/// more. On a bad size, for example "abc" or "-1", size falls back to the target's JumpSize, or
	/// .05 with no target. The result is true only when the size is valid and jump is either off or
	/// available, so turning jump on where it is unavailable fails even with a good size.
	/// </summary>
	private bool ReadTextJumpDraft(out bool enabled, out double size, out bool validSize)
	{
		enabled = TextJumpEnabled;
		validSize = double.TryParse(TextJumpSize, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out size) &&
			double.IsFinite(size) && size >= 0;
		if (!validSize) size = Target?.JumpSize ?? .05;
		return (!enabled || IsTextJumpAvailable) && validSize;
	}

	/// <summary>
	/// The warning is shown here, so callers only need the result.
	/// </summary>
	private bool ValidateTextJumpDraft()
	{
		if (ReadTextJumpDraft(out _, out _, out _)) return true;
		Messages.Warning(Tr.T("Text_JumpInvalid"));
		return false;
	}

	/// <summary>
	/// Clears each draft only if it still equals the value that was just applied, so anything typed
	/// after the capture stays pending. An invalid size draft is never cleared, so the bad text
	/// stays visible for correction.
	/// </summary>
	private void AcceptTextJumpDraft(bool? enabled, string size, bool validSize)
	{
		if (_TextJumpEnabledDraft == enabled) _TextJumpEnabledDraft = null;
		if (validSize && _TextJumpSizeDraft == size) _TextJumpSizeDraft = null;
		SyncTextJumpDraft();
	}

	/// <summary>
	/// Drafts are captured before writing so AcceptTextJumpDraft compares against the values
	/// actually applied. Each property is written only when its draft exists and the value differs,
	/// and the result tells whether the text changed.
	/// </summary>
	private bool ApplyTextJumpDraft(Text text)
	{
		if (!ReadTextJumpDraft(out var enabled, out var size, out var validSize)) return false;
		var draftEnabled = _TextJumpEnabledDraft;
		var draftSize = _TextJumpSizeDraft;
		var changed = false;
		if (draftEnabled.HasValue && text.JumpEnabled != enabled)
		{ text.JumpEnabled = enabled; changed = true; }
		if (draftSize != null && validSize && text.JumpSize != size)
		{ text.JumpSize = size; changed = true; }
		AcceptTextJumpDraft(draftEnabled, draftSize, validSize);
		return changed;
	}

	/// <summary>
	/// Unlike ApplyTextJumpDraft, this writes both values whether or not a draft exists, and it
	/// throws instead of warning when the draft is invalid.
	/// </summary>
	private void CopyTextJumpDraft(Text text)
	{
		if (!ReadTextJumpDraft(out var enabled, out var size, out _))
			throw new ArgumentException(Tr.T("Text_JumpInvalid"));
		text.JumpEnabled = enabled;
		text.JumpSize = size;
	}

	/// <summary>
	/// False when no font type is chosen or the chosen type is a barcode font.
	/// </summary>
	public bool IsTtfFontSelected => _SelectedFontType?.IsBarcodeFont == false && _SelectedFontType.Type == TextFontType.Ttf;
	/// <summary>
	/// The setter ignores writes made during _RefreshOtherFontList, null values, import options,
	/// non-TTF entries and re-selection of the same instance. Without these checks, rebuilding the
	/// list would mark the secondary-font draft as changed.
	/// </summary>
	public FontEntry SelectedOtherFont
	{
		get => _SelectedOtherFont;
		set
		{
			if (_RefreshingOtherFonts || value == null || value.IsImportOption || value.FontType != TextFontType.Ttf || ReferenceEquals(value, _SelectedOtherFont)) return;
			_SelectedOtherFont = value;
			_OtherFontDraftChanged = true;
			RaisePropertyChanged(nameof(SelectedOtherFont));
			NormalizeChosenFontStyle(true);
			TextStyleDraftChanged();
		}
	}
	/// <summary>
	/// Rebuilds the list with a first entry that has no path and inherits the Latin font, followed
	/// by every TTF entry in _AllFontsByType. A null or empty path selects that first entry, and
	/// other paths are matched ignoring case. A path not found is added as its own entry named
	/// after the file, so "C:\f\Foo.ttf" shows as "Foo". The selection is cleared before the list
	/// is swapped and set again afterwards, and the final notification is raised after the guard
	/// drops.
	/// </summary>
	private void _RefreshOtherFontList(string selectedPath)
	{ _RefreshingOtherFonts = true; FontEntry selected; try { var entries = new ObservableCollection<FontEntry> { new() { DisplayName = Tr.T("Text_FontInheritLatin"), FontType = TextFontType.Ttf } }; if (_AllFontsByType?.TryGetValue(TextFontType.Ttf, out var font) == true) foreach (var each in font) entries.Add(each); selected = string.IsNullOrEmpty(selectedPath) ? entries[0] : entries.FirstOrDefault(entry => string.Equals(entry.FullPath, selectedPath, System.StringComparison.OrdinalIgnoreCase)); if (selected == null) { selected = new() { FullPath = selectedPath, DisplayName = Path.GetFileNameWithoutExtension(selectedPath), FontType = TextFontType.Ttf }; entries.Add(selected); } _SelectedOtherFont = null; RaisePropertyChanged(nameof(SelectedOtherFont)); OtherLanguageFonts = entries; RaisePropertyChanged(nameof(OtherLanguageFonts)); _SelectedOtherFont = selected; } finally { _RefreshingOtherFonts = false; } RaisePropertyChanged(nameof(SelectedOtherFont)); }
	/// <summary>
	/// Keeps the user's pending secondary font if one was picked, otherwise shows the target's
	/// stored path. During an undo restore the pending pick is dropped so the restored value is
	/// shown.
	/// </summary>
	private void _SyncOtherFontSelection()
	{ SyncTextJumpDraft(); SyncTextStyleDraft(); if (CoreContext.Current?.UndoHandler?.IsRestoring == true) _OtherFontDraftChanged = false; _RefreshOtherFontList(_OtherFontDraftChanged ? _SelectedOtherFont?.FullPath : Target?.OtherTtfFontPath); }
	/// <summary>用户打开下拉菜单时才采纳当前程序字库，不替换 WPF 正在显示的列表。</summary>
	private void OtherFontCombo_DropDownOpened(object sender, System.EventArgs e) => _FontCatalogPublication.Open(action => action());
	/// <summary>
	/// oldValue is true when the stored path differs by ordinal comparison, which is case-sensitive
	/// unlike the lookup in _RefreshOtherFontList. The draft flag is cleared only if writing the
	/// path left the same entry selected. The result tells whether the target changed.
	/// </summary>
	private bool _ApplyOtherFontSelection(Text target) { if (!_OtherFontDraftChanged) return false; if (_SelectedOtherFont == null) return false; var selected = _SelectedOtherFont; var oldValue = !string.Equals(target.OtherTtfFontPath, selected.FullPath, System.StringComparison.Ordinal); if (oldValue) target.OtherTtfFontPath = selected.FullPath; if (ReferenceEquals(_SelectedOtherFont, selected)) _OtherFontDraftChanged = false; return oldValue; }

	/// <summary>
	/// Runs once, for code shapes, selected group text, or an exact Text with a PanelManager. The
	/// current spacing and height strings become the baselines, and later differences from them
	/// count as user edits.
	/// </summary>
	internal void EnablePreparedCodeDraft()
	{
		if (_PreparedCodeDraft || (Target is not CodeBase && !IsSelectedGroupText &&
			(Target?.GetType() != typeof(Text) || PanelManager == null))) return;
		_PreparedCodeDraft = true;
		_CodeAcceptedSpacingText = TbSpacing.Text;
		_CodeAcceptedHeightText = TbHeight.Text;
		TbContent.TextChanged += CodeDraftChanged;
		TbSpacing.TextChanged += CodeDraftChanged;
		TbHeight.TextChanged += CodeDraftChanged;
	}

	/// <summary>
	/// Raising _CodeDraftVersion makes every Current check captured earlier fail, so edits prepared
	/// while the draft was active can no longer apply.
	/// </summary>
	private void DisablePreparedCodeDraft()
	{
		if (!_PreparedCodeDraft) return;
		TbContent.TextChanged -= CodeDraftChanged;
		TbSpacing.TextChanged -= CodeDraftChanged;
		TbHeight.TextChanged -= CodeDraftChanged;
		_PreparedCodeDraft = false;
		_PendingCodeSpacingMode = null;
		_CodeDraftVersion++;
	}

	/// <summary>
	/// Only user typing counts; writes made while _UpdatingTextBoxes or _UpdatingContentTextBox is
	/// set leave the version unchanged.
	/// </summary>
	private void CodeDraftChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
	{
		if (!_UpdatingTextBoxes && !_UpdatingContentTextBox) _CodeDraftVersion++;
	}

	/// <summary>
	/// Rewrites a box only while it still shows its baseline, so unapplied typing survives, and
	/// moves that baseline to the new value. "0.###" gives up to three decimals, so 2.50004 becomes
	/// "2.5". Outside draft mode it returns true only for a RectangleText while a code draft is
	/// being applied.
	/// </summary>
	private bool RefreshPreparedCodeSizes()
	{
		if (!_PreparedCodeDraft) return Target is RectangleText && _ApplyingCodeDraft;
		if (_ApplyingCodeDraft) return true;
		_UpdatingTextBoxes = true;
		try
		{
			if (TbSpacing.Text == _CodeAcceptedSpacingText)
				TbSpacing.Text = _CodeAcceptedSpacingText = _GetActiveSpacing().ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
			if (TbHeight.Text == _CodeAcceptedHeightText)
				TbHeight.Text = _CodeAcceptedHeightText = GetEffectiveHeight(Target).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
		}
		finally { _UpdatingTextBoxes = false; }
		return true;
	}

	/// <summary>
	/// Returns false outside draft mode or while pending changes apply, leaving the change to the
	/// caller. Changes raised by RefreshPreparedCodeSpacingMode are not staged, and any staged
	/// change raises both version counters.
	/// </summary>
	private bool StagePreparedCodeSpacing(TextSpacingMode value)
	{
		if (!_PreparedCodeDraft || _ApplyingPendingChanges) return false;
		if (!_UpdatingCodeSpacingMode) { _PendingCodeSpacingMode = value; _CodeSpacingDraftVersion++; _CodeDraftVersion++; }
		TbSpacing.IsEnabled = value != TextSpacingMode.Auto;
		return true;
	}

	/// <summary>
	/// The radios mirror the target only when no spacing mode is pending. The guard flag stops the
	/// resulting checked events from being staged as user edits.
	/// </summary>
	private void RefreshPreparedCodeSpacingMode()
	{
		if (!_PreparedCodeDraft || _ApplyingCodeDraft || _PendingCodeSpacingMode != null || Target == null) return;
		_UpdatingCodeSpacingMode = true;
		try
		{
			RbSpacingAuto.IsChecked = Target.SpacingMode == TextSpacingMode.Auto;
			RbSpacingCenter.IsChecked = Target.SpacingMode == TextSpacingMode.Center;
			RbSpacingEdge.IsChecked = Target.SpacingMode == TextSpacingMode.EdgeToEdge;
			RbSpacingLink.IsChecked = Target.SpacingMode == TextSpacingMode.CharCenter;
			TbSpacing.IsEnabled = Target.SpacingMode != TextSpacingMode.Auto;
		}
		finally { _UpdatingCodeSpacingMode = false; }
	}

	/// <summary>
	/// Works only for a CodeBase with a barcode font selected and no pending shape conversion. Only
	/// changed fields are added, and content is skipped while auto text is on. TTF spacing becomes
	/// CharSpacing and other types become TextSpacing; a TextSpacing of .0001 or less becomes 1, so
	/// "0" is stored as 1. Heights must exceed .001 and are stored through GetBaseHeight.
	/// </summary>
	internal bool TryCapturePreparedCode(out PreparedCodeContent capture)
	{
		capture = null;
		if (!_PreparedCodeDraft || _ApplyingCodeDraft || Target is not CodeBase target || HasPendingShapeConversion ||
			_SelectedFontType?.IsBarcodeFont != true) return false;
		var fields = new Dictionary<CodeDataField, object>();
		if (!target.AutoTextEnabled && (TbContent.Text ?? "") != target.Content)
			fields[CodeDataField.Content] = TbContent.Text ?? "";
		if (_PendingFormat.HasValue) fields[CodeDataField.Format] = _PendingFormat.Value;
		if (_PendingCodeSpacingMode.HasValue) fields[CodeDataField.SpacingMode] = _PendingCodeSpacingMode.Value;
		if (TbSpacing.Text != _CodeAcceptedSpacingText)
		{
			if (!TryParseFiniteValue(TbSpacing.Text, out var spacing)) return false;
			var field = target.FontType == TextFontType.Ttf ? CodeDataField.CharSpacing : CodeDataField.TextSpacing;
			fields[field] = field == CodeDataField.TextSpacing && spacing <= .0001 ? 1 : spacing;
		}
		if (TbHeight.Text != _CodeAcceptedHeightText)
		{
			if (!TryParseFiniteValue(TbHeight.Text, out var height) || height <= .001) return false;
			fields[CodeDataField.TextHeight] = GetBaseHeight(target, height);
		}
		capture = new(this, target, fields);
		return capture.IsCurrent;
	}

	/// <summary>
	/// Requires the exact Text type, so RectangleText and other subclasses do not qualify.
	/// </summary>
	private bool IsPlainTextDraft => Target?.GetType() == typeof(Text) && _PreparedCodeDraft;

	/// <summary>
	/// When applied, a pending shape conversion takes precedence over the plain-text edit.
	/// </summary>
	private void EnablePlainTextBody()
	{
		if (Target?.GetType() != typeof(Text) || EmbeddedBody == null || PanelManager == null) return;
		var text = Target;
		EmbeddedBody.CurveTransformGroup.EnableCurveDraft(text.Body, text, InteractiveContext.Current?.Workspace);
		EmbeddedBody.PreparedApply = () => HasPendingShapeConversion ? TryApplyGroupConversion(this, EmbeddedBody) : TryApplyPlainText();
	}

	/// <summary>
	/// NotHandled means the caller keeps its normal apply path. Cancellation rejects without a
	/// message; mapping and projection errors are logged and shown. Every other failure is reported
	/// through failure, either from preparation or from DescribeTextApplyException.
	/// </summary>
	private PreparedBodyApplyResult TryApplyPlainText()
	{
		string failure;
		if (!IsPlainTextDraft || HasPendingShapeConversion || EmbeddedBody?.CurveTransformGroup?.HasPreparedCurveDraft != true)
			return PreparedBodyApplyResult.NotHandled;
		try
		{
			if (TryPreparePlainText(out var edit, out failure))
			{
				PreparedPropertyPageEdit.Apply(new[] { edit });
				return PreparedBodyApplyResult.Applied;
			}
		}
		catch (OperationCanceledException) { return PreparedBodyApplyResult.Rejected; }
		catch (SurfaceMappingException ex)
		{ OperatorErrorText.RecordDiagnostic(ex.ToString()); Messages.Warning(OperatorErrorText.ForDisplay(ex.Message)); return PreparedBodyApplyResult.Rejected; }
		catch (CylinderProjectionValidationException ex)
		{ OperatorErrorText.RecordDiagnostic(ex.ToString()); Messages.Warning(ex.UserMessage); return PreparedBodyApplyResult.Rejected; }
		catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { failure = DescribeTextApplyException(ex); }
		Messages.Warning(failure); return PreparedBodyApplyResult.Rejected;
	}

	/// <summary>
	/// Plain text uses this panel as host, with no frame fields and no extra currency check.
	/// </summary>
	private bool TryPreparePlainText(out PreparedPropertyPageEdit edit, out string failure)
		=> TryPrepareText(this, EmbeddedBody, null, null, out edit, out failure);

	/// <summary>
	/// The rectangle host adds its frame fields and its own currency check to the same preparation.
	/// </summary>
	internal bool TryPrepareRectangleText(RectangleTextPropertyPanel host,
		BodyPropertyPanel bodyPage, IReadOnlyDictionary<TextDataField, object> frameDraft,
		Func<bool> hostCurrent, out PreparedPropertyPageEdit edit, out string failure)
		=> TryPrepareText(host, bodyPage, frameDraft, hostCurrent, out edit, out failure);

	/// <summary>
	/// Checks run in this order: staleness, access, font type, then transform capture. After that
	/// the panel state is snapshotted and the fields dictionary is built. The edit is returned only
	/// if the snapshot still holds.
	/// </summary>
	private bool TryPrepareText(PropertyPanel host, BodyPropertyPanel bodyPage,
		IReadOnlyDictionary<TextDataField, object> frameDraft, Func<bool> hostCurrent,
		out PreparedPropertyPageEdit edit, out string failure)
	{
		edit = null;
		var text = Target; var body = text?.Body; var owner = body?.Model;
		var context = InteractiveContext.Current; var workspace = context?.Workspace;
		var group = bodyPage?.CurveTransformGroup;
		var rectangle = text is RectangleText && host is RectangleTextPropertyPanel;
		var preparedDraft = _PreparedCodeDraft;
		// Every one of these cases means the panel no longer matches the document or the
		// selection, so all of them report the same stale message.
		if (!(IsPlainTextDraft || rectangle) || HasPendingShapeConversion ||
			_ApplyingCodeDraft || owner == null || group == null || context?.Document != owner ||
			!Panels.PropertyPageApplyAllState.IsDirectOrSelectedChild(text))
		{
			failure = Tr.T("PropertyApplyAll_Stale");
			return false;
		}
		failure = TextApplyAccessFailure(body);
		if (failure != null) return false;
		if (_SelectedFontType == null)
		{
			failure = Tr.T("Text_ApplyFontType");
			return false;
		}
		if (!group.TryCaptureCurveDraft(out var transform, out var transformField))
		{
			failure = TextTransformFailure(transformField);
			return false;
		}
		// These locals freeze the panel state so Current can detect any change made between
		// preparing and applying.
		var before = ((IPropertyTopologyDraftPage)this).CaptureTopologyDraft();
		var version = _CodeDraftVersion;
		var spacingVersion = _CodeSpacingDraftVersion;
		var signature = text.DisplaySignature;
		var selectedFont = _SelectedFont;
		var fontDraftChanged = _FontDraftChanged;
		var selectedType = _SelectedFontType;
		var selectedOtherFont = _SelectedOtherFont;
		var otherFontDraftChanged = _OtherFontDraftChanged;
		var styleDraft = CaptureTextStyleDraft();
		var jumpEnabledDraft = _TextJumpEnabledDraft;
		var jumpSizeDraft = _TextJumpSizeDraft;
		if (!ReadTextJumpDraft(out var jumpEnabled, out var jumpSize, out var validJumpSize))
		{
			failure = Tr.T("Text_JumpInvalid");
			return false;
		}
		var rawContent = TbContent.Text;
		var rawSpacing = TbSpacing.Text;
		var rawHeight = TbHeight.Text;
		var mode = _PendingCodeSpacingMode;
		// Runs once after the parts are built and again from the edit at apply time. Note that
		// sizeNow receives the validity flag, so it is compared with validJumpSize.
		bool Current()
		{
			if (!ReferenceEquals(text.Body, body))
				return false;
			var currentContext = InteractiveContext.Current;
			if (!ReferenceEquals(currentContext, context) || !ReferenceEquals(currentContext?.Workspace, workspace))
				return false;
			if (!_PreparedCodeDraft && !rectangle)
				return false;
			if (version != _CodeDraftVersion || Target != text || _ApplyingCodeDraft ||
				text.DisplaySignature != signature ||
				!group.CurveTransformDraftMatches(transform) ||
				_PendingCodeSpacingMode != mode || _SelectedFont != selectedFont ||
				_SelectedFontType != selectedType || _SelectedOtherFont != selectedOtherFont ||
				spacingVersion != _CodeSpacingDraftVersion ||
				!SameConversionDraft(before) || _FontDraftChanged != fontDraftChanged ||
				_OtherFontDraftChanged != otherFontDraftChanged ||
				CaptureTextStyleDraft() != styleDraft ||
				TbHeight.Text != rawHeight ||
				TbSpacing.Text != rawSpacing ||
				_TextJumpEnabledDraft != jumpEnabledDraft || _TextJumpSizeDraft != jumpSizeDraft ||
				!ReadTextJumpDraft(out _, out _, out var sizeNow) ||
				sizeNow != validJumpSize ||
				(hostCurrent != null && !hostCurrent()) ||
				!Panels.PropertyPageApplyAllState.IsDirectOrSelectedChild(text)
			) return false;
			return true;
		}
		try
		{
			// The frame draft is copied, so the caller's dictionary is never changed, and text
			// fields override frame keys of the same name.
			var fields = frameDraft == null ? new() : new Dictionary<TextDataField, object>(frameDraft);
			if (!text.AutoTextEnabled && (rawContent ?? "") != text.TextContent)
				fields[TextDataField.TextContent] = rawContent ?? "";
			if (_PendingCodeSpacingMode != null) fields[TextDataField.SpacingMode] = _PendingCodeSpacingMode.Value;
			// The baseline is the accepted text in draft modes and the target's current height
			// otherwise. Heights below .001 are rejected here, while exactly .001 passes.
			var currentHeightText = preparedDraft || rectangle
				? _CodeAcceptedHeightText : GetEffectiveHeight(text).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
			if (rawHeight != currentHeightText)
			{
				if (!TryParseFiniteValue(rawHeight, out var height) || height < .001)
				{
					failure = Tr.T("Text_ApplyHeightInvalid");
					return false;
				}
				fields[TextDataField.Height] = GetBaseHeight(text, height);
			}
			var currentSpacingText = preparedDraft
				? _CodeAcceptedSpacingText : _GetActiveSpacing().ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
			if (rawSpacing != currentSpacingText)
			{
				if (!TryParseFiniteValue(rawSpacing, out var spacing))
				{ failure = Tr.F("Text_ApplyNumberInvalid", Tr.T("Text_CharSpacing")); return false; }
				// SHX fonts take TextSpacing and other types take CharSpacing, with no clamping,
				// unlike TryCapturePreparedCode.
				var field = selectedType.Type == TextFontType.Shx ? TextDataField.TextSpacing : TextDataField.CharSpacing;
				fields[field] = spacing;
			}
			// The font type is always written once the font draft changes. A path is added only
			// for a real, non-import font of the matching type, and SHX writes the same path to
			// both the English and Chinese slots.
			if (_FontDraftChanged)
			{
				fields[TextDataField.FontType] = selectedType.Type;
				if (selectedFont != null && !selectedFont.IsImportOption)
				{
					if (selectedFont.FontType != selectedType.Type)
					{ failure = Tr.T("Text_ApplyFontMismatch"); return false; }
					if (selectedType.Type == TextFontType.Shx)
					{ fields[TextDataField.EnFontPath] = fields[TextDataField.CnFontPath] = selectedFont.FullPath; }
					else fields[TextDataField.FontPath] = selectedFont.FullPath;

				}
			}
			// A null selection writes a null path.
			if (_OtherFontDraftChanged) fields[TextDataField.OtherTtfFontPath] = selectedOtherFont?.FullPath;
			text.AddPreparedFontStyleData(fields, styleDraft.Bold, styleDraft.Italic,
				styleDraft.OtherBold, styleDraft.OtherItalic);
			if (jumpEnabledDraft.HasValue) fields[TextDataField.JumpEnabled] = jumpEnabled;
			if (jumpSizeDraft != null && validJumpSize) fields[TextDataField.JumpSize] = jumpSize;
			// The text data part comes first, and the transform parts receive the same fields.
			var parts = new List<PreparedObjectEditPart> { text.PrepareTextDataEdit(owner, fields) };
			parts.AddRange(transform.PrepareParts(owner, null, null, fields));
			// Building the parts can change panel or document state, so the snapshot is checked
			// again, and access failures are reported ahead of staleness.
			if (!Current())
			{ failure = TextApplyAccessFailure(body) ?? Tr.T("PropertyApplyAll_Stale"); return false; }
			edit = new(host, owner, parts, Current, () => owner.UndoHandler.BeginPreparedObjectEdit(), () => text.AfterPreparedFontStyleDataEdit());
			return true;
		}
		catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
		{ failure = DescribeTextApplyException(ex); return false; }
	}

	/// <summary>
	/// Used for apply-to-all. The prepared edit must target the same model, and the returned state
	/// stays ready only while the remaining curve draft is current.
	/// </summary>
	private Panels.PropertyPageApplyAllState CapturePlainTextApplyAll(Model owner)
	{
		var group = EmbeddedBody?.CurveTransformGroup;
		if (group == null || !Panels.PropertyPageApplyAllState.IsDirectOrSelectedChild(Target))
			return Panels.PropertyPageApplyAllState.Blocked(this, "PropertyApplyAll_UnsupportedProxy");
		if (!group.TryCaptureApplyAllCurveRemainder(out var rest, out var field))
			return Panels.PropertyPageApplyAllState.Blocked(this, "PropertyApplyAll_UnsupportedDraft", field);
		if (!TryPreparePlainText(out var edit, out var detail))
			return Panels.PropertyPageApplyAllState.BlockedWithDetail(this, detail, "");
		if (edit.Owner != owner) return Panels.PropertyPageApplyAllState.Blocked(this, "PropertyApplyAll_Stale");
		return Panels.PropertyPageApplyAllState.Ready(edit, () => rest.IsCurrent,
			this, EmbeddedBody, group);
	}

	private static bool RejectTextApply(string resource, out string failure)
	{ failure = Tr.T(resource); return false; }

	/// <summary>
	/// Layer lock is checked before permission, and null means the edit is allowed.
	/// </summary>
	private static string TextApplyAccessFailure(Body body)
	{
		if (body.Layer?.IsLocked == true) return Tr.T("Text_ApplyLayerLocked");
		if (!UserAccessRuntime.HasPermission(UserPermission.ObjectEdit))
			return Tr.T("Text_ApplyReadOnly");
		return null;
	}

	/// <summary>
	/// A null field gives a generic message. Otherwise the field's display name fills the template,
	/// and SizeX and SizeY use the positive-number template.
	/// </summary>
	private static string TextTransformFailure(string field)
	{
		if (field == null) return Tr.T("Text_ApplyTransformUnavailable");
		var name = Tr.T("PropertyApplyAll_Field_" + field);
		var key = field is "SizeX" or "SizeY"
			? "Text_ApplyPositiveNumberInvalid" : "Text_ApplyNumberInvalid";
		return Tr.F(key, name);
	}

	/// <summary>
	/// The full exception is always logged. ArgumentOutOfRangeException maps by parameter name, and
	/// every other error shows the geometry failure text.
	/// </summary>
	internal static string DescribeTextApplyException(Exception error)
	{
		OperatorErrorText.RecordDiagnostic(error.ToString());
		return error is ArgumentOutOfRangeException range
			? range.ParamName switch
			{
				"Height" => Tr.T("Text_ApplyHeightInvalid"),
				"CharSpacing" or "TextSpacing" =>
					Tr.F("Text_ApplyNumberInvalid", Tr.T("Text_CharSpacing")),
				"JumpSize" => Tr.T("Text_JumpInvalid"),
				_ => Tr.T("Text_ApplyGeometryFailed")
			}
			: Tr.T("Text_ApplyGeometryFailed");
	}
}
