using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes
{
    /// <summary>
    /// The cached outline of one character of a text, kept per index so an edit rebuilds only the
    /// characters that changed.
    /// </summary>
    internal sealed class TextCharacterCache
    {
        public char Character;

        /// <summary>
        /// True once CachedShape holds the character's built outline.
        /// </summary>
        public bool IsValid;

        /// <summary>
        /// True when the character must be rebuilt on the next make.
        /// </summary>
        public bool IsDirty;

        public TopoDS_Shape CachedShape;

        public double Width;
    }
}
