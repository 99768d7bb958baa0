/*
 * Dialog that edits the layout settings of one path text. The constructor records the target and
 * its owning document, then _SyncFromTarget fills the choice lists from the enums, each item
 * tagged with its int value, and copies the current values into the controls. OK and Apply both go
 * through ApplyToTarget. It checks that the target is still editable, reads the three numbers,
 * writes every setting, commits one undo step, redraws the workspace and syncs again. OK closes
 * only when that succeeds.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    public partial class PathTextSettingsDialog : Window
    {
        private readonly PathText _Target;
        /// <summary>
        /// Taken once, at construction; ApplyToTarget refuses to write once the target's
        /// OwnerDocument is a different reference.
        /// </summary>
        private readonly Core.Topology.Model _SourceDocument;
        private string _OffsetText;
        private string _DistanceText;
        private string _AngleText;
        /// <summary>
        /// Records which position enum the list holds, so ApplyToTarget casts the selected tag to
        /// the matching type.
        /// </summary>
        private bool _ShowsClosedPosition;
        /// <summary>
        /// Optional veto: a null hook or true allows the apply, and only an explicit false blocks
        /// it.
        /// </summary>
        internal Func<bool> CanApplyToTarget { get; set; }

        public PathTextSettingsDialog(PathText target)
        {
            InitializeComponent();
            _Target = target;
            _SourceDocument = target?.OwnerDocument as Core.Topology.Model;
            _SyncFromTarget();
        }

        private static void _AddChoice(ComboBox box, string key, int value)
        {
            // The tag is a boxed int; ApplyToTarget matches `Tag: int`, so a tag of any other type
            // is ignored there.
            var item = new ComboBoxItem { Content = Tr.T(key), Tag = value };
            box.Items.Add(item);
        }

        private static void _SelectChoice(ComboBox box, int value)
        {
            // Matches tags by their string form; when no item matches, nothing is selected and
            // ApplyToTarget leaves that setting unchanged.
            box.SelectedItem = box.Items.Cast<ComboBoxItem>().FirstOrDefault(item => item.Tag?.ToString() == value.ToString(CultureInfo.InvariantCulture));
        }

        private void FlipSideButton_Click(object sender, RoutedEventArgs e)
        {
            // An indeterminate (null) state counts as unchecked, so it becomes checked.
            CkReverseDirection.IsChecked = !(CkReverseDirection.IsChecked == true);
            CkReverseOrder.IsChecked = !(CkReverseOrder.IsChecked == true);
        }

        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            // On failure the dialog stays open so the validation message and focused box remain
            // visible.
            if (!ApplyToTarget())
                return;
            DialogResult = true;
            Close();
        }

        private void ApplyBtn_Click(object sender, RoutedEventArgs e)
        {
            ApplyToTarget();
        }

        /// <summary>
        /// Fills the controls from the path text. The closed-path position list is shown for a
        /// closed path, the open one otherwise; the texts shown are kept so that unchanged boxes
        /// keep the exact values.
        /// </summary>
        private void _SyncFromTarget()
        {
            ValidationError.Visibility = Visibility.Collapsed;
            if (_Target == null)
            {
                IsEnabled = false;
                return;
            }
            TbPathType.Text = _Target.PathTypeText;
            _ShowsClosedPosition = _Target.IsClosedPath;
            // Lists are cleared before refilling because this runs again after every successful
            // apply.
            CbPosition.Items.Clear();
            if (_ShowsClosedPosition)
            {
                foreach (PathTextClosedPosition position in Enum.GetValues(typeof(PathTextClosedPosition)))
                    _AddChoice(CbPosition, "PathText_ClosedPosition_" + position, (int)position);
                _SelectChoice(CbPosition, (int)_Target.ClosedPosition);
            }
            else
            {
                foreach (PathTextOpenPosition position in Enum.GetValues(typeof(PathTextOpenPosition)))
                    _AddChoice(CbPosition, "PathText_OpenPosition_" + position, (int)position);
                _SelectChoice(CbPosition, (int)_Target.OpenPosition);
            }
            CbDirection.Items.Clear();
            foreach (PathTextDirection direction in Enum.GetValues(typeof(PathTextDirection)))
                _AddChoice(CbDirection, "PathText_Direction_" + direction, (int)direction);
            _SelectChoice(CbDirection, (int)_Target.Direction);
            CbBaseline.Items.Clear();
            foreach (PathTextBaseline baseline in Enum.GetValues(typeof(PathTextBaseline)))
                _AddChoice(CbBaseline, "PathText_Baseline_" + baseline, (int)baseline);
            _SelectChoice(CbBaseline, (int)_Target.Baseline);
            _OffsetText = _Target.Offset.ToString(CultureInfo.CurrentCulture);
            _DistanceText = _Target.DistanceFromPath.ToString(CultureInfo.CurrentCulture);
            _AngleText = _Target.CharacterAngle.ToString(CultureInfo.CurrentCulture);
            TbOffset.Text = _OffsetText;
            TbDistanceFromPath.Text = _DistanceText;
            TbCharacterAngle.Text = _AngleText;
            CkUseCharacterAngle.IsChecked = _Target.UseCharacterAngle;
            CkReverseDirection.IsChecked = _Target.ReverseDirection;
            CkReverseOrder.IsChecked = _Target.ReverseOrder;
            CkMirror.IsChecked = _Target.IsMirrored;
            CkFlippedY.IsChecked = _Target.IsFlippedY;
        }

        /// <summary>
        /// Writes the dialog's values to the path text as one undo step. False, leaving the text
        /// as it was, when the text may no longer be edited (it left its document, or the owner
        /// says no) or a number does not read.
        /// </summary>
        private bool ApplyToTarget()
        {
            ValidationError.Visibility = Visibility.Collapsed;
            // When both the captured document and the current one are null, the reference check
            // passes.
            if (_Target == null || !ReferenceEquals(_Target.OwnerDocument, _SourceDocument) || CanApplyToTarget?.Invoke() == false)
                return false;
            // All numbers are read before any property is written, so a bad box leaves the path
            // text untouched. The chain stops at the first bad box, which alone shows the error
            // and takes focus.
            if (!_ReadNumber(TbOffset, _OffsetText, _Target.Offset, out double offset)
                || !_ReadNumber(TbDistanceFromPath, _DistanceText, _Target.DistanceFromPath, out double distance)
                || !_ReadNumber(TbCharacterAngle, _AngleText, _Target.CharacterAngle, out double angle))
                return false;
            if (CbPosition.SelectedItem is ComboBoxItem { Tag: int position })
            {
                // The list was filled for the path's state when the dialog opened.
                if (_ShowsClosedPosition)
                    _Target.ClosedPosition = (PathTextClosedPosition)position;
                else
                    _Target.OpenPosition = (PathTextOpenPosition)position;
            }
            if (CbDirection.SelectedItem is ComboBoxItem { Tag: int direction })
                _Target.Direction = (PathTextDirection)direction;
            if (CbBaseline.SelectedItem is ComboBoxItem { Tag: int baseline })
                _Target.Baseline = (PathTextBaseline)baseline;
            _Target.Offset = offset;
            _Target.DistanceFromPath = distance;
            _Target.UseCharacterAngle = CkUseCharacterAngle.IsChecked == true;
            _Target.CharacterAngle = angle;
            _Target.ReverseDirection = CkReverseDirection.IsChecked == true;
            _Target.ReverseOrder = CkReverseOrder.IsChecked == true;
            _Target.IsMirrored = CkMirror.IsChecked == true;
            _Target.IsFlippedY = CkFlippedY.IsChecked == true;
            // Groups all the property writes above into one undo step; with no current context,
            // both this and the redraw are skipped.
            InteractiveContext.Current?.UndoHandler?.Commit();
            InteractiveContext.Current?.WorkspaceController?.Invalidate();
            // Resyncing refreshes the stored texts, so the next apply compares the boxes against
            // the values just written.
            _SyncFromTarget();
            return true;
        }

        private bool _ReadNumber(System.Windows.Controls.TextBox input, string initialText, double original, out double value)
        {
            // Preset so an unchanged box yields the stored double exactly, without reparsing the
            // displayed text.
            value = original;
            if (input.Text == initialText)
                return true;
            // IsFinite rejects values TryParse still accepts. For example, "1e400" overflows to
            // positive infinity and is refused here.
            if (double.TryParse(input.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out value) && double.IsFinite(value))
                return true;
            ValidationError.Text = Tr.T("PathText_InvalidNumber");
            ValidationError.Visibility = Visibility.Visible;
            input.Focus();
            input.SelectAll();
            return false;
        }
    }
}
