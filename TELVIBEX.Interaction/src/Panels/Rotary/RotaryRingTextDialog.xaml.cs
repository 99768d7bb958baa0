/*
 * Code-behind for a dialog that sets how text is laid out around a rotary workpiece, backed by
 * RotaryRingTextViewModel. The constructor restores saved settings, and closing saves them again
 * under the same local-settings key. Changes to the ViewModel, its DraftText or its DraftConfig go
 * through a 150 ms debounce timer that refreshes the preview. That refresh only updates preview
 * bodies that already exist, and only the Preview button may create them. A second timer reapplies
 * auto-text content on the interval the auto-text engine reports. Export and import reuse the same
 * state type, with the auto-text settings left out of the exported copy.
 */
using System.Windows;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Dialogs;
using TELVIBEX.Interaction.Editors.Shapes;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.Rotary;

/// <summary>旋转轴文字对话框持久化状态。</summary>
[SerializeType]
internal sealed class RotaryRingTextDialogState
{
    /// <summary>
    /// A null TextContent keeps the dialog's current text when the state is applied.
    /// </summary>
    [SerializeMember] public string? TextContent { get; set; }
    [SerializeMember] public string? SelectedAutoTextComponent { get; set; }
    [SerializeMember] public bool AutoTextEnabled { get; set; }
    /// <summary>
    /// Initialised to a new instance so a freshly built state never holds a null config, though
    /// _ApplyState still checks for null.
    /// </summary>
    [SerializeMember] public AutoTextConfig AutoText { get; set; } = new();
    [SerializeMember] public double CharAngleDeg { get; set; }
    [SerializeMember] public double CharSpacingDeg { get; set; }
    [SerializeMember] public double TextHeightMm { get; set; }
    [SerializeMember] public double WorkDiameterMm { get; set; }
    [SerializeMember] public double StartAngle { get; set; }
    [SerializeMember] public double CenterOffset { get; set; }
    /// <summary>
    /// On restore, false is applied by setting IsInnerMode to true, not by clearing IsOuterMode.
    /// </summary>
    [SerializeMember] public bool IsOuterMode { get; set; }
    [SerializeMember] public string? FontName { get; set; }
    /// <summary>
    /// When restoring, a font is matched by this path first and by FontName only if the path finds
    /// nothing.
    /// </summary>
    [SerializeMember] public string? FontPath { get; set; }
    [SerializeMember] public bool IsBold { get; set; }
    [SerializeMember] public bool IsItalic { get; set; }
    [SerializeMember] public EngravingConfig TextEngravingConfig { get; set; } = new();
}

/// <summary>旋转轴文字圆周排列对话框。</summary>
public partial class RotaryRingTextDialog : Dialog
{
    public RotaryRingTextViewModel ViewModel { get; }
    /// <summary>
    /// Restarted on every change, so a burst of edits yields a single refresh. For example, three
    /// edits 50 ms apart produce one update 150 ms after the last edit.
    /// </summary>
    private readonly DispatcherTimer _previewDebounceTimer;
    private readonly DispatcherTimer _autoTextUpdateTimer;
    /// <summary>
    /// Cache of the two named preview bodies that UpdatePreview receives; _HasPreviewContent
    /// re-syncs it from the document.
    /// </summary>
    private readonly List<Body> _generatedBodies = [];
    /// <summary>
    /// Set while UpdatePreview runs so that a tick arriving during the update is ignored.
    /// </summary>
    private bool _isUpdatingPreview;

    private const string _RotaryRingTextDialogStateSettingsKey = "RotaryRingTextDialogState";

    public RotaryRingTextDialog() : base()
    {
        InitializeComponent();
        ViewModel = new RotaryRingTextViewModel();
        DataContext = ViewModel;

        _previewDebounceTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(150)
        };
        _previewDebounceTimer.Tick += (_, _) =>
        {
            // Stopped first so each scheduled update fires once instead of repeating every 150 ms.
            _previewDebounceTimer.Stop();
            _TryUpdatePreview();
        };

