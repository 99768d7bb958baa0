/*
 * Two commands act on the current selection and remember their last dialog value in static fields.
 * AutoConnect asks for a tolerance and keeps the selected editable bodies that each hold one open
 * path. It groups bodies whose endpoints lie within that tolerance, merges each group into one
 * path and checks the result on a temporary body. Accepted groups have their sources deleted and
 * one new body added, all committed as one undo step. RemoveCrossings asks for a length, passes
 * the selected 2D bodies in document order to RemoveCrossingsAlgorithm.Run, commits and reports
 * the counts it returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Core;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Shapes;
using static TELVIBEX.Core.Shapes.Boolean2DTool;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Dialogs;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction
{
    public static partial class ModelCommands
    {
        // ── 自动连接 ──────────────────────────────────────────

        public static void AutoConnect()
        {
            var context = InteractiveContext.Current;
            var selection = context?.WorkspaceController?.Selection;
            if (selection == null) return;

            // The dialog opens with the tolerance used last time; if it is cancelled nothing
            // changes, and an accepted value is stored back for the next call.
            var dlg = new AutoConnectDialog(_LastAutoConnectToleranceMm);
            if (!dlg.ShowDialog()) return;
            double tolMm = dlg.ToleranceMm;
            _LastAutoConnectToleranceMm = tolMm;

            var candidates = selection.SelectedEntities.OfType<Body>()
                .Where(b => b.Shape is INodeEditable).ToList();
            HardwareRuntimeLog.Write(
                    "UI.AutoConnect.Request",
                    "Auto-connect was requested for selected editable bodies.",
                    new Dictionary<string, object>
                    {
                        ["toleranceMm"] = tolMm,
                        ["selectedEntityCount"] = selection.SelectedEntities.Count,
                        ["candidateCount"] = candidates.Count,
                        ["candidateNames"] = string.Join(",", candidates.Select(body => body.Name)),
                        ["candidateGuids"] = string.Join(",", candidates.Select(body => body.Guid))
                    });
            if (candidates.Count < 2)
            {
                HardwareRuntimeLog.Write(
                    "UI.AutoConnect.Rejected",
                    "Fewer than two editable bodies were selected.",
                    new Dictionary<string, object>
                    {
                        ["toleranceMm"] = tolMm,
                        ["candidateCount"] = candidates.Count
                    });
                Messages.Warning(Tr.T("ModelCmd_AutoConnectNeed2"), Tr.T("ModelCmd_AutoConnectNeed2Detail"));
                return;
            }
            // Endpoints are moved into world space with each body's own transformation, so bodies
            // with different positions or rotations are compared in one shared frame.
            var entries = new List<(Body body, CurvePath path, Pnt start3D, Pnt end3D)>();
            foreach (var body in candidates)
            {
                var paths = ((INodeEditable)body.Shape).GetCurvePaths();
                // Bodies with no path, several paths, a closed path or no segments are left out
                // here and are never touched by the merge.
                if (paths == null || paths.Count != 1) continue;
                var cp = paths[0];
                if (cp.IsClosed || cp.Segments.Count == 0) continue;
                var xf = body.GetTransformation();
                var start3D = _TransformPoint(cp.Segments[0].StartPoint, xf);
                var end3D = _TransformPoint(cp.Segments[cp.Segments.Count - 1].EndPoint, xf);
                entries.Add((body, cp, start3D, end3D));
            }
            if (entries.Count < 2)
            {
                HardwareRuntimeLog.Write(
                    "UI.AutoConnect.Rejected",
                    "Fewer than two single open paths were available after candidate filtering.",
                    new Dictionary<string, object>
                    {
                        ["toleranceMm"] = tolMm,
                        ["candidateCount"] = candidates.Count,
                        ["openPathCount"] = entries.Count
                    });
                Messages.Info(Tr.T("ModelCmd_AutoConnectNotEnoughOpen"));
                return;
            }
            int n = entries.Count;
            // A union-find over entry indices, where each entry starts as its own root; parent is
            // shared by the local functions below.
            var parent = new int[n];
            for (int i = 0; i < n; i++) parent[i] = i;
            // The squared tolerance avoids a square root. For example, tolerance 0.5 gives 0.25,
            // and points 0.3 and 0.4 apart in X and Y give 0.09 + 0.16 = 0.25, which counts as
            // near.
            double tolSq = tolMm * tolMm;

            bool Near(Pnt p, Pnt q)
            {
                double dx = p.X - q.X;
                double dy = p.Y - q.Y;
                double dz = p.Z - q.Z;
                return dx * dx + dy * dy + dz * dz <= tolSq;
            }

            int Find(int x)
            {
                while (parent[x] != x)
                {
                    // Path halving: each visited node is repointed to its grandparent, which
                    // shortens later lookups.
                    parent[x] = parent[parent[x]];
                    x = parent[x];
                }
                return x;
            }

            void Union(int x, int y)
            {
                int rootX = Find(x);
                int rootY = Find(y);
                // The root of y is hung under the root of x, with no rank or size balancing.
                if (rootX != rootY)
                    parent[rootY] = rootX;
            }

            // Every pair is tested, and any of the four endpoint pairings links them, so path
            // direction does not matter. Links are transitive: if A touches B and B touches C,
            // then A, B and C form one group even when A and C are far apart.
            for (int i = 0; i < n; i++)
            {
                for (int j = i + 1; j < n; j++)
                {
                    var a = entries[i];
                    var b = entries[j];
                    if (Near(a.start3D, b.start3D) ||
                        Near(a.start3D, b.end3D) ||
                        Near(a.end3D, b.start3D) ||
                        Near(a.end3D, b.end3D))
                    {
                        Union(i, j);
                    }
                }
            }
            // Entries are grouped by their final root, and within a group they keep ascending
            // entry order, so unordered[0] is the earliest candidate of that group.
            var components = new Dictionary<int, List<int>>();
            for (int i = 0; i < n; i++)
            {
                int root = Find(i);
                if (!components.TryGetValue(root, out var list))
                {
                    list = new List<int>();
                    components[root] = list;
                }
                list.Add(i);
            }
            int mergedCount = 0;
            int consumedCount = 0;
            var bodiesToDelete = new List<InteractiveEntity>();
            var createdPaths = new List<(
                CurvePath path,
                Pnt position,
                Quaternion rotation,
                Layer layer,
                int penNumber,
                EngravingConfig engraving)>();
            using (new ProcessingScope(null, "Auto-connect curves"))
            {
                // Groups of one are skipped, so isolated bodies stay as they are.
                foreach (var group in components.Values.Where(v => v.Count >= 2))
                {
                    var unordered = group
                        .Select(i => entries[i])
                        .ToList();
                    // A null result means the group could not be chained into one path; it is
                    // logged and its bodies are kept.
                    var merged = _BuildMergedPath(unordered, tolMm);
                    if (merged == null)
                    {
                        HardwareRuntimeLog.Write(
                            "UI.AutoConnect.GroupRejected",
                            "The connected component could not be linearized into one path.",
                            new Dictionary<string, object>
                            {
                                ["reason"] = "merge-failed",
                                ["toleranceMm"] = tolMm,
                                ["sourceCount"] = unordered.Count,
                                ["sourceNames"] = string.Join(",", unordered.Select(entry => entry.body.Name)),
                                ["sourceGuids"] = string.Join(",", unordered.Select(entry => entry.body.Guid))
                            });
                        continue;
                    }
                    var firstBody = unordered[0].body;
                    // The merged path is wrapped in an outline-only PathCurve on a temporary body
                    // that copies the first body's position, rotation and pen, so validation sees
                    // the geometry in place.
                    var validationPath = new PathCurve
                    {
                        Engraving = new EngravingConfig
                        {
                            IsOutlineEnabled = true,
                            IsFillEnabled = false,
                            Style = HatchStyle.Unidirectional
                        }
                    };
                    validationPath.SetCurvePaths(new List<CurvePath> { merged });
                    var validationBody = Body.CreateForImport(validationPath, "AutoConnectValidation");
                    validationBody.Position = firstBody.Position;
                    validationBody.Rotation = firstBody.Rotation;
                    validationBody.PenNumber = firstBody.PenNumber;
                    // On rejection the group is only logged and skipped, leaving its source bodies
                    // in the document.
                    bool accepted = _TryValidateAutoConnectResult(
                        validationBody,
                        out var validationTracks,
                        out string rejectionReason);
                    var validationDiagnostics = new Dictionary<string, object>(MarkGeometryDiagnostics.CaptureBody(
                        validationBody,
                        validationTracks,
                        includeTrackSamples: true))
                    {
                        ["reason"] = rejectionReason ?? string.Empty,
                        ["toleranceMm"] = tolMm,
                        ["sourceCount"] = unordered.Count,
                        ["sourceNames"] = string.Join(",", unordered.Select(entry => entry.body.Name)),
                        ["sourceGuids"] = string.Join(",", unordered.Select(entry => entry.body.Guid))
                    };
                    HardwareRuntimeLog.Write(
                        accepted ? "UI.AutoConnect.ResultValidated" : "UI.AutoConnect.ResultRejected",
                        accepted
                            ? "Merged PathCurve passed geometry and marking-track validation."
                            : "Merged PathCurve failed validation; source bodies were preserved.",
                        validationDiagnostics);
                    if (!accepted) continue;
                    // The first body's engraving is taken via CreateDeepCopy. It is null when the
                    // shape is not IEngravable, and the new body then falls back to a default
                    // EngravingConfig.
                    var eng2 = (firstBody.Shape as IEngravable)?.Engraving?.CreateDeepCopy();
                    createdPaths.Add((
                        merged,
                        firstBody.Position,
                        firstBody.Rotation,
                        firstBody.Layer,
                        firstBody.PenNumber,
                        eng2));
                    foreach (var entry in unordered)
                        bodiesToDelete.Add(entry.body);
                    // Each accepted group counts once in mergedCount and adds its size minus one
                    // to consumedCount; for example, a group of three adds two.
                    consumedCount += unordered.Count - 1;
                    mergedCount++;
                }
                // The bodies are removed from the selection first, passed as the second array of
                // ChangeEntitySelection, and then deleted together in one SafeDelete call.
                if (bodiesToDelete.Count > 0)
                {
                    var toDelete = bodiesToDelete.ToArray();
                    selection.ChangeEntitySelection(
                        Array.Empty<InteractiveEntity>(),
                        toDelete);
                    InteractiveContext.Current.Document.SafeDelete(toDelete);
                }
                var doc = InteractiveContext.Current.Document;
                // New bodies are added only after the deletions, using the first source body's
                // position, rotation, pen and, when it is not null, its layer.
                foreach (var (path, pos, rot, layer, pen, eng) in createdPaths)
                {
                    var p = new PathCurve { Engraving = eng ?? new EngravingConfig() };
                    p.SetCurvePaths(new List<CurvePath> { path });
                    var body = Body.Create(p);
                    body.Position = pos;
                    body.Rotation = rot;
                    body.PenNumber = pen;
                    if (layer != null)
                        body.Layer = layer;
                    doc.Add(body, true);
                }
                // Commit the group+delete+create as one undo step.
                context.UndoHandler?.Commit();
            }
            // mergedCount stays zero when every group was a single body, failed to merge or failed
            // validation.
            if (mergedCount == 0)
            {
                Messages.Info(Tr.T("ModelCmd_AutoConnectNoPairs"));
                return;
            }
            // The result message receives the number of merged paths and the number of bodies
            // absorbed.
            Messages.Info(string.Format(Tr.T("ModelCmd_AutoConnectResult"), mergedCount, consumedCount));
        }

        // ── 去除交叉点 ──────────────────────────────────────────

        public static void RemoveCrossings()
        {
            var context = InteractiveContext.Current;
            var selection = context?.WorkspaceController?.Selection;
            if (selection == null) return;
            // As in AutoConnect, the dialog starts from the last length and stores the accepted
            // one back.
            var dlg = new RemoveCrossingsDialog(_LastRemoveCrossingsLengthMm);
            if (!dlg.ShowDialog()) return;
            double lengthMm = dlg.LengthMm;
            _LastRemoveCrossingsLengthMm = lengthMm;
            // document 顺序决定处理顺序，与选中顺序无关
            var doc = CoreContext.Current.Document;
            // Only bodies whose shape is Shape2D are passed on, sorted by their index in the
            // document.
            var candidates = selection.SelectedEntities.OfType<Body>()
                .Where(b => b.Shape is Shape2D)
                .OrderBy(b => doc.IndexOf(b))
                .ToList();
            // At least one body is required; with none the command warns the user and stops.
            if (candidates.Count < 1)
            {
                Messages.Warning(Tr.T("ModelCmd_RemoveCrossNeed1"), Tr.T("ModelCmd_RemoveCrossNeed1Detail"));
                return;
            }
            using (new ProcessingScope(null, "Remove crossings"))
            {
                // The algorithm returns a tuple of the result path count, the removed count and
                // the cut count, and it also receives the workspace controller.
                var (resultPaths, removed, cuts) =
                    Editors.Toolkits.RemoveCrossingsAlgorithm.Run(candidates, lengthMm, context.WorkspaceController);
                // The commit runs before the result is checked, so it also runs when the algorithm
                // produced no paths.
                context.UndoHandler?.Commit();
                if (resultPaths == 0)
                {
                    Messages.Info(Tr.T("ModelCmd_RemoveCrossNone"));
                    return;
                }
                // The message lists the result paths first, then the cuts, then the removed count,
                // which is not the order of the returned tuple.
                Messages.Info(string.Format(Tr.T("ModelCmd_RemoveCrossResult"),
                    resultPaths, cuts, removed));
            }
        }
    }
}
