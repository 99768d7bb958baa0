namespace TELVIBEX.Interaction.Panels
{
    public abstract partial class PropertyPanel
    {
        /// <summary>
        /// Takes the other pages of type T out of the pane this page was added to, e.g. the body
        /// page a page replaces with an embedded one.
        /// </summary>
        protected void RemoveSiblingPanelOfType<T>() where T : PropertyPanel
        {
            if (PanelManager is not PropertiesPanelModel model)
                return;
            foreach (var sibling in model.PropertyPanels.Select(item => item.Panel).OfType<T>().Where(panel => !ReferenceEquals(panel, this)).ToArray())
                model.RemovePanel(sibling);
        }
    }
}
