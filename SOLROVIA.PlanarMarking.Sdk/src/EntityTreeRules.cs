/*
 * Decides whether an entity tree may serve as a geometry selection. HasValidShapeAndChildQuota
 * checks one node: a valid Id and Name, a defined Kind, and the field pattern that Kind requires,
 * with groups and timed pauses handled inline and the remaining kinds passed to
 * HasValidGeometryShape. TryCollectGeometryTargets walks a whole tree depth first and runs that
 * per-node check on each node. It rejects repeated objects, repeated identifiers, excess depth and
 * excess size, and collects groups and geometry leaves in the order met.
 */
using System;
using System.Collections.Generic;

namespace SOLROVIA.PlanarMarking.Sdk;

/// <summary>
/// Shared geometry-bearing predicates used by both the constructors and
/// import verifiers. Keeping one rule set prevents a durable group target
/// from being accepted by a copy path only to fail later at the device.
/// </summary>
internal static class EntityTreeRules
{
    /// <summary>
    /// Returns false rather than throwing on a null entity, so unchecked graph nodes can be passed
    /// straight in. A group may carry only children and no shape or text payload. Every other kind
    /// must have no children.
    /// </summary>
    internal static bool HasValidShapeAndChildQuota(EntityState entity, PlanarWorkspaceOptions options)
    {
        if (entity is null
            || !entity.Id.IsValid
            || !entity.Name.IsValid
            || !Enum.IsDefined(entity.Kind)) return false;
        if (entity.Kind == EntityKind.Group)
        {
            var count = entity.Children.Count;
            // Both bounds apply: with MaxGroupMembers set to 10, a group of 12 children fails even
            // though 12 lies inside 2 to 64.
            return count is >= 2 and <= 64
                && entity.Children.Count <= options.MaxGroupMembers
                && entity.Points.Count == 0
                && entity.Circle is null
                && !entity.Text.IsValid
                && entity.TextHeight == 0
                && entity.TextSequence is null
                && entity.TimedPauseMilliseconds == 0
                && entity.Image is null
                && entity.EncodedGraphic is null
                && entity.ArcText is null
                && entity.TextStyle is null
                && entity.TextLayout is null;
        }
        if (entity.Children.Count != 0) return false;
        // A pause carries only its duration, from 0 to 89478 milliseconds inclusive, and must also
        // have no Fill or FillSnapshot.
        if (entity.Kind == EntityKind.TimedPause)
        {
            var milliseconds = entity.TimedPauseMilliseconds;
            return entity.Points.Count == 0 && entity.Circle is null
                && !entity.Text.IsValid && entity.TextHeight == 0
                && entity.Fill is null && entity.FillSnapshot is null
                && entity.TextSequence is null && entity.Image is null
                && entity.EncodedGraphic is null
                && entity.ArcText is null
                && entity.TextStyle is null && entity.TextLayout is null
                && milliseconds >= 0
                && milliseconds <= 89478;
        }
        // Selection can never ask printer firmware for a dwell instruction.
        if (entity.TimedPauseMilliseconds != 0) return false;
        return HasValidGeometryShape(entity);
    }

