/*
 * Edits one ruler tick definition in a modal window. The window's view model wraps the result of
 * item.Clone(), or a new RulerTickItem when no item is passed. The code-behind handles only what
 * bindings can't: cycling the hatch style and refreshing its icon and name, browsing for a vector
 * file filtered by the registered sketch importers, and closing with a result. OK runs TryValidate
 * first and sets DialogResult only when it passes. The view model forwards each editable property
 * to the wrapped item and raises change notifications, with grouped notifications for the
 * radio-style type and alignment flags.
 */
using System;
using System.Linq;
using System.Windows;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;

using TELVIBEX.Interaction.Panels.ExtensionAxis;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;
using Microsoft.Win32;
using CoreExtensionAxis = TELVIBEX.Core.ExtensionAxis;

namespace TELVIBEX.Interaction.Dialogs;

public partial class TickEditDialog : Window
{
    /// <summary>
    /// Also serves as the DataContext; callers read Result from it once ShowDialog returns true.
    /// </summary>
    public TickEditDialogViewModel ViewModel { get; }

    public TickEditDialog(RulerTickItem? item = null,
        CoreExtensionAxis.RulerType rulerType = CoreExtensionAxis.RulerType.Horizontal)
    {
        // The view model is assigned before InitializeComponent so that XAML bindings resolve
        // against it as the markup loads.
        ViewModel = new TickEditDialogViewModel(item, rulerType);
        DataContext = ViewModel;
        InitializeComponent();
        // Must come after InitializeComponent, because it writes to the named elements
        // imgTypePreview, btnHatchStyle and txtHatchStyleName, which exist only once the markup is
        // loaded.
        UpdateHatchStyleIcon();
    }

    // 循环选择下一个 HatchStyle
    private static readonly HatchStyle[] _HatchCycle = new[]
    {
        HatchStyle.ParallelNoConnect,
        HatchStyle.Bow,
        HatchStyle.BowOptimized,
        HatchStyle.ZNoConnect,
        HatchStyle.Concentric,
        HatchStyle.Circle,
        HatchStyle.CrossHatch,
    };

    private void OnHatchStyle_Click(object sender, RoutedEventArgs e)
    {
        // IndexOf returns -1 for a style outside the cycle, such as None; the next line maps that
        // to index 0, ParallelNoConnect.
        int cur = System.Array.IndexOf(_HatchCycle, ViewModel.FillHatchStyle);
        // Otherwise the index advances and wraps: CrossHatch at index 6 gives (6 + 1) % 7 = 0,
        // back to ParallelNoConnect.
        cur = cur < 0 ? 0 : (cur + 1) % _HatchCycle.Length;
        ViewModel.FillHatchStyle = _HatchCycle[cur];
        UpdateHatchStyleIcon();
    }

    /// <summary>
    /// Builds the icon resource key from the enum name, so Bow looks up "Prop-HatchStyle-Bow". It
    /// then shows the localized name both in the tooltip format string and in the text block.
    /// </summary>
    private void UpdateHatchStyleIcon()
    {
        var style = ViewModel.FillHatchStyle;
        var resKey = "Prop-HatchStyle-" + style.ToString();
        var ext = new IconResourceExtension(resKey);
        // The markup extension is called directly from code with a null service provider, and its
        // result is cast to ImageSource.
        var imgSource = (ImageSource)ext.ProvideValue(null!);
        imgTypePreview.Source = imgSource;
        string name = HatchStyleDisplayName(style);
        btnHatchStyle.ToolTip = string.Format(Tr.T("Tick_HatchStyleTooltip"), name);
        txtHatchStyleName.Text = name;
    }

    /// <summary>
    /// Values without a translation key fall back to the enum's own name.
    /// </summary>
    private static string HatchStyleDisplayName(HatchStyle s) => s switch
    {
        HatchStyle.None => Tr.T("Tick_Hatch_None"),
        HatchStyle.ParallelNoConnect => Tr.T("Tick_Hatch_ParallelNoConnect"),
        HatchStyle.Bow => Tr.T("Tick_Hatch_Bow"),
        HatchStyle.BowOptimized => Tr.T("Tick_Hatch_BowOptimized"),
        HatchStyle.ZNoConnect => Tr.T("Tick_Hatch_ZNoConnect"),
        HatchStyle.Concentric => Tr.T("Tick_Hatch_Concentric"),
        HatchStyle.Circle => Tr.T("Tick_Hatch_Circle"),
        HatchStyle.CrossHatch => Tr.T("Tick_Hatch_CrossHatch"),
        _ => s.ToString(),
    };

