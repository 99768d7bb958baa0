/*
 * Holds a day count that starts from the given value. It closes with a true result only once the
 * editor text is a whole number from zero up to int.MaxValue.
 */
using System;
using System.Windows;
using TELVIBEX.Presentation;

namespace TELVIBEX.Interaction.Dialogs
{
    public partial class AutoTextHistorySettingsDialog : Dialog
    {
        public int MarkingRecordDays { get; private set; }

        public AutoTextHistorySettingsDialog(int days)
        {
            MarkingRecordDays = days;
            this.InitializeComponent();
        }

        internal bool TryAcceptDays()
        {
            // Empty text, "2.5" (not whole) and "-1" (negative) are all rejected. On rejection the
            // error flag is set and MarkingRecordDays keeps its previous value.
            if (string.IsNullOrWhiteSpace(DaysEditor.Text) || !DaysEditor.TryGetPendingValue(out double days)
                || days != Math.Floor(days) || days < 0 || days > int.MaxValue)
            {
                DaysEditor.EvaluationError = true;
                return false;
            }
            // The range check above keeps the cast within int range, so 30.0 becomes 30.
            MarkingRecordDays = (int)days;
            return true;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            if (!TryAcceptDays())
            {
                DaysEditor.Focus();
                return;
            }
            this.DialogResult = true;
            this.Close();
        }
    }
}
