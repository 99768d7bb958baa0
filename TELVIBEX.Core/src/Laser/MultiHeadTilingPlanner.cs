/*
 * Splits a shared document of pen groups into per-head board jobs, or rejects it with error
 * messages. Plan picks one of two modes. Stitched mode cuts each track at the boundaries of every
 * enabled head's marking region and gives each piece or point to the first head, in priority
 * order, whose region contains it. It then converts that piece into the head's local frame.
 * Synchronized mode checks that all points lie inside the common field and gives every head its
 * own copy of the groups, with coordinates unchanged. Both modes return a plan whose Errors list
 * is empty only when jobs were produced.
 */
namespace TELVIBEX.Core.Laser;

/// <summary>
/// Builds per-head jobs from one shared document coordinate space.
/// Stitched mode partitions geometry across field owners; synchronized mode keeps an identical
/// document deployed through each head mapping. Overlap remains a conservative owner assignment.
/// </summary>
public static class MultiHeadTilingPlanner
{
    /// <summary>
    /// Tolerance used both as a length in millimetres and as a unitless line parameter t, so it
    /// widens containment tests and drops near-zero edges and intervals.
    /// </summary>
    private const double Epsilon = 1e-8;

    /// <summary>
    /// Rectangle in a head's local coordinates, centred on (CenterX, CenterY); GetMarkRegion builds
    /// it and falls back to the full field size when the head gives no positive size.
    /// </summary>
    private readonly record struct MarkRegion(double CenterX, double CenterY, double Width, double Height);

    /// <summary>Create a transactional plan. No board owns geometry clipped away at a field edge.</summary>
    public static MultiHeadTilePlan Plan(
        MultiHeadLayout layout,
        IReadOnlyList<TELVIBEXPenGroup> sourceGroups)
    {
        // A null layout is replaced by a default one, so every later step can dereference it.
        layout ??= new MultiHeadLayout();

        return layout.OperationMode == MultiHeadOperationMode.SynchronizedDuplicate
            ? PlanSynchronizedDuplicate(layout, sourceGroups)
            : PlanStitched(layout, sourceGroups);
    }

