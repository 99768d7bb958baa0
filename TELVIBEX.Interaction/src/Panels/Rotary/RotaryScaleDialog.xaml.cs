/*
 * Shows the rotary scale dialog and keeps its settings across sessions: the constructor creates a
 * RotaryScaleViewModel, binds it as the DataContext and restores any state saved in local
 * settings. Settings move between the view model and the serializable RotaryScaleDialogState in
 * two directions: _CreateStateFromViewModel for saving and export, and _ApplyState for loading and
 * import. A property added to one must be added to both methods and to the state class. State is
 * saved whenever the window closes, and the advanced dialog edits the same view model, so its
 * changes are saved too.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core;
using TELVIBEX.Core.Rotary;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Interaction.Editors.Shapes;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Presentation;

namespace TELVIBEX.Interaction.Panels.Rotary;

public partial class RotaryScaleDialog : Dialog {
    /// <summary>
    /// Shared by the load in the constructor and the save in _SaveState; changing it leaves
    /// previously saved state unread.
    /// </summary>
    private const string _RotaryScaleDialogStateSettingsKey = "RotaryScaleDialogState";

    public RotaryScaleViewModel ViewModel { get; }

    public RotaryScaleDialog() : base(null) {
        InitializeComponent();
        ViewModel = new RotaryScaleViewModel();
        this.DataContext = ViewModel;

        // 讀取儲存的設定
        var loadedState = CoreContext.Current?.LoadLocalSettings<RotaryScaleDialogState>(_RotaryScaleDialogStateSettingsKey);
        if (loadedState != null) {
            _ApplyState(loadedState);
        }

        // Clearing focus first makes a focused input lose focus before the values are read. In
        // WPF, a text binding with the default trigger pushes its value on lost focus, so
        // otherwise the last edit could be missed.
        this.Closing += (_, _) => {
            System.Windows.Input.Keyboard.ClearFocus();
            _SaveState();
        };
    }

    /// <summary>
    /// Copies the state onto the view model one property at a time. Null input is ignored, and
    /// imported files take the same path as saved settings.
    /// </summary>
    private void _ApplyState(RotaryScaleDialogState state) {
        if (state == null) return;

        ViewModel.Diameter = state.Diameter;
        ViewModel.StartAngle = state.StartAngle;
        ViewModel.IncludeAngle = state.IncludeAngle;
        ViewModel.TickCount = state.TickCount;
        ViewModel.CenterOffset = state.CenterOffset;
        ViewModel.ScaleLayers = state.ScaleLayers;
        ViewModel.IsDirectionUp = state.IsDirectionUp;
        // The direction is stored as an int. A value that matches no RotaryAxisDirection member,
        // such as one from an edited or imported file, leaves the current direction unchanged
        // instead of setting an undefined enum value.
        if (Enum.IsDefined(typeof(RotaryAxisDirection), state.AxisDirection)) {
            ViewModel.AxisDirection = (RotaryAxisDirection)state.AxisDirection;
        }

        ViewModel.Line1Length = state.Line1Length;
        ViewModel.Line1Width = state.Line1Width;
        ViewModel.IsLine1TextEnabled = state.IsLine1TextEnabled;
        ViewModel.Line1TextStartValue = state.Line1TextStartValue;
        ViewModel.Line1TextDecimals = state.Line1TextDecimals;
        ViewModel.Line1TextIncrement = state.Line1TextIncrement;
        ViewModel.Line1TextRotationAngle = state.Line1TextRotationAngle;
        ViewModel.Line1TextDistance = state.Line1TextDistance;
        ViewModel.Line1TextHeight = state.Line1TextHeight;
        ViewModel.Line1CharSpacing = state.Line1CharSpacing;
        
        ViewModel.IsLine2Enabled = state.IsLine2Enabled;
        ViewModel.Line2Interval = state.Line2Interval;
        ViewModel.Line2Length = state.Line2Length;
        ViewModel.Line2Width = state.Line2Width;
        ViewModel.IsLine2TextEnabled = state.IsLine2TextEnabled;
        ViewModel.Line2TextStartValue = state.Line2TextStartValue;
        ViewModel.Line2TextDecimals = state.Line2TextDecimals;
        ViewModel.Line2TextIncrement = state.Line2TextIncrement;
        ViewModel.Line2TextRotationAngle = state.Line2TextRotationAngle;
        ViewModel.Line2TextDistance = state.Line2TextDistance;
        ViewModel.Line2TextHeight = state.Line2TextHeight;
        ViewModel.Line2CharSpacing = state.Line2CharSpacing;

        // Each engraving config is replaced only when the state carries one, so a missing config
        // keeps the view model's current one.
        if (state.Line1EngravingConfig != null)
            ViewModel.Line1EngravingConfig = state.Line1EngravingConfig;
        if (state.Line1TextEngravingConfig != null)
            ViewModel.Line1TextEngravingConfig = state.Line1TextEngravingConfig;
        if (state.Line2EngravingConfig != null)
            ViewModel.Line2EngravingConfig = state.Line2EngravingConfig;
        if (state.Line2TextEngravingConfig != null)
            ViewModel.Line2TextEngravingConfig = state.Line2TextEngravingConfig;

        // Fonts are restored only when the project offers fonts. For each line the saved path is
        // matched first, then the saved name, and otherwise the current selection is kept. For
        // example, if the path is no longer in the list but a font with the saved name is, that
        // font is chosen. If neither matches, nothing changes.
        if (ViewModel.AvailableProjectFonts != null && ViewModel.AvailableProjectFonts.Count > 0) {
            if (!string.IsNullOrEmpty(state.Line1FontPath)) {
                ViewModel.Line1SelectedFont = ViewModel.AvailableProjectFonts.FirstOrDefault(f => f.FullPath == state.Line1FontPath) ??
                                              ViewModel.AvailableProjectFonts.FirstOrDefault(f => f.Name == state.Line1FontName) ??
                                              ViewModel.Line1SelectedFont;
            } else if (!string.IsNullOrEmpty(state.Line1FontName)) {
                ViewModel.Line1SelectedFont = ViewModel.AvailableProjectFonts.FirstOrDefault(f => f.Name == state.Line1FontName) ??
                                              ViewModel.Line1SelectedFont;
            }
            if (!string.IsNullOrEmpty(state.Line2FontPath)) {
                ViewModel.Line2SelectedFont = ViewModel.AvailableProjectFonts.FirstOrDefault(f => f.FullPath == state.Line2FontPath) ??
                                              ViewModel.AvailableProjectFonts.FirstOrDefault(f => f.Name == state.Line2FontName) ??
                                              ViewModel.Line2SelectedFont;
            } else if (!string.IsNullOrEmpty(state.Line2FontName)) {
                ViewModel.Line2SelectedFont = ViewModel.AvailableProjectFonts.FirstOrDefault(f => f.Name == state.Line2FontName) ??
                                              ViewModel.Line2SelectedFont;
            }
        }
    }

    /// <summary>
    /// Does nothing without a current context. Any exception from building or writing the state is
    /// swallowed, so a failed save does not interrupt closing the window.
    /// </summary>
    private void _SaveState() {
        if (CoreContext.Current == null) return;

        try {
            var state = _CreateStateFromViewModel();
            CoreContext.Current.SaveLocalSettings(_RotaryScaleDialogStateSettingsKey, state);
        } catch (Exception) {
        }
    }

    /// <summary>
    /// Builds a snapshot used for both saving and export. The axis direction is written as its int
    /// value. Each font is stored by both name and path, and both are null when no font is
    /// selected. These match the lookups in _ApplyState.
    /// </summary>
    private RotaryScaleDialogState _CreateStateFromViewModel() {
        return new RotaryScaleDialogState {
            Diameter = ViewModel.Diameter,
            StartAngle = ViewModel.StartAngle,
            IncludeAngle = ViewModel.IncludeAngle,
            TickCount = ViewModel.TickCount,
            CenterOffset = ViewModel.CenterOffset,
            ScaleLayers = ViewModel.ScaleLayers,
            IsDirectionUp = ViewModel.IsDirectionUp,
            AxisDirection = (int)ViewModel.AxisDirection,

            Line1Length = ViewModel.Line1Length,
            Line1Width = ViewModel.Line1Width,
            IsLine1TextEnabled = ViewModel.IsLine1TextEnabled,
            Line1TextStartValue = ViewModel.Line1TextStartValue,
            Line1TextDecimals = ViewModel.Line1TextDecimals,
            Line1TextIncrement = ViewModel.Line1TextIncrement,
            Line1TextRotationAngle = ViewModel.Line1TextRotationAngle,
            Line1TextDistance = ViewModel.Line1TextDistance,
            Line1FontName = ViewModel.Line1SelectedFont?.Name,
            Line1FontPath = ViewModel.Line1SelectedFont?.FullPath,
            Line1TextHeight = ViewModel.Line1TextHeight,
            Line1CharSpacing = ViewModel.Line1CharSpacing,

            IsLine2Enabled = ViewModel.IsLine2Enabled,
            Line2Interval = ViewModel.Line2Interval,
            Line2Length = ViewModel.Line2Length,
            Line2Width = ViewModel.Line2Width,
            IsLine2TextEnabled = ViewModel.IsLine2TextEnabled,
            Line2TextStartValue = ViewModel.Line2TextStartValue,
            Line2TextDecimals = ViewModel.Line2TextDecimals,
            Line2TextIncrement = ViewModel.Line2TextIncrement,
            Line2TextRotationAngle = ViewModel.Line2TextRotationAngle,
            Line2TextDistance = ViewModel.Line2TextDistance,
            Line2FontName = ViewModel.Line2SelectedFont?.Name,
            Line2FontPath = ViewModel.Line2SelectedFont?.FullPath,
            Line2TextHeight = ViewModel.Line2TextHeight,
            Line2CharSpacing = ViewModel.Line2CharSpacing,

            Line1EngravingConfig = ViewModel.Line1EngravingConfig,
            Line1TextEngravingConfig = ViewModel.Line1TextEngravingConfig,
            Line2EngravingConfig = ViewModel.Line2EngravingConfig,
            Line2TextEngravingConfig = ViewModel.Line2TextEngravingConfig
        };
    }
    
    /// <summary>
    /// Closing raises the Closing handler, which saves the state.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) {
        Keyboard.ClearFocus();
        Close();
    }

    /// <summary>
    /// Passes the dialog's own view model, since DataContext is set to ViewModel in the
    /// constructor. ShowDialog blocks until the advanced dialog closes, and its edits land directly
    /// in the shared view model.
    /// </summary>
    private void Advanced_Click(object sender, RoutedEventArgs e) {
        Keyboard.ClearFocus();
        var dialog = new RotaryAdvancedSettingsDialog((RotaryScaleViewModel)this.DataContext) { Owner = this };
        dialog.ShowDialog();
    }

    /// <summary>
    /// Exports the same snapshot that closing saves, under the "RotaryScale" tag with
    /// "RotaryScale.blk" as the file name.
    /// </summary>
    private void Export_Click(object sender, RoutedEventArgs e) {
        Keyboard.ClearFocus();
        BlkParameterFile.TryExport(this, "RotaryScale", "RotaryScale.blk", _CreateStateFromViewModel());
    }

    /// <summary>
    /// Nothing changes when TryImport returns false. Otherwise the imported values replace the
    /// current ones and are saved with the rest when the dialog closes.
    /// </summary>
    private void Import_Click(object sender, RoutedEventArgs e) {
        Keyboard.ClearFocus();
        if (!BlkParameterFile.TryImport(this, "RotaryScale", out RotaryScaleDialogState imported)) return;

        _ApplyState(imported);
    }
}

/// <summary>
/// 旋轉刻度對話框的可匯出狀態物件。
/// </summary>
[SerializeType]
internal sealed class RotaryScaleDialogState {
    [SerializeMember]
    public double Diameter { get; set; }
    [SerializeMember]
    public double StartAngle { get; set; }
    [SerializeMember]
    public double IncludeAngle { get; set; }
    [SerializeMember]
    public int TickCount { get; set; }
    [SerializeMember]
    public double CenterOffset { get; set; }
    [SerializeMember]
    public int ScaleLayers { get; set; }
    [SerializeMember]
    public bool IsDirectionUp { get; set; }
    /// <summary>
    /// Holds the int form of RotaryAxisDirection. _ApplyState checks it against the enum before
    /// use.
    /// </summary>
    [SerializeMember]
    public int AxisDirection { get; set; }

    [SerializeMember]
    public double Line1Length { get; set; }
    [SerializeMember]
    public double Line1Width { get; set; }
    [SerializeMember]
    public bool IsLine1TextEnabled { get; set; }
    [SerializeMember]
    public double Line1TextStartValue { get; set; }
    [SerializeMember]
    public int Line1TextDecimals { get; set; }
    [SerializeMember]
    public double Line1TextIncrement { get; set; }
    [SerializeMember]
    public double Line1TextRotationAngle { get; set; }
    [SerializeMember]
    public double Line1TextDistance { get; set; }
    /// <summary>
    /// The name is kept alongside the path so that loading can fall back to a name match when the
    /// path is not found.
    /// </summary>
    [SerializeMember]
    public string Line1FontName { get; set; }
    [SerializeMember]
    public string Line1FontPath { get; set; }
    [SerializeMember]
    public double Line1TextHeight { get; set; }
    [SerializeMember]
    public double Line1CharSpacing { get; set; }

    [SerializeMember]
    public bool IsLine2Enabled { get; set; }
    [SerializeMember]
    public int Line2Interval { get; set; }
    [SerializeMember]
    public double Line2Length { get; set; }
    [SerializeMember]
    public double Line2Width { get; set; }
    [SerializeMember]
    public bool IsLine2TextEnabled { get; set; }
    [SerializeMember]
    public double Line2TextStartValue { get; set; }
    [SerializeMember]
    public int Line2TextDecimals { get; set; }
    [SerializeMember]
    public double Line2TextIncrement { get; set; }
    [SerializeMember]
    public double Line2TextRotationAngle { get; set; }
    [SerializeMember]
    public double Line2TextDistance { get; set; }
    [SerializeMember]
    public string Line2FontName { get; set; }
    [SerializeMember]
    public string Line2FontPath { get; set; }
    [SerializeMember]
    public double Line2TextHeight { get; set; }
    [SerializeMember]
    public double Line2CharSpacing { get; set; }

    /// <summary>
    /// Any of these may be null in a stored or imported state, in which case _ApplyState leaves the
    /// matching view model config as it is.
    /// </summary>
    [SerializeMember]
    public EngravingConfig Line1EngravingConfig { get; set; }
    [SerializeMember]
    public EngravingConfig Line1TextEngravingConfig { get; set; }
    [SerializeMember]
    public EngravingConfig Line2EngravingConfig { get; set; }
    [SerializeMember]
    public EngravingConfig Line2TextEngravingConfig { get; set; }
}
