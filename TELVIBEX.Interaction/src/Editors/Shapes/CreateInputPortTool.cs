/*
 * Builds an input port body at the world origin as soon as the tool starts, adds it to the current
 * document, commits the change and leaves it as the only selected entity.
 */
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Presentation;

namespace TELVIBEX.Interaction.Editors.Shapes;

/// <summary>
/// Creates an input port part at the origin and selects it.
/// </summary>
public class CreateInputPortTool : Tool
{
	public Body CreatedBody { get; private set; }

	protected override bool OnStart()
	{
		WorkspaceController.Selection.SelectEntity(null, SelectionManager.SelectionMode.Exclusive);

		var body = Body.Create(InputPort.Create());
		CreatedBody = body;
		// The position is set before Add, so the body joins the document already placed.
		body.Position = Pnt.Origin;

		InteractiveContext.Current.Document.Add(body);
		CommitChanges();
		WorkspaceController.Selection.SelectEntity(body, SelectionManager.SelectionMode.Exclusive);
		WorkspaceController.Invalidate();
		return true;
	}
}
