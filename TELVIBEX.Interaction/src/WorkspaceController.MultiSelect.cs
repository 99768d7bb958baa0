using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Editors.Shapes;

namespace TELVIBEX.Interaction;

public partial class WorkspaceController
{
    /// <summary>
    /// Several selected entities are edited together by the multi-selection editor.
    /// </summary>
    partial void CreateMultiSelectionEditor(IReadOnlyList<InteractiveEntity> entities, ref Editor? editor)
    {
        if (entities.Count < 2)
            return;
        editor = new MultiSelectEditor { Entities = entities.ToArray() };
    }
}
