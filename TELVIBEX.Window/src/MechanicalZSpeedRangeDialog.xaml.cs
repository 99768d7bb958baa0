/*
 * Edits one board's speed range. The text boxes start from the shared draft, and their text is
 * written back on apply and whenever the window closes, so typed values survive cancelling. Apply
 * parses the draft, checks it against the permitted span, hands the result to the callback and
 * closes; any failure goes to the error text and the dialog stays open.
 */
using System;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Presentation;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window
{
    public partial class MechanicalZSpeedRangeDialog : Dialog
    {
        private readonly MechanicalZSpeedRangeProfile _profile;
        private readonly MechanicalZSpeedRangeDraft _draft;
        private readonly (double Minimum, double Maximum) _permitted;
        private readonly Action<MechanicalZSpeedRangeProfile> _apply;

        internal MechanicalZSpeedRangeDialog(
            MechanicalZSpeedRangeProfile profile,
            MechanicalZSpeedRangeDraft draft,
            (double Minimum, double Maximum) permitted,
            Action<MechanicalZSpeedRangeProfile> apply)
        {
            // The clone supplies the board key to Parse, so changes the caller makes to its
            // profile later do not reach this dialog.
            _profile = profile.Clone();
            _draft = draft;
            _permitted = permitted;
            _apply = apply ?? throw new ArgumentNullException(nameof(apply));
            InitializeComponent();
            // A key such as "SN:1234" shows as "1234"; any other key shows a generic connection
            // label.
            string reference = profile.BoardKey.StartsWith("SN:", StringComparison.Ordinal)
                ? profile.BoardKey[3..] : MechanicalZControlText.T("ConnectionProfile");
            Reference.Text = MechanicalZControlText.F("ProgramReference", reference);
            AllowedRange.Text = MechanicalZControlText.F("SpeedRange", permitted.Minimum, permitted.Maximum);
            MinimumBox.Text = draft.Minimum;
            MaximumBox.Text = draft.Maximum;
            // Closing fires both for Cancel and after a successful Apply, so the draft is always
            // refreshed.
            Closing += (_, _) => CaptureDraft();
        }

        private void CaptureDraft()
        {
            _draft.Minimum = MinimumBox.Text;
            _draft.Maximum = MaximumBox.Text;
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            CaptureDraft();
            try
            {
                MechanicalZSpeedRangeProfile profile = _draft.Parse(_profile);
                profile.ValidateWithin(_permitted);
                // An exception thrown by the callback is caught as well, so Close is skipped and
                // the message is shown instead.
                _apply(profile);
                Close();
            }
            catch (Exception error)
            {
                Error.Text = MechanicalZSpeedRangeValidationException.Format(error);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
    }
}
