/*
 * Presents an ExtensionAxis's settings as bindable panel properties. Every setter does nothing
 * without an axis and writes only when the value actually changes. Getters return false or 0 when
 * there is no axis. Initialize subscribes to the axis's PropertyChanged, and
 * _ExtensionAxis_PropertyChanged re-raises the matching panel properties, so changes made
 * elsewhere, such as in the extend dialog, reach the bindings. Cleanup detaches the embedded body
 * panel, unsubscribes and drops the axis reference.
 */
using System.Windows.Controls;
using TELVIBEX.Common;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Interaction.Editors.Shapes.Primitives;
using TELVIBEX.Interaction.Panels;

namespace TELVIBEX.Interaction.Editors.Shapes;

/// <summary>
/// <see cref="TELVIBEX.Core.Shapes.ExtensionAxis"/> 的属性面板。
/// </summary>
public partial class ExtensionAxisPropertyPanel : PropertyPanel
{
    public ExtensionAxis? ExtensionAxis { get; private set; }

    /// <summary>
    /// IsAxis1 and IsAxis2 behave as a radio pair. Setting either to false is ignored, so only the
    /// option being checked writes AxisIndex.
    /// </summary>
    public bool IsAxis1
    {
        get => ExtensionAxis?.AxisIndex == 1;
        set
        {
            if (ExtensionAxis is null) return;
            if (value && ExtensionAxis.AxisIndex != 1)
                ExtensionAxis.AxisIndex = 1;
        }
    }

    public bool IsAxis2
    {
        get => ExtensionAxis?.AxisIndex == 2;
        set
        {
            if (ExtensionAxis is null) return;
            if (value && ExtensionAxis.AxisIndex != 2)
                ExtensionAxis.AxisIndex = 2;
        }
    }

    public bool CalibrateZero
    {
        get => ExtensionAxis?.CalibrateZero ?? false;
        set
        {
            if (ExtensionAxis is null) return;
            if (ExtensionAxis.CalibrateZero != value)
                ExtensionAxis.CalibrateZero = value;
        }
    }

    public bool OnlyOnceZero
    {
        get => ExtensionAxis?.OnlyOnceZero ?? false;
        set
        {
            if (ExtensionAxis is null) return;
            if (ExtensionAxis.OnlyOnceZero != value)
                ExtensionAxis.OnlyOnceZero = value;
        }
    }

    public bool RelativePosition
    {
        get => ExtensionAxis?.RelativePosition ?? false;
        set
        {
            if (ExtensionAxis is null) return;
            if (ExtensionAxis.RelativePosition != value)
                ExtensionAxis.RelativePosition = value;
        }
    }

    public double MovePulses
    {
        get => ExtensionAxis?.MovePulses ?? 0;
        set
        {
            if (ExtensionAxis is null) return;
            if (ExtensionAxis.MovePulses != value)
                ExtensionAxis.MovePulses = value;
        }
    }

    public override void Initialize(BaseObject instance)
    {
        // A non-ExtensionAxis instance leaves the panel with a null axis, and every property then
        // reads as its default.
        ExtensionAxis = instance as ExtensionAxis;
        if (ExtensionAxis is not null)
            ExtensionAxis.PropertyChanged += _ExtensionAxis_PropertyChanged;
        InitializeComponent();

        if (ExtensionAxis?.Body is not null)
            EmbeddedBody?.Initialize(ExtensionAxis.Body);

        // The embedded body panel already shows the axis body, so a separate sibling body panel is
        // removed.
        this.RemoveSiblingPanelOfType<TELVIBEX.Interaction.Editors.Topology.BodyPropertyPanel>();
    }

    public override void Cleanup()
    {
        EmbeddedBody?.Cleanup();
        if (ExtensionAxis is not null)
            ExtensionAxis.PropertyChanged -=_ExtensionAxis_PropertyChanged;
        // Clearing the reference after unsubscribing makes later setter calls no-ops.
        ExtensionAxis = null;
    }

    private void OnExtendButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (ExtensionAxis is null) return;
        // The dialog is modal and owned by the window that hosts this panel.
        var dialog = new ExtensionAxisDialog(ExtensionAxis)
        {
            Owner = System.Windows.Window.GetWindow(this),
        };
        dialog.ShowDialog();
    }

    private void _ExtensionAxis_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // Both radio properties depend on AxisIndex, so both are re-raised.
            case nameof(ExtensionAxis.AxisIndex):
                RaisePropertyChanged(nameof(IsAxis1));
                RaisePropertyChanged(nameof(IsAxis2));
                break;
            case nameof(ExtensionAxis.CalibrateZero):
                RaisePropertyChanged(nameof(CalibrateZero));
                break;
            case nameof(ExtensionAxis.OnlyOnceZero):
                RaisePropertyChanged(nameof(OnlyOnceZero));
                break;
            case nameof(ExtensionAxis.RelativePosition):
                RaisePropertyChanged(nameof(RelativePosition));
                break;
            case nameof(ExtensionAxis.MovePulses):
                RaisePropertyChanged(nameof(MovePulses));
                break;
        }
    }
}
