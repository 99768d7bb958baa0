/*
 * Backs the rotary split settings window: it builds the view model as data context, restores the
 * last saved settings from local settings, and saves them again when the window closes. Settings
 * travel as a RotarySplitDialogState, which is read and written in local settings, exported to or
 * imported from .blk parameter files, and always applied back through _ApplyState. The advanced
 * sub-dialog edits a draft copy of start angle and center offset, and only an accepted result
 * reaches the view model. Each button first clears keyboard focus, so a focused input loses focus
 * before the view model is read.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;
using Window = System.Windows.Window;

namespace TELVIBEX.Interaction.Panels.Rotary;

/// <summary>
///     圆周拆分自定义窗口代码后端
///     旋转雕刻_圆周拆分自定义：在自定义窗口设置图形、尺寸、旋转参数等。
/// </summary>
public partial class RotarySplitDialog : Dialog
{
    /// <summary>
    /// Storage key shared by the load in the constructor and the save on closing; changing it
    /// orphans previously saved settings.
    /// </summary>
    private const string _RotarySplitDialogStateSettingsKey = "RotarySplitDialogState";

    /// <summary>ViewModel，作为窗口的数据上下文。</summary>
    public RotarySplitViewModel ViewModel { get; }

    /// <summary>
    /// Kept for the dialog's lifetime, so every MarkNow click passes the same list instance to the
    /// preview update.
    /// </summary>
    private readonly List<Body> _generatedBodies = [];

    public RotarySplitDialog() : base()
    {
        InitializeComponent();
        ViewModel = new RotarySplitViewModel();
        DataContext = ViewModel;
        // With no current core context or no saved entry, the view model keeps its own initial
        // values.
        var saved = CoreContext.Current?.LoadLocalSettings<RotarySplitDialogState>(_RotarySplitDialogStateSettingsKey);
        if (saved is not null)
        {
            _ApplyState(saved);
        }

        // Focus is cleared before saving so the saved state is read only after the focused input
        // has lost focus.
        Closing += (_, _) =>
        {
            Keyboard.ClearFocus();
            _SaveState();
        };
    }

    /// <summary>将窗口保存的状态应用到 ViewModel（可用于恢复上次设置）。</summary>
    private void _ApplyState(RotarySplitDialogState state)
    {
        // The constructor already filters null, but the import path also calls this method.
        if (state is null)
        {
            return;
        }

        ViewModel.WorkDiameterMm = state.WorkDiameterMm;
        ViewModel.MaxWidthMm = state.MaxWidthMm;
        ViewModel.Scale = state.Scale;
        ViewModel.WorkRangeWidthMm = state.WorkRangeWidthMm;
        // ScaleMode is stored as an int; an undefined value such as 7 is skipped and the current
        // mode stays.
        if (Enum.IsDefined(typeof(RotarySplitViewModel.FileScaleMode), state.ScaleMode))
        {
            ViewModel.ScaleMode = (RotarySplitViewModel.FileScaleMode)state.ScaleMode;
        }

        // This tests the mode after the step above, so if a stored mode is rejected while the
        // current mode is already Custom, the stored length and width are still applied. In other
        // modes the file size values are left as they are.
        if (ViewModel.ScaleMode == RotarySplitViewModel.FileScaleMode.Custom)
        {
            ViewModel.FileLengthMm = state.FileLengthMm;
            ViewModel.FileWidthMm = state.FileWidthMm;
        }

        ViewModel.StartAngle = state.StartAngle;
        ViewModel.CenterOffset = state.CenterOffset;
        ViewModel.ImageFillMode = state.ImageFillMode;
        ViewModel.ImageDpi = state.ImageDpi;
        // A null nested object or an empty path keeps the view model's existing value instead of
        // clearing it.
        if (state.ImageProcessParams is not null)
        {
            ViewModel.ImageProcessParams = state.ImageProcessParams;
        }

        if (state.ContentEngravingConfig is not null)
        {
            ViewModel.ContentEngravingConfig = state.ContentEngravingConfig;
        }

        if (!state.FilePath.IsNullOrEmpty())
        {
            ViewModel.FilePath = state.FilePath;
        }
    }

    private void _SaveState()
    {
        // Without a core context nothing is persisted and no exception is raised.
        if (CoreContext.Current is null)
        {
            return;
        }

        // Any failure while building or saving the state is swallowed, so the Closing handler
        // never throws and closing continues.
        try
        {
            var state = new RotarySplitDialogState
            {
                WorkDiameterMm = ViewModel.WorkDiameterMm,
                MaxWidthMm = ViewModel.MaxWidthMm,
                Scale = ViewModel.Scale,
                WorkRangeWidthMm = ViewModel.WorkRangeWidthMm,
                FilePath = ViewModel.FilePath,
                FileLengthMm = ViewModel.FileLengthMm,
                FileWidthMm = ViewModel.FileWidthMm,
                ScaleMode = (int)ViewModel.ScaleMode,
                StartAngle = ViewModel.StartAngle,
                CenterOffset = ViewModel.CenterOffset,
                ImageFillMode = ViewModel.ImageFillMode,
                ImageDpi = ViewModel.ImageDpi,
                ImageProcessParams = ViewModel.ImageProcessParams,
                ContentEngravingConfig = ViewModel.ContentEngravingConfig
            };
            CoreContext.Current.SaveLocalSettings(_RotarySplitDialogStateSettingsKey, state);
        }
        catch (Exception)
        {
            /* 忽略保存失败 */
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Keyboard.ClearFocus();
        Close();
    }

    private void Advanced_Click(object sender, RoutedEventArgs e)
    {
        Keyboard.ClearFocus();
        // The draft is a separate copy. Cancelling or closing the advanced dialog returns early,
        // leaving StartAngle and CenterOffset untouched.
        var draft = new RotarySplitAdvancedDraftViewModel(ViewModel.StartAngle, ViewModel.CenterOffset);
        if (new RotaryAdvancedSettingsDialog(draft) { Owner = this }.ShowDialog() != true)
        {
            return;
        }

        ViewModel.StartAngle = draft.StartAngle;
        ViewModel.CenterOffset = draft.CenterOffset;
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        Keyboard.ClearFocus();
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = Strings.WTitle_SelectGraphicsFile,
            CheckFileExists = true,
            Filter = Tr.T("RotarySplit_FilterGraphics") + "|*.dxf;*.svg;*.ai;*.plt;*.pdf;*.bmp;*.png;*.jpg;*.jpeg|" + Tr.T("RotarySplit_FilterAll") + "|*.*",
            Multiselect = false
        };
        if (dlg.ShowDialog(this) == true)
        {
            // Produces a lowercase extension without the dot: "Logo.PNG" gives "png". A name
            // without an extension gives an empty string, which matches neither check below.
            var ext = Path.GetExtension(dlg.FileName)?.TrimStart('.').ToLowerInvariant();
            var isImage = ext is "png" or "jpg" or "jpeg" or "bmp";
            // The "all files" filter option lets any file through, so a file is accepted only if
            // it is a known raster type or has a registered ISketchImporter for its extension.
            var isVector = ExchangeRegistry.FindExchanger<ISketchImporter>(ext ?? "") != null;
            if (!isImage && !isVector)
            {
                // The rejected extension is inserted into the localized message, and FilePath
                // keeps its previous value.
                MessageBox.Show(this, string.Format(Tr.T("RotarySplit_MsgFormatUnsupported"), ext), Tr.T("RotarySplit_MsgFormatUnsupportedTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            ViewModel.FilePath = dlg.FileName;
        }
    }

    private void LaserMore_Click(object sender, RoutedEventArgs e)
    {
        Messages.Info(Tr.T("RotarySplit_MsgLaserMoreNotImpl"));
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        Messages.Info(Tr.T("Rotary_MsgEditNotImpl"));
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        Keyboard.ClearFocus();
        // This field list matches the one in _SaveState. A new state member must be added in both
        // places to be exported and persisted.
        var state = new RotarySplitDialogState
        {
            WorkDiameterMm = ViewModel.WorkDiameterMm,
            MaxWidthMm = ViewModel.MaxWidthMm,
            Scale = ViewModel.Scale,
            WorkRangeWidthMm = ViewModel.WorkRangeWidthMm,
            FilePath = ViewModel.FilePath,
            FileLengthMm = ViewModel.FileLengthMm,
            FileWidthMm = ViewModel.FileWidthMm,
            ScaleMode = (int)ViewModel.ScaleMode,
            StartAngle = ViewModel.StartAngle,
            CenterOffset = ViewModel.CenterOffset,
            ImageFillMode = ViewModel.ImageFillMode,
            ImageDpi = ViewModel.ImageDpi,
            ImageProcessParams = ViewModel.ImageProcessParams,
            ContentEngravingConfig = ViewModel.ContentEngravingConfig
        };
        // Exports under the "RotarySplit" category, with "RotarySplit.blk" as the suggested file
        // name.
        BlkParameterFile.TryExport(this, "RotarySplit", "RotarySplit.blk", state);
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        Keyboard.ClearFocus();
        // A cancelled or failed import returns false and changes nothing. A loaded state goes
        // through the same validation as a restore at startup.
        if (!BlkParameterFile.TryImport<RotarySplitDialogState>(this, "RotarySplit", out var loaded))
        {
            return;
        }

        _ApplyState(loaded);
    }

    private void MarkNow_Click(object sender, RoutedEventArgs e)
    {
        Keyboard.ClearFocus();
        // Passes the dialog-owned body list together with a fixed key string.
        ViewModel.UpdatePreview3D(_generatedBodies, "RotarySplit_MarkNow_BodyIds");
    }
}

/// <summary>圆周拆分自定义窗口状态，用于保存/恢复（可序列化）。</summary>
[SerializeType]
internal sealed class RotarySplitDialogState
{
    /// <summary>
    /// Only properties marked SerializeMember take part in both local settings and .blk files.
    /// </summary>
    [SerializeMember]
    public double WorkDiameterMm { get; set; }

    [SerializeMember]
    public double MaxWidthMm { get; set; }

    [SerializeMember]
    public double Scale { get; set; }

    [SerializeMember]
    public double WorkRangeWidthMm { get; set; }

    [SerializeMember]
    public string? FilePath { get; set; }

    [SerializeMember]
    public double FileLengthMm { get; set; }

    [SerializeMember]
    public double FileWidthMm { get; set; }

    /// <summary>
    /// Stored as the integer of RotarySplitViewModel.FileScaleMode and checked with Enum.IsDefined
    /// when applied.
    /// </summary>
    [SerializeMember]
    public int ScaleMode { get; set; }

    [SerializeMember]
    public double StartAngle { get; set; }

    [SerializeMember]
    public double CenterOffset { get; set; }

    [SerializeMember]
    public ImageFillMode ImageFillMode { get; set; }

    [SerializeMember]
    public ImageProcessParams? ImageProcessParams { get; set; }

    [SerializeMember]
    public EngravingConfig? ContentEngravingConfig { get; set; }

    /// <summary>
    /// A new instance starts at 100 dpi rather than 0.
    /// </summary>
    [SerializeMember]
    public double ImageDpi { get; set; } = 100.0;
}
