/*
 * Lists the named material entries in the persistent library directory, loads the selected one
 * into an editable preset, and saves, copies, deletes or applies it to a pen and its target
 * shapes. Selecting an entry runs LoadSelection, and RebuildRows turns the preset's pen and object
 * values into MaterialValueRow items split across two grids. Each row's setters send edits back
 * through SetValue, which replaces _Working and marks it dirty. _Refreshing makes selection
 * handling ignore changes made by code, and _Dirty makes any action that would drop edits ask
 * first through DiscardEdits. OK checks the rows, applies _Working and sets _ClosingAccepted so
 * the Closing handler does not ask again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Controls;
using TELVIBEX.Core;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Tools.Laser;
using TELVIBEX.Presentation;
using TELVIBEX.Resources;
using TELVIBEX.Resources.Localization;
using EngravingMaterialPreset = TELVIBEX.Core.Laser.EngravingMaterialPreset;
using MediaColor = System.Windows.Media.Color;
using MediaColors = System.Windows.Media.Colors;

namespace TELVIBEX.Interaction.Panels.Laser
{
    /// <summary>로컬 영속 재료 저장소를 관리하는 설정 대화상자이다.</summary>
    public partial class PenParamLibraryDialog : Dialog
    {
        /// <summary>
        /// The pen passed to the constructor, which may be null; then OK stays disabled and
        /// ApplyWorking returns false.
        /// </summary>
        private readonly PenConfig _Pen;
        private readonly Model _Document;
        private readonly Shape[] _Targets;
        /// <summary>
        /// Snapshot of the pen and of the first target's engraving, taken once at construction.
        /// Save As stores it, and Add Object takes its object values when it has any.
        /// </summary>
        private readonly EngravingMaterialPreset _Current;
        /// <summary>
        /// The preset being edited, or null when nothing readable is selected. Edits replace it
        /// with the result of WithValue or a new preset.
        /// </summary>
        private EngravingMaterialPreset _Working;
        /// <summary>
        /// True while code sets the list source or selection, so OnSelectedEntry ignores those
        /// changes.
        /// </summary>
        private bool _Refreshing;
        /// <summary>
        /// Set by every edit and cleared by loading or saving; DiscardEdits only asks while it is
        /// true.
        /// </summary>
        private bool _Dirty;
        /// <summary>
        /// Set right before Close from OK or Cancel, so the Closing handler does not ask about
        /// discarding.
        /// </summary>
        private bool _ClosingAccepted;
        /// <summary>
        /// Rows for the current _Working; RebuildRows rebuilds the whole list, and each grid gets a
        /// filtered array of it.
        /// </summary>
        private readonly List<MaterialValueRow> _Rows = new();

        /// <summary>
        /// Set to the list selection only when OK applies the preset successfully; it may still be
        /// null.
        /// </summary>
        public string? SelectedEntryName { get; private set; }

        internal EngravingMaterialPreset WorkingMaterial => _Working;

        internal IReadOnlyList<MaterialValueRow> ValueRows => _Rows;

        /// <summary>재료 라이브러리 디렉터리 선택기이다.</summary>
        internal Func<Window, string, string?> SelectLibraryDirectory { get; set; } = static (owner, current) =>
        {
            OpenFolderDialog dialog = new() { Multiselect = false, FolderName = current };
            // Returns null when the user cancels the picker, and the caller then changes nothing.
            return dialog.ShowDialog(owner) == true ? dialog.FolderName : null;
        };

        /// <summary>호출자에게 확인창 없는 취소를 허용하는 검증 훅이다.</summary>
        internal Func<bool>? ConfirmDiscard { get; set; }

        /// <summary>재료 대화상자용 지역화 문자열을 찾는다.</summary>
        private static string T(string key)
            => WorkbookToolsText.T("Material" + key);

        /// <summary>
        /// Only IO, access and argument exceptions are logged and shown in the status text; any
        /// other exception propagates.
        /// </summary>
        private void OnDirectory_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string? directory = SelectLibraryDirectory(this,
                    PenParamLibrary.LibraryDirectory);
                if (directory is not null)
                    TryChangeLibraryDirectory(directory);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
            {
                Messages.Error("Material library directory picker: " + error, null, null);
                // T adds the "Material" prefix, so this reads the key "MaterialDirectoryFailed".
                TxtStatus.Text = T("DirectoryFailed");
            }
        }

        /// <summary>
        /// Returns true without asking when the path matches the current directory, ignoring case.
        /// Otherwise it asks before dropping edits, switches the library directory and reloads the
        /// list with the first entry selected. Returns false when the user keeps the edits or the
        /// switch fails.
        /// </summary>
        internal bool TryChangeLibraryDirectory(string directory)
        {
            if (string.Equals(directory, PenParamLibrary.LibraryDirectory,
                StringComparison.OrdinalIgnoreCase))
                return true;
            if (!DiscardEdits()) return false;
            if (!PenParamLibrary.TrySelectDirectory(CoreContext.Current, directory, out string? error))
            {
                Messages.Error("Material library directory selection: " + error, null, null);
                TxtStatus.Text = T("DirectoryFailed");
                return false;
            }
            TxtPath.Text = PenParamLibrary.LibraryDirectory;
            RefreshEntries(null);
            return true;
        }
        
        /// <summary>
        /// Duplicate targets are removed, and the captured preset uses only the first target's
        /// engraving, and only when that target is IEngravable. The entry list is filled once the
        /// window has loaded.
        /// </summary>
        public PenParamLibraryDialog(PenConfig? current, IEnumerable<Shape>? targets = null)
            : base((Window?)null)
        {
            InitializeComponent();
            _Pen = current;
            _Document = current?.OwnerDocument as Model;
            _Targets = targets is null ? Array.Empty<Shape>() : targets.Distinct().ToArray();
            _Current = current is null ? null : EngravingMaterialPreset.Capture(current,
                _Targets.FirstOrDefault() is IEngravable item ? item.Engraving : null);
            TxtPath.Text = PenParamLibrary.LibraryDirectory;
            BtnOk.IsEnabled = _Document is not null && current is not null;
            Loaded += (_, _) => RefreshEntries(null);
            // A close from the title bar with unsaved edits asks first, and answering No cancels
            // the close.
            Closing += (_, e) =>
            {
                if (!_ClosingAccepted && !DiscardEdits()) e.Cancel = true;
            };
        }

        /// <summary>
        /// Keeps the requested name selected if it is still listed; otherwise it selects the first
        /// name, or nothing when the list is empty. _Refreshing blocks OnSelectedEntry here, so
        /// LoadSelection runs exactly once afterwards. A read error clears the list, the preset and
        /// the rows and skips LoadSelection.
        /// </summary>
        private void RefreshEntries(string selected)
        {
            _Refreshing = true;
            try
            {
                List<string> names = PenParamLibrary.EntryNames(
                    ChkSortByName.IsChecked == true);
                LstEntries.ItemsSource = names;
                LstEntries.SelectedItem = selected is not null && names.Contains(selected)
                    ? selected : names.FirstOrDefault();
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
            {
                Messages.Error("Material library read: " + error, null, null);
                LstEntries.ItemsSource = Array.Empty<string>();
                _Working = null;
                _Dirty = false;
                RebuildRows();
                TxtStatus.Text = T("DirectoryFailed");
                return;
            }
            finally { _Refreshing = false; }
            LoadSelection();
        }

        private string? Selection => LstEntries.SelectedItem as string;
        /// <summary>
        /// Returns true at once when nothing is dirty; otherwise the ConfirmDiscard hook decides
        /// when set, and a Yes/No box decides when it is not.
        /// </summary>
        private bool DiscardEdits() => !_Dirty || (ConfirmDiscard?.Invoke() ??
            MessageBox.Show(this, T("Discard"), Title, MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.Yes);

        /// <summary>
        /// When the user keeps the edits, the selection goes back to the removed item. _Refreshing
        /// is set so that reverting does not run this handler again.
        /// </summary>
        private void OnSelectedEntry(object sender, SelectionChangedEventArgs e)
        {
            if (_Refreshing) return;
            if (!DiscardEdits())
            {
                _Refreshing = true;
                LstEntries.SelectedItem = e.RemovedItems.Cast<string>().FirstOrDefault();
                _Refreshing = false;
                return;
            }
            LoadSelection();
        }

        /// <summary>
        /// A null selection or an unreadable entry leaves _Working null, and the status then shows
        /// the unreadable message.
        /// </summary>
        private void LoadSelection()
        {
            _Working = Selection is null
                ? null : PenParamLibrary.LoadMaterial(Selection);
            _Dirty = false;
            RebuildRows();
            TxtStatus.Text = _Working is null ? T("Unreadable")
                : T("ApplyScope");
        }

        /// <summary>
        /// Pen rows come first. Object rows follow, apart from the two override masks, which rows
        /// edit through their Override checkbox, and the two fill slot keys.
        /// </summary>
        private void RebuildRows()
        {
            _Rows.Clear();
            if (_Working is not null)
            {
                foreach (KeyValuePair<string, object> pair in _Working.PenValues)
                    _Rows.Add(new(this, false, pair.Key, pair.Value));
                // When the preset has no outline colour, a row is still put at the top showing the
                // pen's colour, or opaque black 0xFF000000 with no pen. The preset itself stays
                // unchanged until the user ticks IncludeColor.
                if (!_Working.PenValues.ContainsKey("ColorArgb"))
                    _Rows.Insert(0, new MaterialValueRow(this, false,
                        "ColorArgb", _Pen?.ColorArgb ?? 0xFF000000u));
                foreach (KeyValuePair<string, object> pair in _Working.ObjectValues)
                {
                    if (pair.Key is "ObjectProcessOverrides"
                        or "ObjectDelayOverrides"
                        or "ActiveFillSlot"
                        or "DisplayFillSlot")
                        continue;
                    _Rows.Add(new MaterialValueRow(this, true, pair.Key, pair.Value));
                }
            }
            PenGrid.ItemsSource = _Rows.Where(row => !row.ObjectSetting).ToArray();
            ObjectGrid.ItemsSource = _Rows.Where(row => row.ObjectSetting).ToArray();
            // A preset without object settings shows the legacy hint and the Add Object button.
            // With no preset loaded, the button is disabled.
            bool hasObject = _Working?.HasObjectSettings == true;
            TxtObjectHint.Text = T(hasObject
                ? "ObjectHint" : "LegacyHint");
            BtnAddObject.Visibility = hasObject
                ? Visibility.Collapsed : Visibility.Visible;
            BtnAddObject.IsEnabled = _Working is not null;
        }
        
        /// <summary>
        /// Does nothing when no preset is loaded; otherwise it stores the value and marks the edits
        /// pending.
        /// </summary>
        private void SetValue(bool objectSetting, string name, object value)
        {
            if (_Working is null) return;
            _Working = _Working.WithValue(objectSetting, name, value);
            _Dirty = true;
            TxtStatus.Text = T("Pending");
        }
        
        /// <summary>
        /// Including adds ColorArgb with the given value. Excluding builds a new preset from the
        /// pen values minus ColorArgb and the same object values.
        /// </summary>
        private void IncludeOutlineColor(bool include, object value)
        {
            if (_Working is null) return;
            _Working = include
                ? _Working.WithValue(false, "ColorArgb", value)
                : new(_Working.PenValues.Where(pair => pair.Key != "ColorArgb")
                    .ToDictionary(pair => pair.Key, pair => pair.Value), _Working.ObjectValues);
            _Dirty = true;
            TxtStatus.Text = T("Pending");
        }
        
        private bool Valid()
        {
            // Commits the cell being edited first, so the last typed text reaches a row's Text
            // setter before errors are checked.
            PenGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            ObjectGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            if (_Working is not null && _Rows.All(row => row.Error.Length == 0)) return true;
            MessageBox.Show(this, T("InvalidValue"), Title,
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        /// <summary>
        /// Returns the trimmed name, or null when the user cancels, the name is invalid or the user
        /// declines to overwrite an existing entry.
        /// </summary>
        private string? AskName(string initial)
        {
            PenNameDialog dlg = new(initial ?? "") { Owner = this };
            if (!dlg.ShowDialog()) return null;
            string name = (dlg.PenName ?? "").Trim();
            if (!PenParamLibrary.IsValidEntryName(name))
            {
                MessageBox.Show(this, Tr.T("PenLib_MsgInvalidName"), Title);
                return null;
            }
            if (PenParamLibrary.Exists(name) && MessageBox.Show(this,
                string.Format(Tr.T("PenLib_MsgOverwriteConfirm"), name), Title,
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return null;
            return name;
        }

        private bool Save(string name, EngravingMaterialPreset values)
        {
            if (PenParamLibrary.SaveMaterial(name, values)) return true;
            MessageBox.Show(this, Tr.T("PenLib_MsgSaveFailed"), Title,
                MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        /// <summary>
        /// Stores the snapshot captured at construction, not the edited preset. Edits are confirmed
        /// first because RefreshEntries then loads the new entry and drops them.
        /// </summary>
        private void OnSaveAs_Click(object sender, RoutedEventArgs e)
        {
            if (_Current is null) return;
            if (!DiscardEdits()) return;
            string? name = AskName("");
            if (name is not null && Save(name, _Current)) RefreshEntries(name);
        }

        /// <summary>
        /// Saves the edited preset under a new name, suggested as the selected name plus a suffix.
        /// The refresh then loads the copy and clears the dirty flag.
        /// </summary>
        private void OnCopy_Click(object sender, RoutedEventArgs e)
        {
            if (!Valid()) return;
            string? name = AskName(Selection + " " + T("CopySuffix"));
            if (name is not null && Save(name, _Working!)) RefreshEntries(name);
        }

        /// <summary>
        /// Overwrites the selected entry without asking and keeps it selected.
        /// </summary>
        private void OnSave_Click(object sender, RoutedEventArgs e)
        {
            if (!Valid() || Selection is null) return;
            if (Save(Selection, _Working!))
            {
                _Dirty = false;
                TxtStatus.Text = T("Saved");
            }
        }
        
        private void OnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (Selection is null) return;
            // The entry named "Default" cannot be deleted, compared ignoring case.
            if (string.Equals(Selection, "Default", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, Tr.T("PenLib_MsgDefaultNoDelete"), Title);
                return;
            }
            if (MessageBox.Show(this, string.Format(Tr.T("PenLib_MsgDeleteConfirm"), Selection), Title,
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            if (!PenParamLibrary.Delete(Selection))
            {
                MessageBox.Show(this, Tr.T("PenLib_MsgDeleteFailed"), Title);
                return;
            }
            // Edits to the deleted entry are dropped without asking.
            _Dirty = false;
            RefreshEntries(null);
        }

        private void OnSetDefault_Click(object sender, RoutedEventArgs e)
        {
            if (!Valid()) return;
            if (MessageBox.Show(this, string.Format(Tr.T("PenLib_MsgSetDefaultConfirm"), Selection), Title,
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Overwrites any existing "Default" entry without asking for a name, then selects it.
            if (Save("Default", _Working!)) RefreshEntries("Default");
        }
        
        private void OnSortChanged(object sender, RoutedEventArgs e)
        {
            // The handler can fire while the window is still being built or before it has loaded,
            // so it waits for both the list and the load.
            if (LstEntries is null || !IsLoaded) return;
            string name = Selection;
            _Refreshing = true;
            try
            {
                LstEntries.ItemsSource = PenParamLibrary.EntryNames(
                    ChkSortByName.IsChecked == true);
                LstEntries.SelectedItem = name;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
            {
                Messages.Error("Material library sort: " + error, null, null);
                TxtStatus.Text = T("DirectoryFailed");
            }
            finally { _Refreshing = false; }
        }
        
        /// <summary>
        /// Gives a preset without object settings a full set of object values. They come from the
        /// captured pen state when it has them and from the defaults otherwise.
        /// </summary>
        private void OnAddObject(object sender, RoutedEventArgs e)
        {
            if (_Working is null) return;
            _Working = new(_Working.PenValues, _Current?.HasObjectSettings == true
                ? _Current.ObjectValues : EngravingMaterialPreset.DefaultObjectValues);
            _Dirty = true;
            RebuildRows();
            TxtStatus.Text = T("Pending");
        }
        
        /// <summary>
        /// Returns false when the document, pen or preset is missing. The workspace is redrawn only
        /// when Apply reports a change and the document is the one open in the interactive context.
        /// </summary>
        internal bool ApplyWorking()
        {
            if (_Document is null || _Pen is null || _Working is null) return false;
            bool changed = _Working.Apply(_Document, _Pen, _Targets);
            if (changed && InteractiveContext.Current?.Document == _Document)
                InteractiveContext.Current?.WorkspaceController?.Invalidate();
            return changed;
        }
        
        /// <summary>
        /// Any exception while applying is logged and shown, and the dialog stays open with its
        /// edits.
        /// </summary>
        private void OnOk_Click(object sender, RoutedEventArgs e)
        {
            if (!Valid()) return;
            try
            {
                ApplyWorking();
                SelectedEntryName = Selection;
                _ClosingAccepted = true;
                DialogResult = true;
                Close();
            }
            catch (Exception error)
            {
                Messages.Error("Material application: " + error, null, null);
                MessageBox.Show(this, T("ApplyFailed"), Title,
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        /// <summary>
        /// Closes even when there are unsaved edits, without asking.
        /// </summary>
        private void OnCancel_Click(object sender, RoutedEventArgs e)
        {
            _ClosingAccepted = true;
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// One editable value of the working preset. The type of its first value decides the
        /// editor: a checkbox for bool, a choice list for enums, a colour picker for colours and
        /// the pen's ColorArgb, and a text box for everything else.
        /// </summary>
        internal sealed class MaterialValueRow : INotifyPropertyChanged, IDataErrorInfo
        {
            /// <summary>
            /// Override bits inside this mask are stored under "ObjectDelayOverrides", and all
            /// other bits under "ObjectProcessOverrides".
            /// </summary>
            private const int DelayFieldMask = 0x1F80;

            private readonly PenParamLibraryDialog _Owner;
            private readonly Type _Type;
            private string _Text;
            private object _Value;
            private string _Error = "";
            private readonly ObjectProcessField _Field;

            public bool ObjectSetting { get; }
            public string Name { get; }
            /// <summary>
            /// Delay labels get a unit: milliseconds for object rows and microseconds for pen rows.
            /// </summary>
            public string Label
            {
                get
                {
                    string label = WorkbookToolsText.T("MaterialParam_" + Name);
                    bool delay = Name is "StartDelay" or "EndDelay"
                        or "HatchDelay" or "PolyDelay" or "JumpDelay";
                    return label + (delay ? ObjectSetting ? " (ms)" : " (μs)" : "");
                }
            }
            public Visibility FlagVisibility => _Type == typeof(bool) ? Visibility.Visible : Visibility.Collapsed;
            public Visibility ChoiceVisibility => _Type.IsEnum ? Visibility.Visible : Visibility.Collapsed;
            private bool IsOutlineColor => !ObjectSetting && Name == "ColorArgb";
            private bool IsColor => IsOutlineColor || _Type == typeof(TELVIBEX.Common.Color);
            public Visibility ColorVisibility => IsColor ? Visibility.Visible : Visibility.Collapsed;
            public Visibility OutlineColorVisibility => IsOutlineColor
                ? Visibility.Visible : Visibility.Collapsed;
            public Visibility TextVisibility => IsColor || _Type == typeof(bool) || _Type.IsEnum
                ? Visibility.Collapsed : Visibility.Visible;
            /// <summary>
            /// The outline colour picker is disabled until the colour is included; every other
            /// colour row is always enabled.
            /// </summary>
            public bool ColorEnabled => !IsOutlineColor || IncludeColor;

            /// <summary>
            /// Reflects whether the working pen values hold ColorArgb. Setting it passes the row's
            /// current value, so ticking it again brings back the colour shown.
            /// </summary>
            public bool IncludeColor
            {
                get => IsOutlineColor && _Owner._Working!.PenValues.ContainsKey("ColorArgb");
                set
                {
                    if (!IsOutlineColor || IncludeColor == value) return;
                    _Owner.IncludeOutlineColor(value, _Value);
                    Changed(nameof(IncludeColor));
                    Changed(nameof(ColorEnabled));
                }
            }

            public MediaColor SelectedColor
            {
                // A uint is read as ARGB bytes; for example, 0xFF000000 gives A=255 and R=G=B=0,
                // which is opaque black.
                get => _Value switch
                {
                    uint argb => MediaColor.FromArgb((byte)(argb >> 24),
                        (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb),
                    TELVIBEX.Common.Color value => ColorHelper.ToWpfColor(value),
                    _ => MediaColors.Transparent
                };
                set
                {
                    // The outline colour is packed back into an ARGB uint, and other colours are
                    // converted to the Common colour type. While the outline colour is excluded,
                    // only the row changes and the preset does not.
                    object next = IsOutlineColor
                        ? ((uint)value.A << 24) | ((uint)value.R << 16)
                          | ((uint)value.G << 8) | value.B
                        : ColorHelper.ToMmColor(value);
                    if (Equals(_Value, next)) return;
                    _Value = next;
                    _Text = EngravingMaterialPreset.Format(next);
                    _Error = "";
                    if (!IsOutlineColor || IncludeColor) _Owner.SetValue(ObjectSetting, Name, next);
                    Changed(nameof(SelectedColor));
                    Changed(nameof(Text));
                }
            }

            public Visibility OverrideVisibility => _Field == 0 ? Visibility.Collapsed : Visibility.Visible;
            public Option[] Choices { get; }

            public string Text
            {
                get => _Text;
                set
                {
                    if (_Text == value) return;
                    _Text = value;
                    // Text that fails to parse is kept with an error, and the value and preset
                    // stay unchanged. Valid then blocks OK, Save, Copy and Set Default until the
                    // text is fixed.
                    if (EngravingMaterialPreset.TryParse(ObjectSetting, Name, value, out object converted))
                    {
                        _Error = "";
                        _Value = converted;
                        _Owner.SetValue(ObjectSetting, Name, converted);
                    }
                    else _Error = T("InvalidValue");
                    Changed(nameof(Text));
                }
            }

            public bool Flag
            {
                get => _Value is bool value && value;
                set
                {
                    if (Equals(_Value, value)) return;
                    _Value = value;
                    _Owner.SetValue(ObjectSetting, Name, value);
                    Changed(nameof(Flag));
                }
            }

            public object Choice
            {
                get => _Value;
                set
                {
                    // Null from the choice list is ignored, so clearing the selection never stores
                    // a null value.
                    if (value is null || Equals(_Value, value)) return;
                    _Value = value;
                    _Owner.SetValue(ObjectSetting, Name, value);
                    Changed(nameof(Choice));
                }
            }

            /// <summary>
            /// Picks which stored override mask holds this row's bit.
            /// </summary>
            private string MaskName => ((int)_Field & DelayFieldMask) == 0
                    ? "ObjectProcessOverrides"
                    : "ObjectDelayOverrides";

            /// <summary>
            /// Reads the row's bit from the stored mask. Setting it ORs the bit in or clears it and
            /// stores the whole mask; for example, stored bits A with this row's bit B become A|B.
            /// </summary>
            public bool Override
            {
                get => _Field != 0 && _Owner._Working!.ObjectValues.TryGetValue(MaskName, out object value)
                       && ((ObjectProcessField)value & _Field) != 0;
                set
                {
                    if (_Field == 0) return;
                    ObjectProcessField active = _Owner._Working!.ObjectValues.TryGetValue(
                        MaskName, out object stored) ? (ObjectProcessField)stored : 0;
                    _Owner.SetValue(true, MaskName, value
                        ? active | _Field : active & ~_Field);
                    Changed(nameof(Override));
                }
            }

            public MaterialValueRow(PenParamLibraryDialog owner, bool objectSetting,
                string name, object value)
            {
                _Owner = owner;
                ObjectSetting = objectSetting;
                Name = name;
                _Value = value;
                _Type = value.GetType();
                _Text = EngravingMaterialPreset.Format(value);
                // Only object rows whose name parses as a defined ObjectProcessField get a field.
                // All other rows keep 0, which hides the override checkbox and makes Override do
                // nothing.
                if (objectSetting && Enum.TryParse(name, out ObjectProcessField field)
                    && Enum.IsDefined(field)) _Field = field;
                Choices = _Type.IsEnum
                    ? Enum.GetValues(_Type).Cast<object>()
                        .Select(item => new Option(item, WorkbookToolsText.T(
                            "MaterialChoice_" + item))).ToArray()
                    : Array.Empty<Option>();
            }

            public string Error => _Error;
            /// <summary>
            /// Only the Text column reports the parse error; all other columns report none.
            /// </summary>
            public string this[string columnName] => columnName == nameof(Text)
                ? _Error : "";

            public event PropertyChangedEventHandler? PropertyChanged;
            private void Changed(string name)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

            public sealed record Option(object Value, string Label);
        }
    }
}
