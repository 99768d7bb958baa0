/*
 * Edits auto-text configurations held in one process-wide list that is mirrored into
 * AutoTextConfig.GlobalConfigs, and can apply an ordered selection of them to a Text shape. The
 * fields always describe SelectedConfig: switching the selection runs SaveToConfig on the old
 * config and then LoadFromConfig on the new one. Most field setters rebuild Preview through
 * AutoTextEngine from a fresh config built out of the fields, unless _isLoadingConfig is set.
 * Every config is snapshotted when the dialog opens. Closing without a true DialogResult copies
 * the snapshots back, while OK validates, saves and applies the selection.
 */
using ExcelDataReader;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Presentation;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Dialogs
{
    /// <summary>Visual driver for all auto-serializing text content.</summary>
    public partial class AutoTextDialog : Dialog
    {
        /// <summary>
        /// Backing field for RecordMarkingText. Like the other three marking-record fields, it
        /// moves between the dialog and a config through LoadFromConfig, SaveToConfig and
        /// CreateConfigFromCurrentState, and changing it does not refresh Preview.
        /// </summary>
        private bool _recordMarkingText;
        /// <summary>
        /// Starts as an empty string, and the setter turns null into empty, so MarkingRecordFile is
        /// never null on the dialog side; LoadFromConfig keeps the same rule with its own null
        /// check.
        /// </summary>
        private string _markingRecordFile = "";
        private bool _checkDuplicateMarkingText;
        private int _markingRecordDays;

        public bool RecordMarkingText
        {
            get { return _recordMarkingText; }
            set
            {
                if (_recordMarkingText == value) return;
                _recordMarkingText = value;
                RaisePropertyChanged(nameof(RecordMarkingText));
            }
        }

        public string MarkingRecordFile
        {
            get { return _markingRecordFile; }
            set
            {
                if (value == null) value = "";
                if (_markingRecordFile == value) return;
                _markingRecordFile = value;
                RaisePropertyChanged(nameof(MarkingRecordFile));
            }
        }

        public bool CheckDuplicateMarkingText
        {
            get { return _checkDuplicateMarkingText; }
            set
            {
                if (_checkDuplicateMarkingText == value) return;
                _checkDuplicateMarkingText = value;
                RaisePropertyChanged(nameof(CheckDuplicateMarkingText));
            }
        }

        public int MarkingRecordDays
        {
            get { return _markingRecordDays; }
            set
            {
                if (_markingRecordDays == value) return;
                _markingRecordDays = value;
                RaisePropertyChanged(nameof(MarkingRecordDays));
            }
        }

        /// <summary>
        /// Supplies the path and day-count pickers used by the two history handlers below. The
        /// private constructor assigns a default AutoTextHistoryDialogs, and the internal setter
        /// lets other code in the assembly replace it after construction.
        /// </summary>
        internal IAutoTextHistoryDialogs HistoryDialogs { get; set; }

        // File-history controls are wired in AutoTextDialog.xaml.
        private void BrowseMarkingRecordFile_Click(object sender, RoutedEventArgs e)
        {
            // A null result means the picker was dismissed, so the current path is kept; any other
            // string, including an empty one, replaces MarkingRecordFile.
            var selected = HistoryDialogs.PickRecordPath(this, MarkingRecordFile);
            if (selected != null) MarkingRecordFile = selected;
        }

        private void HistorySettings_Click(object sender, RoutedEventArgs e)
        {
            // PickDays receives the current value and returns no value when nothing was chosen.
            // Only a returned number reaches MarkingRecordDays, and the setter raises a
            // notification only when that number differs.
            var days = HistoryDialogs.PickDays(this, MarkingRecordDays);
            if (days.HasValue) MarkingRecordDays = days.Value;
        }

        // ============ Global Auto Text Configurations ============
        private static readonly System.Collections.ObjectModel.ObservableCollection<AutoTextConfig> _globalConfigs;

        /// <summary>Global configurations accessible from anywhere.</summary>
        public static System.Collections.ObjectModel.ObservableCollection<AutoTextConfig> GlobalConfigs => _globalConfigs;

        /// <summary>Registers <paramref name="config"/> by its immutable identity.
        /// A restored value object may replace an equivalent list item, preserving
        /// duplicate references without changing the operator's stable reel order.</summary>
        internal static AutoTextConfig RegisterOrResolveById(AutoTextConfig config)
        {
            // A null config returns null without touching the list. Otherwise the list is searched
            // by Id on a copy made with ToList, because ObservableCollection has no FindIndex of
            // its own.
            if (config == null) return null;
            var existing = GlobalConfigs.ToList()
                .FindIndex(existing => existing.Id == config.Id);
            // Example: GlobalConfigs holds A (Id 1) and B (Id 2), and a restored object A2 has Id
            // 1. A2 takes A's slot at index 0, so B stays second and the order is kept. The
            // replacement raises CollectionChanged, which the static constructor's handler mirrors
            // into AutoTextConfig.GlobalConfigs.
            if (existing >= 0)
            {
                if (!ReferenceEquals(GlobalConfigs[existing], config)) GlobalConfigs[existing] = config;
                // Both branches return the argument itself, so the caller always holds the object
                // now stored in the list, not the one it displaced.
                return config;
            }
            GlobalConfigs.Add(config);
            return config;
        }

        /// <summary>Applies <paramref name="config"/> as the single selection of
        /// <paramref name="text"/>. Returns false when it already is the only selection.</summary>
        internal static bool ApplyLegacySingleSelection(Text text, AutoTextConfig config)
        {
            // A missing shape or config counts as no change rather than an error.
            if (text == null || config == null) return false;
            var current = text.GetEffectiveAutoTextConfigs();
            // The check is by reference, so an equal-valued copy still counts as a different
            // selection and is applied. Only the very same object, as the lone effective config,
            // is skipped.
            if (current.Count == 1 && ReferenceEquals(current[0], config)) return false;
            // Replaces whatever the shape had selected, possibly several configs, with a one-item
            // array.
            text.ApplyAutoTextSelection(new[] { config });
            return true;
        }

        /// <summary>
        /// Runs once per process before the class is first used, so every dialog instance works on
        /// one shared collection seeded from AutoTextConfig.GlobalConfigs.
        /// </summary>
        static AutoTextDialog()
        {
            _globalConfigs = new System.Collections.ObjectModel.ObservableCollection<AutoTextConfig>();
            foreach (var c in AutoTextConfig.GlobalConfigs)
                _globalConfigs.Add(c);
            // After seeding, any add, remove, replace or move in the observable copy rebuilds the
            // core list wholesale: it is cleared and every item is added again in the current
            // order. As long as changes go through GlobalConfigs, the two lists match in content
            // and order.
            _globalConfigs.CollectionChanged += (s, e) =>
            {
                AutoTextConfig.GlobalConfigs.Clear();
                AutoTextConfig.GlobalConfigs.AddRange(_globalConfigs);
            };
        }

        /// <summary>Exposed collection of saved auto-text configurations.</summary>
        public System.Collections.ObjectModel.ObservableCollection<AutoTextConfig> Configs => GlobalConfigs;

        /// <summary>
        /// Holds one entry per config present when construction finished, pairing the live object
        /// with its clone. It stays null until CaptureRollbackSnapshot runs, and while it is null
        /// RestoreRollbackSnapshot does nothing.
        /// </summary>
        private List<ConfigRollbackEntry> _rollbackSnapshot;
        /// <summary>
        /// Set at the start of OnClosed and never cleared, so once closing starts the
        /// SelectedConfig setter ignores every assignment.
        /// </summary>
        private bool _isClosing;

        private AutoTextConfig _selectedConfig;
        /// <summary>Currently selected configuration in the editor.</summary>
        public AutoTextConfig SelectedConfig
        {
            get => _selectedConfig;
            set
            {
                // Assigning the same object does nothing, so the fields are neither saved nor
                // reloaded. While closing, every assignment is ignored, so nothing can write the
                // edited fields over values the rollback has just restored.
                if (ReferenceEquals(_selectedConfig, value) || _isClosing) return;

                // Save current selected config before switching
                var current = _selectedConfig;
                // At this point the fields still hold the outgoing config's values, so they must
                // be written back before LoadFromConfig overwrites them. In the reverse order, the
                // incoming config's values would be saved into the outgoing one. The save is
                // skipped while _isLoadingConfig is set.
                if (current != null && !_isLoadingConfig)
                    SaveToConfig(current);

                _selectedConfig = value;
                RaisePropertyChanged(nameof(SelectedConfig));
                if (_selectedConfig != null)
                {
                    LoadFromConfig(_selectedConfig);
                    // RenameText follows the selection, so the rename box starts with the new
                    // config's name; clearing the selection empties it.
                    RenameText = _selectedConfig.Name;
                }
                else
                {
                    RenameText = "";
                }
            }
        }

        /// <summary>Editable name for the currently selected configuration.</summary>
        public string CurrentConfigName
        {
            // Reads and writes Name on the selected object directly, without touching RenameText
            // or the list entry. With no selection the getter returns null and writes are dropped.
            get => SelectedConfig?.Name;
            set
            {
                if (SelectedConfig != null && SelectedConfig.Name != value)
                {
                    SelectedConfig.Name = value;
                    RaisePropertyChanged(nameof(CurrentConfigName));
                }
            }
        }

        /// <summary>
        /// The private constructor builds these three commands over ExecuteRename, ExecuteAddConfig
        /// and ExecuteDeleteConfig, which all act on GlobalConfigs and SelectedConfig.
        /// </summary>
        public RelayCommand RenameCommand { get; }
        public RelayCommand AddConfigCommand { get; }
        public RelayCommand DeleteConfigCommand { get; }

        // ============ List Manager (Selected Configs) ============
        public System.Collections.ObjectModel.ObservableCollection<AutoTextConfig> SelectedConfigsList { get; }

        /// <summary>
        /// Config waiting to be appended to SelectedConfigsList. ExecuteAppendToList does not check
        /// for duplicates, so the same config can be appended more than once.
        /// </summary>
        private AutoTextConfig _appendCandidate;
        public AutoTextConfig AppendCandidate
        {
            get => _appendCandidate;
            set
            {
                if (ReferenceEquals(_appendCandidate, value)) return;
                _appendCandidate = value;
                RaisePropertyChanged(nameof(AppendCandidate));
            }
        }

        /// <summary>
        /// The highlighted row of SelectedConfigsList. The remove and move commands locate it with
        /// IndexOf, so with repeated entries they act on the first match.
        /// </summary>
        private AutoTextConfig _selectedInList;
        public AutoTextConfig SelectedInList
        {
            get => _selectedInList;
            set
            {
                if (ReferenceEquals(_selectedInList, value)) return;
                _selectedInList = value;
                RaisePropertyChanged(nameof(SelectedInList));
            }
        }

        /// <summary>
        /// Each of these four commands ends with UpdatePreview, because the preview evaluates the
        /// list in its current order.
        /// </summary>
        public RelayCommand AppendToListCommand { get; }
        public RelayCommand RemoveFromListCommand { get; }
        public RelayCommand MoveUpInListCommand { get; }
        public RelayCommand MoveDownInListCommand { get; }

        private void ExecuteAppendToList()
        {
            // Does nothing when no candidate is chosen. Otherwise the candidate goes to the end
            // and becomes the highlighted row, so a following move command acts on it.
            if (AppendCandidate == null) return;
            SelectedConfigsList.Add(AppendCandidate);
            SelectedInList = AppendCandidate;
            UpdatePreview();
        }

        private void ExecuteRemoveFromList()
        {
            if (SelectedInList == null) return;
            // A negative index means the highlighted config is no longer in the list, and the
            // command ends without changes.
            int idx = SelectedConfigsList.IndexOf(SelectedInList);
            if (idx < 0) return;
            SelectedConfigsList.RemoveAt(idx);
            // Highlights the item that slid into the freed slot, or the new last item. Example:
            // removing index 2 from [A, B, C] leaves two items, Min(2, 1) is 1, so B is
            // highlighted. Removing the only item gives Min(0, -1) = -1, and the highlight is
            // cleared.
            int next = System.Math.Min(idx, SelectedConfigsList.Count - 1);
            SelectedInList = next >= 0 ? SelectedConfigsList[next] : null;
            UpdatePreview();
        }

        private void ExecuteMoveUpInList()
        {
            if (SelectedInList == null) return;
            int idx = SelectedConfigsList.IndexOf(SelectedInList);
            // Index 0 is already at the top and -1 means not found; in both cases nothing moves.
            if (idx <= 0) return;
            SelectedConfigsList.Move(idx, idx - 1);
            UpdatePreview();
        }

        private void ExecuteMoveDownInList()
        {
            if (SelectedInList == null) return;
            int idx = SelectedConfigsList.IndexOf(SelectedInList);
            // Count - 1 is the last index, so the bottom item stays put; in [A, B, C] only indexes
            // 0 and 1 can move down.
            if (idx < 0 || idx >= SelectedConfigsList.Count - 1) return;
            SelectedConfigsList.Move(idx, idx + 1);
            UpdatePreview();
        }

        /// <summary>Returns the effective list of configurations for output.
        /// If SelectedConfigsList has items → use those; else → use SelectedConfig alone.</summary>
        public IReadOnlyList<AutoTextConfig> GetSelectedConfigs()
        {
            // A non-empty list wins even when SelectedConfig is not in it. The list is copied, so
            // later edits to SelectedConfigsList do not change the result. With an empty list and
            // no selection the result is an empty array, which Ok_Click still passes to
            // ApplyAutoTextSelection.
            if (SelectedConfigsList.Count > 0)
                return SelectedConfigsList.ToList();
            return SelectedConfig == null
                ? System.Array.Empty<AutoTextConfig>()
                : new List<AutoTextConfig> { SelectedConfig };
        }

        /// <summary>Available kind options.</summary>
        public IReadOnlyList<AutoTextKind> AvailableKinds { get; }

        /// <summary>
        /// Maps display labels to keyboard input modes. The labels are fixed English text and are
        /// not looked up through Tr.
        /// </summary>
        public Dictionary<string, KeyboardInputMode> KeyboardModeOptions { get; }

        /// <summary>
        /// Maps display labels to the numeric base stored in Radix.
        /// </summary>
        public Dictionary<string, int> RadixOptions { get; }

        /// <summary>
        /// Format presets built by BuildPresets, with the custom entry first. LoadFromConfig picks
        /// the entry whose Format matches, and SelectedPreset writes a non-custom entry's Format
        /// into CustomFormat.
        /// </summary>
        public List<AutoTextPresetItem> Presets { get; }

        /// <summary>True when the current kind is FixedText — drives XAML visibility bindings.</summary>
        public bool IsFixedTextVisible => Kind == AutoTextKind.FixedText;
        /// <summary>True when the current kind is Date.</summary>
        public bool IsDateVisible => Kind == AutoTextKind.Date;
        /// <summary>True when the current kind is Time.</summary>
        public bool IsTimeVisible => Kind == AutoTextKind.Time;
        /// <summary>True when the current kind is Date or Time.</summary>
        public bool IsDateTimeVisible => IsDateVisible || IsTimeVisible;
        /// <summary>True when the current kind is SerialNumber.</summary>
        public bool IsSerialNumberVisible => Kind == AutoTextKind.SerialNumber;
        /// <summary>True when the current kind is NetworkCommunication.</summary>
        public bool IsNetworkCommunicationVisible => Kind == AutoTextKind.NetworkCommunication;
        /// <summary>True when the current kind is SerialCommunication.</summary>
        public bool IsSerialCommunicationVisible => Kind == AutoTextKind.SerialCommunication;
        /// <summary>True when the current kind is File.</summary>
        public bool IsFileVisible => Kind == AutoTextKind.File;
        /// <summary>True when the current kind is File and the source is an Excel workbook.</summary>
        public bool IsExcelFileVisible => IsFileVisible && FileUseExcel;
        /// <summary>True when the current kind is Keyboard.</summary>
        public bool IsKeyboardVisible => Kind == AutoTextKind.Keyboard;
        /// <summary>
        /// Like the other Is…Visible flags, this depends only on Kind, so the Kind setter and
        /// LoadFromConfig have to raise its notification by hand.
        /// </summary>
        public bool IsSQLDatabaseVisible => Kind == AutoTextKind.SQLDatabase;

        /// <summary>External acquisition kinds are configured in a minimized, disposable editor.</summary>
        public bool IsExternalSourceVisible => IsNetworkCommunicationVisible
            || IsSerialCommunicationVisible || IsSQLDatabaseVisible;

        /// <summary>
        /// Copy of the network, serial or SQL settings that LoadFromConfig takes from an
        /// external-source config; it is null for every other kind. The editor has no fields for
        /// these settings, so they reach built and saved configs only through this draft.
        /// </summary>
        private AutoTextConfig _externalSettingsDraft;

        public string ExternalSourceSummary
        {
            get
            {
                // The field is read once, so every branch uses the same draft object.
                var snapshot = _externalSettingsDraft;
                // Each branch also requires the draft to match the current Kind. After the kind is
                // switched in the editor, a draft left over from another kind is ignored and the
                // unconfigured text is shown.
                if (Kind == AutoTextKind.NetworkCommunication && snapshot?.Kind == Kind)
                {
                    // A blank encoding name falls back to a label chosen by NetworkUnicode:
                    // UTF-16LE when the flag is set, ASCII otherwise.
                    var encoding = string.IsNullOrWhiteSpace(snapshot.NetworkEncodingName)
                        ? (snapshot.NetworkUnicode ? "UTF-16LE" : "ASCII") : snapshot.NetworkEncodingName;
                    return $"TCP {snapshot.NetworkAddress}:{snapshot.NetworkPort} · {encoding}";
                }
                if (Kind == AutoTextKind.SerialCommunication && snapshot?.Kind == Kind)
                    return $"{snapshot.SerialPortName} · {snapshot.SerialBaudRate} baud";
                if (Kind == AutoTextKind.SQLDatabase && snapshot?.Kind == Kind)
                {
                    // The server name is preferred. The database file is shown only when the
                    // server is blank, and when both are blank the localized unconfigured-SQL text
                    // is returned.
                    var source = !string.IsNullOrWhiteSpace(snapshot.SqlServer)
                        ? snapshot.SqlServer : snapshot.SqlDatabaseFile;
                    return string.IsNullOrWhiteSpace(source) ? Tr.T("AutoText_Source_UnconfiguredSql")
                        : "ODBC " + source;
                }
                // Returned for any kind other than the three above, and for a draft whose kind
                // does not match.
                return Tr.T("AutoText_Source_UnconfiguredExternal");
            }
        }

        public string FileSourceSummary
        {
            get
            {
                // In Excel mode the Excel path is used when it is set, otherwise FileName.
                // LoadFromConfig fills each of the two from the other when one is blank, so either
                // normally holds the workbook path.
                var path = FileUseExcel && !string.IsNullOrWhiteSpace(ExcelFileName)
                    ? ExcelFileName : FileName;
                // With no path at all, the summary is only the localized unconfigured text for the
                // current file type, with no detail line.
                if (string.IsNullOrWhiteSpace(path))
                    return FileUseExcel ? Tr.T("AutoText_Source_UnconfiguredExcel") : Tr.T("AutoText_Source_UnconfiguredText");
                // The second line says how records are picked. For Excel it names the sheet and
                // column, using localized first-sheet and first-column text when the names are
                // blank. For text files it is either the whole-file text or the start line and
                // increment. Example: FileStartLine 3 with FileIncrement 2 formats the
                // start-increment text with 3 and 2.
                var detail = FileUseExcel
                    ? Tr.F("AutoText_Source_SheetColumn", string.IsNullOrWhiteSpace(ExcelSheetName) ? Tr.T("AutoText_Source_FirstSheet") : ExcelSheetName, string.IsNullOrWhiteSpace(ExcelColumnName) ? Tr.T("AutoText_Source_FirstColumn") : ExcelColumnName)
                    : FileReadWholeFile ? Tr.T("AutoText_Source_ReadWholeFile") : Tr.F("AutoText_Source_StartIncrement", FileStartLine, FileIncrement);
                return $"{(FileUseExcel ? "Excel" : "TXT")} · {path}\n{detail}";
            }
        }

        private AutoTextKind _kind;
        /// <summary>Currently selected content kind. Notifies visibility changes.</summary>
        public AutoTextKind Kind
        {
            get => _kind;
            set
            {
                // Changing the kind shows or hides most panels. The setter therefore raises
                // notifications for every derived visibility flag and for both summaries. Any flag
                // left out here would leave that part of the XAML stale.
                if (_kind == value) return;
                _kind = value;
                RaisePropertyChanged(nameof(Kind));
                RaisePropertyChanged(nameof(IsFixedTextVisible));
                RaisePropertyChanged(nameof(IsDateVisible));
                RaisePropertyChanged(nameof(IsTimeVisible));
                RaisePropertyChanged(nameof(IsDateTimeVisible));
                RaisePropertyChanged(nameof(IsSerialNumberVisible));
                RaisePropertyChanged(nameof(IsNetworkCommunicationVisible));
                RaisePropertyChanged(nameof(IsSerialCommunicationVisible));
                RaisePropertyChanged(nameof(IsFileVisible));
                RaisePropertyChanged(nameof(IsExcelFileVisible));
                RaisePropertyChanged(nameof(IsKeyboardVisible));
                RaisePropertyChanged(nameof(IsSQLDatabaseVisible));
                RaisePropertyChanged(nameof(IsExternalSourceVisible));
                RaisePropertyChanged(nameof(ExternalSourceSummary));
                RaisePropertyChanged(nameof(FileSourceSummary));
                // While a config is loading, LoadFromConfig refreshes the preview once at its end
                // instead.
                if (!_isLoadingConfig) UpdatePreview();
            }
        }

        // Returns the character that should be persisted as the serial-number padding.
        // If the user hasn't changed the displayed value from what was loaded, preserve the
        // original stored value. Any other value is treated as a deliberate user choice and saved as-is.
        private string StoredPaddingChar => _paddingChar == _initialPaddingDisplay ? _loadedPaddingChar : _paddingChar;
        /// <summary>
        /// A padding value loaded as literal stays literal, and any edit of the displayed text also
        /// makes it literal. Example: a non-literal config shows the engine's resolved character.
        /// Saving it untouched writes back the original PaddingChar with the flag false, while
        /// typing another character saves that character with the flag true.
        /// </summary>
        private bool StoredPaddingIsLiteral => _loadedPaddingIsLiteral || _paddingChar != _initialPaddingDisplay;

        /// <summary>
        /// A manual change of the start value also moves CurrentValue to it through
        /// SyncCurrentValueFromStartPos, but only when Kind is SerialNumber. Example: setting the
        /// start to 100 makes CurrentValue 100.
        /// </summary>
        private long _startValue;
        /// <summary>Serial number start value. Also sets CurrentValue.</summary>
        public long StartValue
        {
            get => _startValue;
            set
            {
                if (_startValue == value) return;
                _startValue = value;
                RaisePropertyChanged(nameof(StartValue));
                if (!_isLoadingConfig)
                {
                    SyncCurrentValueFromStartPos();
                    UpdatePreview();
                }
            }
        }

        private long _endValue;
        /// <summary>Serial number end value.</summary>
        public long EndValue
        {
            get => _endValue;
            set
            {
                if (_endValue == value) return;
                _endValue = value;
                RaisePropertyChanged(nameof(EndValue));
                if (!_isLoadingConfig) UpdatePreview();
            }
        }

        private long _step;
        /// <summary>Serial number increment step.</summary>
        public long Step
        {
            get => _step;
            set
            {
                if (_step == value) return;
                _step = value;
                RaisePropertyChanged(nameof(Step));
                if (!_isLoadingConfig) UpdatePreview();
            }
        }

        private int _digits;
        /// <summary>Padding width for serial numbers.</summary>
        public int Digits
        {
            get => _digits;
            set
            {
                if (_digits == value) return;
                _digits = value;
                RaisePropertyChanged(nameof(Digits));
                if (!_isLoadingConfig) UpdatePreview();
            }
        }

        /// <summary>
        /// Text shown and edited in the padding box. It is compared with _initialPaddingDisplay to
        /// tell whether the user changed it.
        /// </summary>
        private string _paddingChar;
        /// <summary>
        /// PaddingChar exactly as stored in the loaded config, possibly null. It is written back
        /// unchanged when the displayed value was not edited.
        /// </summary>
        private string _loadedPaddingChar;
        /// <summary>
        /// What the padding box showed right after loading: the stored literal text, or the
        /// character the engine resolves for a non-literal config.
        /// </summary>
        private string _initialPaddingDisplay;
        /// <summary>
        /// Literal flag of the loaded config. Once it is set, every save keeps it set.
        /// </summary>
        private bool _loadedPaddingIsLiteral;

        /// <summary>Character used for padding serial numbers.</summary>
        public string PaddingChar
        {
            get => _paddingChar;
            set
            {
                if (_paddingChar == value) return;
                _paddingChar = value;
                RaisePropertyChanged(nameof(PaddingChar));
                if (!_isLoadingConfig) UpdatePreview();
            }
        }

        /// <summary>
        /// Repeat count for every kind except File and Keyboard, which keep theirs in
        /// FileRepeatCount and KeyboardRepeatCount. All three map onto the config's single
        /// RepeatCount, chosen by Kind.
        /// </summary>
        private int _repeatCount;
        /// <summary>Number of times each value should repeat.</summary>
        public int RepeatCount
        {
            get => _repeatCount;
            set
            {
                if (_repeatCount == value) return;
                _repeatCount = value;
                RaisePropertyChanged(nameof(RepeatCount));
                if (!_isLoadingConfig) UpdatePreview();
            }
        }

        private bool _autoLoop;
        /// <summary>Whether the sequence automatically loops back to start when end is reached.</summary>
        public bool AutoLoop
        {
            get => _autoLoop;
            set
            {
                if (_autoLoop == value) return;
                _autoLoop = value;
                RaisePropertyChanged(nameof(AutoLoop));
                if (!_isLoadingConfig) UpdatePreview();
            }
        }

        private int _radix;
        /// <summary>Numeral radix: 0=custom character set, otherwise the numeric base.</summary>
        public int Radix
        {
            get => _radix;
            set
            {
                if (_radix == value) return;
                _radix = value;
                RaisePropertyChanged(nameof(Radix));
                // IsCustomRadixVisible depends on Radix, so it is notified along with it.
                RaisePropertyChanged(nameof(IsCustomRadixVisible));
                if (!_isLoadingConfig) UpdatePreview();
            }
        }

        private string _customRadixChars;
        /// <summary>Custom radix character set (e.g. "0123456789abcdef" for hex).</summary>
        public string CustomRadixChars
        {
            get => _customRadixChars;
            set
            {
                if (_customRadixChars == value) return;
                _customRadixChars = value;
                RaisePropertyChanged(nameof(CustomRadixChars));
                if (!_isLoadingConfig) UpdatePreview();
            }
        }

        /// <summary>
        /// Position in the sequence. It is written by the user, by SyncCurrentValueFromStartPos,
        /// ExecuteIncrement and LoadFromConfig, and for the SQL kind also by CopyExternalSettings.
        /// For the file kind it is a zero-based record index.
        /// </summary>
        private long _currentValue;
        /// <summary>Current position within the serial number sequence.</summary>
        public long CurrentValue
        {
            get => _currentValue;
            set
            {
                if (_currentValue == value) return;
                _currentValue = value;
                RaisePropertyChanged(nameof(CurrentValue));
                if (!_isLoadingConfig) UpdatePreview();
            }
        }

        /// <summary>True when CustomRadixChars field is visible (Radix == 0).</summary>
        public bool IsCustomRadixVisible => Radix == 0;

        /// <summary>
        /// Runs ExecuteIncrement, which advances the stored sequence through the engine and shows
        /// the new CurrentValue.
        /// </summary>
        public RelayCommand IncrementCommand { get; }

        // ============ File Mode ============

        private string _fileName;
        /// <summary>Path to the source text file used for file-mode auto-text generation.</summary>
        public string FileName
        {
            get => _fileName;
            set
            {
                if (_fileName == value) return;
                _fileName = value;
                RaisePropertyChanged(nameof(FileName));
                // FileSourceSummary reads FileName, so the summary is refreshed with every change.
                RaisePropertyChanged(nameof(FileSourceSummary));
                if (!_isLoadingConfig) UpdatePreview();
            }
        }

        private bool _fileUseExcel;
        /// <summary>Whether the file source is an Excel workbook instead of plain text.</summary>
        public bool FileUseExcel
        {
            get => _fileUseExcel;
            set
            {
                if (_fileUseExcel == value) return;
                _fileUseExcel = value;
                RaisePropertyChanged(nameof(FileUseExcel));
                RaisePropertyChanged(nameof(IsExcelFileVisible));
                RaisePropertyChanged(nameof(FileSourceSummary));
                if (!_isLoadingConfig) UpdatePreview();
            }
        }

        private bool _fileAutoLoop;
        /// <summary>Whether file mode automatically wraps back to the first line.</summary>
        public bool FileAutoLoop
        {
            get => _fileAutoLoop;
            set
            {
                if (_fileAutoLoop == value) return;
                _fileAutoLoop = value;
                RaisePropertyChanged(nameof(FileAutoLoop));
                RaisePropertyChanged(nameof(FileSourceSummary));
                if (!_isLoadingConfig) UpdatePreview();
            }
        }

        private bool _fileSkipEmpty;
        /// <summary>Whether blank lines/cells should be skipped during file-mode generation.</summary>
        public bool FileSkipEmpty
        {
            get => _fileSkipEmpty;
            set
            {
                // Both backing fields are checked, so a value that differs from either one is
                // still written to both. Checking _fileSkipEmpty alone could leave the Excel copy
                // out of step.
                if (_fileSkipEmpty == value && _excelSkipEmpty == value) return;
                _fileSkipEmpty = value;
                _excelSkipEmpty = value;
                RaisePropertyChanged(nameof(FileSkipEmpty));
                RaisePropertyChanged(nameof(ExcelSkipEmpty));
                RaisePropertyChanged(nameof(FileSourceSummary));
                if (!_isLoadingConfig) UpdatePreview();
            }
        }

        private int _fileStartLine;
        /// <summary>Starting line number (1-based) for generation.</summary>
        public int FileStartLine
        {
            get => _fileStartLine;
            set
            {
                if (_fileStartLine == value) return;
                _fileStartLine = value;
                RaisePropertyChanged(nameof(FileStartLine));
                RaisePropertyChanged(nameof(FileSourceSummary));
                // A manual edit moves CurrentValue to the zero-based line when Kind is File and
                // the source is text. Example: FileStartLine 5 gives CurrentValue 4, and 0 or any
                // negative value gives 0.
                if (!_isLoadingConfig)
                {
                    SyncCurrentValueFromStartPos();
                    UpdatePreview();
                }
            }
        }

        private int _fileIncrement;
        /// <summary>Line increment step size.</summary>
        public int FileIncrement
        {
            get => _fileIncrement;
            set
            {
                // Zero becomes 1 before the comparison, so setting 0 while the increment is
                // already 1 changes nothing. Negative values pass through unchanged.
                int actual = value == 0 ? 1 : value;
                if (_fileIncrement == actual) return;
                _fileIncrement = actual;
                RaisePropertyChanged(nameof(FileIncrement));
                RaisePropertyChanged(nameof(FileSourceSummary));
                if (!_isLoadingConfig) UpdatePreview();
            }
        }

        private bool _fileReadWholeFile;
        /// <summary>Whether the entire file is read at once instead of line-by-line.</summary>
        public bool FileReadWholeFile
        {
            get => _fileReadWholeFile;
            set
            {
                if (_fileReadWholeFile == value) return;
                _fileReadWholeFile = value;
                RaisePropertyChanged(nameof(FileReadWholeFile));
                RaisePropertyChanged(nameof(FileSourceSummary));
                if (!_isLoadingConfig) UpdatePreview();
            }
        }

        private int _fileRepeatCount;
        /// <summary>Number of times to repeat cycling through the file.</summary>
        public int FileRepeatCount
        {
            get => _fileRepeatCount;
            set
            {
                if (_fileRepeatCount == value) return;
                _fileRepeatCount = value;
                RaisePropertyChanged(nameof(FileRepeatCount));
                if (!_isLoadingConfig) UpdatePreview();
            }
        }

        // ============ Keyboard Input ============

        private string _keyboardPrompt;
        /// <summary>Prompt text displayed to the operator.</summary>
        public string KeyboardPrompt
        {
            get => _keyboardPrompt;
            set
            {
                if (_keyboardPrompt == value) return;
                _keyboardPrompt = value;
                RaisePropertyChanged(nameof(KeyboardPrompt));
            }
        }

        /// <summary>
        /// The mode decides which optional field group is shown, so both visibility flags are
        /// notified with it.
        /// </summary>
        private KeyboardInputMode _keyboardMode;
        /// <summary>Input strategy mode for the operator prompt.</summary>
        public KeyboardInputMode KeyboardMode
        {
            get => _keyboardMode;
            set
            {
                if (_keyboardMode == value) return;
                _keyboardMode = value;
                RaisePropertyChanged(nameof(KeyboardMode));
                RaisePropertyChanged(nameof(IsFixedCountVisible));
                RaisePropertyChanged(nameof(IsValidTextVisible));
                if (!_isLoadingConfig) UpdatePreview();
            }
        }

        private int _keyboardFixedCount;
        /// <summary>Expected character count for the operator input.</summary>
        public int KeyboardFixedCount
        {
            get => _keyboardFixedCount;
            set
            {
                if (_keyboardFixedCount == value) return;
                _keyboardFixedCount = value;
                RaisePropertyChanged(nameof(KeyboardFixedCount));
                if (!_isLoadingConfig) UpdatePreview();
            }
        }

        private int _keyboardStartIndex;
        /// <summary>Start position in the operator result.</summary>
        public int KeyboardStartIndex
        {
            get => _keyboardStartIndex;
            set
            {
                if (_keyboardStartIndex == value) return;
                _keyboardStartIndex = value;
                RaisePropertyChanged(nameof(KeyboardStartIndex));
                if (!_isLoadingConfig) UpdatePreview();
            }
        }

        private int _keyboardLength;
        /// <summary>Substring length to extract from the operator result.</summary>
        public int KeyboardLength
        {
            get => _keyboardLength;
            set
            {
                if (_keyboardLength == value) return;
                _keyboardLength = value;
                RaisePropertyChanged(nameof(KeyboardLength));
                if (!_isLoadingConfig) UpdatePreview();
            }
        }

        private bool _keyboardCheckCount;
        /// <summary>Whether to enforce KeyboardFixedCount exactly.</summary>
        public bool KeyboardCheckCount
        {
            get => _keyboardCheckCount;
            set
            {
                if (_keyboardCheckCount == value) return;
                _keyboardCheckCount = value;
                RaisePropertyChanged(nameof(KeyboardCheckCount));
            }
        }

        /// <summary>
        /// Kept apart from RepeatCount so each editor keeps its own value.
        /// CreateConfigFromCurrentState and SaveToConfig store it as RepeatCount only when Kind is
        /// Keyboard.
        /// </summary>
        private int _keyboardRepeatCount;
        /// <summary>Number of times to reuse the last input value.</summary>
        public int KeyboardRepeatCount
        {
            get => _keyboardRepeatCount;
            set
            {
                if (_keyboardRepeatCount == value) return;
                _keyboardRepeatCount = value;
                RaisePropertyChanged(nameof(KeyboardRepeatCount));
            }
        }

        /// <summary>
        /// Sample operator input for the keyboard preview. Only CreateConfigFromCurrentState stores
        /// it, as LastKeyboardInput and only for the keyboard kind; SaveToConfig does not write it.
        /// </summary>
        private string _testInput;
        /// <summary>Test operator input used for the keyboard preview.</summary>
        public string TestInput
        {
            get => _testInput;
            set
            {
                if (_testInput == value) return;
                _testInput = value;
                RaisePropertyChanged(nameof(TestInput));
                if (!_isLoadingConfig) UpdatePreview();
            }
        }

        // ── Computed visibility properties ──

        /// <summary>True when KeyboardFixedCount field group should be visible (mode == NumericOnly).</summary>
        public bool IsFixedCountVisible => KeyboardMode == KeyboardInputMode.FixedCount;
        /// <summary>True when KeyboardCheckCount + KeyboardRepeatCount should be visible (mode == ValidText).</summary>
        public bool IsValidTextVisible => KeyboardMode == KeyboardInputMode.ValidText;

        // ============ Excel File Mode ============

        private string _excelFileName;
        public string ExcelFileName
        {
            get => _excelFileName;
            set
            {
                if (_excelFileName == value) return;
                _excelFileName = value;
                RaisePropertyChanged(nameof(ExcelFileName));
                RaisePropertyChanged(nameof(FileSourceSummary));
                // A new workbook path runs LoadExcelSheets before the preview is rebuilt. That may
                // pick a sheet, and the sheet's setter then reloads the columns. While a config is
                // loading this chain is skipped, and LoadFromConfig runs the two loaders at its
                // end instead.
                if (!_isLoadingConfig)
                {
                    LoadExcelSheets();
                    UpdatePreview();
                }
            }
        }

        private string _excelSheetName;
        public string ExcelSheetName
        {
            get => _excelSheetName;
            set
            {
                if (_excelSheetName == value) return;
                _excelSheetName = value;
                RaisePropertyChanged(nameof(ExcelSheetName));
                RaisePropertyChanged(nameof(FileSourceSummary));
                // Columns depend on the sheet, so a user's sheet change reloads them.
                // LoadExcelColumns may in turn assign a first column through ExcelColumnName.
                if (!_isLoadingConfig)
                {
                    LoadExcelColumns();
                    UpdatePreview();
                }
            }
        }

        private string _excelColumnName;
        public string ExcelColumnName
        {
            get => _excelColumnName;
            set
            {
                if (_excelColumnName == value) return;
                _excelColumnName = value;
                RaisePropertyChanged(nameof(ExcelColumnName));
                RaisePropertyChanged(nameof(FileSourceSummary));
                if (!_isLoadingConfig) UpdatePreview();
            }
        }

        private bool _excelFirstRowAsHeader;
        public bool ExcelFirstRowAsHeader
        {
            get => _excelFirstRowAsHeader;
            set
            {
                if (_excelFirstRowAsHeader == value) return;
                _excelFirstRowAsHeader = value;
                RaisePropertyChanged(nameof(ExcelFirstRowAsHeader));
                RaisePropertyChanged(nameof(FileSourceSummary));
                // The header choice changes the column names, which come from the first row when
                // the option is set. It also changes the record index that a given start row maps
                // to, so the columns are reloaded and CurrentValue is recomputed.
                if (!_isLoadingConfig)
                {
                    LoadExcelColumns();
                    SyncCurrentValueFromStartPos();
                    UpdatePreview();
                }
            }
        }

        private int _excelStartRow;
        public int ExcelStartRow
        {
            get => _excelStartRow;
            set
            {
                if (_excelStartRow == value) return;
                _excelStartRow = value;
                RaisePropertyChanged(nameof(ExcelStartRow));
                // A new start row recomputes CurrentValue as a zero-based record index.
                if (!_isLoadingConfig)
                {
                    SyncCurrentValueFromStartPos();
                    UpdatePreview();
                }
            }
        }

        private bool _excelAutoLoop;
        public bool ExcelAutoLoop
        {
            get => _excelAutoLoop;
            set
            {
                if (_excelAutoLoop == value) return;
                _excelAutoLoop = value;
                RaisePropertyChanged(nameof(ExcelAutoLoop));
                if (!_isLoadingConfig) UpdatePreview();
            }
        }

        private bool _excelSkipEmpty;
        public bool ExcelSkipEmpty
        {
            get => _excelSkipEmpty;
            set
            {
                // Mirrors FileSkipEmpty: whichever of the two the UI writes, both fields end up
                // equal.
                if (_excelSkipEmpty == value && _fileSkipEmpty == value) return;
                _excelSkipEmpty = value;
                _fileSkipEmpty = value;
                RaisePropertyChanged(nameof(ExcelSkipEmpty));
                RaisePropertyChanged(nameof(FileSkipEmpty));
                RaisePropertyChanged(nameof(FileSourceSummary));
                if (!_isLoadingConfig) UpdatePreview();
            }
        }

        private List<string> _excelSheets;
        /// <summary>
        /// Sheet names read from the workbook. The list is replaced as a whole and always notified,
        /// even when the new list is equal.
        /// </summary>
        public List<string> ExcelSheets
        {
            get => _excelSheets;
            set
            {
                _excelSheets = value;
                RaisePropertyChanged(nameof(ExcelSheets));
            }
        }

        private List<string> _excelColumns;
        /// <summary>
        /// Column names of the chosen sheet. An empty list is assigned whenever the file or sheet
        /// is missing or a read fails.
        /// </summary>
        public List<string> ExcelColumns
        {
            get => _excelColumns;
            set
            {
                _excelColumns = value;
                RaisePropertyChanged(nameof(ExcelColumns));
            }
        }

        /// <summary>
        /// Fills ExcelSheets from the workbook named by ExcelFileName. It runs after a manual path
        /// change and at the end of LoadFromConfig for Excel file configs.
        /// </summary>
        private void LoadExcelSheets()
        {
            // A blank path or a missing file is not reported as an error. Both lists are emptied
            // and the configured sheet and column names stay as they are.
            if (string.IsNullOrEmpty(ExcelFileName) || !System.IO.File.Exists(ExcelFileName))
            {
                ExcelSheets = new List<string>();
                ExcelColumns = new List<string>();
                return;
            }

            try
            {
                // FileShare.ReadWrite lets the workbook be read while another process still has it
                // open for writing.
                using (var stream = System.IO.File.Open(ExcelFileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                {
                    // ExcelReaderFactory.CreateReader picks the reader for the workbook's format
                    // from the stream itself. AsDataSet then reads every sheet in full, only so
                    // their names can be listed.
                    using (var reader = ExcelDataReader.ExcelReaderFactory.CreateReader(stream))
                    {
                        var result = reader.AsDataSet();
                        var sheets = new List<string>();
                        foreach (System.Data.DataTable table in result.Tables)
                        {
                            sheets.Add(table.TableName);
                        }
                        ExcelSheets = sheets;
                        // A configured sheet name is kept even when the workbook has no sheet by
                        // that name; only a blank name is replaced by the first sheet. The setter
                        // is called only for a real change, and it then reloads the columns.
                        var selectedSheet = PreserveConfiguredExcelSelection(ExcelSheetName, sheets);
                        if (!string.Equals(selectedSheet, ExcelSheetName, System.StringComparison.Ordinal))
                        {
                            ExcelSheetName = selectedSheet;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any exception empties both lists and is reported through Messages.Exception.
                // ExcelSheetName and ExcelColumnName are left as they were.
                ExcelSheets = new List<string>();
                ExcelColumns = new List<string>();
                Messages.Exception(Tr.T("AutoText_ExcelReadSheetsFailed"), ex, null);
            }
        }

        private void LoadExcelColumns()
        {
            // A path, a sheet name and an existing file are all required. Otherwise the column
            // list is emptied without a message.
            if (string.IsNullOrEmpty(ExcelFileName) || string.IsNullOrEmpty(ExcelSheetName) || !System.IO.File.Exists(ExcelFileName))
            {
                ExcelColumns = new List<string>();
                return;
            }

            try
            {
                using (var stream = System.IO.File.Open(ExcelFileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                {
                    using (var reader = ExcelDataReader.ExcelReaderFactory.CreateReader(stream))
                    {
                        // UseHeaderRow follows ExcelFirstRowAsHeader. When it is set, the first
                        // row supplies the column names and is not read as data; when it is not,
                        // the reader generates the names.
                        var dataSetConfig = new ExcelDataReader.ExcelDataSetConfiguration
                        {
                            ConfigureDataTable = _ => new ExcelDataReader.ExcelDataTableConfiguration
                            {
                                UseHeaderRow = ExcelFirstRowAsHeader
                            }
                        };
                        var result = reader.AsDataSet(dataSetConfig);
                        // The DataTableCollection indexer returns null for an unknown sheet name,
                        // and the else branch turns that into an empty column list.
                        var table = result.Tables[ExcelSheetName];
                        if (table != null)
                        {
                            var columns = new List<string>();
                            foreach (System.Data.DataColumn col in table.Columns)
                            {
                                columns.Add(col.ColumnName);
                            }
                            ExcelColumns = columns;
                            // As with sheets, a configured column name is kept even when the sheet
                            // lacks it. A blank one becomes the first column, or an empty string
                            // when the sheet has no columns.
                            var selectedColumn = PreserveConfiguredExcelSelection(ExcelColumnName, columns);
                            if (!string.Equals(selectedColumn, ExcelColumnName, System.StringComparison.Ordinal))
                            {
                                ExcelColumnName = selectedColumn;
                            }
                        }
                        else
                        {
                            ExcelColumns = new List<string>();
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                ExcelColumns = new List<string>();
                Messages.Exception(Tr.T("AutoText_ExcelReadColumnsFailed"), ex, null);
            }
        }

        /// <summary>
        /// One selection rule for both sheets and columns: a non-blank configured value is returned
        /// unchanged, whether or not it is available. Example: blank with [Data, Log] gives Data,
        /// blank with an empty or null list gives an empty string, and Sheet9 gives Sheet9.
        /// </summary>
        internal static string PreserveConfiguredExcelSelection(
            string configuredValue, IReadOnlyList<string> availableValues)
        {
            if (!string.IsNullOrWhiteSpace(configuredValue)) return configuredValue;
            return availableValues?.FirstOrDefault() ?? "";
        }

        // ============ SN Filters & Reset ============

        private List<string> _snFilters;
        /// <summary>Character filter patterns for serial number generation.</summary>
        public List<string> SNFilters
        {
            // The setter has no equality check, so assigning any list, even the same one, notifies
            // and refreshes the preview.
            get => _snFilters;
            set
            {
                _snFilters = value;
                RaisePropertyChanged(nameof(SNFilters));
                if (!_isLoadingConfig) UpdatePreview();
            }
        }

        private SerialNumberResetMode _snResetMode;
        /// <summary>Serial number reset mode.</summary>
        public SerialNumberResetMode SNResetMode
        {
            get => _snResetMode;
            set
            {
                // The reset mode decides whether the reset-hour spinner or the shift panel is
                // shown, so both flags are notified with it.
                if (_snResetMode == value) return;
                _snResetMode = value;
                RaisePropertyChanged(nameof(SNResetMode));
                RaisePropertyChanged(nameof(IsResetHourVisible));
                RaisePropertyChanged(nameof(IsShiftVisible));
                if (!_isLoadingConfig) UpdatePreview();
            }
        }

        private int _snResetHour;
        /// <summary>Hour for the timed serial number reset.</summary>
        public int SNResetHour
        {
            get => _snResetHour;
            set
            {
                if (_snResetHour == value) return;
                _snResetHour = value;
                RaisePropertyChanged(nameof(SNResetHour));
                if (!_isLoadingConfig) UpdatePreview();
            }
        }

        /// <summary>
        /// The shift list is edited only through AutoTextShiftDialog. Like SNFilters, it is
        /// replaced whole and always notifies.
        /// </summary>
        private List<AutoTextShift> _snShifts;
        /// <summary>Shift definitions for auto-shift serial number reset.</summary>
        public List<AutoTextShift> SNShifts
        {
            get => _snShifts;
            set
            {
                _snShifts = value;
                RaisePropertyChanged(nameof(SNShifts));
                if (!_isLoadingConfig) UpdatePreview();
            }
        }

        private bool _snShiftEnabled;
        /// <summary>Whether auto-shift mode is enabled for serial numbers.</summary>
        public bool SNShiftEnabled
        {
            get => _snShiftEnabled;
            set
            {
                if (_snShiftEnabled == value) return;
                _snShiftEnabled = value;
                RaisePropertyChanged(nameof(SNShiftEnabled));
                if (!_isLoadingConfig) UpdatePreview();
            }
        }

        private bool _snShiftHideNumber;
        /// <summary>Whether to hide serial number digits during shift mode.</summary>
        public bool SNShiftHideNumber
        {
            get => _snShiftHideNumber;
            set
            {
                if (_snShiftHideNumber == value) return;
                _snShiftHideNumber = value;
                RaisePropertyChanged(nameof(SNShiftHideNumber));
                if (!_isLoadingConfig) UpdatePreview();
            }
        }

        /// <summary>True when reset hour spinner should be visible (timed reset modes).</summary>
        public bool IsResetHourVisible => SNResetMode == SerialNumberResetMode.SpecificHour
            || SNResetMode == SerialNumberResetMode.Daily;
        /// <summary>True when shift settings button/panel should be visible (AutoShift mode).</summary>
        public bool IsShiftVisible => SNResetMode == SerialNumberResetMode.Shift;

        /// <summary>Reset mode dropdown options.</summary>
        public Dictionary<string, SerialNumberResetMode> ResetModeOptions { get; }

        // ============ Sub-dialog commands ============

        public RelayCommand EditFiltersCommand { get; }
        public RelayCommand EditShiftsCommand { get; }

        /// <summary>
        /// Opens the filter editor on the current SNFilters and replaces them only when the editor
        /// returns true. Its owner is the application's main window, not this dialog.
        /// </summary>
        private void ExecuteEditFilters()
        {
            var filterDlg = new AutoTextFilterDialog(SNFilters);
            filterDlg.Owner = System.Windows.Application.Current.MainWindow;
            if (filterDlg.ShowDialog())
            {
                SNFilters = filterDlg.ResultFilters;
            }
        }

        private void ExecuteEditShifts()
        {
            // The shift editor receives the list and both shift flags. When it is accepted, all
            // three are written back before a final preview refresh.
            var shiftDlg = new AutoTextShiftDialog(
                SNShifts, SNShiftEnabled, SNShiftHideNumber);
            shiftDlg.Owner = System.Windows.Application.Current.MainWindow;
            if (shiftDlg.ShowDialog())
            {
                SNShifts = shiftDlg.ResultShifts;
                SNShiftEnabled = shiftDlg.IsShiftEnabled;
                SNShiftHideNumber = shiftDlg.HideSerialNumber;
                UpdatePreview();
            }
        }
        /// <summary>
        /// The Prefix, Suffix and CustomFormat setters turn null into an empty string, so a binding
        /// can never leave null in them.
        /// </summary>
        private string _prefix;
        /// <summary>Prefix string prepended to evaluated output.</summary>
        public string Prefix
        {
            get => _prefix;
            set
            {
                if (value == null) value = "";
                if (_prefix == value) return;
                _prefix = value;
                RaisePropertyChanged(nameof(Prefix));
                if (!_isLoadingConfig) UpdatePreview();
            }
        }

        private string _suffix;
        /// <summary>Suffix string appended to evaluated output.</summary>
        public string Suffix
        {
            get => _suffix;
            set
            {
                if (value == null) value = "";
                if (_suffix == value) return;
                _suffix = value;
                RaisePropertyChanged(nameof(Suffix));
                if (!_isLoadingConfig) UpdatePreview();
            }
        }

        private string _customFormat;
        /// <summary>Date/time format string to apply (e.g. "yyyy-MM-dd HH:mm").</summary>
        public string CustomFormat
        {
            get => _customFormat;
            set
            {
                if (value == null) value = "";
                if (_customFormat == value) return;
                _customFormat = value;
                RaisePropertyChanged(nameof(CustomFormat));
                if (!_isLoadingConfig) UpdatePreview();
            }
        }

        private AutoTextPresetItem _selectedPreset;
        /// <summary>Currently selected preset from the presets list.</summary>
        public AutoTextPresetItem SelectedPreset
        {
            get => _selectedPreset;
            set
            {
                // Choosing a real preset writes its Format into CustomFormat. Choosing the custom
                // entry keeps whatever format is already typed.
                if (ReferenceEquals(_selectedPreset, value)) return;
                _selectedPreset = value;
                RaisePropertyChanged(nameof(SelectedPreset));
                if (_selectedPreset != null && !_selectedPreset.IsCustom)
                {
                    CustomFormat = _selectedPreset.Format;
                }
            }
        }

        /// <summary>
        /// Preview turns null into an empty string, and only UpdatePreview sets it.
        /// </summary>
        private string _preview;
        /// <summary>Live preview of the evaluated auto-text output.</summary>
        public string Preview { get => _preview; private set { if (value == null) value = ""; if (_preview == value) return; _preview = value; RaisePropertyChanged(nameof(Preview)); } }

        /// <summary>
        /// Saves the fields into SelectedConfig first, so the engine advances the edited values.
        /// AutoTextEngine.Increment then changes that shared object, and its new CurrentValue is
        /// copied back into the field. Only closing without OK rolls this step back. With no
        /// selection, a config built from the fields is advanced instead, and only its CurrentValue
        /// is kept.
        /// </summary>
        private void ExecuteIncrement()
        {
            SaveToConfig(SelectedConfig);
            var config = GetConfig();
            AutoTextEngine.Increment(config);
            CurrentValue = config.CurrentValue;
        }

        /// <summary>
        /// Shape whose auto-text selection Ok_Click replaces. It stays null when the dialog was
        /// opened for a single config.
        /// </summary>
        private Text _targetShape;
        /// <summary>
        /// True only inside LoadFromConfig. Setters check it to skip previews, start-position
        /// syncing and Excel reloads, and the SelectedConfig setter checks it to skip saving.
        /// </summary>
        private bool _isLoadingConfig;

        /// <summary>Builds the option lists and commands that both constructors below share.</summary>
        private AutoTextDialog()
        {
            // Everything the XAML binds to is created before InitializeComponent, which runs last,
            // so bindings resolved during initialization find the lists and commands already in
            // place.
            HistoryDialogs = new AutoTextHistoryDialogs();
            SelectedConfigsList = new System.Collections.ObjectModel.ObservableCollection<AutoTextConfig>();
            // Alias names share their value with the full name, so each kind is listed once.
            AvailableKinds = System.Enum.GetValues<AutoTextKind>().Distinct().ToList();
            KeyboardModeOptions = new Dictionary<string, KeyboardInputMode>
            {
                ["Regular"] = KeyboardInputMode.None,
                ["Fixed count"] = KeyboardInputMode.FixedCount,
                ["Valid text"] = KeyboardInputMode.ValidText,
            };
            // Radix 0 is the custom alphabet (CustomRadixChars).
            RadixOptions = new Dictionary<string, int>
            {
                ["Decimal"] = 10,
                ["Octal"] = 8,
                ["Hexadecimal"] = 16,
                ["Custom"] = 0,
            };
            ResetModeOptions = new Dictionary<string, SerialNumberResetMode>
            {
                ["None"] = SerialNumberResetMode.None,
                ["Hourly"] = SerialNumberResetMode.Hourly,
                ["Specific hour"] = SerialNumberResetMode.SpecificHour,
                ["Daily"] = SerialNumberResetMode.Daily,
                ["Shift"] = SerialNumberResetMode.Shift,
            };
            // Preset labels are sample text formatted with the clock time at the moment the dialog
            // is built.
            Presets = BuildPresets();
            RenameCommand = new RelayCommand(ExecuteRename);
            AddConfigCommand = new RelayCommand(ExecuteAddConfig);
            DeleteConfigCommand = new RelayCommand(ExecuteDeleteConfig);
            AppendToListCommand = new RelayCommand(ExecuteAppendToList);
            RemoveFromListCommand = new RelayCommand(ExecuteRemoveFromList);
            MoveUpInListCommand = new RelayCommand(ExecuteMoveUpInList);
            MoveDownInListCommand = new RelayCommand(ExecuteMoveDownInList);
            IncrementCommand = new RelayCommand(ExecuteIncrement);
            EditFiltersCommand = new RelayCommand(ExecuteEditFilters);
            EditShiftsCommand = new RelayCommand(ExecuteEditShifts);
            InitializeComponent();
        }

        /// <summary>Opens the dialog with a specific text shape, restoring its multi-selected configs and saving them on OK.</summary>
        public AutoTextDialog(Text shape) : this()
        {
            // The shape is stored even when it is null. In that case nothing is loaded from it,
            // and Ok_Click applies no selection.
            _targetShape = shape;
            // Ensures there is at least one config, so the selection below always has something to
            // pick.
            if (GlobalConfigs.Count == 0)
            {
                GlobalConfigs.Add(new AutoTextConfig { Name = Tr.F("AutoText_DefaultName", 1) });
            }

            var configsToLoad = shape?.GetEffectiveAutoTextConfigs();
            if (configsToLoad != null)
            {
                // Null entries are dropped. Each remaining config is reconciled with the global
                // list by Id, so the list and the shape's selection share one object per Id, and
                // the shape's order is kept.
                foreach (var cfg in configsToLoad.Where(c => c != null))
                    SelectedConfigsList.Add(RegisterOrResolveById(cfg));
            }

            var firstCfg = SelectedConfigsList.FirstOrDefault();
            // The selection setter loads that config's values into the fields. When the shape has
            // no configs, the first global config is edited and the list stays empty, so
            // GetSelectedConfigs falls back to that config alone.
            SelectedConfig = firstCfg ?? GlobalConfigs.First();
            if (firstCfg != null) 
            {
                LoadFromConfig(firstCfg);
                SelectedInList = firstCfg;
            }
            UpdatePreview();
            // The snapshot is taken after the default config and the registrations above.
            // Cancelling therefore keeps those, and rolls back only changes made through the
            // dialog.
            CaptureRollbackSnapshot();
        }
        public AutoTextDialog(AutoTextConfig config) : this()
        {
            AutoTextConfig selected;
            if (config != null)
            {
                // A given config is registered by Id and becomes the selection.
                // SelectedConfigsList stays empty and _targetShape stays null, so OK only saves
                // the config.
                selected = RegisterOrResolveById(config);
            }
            else
            {
                if (GlobalConfigs.Count == 0)
                {
                    GlobalConfigs.Add(new AutoTextConfig
                    {
                        Name = Tr.F("AutoText_DefaultName", 1)
                    });
                }
                selected = GlobalConfigs.First();
            }
            SelectedConfig = selected;
            CaptureRollbackSnapshot();
        }

        private void CaptureRollbackSnapshot()
        {
            // Pairs each config in GlobalConfigs, in its current order, with a copy made by
            // TextElementDialog.CloneConfig; the copies are the source of the restored values.
            _rollbackSnapshot = GlobalConfigs.Select(config =>
                new ConfigRollbackEntry(config, TextElementDialog.CloneConfig(config))).ToList();
        }

        private void RestoreRollbackSnapshot()
        {
            if (_rollbackSnapshot == null) return;
            foreach (var (original, snapshot) in _rollbackSnapshot)
            {
                // Copies back every public instance property that can be both read and written and
                // has no index parameters; get-only properties and indexers are skipped. The
                // original objects are restored in place, so anything still holding them sees the
                // restored values.
                foreach (var prop in typeof(AutoTextConfig).GetProperties(
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                {
                    if (prop.CanRead && prop.CanWrite && prop.GetIndexParameters().Length == 0)
                        prop.SetValue(original, prop.GetValue(snapshot));
                }
            }
            // The list is then rebuilt from exactly the snapshot's originals in their old order.
            // This drops configs added during the session and brings back deleted ones. The static
            // handler mirrors each Clear and Add into AutoTextConfig.GlobalConfigs.
            GlobalConfigs.Clear();
            foreach (var entry in _rollbackSnapshot) GlobalConfigs.Add(entry.Original);
        }

        protected override void OnClosed(System.EventArgs e)
        {
            // The flag is raised before the rollback, so a SelectedConfig assignment set off by
            // clearing the list cannot save the edited fields into a restored config. Any result
            // other than true counts as cancel, including closing the window without OK.
            _isClosing = true;
            if (!DialogResult.GetValueOrDefault()) RestoreRollbackSnapshot();
            base.OnClosed(e);
        }

        /// <summary>Returns the currently selected configuration, or one built from the current fields.</summary>
        public AutoTextConfig GetConfig()
        {
            // Returns the live selected object itself, not a copy, so a caller's changes go
            // straight into the shared list. With no selection, a detached config is built from
            // the fields.
            if (SelectedConfig != null) return SelectedConfig;
            return CreateConfigFromCurrentState();
        }

        /// <summary>
        /// Builds a new config from the fields without changing SelectedConfig, so previews and
        /// validation can see unsaved edits.
        /// </summary>
        private AutoTextConfig CreateConfigFromCurrentState()
        {
            // The three repeat fields collapse into one RepeatCount by kind. Example: with Kind
            // File and FileRepeatCount 3, the config gets RepeatCount 3, whatever RepeatCount and
            // KeyboardRepeatCount hold. ExcelSkipEmpty takes the shared FileSkipEmpty value. The
            // filter and shift lists are copied into new lists, so the result does not share them
            // with the editor.
            var config = new AutoTextConfig
            {
                Kind = Kind,
                RecordMarkingText = RecordMarkingText,
                MarkingRecordFile = MarkingRecordFile,
                CheckDuplicateMarkingText = CheckDuplicateMarkingText,
                MarkingRecordDays = MarkingRecordDays,
                Prefix = Prefix ?? "",
                Suffix = Suffix ?? "",
                Format = CustomFormat ?? "",
                StartValue = StartValue,
                EndValue = EndValue,
                Step = Step,
                Digits = Digits,
                PaddingChar = StoredPaddingChar,
                SerialPaddingIsLiteral = StoredPaddingIsLiteral,
                RepeatCount = Kind == AutoTextKind.File ? FileRepeatCount : (Kind == AutoTextKind.Keyboard ? KeyboardRepeatCount : RepeatCount),
                AutoLoop = AutoLoop,
                Radix = Radix,
                CustomRadixChars = CustomRadixChars,
                CurrentValue = CurrentValue,

                // File Mode
                FileName = FileName,
                FileUseExcel = FileUseExcel,
                FileAutoLoop = FileAutoLoop,
                FileSkipEmpty = FileSkipEmpty,
                FileStartLine = FileStartLine,
                FileIncrement = FileIncrement,
                FileReadWholeFile = FileReadWholeFile,

                // Keyboard
                KeyboardPrompt = KeyboardPrompt,
                KeyboardMode = KeyboardMode,
                KeyboardFixedCount = KeyboardFixedCount,
                KeyboardStartIndex = KeyboardStartIndex,
                KeyboardLength = KeyboardLength,
                KeyboardCheckCount = KeyboardCheckCount,
                LastKeyboardInput = Kind == AutoTextKind.Keyboard ? TestInput : "",

                // Excel
                ExcelFileName = ExcelFileName,
                ExcelSheetName = ExcelSheetName,
                ExcelColumnName = ExcelColumnName,
                ExcelFirstRowAsHeader = ExcelFirstRowAsHeader,
                ExcelStartRow = ExcelStartRow,
                ExcelAutoLoop = ExcelAutoLoop,
                ExcelSkipEmpty = FileSkipEmpty,

                // SN Filters & Reset
                SNFilters = new List<string>(SNFilters),
                SNResetMode = SNResetMode,
                SNResetHour = SNResetHour,
                SNShifts = new List<AutoTextShift>(SNShifts),
                SNShiftEnabled = SNShiftEnabled,
                SNShiftHideNumber = SNShiftHideNumber
            };

            // Settings the editor has no controls for come from SelectedConfig, and external
            // settings come from the draft. Each copy is skipped when the kinds differ, so a
            // freshly switched kind starts without them.
            CopyUnrepresentedState(SelectedConfig, config);
            CopyExternalSettings(_externalSettingsDraft, config);

            return config;
        }

        private static void CopyUnrepresentedState(AutoTextConfig source, AutoTextConfig destination)
        {
            // Copies only between configs of the same kind. The TimeSpan list is copied into a new
            // list, with a missing list becoming an empty one; TimePeriodTexts is assigned as it
            // is.
            if (source == null || destination == null || source.Kind != destination.Kind) return;
            destination.UseCurrentUserName = source.UseCurrentUserName;
            destination.DateOffset = source.DateOffset;
            destination.DateOffsetUnit = source.DateOffsetUnit;
            destination.DateUseCustomChars = source.DateUseCustomChars;
            destination.DateCustomYearChars = source.DateCustomYearChars;
            destination.DateCustomMonthChars = source.DateCustomMonthChars;
            destination.TimePeriodTexts = source.TimePeriodTexts;
            // These are appropriate only for the exact same editor kind.
            destination.CurrentRepeat = source.CurrentRepeat;
            destination.UseAdvancedSN = source.UseAdvancedSN;
            destination.SNResetTimes = source.SNResetTimes != null
                ? new List<System.TimeSpan>(source.SNResetTimes) : new List<System.TimeSpan>();
            destination.LastResetTime = source.LastResetTime;
            destination.LastFileInput = source.LastFileInput;
            destination.HasPreparedFileInput = source.HasPreparedFileInput;
            destination.LastFileRecordCount = source.LastFileRecordCount;
        }

        /// <summary>Renames the selected configuration to <see cref="RenameText"/>.</summary>
        private void ExecuteRename()
        {
            // Does nothing when the name is blank, nothing is selected, or the name is unchanged.
            if (!string.IsNullOrEmpty(RenameText)
                && SelectedConfig != null
                && SelectedConfig.Name != RenameText)
            {
                SelectedConfig.Name = RenameText;
                // Refresh the combo item display by replacing the list entry
                var idx = GlobalConfigs.IndexOf(SelectedConfig);
                if (idx >= 0)
                {
                    var selected = SelectedConfig;
                    GlobalConfigs.RemoveAt(idx);
                    GlobalConfigs.Insert(idx, selected);
                    // Reassigning restores the selection if a binding cleared it while the item
                    // was briefly out of the list. If the selection survived, the setter sees the
                    // same object and does nothing.
                    SelectedConfig = selected;
                }
            }
        }

        private string _renameText = "";
        /// <summary>Editable name for the selected configuration, applied by the rename command.</summary>
        public string RenameText
        {
            get => _renameText;
            // There is no equality check. The SelectedConfig setter also sets this value, and an
            // empty value makes the rename command do nothing.
            set { _renameText = value; RaisePropertyChanged(nameof(RenameText)); }
        }

        private void ExecuteAddConfig()
        {
            // Numbering starts one past the current count and climbs until no config has that
            // name. Example: two configs are named by AutoText_DefaultName with 1 and 3; the first
            // try uses 3, which is taken, so the new config gets the name for 4.
            int nextIdx = GlobalConfigs.Count + 1;
            string newName = Tr.F("AutoText_DefaultName", nextIdx);
            while (GlobalConfigs.Any(c => c.Name == newName)) { nextIdx++; newName = Tr.F("AutoText_DefaultName", nextIdx); }

            // The new config copies the current field values, including state carried over from
            // the selected config. It gets a fresh Guid, so lookups by Id never confuse it with
            // the config it was copied from.
            var newConfig = CreateConfigFromCurrentState();
            newConfig.Name = newName;
            newConfig.Id = System.Guid.NewGuid();
            GlobalConfigs.Add(newConfig);
            // Switching saves the fields into the previous config and loads the new one. Its
            // values match, so the editor shows the same settings under the new name.
            SelectedConfig = newConfig;
        }

        private void ExecuteDeleteConfig()
        {
            if (SelectedConfig == null) return;
            // The last config cannot be deleted. A message is shown and the list is left
            // unchanged.
            if (GlobalConfigs.Count <= 1)
            {
                System.Windows.MessageBox.Show(Strings.MB_AtLeastOneAutoText);
                return;
            }

            var toDelete = SelectedConfig;
            var idx = GlobalConfigs.IndexOf(toDelete);
            GlobalConfigs.Remove(toDelete);
            // Selects the neighbour that moved into the freed slot, or the new last item. Example:
            // deleting index 2 of three configs leaves two, so index 1 is selected.
            if (idx >= GlobalConfigs.Count) idx = GlobalConfigs.Count - 1;
            SelectedConfig = GlobalConfigs[idx];
        }

        /// <summary>
        /// Loads all properties from an AutoTextConfig into the current dialog fields.
        /// </summary>
        private void LoadFromConfig(AutoTextConfig config)
        {
            if (config == null) return;
            // Fields are written directly instead of through their setters. That way no
            // per-property preview, start-position sync or Excel reload runs partway through. The
            // flag covers setters reached indirectly, such as the SelectedPreset assignment below
            // writing CustomFormat.
            _isLoadingConfig = true;
            try
            {
            _kind = config.Kind;
            _recordMarkingText = config.RecordMarkingText;
            _markingRecordFile = config.MarkingRecordFile ?? "";
            _checkDuplicateMarkingText = config.CheckDuplicateMarkingText;
            _markingRecordDays = config.MarkingRecordDays;
            _prefix = config.Prefix ?? "";
            _suffix = config.Suffix ?? "";
            _customFormat = config.Format ?? "";
            _startValue = config.StartValue;
            _endValue = config.EndValue;
            _step = config.Step;
            _digits = config.Digits;
            _loadedPaddingChar = config.PaddingChar;
            _loadedPaddingIsLiteral = config.SerialPaddingIsLiteral;
            // The padding box shows a literal value as stored, with null shown as empty. Otherwise
            // it shows the character the engine resolves for this config. The same text is kept as
            // the baseline for detecting edits.
            _initialPaddingDisplay = config.SerialPaddingIsLiteral
                ? config.PaddingChar ?? ""
                : AutoTextEngine.GetSerialPaddingCharacter(config).ToString();
            _paddingChar = _initialPaddingDisplay;
            _autoLoop = config.AutoLoop;
            _radix = config.Radix;
            // A null custom alphabet defaults to the ten digits followed by the upper-case letters
            // A to Z.
            _customRadixChars = config.CustomRadixChars ?? "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            _currentValue = config.CurrentValue;
            // The one stored RepeatCount goes only to this kind's editor field. The other two
            // repeat fields keep whatever earlier configs left in them.
            if (_kind == AutoTextKind.File) _fileRepeatCount = config.RepeatCount;
            else if (_kind == AutoTextKind.Keyboard) _keyboardRepeatCount = config.RepeatCount;
            else _repeatCount = config.RepeatCount;
            _fileName = config.FileName ?? "";
            _fileUseExcel = config.FileUseExcel;
            _fileAutoLoop = config.FileAutoLoop;
            // Excel and text files share the same "skip empty lines" flag.
            // Keep both backing fields in lockstep so switching modes never reverts it.
            _fileSkipEmpty = config.FileSkipEmpty || config.ExcelSkipEmpty;
            _fileStartLine = config.FileStartLine;
            // Same zero-to-one rule as the FileIncrement setter.
            _fileIncrement = config.FileIncrement == 0 ? 1 : config.FileIncrement;
            _fileReadWholeFile = config.FileReadWholeFile;
            // A null prompt gets the localized default prompt; an empty prompt is kept.
            _keyboardPrompt = config.KeyboardPrompt ?? Tr.T("AutoText_DefaultKeyboardPrompt");
            _keyboardMode = config.KeyboardMode;
            _keyboardFixedCount = config.KeyboardFixedCount;
            _keyboardStartIndex = config.KeyboardStartIndex;
            _keyboardLength = config.KeyboardLength;
            _keyboardCheckCount = config.KeyboardCheckCount;
            _testInput = config.LastKeyboardInput ?? "";
            _excelFileName = config.ExcelFileName ?? "";
            // Back-compat: old configs might only have FileName set.
            if (_fileUseExcel && string.IsNullOrWhiteSpace(_excelFileName)) _excelFileName = _fileName;
            // In Excel mode, fill FileName from ExcelFileName so the shared text-box shows the right path.
            if (_fileUseExcel && string.IsNullOrWhiteSpace(_fileName)) _fileName = _excelFileName;
            _excelSheetName = config.ExcelSheetName ?? "";
            _excelColumnName = config.ExcelColumnName ?? "";
            _excelFirstRowAsHeader = config.ExcelFirstRowAsHeader;
            _excelStartRow = config.ExcelStartRow;
            _excelAutoLoop = config.ExcelAutoLoop;
            // Assigned after _fileSkipEmpty, so the Excel copy takes the combined value.
            _excelSkipEmpty = _fileSkipEmpty;
            // Only external kinds get a draft. Any other kind clears it, and ExternalSourceSummary
            // then falls back to its unconfigured text.
            _externalSettingsDraft = IsExternalSourceKind(config.Kind) ? CloneExternalSettings(config) : null;
            // Both lists are copied, so edits in the dialog cannot reach the config before a save.
            // Missing lists become empty ones, so the later copies made by
            // CreateConfigFromCurrentState and SaveToConfig always have a source.
            _snFilters = config.SNFilters != null ? new List<string>(config.SNFilters) : new List<string>();
            _snResetMode = config.SNResetMode;
            _snResetHour = config.SNResetHour;
            _snShifts = config.SNShifts != null ? new List<AutoTextShift>(config.SNShifts) : new List<AutoTextShift>();
            _snShiftEnabled = config.SNShiftEnabled;
            _snShiftHideNumber = config.SNShiftHideNumber;

            // Notify all bindings
            RaisePropertyChanged(nameof(RecordMarkingText));
            RaisePropertyChanged(nameof(MarkingRecordFile));
            RaisePropertyChanged(nameof(CheckDuplicateMarkingText));
            RaisePropertyChanged(nameof(MarkingRecordDays));
            RaisePropertyChanged(nameof(Kind));
            RaisePropertyChanged(nameof(Prefix));
            RaisePropertyChanged(nameof(Suffix));
            RaisePropertyChanged(nameof(CustomFormat));
            RaisePropertyChanged(nameof(IsFixedTextVisible));
            RaisePropertyChanged(nameof(IsDateVisible));
            RaisePropertyChanged(nameof(IsTimeVisible));
            RaisePropertyChanged(nameof(IsDateTimeVisible));
            RaisePropertyChanged(nameof(IsSerialNumberVisible));
            RaisePropertyChanged(nameof(IsNetworkCommunicationVisible));
            RaisePropertyChanged(nameof(IsSerialCommunicationVisible));
            RaisePropertyChanged(nameof(IsFileVisible));
            RaisePropertyChanged(nameof(IsExcelFileVisible));
            RaisePropertyChanged(nameof(IsKeyboardVisible));
            RaisePropertyChanged(nameof(IsSQLDatabaseVisible));
            RaisePropertyChanged(nameof(IsExternalSourceVisible));
            RaisePropertyChanged(nameof(ExternalSourceSummary));
            RaisePropertyChanged(nameof(FileSourceSummary));
            RaisePropertyChanged(nameof(StartValue));
            RaisePropertyChanged(nameof(EndValue));
            RaisePropertyChanged(nameof(Step));
            RaisePropertyChanged(nameof(Digits));
            RaisePropertyChanged(nameof(PaddingChar));
            RaisePropertyChanged(nameof(RepeatCount));
            RaisePropertyChanged(nameof(FileRepeatCount));
            RaisePropertyChanged(nameof(KeyboardRepeatCount));
            RaisePropertyChanged(nameof(AutoLoop));
            RaisePropertyChanged(nameof(Radix));
            RaisePropertyChanged(nameof(CustomRadixChars));
            RaisePropertyChanged(nameof(IsCustomRadixVisible));
            RaisePropertyChanged(nameof(CurrentValue));
            RaisePropertyChanged(nameof(FileName));
            RaisePropertyChanged(nameof(FileUseExcel));
            RaisePropertyChanged(nameof(FileAutoLoop));
            RaisePropertyChanged(nameof(FileSkipEmpty));
            RaisePropertyChanged(nameof(FileStartLine));
            RaisePropertyChanged(nameof(FileIncrement));
            RaisePropertyChanged(nameof(FileReadWholeFile));
            RaisePropertyChanged(nameof(KeyboardPrompt));
            RaisePropertyChanged(nameof(KeyboardMode));
            RaisePropertyChanged(nameof(KeyboardFixedCount));
            RaisePropertyChanged(nameof(KeyboardStartIndex));
            RaisePropertyChanged(nameof(KeyboardLength));
            RaisePropertyChanged(nameof(KeyboardCheckCount));
            RaisePropertyChanged(nameof(TestInput));
            RaisePropertyChanged(nameof(IsFixedCountVisible));
            RaisePropertyChanged(nameof(IsValidTextVisible));
            RaisePropertyChanged(nameof(ExcelFileName));
            RaisePropertyChanged(nameof(ExcelSheetName));
            RaisePropertyChanged(nameof(ExcelColumnName));
            RaisePropertyChanged(nameof(ExcelFirstRowAsHeader));
            RaisePropertyChanged(nameof(ExcelStartRow));
            RaisePropertyChanged(nameof(ExcelAutoLoop));
            RaisePropertyChanged(nameof(ExcelSkipEmpty));
            RaisePropertyChanged(nameof(ExcelSheets));
            RaisePropertyChanged(nameof(ExcelColumns));
            RaisePropertyChanged(nameof(SNFilters));
            RaisePropertyChanged(nameof(SNResetMode));
            RaisePropertyChanged(nameof(SNResetHour));
            RaisePropertyChanged(nameof(SNShifts));
            RaisePropertyChanged(nameof(SNShiftEnabled));
            RaisePropertyChanged(nameof(SNShiftHideNumber));
            RaisePropertyChanged(nameof(IsResetHourVisible));
            RaisePropertyChanged(nameof(IsShiftVisible));

            // Select matching preset or default to Custom
            var matchPreset = Presets.FirstOrDefault(p => !p.IsCustom && string.Equals(p.Format, _customFormat, System.StringComparison.Ordinal));
            SelectedPreset = matchPreset ?? Presets.FirstOrDefault(p => p.IsCustom);

            // UpdatePreview is called directly here, so it runs despite the loading flag and shows
            // the loaded config once.
            UpdatePreview();
            }
            finally { _isLoadingConfig = false; }

            // Restore Excel file mode: populate sheet/column dropdowns from the configured file.
            // Must be done after _isLoadingConfig = false so UpdatePreview is not skipped.
            if (_kind == AutoTextKind.File && _fileUseExcel)
            {
                // LoadExcelSheets may change the sheet, and the sheet's setter then reloads the
                // columns. The explicit LoadExcelColumns call covers the case where the sheet name
                // did not change.
                LoadExcelSheets();
                LoadExcelColumns();
            }
        }

        /// <summary>
        /// Saves current dialog field values back to an AutoTextConfig.
        /// </summary>
        private void SaveToConfig(AutoTextConfig config)
        {
            // Writes every editor field into the given object in place. That object is usually
            // SelectedConfig from the shared list, so the change is visible to everything holding
            // it. Unlike CreateConfigFromCurrentState, it neither sets LastKeyboardInput nor runs
            // CopyUnrepresentedState, so those values stay as stored.
            if (config == null) return;
            config.Kind = Kind;
            config.RecordMarkingText = RecordMarkingText;
            config.MarkingRecordFile = MarkingRecordFile;
            config.CheckDuplicateMarkingText = CheckDuplicateMarkingText;
            config.MarkingRecordDays = MarkingRecordDays;
            config.Prefix = Prefix ?? "";
            config.Suffix = Suffix ?? "";
            config.Format = CustomFormat ?? "";
            config.StartValue = StartValue;
            config.EndValue = EndValue;
            config.Step = Step;
            config.Digits = Digits;
            // Preserve the original stored padding character if the user has not edited it.
            config.PaddingChar = StoredPaddingChar;
            config.SerialPaddingIsLiteral = StoredPaddingIsLiteral;
            // Only the repeat value for the current kind is stored; the editor's other two repeat
            // fields are not saved.
            config.RepeatCount = Kind == AutoTextKind.File ? FileRepeatCount : (Kind == AutoTextKind.Keyboard ? KeyboardRepeatCount : RepeatCount);
            config.AutoLoop = AutoLoop;
            config.Radix = Radix;
            config.CustomRadixChars = CustomRadixChars;
            config.CurrentValue = CurrentValue;

            // File Mode
            config.FileName = FileName;
            config.FileUseExcel = FileUseExcel;
            config.FileAutoLoop = FileAutoLoop;
            config.FileSkipEmpty = FileSkipEmpty;
            config.FileStartLine = FileStartLine;
            config.FileIncrement = FileIncrement;
            config.FileReadWholeFile = FileReadWholeFile;

            // Keyboard
            config.KeyboardPrompt = KeyboardPrompt;
            config.KeyboardMode = KeyboardMode;
            config.KeyboardFixedCount = KeyboardFixedCount;
            config.KeyboardStartIndex = KeyboardStartIndex;
            config.KeyboardLength = KeyboardLength;
            config.KeyboardCheckCount = KeyboardCheckCount;

            // Excel
            config.ExcelFileName = ExcelFileName;
            config.ExcelSheetName = ExcelSheetName;
            config.ExcelColumnName = ExcelColumnName;
            config.ExcelFirstRowAsHeader = ExcelFirstRowAsHeader;
            config.ExcelStartRow = ExcelStartRow;
            config.ExcelAutoLoop = ExcelAutoLoop;
            // Excel and text files share one checkbox and source of truth.
            // The Excel object also keeps its data-source copy for compatibility.
            config.ExcelSkipEmpty = FileSkipEmpty;

            config.SNFilters = new List<string>(SNFilters);
            config.SNResetMode = SNResetMode;
            config.SNResetHour = SNResetHour;
            config.SNShifts = new List<AutoTextShift>(SNShifts);
            config.SNShiftEnabled = SNShiftEnabled;
            config.SNShiftHideNumber = SNShiftHideNumber;
            // Runs last. It writes external settings only when the draft's kind equals the kind
            // just stored. For SQL it also replaces CurrentValue with the draft's value.
            CopyExternalSettings(_externalSettingsDraft, config);
        }

        /// <summary>
        /// The three kinds whose settings live only in the external draft and are edited through
        /// TextElementDialog.
        /// </summary>
        private static bool IsExternalSourceKind(AutoTextKind kind) =>
            kind == AutoTextKind.NetworkCommunication || kind == AutoTextKind.SerialCommunication || kind == AutoTextKind.SQLDatabase;

        private static AutoTextConfig CloneExternalSettings(AutoTextConfig source)
        {
            // The clone carries the kind, prefix and suffix, so the kind check in
            // CopyExternalSettings passes and the kind-specific settings follow.
            var clone = new AutoTextConfig { Kind = source.Kind, Prefix = source.Prefix ?? "", Suffix = source.Suffix ?? "" };
            CopyExternalSettings(source, clone);
            return clone;
        }

        private static void CopyExternalSettings(AutoTextConfig source, AutoTextConfig destination)
        {
            // Nothing is copied unless both configs exist and share a kind. Only the group for
            // that kind is touched, and any other kind falls through every branch unchanged.
            if (source == null || destination == null || source.Kind != destination.Kind) return;
            if (destination.Kind == AutoTextKind.NetworkCommunication)
            {
                destination.NetworkAddress = source.NetworkAddress; destination.NetworkPort = source.NetworkPort;
                destination.NetworkCommand = source.NetworkCommand; destination.NetworkUnicode = source.NetworkUnicode;
                destination.NetworkEncodingName = source.NetworkEncodingName; destination.NetworkAppendNewLine = source.NetworkAppendNewLine;
                destination.NetworkTimeoutMs = source.NetworkTimeoutMs; destination.LastNetworkInput = source.LastNetworkInput;
            }
            else if (destination.Kind == AutoTextKind.SerialCommunication)
            {
                destination.SerialPortName = source.SerialPortName; destination.SerialBaudRate = source.SerialBaudRate;
                destination.SerialDataBits = source.SerialDataBits; destination.SerialStopBits = source.SerialStopBits;
                destination.SerialParity = source.SerialParity; destination.SerialCommand = source.SerialCommand;
                destination.SerialUnicode = source.SerialUnicode; destination.SerialTimeoutMs = source.SerialTimeoutMs;
                destination.LastSerialInput = source.LastSerialInput;
            }
            else if (destination.Kind == AutoTextKind.SQLDatabase)
            {
                destination.SqlDriver = source.SqlDriver; destination.SqlServer = source.SqlServer;
                destination.SqlDatabaseFile = source.SqlDatabaseFile;
                destination.SqlUserId = source.SqlUserId; destination.SqlPassword = source.SqlPassword;
                destination.SqlCommand = source.SqlCommand; destination.SqlStartLine = source.SqlStartLine;
                destination.SqlIncrement = source.SqlIncrement;
                destination.SqlAutoLoop = source.SqlAutoLoop; destination.SqlReadWholeFile = source.SqlReadWholeFile;
                destination.SqlCommandTimeoutSeconds = source.SqlCommandTimeoutSeconds;
                destination.LastSqlInput = source.LastSqlInput; destination.LastSqlRecordCount = source.LastSqlRecordCount;
                destination.HasPreparedSqlInput = source.HasPreparedSqlInput; destination.CurrentValue = source.CurrentValue;
            }
        }

        private bool ConfigureExternalSource()
        {
            // Opens TextElementDialog, owned by this window, on a config built from the current
            // fields, so it starts from unsaved edits. It returns false when that dialog is
            // cancelled or gives no config. Otherwise the result is loaded into the fields, which
            // also refreshes the external draft; SelectedConfig itself changes only on a later
            // save.
            var child = new TextElementDialog(CreateConfigFromCurrentState()) { Owner = this };
            if (!child.ShowDialog().GetValueOrDefault() || child.ResultConfig == null) return false;
            LoadFromConfig(child.ResultConfig);
            return true;
        }

        /// <summary>
        /// The return value is dropped here; only Ok_Click uses it.
        /// </summary>
        private void ConfigureExternalSource_Click(object sender, RoutedEventArgs e) => ConfigureExternalSource();

        /// <summary>Syncs CurrentValue from the appropriate position start property.</summary>
        private void SyncCurrentValueFromStartPos()
        {
            // Kinds other than SerialNumber and File leave CurrentValue untouched.
            switch (Kind)
            {
                case AutoTextKind.SerialNumber:
                    CurrentValue = StartValue;
                    break;
                // Example: with a header row, ExcelStartRow 5 gives index 3, and without one it
                // gives 4. In text mode FileStartLine 1 gives 0, and any start at or before the
                // first record is clamped to 0.
                case AutoTextKind.File:
                    // In Excel mode the start is a sheet row that counts the header row, so under a
                    // header row 2 is the first record (index 0).
                    CurrentValue = FileUseExcel
                        ? System.Math.Max(0, ExcelStartRow - (ExcelFirstRowAsHeader ? 2 : 1))
                        : System.Math.Max(0, FileStartLine - 1);
                    break;
            }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // For network, serial and SQL kinds, the engine validates a config built from the
            // fields. A validation exception opens the external editor instead of ending the click
            // outright.
            if (IsExternalSourceKind(Kind))
            {
                try { AutoTextEngine.ValidateExternalSourceConfiguration(CreateConfigFromCurrentState()); }
                catch (System.Exception)
                {
                    // Cancelling that editor keeps this dialog open. After editing, a second
                    // failure is shown as a warning through OperatorErrorText, and the dialog
                    // still stays open.
                    if (!ConfigureExternalSource()) return;
                    try { AutoTextEngine.ValidateExternalSourceConfiguration(CreateConfigFromCurrentState()); }
                    catch (System.Exception ex)
                    { System.Windows.MessageBox.Show(this, OperatorErrorText.Format(ex), Tr.T("AutoText_ConfigTitle"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                }
            }
            // Only a plain-text file read line by line is checked, and only when the file exists.
            if (Kind == AutoTextKind.File && !FileUseExcel && !FileReadWholeFile && !string.IsNullOrEmpty(FileName) && System.IO.File.Exists(FileName))
            {
                try
                {
                    // Counts the lines by streaming the file. A start line beyond the count, such
                    // as 12 in a 10-line file, shows the warning and keeps the dialog open; a
                    // start line equal to the count is accepted.
                    int lineCount = System.IO.File.ReadLines(FileName).Count();
                    if (FileStartLine > lineCount)
                    {
                        string message = string.Format(Strings.MB_StartLineExceeds, FileStartLine, lineCount);
                        System.Windows.MessageBox.Show(message, Strings.MB_Title_Warning, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }
                catch { /* Ignore file reading errors */ }
            }

            // The save happens only after every check has passed. RaiseConfigChanged then
            // announces the saved config.
            if (SelectedConfig != null)
            {
                SaveToConfig(SelectedConfig);
                AutoTextConfig.RaiseConfigChanged(SelectedConfig);
            }
            if (_targetShape != null)
            {
                // The shape gets the list in its current order from GetSelectedConfigs, or only
                // the selected config when the list is empty.
                _targetShape.ApplyAutoTextSelection(GetSelectedConfigs());
            }
            // A true result makes OnClosed skip the rollback, so the saves above are kept.
            DialogResult = true;
            Close();
        }

        private void UpdatePreview()
        {
            // With a list, every entry that is SelectedConfig is replaced by a config built from
            // the unsaved fields, so edits show up at once. Example: the list [A, B] while B is
            // being edited is evaluated as [A, current fields]. The check is by reference, so each
            // occurrence of B is replaced.
            if (SelectedConfigsList != null && SelectedConfigsList.Count > 0)
            {
                var currentVolatile = CreateConfigFromCurrentState();
                var list = new List<AutoTextConfig>(SelectedConfigsList.Count);
                for (int i = 0; i < SelectedConfigsList.Count; i++)
                {
                    var cfg = SelectedConfigsList[i];
                    list.Add(ReferenceEquals(cfg, SelectedConfig) ? currentVolatile : cfg);
                }
                Preview = AutoTextEngine.EvaluateMany(list);
            }
            else
            {
                // Without a list, only the current fields are evaluated.
                Preview = AutoTextEngine.Evaluate(CreateConfigFromCurrentState());
            }
        }

        // ----- Presets ---------------------------------------------------------

        private static List<AutoTextPresetItem> BuildPresets()
        {
            // All samples share one clock reading, so every preset shows the same moment.
            var now = System.DateTime.Now;
            var formats = new[]
            {
                // ── Time ──
                "HH:mm:ss", "hh:mm:ss tt", "hh:mm:ss t", "hh:mm t", "HH:mm",
                // ── Date ──
                "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy年M月d日", "yyyy年M月d日 dddd",
                "dddd, dd MMMM yyyy", "yyMMdd", "HHmmss", "o",
                "MM/dd/yy", "MM/dd/yyyy", "dd-MMM-yyyy", "ddd-dd",
                "%Y/%M/%D", "%H:%N:%S"
            };
            var list = new List<AutoTextPresetItem>
            {
                new AutoTextPresetItem(Tr.T("AutoText_PresetCustom"), "", isCustom: true)
            };
            // Each preset's label is that moment formatted with the pattern after
            // AutoTextEngine.NormalizeFormat, and the raw pattern is kept as the preset's Format.
            // The custom entry has an empty format and stays first.
            list.AddRange(formats.Select(f => new AutoTextPresetItem(
                now.ToString(AutoTextEngine.NormalizeFormat(f)), f, isCustom: false)));
            return list;
        }
        #region

        /// <summary>
        /// Pairs a live config with its snapshot clone; the positional record struct deconstructs
        /// into the two names that RestoreRollbackSnapshot uses.
        /// </summary>
        private readonly record struct ConfigRollbackEntry(
            AutoTextConfig Original, AutoTextConfig Snapshot);

        #endregion
    }
}
