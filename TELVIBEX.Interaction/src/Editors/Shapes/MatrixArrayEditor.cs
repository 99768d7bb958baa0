using TELVIBEX.Core.Shapes;
using TELVIBEX.Presentation;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    /// <summary>
    /// Editor that allows in-place editing of <see cref="TELVIBEX.Core.Shapes.MatrixArrayShape"/>.
    /// </summary>
    public sealed class MatrixArrayEditor : ArrayProxyEditor<MatrixArrayShape>
    {
        /// <summary>
        /// Runs at startup; without it the editing framework cannot find an editor for
        /// MatrixArrayShape.
        /// </summary>
        [AutoRegister]
        internal static void Register()
        {
            Editor<MatrixArrayShape>.RegisterEditor<MatrixArrayEditor>();
        }
    }
}
