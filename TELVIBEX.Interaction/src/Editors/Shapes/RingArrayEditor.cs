using TELVIBEX.Core.Shapes;
using TELVIBEX.Presentation;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    /// <summary>
    /// Editor that allows in-place editing of <see cref="TELVIBEX.Core.Shapes.RingArrayShape"/>.
    /// </summary>
    public sealed class RingArrayEditor : ArrayProxyEditor<RingArrayShape>
    {
        /// <summary>
        /// Runs at startup; without it RingArrayShape has no registered editor for in-place
        /// editing.
        /// </summary>
        [AutoRegister]
        internal static void Register()
        {
            Editor<RingArrayShape>.RegisterEditor<RingArrayEditor>();
        }
    }
}
