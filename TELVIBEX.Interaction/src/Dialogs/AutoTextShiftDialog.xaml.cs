/*
 * Edits a list of work shifts, each with a name, start hour and minute, and a code, plus two
 * on/off switches. The constructor builds one row view model per given shift. When no shifts are
 * given, it sets the count to one so that a default row is created. Changing ShiftCount trims rows
 * from the end or appends default rows, so the row count follows the count. After OK the caller
 * reads ResultShifts, which turns the rows back into shift objects.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Dialogs
{
    public partial class AutoTextShiftDialog : Dialog
    {
        private bool _isActive;
        private bool _hideSerialNumber;
        private int _shiftCount;

        public ObservableCollection<AutoTextShiftViewModel> Shifts { get; }

        public bool IsShiftEnabled
        {
            get { return _isActive; }
            set { _isActive = value; RaisePropertyChanged(nameof(IsShiftEnabled)); }
        }

        public bool HideSerialNumber
        {
            get { return _hideSerialNumber; }
            set { _hideSerialNumber = value; RaisePropertyChanged(nameof(HideSerialNumber)); }
        }

        public int ShiftCount
        {
            get { return _shiftCount; }
            set
            {
                // Rows are rebuilt only on a real change. Lowering the count drops the last rows
                // along with any edits made to them.
                if (_shiftCount != value)
                {
                    _shiftCount = value;
                    UpdateShiftList();
                    RaisePropertyChanged(nameof(ShiftCount));
                }
            }
        }

        /// <summary>
        /// Each read creates new shift objects, with StartTime rebuilt from the row's hour and
        /// minute.
        /// </summary>
        public List<AutoTextShift> ResultShifts => [.. Shifts.Select(s => new AutoTextShift { Name = s.Name, StartTime = s.StartTime, Code = s.Code })];

        /// <summary>
        /// Choice lists for hours 0–23, minutes 0–59 and shift counts 1–32.
        /// </summary>
        public List<int> Hours { get; } = [.. Enumerable.Range(0, 24)];
        public List<int> Minutes { get; } = [.. Enumerable.Range(0, 60)];
        public List<int> Counts { get; } = [.. Enumerable.Range(1, 32)];

        public AutoTextShiftDialog(List<AutoTextShift> initialShifts, bool isActive, bool hideSerialNumber)
        {
            IsShiftEnabled = isActive;
            HideSerialNumber = hideSerialNumber;
            Shifts = [];

            if (initialShifts != null && initialShifts.Count > 0)
            {
                // Sets the field, not the property. The setter would call UpdateShiftList and add
                // default rows before this loop adds the real ones.
                _shiftCount = initialShifts.Count;
                for (int i = 0; i < initialShifts.Count; i++)
                {
                    var shift = initialShifts[i];
                    Shifts.Add(new AutoTextShiftViewModel
                    {
                        Index = i + 1,
                        Name = shift.Name,
                        Hour = shift.StartTime.Hours,
                        Minute = shift.StartTime.Minutes,
                        Code = shift.Code
                    });
                }
            }
            else
            {
                // The count starts at zero, so the setter sees a change and appends one default
                // row with index 1 and code "A".
                ShiftCount = 1;
            }

            this.InitializeComponent();
        }

        private void UpdateShiftList()
        {
            while (Shifts.Count > _shiftCount)
            {
                Shifts.RemoveAt(Shifts.Count - 1);
            }
            while (Shifts.Count < _shiftCount)
            {
                // Index is 1-based for the row number and the default name. The code uses the
                // 0-based position, so the third row gets "C".
                var index = Shifts.Count + 1;
                var code = GetDefaultCode(index - 1);
                Shifts.Add(new AutoTextShiftViewModel { Index = index, Name = Tr.F("AutoText_ShiftDefaultName", index), Hour = 0, Minute = 0, Code = code });
            }
        }

        private string GetDefaultCode(int index)
        {
            // A, B, C, ... Z, 26...
            if (index < 26)
            {
                // Position 2 gives "C". From position 26 onward the code is the number itself, so
                // position 26 gives "26".
                return ((char)('A' + index)).ToString();
            }
            return index.ToString();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
