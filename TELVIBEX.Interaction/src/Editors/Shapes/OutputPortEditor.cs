/*
 * Registers an editor for output ports that, when started, opens an OutputPortPropertyPanel for
 * its entity among the shapes panels.
 */
using System.Windows;
using TELVIBEX.Core.Shapes;

namespace TELVIBEX.Interaction.Editors.Shapes
{
	public sealed class OutputPortEditor : Editor<OutputPort>
	{
		[AutoRegister]
		internal static void Register( )
		{
			RegisterEditor<OutputPortEditor>( );
		}

		protected override void OnStart( )
		{
			CreatePanel<OutputPortPropertyPanel>( Entity, Panels.PropertyPanelSortingKey.Shapes );
		}
	}
}