    private static MultiHeadTilePlan PlanStitched(MultiHeadLayout layout, IReadOnlyList<TELVIBEXPenGroup> sourceGroups)
    {
        var errors = new List<string>();
        // The order set here is the ownership order: FindOwner returns the first containing head,
        // so in overlaps the lowest Priority wins, with ordinal HeadId breaking ties.
        var heads = (layout.Heads ?? new List<MultiHeadDefinition>())
            .Where(head => head?.Enabled ?? false)
            .OrderBy(head => head.Priority)
            .ThenBy(head => head.HeadId ?? string.Empty, StringComparer.Ordinal)
            .ToList();

        ValidateLayout(layout, heads, errors);

        if (sourceGroups == null || sourceGroups.Count == 0)
        {
            errors.Add("The multi-head job contains no pen groups.");
        }

        // Returning here is required, because the ToDictionary calls below would throw on a null
        // or duplicate HeadId, which ValidateLayout has reported.
        if (errors.Count > 0)
        {
            return Invalid(layout, errors);
        }

        // One list of pen groups per head, keyed by HeadId, collecting clones from every source
        // group in source order.
        var buckets = heads.ToDictionary(
            head => head.HeadId,
            _ => new List<TELVIBEXPenGroup>(),
            StringComparer.Ordinal);
        // Counts discrete points and polyline sub-segments that no head region contains; any
        // non-zero value fails the plan.
        var uncovered = 0;

        foreach (var sourceGroup in sourceGroups)
        {
            if (sourceGroup == null)
            {
                continue;
            }

            // Fresh empty clones for each source group, so pieces keep their own group's pen
            // settings and are not merged with other groups.
            var clones = heads.ToDictionary(
                head => head.HeadId,
                _ => CloneGroupWithoutTracks(sourceGroup),
                StringComparer.Ordinal);

            foreach (var track in sourceGroup.Tracks ?? Enumerable.Empty<LaserTrack>())
            {
                if (track == null)
                {
                    continue;
                }

                // Records an error but keeps scanning, so every offending group is reported in one
                // pass.
                if (track.IsDelayOnly || track.IsInputWait || track.IsOutputWrite)
                {
                    errors.Add($"Pen group '{sourceGroup.Label ?? "<unnamed>"}' contains a delay or IO track. " +
                               "Such tracks are not safe to broadcast in a multi-head stitched job.");
                    continue;
                }

                if (track.Points == null || track.Points.Count == 0)
                {
                    continue;
                }

                // A single-point polyline has no edge (or only a zero-length one when closed), so
                // it takes the per-point path instead.
                if (track.IsDotMode || track.IsPointCloud || track.Points.Count == 1)
                {
                    PartitionDiscreteTrack(track, heads, layout, clones, ref uncovered);
                }
                else
                {
                    PartitionPolylineTrack(track, heads, layout, clones, ref uncovered);
                }
            }

            foreach (var head in heads)
            {
                var clone = clones[head.HeadId];
                // Heads that received no piece of this group get no empty group.
                if (clone.Tracks?.Count > 0)
                {
                    buckets[head.HeadId].Add(clone);
                }
            }
        }

        if (uncovered > 0)
        {
            errors.Add($"The layout does not cover {uncovered} source segment(s) or point(s). " +
                       "Move/rotate the head fields or enlarge the common field before marking.");
        }

        // Failure after partitioning still returns the uncovered count so the caller can report
        // how much geometry fell outside, but sets no jobs.
        if (errors.Count > 0)
        {
            return new MultiHeadTilePlan
            {
                Layout = layout.DeepClone(),
                Errors = errors,
                UncoveredSegmentCount = uncovered
            };
        }

        // Jobs follow head order; heads that own no tracks are dropped rather than sent empty
        // jobs.
        var jobs = heads.Select(head =>
        {
            var groups = buckets[head.HeadId];
            return new MultiHeadBoardJob
            {
                Head = head.DeepClone(),
                Groups = groups,
                TrackCount = groups.Sum(group => group.Tracks?.Count ?? 0),
                PointCount = groups.Sum(group => group.Tracks?.Sum(track => track.Points?.Count ?? 0) ?? 0)
            };
        }).Where(job => job.TrackCount > 0).ToArray();

        // Reachable when every track was empty or had no points; the plan is returned with an
        // empty Jobs array and this error.
        if (jobs.Length == 0)
        {
            errors.Add("The layout produced no markable head jobs.");
        }

        return new MultiHeadTilePlan
        {
            Layout = layout.DeepClone(),
            Jobs = jobs,
            Errors = errors,
            UncoveredSegmentCount = uncovered
        };
    }

