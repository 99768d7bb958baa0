/*
 * Places a barcode: a creation dialog supplies the code shape, then a point action moves the shape
 * with the mouse, and a click adds its body to the document, commits it and selects it. The body
 * and its visual are made on the first mouse move. The visual is the workspace's own when the
 * body's layer is visible and a ghost otherwise. Which of these was used decides what placement
 * and Cleanup do with it.
 */
using System.Windows;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes;

public class CreateBarCodeTool : Tool
{
    CodeBase? _PreviewShape;
    private VisualObject? _VisualShape;
    private bool _IsTemporaryVisual;
    private Coord2DHudElement? _Coord2DHudElement;
    private enum Phase
    {
        PivotPoint
    }

    protected override bool OnStart()
    {
        WorkspaceController.Selection.SelectEntity(null, SelectionManager.SelectionMode.Exclusive);
        var dlg = new CodeCreationDialog(isQrCode: false)
        {
            Owner = Application.Current.MainWindow
        };
        var result = dlg.ShowDialog();
        if (result is not true)
        {
            return false;
        }
        // If TempCode is null, previews do nothing and a click only stops the tool.
        _PreviewShape = dlg.TempCode;

        var pivotAction = new PointAction();
        if (!StartAction(pivotAction, true))
        {
            return false;
        }

        pivotAction.Preview += _PivotAction_Preview;
        pivotAction.Finished += _PivotAction_Finished;

        SetHintMessage(Strings.Hint_SelectPlacement);
        _Coord2DHudElement = new Coord2DHudElement();
        Add(_Coord2DHudElement);

        SetCursor(Cursors.SetPoint);
        return true;
    }

    protected override void Cleanup()
    {
        if (_VisualShape != null)
        {
            // A ghost is not the workspace's visual of the body, which a committed body keeps.
            if (!_IsTemporaryVisual)
                WorkspaceController.VisualObjects.Remove(_VisualShape.Entity);
            _VisualShape.Remove();
            _VisualShape = null;
        }
        base.Cleanup();
    }

    public override bool AllowEditorTools => true;
    public CodeBase? PendingCode => _PreviewShape;

    private void _PivotAction_Preview(PointAction sender, PointAction.EventArgs args)
    {
        _Coord2DHudElement?.SetValues(args.PointOnPlane.X, args.PointOnPlane.Y);

        _EnsurePreviewShape();

        if ((_PreviewShape?.Body) != null)
        {
            _PreviewShape.Body.Position = args.Point;
        }
    }

    private void _PivotAction_Finished(PointAction action, PointAction.EventArgs args)
    {
        // The body exists only after a preview has run, so a click with no preceding move adds
        // nothing.
        if ((_PreviewShape?.Body) != null)
        {
            _PreviewShape.Body.Position = args.Point;
            InteractiveContext.Current.Document.Add(_PreviewShape.Body, true);

            // The workspace's own visual stays with the committed body, so it is made selectable
            // and dropped from the field to keep Cleanup from removing it; a ghost stays in the
            // field for Cleanup to remove.
            if (!_IsTemporaryVisual)
            {
                _VisualShape!.IsSelectable = true;
                _VisualShape = null;
            }

            CommitChanges();
        }

        Stop();

        if ((_PreviewShape?.Body) != null)
        {
            WorkspaceController.Selection.SelectEntity(_PreviewShape.Body, SelectionManager.SelectionMode.Exclusive);
        }
        WorkspaceController.Invalidate();
    }

    private void _EnsurePreviewShape()
    {
        if (_PreviewShape == null)
        {
            return;
        }

        if (_PreviewShape.Body == null)
        {
            Body.Create(_PreviewShape);
            // Created once and turned to the working plane; later previews only move it.
            _PreviewShape.Body!.Rotation = WorkspaceController.Workspace.GetWorkingPlaneRotation();
        }

        if (_VisualShape == null)
        {
            var body = _PreviewShape.Body!;
            if (body.Layer.IsVisible)
            {
                _VisualShape = WorkspaceController.VisualObjects.Get(body, true);
                _IsTemporaryVisual = false;
            }
            else
            {
                _VisualShape = new VisualShape(WorkspaceController, body, VisualShape.Options.Ghosting);
                _IsTemporaryVisual = true;
            }

            // Not selectable while it follows the mouse; placement makes the workspace visual
            // selectable again.
            _VisualShape.IsSelectable = false;
        }
    }
}
