/*
 * Runs the auto-connect command, which joins selected open curve bodies whose ends lie within a
 * user-chosen tolerance into single PathCurve bodies. The command reads a tolerance from a dialog
 * and keeps each editable body that holds exactly one open, non-empty path. It then links every
 * pair of entries with nearby endpoints in a union-find array and merges each group of two or
 * more. Each merged path must pass validation before its source bodies are deleted and a new body
 * is added. Removal, addition and the undo commit all run inside one ProcessingScope.
 */
namespace TELVIBEX.Interaction;
using System.Buffers;
using System.Text.Json;
using TELVIBEX.Occt;
using TELVIBEX.Core;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Topology;
using Document = TELVIBEX.Core.Topology.Model;
using TELVIBEX.Core.Shapes;
using static TELVIBEX.Core.Shapes.Boolean2DTool;
using TELVIBEX.Resources.Localization;

/// <summary>
/// Model commands - auto-connect curves
/// </summary>
public static partial class ModelCommands
{
    #region Auto-Connect Curves

    [CommandMethod(CmdNames.Connector)]
    static void _AutoConnectCurves()
    {
        var context = InteractiveContext.Current;
        var selection = context?.WorkspaceController?.Selection;
        // Without a selection the command ends silently, before any dialog or message.
        if (selection == null) return;

        // ----- Tolerance dialog -----
        var dlg = new Dialogs.AutoConnectDialog(_LastAutoConnectToleranceMm);
        if (!dlg.ShowDialog()) return;
        double TolMm = dlg.ToleranceMm;
        // The tolerance is remembered as soon as the dialog is accepted, so it stays even when the
        // run is later rejected.
        _LastAutoConnectToleranceMm = TolMm;
        var entityCandidates = selection.SelectedEntities.OfType<Body>()
            .Where(b => b.Shape is INodeEditable)
            .ToList();
        TELVIBEX.Core.Diagnostics.HardwareRuntimeLog.Write(
            "UI.AutoConnect.Request",
            "Auto-connect was requested for selected editable bodies.",
            new Dictionary<string, object?>
            {
                ["toleranceMm"] = TolMm,
                ["selectedEntityCount"] = selection.SelectedEntities.Count,
                ["candidateCount"] = entityCandidates.Count,
                ["candidateNames"] = string.Join(",", entityCandidates.Select(body => body.Name)),
                ["candidateGuids"] = string.Join(",", entityCandidates.Select(body => body.Guid))
            });

        // Collect ALL selected bodies that are editable curves
        var candidates = entityCandidates;

        // This counts only bodies whose shape is INodeEditable, whatever else is selected.
        if (candidates.Count < 2)
        {
            TELVIBEX.Core.Diagnostics.HardwareRuntimeLog.Write(
                "UI.AutoConnect.Rejected",
                "Fewer than two editable bodies were selected.",
                new Dictionary<string, object?>
                {
                    ["toleranceMm"] = TolMm,
                    ["candidateCount"] = candidates.Count
                });
            Messages.Warning(Tr.T("ModelCmd_AutoConnectNeed2"), Tr.T("ModelCmd_AutoConnectNeed2Detail"));
            return;
        }

        // Extract single-segment open curves with transformed local-space endpoints.
        var entries = new List<(Body Body, CurvePath Path, Pnt StartLocal, Pnt EndLocal)>();
        foreach (var body in candidates)
        {
            var paths = ((INodeEditable)body.Shape).GetCurvePaths();
            // Bodies holding no path or several paths are dropped without a message.
            if (paths == null || paths.Count != 1) continue;
            var path = paths[0];
            if (path.IsClosed || path.Segments.Count == 0) continue;

            // Transform local start/end points to model space
            var trsf = body.GetTransformation();
            var sLocal = _TransformPointLegacy(path.Segments[0].StartPoint, trsf);
            var eLocal = _TransformPointLegacy(path.Segments[path.Segments.Count - 1].EndPoint, trsf);
            entries.Add((body, path, sLocal, eLocal));
        }

        // This can fail even when two or more candidates passed, because closed, empty or
        // multi-path bodies were dropped above.
        if (entries.Count < 2)
        {
            TELVIBEX.Core.Diagnostics.HardwareRuntimeLog.Write(
                "UI.AutoConnect.Rejected",
                "Fewer than two single open paths were available after candidate filtering.",
                new Dictionary<string, object?>
                {
                    ["toleranceMm"] = TolMm,
                    ["candidateCount"] = candidates.Count,
                    ["openPathCount"] = entries.Count
                });
            Messages.Info(Tr.T("ModelCmd_AutoConnectNotEnoughOpen"));
            return;
        }

        // Each entry starts as its own group root; indices into parent match indices into entries.
        int n = entries.Count;
        var parent = new int[n];
        for (int i = 0; i < n; i++) parent[i] = i;
        // Comparing squared distances avoids a square root. With 0.5 mm, tolSq is 0.25, so ends
        // 0.3 and 0.4 apart give 0.09 + 0.16 = 0.25 and still match.
        double tolSq = TolMm * TolMm;

        // Find matching endpoint pairs
        for (int i = 0; i < n; i++)
        {
            for (int j = i + 1; j < n; j++)
            {
                // All four end pairings are tested, so a curve drawn in the opposite direction
                // still links. Links are transitive: if A touches B and B touches C, all three
                // share a group even when A and C are far apart.
                if (_DistPnt2dSqLegacy(entries[i].StartLocal, entries[j].StartLocal) <= tolSq ||
                    _DistPnt2dSqLegacy(entries[i].StartLocal, entries[j].EndLocal) <= tolSq ||
                    _DistPnt2dSqLegacy(entries[i].EndLocal, entries[j].StartLocal) <= tolSq ||
                    _DistPnt2dSqLegacy(entries[i].EndLocal, entries[j].EndLocal) <= tolSq)
                {
                    _UnionParentLegacy(parent, i, j);
                }
            }
        }

        // Group by root and merge connected components with at least two curves.
        var groups = new Dictionary<int, List<int>>();
        for (int i = 0; i < n; i++)
        {
            // Each find also shortens the path to the root, so later lookups walk fewer steps.
            int r = _FindParentLegacy(parent, i);
            if (!groups.TryGetValue(r, out var lst)) { lst = new(); groups[r] = lst; }
            lst.Add(i);
        }

        // mergedCount counts new bodies; mergedSegmentCount counts joins.
        int mergedCount = 0;
        int mergedSegmentCount = 0;
        var bodiesToRemove = new List<InteractiveEntity>();
        var candidateCurves = new List<(CurvePath Path, Pnt Position, Quaternion Rotation, Layer? Layer, int PenNumber, EngravingConfig? Engraving)>();

        using (new ProcessingScope(null, "Auto-connect curves"))
        {
            foreach (var group in groups.Values.Where(v => v.Count >= 2))
            {
                // Entries keep ascending index order within a group, not the order in which their
                // ends chain together.
                var sortedEntries = group.Select(idx => entries[idx]).ToList();
                var mergedPath = _BuildMergedPathLegacy(sortedEntries, TolMm);
                // A group that cannot be merged keeps all its source bodies and only leaves a log
                // entry.
                if (mergedPath == null)
                {
                    TELVIBEX.Core.Diagnostics.HardwareRuntimeLog.Write(
                        "UI.AutoConnect.GroupRejected",
                        "The connected component could not be linearized into one path.",
                        new Dictionary<string, object?>
                        {
                            ["reason"] = "merge-failed",
                            ["toleranceMm"] = TolMm,
                            ["sourceCount"] = sortedEntries.Count,
                            ["sourceNames"] = string.Join(",", sortedEntries.Select(entry => entry.Body.Name)),
                            ["sourceGuids"] = string.Join(",", sortedEntries.Select(entry => entry.Body.Guid))
                        });
                    continue;
                }

                // Keep the source body properties; they are committed only after the merged result validates.
                var first = sortedEntries[0].Body;
                // The trial body uses an outline-only engraving and the first source body's
                // placement and pen; it is not added to the document.
                var newCurve = new PathCurve { Engraving = new EngravingConfig { IsOutlineEnabled = true, IsFillEnabled = false, Style = HatchStyle.None } };
                newCurve.SetCurvePaths(new List<CurvePath> { mergedPath });
                var validationBody = Body.CreateForImport(newCurve, "AutoConnectValidation");
                validationBody.Position = first.Position;
                validationBody.Rotation = first.Rotation;
                validationBody.PenNumber = first.PenNumber;
                var validated = _TryValidateAutoConnectResultLegacy(validationBody, out var previewTracks, out var rejectReason);
                var diagnosticFields = new Dictionary<string, object?>(MarkGeometryDiagnostics.CaptureBody(validationBody, previewTracks, true))
                {
                    ["reason"] = rejectReason ?? string.Empty,
                    ["toleranceMm"] = TolMm,
                    ["sourceCount"] = sortedEntries.Count,
                    ["sourceNames"] = string.Join(",", sortedEntries.Select(entry => entry.Body.Name)),
                    ["sourceGuids"] = string.Join(",", sortedEntries.Select(entry => entry.Body.Guid))
                };
                TELVIBEX.Core.Diagnostics.HardwareRuntimeLog.Write(
                    validated ? "UI.AutoConnect.ResultValidated" : "UI.AutoConnect.ResultRejected",
                    validated
                        ? "Merged PathCurve passed geometry and marking-track validation."
                        : "Merged PathCurve failed validation; source bodies were preserved.",
                    diagnosticFields);

                // Verify the actual merged shape produces valid marking tracks before replacing source bodies.
                if (!validated)
                    continue;

                // If the first body's shape is not IEngravable this is null, and the final body
                // gets a default EngravingConfig.
                var validatedEngraving = (first.Shape as IEngravable)?.Engraving?.CreateDeepCopy();
                candidateCurves.Add((mergedPath, first.Position, first.Rotation, first.Layer, first.PenNumber, validatedEngraving));
                foreach (var entry in sortedEntries)
                    bodiesToRemove.Add(entry.Body);
                // A group of three curves joined into one path adds 2 here.
                mergedSegmentCount += group.Count - 1;
                mergedCount++;
            }

            // Deletion waits until every group has been checked, so a rejected group never loses
            // its bodies. The bodies are taken out of the selection before they are deleted.
            if (bodiesToRemove.Count > 0)
            {
                var removeArray = bodiesToRemove.ToArray();
                // context cannot be null here, because selection was read through it and checked
                // above.
                context!.WorkspaceController.Selection.ChangeEntitySelection([], removeArray);
                InteractiveContext.Current.Document.SafeDelete(removeArray);
            }

            var doc = InteractiveContext.Current.Document;
            // Each new body takes the position, rotation, pen and layer of the first body in its
            // group.
            foreach (var (mergedPath, position, rotation, layer, penNumber, engraving) in candidateCurves)
            {
                var newCurve = new PathCurve { Engraving = engraving ?? new EngravingConfig() };
                newCurve.SetCurvePaths(new List<CurvePath> { mergedPath });
                var newBody = Body.Create(newCurve);
                newBody.Position = position;
                newBody.Rotation = rotation;
                newBody.PenNumber = penNumber;
                // A null layer leaves the layer that Body.Create gave the new body.
                if (layer != null)
                    newBody.Layer = layer;
                doc.Add(newBody);
            }

            // The commit runs even when nothing was merged.
            context.UndoHandler?.Commit();
        }

        // Zero covers both no touching ends and every group failing to merge or validate.
        if (mergedCount == 0)
            Messages.Info(Tr.T("ModelCmd_AutoConnectNoPairs"));
        else
            Messages.Info(string.Format(Tr.T("ModelCmd_AutoConnectResult"), mergedCount, mergedSegmentCount));
    }