        // 自动文本更新定时器：按 AutoText 配置刷新文本内容，并安排预览更新。
        _autoTextUpdateTimer = new DispatcherTimer(DispatcherPriority.Background);
        // Its interval is assigned only in _UpdateAutoTextUpdateTimer before each Start.
        _autoTextUpdateTimer.Tick += (_, _) =>
        {
            ViewModel.ApplyAutoTextContent();
            _SchedulePreviewUpdate();
        };

        // ViewModel 属性变化时触发预览延迟更新
        ViewModel.PropertyChanged += _ViewModel_PropertyChanged;
        ViewModel.DraftText.PropertyChanged += _DraftText_PropertyChanged;
        ViewModel.DraftConfig.PropertyChanged += _DraftConfig_PropertyChanged;

        // 恢复数据
        RotaryRingTextDialogState? state = CoreContext.Current?.LoadLocalSettings<RotaryRingTextDialogState>(_RotaryRingTextDialogStateSettingsKey);
        if (state != null)
        {
            _ApplyState(state);
        }

        // Evaluated explicitly so the timer matches the restored settings even if no watched
        // property changed value.
        _UpdateAutoTextUpdateTimer();

        Closing += (_, _) =>
        {
            // Clearing focus lets bindings that update on lost focus push their value before
            // _SaveState reads the ViewModel.
            Keyboard.ClearFocus();
            _SaveState();
            // Removes the ViewModel's handler from the static ConfigChanged event, so the static
            // event stops referencing it after close.
            AutoTextConfig.ConfigChanged -= ViewModel.OnAutoTextConfigChanged;
            _previewDebounceTimer.Stop();
            _autoTextUpdateTimer.Stop();
        };
    }

    /// <summary>
    /// Every ViewModel change queues a preview. Only the two auto-text properties re-evaluate the
    /// auto-text timer.
    /// </summary>
    private void _ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        _SchedulePreviewUpdate();
        if (e.PropertyName is nameof(ViewModel.AutoTextEnabled) or nameof(ViewModel.AutoText))
        {
            _UpdateAutoTextUpdateTimer();
        }
    }

    private void _DraftText_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        _SchedulePreviewUpdate();
        // These DraftText properties feed GetEffectiveAutoTextConfigs, which decides the timer
        // interval.
        if (e.PropertyName is nameof(Core.Shapes.Text.AutoTextEnabled) or nameof(Core.Shapes.Text.AutoText) or nameof(Core.Shapes.Text.AutoTextList) or nameof(Core.Shapes.Text.AutoTextFormat))
        {
            _UpdateAutoTextUpdateTimer();
        }
    }

    private void _DraftConfig_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        _SchedulePreviewUpdate();
    }

    /// <summary>
    /// The timer always stops first. It restarts only when auto text is on, both preview bodies
    /// exist and the engine returns an interval; a null interval leaves it stopped.
    /// </summary>
    private void _UpdateAutoTextUpdateTimer()
    {
        _autoTextUpdateTimer.Stop();

        if (!ViewModel.AutoTextEnabled)
            return;

        if (!_HasPreviewContent())
            return;

        TimeSpan? interval = AutoTextEngine.GetUpdateIntervalMany(ViewModel.DraftText?.GetEffectiveAutoTextConfigs());
        if (interval is null)
            return;

        _autoTextUpdateTimer.Interval = interval.Value;
        _autoTextUpdateTimer.Start();
    }

    private bool _HasPreviewContent()
    {
        // Fast path: when the cache already holds both names, the document is not scanned.
        bool hasCylinder = _generatedBodies.FirstOrDefault(b => b.Name == "RotaryRingText_Preview_Cylinder") != null;
        bool hasText = _generatedBodies.FirstOrDefault(b => b.Name == "RotaryRingText_Preview_Text") != null;
        if (hasCylinder && hasText)
        {
            return true;
        }

        if (CoreContext.Current?.Document == null)
        {
            return false;
        }

        Body? cylinderBody = null;
        Body? textBody = null;
        // With duplicate names the later body in the document wins, because each match overwrites
        // the earlier one.
        foreach (InteractiveEntity entity in CoreContext.Current.Document)
        {
            if (entity is not Body body || body.Name == null)
            {
                continue;
            }

            if (body.Name == "RotaryRingText_Preview_Cylinder")
            {
                cylinderBody = body;
            }
            else if (body.Name == "RotaryRingText_Preview_Text")
            {
                textBody = body;
            }
        }

        // Only preview-named entries are replaced; any other bodies in the list stay.
        _generatedBodies.RemoveAll(b => b.Name == "RotaryRingText_Preview_Cylinder" || b.Name == "RotaryRingText_Preview_Text");
        if (cylinderBody != null)
        {
            _generatedBodies.Add(cylinderBody);
        }
        if (textBody != null)
        {
            _generatedBodies.Add(textBody);
        }

        // The cache is refreshed even when this returns false, so a lone body found here stays
        // cached.
        return cylinderBody != null && textBody != null;
    }

    private void _SchedulePreviewUpdate()
    {
        // Without both preview bodies, edits do nothing until Preview is clicked.
        if (!_HasPreviewContent())
        {
            return;
        }

        _previewDebounceTimer.Stop();
        _previewDebounceTimer.Start();
    }

    private void _TryUpdatePreview()
    {
        if (_isUpdatingPreview)
        {
            return;
        }

        if (!_HasPreviewContent())
        {
            return;
        }

        _isUpdatingPreview = true;
        try
        {
            // allowCreate false means edits only update existing preview bodies and never create
            // them.
            ViewModel.UpdatePreview(_generatedBodies, allowCreate: false);
        }
        finally
        {
            // Reset in finally so an exception from UpdatePreview does not block later refreshes.
            _isUpdatingPreview = false;
        }
    }

    private void _ApplyState(RotaryRingTextDialogState state)
    {
        if (state == null)
            return;

        ViewModel.TextContent = state.TextContent ?? ViewModel.TextContent;
        ViewModel.CharAngleDeg = state.CharAngleDeg;
        ViewModel.CharSpacingDeg = state.CharSpacingDeg;
        ViewModel.TextHeightMm = state.TextHeightMm;
        ViewModel.WorkDiameterMm = state.WorkDiameterMm;
        ViewModel.StartAngle = state.StartAngle;
        ViewModel.CenterOffset = state.CenterOffset;

        if (state.IsOuterMode)
        {
            ViewModel.IsOuterMode = true;
        }
        else
        {
            ViewModel.IsInnerMode = true;
        }

        // 自动文本状态
        if (!state.SelectedAutoTextComponent.IsNullOrEmpty())
            ViewModel.SelectedAutoTextComponent = state.SelectedAutoTextComponent;
        if (state.AutoText != null)
            ViewModel.AutoText = state.AutoText;
        // Applied unconditionally, so a stored false turns auto text off.
        ViewModel.AutoTextEnabled = state.AutoTextEnabled;

        // 字体
        if (ViewModel.AvailableProjectFonts != null && ViewModel.AvailableProjectFonts.Count > 0)
        {
            var targetFont = !state.FontPath.IsNullOrEmpty()
                ? ViewModel.AvailableProjectFonts.FirstOrDefault(f => f.FullPath == state.FontPath) ??
                  ViewModel.AvailableProjectFonts.FirstOrDefault(f => f.Name == state.FontName)
                : null;

            if (targetFont == null && !state.FontName.IsNullOrEmpty())
            {
                targetFont = ViewModel.AvailableProjectFonts.FirstOrDefault(f => f.Name == state.FontName);
            }

            if (targetFont != null)
            {
                ViewModel.SelectedFont = targetFont;
            }
        }

        // 粗体/斜体
        ViewModel.DraftText.IsBold = state.IsBold;
        ViewModel.IsItalic = state.IsItalic;
        // 雕刻参数
        if (state.TextEngravingConfig != null)
            ViewModel.TextEngravingConfig = state.TextEngravingConfig;
    }

    private void _SaveState()
    {
        if (CoreContext.Current == null)
            return;

        try
        {
            // Unlike the exported copy, this state keeps the auto-text settings.
            var state = new RotaryRingTextDialogState
            {
                TextContent = ViewModel.TextContent,
                SelectedAutoTextComponent = ViewModel.SelectedAutoTextComponent,
                AutoTextEnabled = ViewModel.AutoTextEnabled,
                AutoText = ViewModel.AutoText,
                CharAngleDeg = ViewModel.CharAngleDeg,
                CharSpacingDeg = ViewModel.CharSpacingDeg,
                TextHeightMm = ViewModel.TextHeightMm,
                WorkDiameterMm = ViewModel.WorkDiameterMm,
                StartAngle = ViewModel.StartAngle,
                CenterOffset = ViewModel.CenterOffset,
                IsOuterMode = ViewModel.IsOuterMode,
                FontName = ViewModel.SelectedFont?.Name,
                FontPath = ViewModel.SelectedFont?.FullPath,
                IsBold = ViewModel.DraftText.IsBold,
                IsItalic = ViewModel.IsItalic,
                TextEngravingConfig = ViewModel.TextEngravingConfig
            };
            CoreContext.Current.SaveLocalSettings(_RotaryRingTextDialogStateSettingsKey, state);
        }
        catch (Exception)
        {
            // 存储出错不影响关闭流程。
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Keyboard.ClearFocus();
        Close();
    }

    private void ManageAutoText_Click(object sender, RoutedEventArgs e)
    {
        Keyboard.ClearFocus();
        var dialog = new AutoTextDialog(ViewModel.DraftText)
        {
            Owner = this
        };

        // Only a confirmed auto-text dialog turns auto text on and refreshes the timer and
        // preview.
        if (dialog.ShowDialog() == true)
        {
            ViewModel.AutoTextEnabled = true;
            _UpdateAutoTextUpdateTimer();
            _SchedulePreviewUpdate();
        }
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        Messages.Info(Tr.T("Rotary_MsgEditNotImpl"));
    }

    private void Advanced_Click(object sender, RoutedEventArgs e)
    {
        Keyboard.ClearFocus();
        // The advanced dialog edits a separate draft. The values are copied back only on
        // confirmation, so cancelling changes nothing.
        var advDraft = new RotaryRingTextAdvancedDraftViewModel(ViewModel.StartAngle, ViewModel.CenterOffset);
        var dialog = new RotaryAdvancedSettingsDialog(advDraft) { Owner = this };
        if (dialog.ShowDialog() == true)
        {
            ViewModel.StartAngle = advDraft.StartAngle;
            ViewModel.CenterOffset = advDraft.CenterOffset;
        }
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        Keyboard.ClearFocus();
        // Same fields as _SaveState except AutoTextEnabled and AutoText, which keep their
        // defaults.
        var state = new RotaryRingTextDialogState
        {
            TextContent = ViewModel.TextContent,
            SelectedAutoTextComponent = ViewModel.SelectedAutoTextComponent,
            CharAngleDeg = ViewModel.CharAngleDeg,
            CharSpacingDeg = ViewModel.CharSpacingDeg,
            TextHeightMm = ViewModel.TextHeightMm,
            WorkDiameterMm = ViewModel.WorkDiameterMm,
            StartAngle = ViewModel.StartAngle,
            CenterOffset = ViewModel.CenterOffset,
            IsOuterMode = ViewModel.IsOuterMode,
            FontName = ViewModel.SelectedFont?.Name,
            FontPath = ViewModel.SelectedFont?.FullPath,
            IsBold = ViewModel.DraftText.IsBold,
            IsItalic = ViewModel.IsItalic,
            TextEngravingConfig = ViewModel.TextEngravingConfig
        };
        BlkParameterFile.TryExport(this,
            "RotaryRingText",
            "RotaryRingText.blk",
            state);
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        Keyboard.ClearFocus();
        // State is applied only when the import returns true, through the same path as restore.
        // Exported files leave out the auto-text settings, so the current ones are kept.
        if (BlkParameterFile.TryImport(this,
                "RotaryRingText",
                out RotaryRingTextDialogState? state))
        {
            // TryImport returning true is relied on to mean the state is non-null.
            state!.AutoTextEnabled = ViewModel.AutoTextEnabled;
            state.AutoText = ViewModel.AutoText;
            _ApplyState(state);
        }
    }

    private void Preview_Click(object sender, RoutedEventArgs e)
    {
        Keyboard.ClearFocus();
        // 点击预览：更新文本生成。
        ViewModel.UpdatePreview(_generatedBodies, allowCreate: true);
        // The timer runs only while both preview bodies exist, so it is re-evaluated once this
        // click may have created them.
        _UpdateAutoTextUpdateTimer();
    }
}
