/*
 * Edits the laser alarm entries of a ConfigParametersSettings object in a dialog. The constructor
 * wraps up to the first 16 entries in AlarmRowViewModel objects, puts indexes 0 to 7 in LeftRows
 * and the rest in RightRows, and binds both lists. Each view model copies its entry's fields on
 * construction, and user edits change only the view model's own fields. Ok_OnClick copies each row
 * back to the entry at the same index and closes with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window
{
    /// <summary>
    /// 激光器报警行（最多 16 条，左右各 8 条）。
    /// </summary>
    public partial class LaserAlarmPortDialog : System.Windows.Window
    {
        private readonly ConfigParametersSettings _settings;

        public List<string> PortOptions { get; }
        /// <summary>动作选项（弹窗）。</summary>
        public List<string> ActionOptions { get; }

        public List<AlarmRowViewModel> LeftRows { get; } = new();
        public List<AlarmRowViewModel> RightRows { get; } = new();

        private readonly List<AlarmRowViewModel> _allRows = new();

        public LaserAlarmPortDialog(ConfigParametersSettings settings)
        {
            _settings = settings;
            // Index 0 is the no-port option, and indexes 1 to 4 hold port numbers as text, which
            // AlarmRowViewModel parses to map between port numbers and combo indexes. The ??
            // fallbacks apply when a localized string is null.
            PortOptions = new List<string> { Strings.Port_NullValue ?? "NULL", "0", "1", "2", "3" };
            ActionOptions = new List<string> { Strings.Port_Alarm_Action_Popup ?? Tr.T("Port_Alarm_ActionPopup") };

            InitializeComponent();

            // Entries past the sixteenth are not shown and are left untouched on OK.
            for (int i = 0; i < settings.LaserAlarms.Count && i < 16; i++)
            {
                var vm = new AlarmRowViewModel(i, settings.LaserAlarms[i], PortOptions);
                _allRows.Add(vm);
                if (i < 8)
                    LeftRows.Add(vm);
                else
                    RightRows.Add(vm);
            }

            LeftRowsControl.ItemsSource = LeftRows;
            RightRowsControl.ItemsSource = RightRows;
            DataContext = this;
        }

        private void Ok_OnClick(object sender, RoutedEventArgs e)
        {
            // Bounded by both counts so each row writes only to the entry it was read from.
            for (int i = 0; i < _allRows.Count && i < _settings.LaserAlarms.Count; i++)
                _allRows[i].WriteBack(_settings.LaserAlarms[i]);
            DialogResult = true;
            Close();
        }
    }

    /// <summary>
    /// Holds an editable copy of one alarm entry for binding. Its setters raise PropertyChanged,
    /// and nothing reaches the entry until WriteBack is called.
    /// </summary>
    public sealed class AlarmRowViewModel : INotifyPropertyChanged
    {
        private readonly List<string> _portOptions;
        private bool _enabled;
        private string _name = "";
        private bool _s11, _s12, _s16, _s21;
        private int _outputComboIndex;
        private bool _activeHigh = true;
        private int _actionMode;

        public AlarmRowViewModel(int index, LaserAlarmEntry e, List<string> portOptions)
        {
            Index = index;
            _portOptions = portOptions;
            _enabled = e.Enabled;
            _name = e.Name ?? "";
            _s11 = e.Status11;
            _s12 = e.Status12;
            _s16 = e.Status16;
            _s21 = e.Status21;
            _activeHigh = e.Output.ActiveHigh;
            _actionMode = e.ActionMode;
            // Starts at 0, the no-port option, and stays there when PortIndex is null, negative or
            // not among the listed ports. For example, PortIndex 2 matches option "2" at index 3.
            _outputComboIndex = 0;
            if (e.Output.PortIndex is { } p && p >= 0)
            {
                for (int i = 1; i < portOptions.Count; i++)
                {
                    if (int.TryParse(portOptions[i], out int n) && n == p)
                    {
                        _outputComboIndex = i;
                        break;
                    }
                }
            }
        }

        public int Index { get; }
        /// <summary>
        /// Automation ids embed the row index, so each of the 16 rows gets distinct ids for UI
        /// automation.
        /// </summary>
        public string EnabledAutomationId => $"LaserAlarm{Index}Enabled";
        public string NameAutomationId => $"LaserAlarm{Index}Name";
        public string Status11AutomationId => $"LaserAlarm{Index}Status11";
        public string Status12AutomationId => $"LaserAlarm{Index}Status12";
        public string Status16AutomationId => $"LaserAlarm{Index}Status16";
        public string Status21AutomationId => $"LaserAlarm{Index}Status21";
        public string OutputAutomationId => $"LaserAlarm{Index}Output";
        public string ActiveHighAutomationId => $"LaserAlarm{Index}ActiveHigh";
        public string ActionAutomationId => $"LaserAlarm{Index}Action";

        public void WriteBack(LaserAlarmEntry e)
        {
            e.Enabled = _enabled;
            e.Name = _name;
            e.Status11 = _s11;
            e.Status12 = _s12;
            e.Status16 = _s16;
            e.Status21 = _s21;
            e.Output.ActiveHigh = _activeHigh;
            // A combo index of 0 or below writes null. Any other index writes the parsed port
            // number, so index 3 writes 2.
            e.Output.PortIndex = _outputComboIndex <= 0
                ? null
                : (int.TryParse(_portOptions[_outputComboIndex], out int p) ? p : null);
            e.ActionMode = _actionMode;
        }

        public bool Enabled { get => _enabled; set => Set(ref _enabled, value); }
        public string Name { get => _name; set => Set(ref _name, value); }
        public bool Status11 { get => _s11; set => Set(ref _s11, value); }
        public bool Status12 { get => _s12; set => Set(ref _s12, value); }
        public bool Status16 { get => _s16; set => Set(ref _s16, value); }
        public bool Status21 { get => _s21; set => Set(ref _s21, value); }
        public int OutputComboIndex { get => _outputComboIndex; set => Set(ref _outputComboIndex, value); }
        public bool ActiveHigh { get => _activeHigh; set => Set(ref _activeHigh, value); }
        public int ActionMode { get => _actionMode; set => Set(ref _actionMode, value); }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged only when the value actually changes. CallerMemberName fills n
        /// with the calling property's name.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string? n = null)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
            }
        }
    }
}
