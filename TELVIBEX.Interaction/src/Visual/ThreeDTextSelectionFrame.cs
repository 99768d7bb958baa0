/*
 * Draws a red, topmost box of hint lines around the rendered world bounds of the selected bodies.
 * Update hides the frame when it should not show: while a text editor is starting, outside an
 * unlocked normal 3D view (unless document selection bounds are on), without a windowed view,
 * while the lone selected text shows its own transform handles, or when nothing contributes
 * bounds. Otherwise it unions the bounds and rebuilds the lines only when the corners moved.
 * BoxEdges turns the two corners into an edge list, and the line pool grows or shrinks to match
 * it. Dispose removes every line and releases the stored box.
 */
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Editors.Shapes;
using TELVIBEX.Interaction.Editors.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Visual;

sealed class ThreeDTextSelectionFrame : IDisposable
{
    /// <summary>
    /// Distance below which two corners count as the same point and an edge counts as zero-length.
    /// </summary>
    const double Tolerance = 1e-9;

    readonly WorkspaceController _workspace;
    readonly List<HintLine> _lines = [];
    /// <summary>
    /// Owned box: Update disposes the old one before replacing it, and Dispose releases it.
    /// </summary>
    internal Bnd_Box? Bounds { get; private set; }
    internal int LineCount => _lines.Count;
    internal ThreeDTextSelectionFrame(WorkspaceController workspace) => _workspace = workspace;

    internal void Update()
    {
        var viewport = _workspace.ActiveViewControlller;
        bool documentSelectionBounds = _workspace.Selection.ShowDocumentSelectionBounds;
        // Unless document selection bounds are on, the frame needs normal 3D mode and a viewport
        // whose LockedToPlane is exactly false. A missing viewport also hides it.
        if (_workspace.IsStartingImmediateTextEditor ||
            (!documentSelectionBounds && (!_workspace.IsNormalThreeDModeActive || viewport?.LockedToPlane != false)) ||
            viewport?.V3dView is null || !viewport.V3dView.IfWindow())
        {
            Dispose();
            return;
        }
        var selected = _workspace.Selection.SelectedEntities;
        // Hidden while the single selected text body is the current editor's entity and its shape
        // editor has active handles.
        if (selected.Count == 1 && selected[0] is Body editedText &&
            editedText.Shape is Text text &&
            _workspace.CurrentEditor is BodyEditor editor && ReferenceEquals(editor.Entity, editedText) &&
            HasActiveTextHandles(editor.SelectedShapeEditor, text))
        {
            Dispose();
            return;
        }

        var union = new Bnd_Box();
        foreach (var body in selected.OfType<Body>())
        {
            // Bodies are skipped if they use the model selection color, are non-text without
            // document bounds, or are hidden by the body, its layer or the visual.
            if (_workspace.UsesModelSelectionColor(body)) continue;
            if (!documentSelectionBounds && body.Shape is not Text) continue;
            if (!body.IsVisible || body.Layer?.IsVisible != true) continue;
            if (_workspace.VisualObjects.Get(body) is not VisualShape visual || visual.IsHidden) continue;
            bool hasBounds = visual.TryGetRenderedWorldBounds(out var rendered);
            // The using block disposes the rendered box even when no bounds were found.
            using (rendered)
                if (hasBounds) union.Add(rendered);
        }
        if (union.IsVoid())
        {
            union.Dispose();
            Dispose();
            return;
        }

        var min = union.CornerMin();
        var max = union.CornerMax();
        // Corners within tolerance of the stored ones mean nothing moved. The new box is discarded
        // and the existing lines stay.
        if (Bounds is not null && _lines.Count > 0 &&
            Bounds.CornerMin().Distance(min) < Tolerance &&
            Bounds.CornerMax().Distance(max) < Tolerance)
        {
            union.Dispose();
            return;
        }
        Bounds?.Dispose();
        Bounds = union;

        var segments = BoxEdges(min, max);
        // Surplus lines are removed from the viewer before being dropped from the pool.
        while (_lines.Count > segments.Count)
        {
            _lines[^1].Remove();
            _lines.RemoveAt(_lines.Count - 1);
        }
        while (_lines.Count < segments.Count)
            _lines.Add(new HintLine(_workspace, HintStyle.Topmost | HintStyle.Solid | HintStyle.WorkingAxis)
            {
                Color = Core.Colors.ActionRed,
            });
        for (int i = 0; i < segments.Count; i++)
            _lines[i].Set(segments[i].Start, segments[i].End);
    }

    /// <summary>
    /// The edges of the box from min to max; a flat box has no zero-length or duplicate edges.
    /// </summary>
    internal static List<(Pnt Start, Pnt End)> BoxEdges(Pnt min, Pnt max)
    {
        // Bit 0 of i selects X, bit 1 Y and bit 2 Z, so i=5 gives (max.X, min.Y, max.Z).
        var corners = Enumerable.Range(0, 8)
            .Select(i => new Pnt(
                (i & 1) == 0 ? min.X : max.X,
                (i & 2) == 0 ? min.Y : max.Y,
                (i & 4) == 0 ? min.Z : max.Z)).ToArray();
        var segments = new List<(Pnt Start, Pnt End)>();
        // Each corner joins the corner that has one more bit set, which gives 12 edges for a solid
        // box. With min.Z equal to max.Z, the Z edges have zero length and the top edges duplicate
        // the bottom ones, leaving 4. A single point leaves none.
        for (int i = 0; i < 8; i++)
            for (var bit = 1; bit <= 4; bit <<= 1)
                if ((i & bit) == 0)
                {
                    var a = corners[i]; var b = corners[i | bit];
                    if (a.Distance(b) >= Tolerance &&
                        !segments.Any(s => (s.Start.Distance(a) < Tolerance && s.End.Distance(b) < Tolerance)
                                        || (s.Start.Distance(b) < Tolerance && s.End.Distance(a) < Tolerance)))
                        segments.Add((a, b));
                }
        return segments;
    }

    static bool HasActiveTextHandles(Editor editor, Text text)
    {
        // For projected text, handles only count once the editor also has its surface projection.
        bool projected = text.Engraving is { Enable3D: true, Model3D: not null };
        return editor switch
        {
            TextEditor textEditor => ReferenceEquals(textEditor.Entity, text) &&
                textEditor.HasActiveTransformHandles && (!projected || textEditor.HasSurfaceProjection),
            RectangleTextEditor rectangleEditor => ReferenceEquals(rectangleEditor.Entity, text) &&
                rectangleEditor.HasActiveTransformHandles && (!projected || rectangleEditor.HasSurfaceProjection),
            ArcTextEditor arcEditor => ReferenceEquals(arcEditor.Entity, text) &&
                arcEditor.HasActiveTransformHandles && (!projected || arcEditor.HasSurfaceProjection),
            _ => false,
        };
    }

    public void Dispose()
    {
        // Safe to call repeatedly, because Update uses Dispose to hide the frame.
        foreach (var line in _lines) line.Remove();
        _lines.Clear();
        Bounds?.Dispose();
        Bounds = null;
    }
}