    private static MultiHeadTilePlan PlanSynchronizedDuplicate(
        MultiHeadLayout layout,
        IReadOnlyList<TELVIBEXPenGroup> sourceGroups)
    {
        var errors = new List<string>();
        var heads = (layout.Heads ?? new List<MultiHeadDefinition>())
            .Where(head => head?.Enabled ?? false)
            .OrderBy(head => head.Priority)
            .ThenBy(head => head.HeadId ?? string.Empty, StringComparer.Ordinal)
            .ToList();

        ValidateLayout(layout, heads, errors);
        if (sourceGroups == null || sourceGroups.Count == 0)
        {
            errors.Add("The synchronized multi-head job contains no pen groups.");
        }

        var documentFits = true;
        // A null group list was already reported above; iterating an empty sequence avoids a null
        // dereference.
        foreach (var sourceGroup in sourceGroups ?? Enumerable.Empty<TELVIBEXPenGroup>())
        {
            // Stops at the first point outside the field, so the fit error is added only once.
            if (!documentFits)
            {
                break;
            }

            if (sourceGroup == null)
            {
                continue;
            }

            foreach (var track in sourceGroup.Tracks ?? Enumerable.Empty<LaserTrack>())
            {
                if (!documentFits)
                {
                    break;
                }

                if (track == null)
                {
                    continue;
                }

                if (track.IsDelayOnly || track.IsInputWait || track.IsOutputWrite)
                {
                    errors.Add($"Pen group '{sourceGroup.Label ?? "<unnamed>"}' contains a delay or IO track. " +
                               "Such tracks are not safe to broadcast in a synchronized multi-head job.");
                    continue;
                }

                foreach (var point in track.Points ?? Enumerable.Empty<TELVIBEX.Occt.Pnt>())
                {
                    // Points are tested in document coordinates against the common field centred
                    // on the origin, since every head receives the same coordinates; Z is not
                    // checked. Example: FieldWidthMm 100 allows |X| up to 50 + Epsilon.
                    if (!double.IsFinite(point.X) ||
                        !double.IsFinite(point.Y) ||
                        Math.Abs(point.X) > layout.FieldWidthMm * 0.5 + Epsilon ||
                        Math.Abs(point.Y) > layout.FieldHeightMm * 0.5 + Epsilon)
                    {
                        errors.Add("The synchronized duplicate document must fit inside the common local field. " +
                                   "Move or scale the document before sending it to every head.");
                        documentFits = false;
                        break;
                    }
                }
            }
        }

        if (errors.Count > 0)
        {
            return Invalid(layout, errors);
        }

        var jobs = heads.Select(head =>
        {
            // Each head gets its own list from CloneGroupsWithTracks; points are not passed
            // through ToLocal here, unlike stitched mode.
            var groups = CloneGroupsWithTracks(sourceGroups);
            return new MultiHeadBoardJob
            {
                Head = head.DeepClone(),
                Groups = groups,
                TrackCount = groups.Sum(group => group.Tracks?.Count ?? 0),
                PointCount = groups.Sum(group => group.Tracks?.Sum(track => track.Points?.Count ?? 0) ?? 0)
            };
        }).Where(job => job.TrackCount > 0).ToArray();

        if (jobs.Length == 0)
        {
            errors.Add("The synchronized duplicate layout produced no markable head jobs.");
        }

        // Nothing is partitioned in this mode, so no geometry can be uncovered.
        return new MultiHeadTilePlan
        {
            Layout = layout.DeepClone(),
            Jobs = jobs,
            Errors = errors,
            UncoveredSegmentCount = 0
        };
    }

    /// <summary>
    /// Failure result with no Jobs set; the error list is copied into an array.
    /// </summary>
    private static MultiHeadTilePlan Invalid(MultiHeadLayout layout, List<string> errors)
        => new()
        {
            Layout = layout.DeepClone(),
            Errors = errors.ToArray()
        };

    private static void ValidateLayout(
        MultiHeadLayout layout,
        IReadOnlyList<MultiHeadDefinition> heads,
        List<string> errors)
    {
        if (!FinitePositive(layout.FieldWidthMm) || !FinitePositive(layout.FieldHeightMm))
        {
            errors.Add("The common multi-head field width and height must both be positive finite values.");
        }

        if (heads.Count == 0)
        {
            errors.Add("Enable at least one configured laser head before planning a stitched job.");
        }

        // Case-insensitive sets are stricter than the ordinal dictionaries used later, so IDs that
        // pass here are also unique keys there.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var boardIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var head in heads)
        {
            if (string.IsNullOrWhiteSpace(head.HeadId) || !ids.Add(head.HeadId))
            {
                errors.Add("Every enabled multi-head entry must have a unique HeadId.");
            }

            if (string.IsNullOrWhiteSpace(head.StableBoardId) || !boardIds.Add(head.StableBoardId))
            {
                errors.Add("Every enabled multi-head entry must bind one unique board serial number.");
            }

            // These values feed the trigonometry in ToLocal; a non-finite value would spread NaN
            // into every owner test.
            if (!double.IsFinite(head.CenterXMm) ||
                !double.IsFinite(head.CenterYMm) ||
                !double.IsFinite(head.RotationDeg))
            {
                errors.Add($"Head '{head.Name ?? head.HeadId}' has an invalid position or rotation.");
            }

            // The region must fit inside the head's own field, centred at local zero. Example:
            // FieldWidthMm 100 with region width 60 centred at X 25 gives 25 + 30 = 55 > 50, which
            // is rejected.
            var region = GetMarkRegion(head, layout);
            if (!FinitePositive(region.Width) || !FinitePositive(region.Height) ||
                !double.IsFinite(region.CenterX) || !double.IsFinite(region.CenterY) ||
                region.Width > layout.FieldWidthMm + Epsilon ||
                region.Height > layout.FieldHeightMm + Epsilon ||
                Math.Abs(region.CenterX) + region.Width * 0.5 > layout.FieldWidthMm * 0.5 + Epsilon ||
                Math.Abs(region.CenterY) + region.Height * 0.5 > layout.FieldHeightMm * 0.5 + Epsilon)
            {
                errors.Add($"Head '{head.Name ?? head.HeadId}' has a marking region outside its physical field.");
            }
        }
    }

