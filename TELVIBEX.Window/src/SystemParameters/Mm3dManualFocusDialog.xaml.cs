/*
 * Lets an operator edit a focus table row by row and turn it into table bytes. Each row has Z and
 * S values, four direction scales and two offsets. The constructor copies the baseline rows,
 * sorted by Z, into editable text rows bound to the grid, and Add and Remove change that list.
 * Apply commits pending grid edits, parses every row, sorts again by Z and passes the rows with
 * the config to Mm3dManualFocusTable.Build. Only if that succeeds does it store Rows and StfBytes
 * and close with a true result; parse and build errors stay in the dialog as status text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Core.Laser.Calibration;

namespace TELVIBEX.Window.SystemParameters;

public partial class Mm3dManualFocusDialog : System.Windows.Window
{
    private readonly Mm3dFocusConfig _config;
    private readonly ObservableCollection<FocusRowInput> _inputs = [];
    /// <summary>
    /// Cells are kept as text so invalid input can stay in the grid until Apply. A new row starts
    /// with scales of 1 and offsets of 0, but with Z and S empty, so Parse rejects it until both
    /// are filled in.
    /// </summary>
    public sealed class FocusRowInput
    {
        public string Z { get; set; } = string.Empty;
        public string S { get; set; } = string.Empty;
        public string ScaleXPositive { get; set; } = "1";
        public string ScaleYPositive { get; set; } = "1";
        public string ScaleXNegative { get; set; } = "1";
        public string ScaleYNegative { get; set; } = "1";
        public string OffsetX { get; set; } = "0";
        public string OffsetY { get; set; } = "0";
        public FocusRowInput() { }
        public FocusRowInput(Mm3dStfV3Row row)
        {
            // F uses the round-trip format with the invariant culture, so parsing the text again
            // gives back the same double.
            Z = F(row.Z); S = F(row.FocusS);
            ScaleXPositive = F(row.ScaleXPositive); ScaleYPositive = F(row.ScaleYPositive);
            ScaleXNegative = F(row.ScaleXNegative); ScaleYNegative = F(row.ScaleYNegative);
            OffsetX = F(row.OffsetX); OffsetY = F(row.OffsetY);
        }
        /// <summary>
        /// S is passed before Z to match the Mm3dStfV3Row constructor's argument order. rowNumber
        /// is used only in the error message.
        /// </summary>
        public Mm3dStfV3Row Parse(int rowNumber) => new(
            Number(S, rowNumber, "S"), Number(Z, rowNumber, "Z"), Number(ScaleXPositive, rowNumber, "X+"), Number(ScaleYPositive, rowNumber, "Y+"), Number(ScaleXNegative, rowNumber, "X−"), Number(ScaleYNegative, rowNumber, "Y−"), Number(OffsetX, rowNumber, "Offset X"), Number(OffsetY, rowNumber, "Offset Y"));
        private static string F(double value) => value.ToString("R", CultureInfo.InvariantCulture);
        private static double Number(string text, int row, string column)
        {
            // The invariant culture is tried first, so "1.5" is accepted in any locale. The
            // current culture is the fallback, which accepts "1,5" under a comma-decimal locale.
            // NaN and infinities parse successfully but are rejected by the IsFinite check.
            if ((!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && !double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)) || !double.IsFinite(value))
                throw new System.IO.InvalidDataException(TELVIBEX.Resources.Localization.Tr.F("Mm3dManualFocus_InvalidCell", row, column));
            return value;
        }
    }
    public byte[]? StfBytes { get; private set; }
    public IReadOnlyList<Mm3dStfV3Row> Rows { get; private set; } = [];

    public Mm3dManualFocusDialog(Mm3dStfV3Table baseline, Mm3dFocusConfig config)
    {
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(config);
        _config = config;
        InitializeComponent();
        // Sorting here means the grid opens in Z order whatever order the baseline table holds.
        foreach (var row in baseline.Rows.OrderBy(row => row.Z)) _inputs.Add(new FocusRowInput(row));
        RowsGrid.ItemsSource = _inputs;
        // Min and Max make the displayed envelope read low-to-high even when the config stores a
        // bound pair reversed.
        EnvelopeText.Text = TELVIBEX.Resources.Localization.Tr.F("Mm3dManualFocus_Envelope",
            Math.Min(config.ZMin, config.ZMax), Math.Max(config.ZMin, config.ZMax), Math.Min(config.SMin, config.SMax), Math.Max(config.SMin, config.SMax));
    }
    private void Add_OnClick(object sender, RoutedEventArgs e)
    {
        var input = new FocusRowInput();
        _inputs.Add(input);
        RowsGrid.SelectedItem = input;
        RowsGrid.ScrollIntoView(input);
        StatusText.Text = TELVIBEX.Resources.Localization.Tr.T("Mm3dManualFocus_NewRow");
    }
    private void Remove_OnClick(object sender, RoutedEventArgs e) { if (RowsGrid.SelectedItem is FocusRowInput input) _inputs.Remove(input); }
    private void Apply_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The cell is committed before the row. If either commit returns false, for example
            // because an edit cannot be committed, Apply stops before parsing stale values.
            if (!RowsGrid.CommitEdit(DataGridEditingUnit.Cell, true) || !RowsGrid.CommitEdit(DataGridEditingUnit.Row, true))
                throw new System.IO.InvalidDataException(TELVIBEX.Resources.Localization.Tr.T("Mm3dManualFocus_FinishEdit"));
            // index + 1 is the row's position in the grid before sorting, so an error message
            // names the row the operator can see.
            var rows = _inputs.Select((input, index) => input.Parse(index + 1)).OrderBy(row => row.Z).ToArray();
            var bytes = Mm3dManualFocusTable.Build(rows, _config);
            // These are assigned only after Build returns, so a failed Apply leaves the previous
            // Rows and StfBytes untouched.
            Rows = Array.AsReadOnly(rows); StfBytes = bytes; DialogResult = true;
        }
        catch (Exception ex) when (ex is System.IO.InvalidDataException or ArgumentException)
        {
            // Only InvalidDataException and ArgumentException reach this handler; any other
            // exception propagates out of the click handler.
            StatusText.Text = TELVIBEX.Resources.Localization.Tr.F(
                "Mm3dManualFocus_Error",
                TELVIBEX.Resources.Localization.OperatorErrorText.Format(ex));
        }
    }
}
