/*
 * Edits a path text in the properties panel and hosts an embedded body panel for the path text's
 * body. Initialize builds the view with itself as data context, initializes the embedded panel,
 * removes a sibling BodyPropertyPanel and subscribes to the embedded panel's apply request. Each
 * such request applies the pending edits of every text content panel in the same properties model
 * that targets this path text. Cleanup unsubscribes and drops the target.
 */
using System;
using System.Linq;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Editors.Topology;
using TELVIBEX.Interaction.Panels;
namespace TELVIBEX.Interaction.Editors.Shapes
{
    public partial class PathTextPropertyPanel : Panels.PropertyPanel
    {
        public Core.Shapes.PathText PathText { get; private set; }


        public override void Cleanup()
        {
            if (EmbeddedBody != null)
                EmbeddedBody.ApplyRequested -= _EmbeddedBody_ApplyRequested;
            EmbeddedBody?.Cleanup();
            PathText = null;
        }

        public override void Initialize(Common.BaseObject instance)
        {
            PathText = instance as Core.Shapes.PathText;
            DataContext = this;
            InitializeComponent();
            if (PathText?.Body != null)
                EmbeddedBody?.Initialize(PathText.Body);
            this.RemoveSiblingPanelOfType<BodyPropertyPanel>();
            EmbeddedBody.ApplyRequested += _EmbeddedBody_ApplyRequested;
        }

        private void _EmbeddedBody_ApplyRequested(object sender, EventArgs e)
        {
            ApplyPendingChanges();
        }

        public override void ApplyPendingChanges()
        {
            // Nothing is applied before Initialize has bound a path text, or when the manager is
            // not a PropertiesPanelModel.
            if (PathText == null || PanelManager is not PropertiesPanelModel propertiesModel)
                return;

            // ToArray snapshots the matching panels, so a panel's apply that changes the panel
            // list cannot break this loop.
            foreach (var panel in propertiesModel.PropertyPanels
                .Select(item => item.Panel)
                .OfType<TextContentPropertyPanel>()
                .Where(panel => panel.Target == PathText)
                .ToArray())
            {
                panel.ApplyPendingChanges();
            }
        }
    }
}