    /// <summary>
    /// Values at or below Epsilon count as not positive, so zero means use the default in
    /// GetMarkRegion.
    /// </summary>
    private static bool FinitePositive(double value)
        => double.IsFinite(value) && value > Epsilon;

    /// <summary>
    /// Copies every listed pen and timing setting but starts with an empty track list, which the
    /// partition methods fill.
    /// </summary>
    private static TELVIBEXPenGroup CloneGroupWithoutTracks(TELVIBEXPenGroup source)
        => new()
        {
            Label = source.Label,
            SourcePenNumber = source.SourcePenNumber,
            PowerPercent = source.PowerPercent,
            SpeedMmPerS = source.SpeedMmPerS,
            FrequencyHz = source.FrequencyHz,
            PulseWidthUs = source.PulseWidthUs,
            ContinuousWave = source.ContinuousWave,
            LaserOnLagUs = source.LaserOnLagUs,
            LaserOnDelayUs = source.LaserOnDelayUs,
            EndWaitUs = source.EndWaitUs,
            JumpSpeedMmPerS = source.JumpSpeedMmPerS,
            JumpBaseUs = source.JumpBaseUs,
            JumpDistanceFactor = source.JumpDistanceFactor,
            MinJumpDelayUs = source.MinJumpDelayUs,
            MaxJumpDelayUs = source.MaxJumpDelayUs,
            MaxJumpDistanceMm = source.MaxJumpDistanceMm,
            VectorPointMode = source.VectorPointMode,
            PulsesPerDot = source.PulsesPerDot,
            MarkStepMm = source.MarkStepMm,
            PointTimeMs = source.PointTimeMs,
            JitterEnabled = source.JitterEnabled,
            JitterDiameterMm = source.JitterDiameterMm,
            JitterSpacingMm = source.JitterSpacingMm,
            Tracks = new List<LaserTrack>()
        };

    /// <summary>
    /// Null groups and null tracks are skipped, and groups left with no tracks are dropped, so jobs
    /// carry only groups that can mark.
    /// </summary>
    private static List<TELVIBEXPenGroup> CloneGroupsWithTracks(IEnumerable<TELVIBEXPenGroup> sourceGroups)
        => (sourceGroups ?? Enumerable.Empty<TELVIBEXPenGroup>())
            .Where(group => group != null)
            .Select(group =>
            {
                var clone = CloneGroupWithoutTracks(group);
                clone.Tracks = (group.Tracks ?? new List<LaserTrack>())
                    .Where(track => track != null)
                    .Select(track => track.DeepClone())
                    .ToList();
                return clone;
            })
            .Where(group => group.Tracks.Count > 0)
            .ToList();