    private void OnOk_Click(object sender, RoutedEventArgs e)
    {
        // On failure the warning is shown with this window as owner, and the dialog stays open for
        // correction.
        if (!ViewModel.TryValidate(out string message))
        {
            MessageBox.Show(this, message, Tr.T("MB_Title_InvalidInput"),
                            MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Setting DialogResult closes the modal window and makes ShowDialog return true.
        DialogResult = true;
    }

    private void OnClose_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void OnBrowseVector_Click(object sender, RoutedEventArgs e)
    {
        // Collects the extensions of every registered ISketchImporter, removing duplicates
        // case-insensitively. A null enumeration becomes an empty array. The extensions are used
        // without a leading dot, since "*." is prepended below.
        var formats = TELVIBEX.Core.ExchangeRegistry.EnumerateExchanger<TELVIBEX.Core.ISketchImporter>()?
            .SelectMany(ex => ex.Extensions).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
            ?? Array.Empty<string>();
        // With formats ["svg","dxf"] this gives "<vector label> (*.svg;*.dxf)|*.svg;*.dxf|<all
        // files> (*.*)|*.*". With no formats, only the all-files entry remains.
        string filter = formats.Length == 0
            ? Tr.T("Tick_AllFilesFilter") + " (*.*)|*.*"
            : $"{Tr.T("Tick_VectorFileFilter")} ({string.Join(";", formats.Select(s => "*." + s))})|{string.Join(";", formats.Select(s => "*." + s))}|{Tr.T("Tick_AllFilesFilter")} (*.*)|*.*";
        var dlg = new OpenFileDialog
        {
            Filter = filter,
            Title = Tr.T("Tick_SelectVectorFile")
        };
        if (dlg.ShowDialog() == true)
        {
            // The user can still pick any file through the all-files entry, so the extension is
            // checked again. It is passed without the dot and lowercased, and a file with no
            // extension yields "".
            string? extension = System.IO.Path.GetExtension(dlg.FileName)?.TrimStart('.').ToLowerInvariant();
            if (TELVIBEX.Core.ExchangeRegistry.FindExchanger<TELVIBEX.Core.ISketchImporter>(extension) is null)
            {
                MessageBox.Show(this, string.Format(Tr.T("Tick_VectorFormatUnsupported"), extension), Tr.T("Tick_FormatUnsupportedTitle"),
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The path is stored only when an importer exists for it; TryValidate checks it again
            // on OK.
            ViewModel.VectorFilePath = dlg.FileName;
        }
    }
}


/// <summary>
/// Exposes the fields of one RulerTickItem for binding. TickType codes map to the flags below: 0
/// line, 1 value, 2 text, 3 vector file.
/// </summary>
public class TickEditDialogViewModel : TELVIBEX.Common.BaseObject
{
    /// <summary>
    /// Never null: it holds either the clone or a fresh item, so no member needs a null check.
    /// </summary>
    private readonly RulerTickItem? _item;

    /// <summary>
    /// Font names are fetched once, when each view model is constructed.
    /// </summary>
    public IReadOnlyList<string> AvailableFontNames { get; } = ProjectFontProvider.GetFontNames();

    public TickEditDialogViewModel(RulerTickItem? item,
        CoreExtensionAxis.RulerType rulerType = CoreExtensionAxis.RulerType.Horizontal)
    {
        _item = item?.Clone() ?? new RulerTickItem();
        RulerType = rulerType;
    }

    /// <summary>
    /// Returns the edited instance itself, so it also carries any edits made before a cancel.
    /// </summary>
    public RulerTickItem Result => _item;

    public CoreExtensionAxis.RulerType RulerType { get; }

    /// <summary>
    /// "mm" applies only to horizontal rulers; every other ruler type shows degrees.
    /// </summary>
    public string PositionUnitText => RulerType != CoreExtensionAxis.RulerType.Horizontal ? "°" : "mm";

    /// <summary>
    /// Checks rules in a fixed order and reports only the first failure; the message is empty on
    /// success. Setters accept any value, so these checks are the only range enforcement.
    /// </summary>
    public bool TryValidate(out string message)
    {
        // TickCount must lie in 1..100000; 0 and 100001 both fail.
        if (_item.TickCount < 1 || _item.TickCount > 100000)
        {
            message = Tr.T("Tick_InvalidCount");
            return false;
        }
        // Only the magnitude is checked, so negative increments pass, while 0 or 1e-13 fail.
        if (Math.Abs(_item.PositionIncrement) < 1e-12)
        {
            message = Tr.T("Tick_InvalidPositionIncrement");
            return false;
        }
        // A line tick whose start and end coincide within 1e-12 on both axes would have zero
        // length.
        if (_item.TickType == 0 &&
            Math.Abs(_item.StartX - _item.EndX) < 1e-12 &&
            Math.Abs(_item.StartY - _item.EndY) < 1e-12)
        {
            message = Tr.T("Tick_InvalidLineEndpoints");
            return false;
        }
        // Value ticks allow 0..15 digits on each side of the decimal point.
        if (_item.TickType == 1 &&
            (_item.DecimalPlaces is < 0 or > 15 || _item.DigitsBeforeDecimal is < 0 or > 15))
        {
            message = Tr.T("Tick_InvalidValueDigits");
            return false;
        }
        if (_item.TickType is 1 or 2 &&
            (_item.TextHeight <= 0 || _item.TextWidth <= 0 || _item.TextSpacing < 0))
        {
            message = Tr.T("Tick_InvalidTextParameters");
            return false;
        }
        if (_item.TickType == 2 && string.IsNullOrWhiteSpace(_item.TextContent))
        {
            message = Tr.T("Tick_InvalidTextContent");
            return false;
        }
        // Fill spacing matters only for value and text ticks with fill switched on; otherwise 0 is
        // accepted.
        if (_item.TickType is 1 or 2 && _item.FillEnable && _item.FillLineSpacing <= 0)
        {
            message = Tr.T("Tick_InvalidFillSpacing");
            return false;
        }
        if (_item.TickType == 3)
        {
            // Path.GetExtension returns null for a null path, which becomes "" here. Unlike the
            // browse handler, the extension is not lowercased before the lookup.
            string extension = System.IO.Path.GetExtension(_item.VectorFilePath)?.TrimStart('.') ?? "";
            // The file must still exist when OK is pressed, not only when it was browsed.
            if (string.IsNullOrWhiteSpace(_item.VectorFilePath) ||
                !System.IO.File.Exists(_item.VectorFilePath) ||
                string.IsNullOrWhiteSpace(extension) ||
                TELVIBEX.Core.ExchangeRegistry.FindExchanger<TELVIBEX.Core.ISketchImporter>(extension) is null)
            {
                message = Tr.T("Tick_InvalidVectorFile");
                return false;
            }
            if (_item.ScaleX <= 0 || _item.ScaleY <= 0)
            {
                message = Tr.T("Tick_InvalidVectorScale");
                return false;
            }
        }
        message = string.Empty;
        return true;
    }

    // —— 类型切换 ——
    public bool IsTickLine
    {
        // The setters act only on true. The binding of a radio button being unchecked then does
        // nothing, and the newly checked button alone writes TickType.
        get => _item.TickType == 0;
        set { if (value) { _item.TickType = 0; RaiseAllTypeChanged(); } }
    }

    public bool IsTickValue
    {
        get => _item.TickType == 1;
        set { if (value) { _item.TickType = 1; RaiseAllTypeChanged(); } }
    }

    public bool IsText
    {
        get => _item.TickType == 2;
        set { if (value) { _item.TickType = 2; RaiseAllTypeChanged(); } }
    }

    public bool IsVectorFile
    {
        get => _item.TickType == 3;
        set { if (value) { _item.TickType = 3; RaiseAllTypeChanged(); } }
    }

    /// <summary>
    /// Every flag and every enabled flag derives from TickType, so all of them are raised at once
    /// to keep sections and radio buttons consistent after any type change.
    /// </summary>
    private void RaiseAllTypeChanged()
    {
        RaisePropertyChanged(nameof(IsTickLine));
        RaisePropertyChanged(nameof(IsTickValue));
        RaisePropertyChanged(nameof(IsText));
        RaisePropertyChanged(nameof(IsVectorFile));
        RaisePropertyChanged(nameof(IsValueFieldsEnabled));
        RaisePropertyChanged(nameof(IsEndPointEnabled));
        RaisePropertyChanged(nameof(IsTextFieldsEnabled));
        RaisePropertyChanged(nameof(IsVectorFieldsEnabled));
        RaisePropertyChanged(nameof(IsLabelFieldsEnabled));
        RaisePropertyChanged(nameof(IsVectorAngleEnabled));
    }

    // —— 区域可用性 ——
    public bool IsValueFieldsEnabled => _item.TickType == 1;
    public bool IsEndPointEnabled => _item.TickType == 0;
    public bool IsTextFieldsEnabled => _item.TickType == 2;
    public bool IsVectorFieldsEnabled => _item.TickType == 3;
    /// <summary>
    /// The label section is shared by value and text ticks.
    /// </summary>
    public bool IsLabelFieldsEnabled => _item.TickType is 1 or 2;
    public bool IsVectorAngleEnabled => IsVectorFieldsEnabled;

    // —— 文本字体 ——
    public string FontName
    {
        // Plain forwarders: each setter writes straight to the item and notifies, without
        // validation.
        get => _item.FontName;
        set { _item.FontName = value; RaisePropertyChanged(nameof(FontName)); }
    }

    public double TextHeight
    {
        get => _item.TextHeight;
        set { _item.TextHeight = value; RaisePropertyChanged(nameof(TextHeight)); }
    }

    public double TextWidth
    {
        get => _item.TextWidth;
        set { _item.TextWidth = value; RaisePropertyChanged(nameof(TextWidth)); }
    }

    public double TextSpacing
    {
        get => _item.TextSpacing;
        set { _item.TextSpacing = value; RaisePropertyChanged(nameof(TextSpacing)); }
    }

    public double RotationAngle
    {
        get => _item.RotationAngle;
        set { _item.RotationAngle = value; RaisePropertyChanged(nameof(RotationAngle)); }
    }

    // —— 水平/垂直对齐（单选） ——
    public bool IsHAlignLeft
    {
        // TextHAlign codes: 0 left, 1 center, 2 right. Setters act only on true, as for the type
        // flags.
        get => _item.TextHAlign == 0;
        set { if (value) { _item.TextHAlign = 0; RaiseHAlignChanged(); } }
    }
    public bool IsHAlignCenter
    {
        get => _item.TextHAlign == 1;
        set { if (value) { _item.TextHAlign = 1; RaiseHAlignChanged(); } }
    }
    public bool IsHAlignRight
    {
        get => _item.TextHAlign == 2;
        set { if (value) { _item.TextHAlign = 2; RaiseHAlignChanged(); } }
    }
    private void RaiseHAlignChanged()
    {
        RaisePropertyChanged(nameof(IsHAlignLeft));
        RaisePropertyChanged(nameof(IsHAlignCenter));
        RaisePropertyChanged(nameof(IsHAlignRight));
    }

    /// <summary>
    /// TextVAlign codes: 0 top, 1 middle, 2 bottom.
    /// </summary>
    public bool IsVAlignTop
    {
        get => _item.TextVAlign == 0;
        set { if (value) { _item.TextVAlign = 0; RaiseVAlignChanged(); } }
    }
    public bool IsVAlignMiddle
    {
        get => _item.TextVAlign == 1;
        set { if (value) { _item.TextVAlign = 1; RaiseVAlignChanged(); } }
    }
    public bool IsVAlignBottom
    {
        get => _item.TextVAlign == 2;
        set { if (value) { _item.TextVAlign = 2; RaiseVAlignChanged(); } }
    }
    private void RaiseVAlignChanged()
    {
        RaisePropertyChanged(nameof(IsVAlignTop));
        RaisePropertyChanged(nameof(IsVAlignMiddle));
        RaisePropertyChanged(nameof(IsVAlignBottom));
    }

    // —— 填充/描边/整体计算 ——
    public bool FillEnable
    {
        get => _item.FillEnable;
        set { _item.FillEnable = value; RaisePropertyChanged(nameof(FillEnable)); }
    }
    public bool OutlineEnable
    {
        get => _item.OutlineEnable;
        set { _item.OutlineEnable = value; RaisePropertyChanged(nameof(OutlineEnable)); }
    }
    public bool ObjectOverallCalculation
    {
        get => _item.ObjectOverallCalculation;
        set { _item.ObjectOverallCalculation = value; RaisePropertyChanged(nameof(ObjectOverallCalculation)); }
    }
    public int FillPenNo
    {
        get => _item.FillPenNo;
        set { _item.FillPenNo = value; RaisePropertyChanged(nameof(FillPenNo)); }
    }
    public double FillLineSpacing
    {
        get => _item.FillLineSpacing;
        set { _item.FillLineSpacing = value; RaisePropertyChanged(nameof(FillLineSpacing)); }
    }
    public double FillMargin
    {
        get => _item.FillMargin;
        set { _item.FillMargin = value; RaisePropertyChanged(nameof(FillMargin)); }
    }
    public double FillAngle
    {
        get => _item.FillAngle;
        set { _item.FillAngle = value; RaisePropertyChanged(nameof(FillAngle)); }
    }
    /// <summary>
    /// The notification updates bindings only; the icon and name are refreshed by the window's
    /// UpdateHatchStyleIcon, which the cycle button calls.
    /// </summary>
    public HatchStyle FillHatchStyle
    {
        get => _item.FillHatchStyle;
        set { _item.FillHatchStyle = value; RaisePropertyChanged(nameof(FillHatchStyle)); }
    }
    public int PenNo
    {
        get => _item.PenNo;
        set { _item.PenNo = value; RaisePropertyChanged(nameof(PenNo)); }
    }

    public int TickCount
    {
        get => _item.TickCount;
        set { _item.TickCount = value; RaisePropertyChanged(nameof(TickCount)); }
    }
    public double StartTickPosition
    {
        get => _item.StartTickPosition;
        set { _item.StartTickPosition = value; RaisePropertyChanged(nameof(StartTickPosition)); }
    }
    public double PositionIncrement
    {
        get => _item.PositionIncrement;
        set { _item.PositionIncrement = value; RaisePropertyChanged(nameof(PositionIncrement)); }
    }
    public double StartTickValue
    {
        get => _item.StartTickValue;
        set { _item.StartTickValue = value; RaisePropertyChanged(nameof(StartTickValue)); }
    }
    public double TickValueIncrement
    {
        get => _item.TickValueIncrement;
        set { _item.TickValueIncrement = value; RaisePropertyChanged(nameof(TickValueIncrement)); }
    }

    // —— 数字刻度格式 ——
    public int DecimalPlaces
    {
        get => _item.DecimalPlaces;
        set { _item.DecimalPlaces = value; RaisePropertyChanged(nameof(DecimalPlaces)); }
    }
    public int DigitsBeforeDecimal
    {
        get => _item.DigitsBeforeDecimal;
        set { _item.DigitsBeforeDecimal = value; RaisePropertyChanged(nameof(DigitsBeforeDecimal)); }
    }
    public bool HideTrailingZeroForZero
    {
        get => _item.HideTrailingZeroForZero;
        set { _item.HideTrailingZeroForZero = value; RaisePropertyChanged(nameof(HideTrailingZeroForZero)); }
    }
    public bool PadZerosBeforeDecimal
    {
        get => _item.PadZerosBeforeDecimal;
        set { _item.PadZerosBeforeDecimal = value; RaisePropertyChanged(nameof(PadZerosBeforeDecimal)); }
    }

    // —— 文本刻度格式 ——
    public string TextContent
    {
        get => _item.TextContent;
        set { _item.TextContent = value; RaisePropertyChanged(nameof(TextContent)); }
    }

    // —— 矢量文件刻度格式 ——
    public string VectorFilePath
    {
        // Set by the browse handler after its importer check, but it can also be edited through
        // binding, which is why TryValidate checks the file again.
        get => _item.VectorFilePath;
        set { _item.VectorFilePath = value; RaisePropertyChanged(nameof(VectorFilePath)); }
    }

    public double ScaleX
    {
        get => _item.ScaleX;
        set { _item.ScaleX = value; RaisePropertyChanged(nameof(ScaleX)); }
    }

    public double ScaleY
    {
        get => _item.ScaleY;
        set { _item.ScaleY = value; RaisePropertyChanged(nameof(ScaleY)); }
    }

    public double VectorAngle
    {
        get => _item.VectorAngle;
        set { _item.VectorAngle = value; RaisePropertyChanged(nameof(VectorAngle)); }
    }

    // —— 刻度线端点 ——
    public double StartX
    {
        get => _item.StartX;
        set { _item.StartX = value; RaisePropertyChanged(nameof(StartX)); }
    }
    public double StartY
    {
        get => _item.StartY;
        set { _item.StartY = value; RaisePropertyChanged(nameof(StartY)); }
    }
    public double EndX
    {
        get => _item.EndX;
        set { _item.EndX = value; RaisePropertyChanged(nameof(EndX)); }
    }
    public double EndY
    {
        get => _item.EndY;
        set { _item.EndY = value; RaisePropertyChanged(nameof(EndY)); }
    }
}
