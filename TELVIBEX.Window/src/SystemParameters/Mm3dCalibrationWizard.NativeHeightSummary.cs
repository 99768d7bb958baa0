/*
 * Builds the height-calibration pages of a WPF calibration wizard in code, and keeps unsaved input
 * alive when the user moves between pages. The page builders work on the shared _nativeHeightForm
 * canvas. Each one adds labels through HeightText and keyed controls through HeightPlace, choosing
 * its layout from _state. The capture and restore pairs keep draft text from trial editors, the XY
 * grid cell and the plane grid in fields, so that rebuilding a page can put the text back. The
 * file also holds the back action taken on a close request, and shared font and size settings
 * applied to elements and whole logical trees.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace TELVIBEX.Window.SystemParameters;

public partial class Mm3dCalibrationWizard : System.Windows.Window
{
    /// <summary>
    /// Builds a fixed-width column of three step boxes inside a 1-pixel outline and marks the step
    /// equal to selected. The SizeChanged handler added later resizes and repositions the boxes
    /// whenever the outline's real height changes.
    /// </summary>
    private static FrameworkElement NativeHeightSteps(int selected, double availableHeight)
    {
        // The canvas is 2 pixels shorter than the outline so it fits inside the 1-pixel border on
        // each side.
        var canvas = new Canvas { Width = 98, Height = availableHeight - 2 };
        for (var number = 1; number <= 3; number++)
        {
            var disabled = number == selected;
            var fill = disabled ? Color.FromRgb(0, 92, 104) : Color.FromRgb(120, 123, 132);
            var label = disabled ? Color.FromRgb(0, 167, 186) : Color.FromRgb(169, 172, 180);
            var content = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            content.Children.Add(new TextBlock { Text = "step", FontSize = 24, Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center });
            content.Children.Add(new TextBlock { Text = "0" + number.ToString(), FontSize = 40, Foreground = Brushes.White, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, -5, 0, 0) });
            var step = new Border
            {
                Width = 96,
                Height = 98,
                Padding = new Thickness(10),
                Background = new SolidColorBrush(fill),
                Child = new Border
                {
                    BorderBrush = new SolidColorBrush(Color.FromRgb(185, 189, 198)),
                    BorderThickness = new Thickness(1),
                    Background = new LinearGradientBrush(label, fill, 90),
                    Child = content
                }
            };
            AutomationProperties.SetAutomationId(step, "NativeHeightStep" + number.ToString());
            AutomationProperties.SetName(step, "步骤 " + number.ToString() + (disabled ? "，当前步骤" : ""));
            // Tall panels use a fixed pitch of 150. For example, 600 gives tops of 46, 196 and
            // 346. Shorter panels spread the 98-high boxes evenly: 400 gives 4 + (n-1)*147, so the
            // tops are 4, 151 and 298, and the last box ends at 396, inside the 398 canvas.
            var height = availableHeight >= 512 ? 46 + (number - 1) * 150.0 : 4 + (number - 1) * (availableHeight - 106) / 2;
            Canvas.SetLeft(step, 1);
            Canvas.SetTop(step, height);
            canvas.Children.Add(step);
        }
        var outline = new Border { BorderBrush = Brushes.DarkGray, BorderThickness = new Thickness(1), Height = availableHeight, VerticalAlignment = VerticalAlignment.Top, Child = canvas };
        // Recomputes the layout from ActualHeight, because the outline can end up a different
        // height than availableHeight.
        outline.SizeChanged += (_, _) =>
        {
            canvas.Height = Math.Max(0, outline.ActualHeight - 2);
            // The box height is a third of the outline height minus 24, clamped to the range 60 to
            // 98. For example, 300 gives 92, which keeps padding 10 and fonts 24/40, while 240
            // gives 72, which switches to padding 6 and fonts 18/30.
            var size = Math.Min(98, Math.Max(60, (outline.ActualHeight - 24) / 3));
            var row = 0;
            foreach (var item in canvas.Children.OfType<Border>())
            {
                item.Height = size;
                item.Padding = new Thickness(size >= 90 ? 10 : 6);
                // These casts rely on the structure built above: an outer Border, an inner Border,
                // and a StackPanel holding the "step" text and the number text in that order.
                var content = (StackPanel)((Border)item.Child).Child;
                ((TextBlock)content.Children[0]).FontSize = size >= 90 ? 24 : 18;
                ((TextBlock)content.Children[1]).FontSize = size >= 90 ? 40 : 30;
                // Below 512 the gap between boxes is the leftover height after one box and 8
                // pixels, split in two. For example, a height of 300 with box size 92 gives tops
                // of 4, 104 and 204.
                Canvas.SetTop(item, outline.ActualHeight >= 512 ? 46 + row * 150 : 4 + row * Math.Max(0, outline.ActualHeight - size - 8) / 2);
                row++;
            }
        };
        return outline;
    }

    /// <summary>
    /// Draws the summary strip at the top of the height form. The left column shows text for the
    /// current step: reference when reference is true, otherwise start when start is true,
    /// otherwise position. The right column shows the Z0, Zmin and Zmax values.
    /// </summary>
    private void NativeHeightSummary(bool reference, bool start)
    {
        // 460 by 112.5 matches 368 by 90 in HeightText units, which are scaled by 1.25.
        var frame = new Border { Width = 460, Height = 112.5, BorderBrush = Brushes.DarkGray, BorderThickness = new Thickness(1) };
        _nativeHeightForm!.Children.Add(frame);
        if (reference)
        {
            HeightText(_nativeHeightForm, "步骤1-1:查找Z0的位置。", 6, 12);
            HeightText(_nativeHeightForm, "步骤1-2:寻找Zmin的位置。", 6, 38);
            if (_state.HeightMode != Mm3dWizardHeightMode.LargeField)
            {
                HeightText(_nativeHeightForm, "步骤1-3:寻找Zmax的位置。", 6, 64);
            }
        }
        else if (start)
        {
            HeightText(_nativeHeightForm, "步骤2:设置开始位置和每次下降距离。", 6, 12);
        }
        else
        {
            // Falls back to 0 when CurrentHeightLayerIndex is not below the number of height rows.
            var top = _state.HeightRows.Count > _state.CurrentHeightLayerIndex ? _state.HeightRows[_state.CurrentHeightLayerIndex].TargetZ : 0;
            HeightText(_nativeHeightForm, "当前加工位置:", 6, 10);
            HeightText(_nativeHeightForm, top.ToString("F3", CultureInfo.CurrentCulture), 112, 10, value: true);
            HeightText(_nativeHeightForm, "毫米", 174, 10);
            HeightText(_nativeHeightForm, "步骤3-1:设置Z轴补偿。", 6, 37);
            HeightText(_nativeHeightForm, "步骤3-2:设定X比例Y比例。", 6, 64);
        }
        var row = 0;
        // Each shown value takes a row 26 units below the previous one. Zmax is skipped in
        // LargeField mode, and row only advances for shown items, so no gap is left.
        foreach (var item in new[] { ("Z0", _state.Z0Mm), ("Zmin", _state.ZMinMm), ("Zmax", _state.ZMaxMm) })
        {
            if (item.Item1 == "Zmax" && _state.HeightMode == Mm3dWizardHeightMode.LargeField)
            {
                continue;
            }
            HeightText(_nativeHeightForm, item.Item1 + ":", 234, 12 + row * 26, value: true);
            HeightText(_nativeHeightForm, item.Item2.ToString("F3", CultureInfo.CurrentCulture), 278, 12 + row * 26, value: true);
            HeightText(_nativeHeightForm, "毫米", 337, 12 + row * 26);
            row++;
        }
	}

	/// <summary>
	/// Places a GroupBox with a canvas as its content on the height form and returns that canvas.
	/// Callers then add their labels and controls inside the group.
	/// </summary>
	private Canvas NativeHeightGroup(string title, double x, double y, double width, double height)
	{
		var content = new Canvas();
		var group = new GroupBox
		{
			Header = title,
			Content = content,
			FontSize = 15,
			FontFamily = NativeUiFont,
			Style = new Style(typeof(GroupBox)),
			BorderBrush = Brushes.DarkGray,
			BorderThickness = new Thickness(1),
			Padding = new Thickness(6, 2, 6, 6)
		};
		HeightVisualPlace(_nativeHeightForm!, group, x, y, width, height);
		group.FontSize = 15;
		return content;
	}

	/// <summary>
	/// Shows the reference diagram, then a group for the probe being measured that holds its
	/// current value and a focal-distance input.
	/// </summary>
	private void NativeHeightReferenceForm()
	{
		var diagram = new Mm3dHeightReferenceDiagram(_state.HeightMode == Mm3dWizardHeightMode.LargeField);
		HeightVisualPlace(_nativeHeightForm!, diagram, 0, 90, 166, 236);
		var probe = _state.HeightReferenceProbe;
		// Nature maps to Z0 and Minimum to Zmin; any other probe maps to Zmax. The value picked on
		// the next line follows the same mapping.
		var reference = probe == Mm3dWizardHeightReferenceProbe.Nature ? "Z0" : probe == Mm3dWizardHeightReferenceProbe.Minimum ? "Zmin" : "Zmax";
		var location = probe == Mm3dWizardHeightReferenceProbe.Maximum ? _state.ZMaxMm : probe == Mm3dWizardHeightReferenceProbe.Minimum ? _state.ZMinMm : _state.Z0Mm;
		// The title number is the probe's underlying integer plus one, so a probe value of 0 gives
		// "步骤1-1".
		var content = NativeHeightGroup("步骤1-" + ((int)probe + 1).ToString(), 174, 90, 194, 236);
		HeightText(content, "1.寻找" + reference + "的位置。", 10, 22);
		HeightText(content, reference + ":", 10, 57, value: true);
		HeightText(content, location.ToString("F3", CultureInfo.CurrentCulture), 62, 57, value: true);
		HeightText(content, "毫米", 132, 57);
		HeightText(content, "焦距高度:", 10, 101);
		HeightPlace(content, "NativeReferenceDistance", 54, 126, 70, 22);
		HeightText(content, "毫米", 132, 130);
	}

	/// <summary>
	/// Lays out step 2: the start-position choice, the start Z, the descent per step and the
	/// automatic-move checkbox.
	/// </summary>
	private void NativeHeightStartForm()
	{
		var content = NativeHeightGroup("步骤2", 0, 96, 368, 230);
		HeightText(content, "选择开始位置:", 15, 25);
		HeightPlace(content, "NativeStartChoice", 168, 22, 114, 22);
		HeightText(content, "开始位置:", 15, 65);
		HeightPlace(content, "NativeStartZ", 168, 62, 114, 22);
		HeightText(content, "毫米", 294, 66);
		HeightText(content, "每次下降:", 15, 103);
		HeightPlace(content, "NativeDescent", 168, 100, 114, 22);
		HeightText(content, "毫米", 294, 104);
		HeightPlace(content, "NativeAutomaticZ", 15, 143, 334, 24);
		// The checkbox caption is set only if the control stored under this key is a CheckBox.
		if (_nativeHeightControls.TryGetValue("NativeAutomaticZ", out var checkbox) && checkbox is CheckBox item)
		{
			item.Content = "当改变加工位置时，自动移动轴控Z轴。";
		}
	}

	/// <summary>
	/// Chooses one of four layouts. If the start has not been acknowledged, it shows a restart
	/// prompt. If the substep is Complete, it shows a save button. The Focus substep shows the Z
	/// compensation input, and any other substep shows the X/Y scale and offset inputs.
	/// </summary>
	private void NativeHeightPositionForm()
	{
		if (!_state.NativeHeightStartAcknowledged)
		{
			var waiting = NativeHeightGroup("加工位置", 0, 96, 368, 230);
			HeightText(waiting, "请重新确认当前加工位置。", 15, 30);
			HeightPlace(waiting, "NativeRestart", 15, 68, 180, 30);
			return;
		}
		var focus = _state.HeightSubstep == Mm3dWizardHeightSubstep.Focus;
		// The title is computed before the Complete check, so the Complete layout is shown under
		// "步骤3-2".
		var content = NativeHeightGroup(focus ? "步骤3-1" : "步骤3-2", 0, 96, 368, 230);
		if (_state.HeightSubstep == Mm3dWizardHeightSubstep.Complete)
		{
			HeightText(content, "校正完成。", 15, 25);
			HeightPlace(content, "NativeSave", 15, 68, 180, 30);
			return;
		}
		if (focus)
		{
			HeightText(content, "设置Z轴补偿。", 15, 14);
			HeightText(content, "Z轴补偿:", 15, 70);
			HeightPlace(content, "NativeFocusCompensation", 130, 66, 110, 22);
			HeightText(content, "毫米", 250, 70);
			HeightPlace(content, "NativeApplyFocus", 244, 160, 110, 46);
			return;
		}
		HeightText(content, "设定X比例Y比例。", 15, 14);
		HeightPlace(content, "NativeSameScale", 15, 38, 132, 22);
		HeightText(content, "X比例:", 15, 71);
		HeightText(content, "−", 72, 71);
		HeightText(content, "+", 202, 71);
		HeightText(content, "Y比例:", 15, 105);
		HeightText(content, "−", 72, 105);
		HeightText(content, "+", 202, 105);
		HeightPlace(content, "NativeMinusX", 87, 67, 90, 22);
		HeightPlace(content, "NativeMinusXCalculator", 179, 67, 18, 22);
		HeightPlace(content, "NativeMinusY", 87, 101, 90, 22);
		HeightPlace(content, "NativeMinusYCalculator", 179, 101, 18, 22);
		HeightPlace(content, "NativePlusX", 217, 67, 90, 22);
		HeightPlace(content, "NativePlusXCalculator", 309, 67, 18, 22);
		HeightPlace(content, "NativePlusY", 217, 101, 90, 22);
		HeightPlace(content, "NativePlusYCalculator", 309, 101, 18, 22);
		HeightText(content, "偏位:", 15, 139);
		HeightText(content, "X", 59, 139);
		HeightText(content, "Y", 190, 139);
		HeightPlace(content, "NativeOffsetX", 78, 135, 100, 22);
		HeightPlace(content, "NativeOffsetY", 208, 135, 100, 22);
		HeightText(content, "毫米", 319, 139);
		HeightPlace(content, "NativeApplyScale", 244, 160, 110, 46);
		// Applies the scale state once for the checkbox's current value. The handlers below then
		// reapply it on every toggle.
		ApplyNativeScaleState();
		if (_nativeHeightControls.TryGetValue("NativeSameScale", out var checkbox) && checkbox is CheckBox item)
		{
			item.Checked += (_, _) => ApplyNativeScaleState();
			item.Unchecked += (_, _) => ApplyNativeScaleState();
		}
	}

    /// <summary>
    /// Adds a label to host at the given position, with coordinates scaled by 1.25 (for example, x
    /// 234 becomes 292.5). The value flag switches to the numeric font.
    /// </summary>
    private static void HeightText(Canvas host, string text, double x, double y, bool value = false)
    {
        var label = new TextBlock
        {
            Text = text,
            FontFamily = value ? NativeNumericFont : NativeUiFont,
            FontSize = 15,
            Foreground = Brushes.Black,
        };
        Canvas.SetLeft(label, x * 1.25);
        Canvas.SetTop(label, y * 1.25);
        host.Children.Add(label);
    }

	/// <summary>
	/// Saves the text of each trial editor whose binding has not yet been pushed to its source, or
	/// that has a validation error. It drops the draft of every clean editor, so an old draft
	/// cannot later overwrite accepted values.
	/// </summary>
	private void CaptureNativeTrialDrafts()
	{
		if (!_nativeLensPresentation)
		{
			return;
		}
		foreach (var item in NativeTrialEditors())
		{
			var editor = item.Value;
			var bound = editor.GetBindingExpression(TextBox.TextProperty);
			if ((bound?.IsDirty ?? false) || Validation.GetHasError(editor))
			{
				_nativeTrialDrafts[item.Key] = editor.Text;
			}
			else
			{
				_nativeTrialDrafts.Remove(item.Key);
			}
		}
	}

	/// <summary>
	/// Writes saved drafts back into editors found under the same automation ID. Drafts whose
	/// editor is not present stay in the dictionary.
	/// </summary>
	private void RestoreNativeTrialDrafts()
	{
		var editors = NativeTrialEditors();
		foreach (var draft in _nativeTrialDrafts)
		{
			if (editors.TryGetValue(draft.Key, out var editor))
			{
				editor.Text = draft.Value;
			}
		}
	}

	/// <summary>
	/// Collects trial text boxes by automation ID by walking the logical tree from three roots. The
	/// visited set stops a subtree from being walked twice when one root sits inside another.
	/// </summary>
	private Dictionary<string, TextBox> NativeTrialEditors()
	{
		var result = new Dictionary<string, TextBox>();
		var visited = new HashSet<DependencyObject>();
		void Visit(DependencyObject? element)
		{
			if (element == null || !visited.Add(element))
			{
				return;
			}
			var id = AutomationProperties.GetAutomationId(element);
			// The plane uniform editor is left out here. ReturnNativePageFromClose and
			// RestoreNativePlaneDraft handle it through the plane draft.
			if (element is TextBox editor && id.StartsWith("CalibrationInput_Trial_", StringComparison.Ordinal) && id != "CalibrationInput_Trial_PlaneUniformS")
			{
				// If two text boxes share an ID, the first one found is kept.
				result.TryAdd(id, editor);
			}
			foreach (var child in LogicalTreeHelper.GetChildren(element).OfType<DependencyObject>())
			{
				Visit(child);
			}
		}
		foreach (var root in new DependencyObject?[] { TrialFields, TrialAdvancedFields, Content as DependencyObject })
		{
			Visit(root);
		}
		return result;
	}

	/// <summary>
	/// Handles a close request as "go back one page" on some native pages and returns true when it
	/// did so. It returns false when the presentation is off, when busy, when a focus stop failed,
	/// or when no case matches.
	/// </summary>
	internal bool ReturnNativePageFromClose()
	{
		if (!_nativeLensPresentation || _busy || _focusStopFailed)
		{
			return false;
		}
		if (_nativeHeightFromRange && _stage == 4)
		{
			return ReturnFromNativeHeightToRange();
		}
		// The cell draft must be captured before the page changes, while the grid's editing text
		// box still exists.
		if (NativeXy && _stage == 2)
		{
			CaptureNativeCellDraft();
			ShowStage(1);
			StatusText.Text = "已返回上级，当前测量输入已保留。";
			return true;
		}
		if (NativePlane && _stage == 3 && _entryTool != Mm3dCalibrationTool.Plane)
		{
			if (DirectionalPlane)
			{
				ReturnFromNativePlane();
				return true;
			}
			// Records the selected plane row and the uniform editor's text, keyed by row ID,
			// target X/Y and reference revision.
			if (PlaneGrid.SelectedItem is Mm3dWizardMeasurementRow selected &&
				_nativeEditors.TryGetValue("CalibrationInput_Trial_PlaneUniformS", out var editor) &&
				editor is TextBox value)
			{
				_nativePlaneDraft = new NativePlaneDraft(selected.Id, selected.TargetX, selected.TargetY,
					selected.ReferenceRevision, value.Text);
			}
			if (_state.PlaneRows.Any(item => item.Source == "NativeSet"))
			{
				ReturnFromNativePlane();
				// ReturnFromNativePlane may change the rows' reference revision. The draft is
				// moved to the matching row's new revision so that RestoreNativePlaneDraft, which
				// also matches on revision, still finds it.
				if (_nativePlaneDraft is { } draft)
				{
					var target = _state.PlaneRows.FirstOrDefault(item =>
						item.Id == draft.Id && item.TargetX == draft.X && item.TargetY == draft.Y);
					if (target is not null)
					{
						_nativePlaneDraft = draft with { Reference = target.ReferenceRevision };
					}
				}
				return true;
			}
			ShowStage(_nativePlaneReturnStage);
			return true;
		}
		return false;
	}

	/// <summary>
	/// On stage 3 only, reselects the drafted plane row and restores its text. A draft with no
	/// matching row is discarded. A draft whose editor is not found is kept for a later try.
	/// </summary>
	private void RestoreNativePlaneDraft()
	{
		if (_stage != 3 || _nativePlaneDraft is not { } draft)
		{
			return;
		}
		var target = _state.PlaneRows.FirstOrDefault(item =>
			item.Id == draft.Id && item.TargetX == draft.X && item.TargetY == draft.Y &&
			item.ReferenceRevision == draft.Reference);
		if (target is null)
		{
			_nativePlaneDraft = null;
			return;
		}
		PlaneGrid.SelectedItem = target;
		SelectFocusRow(target);
		if (_nativeEditors.TryGetValue("CalibrationInput_Trial_PlaneUniformS", out var editor) &&
			editor is TextBox value)
		{
			value.Text = draft.Text;
			_nativePlaneDraft = null;
		}
	}

	/// <summary>
	/// Saves the current XY grid cell's edit text, with enough keys to find the same cell again,
	/// then ends the edit.
	/// </summary>
	private void CaptureNativeCellDraft()
	{
		var item = XyGrid.CurrentCell.Item;
		if (item == null || XyGrid.CurrentColumn is not DataGridBoundColumn column)
		{
			return;
		}
		var editor = NativeEditingText(column.GetCellContent(item));
		if (editor == null)
		{
			return;
		}
		Mm3dWizardMeasurementRow? row = item switch
		{
			Mm3dProportionalInput input => input.Row,
			Mm3dWizardMeasurementRow typed => typed,
			_ => null,
		};
		if (row is null)
		{
			return;
		}
		// Axis and the binding path are null for cells that are not a proportional input or that
		// do not use a Binding.
		_nativeCellDraft = new NativeCellDraft(_state.Method, row.Id, (item as Mm3dProportionalInput)?.Axis,
			(column.Binding as System.Windows.Data.Binding)?.Path?.Path, editor.Text, row.ReferenceRevision);
		// A valid edit is committed at both cell and row level. The cancels that follow then leave
		// the grid clean either way, and an invalid edit survives only in the draft.
		if (!HasValidationError(editor))
		{
			XyGrid.CommitEdit(DataGridEditingUnit.Cell, true);
			XyGrid.CommitEdit(DataGridEditingUnit.Row, true);
		}
		XyGrid.CancelEdit(DataGridEditingUnit.Cell);
		XyGrid.CancelEdit(DataGridEditingUnit.Row);
	}

	/// <summary>
	/// Rebuilds the saved cell edit on stage 2 when the method has not changed. It matches the row
	/// by ID, revision and axis, and the column by binding path.
	/// </summary>
	private void RestoreNativeCellDraft()
	{
		if (_nativeCellDraft is not { } draft || draft.Method != _state.Method || _stage != 2)
		{
			return;
		}
		var item = XyGrid.Items.Cast<object>().FirstOrDefault(candidate =>
		{
			Mm3dWizardMeasurementRow? row = candidate switch
			{
				Mm3dProportionalInput input => input.Row,
				Mm3dWizardMeasurementRow typed => typed,
				_ => null,
			};
			var axis = (candidate as Mm3dProportionalInput)?.Axis;
			return row is not null && row.Id == draft.Id && row.ReferenceRevision == draft.Reference && axis == draft.Axis;
		});
		if (item == null)
		{
			return;
		}
		var column = XyGrid.Columns.OfType<DataGridBoundColumn>().FirstOrDefault(candidate =>
			(((candidate.Binding as System.Windows.Data.Binding)?.Path?.Path) == draft.Property));
		if (column == null)
		{
			return;
		}
		XyGrid.SelectedItem = item;
		XyGrid.CurrentCell = new DataGridCellInfo(item, column);
		XyGrid.ScrollIntoView(item, column);
		// UpdateLayout forces the cell's container to be generated, so that BeginEdit and the text
		// box lookup can find it.
		XyGrid.UpdateLayout();
		// If editing cannot start, the draft is kept.
		if (!XyGrid.BeginEdit())
		{
			return;
		}
		var editor = NativeEditingText(column.GetCellContent(item));
		if (editor != null)
		{
			editor.Text = draft.Text;
			_nativeCellDraft = null;
		}
	}

    /// <summary>
    /// Depth-first search of the visual tree; returns the first TextBox found, or null.
    /// </summary>
    private static TextBox? NativeEditingText(DependencyObject? element)
    {
        if (element is TextBox editor)
        {
            return editor;
        }
        if (element is null)
        {
            return null;
        }
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(element); index++)
        {
            if (NativeEditingText(VisualTreeHelper.GetChild(element, index)) is { } child)
            {
                return child;
            }
        }
        return null;
    }

    internal bool NativeLensPresentation => _nativeLensPresentation;

    /// <summary>
    /// Sets pixel snapping and ClearType display text. Controls also get the UI font, size 15 and
    /// black text.
    /// </summary>
    private static void ConfigureCalibrationTypography(FrameworkElement element)
    {
        element.UseLayoutRounding = true;
        element.SnapsToDevicePixels = true;
        TextOptions.SetTextFormattingMode(element, TextFormattingMode.Display);
        TextOptions.SetTextRenderingMode(element, TextRenderingMode.ClearType);
        if (element is Control control)
        {
            control.FontFamily = NativeUiFont;
            control.FontSize = 15;
            control.Foreground = Brushes.Black;
        }
    }

	/// <summary>
	/// Fits the window into the work area, with a height of at least 360 and no more than the work
	/// area height minus 48.
	/// </summary>
	private void SetNativeWindowHeight(double preferred, double minimum)
	{
		// MinHeight is cleared first because an older, larger MinHeight would take priority over
		// the new MaxHeight.
		MinHeight = 0;
		MaxHeight = Math.Max(360, System.Windows.SystemParameters.WorkArea.Height - 48);
		MinHeight = Math.Min(minimum, MaxHeight);
		// For example, a work area of 1040 gives MaxHeight 992, so a preferred height of 1100
		// becomes 992 and a minimum of 700 stays 700.
		Height = Math.Min(preferred, MaxHeight);
	}

	private static void ConfigureNativeTable(DataGrid table)
	{
		ConfigureCalibrationTypography(table);
		// Runs after ConfigureCalibrationTypography on purpose, so the numeric font replaces the
		// UI font it sets on this control.
		table.FontFamily = NativeNumericFont;
		table.FontSize = 15;
		table.MinHeight = 0;
		table.RowHeight = 30;
		table.ColumnHeaderHeight = 32;
		table.GridLinesVisibility = DataGridGridLinesVisibility.All;
		table.VerticalGridLinesBrush = table.HorizontalGridLinesBrush = Brushes.DarkGray;
		table.Background = table.RowBackground = table.AlternatingRowBackground = Brushes.White;
	}

	/// <summary>
	/// Recursively applies typography down the logical tree. Text boxes end up with the numeric
	/// font, and text boxes and combo boxes get a minimum height of 32.
	/// </summary>
	private static void ConfigureCalibrationTextTree(DependencyObject source)
	{
		if (source is FrameworkElement support)
		{
			ConfigureCalibrationTypography(support);
		}
		if (source is TextBlock block)
		{
			block.FontFamily = NativeUiFont;
			block.FontSize = 15;
		}
		if (source is TextBox box)
		{
			box.FontFamily = NativeNumericFont;
			box.MinHeight = 32;
		}
		if (source is ComboBox combo)
		{
			combo.MinHeight = 32;
		}
		foreach (var child in LogicalTreeHelper.GetChildren(source).OfType<DependencyObject>())
		{
			ConfigureCalibrationTextTree(child);
		}
	}

	/// <summary>
	/// Runs once: later calls return early and do not render the presentation again.
	/// </summary>
	internal void ConfigureOuterLensTools()
	{
		if (_outerLensTools)
		{
			return;
		}
		_outerLensTools = true;
		RenderNativeLensPresentation();
	}
}