    /// <summary>
    /// Assigns each point on its own to its owning head, converting it to local coordinates, and
    /// emits at most one track per head that keeps the source's point order.
    /// </summary>
    private static void PartitionDiscreteTrack(
        LaserTrack source,
        IReadOnlyList<MultiHeadDefinition> heads,
        MultiHeadLayout layout,
        IReadOnlyDictionary<string, TELVIBEXPenGroup> buckets,
        ref int uncovered)
    {
        var pointsByHead = heads.ToDictionary(head => head.HeadId, _ => new List<TELVIBEX.Occt.Pnt>(), StringComparer.Ordinal);
        var graysByHead = heads.ToDictionary(head => head.HeadId, _ => new List<byte>(), StringComparer.Ordinal);
        // Grayscales are carried only when there is exactly one per point; otherwise the output
        // tracks get none.
        var hasGray = source.PointGrayscales?.Count == source.Points.Count;

        for (var index = 0; index < source.Points.Count; index++)
        {
            var point = source.Points[index];
            var owner = FindOwner(point.X, point.Y, heads, layout);
            if (owner == null)
            {
                uncovered++;
                continue;
            }

            pointsByHead[owner.HeadId].Add(ToLocal(point, owner));
            if (hasGray)
            {
                graysByHead[owner.HeadId].Add(source.PointGrayscales![index]);
            }
        }

        foreach (var head in heads)
        {
            var points = pointsByHead[head.HeadId];
            if (points.Count == 0) continue;

            // The new point list is a filtered subset, so index-based anchor and corner data from
            // the source would point at the wrong points and is cleared.
            var track = source.DeepClone();
            track.Points = points;
            track.IsClosed = false;
            track.AnchorIndices = null;
            track.CornerIndices = null;
            track.PointGrayscales = hasGray ? graysByHead[head.HeadId] : null;
            buckets[head.HeadId].Tracks!.Add(track);
        }
    }

    /// <summary>
    /// Cuts each edge at every head's region boundaries and emits each owned sub-segment as its own
    /// two-point open track in that owner's local frame.
    /// </summary>
    private static void PartitionPolylineTrack(
        LaserTrack source,
        IReadOnlyList<MultiHeadDefinition> heads,
        MultiHeadLayout layout,
        IReadOnlyDictionary<string, TELVIBEXPenGroup> buckets,
        ref int uncovered)
    {
        var count = source.Points.Count;
        // A closed track has one extra edge from the last point back to the first, reached through
        // the modulo in nextIndex.
        var edgeCount = source.IsClosed ? count : count - 1;
        var hasGray = source.PointGrayscales?.Count == count;

        for (var edgeIndex = 0; edgeIndex < edgeCount; edgeIndex++)
        {
            var nextIndex = (edgeIndex + 1) % count;
            var globalStart = source.Points[edgeIndex];
            var globalEnd = source.Points[nextIndex];

            // Squared distance is compared with Epsilon squared to avoid a square root; the test
            // includes Z.
            if (SquaredDistance(globalStart, globalEnd) <= Epsilon * Epsilon)
            {
                continue;
            }

            // Line parameters along the edge: 0 is its start and 1 its end, and the boundary
            // crossings of every head are added between them.
            var breakpoints = new List<double> { 0.0, 1.0 };
            foreach (var head in heads)
            {
                AddFieldBoundaryIntersections(globalStart, globalEnd, head, layout, breakpoints);
            }

            breakpoints.Sort();
            // Needs sorted input; crossings shared by adjacent heads would otherwise leave
            // intervals of near-zero length.
            Deduplicate(breakpoints);
            for (var segment = 0; segment < breakpoints.Count - 1; segment++)
            {
                var t0 = breakpoints[segment];
                var t1 = breakpoints[segment + 1];
                if (t1 - t0 <= Epsilon)
                {
                    continue;
                }

                // No region boundary lies strictly inside an interval, so the owner found at its
                // midpoint holds for the whole interval. Example: an edge from X -10 to X 10 cut
                // at t 0.5 is tested at t 0.25 and t 0.75.
                var midpoint = (t0 + t1) * 0.5;
                var owner = FindOwner(
                    Lerp(globalStart.X, globalEnd.X, midpoint),
                    Lerp(globalStart.Y, globalEnd.Y, midpoint),
                    heads,
                    layout);
                if (owner == null)
                {
                    uncovered++;
                    continue;
                }

                var localStart = ToLocal(Interpolate(globalStart, globalEnd, t0), owner);
                var localEnd = ToLocal(Interpolate(globalStart, globalEnd, t1), owner);
                // Can happen when a short interval in global space stays within tolerance after
                // transformation; such pieces are skipped without counting as uncovered.
                if (SquaredDistance(localStart, localEnd) <= Epsilon * Epsilon)
                {
                    continue;
                }

                var part = source.DeepClone();
                part.Points = new List<TELVIBEX.Occt.Pnt> { localStart, localEnd };
                part.IsClosed = false;
                part.AnchorIndices = null;
                part.CornerIndices = null;
                // Endpoint grayscales are interpolated at the same t values as the geometry, so a
                // cut piece keeps the source's gradient.
                part.PointGrayscales = hasGray
                    ? new List<byte>
                    {
                        InterpolateGray(source.PointGrayscales![edgeIndex], source.PointGrayscales[nextIndex], t0),
                        InterpolateGray(source.PointGrayscales[edgeIndex], source.PointGrayscales[nextIndex], t1)
                    }
                    : null;
                buckets[owner.HeadId].Tracks!.Add(part);
            }
        }
    }

