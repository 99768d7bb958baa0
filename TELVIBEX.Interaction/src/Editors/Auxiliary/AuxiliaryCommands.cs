/*
 * Makes the selected datum plane the workspace's working plane. The command's enabled check and
 * its action both use the same selection lookup, so it runs only when exactly one body is selected
 * and that body's shape is a datum plane.
 */
using System.Linq;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Topology;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Auxiliary;

/// <summary>
/// The commands of the auxiliary objects (datum planes).
/// </summary>
public static class AuxiliaryCommands
{
    /// <summary>
    /// Makes the selected datum plane the workspace's working plane.
    /// </summary>
    public static ActionCommand SetWorkingPlaneToDatumPlane { get; } = new(() =>
    {
        var workspace = InteractiveContext.Current?.Workspace;
        if (workspace == null || _SelectedDatumPlane() is not { } datumPlane)
            return;
        workspace.WorkingPlane = datumPlane.GetPlane();
        InteractiveContext.Current.WorkspaceController?.Invalidate();
    }, () => _SelectedDatumPlane() != null)
    {
        Header = () => Strings.Cmd_Aux_SetWorkingPlane_Header,
        Description = () => Strings.Cmd_Aux_SetWorkingPlane_Description,
    };

    private static DatumPlane _SelectedDatumPlane()
    {
        var selected = InteractiveContext.Current?.WorkspaceController?.Selection?.SelectedEntities;
        // A selection of none, or of two or more entities, gives null even when a datum plane is
        // among them.
        return selected is { Count: 1 } && selected.First() is Body { Shape: DatumPlane datumPlane }
            ? datumPlane : null;
    }
}
