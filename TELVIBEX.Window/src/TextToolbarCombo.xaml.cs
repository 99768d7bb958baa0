/*
 * Holds a font's display name and full path as settable strings.
 */
namespace TELVIBEX.Window
{
    public class TextToolbarFontItem
    {
        public string Name { get; set; }

        public string FullPath { get; set; }
    }
}
