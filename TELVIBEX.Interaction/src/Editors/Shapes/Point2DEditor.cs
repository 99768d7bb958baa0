/*
 * Opens a Point2DPropertyPanel for the edited point when the editor starts. It adds no tools and
 * keeps no state. The AutoRegister hook registers it as the editor for Point2D.
 */
using System.Windows.Markup;
using TELVIBEX.Core.Shapes;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    /// <summary>
    /// Editor for the <see cref="Point2D"/> in the application.
    /// </summary>
    public sealed class Point2DEditor : Editor<Point2D>
    {
        protected override void OnStart()
        {
            this.CreatePanel<Point2DPropertyPanel>(Entity);
        }

        protected override void OnStop()
        {
        }

        [TELVIBEX.Common.AutoRegister]
        internal new static void Register()
        {
            Editor<Point2D>.RegisterEditor<Point2DEditor>();
        }
    }
}
