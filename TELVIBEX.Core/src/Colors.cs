using TELVIBEX.Common;

namespace TELVIBEX.Core
{
    /// <summary>
    /// Fixed colours of the interactive feedback (handles, markers, hint lines).
    /// </summary>
    public static class Colors
    {
        // Handles and hint lines of the editing actions.
        public static readonly Color ActionBlue = new(0f, 0.4f, 1f);
        public static readonly Color ActionRed = new(1f, 0f, 0f);
        public static readonly Color ActionGreen = new(0f, 0.8f, 0f);
        public static readonly Color ActionWhite = new(1f, 1f, 1f);

        // Marker states, as a marker draws itself: yellow by default, orange when selected.
        public static readonly Color Marker = new(1f, 1f, 0f);
        public static readonly Color Selection = new(1f, 0.5f, 0f);
        public static readonly Color Highlight = new(0f, 1f, 1f);

        // The snap candidate green of the drawing feedback.
        public static readonly Color FilteredSubshapes = new(0.05f, 0.5f, 0.25f);

        // The workspace's default auxiliary colour.
        public static readonly Color Auxillary = new(0f, 0.5f, 1f);
    }
}