    /// <summary>
    /// Returns true only when every node passes and the tree holds at least one geometry leaf. On
    /// false, targets may already hold some entries and should be discarded. Groups and geometry
    /// leaves are added in preorder, while pauses are checked but never added.
    /// </summary>
    internal static bool TryCollectGeometryTargets(
        EntityState root, PlanarWorkspaceOptions options, out List<EntityState> targets)
    {
        targets = new List<EntityState>();
        // This guard prevents a stale/shared in-memory object graph from
        // becoming a device-capable selection.
        var active = new HashSet<EntityState>(ReferenceEqualityComparer.Instance);
        var identifiers = new HashSet<EntityId>();
        // Depth starts at 1 for the root, so 64 nested levels are accepted and a 65th level fails.
        var pending = new Stack<(EntityState Entity, int Depth)>();
        pending.Push((root, 1));
        var geometry = false;
        while (pending.Count > 0)
        {
            var (entity, depth) = pending.Pop();
            // Adding to active and identifiers before the shape check means a node reached twice
            // by reference, or two distinct nodes sharing an EntityId, ends the walk with false.
            if (entity is null || depth > 64
                || !active.Add(entity) || !identifiers.Add(entity.Id)
                // Cap the traversal work as well as the final count. A stack
                // is unbounded, and multiple child references can enqueue
                // thousands of entries before shared duplicates are rejected.
                || active.Count > 100000
                || active.Count > options.MaxEntities
                || !HasValidShapeAndChildQuota(entity, options)) return false;
            if (entity.Kind == EntityKind.Group)
            {
                targets.Add(entity);
                // Children are pushed last-first so they pop in list order: a group with children
                // A, B yields group, A, B in targets.
                for (var index = entity.Children.Count - 1; index >= 0; index--)
                    pending.Push((entity.Children[index], depth + 1));
            }
            else if (entity.Kind == EntityKind.TimedPause)
            {
                // Only its containing EntityId can select a pause-only target.
            }
            else
            {
                geometry = true;
                targets.Add(entity);
            }
        }
        return geometry;
    }

    /// <summary>
    /// Each kind needs exactly its own payload. Text and circle take four points, curves take 2 to
    /// 4096 and point sets 1 to 4096. Image, encoded graphic and arc text take no points, only
    /// their own payload object. Kinds not listed, including Group and TimedPause, map to false.
    /// </summary>
    private static bool HasValidGeometryShape(EntityState entity) => entity.Kind switch
        {
            EntityKind.Text => entity.Circle is null && entity.Points.Count == 4
                && entity.Text.IsValid && entity.TextHeight > 0
                && entity.TextStyle is not null && entity.TextLayout is not null
                && entity.Image is null && entity.EncodedGraphic is null
                && entity.ArcText is null,
            EntityKind.Circle => entity.Circle is not null && entity.Points.Count == 4
                && !entity.Text.IsValid && entity.TextHeight == 0
                && entity.TextSequence is null && HasNoSafeData(entity),
            EntityKind.Curve => entity.Circle is null
                && entity.Points.Count is >= 2 and <= 4096
                && !entity.Text.IsValid && entity.TextHeight == 0
                && entity.TextSequence is null && HasNoSafeData(entity),
            EntityKind.PointSet => entity.Circle is null
                && entity.Points.Count is >= 1 and <= 4096
                && !entity.Text.IsValid && entity.TextHeight == 0
                && entity.TextSequence is null && HasNoSafeData(entity),
            EntityKind.EmbeddedImage => entity.Circle is null
                && entity.Points.Count == 0
                && !entity.Text.IsValid && entity.TextHeight == 0
                && entity.TextSequence is null
                && entity.Image is not null
                && entity.EncodedGraphic is null
                && entity.ArcText is null
                && entity.TextStyle is null
                && entity.TextLayout is null,
            EntityKind.EncodedGraphic => entity.Circle is null
                && entity.Points.Count == 0
                && !entity.Text.IsValid && entity.TextHeight == 0
                && entity.TextSequence is null
                && entity.Image is null
                && entity.EncodedGraphic is not null
                && entity.ArcText is null
                && entity.TextStyle is null
                && entity.TextLayout is null,
            EntityKind.ArcText => entity.Circle is null
                && entity.Points.Count == 0
                && entity.Text.IsValid && entity.TextHeight > 0
                && entity.TextSequence is null
                && entity.Image is null
                && entity.EncodedGraphic is null
                && entity.ArcText is not null
                && entity.TextStyle is not null
                && entity.TextLayout is not null,
            _ => false,
        };

    /// <summary>
    /// True when none of Image, EncodedGraphic, ArcText, TextStyle or TextLayout is set.
    /// </summary>
    private static bool HasNoSafeData(EntityState entity) =>
        entity.Image is null && entity.EncodedGraphic is null && entity.ArcText is null
        && entity.TextStyle is null && entity.TextLayout is null;
}
