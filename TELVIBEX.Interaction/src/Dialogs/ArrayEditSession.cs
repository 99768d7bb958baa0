/*
 * Captures a selected array body, its source body, the interactive context and the shape objects
 * both bodies held at that moment. Array dialogs then apply ring or matrix parameters through
 * ShapeMatrixCopier. Every call first re-checks IsAvailable, which fails once the context,
 * document, selection, active tool, permission, layer lock or either body's shape object no longer
 * matches the snapshot. After each apply attempt the stored shapes are refreshed, so the session
 * stays usable for further calls on the same pair.
 */
using System;
using System.Linq;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Utilities;

namespace TELVIBEX.Interaction.Dialogs;

/// <summary>
/// Owns one target/domain/version snapshot for array-edit dialog work.
/// Every mutation re-resolves the same selected owner and source generation.
/// </summary>
public sealed class ArrayEditSession
{
    /// <summary>
    /// Only carries dialog values. The empty RaisePropertyChanged override means setting its
    /// properties raises no change notifications.
    /// </summary>
    private sealed class ParameterDraft : EngravingConfig
    {
        protected override void RaisePropertyChanged(string propertyName = "") { }
    }

    private readonly InteractiveContext _context;
    private readonly WorkspaceController _workspace;
    private readonly Model _document;
    private readonly Body _selected;
    /// <summary>
    /// Not readonly, because TryApply replaces these with the bodies' current shapes after each
    /// attempt.
    /// </summary>
    private Shape _selectedShape;
    private Shape _sourceShape;

    public Body Source { get; }

    public ArrayEditSession(Body selected, Body source, InteractiveContext context)
    {
        this._context = context;
        this._workspace = context?.WorkspaceController;
        this._document = context?.Document;
        this._selected = selected;
        this._selectedShape = selected?.Shape;
        this.Source = source;
        this._sourceShape = source?.Shape;
    }

    /// <summary>
    /// Shapes are compared by reference, so replacing either body's Shape object since the last
    /// snapshot makes the session unavailable, even when the new shape is equal in value.
    /// </summary>
    public bool IsAvailable => _document != null
        && _workspace?.IsDisposed == false
        && InteractiveContext.Current == _context
        && _context.Document == _document
        && _context.WorkspaceController == _workspace
        && _workspace.CurrentTool == null
        && !_workspace.HasSelectedGroupChild()
        && UserAccessRuntime.HasPermission(UserPermission.EditSystemParameters)
        && _selected != null
        && Source != null
        && _document.Contains(_selected)
        && _document.Contains(Source)
        && _selected.OwnerDocument == _document
        && Source.OwnerDocument == _document
        && ReferenceEquals(_selected.Shape, _selectedShape)
        && ReferenceEquals(Source.Shape, _sourceShape)
        && _selected.Layer?.IsLocked != true
        && _workspace.Selection.SelectedEntities.Count == 1
        && _workspace.Selection.SelectedEntities[0] == _selected;

    public bool TryApply(EngravingConfig config, bool ring)
    {
        if (!IsAvailable) return false;
        // The selected body is passed as the existing ring only when it already holds a
        // RingArrayShape, otherwise null; the out result is discarded.
        bool applied = ShapeMatrixCopier.TryApplyArrayEdit(Source, config, ring, _context,
            _selected.Shape is RingArrayShape ? _selected : null, out _);
        // Runs whether or not the apply succeeded and adopts the shapes the copier left, so the
        // reference checks in IsAvailable pass on the next call.
        _selectedShape = _selected.Shape;
        _sourceShape = Source.Shape;
        return applied;
    }

    public bool Apply(ArrayObjectDialog dialog)
    {
        // Checked here too, so spacing is never resolved from a stale Source before TryApply
        // checks again.
        if (!IsAvailable) return false;
        try
        {
            if (!dialog.IsRectangularArray)
                return TryApply(new ParameterDraft
                {
                    RingTotalCount = dialog.RingCount,
                    RingRadius = dialog.RingRadius,
                    RingStartAngle = dialog.RingStartAngle,
                    RingObjectAngle = dialog.RingAngleSpacing,
                    RingEvenDistribution = dialog.RingEvenDistribution,
                    RingRotateObjects = dialog.RingRotateObjects,
                    RingCounterClockwise = dialog.RingCounterClockwise,
                    RingProtectSerialText = dialog.ProtectSerialText,
                }, ring: true);
            return TryApply(new ParameterDraft
            {
                MatrixColumns = dialog.Columns,
                MatrixRows = dialog.Rows,
                MatrixColumnSpacing = ShapeMatrixCopier.ResolveMatrixSpacing(Source, dialog.ColumnSpacing, true, dialog.UseShapeSpacing),
                MatrixRowSpacing = ShapeMatrixCopier.ResolveMatrixSpacing(Source, dialog.RowSpacing, false, dialog.UseShapeSpacing),
                MatrixColumnSpacingInput = dialog.ColumnSpacing, MatrixRowSpacingInput = dialog.RowSpacing,
                MatrixUseShapeSpacing = dialog.UseShapeSpacing, MatrixCopyOrder = dialog.CopyOrder,
                MatrixBidirectionalOrder = dialog.BidirectionalOrder, MatrixProtectSerialText = dialog.ProtectSerialText,
            }, ring: false);
        }
        catch (Exception ex)
        {
            // Exceptions from spacing resolution or the copier are shown as an error message and
            // reported as failure instead of propagating.
            Messages.Error(ex.Message);
            return false;
        }
    }

    public bool Apply(MatrixArrayDialog dialog)
    {
        if (!IsAvailable) return false;
        try
        {
            // Same matrix path as the rectangular branch above, with the X count and spacing as
            // columns and Y as rows.
            return TryApply(new ParameterDraft
            {
                MatrixColumns = dialog.XCount,
                MatrixRows = dialog.YCount,
                MatrixColumnSpacing = ShapeMatrixCopier.ResolveMatrixSpacing(Source, dialog.XSpacing, true, dialog.UseShapeSpacing),
                MatrixRowSpacing = ShapeMatrixCopier.ResolveMatrixSpacing(Source, dialog.YSpacing, false, dialog.UseShapeSpacing),
                MatrixColumnSpacingInput = dialog.XSpacing, MatrixRowSpacingInput = dialog.YSpacing,
                MatrixUseShapeSpacing = dialog.UseShapeSpacing, MatrixProtectSerialText = dialog.ProtectSerialText,
                MatrixCopyOrder = dialog.CopyOrder, MatrixBidirectionalOrder = dialog.BidirectionalOrder,
            }, ring: false);
        }
        catch (Exception ex)
        {
            Messages.Error(ex.Message);
            return false;
        }
    }
}
