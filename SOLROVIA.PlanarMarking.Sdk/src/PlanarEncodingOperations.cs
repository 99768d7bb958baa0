/*
 * Public operations that read and change encoded-graphic entities held in a shared workspace
 * state. Every call takes the state's SyncRoot lock, checks TryReady, and then finds and validates
 * the entity through TryGetEncodedGraphic. Each result carries a success flag, an error and the
 * current revision. Setters build a clone, store it back into Entities and advance the revision,
 * while getters change nothing. Changing the options regenerates the matrix, rescales the
 * placement and rebalances the workspace byte-cost totals against its quota.
 */
using ZintNet;

namespace SOLROVIA.PlanarMarking.Sdk;

public sealed class PlanarEncodingOperations
{
    private readonly PlanarWorkspaceState _state;

    internal PlanarEncodingOperations(PlanarWorkspaceState state) => _state = state;

    internal PlanarWorkspaceState State => _state;

    /// <summary>
    /// The new matrix is generated from the stored content before anything else is touched, so a
    /// rejected format leaves the entity and totals as they were.
    /// </summary>
    public EncodedGraphicOptionsResult SetEncodedGraphicOptions(SetEncodedGraphicOptionsRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var unavailable)) return OptionsFailure(unavailable);
            if (!TryGetEncodedGraphic(request.Id, out var current, out var error)) return OptionsFailure(error);
            if (!NeutralEncodedGraphicGenerator.TryCreate(
                    current!.EncodedGraphic!.Content, request.Options, out var matrix, out var code))
                return OptionsFailure(_state.Error(code));
            try
            {
                var state = current.EncodedGraphic!;
                // Each axis is scaled by the ratio of new to old overall size, where size is
                // matrix extent times module size. Example: old width 29 at module size 2 and new
                // width 33 at module size 2 multiply the horizontal axis by 66/58. The origin
                // stays the same.
                var xScale = matrix.Width * request.Options.ModuleSize /
                             (state.Matrix.Width * state.Options.ModuleSize);
                var yScale = matrix.Height * request.Options.ModuleSize /
                             (state.Matrix.Height * state.Options.ModuleSize);
                var oldPlacement = state.Placement;
                var placement = new ImagePlacement(
                    state.Origin,
                    new Point2(oldPlacement.HorizontalAxis.X * xScale, oldPlacement.HorizontalAxis.Y * xScale),
                    new Point2(oldPlacement.VerticalAxis.X * yScale, oldPlacement.VerticalAxis.Y * yScale));
                var updated = current.Clone();
                updated.EncodedGraphic = new EncodedGraphicState(
                    state.Content, request.Options, matrix, placement, state.TextOptions);
                // Existing text options are resolved against the new graphic so that a label that
                // no longer fits fails here, before any state changes.
                if (updated.EncodedGraphic.TextOptions is { } textOptions)
                    EncodedGraphicTextFormatter.Resolve(updated.EncodedGraphic, textOptions);
                updated.Bounds();
                // The updated clone must pass the same shape and child-quota check that
                // TryGetEncodedGraphic applies, or it is refused as InvalidState.
                if (!EntityTreeRules.HasValidShapeAndChildQuota(updated, _state.Options))
                    return OptionsFailure(_state.Error(PlanarWorkspaceErrorCode.InvalidState));

                var oldCost = state.ByteCost;
                var newCost = updated.EncodedGraphic!.ByteCost;
                // Only growth is checked against the quota. Example: a cost going from 200 to 260
                // asks CanAdd for 60 and then adds 60, while a drop from 200 to 150 skips the
                // check and removes 50.
                var delta = Math.Max(0, checked(newCost - oldCost));
                if (delta > 0 && !_state.CanAdd(0, 0, delta))
                    return OptionsFailure(_state.Error(PlanarWorkspaceErrorCode.QuotaExceeded));
                if (newCost > oldCost) _state.AddTotals(0, 0, newCost - oldCost);
                else if (newCost < oldCost) _state.RemoveTotals(0, 0, oldCost - newCost);
                // The entity is stored only after the totals are adjusted, and the revision
                // advances only after that.
                _state.Entities[request.Id] = updated;
                _state.AdvanceRevision();
                return new EncodedGraphicOptionsResult(
                    true, PlanarWorkspaceError.None, _state.Revision, request.Options);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or OverflowException
                or BarcodeEncodingException)
            {
                return OptionsFailure(_state.Error(PlanarWorkspaceErrorCode.InvalidState));
            }
        }
    }

    /// <summary>
    /// Throws through RequireId on an invalid id instead of returning a failure result.
    /// </summary>
    public EncodedGraphicOptionsResult GetEncodedGraphicOptions(EntityId id)
    {
        RequestRules.RequireId(id);
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var unavailable)) return OptionsFailure(unavailable);
            if (!TryGetEncodedGraphic(id, out var current, out var error)) return OptionsFailure(error);
            return new EncodedGraphicOptionsResult(
                true, PlanarWorkspaceError.None, _state.Revision, current!.EncodedGraphic!.Options);
        }
    }

    public EncodedGraphicMatrixResult GetEncodedGraphicMatrix(EntityId id)
    {
        RequestRules.RequireId(id);
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var unavailable)) return MatrixFailure(unavailable);
            if (!TryGetEncodedGraphic(id, out var current, out var error)) return MatrixFailure(error);
            var encoded = current!.EncodedGraphic!;
            return new EncodedGraphicMatrixResult(
                true, PlanarWorkspaceError.None, _state.Revision, encoded.Matrix, encoded.Bounds());
        }
    }

    /// <summary>
    /// Returns EntityNotFound when the id is absent. It returns InvalidState when the entity is not
    /// an EncodedGraphic, has no encoded payload, or fails the shape and child-quota check. On
    /// success the entity and its EncodedGraphic are known to be non-null.
    /// </summary>
    private bool TryGetEncodedGraphic(EntityId id, out EntityState? entity, out PlanarWorkspaceError error)
    {
        entity = null;
        if (!_state.Entities.TryGetValue(id, out var current))
        {
            error = _state.Error(PlanarWorkspaceErrorCode.EntityNotFound);
            return false;
        }
        if (current.Kind != EntityKind.EncodedGraphic || current.EncodedGraphic is null ||
            !EntityTreeRules.HasValidShapeAndChildQuota(current, _state.Options))
        {
            error = _state.Error(PlanarWorkspaceErrorCode.InvalidState);
            return false;
        }
        entity = current;
        error = PlanarWorkspaceError.None;
        return true;
    }

    /// <summary>
    /// Failures still report the current revision, with no options attached.
    /// </summary>
    private EncodedGraphicOptionsResult OptionsFailure(PlanarWorkspaceError error) =>
        new(false, error, _state.Revision, null);

    private EncodedGraphicMatrixResult MatrixFailure(PlanarWorkspaceError error) =>
        new(false, error, _state.Revision, null, default);

    public EncodedGraphicTextOptionsResult SetEncodedGraphicTextOptions(SetEncodedGraphicTextOptionsRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var unavailable)) return TextOptionsFailure(unavailable);
            if (!TryGetEncodedGraphic(request.Id, out var current, out var error))
                return TextOptionsFailure(error);
            try
            {
                // The validated copy is what gets stored and returned, so later changes to the
                // caller's options object do not reach the entity.
                var options = request.Options.ValidatedCopy();
                // Resolve runs on the current graphic before the clone is made. If it throws,
                // nothing is stored, and the exception message is passed back with InvalidState.
                var summary = EncodedGraphicTextFormatter.Resolve(current!.EncodedGraphic!, options);
                var updated = current.Clone();
                updated.EncodedGraphic!.TextOptions = options;
                _state.Entities[request.Id] = updated;
                _state.AdvanceRevision();
                return new EncodedGraphicTextOptionsResult(
                    true, PlanarWorkspaceError.None, _state.Revision, options, summary);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or OverflowException
                or BarcodeEncodingException)
            {
                return TextOptionsFailure(new(PlanarWorkspaceErrorCode.InvalidState, ex.Message));
            }
        }
    }

    public EncodedGraphicTextOptionsResult GetEncodedGraphicTextOptions(EntityId id)
    {
        RequestRules.RequireId(id);
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var unavailable)) return TextOptionsFailure(unavailable);
            if (!TryGetEncodedGraphic(id, out var current, out var error))
                return TextOptionsFailure(error);
            try
            {
                // When no text options are stored, defaults are validated and resolved. A summary
                // is therefore returned even for a graphic without a label setting.
                var options = (current!.EncodedGraphic!.TextOptions ?? new EncodedGraphicTextOptions())
                    .ValidatedCopy();
                return new EncodedGraphicTextOptionsResult(
                    true, PlanarWorkspaceError.None, _state.Revision, options,
                    EncodedGraphicTextFormatter.Resolve(current.EncodedGraphic, options));
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or OverflowException
                or BarcodeEncodingException)
            {
                return TextOptionsFailure(new(PlanarWorkspaceErrorCode.InvalidState, ex.Message));
            }
        }
    }

    private EncodedGraphicTextOptionsResult TextOptionsFailure(PlanarWorkspaceError error) =>
        new(false, error, _state.Revision, null, null);
}
