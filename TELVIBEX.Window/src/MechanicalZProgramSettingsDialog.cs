/*
 * Edits a profile's origin and ten presets as text. The boxes start from a shared edit draft and
 * write back to it on Apply and whenever the dialog closes, so typed values persist between
 * openings. Apply parses the draft against a private copy of the profile and passes the result to
 * the callback; any failure is shown in the dialog instead.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

internal sealed class MechanicalZProgramEditDraft {
	internal string Origin;
	internal string[] Presets;
	internal MechanicalZProgramEditDraft(MechanicalZProgramProfile profile) {
		// G17 keeps enough digits for the text to parse back to the same double.
		Origin = profile.ProgramOriginMm.ToString("G17");
		Presets = [.. profile.Presets.Select(p => p?.ToString("G17") ?? "")];
	}
	internal MechanicalZProgramProfile Parse(MechanicalZProgramProfile original) {
		var result = original.Clone();
		result.ProgramOriginMm = Number(Origin);
		// A blank preset box clears that slot; any other text must parse as a finite number.
		for (var i = 0; i < 10; i++) result.Presets[i] = string.IsNullOrWhiteSpace(Presets[i]) ? null : Number(Presets[i]);
		result.Validate();
		return result;
	}
	private static double Number(string raw) {
		// Invariant culture is tried first, then the current one. For example, "1.5" parses
		// invariantly, while "1,5" fails that and can still parse as 1.5 under a comma-decimal
		// culture. "NaN" parses but fails the finite check.
		if (!double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) && !double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out value) || !double.IsFinite(value))
			throw new ArgumentException(MechanicalZControlText.T("ProgramSettingsInvalid"));
		return value;
	}
}

public partial class MechanicalZProgramSettingsDialog : Dialog {
	private readonly MechanicalZProgramProfile _profile;
	private readonly MechanicalZProgramEditDraft _draft;
	private readonly Action<MechanicalZProgramProfile> _apply;
	private readonly TextBox[] _points = new TextBox[10];
	internal MechanicalZProgramSettingsDialog(MechanicalZProgramProfile profile, MechanicalZProgramEditDraft draft, Action<MechanicalZProgramProfile> apply) : base(null!) {
		_profile = profile.Clone();
		_draft = draft;
		_apply = apply ?? throw new ArgumentNullException(nameof(apply));
		InitializeComponent();
		Reference.Text = MechanicalZControlText.F("ProgramReference", profile.DisplayName);
		OriginBox.Text = draft.Origin;
		for (var i = 0; i < 10; i++) {
			var point = new TextBox {
				Text = draft.Presets[i],
				Margin = new(0, 3, 0, 3),
				MinHeight = 30,
				Padding = new(7, 3, 7, 3),
				VerticalContentAlignment = VerticalAlignment.Center
			};
			AutomationProperties.SetAutomationId(point, "ZProgramP" + i);
			AutomationProperties.SetName(point, "P" + i + " mm");
			_points[i] = point;
			var row = new Grid();
			row.ColumnDefinitions.Add(new() { Width = new(34) });
			row.ColumnDefinitions.Add(new());
			row.Children.Add(new TextBlock { Text = "P" + i, VerticalAlignment = VerticalAlignment.Center });
			Grid.SetColumn(point, 1);
			row.Children.Add(point);
			Points.Children.Add(row);
		}
		// Closing captures the text too, so even Cancel keeps the typed values in the draft.
		Closing += (_, __) => CaptureDraft();
	}
	private void CaptureDraft() {
		_draft.Origin = OriginBox.Text;
		for (var i = 0; i < 10; i++) _draft.Presets[i] = _points[i].Text;
	}
	private void Apply_Click(object sender, RoutedEventArgs e) {
		CaptureDraft();
		try {
			// The dialog closes only when parsing and the callback both succeed; otherwise it
			// stays open with the error shown.
			_apply(_draft.Parse(_profile));
			Close();
		}
		catch (Exception failure) {
			Error.Text = MechanicalZOperationFailure.Format(failure);
		}
	}
	private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
