/*
 * Contract for placing property pages by sorting key or after another page, removing them, and
 * hiding a range of keys.
 */
namespace TELVIBEX.Interaction.Panels;

public interface IPropertyPanelManager
{
    public void AddPanel(PropertyPanel panel, int sortingKey);
    public void AddPanel(PropertyPanel panel, PropertyPanel insertAfter);
    public void RemovePanel(PropertyPanel panel);
    public void HidePanels(int firstSortingKey, int lastSortingKey);
}