    private static MultiHeadDefinition? FindOwner(
        double globalX,
        double globalY,
        IReadOnlyList<MultiHeadDefinition> heads,
        MultiHeadLayout layout)
    {
        // First containing head in the sorted order wins, which decides overlaps; returns null
        // only when no region contains the point.
        foreach (var head in heads)
        {
            var (x, y) = ToLocal(globalX, globalY, head);
            var region = GetMarkRegion(head, layout);
            // Containment is inclusive with an Epsilon margin, so points on a boundary breakpoint
            // still find an owner.
            if (Math.Abs(x - region.CenterX) <= region.Width * 0.5 + Epsilon &&
                Math.Abs(y - region.CenterY) <= region.Height * 0.5 + Epsilon)
            {
                return head;
            }
        }

        return null;
    }

    /// <summary>
    /// Adds the t values where the edge crosses any of the four sides of this head's region,
    /// computed in the head's local frame.
    /// </summary>
    private static void AddFieldBoundaryIntersections(
        TELVIBEX.Occt.Pnt globalStart,
        TELVIBEX.Occt.Pnt globalEnd,
        MultiHeadDefinition head,
        MultiHeadLayout layout,
        List<double> breakpoints)
    {
        // ToLocal is affine (rotation, mirrors, swap), so a parameter t found in local coordinates
        // marks the same point on the global edge.
        var localStart = ToLocal(globalStart, head);
        var localEnd = ToLocal(globalEnd, head);
        var dx = localEnd.X - localStart.X;
        var dy = localEnd.Y - localStart.Y;

        var region = GetMarkRegion(head, layout);
        var minX = region.CenterX - region.Width * 0.5;
        var maxX = region.CenterX + region.Width * 0.5;
        var minY = region.CenterY - region.Height * 0.5;
        var maxY = region.CenterY + region.Height * 0.5;

        // Each call intersects one side: the first two use the vertical lines X = minX and X =
        // maxX, checked against the Y span, and the last two use Y = minY and Y = maxY, checked
        // against the X span.
        AddBoundaryT(localStart.X, dx, minX, localStart.Y, dy, minY, maxY, breakpoints);
        AddBoundaryT(localStart.X, dx, maxX, localStart.Y, dy, minY, maxY, breakpoints);
        AddBoundaryT(localStart.Y, dy, minY, localStart.X, dx, minX, maxX, breakpoints);
        AddBoundaryT(localStart.Y, dy, maxY, localStart.X, dx, minX, maxX, breakpoints);
    }

