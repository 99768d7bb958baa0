/*
 * Edits a 16-bit port mask as two lists of per-bit checkbox entries and reads the checked bits
 * back as the result mask. The constructor passes the incoming mask, expected value and allowed
 * mask to InputPort.MigrateToTriggerMask. It then builds one entry per bit, disabled wherever
 * allowedMask has that bit clear. The window itself is the DataContext for bindings. ResultMask is
 * recomputed from the entries on every read, so after the dialog closes it reflects the final
 * checkbox state.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
namespace TELVIBEX.Interaction.Dialogs {
    public partial class InputPortConditionDialog : Window {
        public IReadOnlyList<BitEntry> BitsHigh { get; }
        public IReadOnlyList<BitEntry> BitsLow { get; }

        public InputPortConditionDialog(ushort mask, ushort expectedValue, ushort allowedMask) {
            InitializeComponent();
            var migratedMask = TELVIBEX.Core.Shapes.InputPort.MigrateToTriggerMask(mask, expectedValue, allowedMask);
            // BitsHigh lists bits 7 down to 0 and BitsLow lists bits 15 down to 8, each in
            // descending order.
            BitsHigh = CreateEntries(7, 0, migratedMask, allowedMask);
            BitsLow = CreateEntries(15, 8, migratedMask, allowedMask);
            // This is set only after both lists are assigned, because the window raises no change
            // notification for them.
            DataContext = this;
        }

        public ushort ResultMask => CheckedWord;
        /// <summary>
        /// Always zero, whatever the entries hold.
        /// </summary>
        public ushort ResultExpectedValue => 0;

        private ushort CheckedWord {
            get {
                ushort checkedWord = 0;
                foreach (var bit in BitsHigh) {
                    if (bit.IsChecked) {
                        // Each checked entry ORs its bit into the word; with bits 0 and 9 checked
                        // the result is 0x0201.
                        checkedWord |= (ushort)(1 << bit.Index);
                    }
                }

                foreach (var bit in BitsLow) {
                    if (bit.IsChecked) {
                        checkedWord |= (ushort)(1 << bit.Index);
                    }
                }

                return checkedWord;
            }
        }

        private static IReadOnlyList<BitEntry> CreateEntries(int startBit, int endBit, ushort checkedWord, ushort allowedMask) {
            var entries = new List<BitEntry>();
            for (var bit = startBit; bit >= endBit; bit--) {
                var bitValue = (ushort)(1 << bit);
                var isAllowed = (allowedMask & bitValue) != 0;
                var check = (checkedWord & bitValue) != 0;
                // IsEnabled is initialized before IsChecked because the IsChecked setter drops
                // writes to disabled entries, so a bit outside allowedMask always starts
                // unchecked.
                entries.Add(new BitEntry {
                    Index = bit,
                    IsEnabled = isAllowed,
                    IsChecked = check
                });
            }

            return entries;
        }

        private void OkButton_OnClick(object sender, RoutedEventArgs e) {
            DialogResult = true;
            Close();
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e) {
            DialogResult = false;
            Close();
        }

        public sealed class BitEntry : INotifyPropertyChanged {
            private bool _isChecked;
            private bool _isEnabled;

            public int Index { get; init; }

            public bool IsEnabled {
                get => _isEnabled;
                init => _isEnabled = value;
            }

            public bool IsChecked {
                get => _isChecked;
                set {
                    // Disabled entries ignore writes, so a bit outside the allowed mask can never
                    // become checked.
                    if (!_isEnabled) {
                        return;
                    }

                    // An unchanged value raises no notification.
                    if (_isChecked == value) {
                        return;
                    }

                    _isChecked = value;
                    RaisePropertyChanged();
                }
            }

            public event PropertyChangedEventHandler? PropertyChanged;

            private void RaisePropertyChanged([CallerMemberName] string? name = null) {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
