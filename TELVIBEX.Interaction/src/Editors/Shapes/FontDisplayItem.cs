namespace TELVIBEX.Interaction.Editors.Shapes
{
    /// <summary>
    /// This is one row in a font picker. FullPath is the value bound to the Text's font path.
    /// </summary>
    public class FontDisplayItem
    {
        public string Name { get; set; }
        public string FullPath { get; set; }
    }
}
