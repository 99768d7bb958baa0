using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Interaction.Panels;

namespace TELVIBEX.Interaction.Editors.Auxiliary;

/// <summary>
/// The datum plane's page. The plane's place is the body's, edited on the body's page.
/// </summary>
public partial class DatumPlanePropertyPanel : PropertyPanel
{
    public DatumPlane DatumPlane { get; private set; }

    public override void Initialize(TELVIBEX.Common.BaseObject instance)
    {
        // DatumPlane is null when the instance is not a datum plane.
        DatumPlane = instance as DatumPlane;

        InitializeComponent();
    }

    public override void Cleanup()
    {
        DatumPlane = null;
    }
}
