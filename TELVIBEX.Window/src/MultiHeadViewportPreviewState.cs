/*
 * Holds one process-wide calibration preview of a multi-head layout for a single model, claimed by
 * one owner object. Set replaces whatever preview is present, adds a display work-area override to
 * the current workspace if that workspace shows the same model, and raises Changed. Clear undoes
 * this only for the owner that last called Set. TryGet hands back the stored settings only to a
 * caller asking about the same model.
 */
using System.Windows;
using TELVIBEX.Core.Topology;
using TELVIBEX.Core.Laser;
using TELVIBEX.Interaction;

namespace TELVIBEX.Window;

/// <summary>Cross-dialog calibration preview state, valid only for exactly one model.</summary>
internal static class MultiHeadViewportPreviewState
{
    private static object? _owner;
    private static Model? _document;
    private static MultiHeadLayoutSettings? _settings;
    private static string? _selectedHeadId;
    private static WorkspaceController? _workspace;

    internal static bool IsActive => _owner is not null;

    internal static event Action? Changed;

    internal static bool TryGet(Model? document, out MultiHeadLayoutSettings? settings, out string? selectedHeadId)
    {
        // A null document never matches, and nothing matches once the preview is cleared, because
        // IsActive becomes false.
        var valid = IsActive && document is not null && _document == document;
        settings = valid ? _settings : null;
        selectedHeadId = valid ? _selectedHeadId : null;
        return settings is not null;
    }

    internal static void Set(object owner, Model? document, MultiHeadLayoutSettings settings, string? selectedHeadId)
    {
        ArgumentNullException.ThrowIfNull(owner);
        var workspace = InteractiveContext.Current?.WorkspaceController;
        // The override is applied only to a workspace showing this exact model. Otherwise no
        // workspace is tracked and no override is set.
        if (document is null || workspace?.Workspace?.Model != document)
        {
            workspace = null;
        }

        // Removes the override from the previously tracked workspace before switching to another
        // one, so the old view does not keep stale preview bounds.
        if (_workspace != workspace)
        {
            _workspace?.SetDisplayWorkAreaOverride(null);
        }

        _owner = owner;
        _document = document;
        _settings = settings.DeepClone();
        _selectedHeadId = selectedHeadId;
        _workspace = workspace;
        var bounds = GetBounds(_settings.Layout);
        // Null bounds, for example a layout with no enabled heads, remove any override instead of
        // setting one.
        _workspace?.SetDisplayWorkAreaOverride(bounds.HasValue
            ? new Rect(bounds.Value.MinX, bounds.Value.MinY, bounds.Value.WidthMm, bounds.Value.HeightMm)
            : null);
        Changed?.Invoke();
    }

    internal static void Clear(object owner)
    {
        // A different owner's Clear does nothing, so one dialog closing cannot wipe a preview that
        // another dialog set.
        if (_owner != owner)
        {
            return;
        }

        _workspace?.SetDisplayWorkAreaOverride(null);
        _workspace = null;
        _owner = null;
        _document = null;
        _settings = null;
        _selectedHeadId = null;
        Changed?.Invoke();
    }

    /// <summary>
    /// Returns null for a missing layout, a field size that is non-finite or not positive, or a
    /// layout with no enabled head. Independent fields give one field-sized rectangle centered on
    /// the origin, so a 100 x 80 field gives (-50, -40) to (50, 40). Any other mode uses the
    /// calculator's area, which is accepted only if every coordinate is finite and its width and
    /// height are positive.
    /// </summary>
    internal static MultiHeadWorkArea? GetBounds(MultiHeadLayout layout)
    {
        if (layout is null
            || !double.IsFinite(layout.FieldWidthMm)
            || !double.IsFinite(layout.FieldHeightMm)
            || layout.FieldWidthMm <= 0d
            || layout.FieldHeightMm <= 0d
            || layout.Heads?.Any(head => head.Enabled) != true)
        {
            return null;
        }
        var bounds = layout.OperationMode == MultiHeadOperationMode.IndependentFields
            ? new MultiHeadWorkArea(
                -layout.FieldWidthMm / 2d,
                -layout.FieldHeightMm / 2d,
                layout.FieldWidthMm / 2d,
                layout.FieldHeightMm / 2d)
            : MultiHeadWorkAreaCalculator.Get(layout);
        return bounds.HasValue
            && double.IsFinite(bounds.Value.MinX)
            && double.IsFinite(bounds.Value.MinY)
            && double.IsFinite(bounds.Value.MaxX)
            && double.IsFinite(bounds.Value.MaxY)
            && double.IsFinite(bounds.Value.WidthMm)
            && double.IsFinite(bounds.Value.HeightMm)
            && bounds.Value.WidthMm > 0d
            && bounds.Value.HeightMm > 0d
            ? bounds
            : null;
    }
}