    private static MarkRegion GetMarkRegion(MultiHeadDefinition head, MultiHeadLayout layout)
    {
        // A zero, negative or non-finite region size means the whole common field in that axis.
        var width = FinitePositive(head.MarkRegionWidthMm) ? head.MarkRegionWidthMm : layout.FieldWidthMm;
        var height = FinitePositive(head.MarkRegionHeightMm) ? head.MarkRegionHeightMm : layout.FieldHeightMm;
        return new MarkRegion(head.MarkRegionCenterXMm, head.MarkRegionCenterYMm, width, height);
    }

    private static void AddBoundaryT(
        double coordinate,
        double delta,
        double boundary,
        double otherCoordinate,
        double otherDelta,
        double otherMin,
        double otherMax,
        List<double> breakpoints)
    {
        // An edge parallel to this side never crosses it; skipping also avoids division by near
        // zero.
        if (Math.Abs(delta) <= Epsilon)
        {
            return;
        }

        // Solves coordinate + delta * t = boundary. Example: start X -10, delta 20, boundary 0
        // gives t 0.5.
        var t = (boundary - coordinate) / delta;
        // Crossings at or near the ends are left out, because 0 and 1 are already breakpoints.
        if (t <= Epsilon || t >= 1.0 - Epsilon)
        {
            return;
        }

        // The crossing counts only if it falls within the side's extent, with tolerance, and not
        // on the side's infinite extension.
        var other = otherCoordinate + otherDelta * t;
        if (other >= otherMin - Epsilon && other <= otherMax + Epsilon)
        {
            breakpoints.Add(t);
        }
    }

    private static void Deduplicate(List<double> values)
    {
        // Walks backwards so RemoveAt never shifts an index that has not been visited; of each
        // near-equal pair the later value is removed.
        for (var index = values.Count - 2; index >= 0; index--)
        {
            if (Math.Abs(values[index + 1] - values[index]) <= Epsilon)
            {
                values.RemoveAt(index + 1);
            }
        }
    }

    private static TELVIBEX.Occt.Pnt ToLocal(TELVIBEX.Occt.Pnt point, MultiHeadDefinition head)
    {
        var (x, y) = ToLocal(point.X, point.Y, head);
        return new TELVIBEX.Occt.Pnt(x, y, point.Z);
    }

    private static (double X, double Y) ToLocal(double globalX, double globalY, MultiHeadDefinition head)
    {
        // Subtracting the head centre and applying this matrix rotates the document by minus
        // RotationDeg. Example: centre (50, 0), rotation 90, global (50, 10) gives local (10, 0).
        var radians = head.RotationDeg * Math.PI / 180.0;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        var relativeX = globalX - head.CenterXMm;
        var relativeY = globalY - head.CenterYMm;

        var localX = cos * relativeX + sin * relativeY;
        var localY = -sin * relativeX + cos * relativeY;

        // Mirrors are applied after rotation and the swap last, so changing this order changes the
        // result whenever these flags are combined.
        if (head.MirrorX) localX = -localX;
        if (head.MirrorY) localY = -localY;
        if (head.SwapXY) (localX, localY) = (localY, localX);

        return (localX, localY);
    }

    private static TELVIBEX.Occt.Pnt Interpolate(TELVIBEX.Occt.Pnt start, TELVIBEX.Occt.Pnt end, double t)
        => new(
            Lerp(start.X, end.X, t),
            Lerp(start.Y, end.Y, t),
            Lerp(start.Z, end.Z, t));

    private static double Lerp(double start, double end, double t)
        => start + (end - start) * t;

    /// <summary>
    /// Math.Round uses banker's rounding by default; for example, gray 100 to 201 at t 0.5 gives
    /// 150.5, which rounds to 150. The clamp keeps the cast within byte range.
    /// </summary>
    private static byte InterpolateGray(byte start, byte end, double t)
        => (byte)Math.Clamp((int)Math.Round(Lerp(start, end, t)), 0, 255);

    private static double SquaredDistance(TELVIBEX.Occt.Pnt start, TELVIBEX.Occt.Pnt end)
    {
        var dx = start.X - end.X;
        var dy = start.Y - end.Y;
        var dz = start.Z - end.Z;
        return dx * dx + dy * dy + dz * dz;
    }
}
