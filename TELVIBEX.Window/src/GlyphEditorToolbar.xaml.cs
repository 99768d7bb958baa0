/*
 * Turns hand-drawn 2D bodies into glyph outlines and saves them as a custom JSF font. Beginning an
 * edit opens a separate workspace locked to its drawing plane and remembers it as the glyph
 * drawing, together with the document that was active before. Capturing reads the selected bodies,
 * or all visible ones, of that glyph drawing, scales their path polylines into a 32 × 32 glyph box
 * and stores the result under the typed character. Captured glyphs build up in a character-sorted
 * table until export writes them all to the chosen file.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using TELVIBEX.Core;
using TELVIBEX.Core.Auxiliary;
using static TELVIBEX.Core.Auxiliary.JsfFont;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;
using Microsoft.Win32;

namespace TELVIBEX.Window
{
    /// <summary>
    /// Modeless overlay used while editing glyph skeletons. Hosts the "begin/exit glyph
    /// drawing" buttons and captures the selected (or all visible) bodies of the glyph drawing into the glyph table.
    /// </summary>
    public partial class GlyphEditorToolbar : System.Windows.Window
    {
        internal GlyphEditorToolbar(MainWindow owner)
        {
            InitializeComponent();
            Owner = owner;
        }

        /// <summary>
        /// Set once a glyph workspace has been opened; capture only works while this exact document
        /// is the current one.
        /// </summary>
        private Model? _GlyphDocument;
        /// <summary>
        /// Document that was current before editing began, used by ExitEditing to switch back.
        /// </summary>
        private Model? _PreviousDocument;
        /// <summary>
        /// Captured glyphs keyed by character; sorting keeps the on-screen list and the exported
        /// table in character order.
        /// </summary>
        private readonly SortedDictionary<char, Glyph> _Glyphs = [];

        private void BeginEditing_OnClick(object sender, RoutedEventArgs e)
        {
            MainWindow host = (MainWindow)Owner;
            // Reuses an existing glyph drawing when the docking layer can still bring it forward,
            // so repeated clicks do not create more workspaces.
            if (_GlyphDocument is not null && host.Docking.TryActivateDrawing(_GlyphDocument))
            {
                return; // The glyph drawing is still open in the docking layer
            }
            _PreviousDocument = InteractiveContext.Current?.Document;
            WorkspaceController workspaceController = AppCommands.CreateIndependentWorkspaceController();
            try
            {
                ViewportController? viewport = workspaceController.ActiveViewControlller;
                if (viewport is not null)
                {
                    // Locking the view to the plane keeps drawing in the 2D plane whose X/Y
                    // coordinates capture later reads.
                    viewport.LockedToPlane = true;
                }
                _GlyphDocument = workspaceController.Workspace.Model;
                host.AddDocument(workspaceController);
                host.Activate();
            }
            catch (Exception error)
            {
                // Disposes the half-set-up controller and clears the field, so the next click
                // starts over instead of reusing a broken document.
                workspaceController.Dispose();
                _GlyphDocument = null;
                Messages.Exception(Tr.T("Inspection_GlyphToolbar"), error);
            }
        }

        private void ExitEditing_OnClick(object sender, RoutedEventArgs e)
        {
            MainWindow host = (MainWindow)Owner;
            // Only switches the active document back; the glyph drawing stays open and can be
            // resumed with BeginEditing.
            if (_PreviousDocument is not null)
            {
                host.Docking.TryActivateDrawing(_PreviousDocument);
            }
            host.Activate();
        }

        /// <summary>Fills the character field from the preset button and resets the boundary box to its default.</summary>
        private void Preset_OnClick(object sender, RoutedEventArgs e)
        {
            Character.Text = (string)((System.Windows.Controls.Button)sender).Content;
            RightBoundary.Text = "32";
            TopBoundary.Text = "32";
        }

        private void Capture_OnClick(object sender, RoutedEventArgs e)
        {
            InteractiveContext? context = InteractiveContext.Current;
            // Requires one printable ASCII character from 33 to 126, so space is rejected, and two
            // positive boundaries. Any failure shows the same hint and captures nothing.
            if (_GlyphDocument is null || context?.Document != _GlyphDocument || Character.Text.Length != 1 ||
                Character.Text[0] < 33 || Character.Text[0] > 126 ||
                !TryReadBoundary(RightBoundary.Text, out float advanceW) ||
                !TryReadBoundary(TopBoundary.Text, out float advanceH))
            {
                Messages.Warning(Tr.T("Inspection_GlyphHint"));
                return;
            }
            // Explicitly selected bodies take precedence; with an empty selection every visible
            // body of the glyph drawing is used.
            Body[] selectedBodies = [.. context.WorkspaceController.Selection.SelectedEntities.OfType<Body>()];
            Body[] sourceBodies = selectedBodies.Length > 0
                ? selectedBodies
                : [.. _GlyphDocument.OfType<Body>().Where(body => body.IsVisible)];
            // The stored advance is always 32 × 32, because every point below is rescaled into
            // that box whatever boundaries were typed.
            Glyph glyph = new() { AdvanceW = 32f, AdvanceH = 32f };
            foreach (Body body in sourceBodies)
            {
                // Any body that is not a 2D shape able to give path polylines aborts the whole
                // capture, so a glyph is never stored half-built.
                if (body.Shape is not Shape2D || body.Shape is not IDisplay2DProvider displayProvider)
                {
                    Messages.Warning(Tr.T("Inspection_GlyphGeometry"));
                    return;
                }
                Trsf trsf = body.GetTransformation();
                // Polylines are requested with a tolerance argument of 0.02.
                IReadOnlyList<Pnt2d[]> polylines = displayProvider.GetPathPolylines(0.02);
                if (polylines.Count == 0)
                {
                    Messages.Warning(Tr.T("Inspection_GlyphGeometry"));
                    return;
                }
                foreach (Pnt2d[] source in polylines)
                {
                    // Polylines with fewer than two points are skipped without warning, since they
                    // cannot form a stroke.
                    if (source.Length < 2)
                    {
                        continue;
                    }
                    // A polyline longer than 255 points aborts the capture, as does any further
                    // usable polyline once 32 strokes are held, so a glyph never has more than 32
                    // strokes.
                    if (source.Length > 255 || glyph.Strokes.Count >= 32)
                    {
                        Messages.Warning(Tr.T("Inspection_GlyphComplexity"));
                        return;
                    }
                    (float X, float Y)[] transformed = new (float X, float Y)[source.Length];
                    for (int i = 0; i < source.Length; i++)
                    {
                        // Points are lifted to 3D with Z = 0 and moved by the body's
                        // transformation, so a moved or rotated body is captured where it is
                        // shown.
                        Pnt point = new Pnt(source[i].X, source[i].Y, 0).Transformed(trsf);
                        // Maps the typed boundary onto 32 units: with RightBoundary 64, a point at
                        // X = 10 becomes 10 × 32 / 64 = 5.
                        transformed[i] = ((float)(point.X * 32.0 / advanceW),
                            (float)(point.Y * 32.0 / advanceH));
                        if (!float.IsFinite(transformed[i].X) || !float.IsFinite(transformed[i].Y))
                        {
                            Messages.Warning(Tr.T("Inspection_GlyphGeometry"));
                            return;
                        }
                    }
                    glyph.Strokes.Add(transformed);
                }
            }
            if (glyph.Strokes.Count == 0)
            {
                Messages.Warning(Tr.T("Inspection_GlyphGeometry"));
                return;
            }
            (float X, float Y)[] bbox = [.. glyph.Strokes.SelectMany(stroke => stroke)];
            // The bounding box spans every point of every stroke, after scaling.
            glyph.BBoxMinX = bbox.Min(point => point.X);
            glyph.BBoxMinY = bbox.Min(point => point.Y);
            glyph.BBoxMaxX = bbox.Max(point => point.X);
            glyph.BBoxMaxY = bbox.Max(point => point.Y);
            // Capturing a character again replaces its earlier glyph.
            _Glyphs[Character.Text[0]] = glyph;
            Glyphs.Text = string.Join("  ", _Glyphs.Keys);
        }

        private static bool TryReadBoundary(string text, out float value)
        {
            // Parses with the current culture and rejects zero, negative, infinite and NaN values,
            // so the division in Capture always has a finite, positive divisor.
            return float.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value) &&
                float.IsFinite(value) && value > 0f;
        }

        private void Export_OnClick(object sender, RoutedEventArgs e)
        {
            // Refuses to export an empty table.
            if (_Glyphs.Count == 0)
            {
                Messages.Warning(Tr.T("Inspection_GlyphGeometry"));
                return;
            }
            SaveFileDialog dialog = new() { Filter = "JSF (*.jsf)|*.jsf", DefaultExt = ".jsf" };
            // ShowDialog returns a nullable bool; only an explicit true continues, so cancelling
            // or closing the dialog writes nothing.
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }
            try
            {
                JsfFont.SaveCustomFont(dialog.FileName, _Glyphs);
                Messages.Info(Tr.F("Inspection_FontSaved", Path.GetFileName(dialog.FileName)));
            }
            catch (Exception error)
            {
                Messages.Exception(Tr.T("Inspection_ExportFont"), error);
            }
        }
    }
}
