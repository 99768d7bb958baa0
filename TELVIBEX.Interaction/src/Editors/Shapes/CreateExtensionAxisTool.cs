/*
 * Adds a new extension axis body at the origin to the current document when started, commits it,
 * selects it exclusively and stops at once, with no interactive input.
 */
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Editors.Shapes;


public class CreateExtensionAxisTool : Tool
{
    protected override bool OnStart()
    {
        WorkspaceController!.Selection.SelectEntity(null, SelectionManager.SelectionMode.Exclusive);

        var bodyExtensionAxis = Body.Create(ExtensionAxis.Create());
        bodyExtensionAxis.Position = Pnt.Origin;
        InteractiveContext.Current!.Document!.Add(bodyExtensionAxis);

        CommitChanges();

        WorkspaceController.Selection.SelectEntity(bodyExtensionAxis, SelectionManager.SelectionMode.Exclusive);
        WorkspaceController.Invalidate();

        Stop();

        return true;
    }
}
