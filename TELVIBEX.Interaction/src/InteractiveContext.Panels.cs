using TELVIBEX.Interaction.Panels;

namespace TELVIBEX.Interaction;

public partial class InteractiveContext
{
    private IPropertyPanelManager? _PropertyPanelManager;

    /// <summary>
    /// The panel host that shows the property panels of the editors.
    /// </summary>
    public IPropertyPanelManager? PropertyPanelManager
    {
        get => _PropertyPanelManager;
        set
        {
            if (ReferenceEquals(_PropertyPanelManager, value))
                return;
            _PropertyPanelManager = value;
            RaisePropertyChanged();
        }
    }
}
