/*
 * Implements a modal WPF window that edits one AutoTextConfig for a kind of automatic text: fixed
 * text, serial number, date, time, network, serial port, file, keyboard or SQL database. A radio
 * button per kind shows one panel and sets SelectedKind. The config-taking constructor fills the
 * controls through LoadFromConfig. OK turns the controls back into a config through CreateConfig,
 * which starts from a clone of the source so that fields with no control keep their values. Serial
 * digit and padding controls update each other under a re-entrancy flag, and custom radix, date
 * and time-period texts are kept in fields and stored as pipe-joined strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using TELVIBEX.Common;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Dialogs
{
    // ============================================================
    // 文本要素
    // ============================================================
    public partial class TextElementDialog : Window
    {
        /// <summary>
        /// Set while code writes the serial digit, padding or no-leading-zero controls, so that
        /// SerialDigitsChanged and SerialZeroPaddingChanged ignore the change events those writes
        /// raise instead of writing back into each other.
        /// </summary>
        private bool _SyncingSerialPresentation;
        /// <summary>
        /// The config passed to the editing constructor, or null for a new element. CreateConfig
        /// clones it and compares its Kind with SelectedKind to decide whether this is an edit of
        /// the same kind.
        /// </summary>
        private readonly AutoTextConfig _sourceConfig;
        /// <summary>
        /// Last positive digit count. It is restored into the digits box when "no leading zero" is
        /// unchecked again. Example: with 6 digits, checking the box writes 0 and unchecking it
        /// writes 6.
        /// </summary>
        private int _SerialPaddedDigits = 4;
        /// <summary>
        /// Padding text as first shown for a loaded serial config. ApplySerialPadding and
        /// validation treat text still equal to it as untouched.
        /// </summary>
        private string _InitialSerialPaddingText = "0";

        // 字段
        public AutoTextConfig ResultConfig { get; private set; }
        public AutoTextKind SelectedKind { get; private set; }
        /// <summary>
        /// Base of the custom serial mode as last accepted from CustomRadixDialog. LoadFromConfig
        /// derives it from the custom character count, clamped to 2..64.
        /// </summary>
        private int _customRadix = 16;
        /// <summary>
        /// Digit alphabet for the custom serial mode. A character's index is its digit value, so
        /// its length is the base used by ParseSerialValue and FormatSerialValue.
        /// </summary>
        private string _customRadixChars = "0123456789ABCDEF";
        // 日期自定义时，每个年份 / 月份值对应的显示字符
        private string[] _dateYearChars = new string[] { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9" };
        /// <summary>
        /// Display text for months 1..12, at index month−1, used when the month format is shown
        /// with custom characters.
        /// </summary>
        private string[] _dateMonthChars = new string[] { "01", "02", "03", "04", "05", "06", "07", "08", "09", "10", "11", "12" };
        // 时间周期分段标识（按小时分 24 段）
        private string[] _timePeriodTexts = new string[] { "00", "01", "02", "03", "04", "05", "06", "07", "08", "09", "10", "11", "12", "13", "14", "15", "16", "17", "18", "19", "20", "21", "22", "23" };

        /// <summary>
        /// Builds the window for a new element, with fixed text as the starting kind.
        /// </summary>
        public TextElementDialog()
        {
            // Handlers that fire while the markup loads see null controls and return early, so the
            // state they would set is applied by the explicit calls below.
            InitializeComponent();
            // Fills the driver list before any config is loaded, so that LoadFromConfig can then
            // put a saved driver name into the combo box.
            PopulateInstalledSqlDrivers();
            // Replays the kind handler for the fixed-text button, because Checked events raised
            // during markup loading were skipped by its null guard. It only has an effect if that
            // button is already checked.
            Type_Checked(RbFixedText, new RoutedEventArgs());
            UpdateDateCustomControls();   // 日期模块初始化后需要调整一次
        }

        /// <summary>
        /// Builds the window for editing. The parameterless constructor runs first, so the controls
        /// exist and fixed text is already selected before the saved values are applied.
        /// </summary>
        public TextElementDialog(AutoTextConfig config) : this()
        {
            // Stored before loading so that CreateConfig can later clone it and tell an edit from
            // a kind change.
            _sourceConfig = config;
            LoadFromConfig(config);
        }

        // ============================================================
        // 类型切换
        // ============================================================
        private void Type_Checked(object sender, RoutedEventArgs e)
        {
            // Only the button that became checked does any work. The same handler may also see
            // events from buttons that are not checked.
            if (!(sender is RadioButton rb) || rb.IsChecked != true)
                return;

            // XAML 加载期间控件尚未全部构造时跳过，由构造函数末尾的 Type_Checked(RbFixedText, ...) 兜底
            if (TbFixedText == null || KeyboardPanel == null)
                return;

            // 隐藏所有面板
            FixedTextPanel.Visibility = Visibility.Collapsed;
            // Every panel is collapsed first, so exactly one panel is visible afterward whichever
            // branch matches.
            SerialNumberPanel.Visibility = Visibility.Collapsed;
            DatePanel.Visibility = Visibility.Collapsed;
            TimePanel.Visibility = Visibility.Collapsed;
            NetworkCommPanel.Visibility = Visibility.Collapsed;
            SerialCommPanel.Visibility = Visibility.Collapsed;
            FilePanel.Visibility = Visibility.Collapsed;
            SqlDatabasePanel.Visibility = Visibility.Collapsed;
            KeyboardPanel.Visibility = Visibility.Collapsed;

            // In each branch SelectedKind is set before UpdateOptionVisibility. Handlers raised
            // when that call unchecks an option therefore already see the new kind.
            // SerialZeroPaddingChanged depends on this to leave the digits box alone when the kind
            // changes away from serial number.
            if (rb == RbFixedText)
            {
                SelectedKind = AutoTextKind.FixedText;
                FixedTextPanel.Visibility = Visibility.Visible;
                UpdateOptionVisibility(true, false, true);   // 固定文本时启用用户名 / 换行选项
            }
            // ------------------------------------------------
            // 序列号单选钮被选中
            // ------------------------------------------------
            else if (rb == RbSerialNumber)
            {
                SelectedKind = AutoTextKind.SerialNumber;
                SerialNumberPanel.Visibility = Visibility.Visible;
                UpdateOptionVisibility(false, true, false);  // 序列号时启用
            }
            // ------------------------------------------------
            // 日期单选钮被选中
            // ------------------------------------------------
            else if (rb == RbDate)
            {
                SelectedKind = AutoTextKind.Date;
                DatePanel.Visibility = Visibility.Visible;
                UpdateOptionVisibility(false, false, false);
                // Date format radios may already be set, so whether the custom-character option is
                // offered has to be recalculated when the date panel appears.
                UpdateDateCustomControls();
            }
            // ------------------------------------------------
            // 时间单选钮被选中
            // ------------------------------------------------
            else if (rb == RbTime)
            {
                SelectedKind = AutoTextKind.Time;
                TimePanel.Visibility = Visibility.Visible;
                UpdateOptionVisibility(false, false, false);
                // Rebuilds the hour list so that the current hour is selected at the moment the
                // panel opens.
                RefreshTimePeriodList();
            }
            else if (rb == RbNetworkComm)
            {
                SelectedKind = AutoTextKind.NetworkCommunication;
                NetworkCommPanel.Visibility = Visibility.Visible;
                UpdateOptionVisibility(false, false, false);
            }
            else if (rb == RbSerialComm)
            {
                SelectedKind = AutoTextKind.SerialCommunication;
                SerialCommPanel.Visibility = Visibility.Visible;
                UpdateOptionVisibility(false, false, false);
            }
            else if (rb == RbFile)
            {
                SelectedKind = AutoTextKind.File;
                FilePanel.Visibility = Visibility.Visible;
                UpdateOptionVisibility(false, false, false);
            }
            else if (rb == RbKeyboard)
            {
                SelectedKind = AutoTextKind.Keyboard;
                KeyboardPanel.Visibility = Visibility.Visible;
                UpdateOptionVisibility(false, false, false);
            }
            else if (rb == RbSQLDatabase)
            {
                SelectedKind = AutoTextKind.SQLDatabase;
                SqlDatabasePanel.Visibility = Visibility.Visible;
                UpdateOptionVisibility(false, false, false);
            }
        }

        /// <summary>
        /// Shows the three shared option boxes for the chosen kind. Each hidden box is also
        /// unchecked, so CreateConfig never reads a user-name, new-line or no-leading-zero choice
        /// left over from another kind.
        /// </summary>
        private void UpdateOptionVisibility(bool showUserName, bool showNoLeadingZero, bool showNewLine)
        {
            CbUserName.Visibility = showUserName ? Visibility.Visible : Visibility.Collapsed;
            CbNoLeadingZero.Visibility = showNoLeadingZero ? Visibility.Visible : Visibility.Collapsed;
            CbNewLine.Visibility = showNewLine ? Visibility.Visible : Visibility.Collapsed;
            if (!showUserName)
                CbUserName.IsChecked = false;
            if (!showNoLeadingZero)
                CbNoLeadingZero.IsChecked = false;
            if (!showNewLine)
                CbNewLine.IsChecked = false;
        }

        /// <summary>
        /// Copies a serial config's digit count, padding, auto-loop and suffix into the controls.
        /// The sync flag is held for the whole copy and released in finally even if a lookup
        /// throws, so the controls do not trigger each other's handlers while they are half filled.
        /// </summary>
        private void LoadSerialPresentation(AutoTextConfig config)
        {
            _SyncingSerialPresentation = true;
            try
            {
                // A digit count of 0 or less means no padding. The remembered count then stays at
                // 4, so unchecking "no leading zero" later offers 4 digits. Example: Digits −2
                // shows "0", checks the box and remembers 4.
                _SerialPaddedDigits = config.Digits > 0 ? config.Digits : 4;
                TbSerialDigits.Text = Math.Max(0, config.Digits).ToString(CultureInfo.InvariantCulture);
                CbNoLeadingZero.IsChecked = config.Digits <= 0;
                // A literal padding is shown exactly as stored, even when empty. Otherwise the
                // engine supplies the character it would actually pad with, and that character
                // becomes the baseline for detecting edits.
                _InitialSerialPaddingText = config.SerialPaddingIsLiteral
                    ? config.PaddingChar ?? ""
                    : AutoTextEngine.GetSerialPaddingCharacter(config).ToString();
                TbSerialPadding.Text = _InitialSerialPaddingText;
                CbSerialAutoLoop.IsChecked = config.AutoLoop;
                TbSerialSuffix.Text = config.Suffix ?? "";
            }
            finally
            {
                _SyncingSerialPresentation = false;
            }
        }

        /// <summary>
        /// Keeps the no-leading-zero box in step with typed digits. Text that is not a non-negative
        /// integer is ignored, and the check happens again at OK through
        /// ValidateSerialPresentationInputs.
        /// </summary>
        private void SerialDigitsChanged(object sender, TextChangedEventArgs e)
        {
            if (_SyncingSerialPresentation
                || CbNoLeadingZero == null
                || TbSerialDigits == null)
                return;

            if (!int.TryParse(TbSerialDigits.Text, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int digits) || digits < 0)
                return;

            _SyncingSerialPresentation = true;
            try
            {
                // Zero is not remembered, so the last real width survives a round trip through "no
                // leading zero". Example: typing 8 remembers 8; typing 0 checks the box and keeps
                // 8.
                if (digits > 0)
                    _SerialPaddedDigits = digits;
                CbNoLeadingZero.IsChecked = digits == 0;
            }
            finally
            {
                _SyncingSerialPresentation = false;
            }
        }

        /// <summary>
        /// Writes 0 into the digits box when "no leading zero" is checked, or the remembered width
        /// when it is unchecked. Handlers fired for another kind, or while values are being loaded,
        /// are ignored.
        /// </summary>
        private void SerialZeroPaddingChanged(object sender, RoutedEventArgs e)
        {
            if (_SyncingSerialPresentation
                || SelectedKind != AutoTextKind.SerialNumber
                || TbSerialDigits == null)
                return;

            _SyncingSerialPresentation = true;
            try
            {
                TbSerialDigits.Text = (CbNoLeadingZero.IsChecked == true
                    ? 0 : _SerialPaddedDigits).ToString(CultureInfo.InvariantCulture);
            }
            finally
            {
                _SyncingSerialPresentation = false;
            }
        }

        /// <summary>
        /// Builds the validation message for digits (true) or padding (false). It uses the
        /// localized resource when Tr.T returns something other than the id itself, and otherwise
        /// falls back to built-in English or Chinese text chosen by whether the language pack id
        /// starts with "En".
        /// </summary>
        private static string SerialFieldError(bool digits)
        {
            string resourceId = digits
                ? "TextElement_InvalidSerialDigits" : "TextElement_InvalidSerialPadding";
            string message = Tr.T(resourceId);
            if (!string.IsNullOrEmpty(message) && message != resourceId)
                return message;

            bool english = LangManager.CurrentPackId.StartsWith(
                "En", StringComparison.OrdinalIgnoreCase);
            if (!digits)
                return english ? "Enter one padding character."
                    : "填充字符请输入 1 个字符。";
            return english
                ? "Enter a whole number of digits, zero or greater."
                : "位数请输入大于等于 0 的整数。";
        }

        /// <summary>
        /// Stores the padding text as a literal, except when an existing serial config is edited
        /// and the text still equals what was loaded. In that case the cloned PaddingChar and
        /// SerialPaddingIsLiteral values stay as they were.
        /// </summary>
        private void ApplySerialPadding(AutoTextConfig config)
        {
            string padding = TbSerialPadding.Text ?? "";
            if (_sourceConfig?.Kind == AutoTextKind.SerialNumber
                && padding == _InitialSerialPaddingText)
                return;

            config.PaddingChar = padding;
            config.SerialPaddingIsLiteral = true;
        }

        /// <summary>
        /// Parses the digit count with invariant culture. Empty, non-numeric or negative text
        /// throws ArgumentException carrying the localized message, which
        /// ValidateSerialPresentationInputs turns into the on-screen error.
        /// </summary>
        private int ReadSerialDigits()
        {
            if (!int.TryParse(TbSerialDigits.Text, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int digits) || digits < 0)
                throw new ArgumentException(SerialFieldError(true));
            return digits;
        }

        /// <summary>
        /// Checks the serial digit and padding boxes before a config is built, shows the first
        /// error under them, and returns whether both passed. Any other kind passes at once.
        /// </summary>
        internal bool ValidateSerialPresentationInputs()
        {
            if (SelectedKind != AutoTextKind.SerialNumber)
                return true;

            string error = "";
            try
            {
                ReadSerialDigits();
            }
            catch (ArgumentException ex)
            {
                error = ex.Message;
            }

            string paddingText = TbSerialPadding.Text ?? "";
            // The padding rule is checked only when the digits are valid, and only for changed
            // text. Untouched text may have any length, for example an empty literal that was
            // loaded, but edited padding must be exactly one character.
            if (error.Length == 0
                && paddingText != _InitialSerialPaddingText
                && paddingText.Length != 1)
                error = SerialFieldError(false);

            SerialInputError.Text = error;
            SerialInputError.Visibility = error.Length == 0
                ? Visibility.Collapsed : Visibility.Visible;
            return error.Length == 0;
        }

        // ============================================================
        // 确定按钮
        // ============================================================
        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // Validation has to come first, because CreateConfig calls ReadSerialDigits, which
            // throws on the same input that validation reports.
            if (!ValidateSerialPresentationInputs())
                return;

            AutoTextConfig config = CreateConfig();
            try
            {
                // The check runs on the built config before it is returned. The exception filter
                // shows a warning and keeps the dialog open only for network, serial-port and SQL
                // kinds. For any other kind an exception is not handled here.
                AutoTextEngine.ValidateExternalSourceConfiguration(config);
            }
            catch (Exception ex) when (
                config.Kind == AutoTextKind.NetworkCommunication
                || config.Kind == AutoTextKind.SerialCommunication
                || config.Kind == AutoTextKind.SQLDatabase)
            {
                MessageBox.Show(
                    this,
                    OperatorErrorText.Format(ex),
                    Tr.T("AutoText_ConfigTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // ResultConfig is set only on this successful path. After Cancel it keeps its previous
            // value, which is null for a new dialog.
            ResultConfig = config;
            DialogResult = true;
            Close();
        }

        // ============================================================
        // 取消按钮
        // ============================================================
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        // ============================================================
        // 用户名 / 换行符
        // ============================================================
        private void CbUserName_Checked(object sender, RoutedEventArgs e)
        {
            // Choosing the current user name switches to fixed text and clears the new-line
            // option. The two special texts exclude each other.
            if (TbFixedText == null)   // 控件构造完成前 XAML 加载阶段可能触发，跳过
                return;
            CbNewLine.IsChecked = false;
            RbFixedText.IsChecked = true;

            // 文本框显示当前用户名
            TbFixedText.Text = GetCurrentUserName();
            // The box holds generated text, so it is read-only. CreateConfig takes the user name
            // from GetCurrentUserName, not from this box.
            TbFixedText.IsEnabled = false;
        }

        private void CbNewLine_Checked(object sender, RoutedEventArgs e)
        {
            if (TbFixedText == null)  // 同上：XAML 加载阶段跳过
                return;
            CbUserName.IsChecked = false;
            RbFixedText.IsChecked = true;

            // 文本框显示换行符提示文本
            TbFixedText.Text = Tr.T("AutoText_NewLine");
            TbFixedText.IsEnabled = false;
        }

        /// <summary>
        /// Returns the text box to editing once neither special option is checked. It clears the
        /// box only if it still holds generated text, so text the user typed is kept.
        /// </summary>
        private void CbSpecialText_Unchecked(object sender, RoutedEventArgs e)
        {
            if (TbFixedText == null)
                return;
            if (CbUserName.IsChecked == true || CbNewLine.IsChecked == true)
                return;

            TbFixedText.IsEnabled = true;
            if (TbFixedText.Text == GetCurrentUserName()
                || TbFixedText.Text == Tr.T("AutoText_NewLine"))
            {
                TbFixedText.Text = "";
            }
        }

        /// <summary>
        /// Shows the custom-settings button only when the selected serial mode's content equals the
        /// localized custom label. An empty selection leaves the button unchanged.
        /// </summary>
        private void CbMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (BtnCustomModeSettings == null)
                return;
            if ((CbMode?.SelectedItem as ComboBoxItem) == null)
                return;
            BtnCustomModeSettings.Visibility = string.Equals(
                ((ComboBoxItem)CbMode.SelectedItem).Content?.ToString(),
                Tr.T("AutoText_PresetCustom"),
                StringComparison.Ordinal) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void CbFilterNumbers_CheckChanged(object sender, RoutedEventArgs e)
        {
            if (TbFilterNumbers != null)
                TbFilterNumbers.IsEnabled = CbFilterNumbers.IsChecked == true;
        }

        private void DateFormat_Checked(object sender, RoutedEventArgs e)
        {
            UpdateDateCustomControls();
        }

        private void CbDateCustom_CheckChanged(object sender, RoutedEventArgs e)
        {
            if (LbDateCustomChars == null)
                return;
            RefreshDateCustomList();
        }

        /// <summary>
        /// Opens the custom radix editor with the current base and alphabet. The two fields are
        /// replaced only when it is confirmed, so Cancel keeps the previous alphabet.
        /// </summary>
        private void BtnCustomModeSettings_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new CustomRadixDialog(_customRadix, _customRadixChars)
            {
                Owner = this
            };
            if (dlg.ShowDialog() == true)
            {
                _customRadix = dlg.MaxRadix;
                _customRadixChars = dlg.RadixChars;
            }
        }

        // ============================================================
        // 生成配置
        // ============================================================
        internal AutoTextConfig CreateConfig()
        {
            // An edit means the source kind matches the selected kind. If the user switched kinds,
            // the kind-specific counters and modes are reset as for a new element, though the
            // clone still supplies every other field.
            bool isEdit = _sourceConfig?.Kind == SelectedKind;
            var config = _sourceConfig != null ? CloneConfig(_sourceConfig) : new AutoTextConfig();
            // The source name is kept before any branch below overwrites Name, so it can be
            // restored at the end.
            string sourceName = config.Name;
            config.Kind = SelectedKind;
            // A default name for the kind, used only for new configs or kind changes. Most
            // branches below replace it again, and the end of the method restores the source name
            // when one exists.
            if (!isEdit)
            {
                config.Name = SelectedKind == AutoTextKind.FixedText ? Tr.T("AutoText_Kind_FixedText")
                    : SelectedKind == AutoTextKind.SerialNumber ? Tr.T("AutoText_Kind_SerialNumber")
                    : SelectedKind == AutoTextKind.Date ? Tr.T("AutoText_Kind_Date")
                    : SelectedKind == AutoTextKind.Time ? Tr.T("AutoText_Kind_Time")
                    : SelectedKind == AutoTextKind.NetworkCommunication ? Tr.T("AutoText_Kind_Network")
                    : SelectedKind == AutoTextKind.SerialCommunication ? Tr.T("AutoText_Kind_Serial")
                    : SelectedKind == AutoTextKind.File ? Tr.T("AutoText_Kind_File")
                    : SelectedKind == AutoTextKind.Keyboard ? Tr.T("AutoText_Kind_Keyboard")
                    : SelectedKind == AutoTextKind.SQLDatabase ? Tr.T("AutoText_Kind_Sql")
                    : Tr.T("AutoText_Kind_Default");
            }

            switch (SelectedKind)
            {
                case AutoTextKind.FixedText:
                    config.UseCurrentUserName = false;
                    if (CbNewLine.IsChecked == true)
                    {
                        config.Prefix = "\r\n";  // 纯换行符
                        config.Name = Tr.T("AutoText_NewLine");
                    }
                    else if (CbUserName.IsChecked == true)
                    {
                        // An edit that already held the current-user text keeps its stored Prefix.
                        // A new selection captures the name of the current user.
                        config.Prefix = isEdit && IsCurrentUserConfig(_sourceConfig)
                            ? _sourceConfig.Prefix
                            : GetCurrentUserName();
                        config.Name = Tr.T("AutoText_UserName");
                        config.UseCurrentUserName = true;
                    }
                    else
                    {
                        config.Prefix = TbFixedText.Text;
                        config.Name = TbFixedText.Text;
                    }
                    break;

                case AutoTextKind.Date:
                    config.Prefix = TbDateText.Text ?? "";
                    config.Format = GetSelectedDateFormat();
                    config.DateOffset = GetDateOffset();
                    config.DateOffsetUnit = GetSelectedDateOffsetUnit();
                    // Custom characters are saved as used only when a format that supports them is
                    // selected. The year and month tables are always saved, so they survive
                    // switching formats.
                    config.DateUseCustomChars = CbDateCustom.IsChecked == true && IsDateCustomAvailable();
                    config.DateCustomYearChars = JoinDateChars(_dateYearChars);
                    config.DateCustomMonthChars = JoinDateChars(_dateMonthChars);
                    config.Name = AutoTextEngine.Evaluate(config);
                    break;

                case AutoTextKind.Time:
                    config.Prefix = TbTimeText.Text ?? "";
                    config.Format = GetSelectedTimeFormat();
                    config.TimePeriodTexts = JoinDateChars(_timePeriodTexts);
                    config.Name = AutoTextEngine.Evaluate(config);
                    break;

                // Start, current and end values are read in the selected base and alphabet.
                // Current defaults to start and end to the largest value that fits the digit
                // count. Unparsable step and repeat text count as 0 and are then raised to 1.
                case AutoTextKind.SerialNumber:
                    int radix = GetSelectedSerialRadix();
                    int digits = ReadSerialDigits();
                    long startValue = ParseSerialValue(TbStartNumber.Text, radix, _customRadixChars, 0);
                    long currentValue = ParseSerialValue(TbCurrentNumber.Text, radix, _customRadixChars, startValue);
                    // Example: decimal with 4 digits and an empty maximum gives 9999; hexadecimal
                    // with 2 digits gives 255.
                    long endValue = ParseSerialEndValue(TbMaxNumber.Text, radix, _customRadixChars, digits, startValue);
                    long.TryParse(TbNumberIncrement.Text, out long step);
                    int.TryParse(TbMarkCount.Text, out int markCount);
                    int.TryParse(TbCurrentMarkCount.Text, out int currentMarkCount);
                    config.Prefix = TbSerialText.Text ?? "";
                    config.StartValue = startValue;
                    config.CurrentValue = currentValue;
                    config.EndValue = endValue;
                    config.Step = step == 0 ? 1 : step;
                    config.Digits = digits;
                    ApplySerialPadding(config);
                    config.Suffix = TbSerialSuffix.Text ?? "";
                    config.RepeatCount = markCount <= 0 ? 1 : markCount;
                    // The current repeat is kept inside the repeat cycle. Example: 3 repeats and a
                    // current value of 5 become 2, and a negative value becomes 0.
                    config.CurrentRepeat = Math.Clamp(currentMarkCount, 0, config.RepeatCount - 1);
                    config.AutoLoop = CbSerialAutoLoop.IsChecked == true;
                    config.Radix = radix;
                    if (IsCustomSerialModeSelected())
                        config.CustomRadixChars = _customRadixChars;
                    config.SNFilters = CbFilterNumbers.IsChecked == true ? ParseFilterLines(TbFilterNumbers.Text) : new List<string>();
                    config.SNResetTimes = GetResetTimes();
                    // The reset mode is derived from the reset times for new configs and for modes
                    // None or Daily: any checked time gives Daily and none gives None. Other saved
                    // modes are preserved on edit.
                    if (!isEdit || config.SNResetMode == SerialNumberResetMode.None
                        || config.SNResetMode == SerialNumberResetMode.Daily)
                    {
                        config.SNResetMode = config.SNResetTimes.Count > 0
                            ? SerialNumberResetMode.Daily
                            : SerialNumberResetMode.None;
                    }
                    if (config.SNResetTimes.Count > 0
                        && (config.SNResetMode == SerialNumberResetMode.Daily
                        || config.SNResetMode == SerialNumberResetMode.SpecificHour))
                    {
                        // The hour of the first checked time is also stored as the reset hour.
                        // Example: 6:30:00 gives 6.
                        config.SNResetHour = config.SNResetTimes[0].Hours;
                    }
                    // The preview name is the engine's evaluation of the finished config, so
                    // Evaluate must run after every field above has been set.
                    config.Name = AutoTextEngine.Evaluate(config);
                    break;

                case AutoTextKind.Keyboard:
                    config.Prefix = TbKeyboardText.Text ?? "";
                    config.KeyboardPrompt = TbKeyboardPrompt.Text ?? Tr.T("AutoText_KeyboardPrompt");
                    config.KeyboardCheckCount = CbKeyboardCheckCount.IsChecked == true;
                    // The fixed count is overwritten only by a positive number. Otherwise the
                    // cloned or default value stays.
                    if (int.TryParse(TbFixedCharCount.Text, out int fixedCount) && fixedCount > 0)
                        config.KeyboardFixedCount = fixedCount;
                    config.KeyboardStartIndex = ParsePositiveInt(TbKeyboardStartIndex.Text, 1);
                    config.KeyboardLength = ParsePositiveInt(TbKeyboardLength.Text, 1);
                    config.KeyboardMode = GetSelectedKeyboardMode();
                    config.RepeatCount = ParsePositiveInt(TbKeyboardRepeatCount.Text, 1);
                    config.Name = Tr.T("AutoText_Kind_Keyboard");
                    break;

                case AutoTextKind.NetworkCommunication:
                    config.Prefix = TbNetworkText.Text ?? "";
                    config.NetworkAddress = TbNetworkAddress.Text ?? "192.168.0.1";
                    config.NetworkPort = int.TryParse(
                        TbNetworkPort.Text,
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out int networkPort)
                        ? networkPort : 0;
                    config.NetworkCommand = TbNetworkCommand.Text ?? "TCP:Give me string";
                    config.NetworkEncodingName = GetSelectedNetworkEncoding();
                    // The Unicode flag is derived from the encoding name rather than kept
                    // separately, so the two stay consistent.
                    config.NetworkUnicode = config.NetworkEncodingName == "UTF-16LE";
                    config.NetworkAppendNewLine = CbNetworkAppendNewLine.IsChecked == true;
                    // Timeout text is clamped to 100..600000 ms, with 3000 used when it cannot be
                    // parsed. See ParseTimeoutMs.
                    config.NetworkTimeoutMs = ParseTimeoutMs(TbNetworkTimeout.Text);
                    config.Name = Tr.T("AutoText_Kind_Network");
                    break;

                case AutoTextKind.SerialCommunication:
                    config.Prefix = TbSerialCommText.Text ?? "";
                    config.SerialPortName = CbSerialPortName.Text ?? "COM1";
                    // The baud rate is replaced only when the text parses. Unparsable text keeps
                    // the cloned or default rate, whereas unparsable data bits become 0.
                    if (int.TryParse(CbSerialBaudRate.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int baudRate))
                        config.SerialBaudRate = baudRate;
                    config.SerialDataBits = int.TryParse(CbSerialDataBits.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int dataBits) ? dataBits : 0;
                    // The stop-bit text is stored as a code: "1.5" becomes 15, "2" becomes 2 and
                    // anything else becomes 1.
                    config.SerialStopBits = ParseSerialStopBits(CbSerialStopBits.Text);
                    config.SerialParity = CbSerialParity.Text ?? "NO";
                    config.SerialCommand = TbSerialCommand.Text ?? "COM:Give me string";
                    config.SerialUnicode = CbSerialUnicode.IsChecked == true;
                    config.SerialTimeoutMs = ParseTimeoutMs(TbSerialTimeout.Text);
                    config.Name = Tr.T("AutoText_Kind_Serial");
                    break;

                case AutoTextKind.File:
                    config.Prefix = TbFileText.Text ?? "";
                    config.FileUseExcel = RbFileExcel.IsChecked == true;
                    string selectedFile = TbFileName.Text ?? "";
                    if (config.FileUseExcel)
                    {
                        config.ExcelFileName = selectedFile;
                        config.ExcelSheetName = TbExcelSheetName.Text ?? "";
                        config.ExcelColumnName = TbExcelFieldName.Text ?? "";
                        // Header use is on unless the box is explicitly unchecked, so an
                        // indeterminate box counts as a header.
                        config.ExcelFirstRowAsHeader = CbExcelFirstRowAsHeader.IsChecked != false;
                        // When an edited Excel source already has a text file name, that name is
                        // kept, so switching back to text later restores it.
                        if (!isEdit || string.IsNullOrWhiteSpace(config.FileName))
                            config.FileName = selectedFile;
                    }
                    else
                    {
                        config.FileName = selectedFile;
                        if (!isEdit)
                        {
                            config.ExcelFileName = "";
                            config.ExcelSheetName = "";
                            config.ExcelColumnName = "";
                        }
                    }
                    config.FileStartLine = ParsePositiveInt(TbFileLine.Text, 1);
                    if (config.FileUseExcel || !isEdit)
                    {
                        // Excel 起始行由可见的起始行控件换算，首行为表头时加 1
                        config.ExcelStartRow = config.FileStartLine
                            + (config.ExcelFirstRowAsHeader != false ? 1 : 0);
                    }
                    if (!isEdit)
                    {
                        config.CurrentValue = config.FileStartLine - 1;
                    }
                    // Zero is rejected as an increment and replaced by 1, but negative steps are
                    // kept.
                    config.FileIncrement = ParseNonZeroInt(TbFileIncrement.Text, 1);
                    config.RepeatCount = ParsePositiveInt(TbFileRepeatCount.Text, 1);
                    config.FileAutoLoop = CbFileAutoReset.IsChecked == true;
                    // Auto-loop and skip-empty settings are written to both the text and the Excel
                    // fields, so either reader sees the same choice.
                    config.ExcelAutoLoop = config.FileAutoLoop;
                    config.FileSkipEmpty = CbFileSkipEmpty.IsChecked == true;
                    config.ExcelSkipEmpty = config.FileSkipEmpty;
                    config.FileReadWholeFile = CbFileReadWholeFile.IsChecked == true;
                    config.Name = Tr.T("AutoText_Kind_File");
                    break;

                case AutoTextKind.SQLDatabase:
                    config.Prefix = TbSqlText.Text ?? "";
                    config.SqlDriver = CbSqlDriver.Text ?? "";
                    config.SqlServer = TbSqlServer.Text ?? "";
                    config.SqlDatabaseFile = TbSqlDatabaseFile.Text ?? "";
                    config.SqlUserId = TbSqlUserId.Text ?? "";
                    config.SqlPassword = PbSqlPassword.Password ?? "";
                    config.SqlCommand = TbSqlCommand.Text ?? "";
                    // As with files, a new SQL source starts one row before the start line, while
                    // an edit keeps its saved row position.
                    config.SqlStartLine = ParsePositiveInt(TbSqlLine.Text, 1);
                    if (!isEdit)
                    {
                        config.CurrentValue = config.SqlStartLine - 1;
                    }
                    config.SqlIncrement = ParseNonZeroInt(TbSqlIncrement.Text, 1);
                    config.RepeatCount = ParsePositiveInt(TbSqlRepeatCount.Text, 1);
                    config.SqlCommandTimeoutSeconds = ParseSqlCommandTimeoutSeconds(
                        TbSqlCommandTimeout.Text);
                    config.SqlAutoLoop = CbSqlAutoReset.IsChecked == true;
                    config.SqlReadWholeFile = CbSqlReadWholeFile.IsChecked == true;
                    config.Name = Tr.T("AutoText_Kind_Sql");
                    break;
            }

            // A source name is restored over any name computed above, even when the kind changed.
            // Generated names therefore stick only to new configs or sources with a blank name.
            if (_sourceConfig != null && !string.IsNullOrWhiteSpace(sourceName))
                config.Name = sourceName;

            return config;
        }

        /// <summary>
        /// Copies every public, readable, writable, non-indexed property by reflection, then
        /// replaces the three collections with new lists. Editing the clone's filters, reset times
        /// or shifts therefore never changes the source. A null source gives a fresh default
        /// config.
        /// </summary>
        internal static AutoTextConfig CloneConfig(AutoTextConfig source)
        {
            if (source == null)
                return new AutoTextConfig();

            var clone = new AutoTextConfig();
            foreach (var property in typeof(AutoTextConfig).GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                if (property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0)
                    property.SetValue(clone, property.GetValue(source));
            }
            clone.SNFilters = source.SNFilters != null ? new List<string>(source.SNFilters) : new List<string>();
            clone.SNResetTimes = source.SNResetTimes != null ? new List<TimeSpan>(source.SNResetTimes) : new List<TimeSpan>();
            // Each shift is rebuilt from only its Name, StartTime and Code.
            clone.SNShifts = source.SNShifts != null ? source.SNShifts.Select(shift => new AutoTextShift
            {
                Name = shift.Name,
                StartTime = shift.StartTime,
                Code = shift.Code
            }).ToList() : new List<AutoTextShift>();
            return clone;
        }

        /// <summary>
        /// True for fixed-text configs flagged to use the current user name, or whose Name and
        /// Prefix both equal one fixed literal.
        /// </summary>
        private static bool IsCurrentUserConfig(AutoTextConfig config)
        {
            return config != null
                && config.Kind == AutoTextKind.FixedText
                && (config.UseCurrentUserName
                    || (config.Name == "管理员" && config.Prefix == "管理员"));
        }

        private void LoadFromConfig(AutoTextConfig config)
        {
            if (config == null)
                return;

            // SelectedKind is set directly as well as through the radio button below. Checking a
            // button that is already checked raises no Checked event, so Type_Checked would not
            // run.
            SelectedKind = config.Kind;
            switch (config.Kind)
            {
                case AutoTextKind.FixedText:
                    // The radio button is checked before the other controls are filled. Its
                    // handler resets option visibility and unchecks hidden options, so doing it
                    // later would wipe the values set below.
                    RbFixedText.IsChecked = true;
                    // 按 Prefix 判断是换行符、当前用户名还是普通文本
                    if (config.Prefix == "\r\n" || config.Prefix == "\n")
                    {
                        CbNewLine.IsChecked = true;
                    }
                    else if (IsCurrentUserConfig(config))
                    {
                        CbUserName.IsChecked = true;
                    }
                    else
                    {
                        TbFixedText.Text = config.Prefix ?? "";
                        TbFixedText.IsEnabled = true;
                    }
                    break;

                case AutoTextKind.SerialNumber:
                    RbSerialNumber.IsChecked = true;
                    TbSerialText.Text = config.Prefix ?? "";
                    // Custom mode takes its alphabet from the config when one is stored and
                    // otherwise keeps the current one. The base follows the alphabet length,
                    // clamped to 2..64.
                    if (config.Radix == 0)
                    {
                        _customRadixChars = string.IsNullOrEmpty(config.CustomRadixChars)
                            ? _customRadixChars : config.CustomRadixChars;
                        _customRadix = Math.Max(2, Math.Min(64, _customRadixChars.Length));
                    }
                    SelectSerialMode(config);
                    // Start and current values are padded to the saved digit count with the first
                    // character of the alphabet. Example: 7 in hexadecimal with 3 digits shows
                    // "007". The maximum is shown unpadded.
                    TbStartNumber.Text = FormatSerialValue(config.StartValue, config.Radix, config.CustomRadixChars,
                        config.Digits, GetRadixChars(config.Radix, config.CustomRadixChars)[0].ToString());
                    TbCurrentNumber.Text = FormatSerialValue(config.CurrentValue, config.Radix, config.CustomRadixChars,
                        config.Digits, GetRadixChars(config.Radix, config.CustomRadixChars)[0].ToString());
                    TbMaxNumber.Text = FormatSerialValue(config.EndValue, config.Radix, config.CustomRadixChars);
                    TbNumberIncrement.Text = config.Step.ToString(CultureInfo.InvariantCulture);
                    TbMarkCount.Text = config.RepeatCount.ToString(CultureInfo.InvariantCulture);
                    TbCurrentMarkCount.Text = config.CurrentRepeat.ToString(CultureInfo.InvariantCulture);
                    // Called after the radio button is checked, so the no-leading-zero box it sets
                    // is visible and is not cleared again by UpdateOptionVisibility.
                    LoadSerialPresentation(config);
                    CbFilterNumbers.IsChecked = config.SNFilters != null && config.SNFilters.Count > 0;
                    // When no filters are saved, the box is pre-filled with a sample entry but
                    // stays disabled and unchecked, so it is not saved unless the user enables it.
                    TbFilterNumbers.Text = config.SNFilters != null && config.SNFilters.Count > 0
                        ? string.Join(Environment.NewLine, config.SNFilters) : "*4";
                    TbFilterNumbers.IsEnabled = CbFilterNumbers.IsChecked == true;
                    LoadResetTimes(config);
                    break;

                case AutoTextKind.Date:
                    RbDate.IsChecked = true;
                    TbDateText.Text = config.Prefix ?? "";
                    // Stored tables are split back into arrays of fixed size. Missing or empty
                    // entries get defaults: digits 0..9 for years and "01".."12" for months.
                    _dateYearChars = SplitDateChars(config.DateCustomYearChars, 10, i => i.ToString(CultureInfo.InvariantCulture));
                    _dateMonthChars = SplitDateChars(config.DateCustomMonthChars, 12, i => (i + 1).ToString("00", CultureInfo.InvariantCulture));
                    TbDateOffset.Text = config.DateOffset.ToString(CultureInfo.InvariantCulture);
                    SelectDateOffsetUnit(config.DateOffsetUnit);
                    SelectDateFormat(config.Format);
                    // Applied after the format is selected, because custom characters are only
                    // offered for the formats IsDateCustomAvailable accepts.
                    CbDateCustom.IsChecked = config.DateUseCustomChars && IsDateCustomAvailable();
                    UpdateDateCustomControls();
                    break;

                case AutoTextKind.Time:
                    RbTime.IsChecked = true;
                    TbTimeText.Text = config.Prefix ?? "";
                    _timePeriodTexts = SplitDateChars(config.TimePeriodTexts, 24, i => i.ToString("00", CultureInfo.InvariantCulture));
                    SelectTimeFormat(config.Format);
                    RefreshTimePeriodList();
                    break;
                case AutoTextKind.NetworkCommunication:
                    RbNetworkComm.IsChecked = true;
                    TbNetworkText.Text = config.Prefix ?? "";
                    TbNetworkAddress.Text = string.IsNullOrWhiteSpace(config.NetworkAddress) ? "192.168.0.1" : config.NetworkAddress;
                    TbNetworkPort.Text = config.NetworkPort > 0
                        ? config.NetworkPort.ToString(CultureInfo.InvariantCulture)
                        : "1000";
                    TbNetworkCommand.Text = string.IsNullOrEmpty(config.NetworkCommand)
                        ? "TCP:Give me string"
                        : config.NetworkCommand;
                    // The engine normalizes the saved encoding name, using the Unicode flag,
                    // before the matching combo item is looked up.
                    SelectNetworkEncoding(AutoTextEngine.NormalizeNetworkEncodingName(
                        config.NetworkEncodingName, config.NetworkUnicode));
                    CbNetworkAppendNewLine.IsChecked = config.NetworkAppendNewLine;
                    TbNetworkTimeout.Text = FormatTimeoutMs(config.NetworkTimeoutMs);
                    break;
                case AutoTextKind.SerialCommunication:
                    RbSerialComm.IsChecked = true;
                    TbSerialCommText.Text = config.Prefix ?? "";
                    CbSerialPortName.Text = string.IsNullOrWhiteSpace(config.SerialPortName) ? "COM1" : config.SerialPortName;
                    CbSerialBaudRate.Text = config.SerialBaudRate > 0
                        ? config.SerialBaudRate.ToString(CultureInfo.InvariantCulture)
                        : "115200";
                    CbSerialDataBits.Text = config.SerialDataBits > 0
                        ? config.SerialDataBits.ToString(CultureInfo.InvariantCulture)
                        : "8";
                    CbSerialStopBits.Text = FormatSerialStopBits(config.SerialStopBits);
                    CbSerialParity.Text = string.IsNullOrWhiteSpace(config.SerialParity) ? "NO" : config.SerialParity;
                    TbSerialCommand.Text = string.IsNullOrEmpty(config.SerialCommand)
                        ? "COM:Give me string"
                        : config.SerialCommand;
                    CbSerialUnicode.IsChecked = config.SerialUnicode;
                    TbSerialTimeout.Text = FormatTimeoutMs(config.SerialTimeoutMs);
                    break;

                case AutoTextKind.File:
                    RbFile.IsChecked = true;
                    TbFileText.Text = config.Prefix ?? "";
                    RbFileExcel.IsChecked = config.FileUseExcel;
                    RbFileTxt.IsChecked = !config.FileUseExcel;
                    // An Excel source shows its Excel file name, or the text file name when that
                    // is empty.
                    TbFileName.Text = config.FileUseExcel
                        ? (string.IsNullOrEmpty(config.ExcelFileName) ? (config.FileName ?? "") : config.ExcelFileName)
                        : (config.FileName ?? "");
                    TbExcelSheetName.Text = config.ExcelSheetName ?? "";
                    TbExcelFieldName.Text = config.ExcelColumnName ?? "";
                    CbExcelFirstRowAsHeader.IsChecked = config.ExcelFirstRowAsHeader;
                    TbFileLine.Text = Math.Max(1, config.FileStartLine).ToString(CultureInfo.InvariantCulture);
                    TbFileIncrement.Text = (config.FileIncrement == 0 ? 1 : config.FileIncrement)
                        .ToString(CultureInfo.InvariantCulture);
                    TbFileRepeatCount.Text = Math.Max(1, config.RepeatCount).ToString(CultureInfo.InvariantCulture);
                    CbFileAutoReset.IsChecked = config.FileAutoLoop;
                    CbFileSkipEmpty.IsChecked = config.FileSkipEmpty || config.ExcelSkipEmpty;
                    CbFileReadWholeFile.IsChecked = config.FileReadWholeFile;
                    // Called explicitly because RbFileExcel may already be in the saved state, and
                    // then no Checked event fires to update the Excel controls.
                    UpdateFileTypeControls();
                    break;

                case AutoTextKind.Keyboard:
                    RbKeyboard.IsChecked = true;
                    TbKeyboardText.Text = config.Prefix ?? "";
                    TbKeyboardPrompt.Text = config.KeyboardPrompt ?? Tr.T("AutoText_KeyboardPrompt");
                    TbFixedCharCount.Text = config.KeyboardFixedCount.ToString();
                    TbKeyboardStartIndex.Text = Math.Max(1, config.KeyboardStartIndex).ToString();
                    TbKeyboardLength.Text = Math.Max(1, config.KeyboardLength).ToString();
                    CbKeyboardCheckCount.IsChecked = config.KeyboardCheckCount;
                    TbKeyboardRepeatCount.Text = Math.Max(1, config.RepeatCount).ToString(CultureInfo.InvariantCulture);
                    SelectKeyboardMode(config.KeyboardMode);
                    break;

                case AutoTextKind.SQLDatabase:
                    RbSQLDatabase.IsChecked = true;
                    TbSqlText.Text = config.Prefix ?? "";
                    // A blank saved driver leaves the driver chosen by PopulateInstalledSqlDrivers
                    // in place.
                    if (!string.IsNullOrWhiteSpace(config.SqlDriver))
                        CbSqlDriver.Text = config.SqlDriver;
                    TbSqlServer.Text = config.SqlServer ?? "";
                    TbSqlDatabaseFile.Text = config.SqlDatabaseFile ?? "";
                    TbSqlUserId.Text = config.SqlUserId ?? "";
                    PbSqlPassword.Password = config.SqlPassword ?? "";
                    TbSqlCommand.Text = config.SqlCommand ?? "";
                    TbSqlLine.Text = Math.Max(1, config.SqlStartLine).ToString(CultureInfo.InvariantCulture);
                    TbSqlIncrement.Text = (config.SqlIncrement == 0 ? 1 : config.SqlIncrement)
                        .ToString(CultureInfo.InvariantCulture);
                    TbSqlRepeatCount.Text = Math.Max(1, config.RepeatCount).ToString(CultureInfo.InvariantCulture);
                    TbSqlCommandTimeout.Text = FormatSqlCommandTimeoutSeconds(
                        config.SqlCommandTimeoutSeconds);
                    CbSqlAutoReset.IsChecked = config.SqlAutoLoop;
                    CbSqlReadWholeFile.IsChecked = config.SqlReadWholeFile;
                    break;
            }
        }

        // ============================================================
        // 序列号位数
        // ============================================================
        private int GetSerialDigits()
        {
            // 按当前值（为空时按起始值）的文本长度确定位数
            string startText = (TbCurrentNumber.Text ?? "").Trim();
            if (startText.Length > 0)
                return startText.TrimStart('-').Length;
            string text = (TbStartNumber.Text ?? "").Trim();
            return text.Length > 0 ? text.TrimStart('-').Length : 0;
        }

        // ============================================================
        // 浏览按钮
        // ============================================================
        private void BtnBrowseFile_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = RbFileExcel.IsChecked == true
                    ? Tr.T("TxtEl_ExcelFileFilter") + " (*.xls;*.xlsx)|*.xls;*.xlsx|" + Tr.T("TxtEl_AllFilesFilter") + " (*.*)|*.*"
                    : Tr.T("TxtEl_TextFileFilter") + " (*.txt)|*.txt|" + Tr.T("TxtEl_AllFilesFilter") + " (*.*)|*.*",
                CheckFileExists = true
            };
            if (!string.IsNullOrWhiteSpace(TbFileName.Text))
            {
                try
                {
                    // Splits the current path into start folder and file name. If the text is not
                    // a valid path and parsing throws, the raw text is used as the file name.
                    dlg.InitialDirectory = System.IO.Path.GetDirectoryName(TbFileName.Text);
                    dlg.FileName = System.IO.Path.GetFileName(TbFileName.Text);
                }
                catch { dlg.FileName = TbFileName.Text; }
            }

            if (dlg.ShowDialog(this) == true)
                TbFileName.Text = dlg.FileName;
        }

        private void BtnBrowseSqlDatabase_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = Tr.T("TxtEl_DatabaseFileFilter")
                    + " (*.mdb;*.accdb;*.db;*.sqlite;*.csv;*.txt)"
                    + "|*.mdb;*.accdb;*.db;*.sqlite;*.csv;*.txt|"
                    + Tr.T("TxtEl_AllFilesFilter") + " (*.*)|*.*",
                CheckFileExists = true
            };
            if (!string.IsNullOrWhiteSpace(TbSqlDatabaseFile.Text))
            {
                try
                {
                    dlg.InitialDirectory = System.IO.Path.GetDirectoryName(TbSqlDatabaseFile.Text);
                    dlg.FileName = System.IO.Path.GetFileName(TbSqlDatabaseFile.Text);
                }
                catch { dlg.FileName = TbSqlDatabaseFile.Text; }
            }
            if (dlg.ShowDialog(this) == true)
                TbSqlDatabaseFile.Text = dlg.FileName;
        }

        /// <summary>
        /// Shows the Excel sheet, column and header controls only when the Excel source type is
        /// checked.
        /// </summary>
        private void FileType_Checked(object sender, RoutedEventArgs e)
        {
            UpdateFileTypeControls();
        }

        private void UpdateFileTypeControls()
        {
            // Returns until every control it changes exists, since the handler can fire while the
            // markup is still loading.
            if (TxtExcelSheetNameLabel == null || TbExcelSheetName == null
                || TxtExcelFieldNameLabel == null || TbExcelFieldName == null
                || CbExcelFirstRowAsHeader == null || CbFileReadWholeFile == null)
            {
                return;
            }

            bool isExcel = RbFileExcel?.IsChecked == true;
            TxtExcelSheetNameLabel.Visibility = isExcel ? Visibility.Visible : Visibility.Collapsed;
            TbExcelSheetName.Visibility = isExcel ? Visibility.Visible : Visibility.Collapsed;
            TxtExcelFieldNameLabel.Visibility = isExcel ? Visibility.Visible : Visibility.Collapsed;
            TbExcelFieldName.Visibility = isExcel ? Visibility.Visible : Visibility.Collapsed;
            CbExcelFirstRowAsHeader.Visibility = isExcel ? Visibility.Visible : Visibility.Collapsed;
            CbFileReadWholeFile.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Parsed values below 1 are raised to 1, and the fallback is used only when the text is
        /// not an integer. Example: "0" gives 1 and "abc" gives the fallback.
        /// </summary>
        private static int ParsePositiveInt(string text, int fallback)
        {
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
                ? Math.Max(1, value) : fallback;
        }

        /// <summary>
        /// Accepts any non-zero integer, including a negative one. Zero and text that cannot be
        /// parsed give the fallback.
        /// </summary>
        private static int ParseNonZeroInt(string text, int fallback)
        {
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) && value != 0
                ? value : fallback;
        }

        /// <summary>
        /// Refills the driver list from the installed ODBC drivers. A typed name that is still
        /// installed is kept. Otherwise a driver whose name contains both "ODBC Driver" and "SQL
        /// Server" is preferred, then any "SQL Server" driver, then the first driver, then an empty
        /// name.
        /// </summary>
        private void PopulateInstalledSqlDrivers()
        {
            if (CbSqlDriver == null)
                return;

            string current = CbSqlDriver.Text;
            var drivers = AutoTextEngine.GetInstalledOdbcDriverNames();
            CbSqlDriver.Items.Clear();
            foreach (var driver in drivers)
                CbSqlDriver.Items.Add(driver);

            if (!string.IsNullOrWhiteSpace(current)
                && drivers.Contains(current, StringComparer.OrdinalIgnoreCase))
            {
                CbSqlDriver.Text = current;
                return;
            }

            string preferred = drivers.FirstOrDefault(driver =>
                driver.Contains("ODBC Driver", StringComparison.OrdinalIgnoreCase)
                && driver.Contains("SQL Server", StringComparison.OrdinalIgnoreCase))
                ?? drivers.FirstOrDefault(driver =>
                    driver.Contains("SQL Server", StringComparison.OrdinalIgnoreCase))
                ?? drivers.FirstOrDefault()
                ?? "";
            CbSqlDriver.Text = preferred;
        }

        /// <summary>
        /// Uses the selected item's text, or the typed text when nothing is selected, and
        /// normalizes it with the Unicode flag off.
        /// </summary>
        private string GetSelectedNetworkEncoding()
        {
            var item = CbNetworkEncoding.SelectedItem as ComboBoxItem;
            return AutoTextEngine.NormalizeNetworkEncodingName(
                item?.Content?.ToString() ?? CbNetworkEncoding.Text,
                false);
        }

        /// <summary>
        /// Matching ignores case. A name that no item has selects the first entry.
        /// </summary>
        private void SelectNetworkEncoding(string encodingName)
        {
            foreach (var item in CbNetworkEncoding.Items)
            {
                if (item is ComboBoxItem comboItem
                    && string.Equals(
                        comboItem.Content?.ToString(),
                        encodingName,
                        StringComparison.OrdinalIgnoreCase))
                {
                    CbNetworkEncoding.SelectedItem = comboItem;
                    return;
                }
            }
            CbNetworkEncoding.SelectedIndex = 0;
        }

        private async void BtnTestNetwork_Click(object sender, RoutedEventArgs e)
        {
            await TestExternalSourceAsync(AutoTextKind.NetworkCommunication, BtnTestNetwork);
        }

        private async void BtnTestSql_Click(object sender, RoutedEventArgs e)
        {
            await TestExternalSourceAsync(AutoTextKind.SQLDatabase, BtnTestSql);
        }

        /// <summary>
        /// Builds a config from the current controls but forces the tested kind. It prepares the
        /// source on a worker thread so the window stays responsive, then evaluates it and shows
        /// the result or the error. The button is disabled for the whole test and re-enabled in
        /// finally.
        /// </summary>
        private async Task TestExternalSourceAsync(
            AutoTextKind kind,
            Button button)
        {
            var config = CreateConfig();
            config.Kind = kind;
            button.IsEnabled = false;
            try
            {
                await System.Threading.Tasks.Task.Run(() =>
                    AutoTextEngine.PrepareForMarking(config));
                string result = AutoTextEngine.Evaluate(config);
                MessageBox.Show(
                    this,
                    string.IsNullOrEmpty(result)
                        ? Tr.T("AutoText_TestEmptySuccess")
                        : Tr.F("AutoText_TestSuccess", result),
                    Tr.T("AutoText_TestTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    OperatorErrorText.Format(ex),
                    Tr.T("AutoText_TestFailedTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        /// <summary>
        /// Example: "50" becomes 100, "900000" becomes 600000, and empty text becomes 3000.
        /// </summary>
        private static int ParseTimeoutMs(string text)
        {
            return int.TryParse(
                text,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out int timeoutMs)
                ? Math.Clamp(timeoutMs, 100, 600000)
                : 3000;
        }

        /// <summary>
        /// Turns a saved value into box text with the same 100..600000 range, showing 3000 when the
        /// value is zero or negative.
        /// </summary>
        private static string FormatTimeoutMs(int timeoutMs)
        {
            if (timeoutMs <= 0)
                timeoutMs = 3000;
            return Math.Clamp(timeoutMs, 100, 600000)
                .ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Seconds are clamped to 1..600, with 30 used when the text cannot be parsed. Example: "0"
        /// becomes 1.
        /// </summary>
        private static int ParseSqlCommandTimeoutSeconds(string text)
        {
            return int.TryParse(
                text,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out int seconds)
                ? Math.Clamp(seconds, 1, 600)
                : 30;
        }

        private static string FormatSqlCommandTimeoutSeconds(int timeoutSeconds)
        {
            if (timeoutSeconds <= 0)
                timeoutSeconds = 30;
            return Math.Clamp(timeoutSeconds, 1, 600)
                .ToString(CultureInfo.InvariantCulture);
        }
        // 解析当前选中的日期格式
        private string GetSelectedDateFormat()
        {
            // A blank custom format falls back to "yyyy". Built-in choices use the format stored
            // in the radio button's Tag.
            if (RbDateCustomFormat?.IsChecked == true)
                return string.IsNullOrWhiteSpace(TbDateCustomFormat?.Text) ? "yyyy" : TbDateCustomFormat.Text;
            foreach (RadioButton rb in GetDateFormatRadios())
            {
                if (rb.IsChecked == true)
                    return rb.Tag?.ToString() ?? "yyyy";
            }
            return "yyyy";
        }

        // 读取日期偏移量（单位由偏移单位下拉框决定）
        private int GetDateOffset()
        {
            return int.TryParse(TbDateOffset.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : 0;
        }

        private DateOffsetUnit GetSelectedDateOffsetUnit()
        {
            // The unit follows the combo box position: 1 is weeks, 2 is months, and anything else,
            // including no selection, is days.
            switch (CbDateOffsetUnit.SelectedIndex)
            {
                case 1: return DateOffsetUnit.Week;
                case 2: return DateOffsetUnit.Month;
                default: return DateOffsetUnit.Day;
            }
        }

        private void SelectDateOffsetUnit(DateOffsetUnit unit)
        {
            CbDateOffsetUnit.SelectedIndex = unit == DateOffsetUnit.Week ? 1
                : unit == DateOffsetUnit.Month ? 2 : 0;
        }

        // 解析串口「停止位」下拉框
        private static int ParseSerialStopBits(string text)
        {
            // The only half value, "1.5", is stored as 15, so it round-trips through
            // FormatSerialStopBits. Unknown text becomes 1.
            text = (text ?? "").Trim();
            switch (text)
            {
                case "1.5": return 15;
                case "2": return 2;
                default: return 1;
            }
        }

        private static string FormatSerialStopBits(int value)
        {
            switch (value)
            {
                case 2: return "2";
                case 15: return "1.5";
                default: return "1";
            }
        }

        // 根据已保存的格式选择日期格式单选框
        private void SelectDateFormat(string format)
        {
            // Checks the built-in radio button whose Tag matches the saved format exactly. A
            // format with no matching Tag goes into the custom box with the custom button checked.
            format = string.IsNullOrWhiteSpace(format) ? "yyyy" : format;
            foreach (RadioButton rb in GetDateFormatRadios())
            {
                if (rb == RbDateCustomFormat)
                    continue;
                if (string.Equals(rb.Tag?.ToString(), format, StringComparison.Ordinal))
                {
                    rb.IsChecked = true;
                    UpdateDateCustomControls();
                    return;
                }
            }

            TbDateCustomFormat.Text = format;
            RbDateCustomFormat.IsChecked = true;
            UpdateDateCustomControls();
        }

        private IEnumerable<RadioButton> GetDateFormatRadios()
        {
            yield return RbDateYear4;
            yield return RbDateYear2;
            yield return RbDateMonth;
            yield return RbDateDay;
            yield return RbDateYearDay;
            yield return RbDateWeekday;
            yield return RbDateWeek;
            yield return RbDateCustomFormat;
        }

        private void ClearDateFormatRadios()
        {
            foreach (RadioButton rb in GetDateFormatRadios())
                rb.IsChecked = false;
        }

        private bool HasCheckedDateFormatRadio()
        {
            return GetDateFormatRadios().Any(r => r.IsChecked == true);
        }

        private void TimeFormat_Checked(object sender, RoutedEventArgs e)
        {
            RefreshTimePeriodList();
        }

        private string GetSelectedTimeFormat()
        {
            if (RbTimeCustomFormat?.IsChecked == true)
                return string.IsNullOrWhiteSpace(TbTimeCustomFormat?.Text) ? "HH" : TbTimeCustomFormat.Text;
            foreach (RadioButton rb in GetTimeFormatRadios())
            {
                if (rb.IsChecked == true)
                    return rb.Tag?.ToString() ?? "HH";
            }
            return "HH";
        }

        private void SelectTimeFormat(string format)
        {
            format = string.IsNullOrWhiteSpace(format) ? "HH" : format;
            foreach (RadioButton rb in GetTimeFormatRadios())
            {
                if (rb == RbTimeCustomFormat)
                    continue;
                if (string.Equals(rb.Tag?.ToString(), format, StringComparison.Ordinal))
                {
                    rb.IsChecked = true;
                    RefreshTimePeriodList();
                    return;
                }
            }

            TbTimeCustomFormat.Text = format;
            RbTimeCustomFormat.IsChecked = true;
            RefreshTimePeriodList();
        }

        private IEnumerable<RadioButton> GetTimeFormatRadios()
        {
            yield return RbTimeHour24;
            yield return RbTimeHour12;
            yield return RbTimeMinute;
            yield return RbTimeSecond;
            yield return RbTimePeriod;
            yield return RbTimeCustomFormat;
        }

        /// <summary>
        /// Lists one entry per hour, such as "07:00-07:59=07", only while the period format is
        /// selected. The current hour is then selected, which is the index EditSelectedTimePeriod
        /// edits.
        /// </summary>
        private void RefreshTimePeriodList()
        {
            if (LbTimePeriods == null)
                return;

            bool visible = RbTimePeriod?.IsChecked == true;
            LbTimePeriods.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (BtnEditTimePeriod != null)
                BtnEditTimePeriod.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            // The list is cleared even when hidden, so its positions always match the array when
            // it is shown.
            LbTimePeriods.Items.Clear();
            if (!visible)
                return;

            for (int i = 0; i < _timePeriodTexts.Length; i++)
                LbTimePeriods.Items.Add($"{i:00}:00-{i:00}:59={_timePeriodTexts[i]}");
            LbTimePeriods.SelectedIndex = Math.Clamp(DateTime.Now.Hour, 0, _timePeriodTexts.Length - 1);
        }

        private void LbTimePeriods_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            EditSelectedTimePeriod();
        }

        private void BtnEditTimePeriod_Click(object sender, RoutedEventArgs e)
        {
            EditSelectedTimePeriod();
        }

        private void EditSelectedTimePeriod()
        {
            // List positions equal array indexes because RefreshTimePeriodList builds the list in
            // array order.
            int index = LbTimePeriods.SelectedIndex;
            if (index < 0)
                return;

            var dlg = new SimpleInputDialog(
                Tr.T("TxtEl_CustomTimePeriodTitle"),
                string.Format(Tr.T("TxtEl_EnterDisplayTextFormat"), $"{index:00}:00-{index:00}:59"),
                _timePeriodTexts[index])
            {
                Owner = this
            };
            if (dlg.ShowDialog() == true)
            {
                // The array is changed in place and the list is rebuilt, so the new text shows and
                // is saved by the next CreateConfig.
                _timePeriodTexts[index] = dlg.InputText ?? "";
                RefreshTimePeriodList();
            }
        }

        /// <summary>
        /// Custom characters apply only to the four-digit year and month formats.
        /// </summary>
        private bool IsDateCustomAvailable()
        {
            return RbDateYear4?.IsChecked == true || RbDateMonth?.IsChecked == true;
        }

        /// <summary>
        /// Hides the custom-characters box for other formats and unchecks it there, so no hidden
        /// choice reaches CreateConfig. It then rebuilds the list.
        /// </summary>
        private void UpdateDateCustomControls()
        {
            if (CbDateCustom == null || LbDateCustomChars == null)
                return;

            bool available = IsDateCustomAvailable();
            CbDateCustom.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
            if (!available)
                CbDateCustom.IsChecked = false;

            RefreshDateCustomList();
        }

        private void RefreshDateCustomList()
        {
            if (LbDateCustomChars == null)
                return;

            bool visible = CbDateCustom?.IsChecked == true && IsDateCustomAvailable();
            LbDateCustomChars.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (BtnEditDateCustom != null)
                BtnEditDateCustom.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

            LbDateCustomChars.Items.Clear();
            if (!visible)
                return;

            // Month format lists the 12 month texts, for example "Month 3=03". Otherwise it lists
            // the 10 per-digit year texts, for example "5=5".
            if (RbDateMonth.IsChecked == true)
            {
                for (int i = 0; i < _dateMonthChars.Length; i++)
                    LbDateCustomChars.Items.Add($"Month {i + 1}={_dateMonthChars[i]}");
            }
            else
            {
                for (int i = 0; i < _dateYearChars.Length; i++)
                    LbDateCustomChars.Items.Add($"{i}={_dateYearChars[i]}");
            }
            LbDateCustomChars.SelectedIndex = 0;
        }

        private void LbDateCustomChars_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            EditSelectedDateCustomChar();
        }

        private void BtnEditDateCustom_Click(object sender, RoutedEventArgs e)
        {
            EditSelectedDateCustomChar();
        }

        private void EditSelectedDateCustomChar()
        {
            int index = LbDateCustomChars.SelectedIndex;
            if (index < 0)
                return;

            // Month mode is read again here, so the array edited matches the list built by
            // RefreshDateCustomList.
            bool isMonth = RbDateMonth.IsChecked == true;
            string current = isMonth ? _dateMonthChars[index] : _dateYearChars[index];
            string prompt = isMonth
                ? string.Format(Tr.T("TxtEl_EnterDisplayCharMonthFormat"), index + 1)
                : string.Format(Tr.T("TxtEl_EnterDisplayCharNumberFormat"), index);
            var dlg = new SimpleInputDialog(Tr.T("TxtEl_CustomDateCharTitle"), prompt, current)
            {
                Owner = this
            };
            if (dlg.ShowDialog() == true)
            {
                string value = dlg.InputText ?? "";
                if (isMonth)
                    _dateMonthChars[index] = value;
                else
                    _dateYearChars[index] = value;
                RefreshDateCustomList();
            }
        }

        /// <summary>
        /// Joins entries with "|" and writes null entries as empty text. SplitDateChars reverses
        /// the join.
        /// </summary>
        private static string JoinDateChars(IEnumerable<string> chars)
        {
            return string.Join("|", chars.Select(s => s ?? ""));
        }

        /// <summary>
        /// Splits on "|" and trims each entry. Short input is padded and empty entries are replaced
        /// with fallback(i), and extra entries are dropped. Example: "A|B" with count 10 and digit
        /// fallbacks gives A, B, 2, 3, 4, 5, 6, 7, 8, 9.
        /// </summary>
        private static string[] SplitDateChars(string chars, int count, Func<int, string> fallback)
        {
            var list = (chars ?? "").Split('|').Select(s => s.Trim()).ToList();
            while (list.Count < count)
                list.Add(fallback(list.Count));
            for (int i = 0; i < list.Count; i++)
            {
                if (string.IsNullOrEmpty(list[i]))
                    list[i] = fallback(i);
            }
            if (list.Count > count)
                list.RemoveRange(count, list.Count - count);
            return list.ToArray();
        }

        /// <summary>
        /// Entries may be separated by new lines, commas or semicolons in ASCII or full-width form.
        /// Blank entries and repeats are removed and the first-seen order is kept.
        /// </summary>
        private static List<string> ParseFilterLines(string text)
        {
            return (text ?? "").Split(new[] { '\r', '\n', ',', ';', '；', '，' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim()).Where(s => s.Length > 0).Distinct().ToList();
        }

        /// <summary>
        /// Parses the maximum in the given base. When it is empty, the largest value that fits the
        /// digit count is used, and when the digit count is 0 the start value is used. If
        /// base^digits would exceed long.MaxValue, long.MaxValue is returned.
        /// </summary>
        private long ParseSerialEndValue(string text, int radix, string customChars, int digits, long startValue)
        {
            if (!string.IsNullOrWhiteSpace(text))
                return ParseSerialValue(text, radix, customChars, startValue);
            if (digits <= 0)
                return startValue;

            long count = 1;
            int baseNumber = GetBaseNumber(radix, customChars);
            for (int i = 0; i < digits; i++)
            {
                if (count > long.MaxValue / baseNumber)
                    return long.MaxValue;
                count *= baseNumber;
            }
            return count - 1;
        }

        /// <summary>
        /// Decimal text goes through long.TryParse first. Otherwise each character is looked up in
        /// the radix alphabet, trying its upper-case form if not found. Example: hexadecimal "1f"
        /// gives 1×16+15 = 31. An unknown character or overflow returns the fallback, and a leading
        /// '-' negates the result.
        /// </summary>
        private static long ParseSerialValue(string text, int radix, string customChars, long fallback)
        {
            text = (text ?? "").Trim();
            if (text.Length == 0)
                return fallback;
            if (radix == 10 && long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long decimalValue))
                return decimalValue;

            bool negative = text.StartsWith("-", StringComparison.Ordinal);
            if (negative)
                text = text.Substring(1);
            string chars = GetRadixChars(radix, customChars);
            long result = 0;
            foreach (char ch in text)
            {
                int digit = chars.IndexOf(ch);
                if (digit < 0) digit = chars.IndexOf(char.ToUpperInvariant(ch));
                if (digit < 0)
                    return fallback;
                // Stops before result×base+digit could exceed long.MaxValue.
                if (result > (long.MaxValue - digit) / chars.Length)
                    return fallback;
                result = result * chars.Length + digit;
            }
            return negative ? -result : result;
        }

        private static int GetBaseNumber(int radix, string customChars)
        {
            return GetRadixChars(radix, customChars).Length;
        }

        /// <summary>
        /// Radix 0 is the custom alphabet, or decimal digits when none is set. 8 and 16 use the
        /// standard digits, and any other value gives decimal.
        /// </summary>
        private static string GetRadixChars(int radix, string customChars)
        {
            switch (radix)
            {
                case 0:
                    return string.IsNullOrEmpty(customChars) ? "0123456789" : customChars;
                case 16:
                    return "0123456789ABCDEF";
                case 8:
                    return "01234567";
                default:
                    return "0123456789";
            }
        }

        /// <summary>
        /// Converts a value to text in the given base by repeated division on an unsigned
        /// magnitude. It then left-pads to minimumDigits with the first padding character, or with
        /// the alphabet's first character when that character is not a digit of the alphabet. Any
        /// minus sign comes before the padding. Example: −5 in decimal with 3 digits gives "-005".
        /// </summary>
        internal static string FormatSerialValue(long value, int radix, string customChars, int minimumDigits = 0,
            string paddingChar = "0")
        {
            string chars = GetRadixChars(radix, customChars);
            bool negative = value < 0;
            // Negation goes through value+1 and the unchecked cast, so long.MinValue becomes 2^63
            // instead of overflowing.
            ulong magnitude = negative ? unchecked((ulong)(-(value + 1) + 1)) : (ulong)value;
            var result = new StringBuilder();
            do
            {
                result.Insert(0, chars[(int)(magnitude % (ulong)chars.Length)]);
                magnitude /= (ulong)chars.Length;
            }
            while (magnitude > 0);

            char padding = string.IsNullOrEmpty(paddingChar) ? '0' : paddingChar[0];
            if (chars.IndexOf(padding) < 0)
                padding = chars[0];
            if (minimumDigits > result.Length)
                result.Insert(0, new string(padding, minimumDigits - result.Length));
            if (negative)
                result.Insert(0, '-');
            return result.ToString();
        }

        /// <summary>
        /// Collects the checked reset times in row order, without duplicates. See AddResetTime.
        /// </summary>
        private List<TimeSpan> GetResetTimes()
        {
            var result = new List<TimeSpan>();
            AddResetTime(result, CbReset1, TbReset1);
            AddResetTime(result, CbReset2, TbReset2);
            AddResetTime(result, CbReset3, TbReset3);
            return result;
        }

        /// <summary>
        /// Adds a checked row's time if its text parses. Negative times become 00:00:00, times of a
        /// day or more become 23:59:59, and a time already in the list is skipped.
        /// </summary>
        private static void AddResetTime(List<TimeSpan> result, CheckBox checkBox, TextBox textBox)
        {
            if (checkBox?.IsChecked != true || textBox == null)
                return;
            if (TimeSpan.TryParse(textBox.Text, out TimeSpan time))
            {
                if (time < TimeSpan.Zero) time = TimeSpan.Zero;
                if (time >= TimeSpan.FromDays(1)) time = new TimeSpan(23, 59, 59);
                if (!result.Contains(time)) result.Add(time);
            }
        }

        private void LoadResetTimes(AutoTextConfig config)
        {
            CbReset1.IsChecked = false;
            CbReset2.IsChecked = false;
            CbReset3.IsChecked = false;
            TbReset1.Text = "0:00:00";
            TbReset2.Text = "0:00:00";
            TbReset3.Text = "0:00:00";

            // A config with no saved times but a reset mode other than None shows its reset hour,
            // clamped to 0..23, in the first row.
            var times = config.SNResetTimes != null ? new List<TimeSpan>(config.SNResetTimes) : new List<TimeSpan>();
            if (times.Count == 0 && config.SNResetMode != SerialNumberResetMode.None)
                times.Add(TimeSpan.FromHours(Math.Clamp(config.SNResetHour, 0, 23)));
            SetResetTime(CbReset1, TbReset1, times.ElementAtOrDefault(0), times.Count > 0);
            SetResetTime(CbReset2, TbReset2, times.ElementAtOrDefault(1), times.Count > 1);
            SetResetTime(CbReset3, TbReset3, times.ElementAtOrDefault(2), times.Count > 2);
        }

        /// <summary>
        /// Only enabled rows get the saved time. The other rows keep the "0:00:00" written by
        /// LoadResetTimes.
        /// </summary>
        private static void SetResetTime(CheckBox checkBox, TextBox textBox, TimeSpan time, bool enabled)
        {
            checkBox.IsChecked = enabled;
            if (enabled)
                textBox.Text = time.ToString(@"h\:mm\:ss");
        }

        /// <summary>
        /// The base comes from comparing the selected item's text with localized labels: octal 8,
        /// hexadecimal 16, custom 0. No selection or any other label gives 10.
        /// </summary>
        private int GetSelectedSerialRadix()
        {
            if (CbMode?.SelectedItem is not ComboBoxItem item)
                return 10;

            string mode = item.Content?.ToString();
            if (mode == Tr.T("TextElement_Octal")) return 8;
            if (mode == Tr.T("TextElement_Hexadecimal")) return 16;
            if (mode == Tr.T("AutoText_PresetCustom")) return 0;
            return 10;
        }

        private bool IsCustomSerialModeSelected()
        {
            return (CbMode?.SelectedItem as ComboBoxItem) != null
                && string.Equals(
                    ((ComboBoxItem)CbMode.SelectedItem).Content?.ToString(),
                    Tr.T("AutoText_PresetCustom"),
                    StringComparison.Ordinal);
        }

        /// <summary>
        /// Selects the combo item whose text equals the localized label for the saved base. If no
        /// item matches, the selection is left as it is.
        /// </summary>
        private void SelectSerialMode(AutoTextConfig config)
        {
            string target = config.Radix == 0
                ? Tr.T("AutoText_PresetCustom")
                : config.Radix == 8
                ? Tr.T("TextElement_Octal") : config.Radix == 16 ? Tr.T("TextElement_Hexadecimal") : Tr.T("TextElement_Decimal");
            foreach (var item in CbMode.Items)
            {
                if (item is ComboBoxItem comboItem
                    && string.Equals(comboItem.Content?.ToString(), target, StringComparison.Ordinal))
                {
                    CbMode.SelectedItem = comboItem;
                    return;
                }
            }
        }

        private void CbKeyboardMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (KeyboardFixedCountPanel == null || KeyboardValidTextPanel == null)
                return;
            var mode = GetSelectedKeyboardMode();
            KeyboardFixedCountPanel.Visibility = mode == KeyboardInputMode.FixedCount ? Visibility.Visible : Visibility.Collapsed;
            KeyboardValidTextPanel.Visibility = mode == KeyboardInputMode.ValidText ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Maps the combo box position to a mode: 1 is fixed count, 2 is valid text, and anything
        /// else or no selection is None.
        /// </summary>
        private KeyboardInputMode GetSelectedKeyboardMode()
        {
            switch (CbKeyboardMode?.SelectedIndex)
            {
                case 1: return KeyboardInputMode.FixedCount;
                case 2: return KeyboardInputMode.ValidText;
                default: return KeyboardInputMode.None;
            }
        }

        private void SelectKeyboardMode(KeyboardInputMode mode)
        {
            if (CbKeyboardMode == null)
                return;
            CbKeyboardMode.SelectedIndex = mode == KeyboardInputMode.FixedCount ? 1
                : mode == KeyboardInputMode.ValidText ? 2 : 0;
        }

        /// <summary>
        /// The application's signed-in user name takes priority, and the operating-system account
        /// name is used when it is blank.
        /// </summary>
        private static string GetCurrentUserName()
        {
            if (!string.IsNullOrWhiteSpace(UserAccessRuntime.CurrentUserName))
                return UserAccessRuntime.CurrentUserName;
            return Environment.UserName;
        }

        // ============================================================
        // 向上 / 向下按鈕
        // ============================================================
        private void ResetTime1_Up(object sender, RoutedEventArgs e)
        {
            AdjustResetTime(TbReset1, 1);
        }

        private void ResetTime1_Down(object sender, RoutedEventArgs e)
        {
            AdjustResetTime(TbReset1, -1);
        }

        private void ResetTime2_Up(object sender, RoutedEventArgs e)
        {
            AdjustResetTime(TbReset2, 1);
        }

        private void ResetTime2_Down(object sender, RoutedEventArgs e)
        {
            AdjustResetTime(TbReset2, -1);
        }

        private void ResetTime3_Up(object sender, RoutedEventArgs e)
        {
            AdjustResetTime(TbReset3, 1);
        }

        private void ResetTime3_Down(object sender, RoutedEventArgs e)
        {
            AdjustResetTime(TbReset3, -1);
        }

        private void DateOffset_Up(object sender, RoutedEventArgs e)
        {
            StepDateOffset(1);
        }

        private void DateOffset_Down(object sender, RoutedEventArgs e)
        {
            StepDateOffset(-1);
        }

        // 每次调整 1，单位由偏移单位下拉框决定
        private void StepDateOffset(int delta)
        {
            // Text that is not an integer counts as 0, so a step from such text gives 1 or −1.
            int current = GetDateOffset();
            TbDateOffset.Text = (current + delta).ToString(CultureInfo.InvariantCulture);
        }

        // 每次前 / 后向按钮调整 1 小时
        private void AdjustResetTime(TextBox tb, int hourDelta)
        {
            // Text that does not parse as a time is left unchanged. A valid time is moved by the
            // delta and written back as h:mm:ss.
            if (tb == null)
                return;
            if (TimeSpan.TryParse(tb.Text, out TimeSpan t))
            {
                t = t.Add(TimeSpan.FromHours(hourDelta));

                // 限制在 00:00:00 ~ 23:59:59 范围内
                if (t.TotalHours < 0)
                    t = TimeSpan.Zero;
                // Example: 23:30:00 plus one hour becomes 23:59:59 instead of wrapping, and
                // 0:30:00 minus one hour becomes 0:00:00.
                if (t.TotalHours >= 24)
                    t = new TimeSpan(23, 59, 59);

                tb.Text = t.ToString(@"h\:mm\:ss");
            }
        }
    }
}
