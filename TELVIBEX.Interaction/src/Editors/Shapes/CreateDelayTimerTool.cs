/*
 * Creates a DelayTimer body (built with the value 10) as soon as the tool starts, with no
 * interactive steps. The body is placed at the origin, added to the document and committed, and
 * then becomes the only selection.
 */
using TELVIBEX.Core;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Core.Shapes;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    // Create DelayTimer tool.
    public class CreateDelayTimerTool : Tool
    {
        /// <summary>
        /// Set in OnStart, and stays null until the tool has started.
        /// </summary>
        public Body CreatedBody { get; private set; }

        protected override bool OnStart()
        {
            this.WorkspaceController.Selection.SelectEntity(null, SelectionManager.SelectionMode.Exclusive);

            var body = Body.Create(DelayTimer.Create(10));
            CreatedBody = body;

            body.Position = Pnt.Origin;
            InteractiveContext.Current.Document.Add(body, true);

            CommitChanges();

            this.WorkspaceController.Selection.SelectEntity(body, SelectionManager.SelectionMode.Exclusive);
            this.WorkspaceController.Invalidate(false, false);

            return true;
        }
    }
}
