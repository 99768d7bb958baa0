/*
 * Keeps a per-workspace on/off flag and revision counter for an outline display of unmapped fills,
 * decides whether a body qualifies for it, and looks up its localized labels. Reads return false
 * or 0 when a workspace has no entry, while SetEnabled and AdvanceRevision create one on demand.
 * Applies checks the controller, the viewport and the enabled flag before the model and shape
 * checks.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Runtime.CompilerServices;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Visual;

internal static class UnmappedFillOutlineDisplay
{
    /// <summary>
    /// Entries are weakly keyed, so they do not keep a workspace alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Workspace, State> States = [];
    private static readonly ResourceManager Labels = new("TELVIBEX.Resources.Strings.OutlineDisplay", typeof(LangManager).Assembly);

    private sealed class State
    {
        internal bool Enabled;
        internal long Revision;
    }

    internal static bool IsEnabled(Workspace workspace) => workspace != null && States.TryGetValue(workspace, out State state) && state.Enabled;

    internal static long Revision(Workspace workspace) => workspace != null && States.TryGetValue(workspace, out State state) ? state.Revision : 0;

    internal static bool SetEnabled(Workspace workspace, bool enabled)
    {
        if (workspace == null) return false;
        State state = States.GetValue(workspace, _ => new State());
        // Returns true only when the flag actually changes, so callers can skip work when nothing
        // changed.
        if (state.Enabled == enabled) return false;
        state.Enabled = enabled;
        return true;
    }

    internal static void AdvanceRevision(Workspace workspace)
    {
        if (workspace != null) States.GetValue(workspace, _ => new State()).Revision++;
    }

    internal static bool HasDisplayContour(Shape shape) => UnmappedFillDisplayGeometry.HasContour(shape);

    internal static bool Applies(WorkspaceController owner, Body body)
    {
        if (owner == null || owner.IsDisposed || !owner.IsNormalThreeDModeActive)
            return false;

        ViewportController viewport = owner.ActiveViewControlller;
        if (viewport == null || viewport.LockedToPlane || !IsEnabled(owner.Workspace) || body == null)
            return false;

        Model model = owner.Workspace.Model;
        // The body and its shape must be the exact instances the model holds under their Guids,
        // and must point back at each other.
        if (model == null
            || body.Model != model
            || !model.Contains(body)
            || model.FindInstance(body.Guid) != body
            || !HasDisplayContour(body.Shape)
            || body.Shape.OwnerDocument != model
            || body.Shape.Body != body
            || model.FindInstance(body.Shape.Guid) != body.Shape
            || UnmappedFillDisplayGeometry.NeedsSerialArrayDisplayPreparation(body.Shape))
            return false;

        return UnmappedFillDisplayGeometry.HasUnmappedFill(body.Shape);
    }

    internal static string Text(string key)
    {
        // For example, "CHT" is lowercased to "cht" and maps to zh-TW, while a null or empty pack
        // id maps to the invariant culture.
        string cultureName = LangManager.CurrentPackId?.ToLowerInvariant() switch
        {
            null or "" or "chs" => "",
            "cht" => "zh-TW",
            _ => "en"
        };
        // Falls back to the key itself when no resource string is found.
        return Labels.GetString(key, CultureInfo.GetCultureInfo(cultureName)) ?? key;
    }
}
