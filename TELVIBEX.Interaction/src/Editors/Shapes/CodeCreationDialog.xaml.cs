/*
 * Runs a modal dialog that configures a new QR code or barcode before it is created. The
 * constructor builds a temporary code object with a default size and format and listens to it and
 * to the current workspace. It binds the window to itself, so the XAML edits the temporary object
 * through unit-converting properties. Changing the format applies format-specific defaults and
 * refreshes the description. On OK the content is checked and defaults are applied once more, and
 * a barcode set to a DataMatrix format is rebuilt as a QrCode carrying its settings; TempCode then
 * holds the result for the caller.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Occt;
using static TELVIBEX.Resources.Localization.Tr;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    public partial class CodeCreationDialog : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Captured once in the constructor and not replaced if the context later switches
        /// workspace.
        /// </summary>
        private Workspace? _TargetWorkspace;

        /// <summary>
        /// Replaced on OK when a DataMatrix barcode is rebuilt as a QrCode, so a caller reading it
        /// after the dialog closes sees the rebuilt object.
        /// </summary>
        public CodeBase TempCode { get; private set; } // 创建一个临时实例用于UI绑定

        // 计算描述属性
        public string FormatDescription =>
            TempCode.Format == BarcodeFormat.UserDefine
            ? TELVIBEX.Resources.Localization.Tr.T("Code_DescUserDefine")
            : GetDescription(TempCode.Format);

        /// <summary>
        /// Chosen by runtime type, so it follows whether TempCode is a QrCode.
        /// </summary>
        public string ModeName => TempCode is QrCode ? TELVIBEX.Resources.Localization.Tr.T("Code_ModeQrCode") : TELVIBEX.Resources.Localization.Tr.T("Code_ModeBarcode");

        // 核心：动态单位标签
        public string LengthUnitLabel =>
            _TargetWorkspace?.RulerUnit == Workspace.RulerUnits.Inches ? TELVIBEX.Resources.Localization.Tr.T("Common_Inch") : TELVIBEX.Resources.Localization.Tr.T("Common_Millimeter");

        //这里是给 XAML 透传用的。
        public double CodeWidthDisplay
        {
            // Width and height are stored in millimetres; with no workspace they are shown
            // unconverted.
            get => _ToDisplayUnits(TempCode?.CodeWidth ?? 0);
            set
            {
                if (TempCode != null)
                {
                    double mmVal = _FromDisplayUnits(value);
                    // Writes only when the change exceeds 1e-10 mm, so echoing the displayed value
                    // back does not set the property again.
                    if (Math.Abs(TempCode.CodeWidth - mmVal) > 0.0000000001) TempCode.CodeWidth = mmVal;
                }
            }
        }

        public double CodeHeightDisplay
        {
            get => _ToDisplayUnits(TempCode?.CodeHeight ?? 0);
            set
            {
                if (TempCode != null)
                {
                    double mmVal = _FromDisplayUnits(value);
                    if (Math.Abs(TempCode.CodeHeight - mmVal) > 0.0000000001) TempCode.CodeHeight = mmVal;
                }
            }
        }

        /// <summary>
        /// Formats offered while TempCode is a QrCode.
        /// </summary>
        private static readonly List<BarcodeFormat> _TwoDFormats = new()
{
    BarcodeFormat.QRCode,
    BarcodeFormat.QRCodeModelA,
    BarcodeFormat.DataMatrixEcc200,
    BarcodeFormat.DataMatrixEcc000_140,
    BarcodeFormat.UserDefine,
    BarcodeFormat.Pdf417,
    BarcodeFormat.Pdf417Truncated,
    BarcodeFormat.MicroPdf417,
    BarcodeFormat.MicroQRCode,
    BarcodeFormat.MaxiCode
};

        /// <summary>
        /// Formats offered while TempCode is not a QrCode.
        /// </summary>
        private static readonly List<BarcodeFormat> _OneDFormats = new()
{
    BarcodeFormat.Code128,
    BarcodeFormat.DataMatrixEcc200,
    BarcodeFormat.DataMatrixEcc000_140,
    BarcodeFormat.GS1_128,
    BarcodeFormat.UPCDataBlock,
    BarcodeFormat.EAN13,
    BarcodeFormat.UPCA,
    BarcodeFormat.Code25,
    BarcodeFormat.CodaBar,
    BarcodeFormat.FIM,
    BarcodeFormat.Code128B,
    BarcodeFormat.Code128C,
    BarcodeFormat.Matrix2Of5,
    BarcodeFormat.Code11,
    BarcodeFormat.Code49,
    BarcodeFormat.Code93,
    BarcodeFormat.DPLEIT,
    BarcodeFormat.DPIdentCode,
    BarcodeFormat.RMQRCode
};

        // 动态返回过滤后的列表
        public IEnumerable<BarcodeFormat> FilteredFormats =>
            TempCode == null ? _TwoDFormats :
            TempCode is QrCode ? _TwoDFormats : _OneDFormats;

        // 确保在构造函数中订阅事件
        public CodeCreationDialog(bool isQrCode)
        {
            // InitializeComponent runs before TempCode exists and DataContext is set last, so
            // bindings see the full state once the context is assigned.
            InitializeComponent();
            _TargetWorkspace = InteractiveContext.Current?.Workspace;
            if (_TargetWorkspace != null) _TargetWorkspace.PropertyChanged += _Workspace_PropertyChanged; // 存储创建时毫米实值，显示时实时计算英制与公制数值

            // Default size in millimetres. QR codes start at 10 by 10 and barcodes at 10 wide by 3
            // high, reading Create's arguments as content, width and height, the way the OK
            // handler passes them.
            const double defaultSize = 10.0;

            if (isQrCode)
            {
                this.TempCode = QrCode.Create("", defaultSize, 10);
                // Format is set before the listener is attached, so the initial format does not
                // trigger the format defaults.
                this.TempCode.Format = BarcodeFormat.QRCode;
            }
            else
            {
                this.TempCode = BarCode.Create("", defaultSize, 3);
                this.TempCode.Format = BarcodeFormat.Code128; // 默认 Code128
            }

            this.TempCode.PropertyChanged += TempCode_PropertyChanged;

            this.DataContext = this; // 绑定自己
        }
        private void _Workspace_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a unit change alters what is shown; the stored millimetre values stay the same.
            if (e.PropertyName == nameof(Workspace.RulerUnit))
            {
                RaisePropertyChanged(nameof(LengthUnitLabel));
                RaisePropertyChanged(nameof(CodeWidthDisplay));
                RaisePropertyChanged(nameof(CodeHeightDisplay));
            }
        }

        private void TempCode_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CodeBase.Format))
            {
                // Format-specific defaults run before the description refreshes, and their
                // property writes re-enter this handler under other property names.
                ApplyUserDefineSettingsIfNeeded();
                ApplyDataMatrixDefaultsIfNeeded();
                RaisePropertyChanged(nameof(FormatDescription));
            }
            else if (e.PropertyName == nameof(CodeBase.CodeWidth)) RaisePropertyChanged(nameof(CodeWidthDisplay));
            else if (e.PropertyName == nameof(CodeBase.CodeHeight)) RaisePropertyChanged(nameof(CodeHeightDisplay));
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Empty or whitespace-only content shows a warning and leaves the dialog open.
            if (string.IsNullOrWhiteSpace(TempCode.Content))
            {
                MessageBox.Show(TELVIBEX.Resources.Localization.Strings.MB_PleaseEnterContent, TELVIBEX.Resources.Localization.Strings.MB_Title_Notice, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Applied again because the content may have changed after the format was picked, and
            // the UserDefine data mode depends on the content.
            ApplyUserDefineSettingsIfNeeded();
            ApplyDataMatrixDefaultsIfNeeded();

            // 逻辑转换：如果是 DataMatrix 但它目前还挂在 BarCode 下
            // 我们统一在这里把数据往 QrCode 搬
            if (TempCode is BarCode && IsDataMatrixFormat(TempCode.Format))
            {
                // 临时移除监听避免转换过程触发冗余事件
                TempCode.PropertyChanged -= TempCode_PropertyChanged;

                // The new QrCode gets the same content and size, then each format, display and
                // DataMatrix setting listed below is copied across; settings not listed here are
                // not carried over.
                var newCode = QrCode.Create(TempCode.Content, TempCode.CodeWidth, TempCode.CodeHeight);
                newCode.Format = TempCode.Format;
                newCode.Invert = TempCode.Invert;
                newCode.GenerateFaces = TempCode.GenerateFaces;
                newCode.DataMatrixErrorCorrectionLevel = TempCode.DataMatrixErrorCorrectionLevel;
                newCode.DataMatrixDrawMode = TempCode.DataMatrixDrawMode;
                newCode.DataMatrixDotMultiplier = TempCode.DataMatrixDotMultiplier;
                newCode.DataMatrixBlackWhiteInvert = TempCode.DataMatrixBlackWhiteInvert;
                newCode.DataMatrixSymbolSize = TempCode.DataMatrixSymbolSize;
                newCode.DataMatrixEncoding = TempCode.DataMatrixEncoding;
                newCode.DataMatrixDeleteCenter = TempCode.DataMatrixDeleteCenter;
                newCode.DataMatrixDeleteCenterCount = TempCode.DataMatrixDeleteCenterCount;
                newCode.AutoTextEnabled = TempCode.AutoTextEnabled;
                newCode.AutoText = TempCode.AutoText;

                // The old object no longer has this handler, so it stops driving the dialog.
                TempCode = newCode;
                // 收尾：重新挂载监听
                TempCode.PropertyChanged += TempCode_PropertyChanged;
            }

            // Setting DialogResult on a window shown with ShowDialog closes it and returns true to
            // the caller.
            this.DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e) => this.DialogResult = false;

        protected override void OnClosed(EventArgs e)
        {
            // Removes the handler so the workspace no longer keeps a reference to the closed
            // dialog.
            if (_TargetWorkspace != null) _TargetWorkspace.PropertyChanged -= _Workspace_PropertyChanged;
            base.OnClosed(e);
        }

        private double _ToDisplayUnits(double mmValue) =>
            _TargetWorkspace?.RulerUnit == Workspace.RulerUnits.Inches ? mmValue / 25.4 : mmValue;
        private double _FromDisplayUnits(double displayValue) =>
            _TargetWorkspace?.RulerUnit == Workspace.RulerUnits.Inches ? displayValue * 25.4 : displayValue;

        // 1. 在 CodeCreationDialog 类中定义事件
        public event PropertyChangedEventHandler? PropertyChanged;

        // 2. 添加调用此方法的辅助方法
        protected void RaisePropertyChanged(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Exactly the two DataMatrix formats count; this decides both the draw-mode default and
        /// the QrCode rebuild on OK.
        /// </summary>
        private static bool IsDataMatrixFormat(BarcodeFormat format) =>
            format is BarcodeFormat.DataMatrixEcc200 or BarcodeFormat.DataMatrixEcc000_140;

        private void ApplyUserDefineSettingsIfNeeded()
        {
            // Does nothing unless the format is UserDefine.
            if (TempCode?.Format != BarcodeFormat.UserDefine)
                return;
            TempCode.DataMatrixEncoding = 8;
            // Recomputed from the current content on each call; see GetUserDefineDataMode.
            TempCode.UserDefineDataMode = GetUserDefineDataMode(TempCode.Content);
            // Non-positive rows or columns become 10, and positive values already set are kept.
            if (TempCode.UserDefineRows <= 0) TempCode.UserDefineRows = 10;
            if (TempCode.UserDefineColumns <= 0) TempCode.UserDefineColumns = 10;
        }

        private void ApplyDataMatrixDefaultsIfNeeded()
        {
            if (TempCode == null || !IsDataMatrixFormat(TempCode.Format))
                return;
            // Any DataMatrix format forces the normal draw mode and overwrites an earlier choice.
            TempCode.DataMatrixDrawMode = DataMatrixDrawMode.Normal;
        }

        /// <summary>
        /// Returns 1 only when the trimmed content is non-empty and made only of '0' and '1',
        /// otherwise 0. Examples: " 0101 " gives 1, "01a" gives 0, and null gives 0.
        /// </summary>
        private static int GetUserDefineDataMode(string content)
        {
            content = (content ?? "").Trim();
            if (content.Length == 0)
                return 0;

            foreach (var c in content)
            {
                if (c != '0' && c != '1')
                    return 0;
            }

            return 1;
        }

        /// <summary>
        /// Maps each format to a localization key; formats without a case get the default
        /// description text.
        /// </summary>
        public static string GetDescription(BarcodeFormat format)
        {
            return format switch
            {
                BarcodeFormat.QRCode => TELVIBEX.Resources.Localization.Tr.T("Code_DescQrCode"),
                BarcodeFormat.Code128 => TELVIBEX.Resources.Localization.Tr.T("Code_DescCode128"),
                BarcodeFormat.EAN13 => TELVIBEX.Resources.Localization.Tr.T("Code_DescEan13"),
                BarcodeFormat.EAN8 => TELVIBEX.Resources.Localization.Tr.T("Code_DescEan8"),
                BarcodeFormat.UPCA => TELVIBEX.Resources.Localization.Tr.T("Code_DescUpcA"),
                BarcodeFormat.Code25 => TELVIBEX.Resources.Localization.Tr.T("Code_DescItf"),
                BarcodeFormat.Pdf417 => TELVIBEX.Resources.Localization.Tr.T("Code_DescPdf417"),
                BarcodeFormat.Pdf417Truncated => TELVIBEX.Resources.Localization.Tr.T("Code_DescPdf417Truncated"),
                BarcodeFormat.DataMatrixEcc200 => TELVIBEX.Resources.Localization.Tr.T("Code_DescDataMatrixEcc200"),
                BarcodeFormat.DataMatrixEcc000_140 => TELVIBEX.Resources.Localization.Tr.T("Code_DescDataMatrixEcc000140"),
                BarcodeFormat.UserDefine => TELVIBEX.Resources.Localization.Tr.T("Code_DescUserDefine"),
                BarcodeFormat.MicroPdf417 => TELVIBEX.Resources.Localization.Tr.T("Code_DescMicroPdf417"),
                BarcodeFormat.MicroQRCode => TELVIBEX.Resources.Localization.Tr.T("Code_DescMicroQrCode"),
                BarcodeFormat.MaxiCode => TELVIBEX.Resources.Localization.Tr.T("Code_DescMaxiCode"),
                BarcodeFormat.CodaBar => TELVIBEX.Resources.Localization.Tr.T("Code_DescCode25"),
                BarcodeFormat.FIM => TELVIBEX.Resources.Localization.Tr.T("Code_DescFim"),
                BarcodeFormat.GS1_128 => TELVIBEX.Resources.Localization.Tr.T("Code_DescEan128"),
                BarcodeFormat.UPCDataBlock => TELVIBEX.Resources.Localization.Tr.T("Code_DescUcc128"),
                _ => TELVIBEX.Resources.Localization.Tr.T("Code_DescDefault")
            };
        }
    }
}