    /// <summary>
    /// Squared distance in the curves' plane: the local points are 2D, so Z takes no part.
    /// </summary>
    static double _DistPnt2dSqLegacy(Pnt a, Pnt b)
    {
        // Z is ignored, so two ends at different heights but the same X and Y count as touching.
        double dx = a.X - b.X;
        double dy = a.Y - b.Y;
        return dx * dx + dy * dy;
    }

    /// <summary>
    /// The root of x's group. Path halving points each visited entry at its grandparent.
    /// </summary>
    static int _FindParentLegacy(int[] parent, int x)
    {
        // Only a root is its own parent, so the loop ends there.
        while (parent[x] != x)
        {
            // For the chain 3→2→1→0, finding 3 sets parent[3] to 1 and moves to 1, then sets
            // parent[1] to 0 and moves to 0, which it returns. Node 3 now sits two steps from the
            // root instead of three.
            parent[x] = parent[parent[x]];
            x = parent[x];
        }
        return x;
    }

    /// <summary>
    /// Joins the groups of x and y; y's root is hung under x's root.
    /// </summary>
    static void _UnionParentLegacy(int[] parent, int x, int y)
    {
        int rootX = _FindParentLegacy(parent, x);
        int rootY = _FindParentLegacy(parent, y);
        // Joining two members of the same group changes nothing. No rank is kept, so trees can
        // grow deeper, and the path halving in the find step shortens them again.
        if (rootX != rootY)
            parent[rootY] = rootX;
    }

    #endregion

}
