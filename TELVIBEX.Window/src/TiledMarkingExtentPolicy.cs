/*
 * Builds tiled-marking plans from pen groups and tiling settings. Every entry point first
 * normalizes the split through EffectiveSplit and then hands off to TiledMarkingPlanner.
 * EffectiveSplit works on a clone of the chosen split and switches fixed-size division to
 * field-size whenever artwork bounds are used. Without artwork bounds, the workpiece width and
 * height from the settings define the plan. Preview planning adds a layout-only fallback for an
 * empty group list.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Tiling;

namespace TELVIBEX.Window;

/// <summary>
/// Single policy for tiled-marking extent without document mutation.
/// </summary>
internal static class TiledMarkingExtentPolicy
{
    internal static TiledMarkingPlan CreatePlan(
        IReadOnlyList<TELVIBEXPenGroup> groups,
        TiledMarkingSettings settings,
        TiledMarkingConfig? split = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(groups);
        // EffectiveSplit also null-checks settings, so it must run before any settings field is
        // read below.
        var effectiveSplit = EffectiveSplit(settings, split);

        // With UseArtworkBounds false, the workpiece size in millimetres defines the extent
        // instead of the artwork.
        if (!settings.UseArtworkBounds)
            return TiledMarkingPlanner.CreateWorkpiecePlan(
                groups,
                settings.WorkpieceWidthMm,
                settings.WorkpieceHeightMm,
                effectiveSplit,
                cancellationToken);

        return TiledMarkingPlanner.CreatePlan(groups, effectiveSplit, cancellationToken);
    }

    internal static TiledMarkingPlan CreatePreviewPlan(
        IReadOnlyList<TELVIBEXPenGroup> groups,
        TiledMarkingSettings settings,
        TiledMarkingConfig? split = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(groups);
        // Non-empty groups take the normal planning path, so only an empty list reaches the
        // layout-only plans.
        if (groups.Count > 0)
            return CreatePlan(groups, settings, split, cancellationToken);

        // Cancellation is checked here because the layout planners below receive no token.
        cancellationToken.ThrowIfCancellationRequested();
        var effectiveSplit = EffectiveSplit(settings, split);
        if (!settings.UseArtworkBounds)
        {
            return TiledMarkingPlanner.CreateLayoutPlan(
                settings.WorkpieceWidthMm,
                settings.WorkpieceHeightMm,
                effectiveSplit);
        }

        return TiledMarkingPlanner.CreateEmptyArtworkLayoutPlan(effectiveSplit);
    }

    internal static TiledMarkingPlan CreatePlanWithLayoutBounds(
        IReadOnlyList<TELVIBEXPenGroup> groups,
        TiledMarkingSettings settings,
        TiledMarkingConfig split,
        TiledMarkingPlan referencePlan,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(groups);
        // The reference plan is passed on unchanged. Only the split is normalized.
        return TiledMarkingPlanner.CreatePlanWithLayoutBounds(
            groups,
            EffectiveSplit(settings, split),
            referencePlan,
            cancellationToken);
    }

    internal static TiledMarkingConfig EffectiveSplit(
        TiledMarkingSettings settings,
        TiledMarkingConfig? split = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // An explicit split takes precedence over settings.Split. If both are null, an
        // ArgumentException naming settings is thrown.
        var effectiveSplit = (split ?? settings.Split)?.Clone()
                             ?? throw new ArgumentException(
                                 "Tiling settings require a split configuration.",
                                 nameof(settings));
        // Example: UseArtworkBounds true with FixedSize yields FieldSize. With UseArtworkBounds
        // false, FixedSize is kept.
        if (settings.UseArtworkBounds && effectiveSplit.DivisionMode == TileDivisionMode.FixedSize)
            effectiveSplit.DivisionMode = TileDivisionMode.FieldSize;
        return effectiveSplit;
    }
}
