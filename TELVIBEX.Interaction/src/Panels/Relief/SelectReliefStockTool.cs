/*
 * Editor tool for choosing a path body, in the same document as a target body, to use as relief
 * stock. Candidates are filtered, and a chosen body's outer rings are captured with
 * ManagedVectorUnionTool.TryCaptureStockArea; on success the tool stops and passes the body and
 * the ring coordinates to a callback. A choice arrives either from the select action finishing or
 * from an entity selection change. A failed capture reports status and leaves the tool waiting for
 * another pick. Cancelling reports a null status.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>
/// Editor-only Document.Body picker. It returns precise outer outlines; it never
/// owns rendered geometry or changes Document.Edit.IsEnabled.
/// </summary>
public sealed class SelectReliefStockTool : Tool
{
    private readonly Body _target;
    private readonly Action<Body, double[][]> _apply;
    private readonly Action<string> _reportStatus;

    public override bool SuppressHoverHighlight => false;

    /// <summary>
    /// Binds both callbacks to the view model. A null status message is replaced with the default
    /// cancellation text.
    /// </summary>
    public SelectReliefStockTool(Body target, ReliefMarkPanelViewModel vm)
        : this(target, (body, rings) => vm.ApplyPickedStock(target, rings, new[] { body }),
            message => vm.ReportStockSelectionStatus(message ?? "已取消选择工件轮廓。"))
    {
    }

    internal SelectReliefStockTool(Body target, Action<Body, double[][]> apply,
        Action<string> reportStatus)
    {
        _target = target;
        _apply = apply;
        _reportStatus = reportStatus;
    }

    /// <summary>
    /// A body qualifies only if it is not the target, shares the target's document, has a Path
    /// shape and is not a relief slice.
    /// </summary>
    private bool CanPick(Body body) => !ReferenceEquals(body, _target)
                                      && ReferenceEquals(body?.OwnerDocument, _target.OwnerDocument)
                                      && body.Shape?.ShapeType == ShapeType.Path
                                      && body.Shape is not ReliefSliceShape;

    protected override bool OnStart()
    {
        // Does not start unless the target belongs to the currently active interactive document.
        if (!ReferenceEquals(_target?.OwnerDocument, InteractiveContext.Current?.Document)) return false;
        var action = new SelectEntityAction<Body>(this);
        action.SetFilter(CanPick);
        if (!StartAction(action, true)) return false;
        action.Finished += (sender, args) =>
        {
            // Keep the action alive until a valid body is chosen.
            if (!Apply(args.SelectedEntity)) sender.Reset();
        };
        SetHintMessage(Tr.T("ReliefStack_SelectClosed"));
        SetCursor(Cursors.SelectShape);
        return true;
    }

    private bool Apply(Body? body)
    {
        // If the active document has changed since the tool started, the tool stops instead of
        // applying.
        if (!ReferenceEquals(_target?.OwnerDocument, InteractiveContext.Current?.Document))
        {
            Stop();
            return false;
        }
        if (!CanPick(body!)) return false;
        // On failure the hint shows the selection prompt again, and the failure detail goes only
        // to the trace.
        var captureResult = ManagedVectorUnionTool.TryCaptureStockArea(new[] { body }, out var captured, out var failure);
        if (!captureResult)
        {
            var message = Tr.T("ReliefStack_SelectClosed");
            _reportStatus(message);
            SetHintMessage(message);
            Trace.WriteLine(failure.Message);
            return false;
        }
        var rings = captured.Select(r => r.Coordinates).ToArray();
        // The tool stops before the callback receives the body and rings.
        Stop();
        _apply(body, rings);
        return true;
    }

    public override bool OnEntitySelectionChanging(IEnumerable<InteractiveEntity> select,
        IEnumerable<InteractiveEntity> unselect)
    {
        // Only the first pickable body in the new selection is applied.
        var body = select.OfType<Body>().FirstOrDefault(CanPick);
        if (body is not null) Apply(body);
        return true;
    }

    protected override bool OnCancel()
    {
        // Passes null; the view-model constructor turns this into its cancellation message.
        _reportStatus(null);
        return true;
    }
}
