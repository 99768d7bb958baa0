/*
 * Compiles a planar marking job into laser tracks grouped by mark profile, plus a separate list of
 * single-pass outline tracks for preview. Compile validates the job and then walks the entities in
 * order. Delays, dots and digital I/O steps become tracks directly. Polylines, circles, ellipses
 * and text are first turned into point contours, by adaptive arc bisection or font outlining, and
 * checked against the marking field; they then become contour tracks or scanline hatch tracks. One
 * CompilationBudget per call is passed through every step: it enforces cancellation, a wall-clock
 * deadline and the track, point, path, time and hatch limits, and it collects the statistics
 * returned.
 */
#pragma warning disable CA1416
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using SOLROVIA.PlanarMarking.Sdk;
using Point2D = SOLROVIA.PlanarMarking.Sdk.Point2D;

namespace SOLROVIA.PlanarMarking.Hardware;

/// <summary>Compiles the standard SDK model into native TELVIBEX planar tracks.</summary>
internal sealed class PlanarTrackCompiler
{
    /// <summary>
    /// Distance threshold shared by de-duplication, contour closing, horizontal-edge skipping, the
    /// field-edge tolerance and the minimum transform stretch, so changing it shifts all of these
    /// at once.
    /// </summary>
    private const double GeometryEpsilon = 1e-09;
    private readonly PlanarCompilerLimits _limits;
    private readonly SystemFontResolver _fontResolver;

    internal PlanarTrackCompiler(
        PlanarCompilerLimits? limits = null,
        SystemFontResolver? fontResolver = null)
    {
        // Null arguments fall back to the production limits and a fresh resolver. The limits are
        // validated here, once, so every Compile call can assume a positive tolerance and a
        // subdivision depth between 1 and 30.
        _limits = limits ?? PlanarCompilerLimits.ProductionDefault;
        _fontResolver = fontResolver ?? new SystemFontResolver();
        ValidateLimits(_limits);
    }

    internal CompiledPlanarJob Compile(
        PlanarJob job,
        CancellationToken cancellationToken = default)
    {
        // A new budget per call starts the wall-clock deadline now, so time spent in the validator
        // counts toward MaximumCompilationWallTime.
        var budget = new CompilationBudget(_limits, cancellationToken);
        budget.Checkpoint();
        var validation = PlanarJobValidator.Validate(job);
        budget.Checkpoint();
        // Only the first issue of Error severity is raised, with its code and ids; warnings never
        // stop compilation.
        var error = validation.Issues.FirstOrDefault(issue =>
            issue.Severity == ValidationSeverity.Error);
        if (error is not null)
        {
            throw new PlanarCompilationException(
                error.Code,
                error.Message,
                error.EntityId,
                error.ProfileId);
        }

        // Profile ids are compared ordinally, so ids that differ only in case are distinct keys; a
        // repeated id makes ToDictionary throw ArgumentException.
        var profilesById = job.Profiles.ToDictionary(
            profile => profile.Id,
            StringComparer.Ordinal);
        // One track list per profile, filled in entity order. Entities using the same profile keep
        // their relative order, while entities of different profiles are regrouped by profile in
        // the output.
        var penGroupsByProfile = job.Profiles.ToDictionary(
            profile => profile.Id,
            _ => new List<TELVIBEX.Core.Laser.LaserTrack>(),
            StringComparer.Ordinal);
        var overlayTracks = new List<TELVIBEX.Core.Laser.LaserTrack>();

        foreach (var entity in job.Entities)
        {
            budget.Checkpoint();
            var profile = profilesById[entity.ProfileId];
            // Delays carry no geometry and no overlay. AddDelay checks the duration range and
            // charges it to the estimated time before the track joins its profile list.
            if (entity is DelayEntity delayEntity)
            {
                var delay = new TELVIBEX.Core.Laser.LaserTrack
                {
                    IsDelayOnly = true,
                    DelayMs = delayEntity.DurationMilliseconds,
                    Passes = 1
                };
                budget.AddDelay(delay, entity.Id, profile.Id);
                penGroupsByProfile[profile.Id].Add(delay);
                continue;
            }

            // A dot is a single transformed point, checked against the field, marked with the
            // profile's passes and speed, and anchored at index 0.
            if (entity is PointEntity pointEntity)
            {
                var point = entity.Transform.Apply(pointEntity.Position);
                ValidatePointInField(job, new Vec2(point.X, point.Y), entity.Id, profile.Id);
                var dotTrack = new TELVIBEX.Core.Laser.LaserTrack
                {
                    IsDotMode = true,
                    DotDurationMs = pointEntity.DurationMilliseconds,
                    Passes = profile.PassCount,
                    MarkSpeed = profile.SpeedMmPerSecond,
                    Points = new List<TELVIBEX.Occt.Pnt>
                    {
                        new TELVIBEX.Occt.Pnt(point.X, point.Y, 0d)
                    },
                    AnchorIndices = new HashSet<int> { 0 }
                };
                // Timing overrides are applied before AddMark so the budgeted track matches the
                // emitted one.
                ApplyProfileTiming(dotTrack, profile);
                budget.AddMark(dotTrack, entity.Id, profile.Id);
                penGroupsByProfile[profile.Id].Add(dotTrack);
                // The dot is charged twice to the track and point allocation, once as a mark and
                // once as an overlay. The overlay is a deep clone, so later changes to the pen
                // track do not reach the preview copy.
                budget.AddOutline(dotTrack, entity.Id, profile.Id);
                overlayTracks.Add(dotTrack.DeepClone());
                continue;
            }

            // The message flag is on only for text that is not whitespace; a null message is
            // stored as an empty string.
            if (entity is DigitalInputWaitEntity inputWait)
            {
                var track = new TELVIBEX.Core.Laser.LaserTrack
                {
                    IsInputWait = true,
                    InputMask = inputWait.Mask,
                    InputExpected = inputWait.ExpectedValue,
                    InputTimeoutMs = inputWait.TimeoutMilliseconds,
                    InputMessageEnabled = !string.IsNullOrWhiteSpace(inputWait.Message),
                    InputMessage = inputWait.Message ?? string.Empty,
                    Passes = 1
                };
                // AddControl requires exactly one of the input-wait and output-write flags to be
                // set.
                budget.AddControl(track, entity.Id, profile.Id);
                penGroupsByProfile[profile.Id].Add(track);
                continue;
            }

            if (entity is DigitalOutputEntity outputEntity)
            {
                // Only pulse-mode outputs add their pulse width to the estimated time; level
                // writes and input waits add none.
                var track = new TELVIBEX.Core.Laser.LaserTrack
                {
                    IsOutputWrite = true,
                    OutputMask = outputEntity.Mask,
                    OutputHigh = outputEntity.High,
                    OutputPulseMode = outputEntity.Pulse,
                    OutputPulseWidthMs = outputEntity.PulseWidthMilliseconds,
                    OutputWholePortMode = outputEntity.WholePort,
                    OutputWholeValue = outputEntity.WholeValue,
                    Passes = 1
                };
                budget.AddControl(track, entity.Id, profile.Id);
                penGroupsByProfile[profile.Id].Add(track);
                continue;
            }

            // Geometry is built and then fully checked (degeneracy, per-entity point count and
            // field bounds) before any track for this entity is created.
            var geometry = CompileEntityGeometry(entity, budget);
            ValidateSourceGeometry(job, entity, geometry);
            foreach (var contour in geometry.Contours)
            {
                // Preview overlays are one per contour, single pass and unhatched; AddOutline
                // counts only allocation, not mark statistics.
                var overlay = CreateTrack(contour, profile.SpeedMmPerSecond, 1,
                    HatchStyle.None, 0d);
                budget.AddOutline(overlay, entity.Id, profile.Id);
                overlayTracks.Add(overlay);
            }

            var penTracks = penGroupsByProfile[profile.Id];
            // For hatched entities the fill tracks are appended before any outline tracks, so
            // within the profile group the fill is marked first.
            if (profile.Hatch is { Enabled: true } hatch)
            {
                foreach (var hatchTrack in BuildHatches(geometry, hatch, profile, entity.Id, budget))
                {
                    AddMarkTrack(penTracks, hatchTrack, entity, profile, job, budget);
                }

                // A ContourPasses value of 0 leaves a hatched entity with no outline marking at
                // all.
                if (hatch.ContourPasses > 0)
                {
                    int contourPasses;
                    // Outline passes multiply the two counts, e.g. PassCount 3 and ContourPasses 2
                    // give 6 passes per contour track; checked arithmetic turns an int overflow
                    // into a compilation error.
                    try { contourPasses = checked(profile.PassCount * hatch.ContourPasses); }
                    catch (OverflowException exception)
                    {
                        throw new PlanarCompilationException(
                            "PASS_WORKLOAD_OVERFLOW",
                            "Profile and contour pass multiplication overflowed.",
                            entity.Id,
                            profile.Id,
                            exception);
                    }

                    foreach (var contour in geometry.Contours)
                    {
                        var track = CreateTrack(contour, profile.SpeedMmPerSecond, contourPasses,
                            HatchStyle.None, 0d);
                        AddMarkTrack(penTracks, track, entity, profile, job, budget);
                    }
                }
            }
            else
            {
                // Without hatching, each contour is marked with the profile's own pass count.
                foreach (var contour in geometry.Contours)
                {
                    var track = CreateTrack(contour, profile.SpeedMmPerSecond,
                        profile.PassCount, HatchStyle.None, 0d);
                    AddMarkTrack(penTracks, track, entity, profile, job, budget);
                }
            }
        }

        // Groups follow job.Profiles order, and profiles that received no tracks are left out.
        // Each group holds the profile's list itself, not a copy.
        var penGroups = new List<TELVIBEX.Core.Laser.TELVIBEXPenGroup>();
        foreach (var profile in job.Profiles)
        {
            budget.Checkpoint();
            var tracks = penGroupsByProfile[profile.Id];
            if (tracks.Count == 0) { continue; }
            penGroups.Add(new TELVIBEX.Core.Laser.TELVIBEXPenGroup
            {
                Label = profile.Id,
                PowerPercent = profile.PowerPercent,
                SpeedMmPerS = profile.SpeedMmPerSecond,
                FrequencyHz = profile.FrequencyKhz * 1000d,
                PulseWidthUs = profile.PulseWidthMicroseconds,
                Tracks = tracks
            });
        }
        // MarkTrackCount also counts delay and control tracks, so a job made only of delays or I/O
        // steps passes this check.
        if (penGroups.Count == 0 || budget.MarkTrackCount == 0)
        {
            throw new PlanarCompilationException(
                "NO_MARK_TRAJECTORY",
                "The compiled job contains no marking trajectory.");
        }

        return new CompiledPlanarJob(
            penGroups.AsReadOnly(),
            overlayTracks.AsReadOnly(),
            job.FieldWidthMm,
            job.FieldHeightMm,
            budget.MarkTrackCount,
            budget.MarkPointCount,
            budget.EffectivePointVisits,
            budget.EffectivePathLengthMm,
            budget.EstimatedMarkSeconds);
    }

    /// <summary>
    /// Dots, delays and digital I/O are handled in Compile before this point. A circle is compiled
    /// as an unrotated ellipse with equal radii, and any other entity type is rejected.
    /// </summary>
    private EntityGeometry CompileEntityGeometry(
        PlanarEntity entity,
        CompilationBudget budget)
        => entity switch
        {
            PolylineEntity polyline => CompilePolyline(polyline, budget),
            CircleEntity circle => CompileEllipse(circle, circle.Center,
                circle.RadiusMm, circle.RadiusMm, 0d, budget),
            EllipseEntity ellipse => CompileEllipse(ellipse, ellipse.Center,
                ellipse.RadiusXmm, ellipse.RadiusYmm, ellipse.RotationDegrees, budget),
            TextEntity text => CompileText(text, budget),
            _ => throw new PlanarCompilationException(
                "ENTITY_TYPE_UNSUPPORTED",
                $"Entity type '{entity.GetType().Name}' is not supported.",
                entity.Id)
        };

    /// <summary>
    /// Points are transformed one by one, and a point within epsilon of the previous kept point is
    /// dropped. The checkpoint runs at indices 0, 1024, 2048 and so on.
    /// </summary>
    private static EntityGeometry CompilePolyline(
        PolylineEntity entity,
        CompilationBudget budget)
    {
        var points = new List<Vec2>(entity.Points.Count + (entity.Closed ? 1 : 0));
        for (var index = 0; index < entity.Points.Count; index++)
        {
            if ((index & 1023) == 0) { budget.Checkpoint(); }
            var point = entity.Points[index];
            AddDistinct(points, Transform(entity.Transform, point));
        }
        // Close appends the first point, or snaps a near-equal last point onto it, so an
        // explicitly repeated start point is not doubled.
        if (entity.Closed) { Close(points); }
        // Open paths need two distinct points; closed ones need four entries including the closing
        // point. Closed [A,B,C] becomes [A,B,C,A] and passes, while closed [A,B] becomes [A,B,A]
        // and throws.
        if (points.Count < 2 || entity.Closed && points.Count < 4)
        {
            throw new PlanarCompilationException(
                "COMPILED_CONTOUR_DEGENERATE",
                "The transformed polyline is degenerate.",
                entity.Id);
        }
        // Polyline contours anchor every point, so their vertices stay corners in CreateTrack.
        return new EntityGeometry(new[] { new Contour(points, entity.Closed, true) });
    }

    /// <summary>
    /// Evaluate maps a parameter angle to the ellipse point, rotates it about the centre, then
    /// applies the entity transform. The tolerance test in AppendAdaptiveArc therefore measures
    /// chord error in field coordinates, after scaling.
    /// </summary>
    private EntityGeometry CompileEllipse(
        PlanarEntity entity,
        Point2D center,
        double radiusX,
        double radiusY,
        double rotationDegrees,
        CompilationBudget budget)
    {
        var radians = rotationDegrees * Math.PI / 180.0;
        var cosRotation = Math.Cos(radians);
        var sinRotation = Math.Sin(radians);
        Vec2 Evaluate(double angle)
        {
            var x = radiusX * Math.Cos(angle);
            var y = radiusY * Math.Sin(angle);
            var rotated = new Point2D(
                center.X + x * cosRotation - y * sinRotation,
                center.Y + x * sinRotation + y * cosRotation);
            return Transform(entity.Transform, rotated);
        }

        // Each quadrant is bisected on its own and appends only its end points, so the start is
        // seeded here. The last point, Evaluate(2π), is snapped onto the first by Close.
        var points = new List<Vec2> { Evaluate(0d) };
        for (var quadrant = 0; quadrant < 4; quadrant++)
        {
            var start = quadrant * Math.PI / 2.0;
            var end = (quadrant + 1) * Math.PI / 2.0;
            AppendAdaptiveArc(Evaluate, start, end, Evaluate(start), Evaluate(end), 0,
                points, entity.Id, budget);
        }
        Close(points);
        // Ellipse contours set no anchors, so the sampled points are treated as a smooth curve.
        return new EntityGeometry(new[] { new Contour(points, true, false) });
    }

    private EntityGeometry CompileText(TextEntity entity, CompilationBudget budget)
    {
        budget.Checkpoint();
        ResolvedFont font;
        // A resolver error that carries no entity id is rethrown with this entity's id, keeping
        // the original code and message.
        try { font = _fontResolver.Resolve(entity.FontFamily, entity.Id); }
        catch (PlanarCompilationException exception) when (exception.EntityId is null)
        {
            throw new PlanarCompilationException(
                exception.Code, exception.Message, entity.Id,
                innerException: exception);
        }
        // Every character is checked for glyph coverage before the costly outlining runs.
        ValidateGlyphCoverage(entity, font.FilePath);
        budget.Checkpoint();

        // The outliner works in text-local units, so the field tolerance is divided by the
        // transform's largest possible stretch. Tolerance 0.01 mm with uniform scale 2 gives a
        // stretch of about 2.83 and a local tolerance of about 0.0035 mm.
        var stretch = MaximumStretch(entity.Transform);
        var localTolerance = _limits.CurveToleranceMm / stretch;
        // Transforms whose required local tolerance is non-finite or below
        // MinimumTextLocalToleranceMm are rejected before any outline is produced.
        if (!double.IsFinite(localTolerance)
            || localTolerance < _limits.MinimumTextLocalToleranceMm)
        {
            throw new PlanarCompilationException(
                "TEXT_TRANSFORM_TOO_LARGE",
                "The text transform requires a finer outline tolerance than the host permits.",
                entity.Id);
        }

        IReadOnlyList<TELVIBEX.Occt.Pnt2d[]> glyphContours;
        try
        {
            var shape = new Text
            {
                TextContent = entity.Text,
                FontPath = font.FilePath,
                FontType = TextFontType.DoubleLine_TTF,
                Height = entity.HeightMm,
                Width = 1.0,
                CharSpacing = entity.CharacterSpacingMm
            };
            // Any exception from the font outliner is wrapped as TEXT_OUTLINE_FAILED with this
            // entity's id.
            glyphContours = shape.GetBooleanPolylines(localTolerance);
        }
        catch (Exception exception)
        {
            throw new PlanarCompilationException(
                "TEXT_OUTLINE_FAILED",
                "The selected font could not produce a bounded text outline.",
                entity.Id,
                innerException: exception);
        }
        budget.Checkpoint();
        if (glyphContours is null || glyphContours.Count == 0)
        {
            throw new PlanarCompilationException(
                "TEXT_HAS_NO_OUTLINE",
                "The text produced no markable glyph outline.",
                entity.Id);
        }

        // Glyph points are rotated about the text-local origin, shifted by Origin, and only then
        // mapped through the entity transform.
        var radians = entity.RotationDegrees * Math.PI / 180.0;
        var cosRotation = Math.Cos(radians);
        var sinRotation = Math.Sin(radians);
        var contours = new List<Contour>(glyphContours.Count);
        long sourcePoints = 0;
        foreach (var glyph in glyphContours)
        {
            budget.Checkpoint();
            // Null glyph arrays and glyphs with fewer than three points are skipped without error.
            if (glyph is not { Length: >= 3 }) { continue; }
            var points = new List<Vec2>(glyph.Length + 1);
            for (var index = 0; index < glyph.Length; index++)
            {
                if ((index & 1023) == 0) { budget.Checkpoint(); }
                var source = glyph[index];
                var rotatedX = source.X * cosRotation - source.Y * sinRotation + entity.Origin.X;
                var rotatedY = source.X * sinRotation + source.Y * cosRotation + entity.Origin.Y;
                AddDistinct(points, Transform(entity.Transform, new Point2D(rotatedX, rotatedY)));
            }
            // After de-duplication the glyph must still have three points, and its end must lie
            // within twice the field-space tolerance of its start. With CurveToleranceMm 0.01 the
            // allowed gap is 0.02 mm.
            if (points.Count < 3
                || Distance(points[0], points[^1]) > Math.Max(localTolerance * stretch,
                    GeometryEpsilon) * 2)
            {
                throw new PlanarCompilationException(
                    "TEXT_CONTOUR_OPEN",
                    "A font glyph produced an open or degenerate outline.",
                    entity.Id);
            }
            Close(points);
            // The point count runs across all glyphs of this entity, so the limit applies to the
            // whole string and not to each glyph.
            sourcePoints = checked(sourcePoints + points.Count);
            if (sourcePoints > _limits.MaximumPoints)
            {
                throw new PlanarCompilationException(
                    "TEXT_POINT_BUDGET_EXCEEDED",
                    "Outlined text exceeds the host point budget.",
                    entity.Id);
            }
            contours.Add(new Contour(points, true, false));
        }
        // Reached when every glyph was skipped as too short.
        if (contours.Count == 0)
        {
            throw new PlanarCompilationException(
                "TEXT_HAS_NO_OUTLINE",
                "The text produced no markable closed glyph outline.",
                entity.Id);
        }
        return new EntityGeometry(contours);
    }

    /// <summary>
    /// Requests every nominal character through the same deterministic resolver
    /// used by TELVIBEX's native compiler.
    /// </summary>
    private static void ValidateGlyphCoverage(TextEntity entity, string fontPath)
    {
        // Only the face for the selected font path is loaded here; each character is then resolved
        // against it and its fallback.
        var activeFace = FreeTypeFontCache.GetFace(fontPath);
        nint resolvedFace = default;
        string resolvedPath = default!;
        foreach (var character in entity.Text)
        {
            // Whitespace needs no glyph. Because text is read one UTF-16 unit at a time, either
            // half of a surrogate pair fails the next check.
            if (character is '\n' or '\r' or '\t' || char.IsWhiteSpace(character)) { continue; }
            if (char.IsSurrogate(character))
            {
                throw new PlanarCompilationException(
                    "TEXT_CHARACTER_UNSUPPORTED",
                    "Supplementary Unicode characters are not supported by the planar text outliner.",
                    entity.Id);
            }
            if (char.IsControl(character))
            {
                throw new PlanarCompilationException(
                    "TEXT_CONTROL_CHARACTER",
                    "Text contains an unsupported control character.",
                    entity.Id);
            }
            // Only the success flag is used; the resolved face and path outputs are discarded.
            if (!Text.ResolveGlyphFace(fontPath, activeFace, character, out resolvedFace, out resolvedPath))
            {
                throw new PlanarCompilationException(
                    "FONT_GLYPH_MISSING",
                    $"Neither the selected font nor the SOLROVIA fallback contains U+{(int)character:X4}.",
                    entity.Id);
            }
        }
    }

    /// <summary>
    /// Recursive bisection by angle. A span is accepted when the curve point at its mid-angle lies
    /// within CurveToleranceMm of the chord, and then only its end point is appended, because the
    /// start is already in the list. For a circle of radius 10 mm at tolerance 0.01 mm, each
    /// quadrant needs 32 chords, 128 for the whole circle.
    /// </summary>
    private void AppendAdaptiveArc(
        Func<double, Vec2> evaluate,
        double startAngle,
        double endAngle,
        Vec2 start,
        Vec2 end,
        int depth,
        List<Vec2> destination,
        string entityId,
        CompilationBudget budget)
    {
        budget.Checkpoint();
        var middleAngle = (startAngle + endAngle) * 0.5;
        var middle = evaluate(middleAngle);
        if (DistanceToSegment(middle, start, end) <= _limits.CurveToleranceMm)
        {
            AddDistinct(destination, end);
            return;
        }
        // The depth limit bounds recursion at 2^depth chords per quadrant; depth is capped at 30
        // by ValidateLimits.
        if (depth >= _limits.MaximumCurveSubdivisionDepth)
        {
            throw new PlanarCompilationException(
                "CURVE_TOLERANCE_UNREACHABLE",
                "A curve could not be discretized within the host tolerance.",
                entityId);
        }
        // Point growth is checked before each split, so a fine tolerance fails here rather than
        // building an unbounded list.
        if (destination.Count >= _limits.MaximumPoints)
        {
            throw new PlanarCompilationException(
                "CURVE_POINT_BUDGET_EXCEEDED",
                "Curve discretization exceeds the host point budget.",
                entityId);
        }

        // Recursing into the lower half first keeps the appended points in increasing angle order.
        AppendAdaptiveArc(evaluate, startAngle, middleAngle, start, middle, depth + 1,
            destination, entityId, budget);
        AppendAdaptiveArc(evaluate, middleAngle, endAngle, middle, end, depth + 1,
            destination, entityId, budget);
    }

    private IEnumerable<TELVIBEX.Core.Laser.LaserTrack> BuildHatches(
        EntityGeometry geometry,
        HatchSettings hatch,
        MarkProfile profile,
        string entityId,
        CompilationBudget budget)
    {
        // Even-odd scanline filling needs closed boundaries, so any open contour rejects the whole
        // entity's hatch.
        if (geometry.Contours.Any(contour => !contour.Closed))
        {
            throw new PlanarCompilationException(
                "HATCH_REQUIRES_CLOSED_CONTOUR",
                "Hatch requires closed contours.",
                entityId,
                profile.Id);
        }

        var tracks = new List<TELVIBEX.Core.Laser.LaserTrack>();
        var fillStyle = hatch.CrossHatch
            ? HatchStyle.CrossHatch
            : HatchStyle.ParallelNoConnect;
        // Cross hatch runs a second pass at the angle plus 90 degrees into the same list, so both
        // directions count toward the one per-entity track limit checked below.
        AppendHatchDirection(geometry.Contours, hatch.SpacingMm, hatch.AngleDegrees,
            fillStyle, profile, entityId, budget, tracks);
        if (hatch.CrossHatch)
        {
            AppendHatchDirection(geometry.Contours, hatch.SpacingMm,
                hatch.AngleDegrees + 90d, fillStyle, profile, entityId, budget, tracks);
        }
        return tracks;
    }

    private void AppendHatchDirection(
        IReadOnlyList<Contour> contours,
        double spacing,
        double angleDegrees,
        HatchStyle style,
        MarkProfile profile,
        string entityId,
        CompilationBudget budget,
        List<TELVIBEX.Core.Laser.LaserTrack> destination)
    {
        // Contours are rotated by minus the hatch angle so hatch lines become horizontal
        // scanlines; the segments found are rotated back by plus the angle.
        var radians = NormalizeDegrees(angleDegrees) * Math.PI / 180.0;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);

        void AppendHatchSegment(double startX, double endX, double scanY)
        {
            // Spans no wider than epsilon, such as a scanline grazing a vertex, produce no track.
            if (Math.Abs(endX - startX) <= GeometryEpsilon) { return; }
            var start = new Vec2(
                startX * cos - scanY * sin,
                startX * sin + scanY * cos);
            var end = new Vec2(
                endX * cos - scanY * sin,
                endX * sin + scanY * cos);
            // Each hatch span is its own open two-point track with both ends anchored, marked with
            // the profile's passes and the normalized angle.
            var contour = new Contour(new List<Vec2> { start, end }, false, true);
            destination.Add(CreateTrack(contour, profile.SpeedMmPerSecond,
                profile.PassCount, style, NormalizeDegrees(angleDegrees)));
            // This limit is on the hatch tracks of one entity; the global track limit is applied
            // later through AddMark.
            if (destination.Count > _limits.MaximumTracks)
            {
                throw new PlanarCompilationException(
                    "HATCH_TRACK_BUDGET_EXCEEDED",
                    "Hatch generation exceeds the host track budget.",
                    entityId,
                    profile.Id);
            }
        }

        var rotatedContours = new List<IReadOnlyList<Vec2>>(contours.Count);
        double minimumY = double.PositiveInfinity;
        double maximumY = double.NegativeInfinity;
        long boundaryIntervals = 0;
        foreach (var contour in contours)
        {
            budget.Checkpoint();
            var rotated = new Vec2[contour.Points.Count];
            for (var index = 0; index < contour.Points.Count; index++)
            {
                var point = contour.Points[index];
                rotated[index] = new Vec2(
                    point.X * cos + point.Y * sin,
                    -point.X * sin + point.Y * cos);
                minimumY = Math.Min(minimumY, rotated[index].Y);
                maximumY = Math.Max(maximumY, rotated[index].Y);
            }
            // The total edge count across all contours, used below to estimate the cost of the
            // scan.
            boundaryIntervals = checked(boundaryIntervals
                                      + Math.Max(0, rotated.Length - 1));
            rotatedContours.Add(rotated);
        }

        // Scanlines sit at half-integer multiples of the spacing.
        var firstScanIndex = checked((long)Math.Ceiling(minimumY / spacing - 0.5));
        // With spacing 1, minY -2.3 and maxY 2.3, first is ceil(-2.8) = -2 and last is floor(1.8)
        // = 1, giving scanlines at -1.5, -0.5, 0.5 and 1.5. A shape thinner than the gap between
        // scanlines yields none and returns here.
        var lastScanIndex = checked((long)Math.Floor(maximumY / spacing - 0.5));
        if (lastScanIndex < firstScanIndex) { return; }
        var scanlineCount = checked(lastScanIndex - firstScanIndex + 1);
        // Edges times scanlines is reserved before scanning. The reservation adds up over all
        // entities and directions in this compile.
        budget.ReserveHatchIntersectionTests(
            checked(boundaryIntervals * scanlineCount), entityId, profile.Id);
        var intersections = new List<double>();
        for (var scanIndex = firstScanIndex; scanIndex <= lastScanIndex; scanIndex++)
        {
            budget.Checkpoint();
            var scanY = (scanIndex + 0.5) * spacing;
            intersections.Clear();
            foreach (var contour in rotatedContours)
            {
                for (var index = 1; index < contour.Count; index++)
                {
                    var a = contour[index - 1];
                    var b = contour[index];
                    // Horizontal edges are skipped, and the half-open test counts a shared vertex
                    // once, for only one of its two edges, so closed contours give paired
                    // crossings.
                    if (Math.Abs(a.Y - b.Y) <= GeometryEpsilon) { continue; }
                    var crossesUp = a.Y <= scanY && scanY < b.Y;
                    var crossesDown = b.Y <= scanY && scanY < a.Y;
                    if (!crossesUp && !crossesDown) { continue; }
                    var ratio = (scanY - a.Y) / (b.Y - a.Y);
                    intersections.Add(a.X + ratio * (b.X - a.X));
                }
            }
            intersections.Sort();
            // Sorted crossings are paired as inside spans under the even-odd rule, with holes
            // becoming gaps; an odd count cannot be paired and rejects the contour.
            if ((intersections.Count & 1) != 0)
            {
                throw new PlanarCompilationException(
                    "HATCH_CONTOUR_INVALID",
                    "Even-odd hatch intersection count is not balanced.",
                    entityId,
                    profile.Id);
            }
            // Even scan indices run left to right and odd ones right to left, in reverse pair
            // order, giving a serpentine order. The bitwise parity also holds for negative
            // indices: -1 is odd and -2 is even.
            if ((scanIndex & 1L) == 0)
            {
                for (var index = 0; index < intersections.Count; index += 2)
                {
                    AppendHatchSegment(intersections[index], intersections[index + 1], scanY);
                }
            }
            else
            {
                for (var index = intersections.Count - 2; index >= 0; index -= 2)
                {
                    AppendHatchSegment(intersections[index + 1], intersections[index], scanY);
                }
            }
        }
    }

    /// <summary>
    /// Applies the same degeneracy rule as CompilePolyline to every contour, keeps a running point
    /// count per entity against MaximumPoints, and checks every point against the field.
    /// </summary>
    private void ValidateSourceGeometry(
        PlanarJob job,
        PlanarEntity entity,
        EntityGeometry geometry)
    {
        long allocated = 0;
        foreach (var contour in geometry.Contours)
        {
            if (contour.Points.Count < 2
                || contour.Closed && contour.Points.Count < 4)
            {
                throw new PlanarCompilationException(
                    "COMPILED_CONTOUR_DEGENERATE",
                    "Compiled geometry contains a degenerate contour.",
                    entity.Id,
                    entity.ProfileId);
            }
            allocated = checked(allocated + contour.Points.Count);
            if (allocated > _limits.MaximumPoints)
            {
                throw new PlanarCompilationException(
                    "SOURCE_POINT_BUDGET_EXCEEDED",
                    "Compiled source geometry exceeds the host point budget.",
                    entity.Id,
                    entity.ProfileId);
            }
            foreach (var point in contour.Points)
            {
                ValidatePointInField(job, point, entity.Id, entity.ProfileId);
            }
        }
    }

    /// <summary>
    /// Timing and field checks run before the budget charge, and the track is added to the list
    /// only after all checks pass, so a failing track never reaches the pen group.
    /// </summary>
    private void AddMarkTrack(
        List<TELVIBEX.Core.Laser.LaserTrack> destination,
        TELVIBEX.Core.Laser.LaserTrack track,
        PlanarEntity entity,
        MarkProfile profile,
        PlanarJob job,
        CompilationBudget budget)
    {
        ApplyProfileTiming(track, profile);
        foreach (var point in track.Points)
        {
            ValidatePointInField(job, new Vec2(point.X, point.Y), entity.Id, profile.Id);
        }
        budget.AddMark(track, entity.Id, profile.Id);
        destination.Add(track);
    }

    /// <summary>
    /// Only timing values the profile actually sets are copied; unset ones leave the track's own
    /// defaults in place.
    /// </summary>
    private static void ApplyProfileTiming(TELVIBEX.Core.Laser.LaserTrack track, MarkProfile profile)
    {
        if (profile.JumpSpeedMmPerSecond is not null)
        {
            track.JumpSpeed = profile.JumpSpeedMmPerSecond.Value;
        }
        if (profile.JumpDelayMicroseconds is not null)
        {
            track.JumpDelay = profile.JumpDelayMicroseconds.Value;
        }
        if (profile.MarkDelayMicroseconds is not null)
        {
            track.MarkDelay = profile.MarkDelayMicroseconds.Value;
        }
        if (profile.PolygonDelayMicroseconds is not null)
        {
            track.PolyDelay = profile.PolygonDelayMicroseconds.Value;
        }
        if (profile.LaserOnDelayMicroseconds is not null)
        {
            track.LaserOnDelay = profile.LaserOnDelayMicroseconds.Value;
        }
        if (profile.LaserOffDelayMicroseconds is not null)
        {
            track.LaserOffDelay = profile.LaserOffDelayMicroseconds.Value;
        }
    }

    /// <summary>
    /// The field is centred on the origin. A 100 mm wide field with a 1 mm margin allows |x| up to
    /// 49 mm plus epsilon. A margin of half the field or more makes every point fail.
    /// </summary>
    private void ValidatePointInField(
        PlanarJob job,
        Vec2 point,
        string entityId,
        string profileId)
    {
        if (!double.IsFinite(point.X) || !double.IsFinite(point.Y))
        {
            throw new PlanarCompilationException(
                "COMPILED_POINT_NONFINITE",
                "Compiled geometry contains a non-finite point.",
                entityId,
                profileId);
        }
        var halfWidth = job.FieldWidthMm / 2.0 - _limits.FieldSafetyMarginMm;
        var halfHeight = job.FieldHeightMm / 2.0 - _limits.FieldSafetyMarginMm;
        if (halfWidth <= 0 || halfHeight <= 0
            || Math.Abs(point.X) > halfWidth + GeometryEpsilon
            || Math.Abs(point.Y) > halfHeight + GeometryEpsilon)
        {
            throw new PlanarCompilationException(
                "COMPILED_POINT_OUTSIDE_FIELD",
                "Compiled geometry exceeds the marking field safety margin.",
                entityId,
                profileId);
        }
    }

    /// <summary>
    /// Points are lifted to z = 0. Anchored contours (polylines and hatch spans) get every index
    /// anchored before PromoteDirectionChangingAnchorsToCorners is called with 45 degrees; ellipse
    /// and glyph contours get no anchors.
    /// </summary>
    private static TELVIBEX.Core.Laser.LaserTrack CreateTrack(
        Contour contour,
        double speed,
        int passes,
        HatchStyle fillStyle,
        double fillAngleDegrees)
    {
        var track = new TELVIBEX.Core.Laser.LaserTrack
        {
            Points = contour.Points
                .Select(point => new TELVIBEX.Occt.Pnt(point.X, point.Y, 0d))
                .ToList(),
            IsClosed = contour.Closed,
            MarkSpeed = speed,
            Passes = passes,
            FillStyle = fillStyle,
            FillAngle = fillAngleDegrees,
            FillBeforeOutline = true
        };
        if (contour.AnchorAllPoints)
        {
            track.AnchorIndices = Enumerable.Range(0, track.Points.Count).ToHashSet();
            track.PromoteDirectionChangingAnchorsToCorners(45d);
        }
        return track;
    }

    private static Vec2 Transform(Transform2D transform, Point2D point)
    {
        var transformed = transform.Apply(point);
        return new Vec2(transformed.X, transformed.Y);
    }

    /// <summary>
    /// Frobenius norm of the transform's 2x2 part, which is never below its largest singular value,
    /// so the tolerance scaling errs toward finer sampling. A pure rotation gives sqrt(2), about
    /// 1.41. The epsilon floor keeps the division in CompileText finite.
    /// </summary>
    private static double MaximumStretch(Transform2D transform)
        => Math.Max(
            Math.Sqrt(
                transform.M11 * transform.M11 + transform.M12 * transform.M12 +
                transform.M21 * transform.M21 + transform.M22 * transform.M22),
            GeometryEpsilon);

    private static void AddDistinct(List<Vec2> destination, Vec2 point)
    {
        // Skips a point within epsilon of the last kept point; the first point is always kept.
        if (destination.Count == 0 || Distance(destination[^1], point) > GeometryEpsilon)
        {
            destination.Add(point);
        }
    }

    /// <summary>
    /// A last point within epsilon of the first is replaced by the exact first point; otherwise a
    /// copy of the first point is appended. An empty list is left unchanged.
    /// </summary>
    private static void Close(List<Vec2> points)
    {
        if (points.Count == 0) { return; }
        if (Distance(points[0], points[^1]) <= GeometryEpsilon)
        {
            points[^1] = points[0];
            return;
        }
        points.Add(points[0]);
    }

    private static double Distance(Vec2 a, Vec2 b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Distance to the nearest point of segment a-b, found by projecting and clamping the parameter
    /// to [0,1]. A segment of length up to 1e-9 is treated as the point a.
    /// </summary>
    private static double DistanceToSegment(Vec2 point, Vec2 a, Vec2 b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var lengthSquared = dx * dx + dy * dy;
        if (lengthSquared <= 1e-18) { return Distance(point, a); }
        var parameter = ((point.X - a.X) * dx + (point.Y - a.Y) * dy) / lengthSquared;
        parameter = Math.Clamp(parameter, 0d, 1d);
        return Distance(point, new Vec2(a.X + parameter * dx, a.Y + parameter * dy));
    }

    /// <summary>
    /// The C# remainder keeps the sign of the dividend, so -30 stays -30 and becomes 330, while 450
    /// becomes 90. The result lies in [0, 360).
    /// </summary>
    private static double NormalizeDegrees(double value)
    {
        var normalized = value % 360d;
        return normalized < 0 ? normalized + 360d : normalized;
    }

    private static void ValidateLimits(PlanarCompilerLimits limits)
    {
        // Every limit is checked at once and a single exception is thrown, without saying which
        // limit failed.
        if (!double.IsFinite(limits.CurveToleranceMm) || limits.CurveToleranceMm <= 0 ||
            !double.IsFinite(limits.FieldSafetyMarginMm) || limits.FieldSafetyMarginMm < 0 ||
            limits.MaximumTracks <= 0 || limits.MaximumPoints <= 0 ||
            limits.MaximumEffectivePointVisits <= 0 ||
            !double.IsFinite(limits.MaximumEffectivePathLengthMm) ||
            limits.MaximumEffectivePathLengthMm <= 0 ||
            !double.IsFinite(limits.MaximumEstimatedMarkSeconds) ||
            limits.MaximumEstimatedMarkSeconds <= 0 ||
            limits.MaximumCurveSubdivisionDepth is < 1 or > 30 ||
            !double.IsFinite(limits.MinimumTextLocalToleranceMm) ||
            limits.MinimumTextLocalToleranceMm <= 0 ||
            limits.MaximumHatchIntersectionTests <= 0 ||
            limits.MaximumCompilationWallTime <= TimeSpan.Zero ||
            limits.MaximumCompilationWallTime > TimeSpan.FromMinutes(5))
        {
            throw new ArgumentOutOfRangeException(nameof(limits), "Compiler limits are invalid.");
        }
    }

    private readonly record struct Vec2(double X, double Y);

    private sealed record Contour(
        List<Vec2> Points,
        bool Closed,
        bool AnchorAllPoints);

    private sealed record EntityGeometry(IReadOnlyList<Contour> Contours);

    /// <summary>
    /// Mutable accumulator for one Compile call. The track and point counters include overlay
    /// tracks, while the public statistics change only through AddMark, AddDelay and AddControl.
    /// </summary>
    private sealed class CompilationBudget
    {
        private readonly PlanarCompilerLimits _limits;
        private readonly CancellationToken _cancellationToken;
        private readonly long _deadlineTimestamp;
        private long _allocatedTracks;
        private long _allocatedPoints;
        private long _hatchIntersectionTests;

        internal CompilationBudget(PlanarCompilerLimits limits, CancellationToken cancellationToken)
        {
            _limits = limits;
            _cancellationToken = cancellationToken;
            // The deadline is absolute, in Stopwatch ticks. With a 30 s limit and a frequency of
            // 10,000,000 ticks per second it lies 300,000,000 ticks ahead.
            _deadlineTimestamp = checked(
                Stopwatch.GetTimestamp()
                + (long)(limits.MaximumCompilationWallTime.TotalSeconds * Stopwatch.Frequency));
        }

        internal void Checkpoint()
        {
            // Cancellation is tested before the deadline, so a cancelled call raises
            // OperationCanceledException, not COMPILATION_TIMEOUT.
            _cancellationToken.ThrowIfCancellationRequested();
            if (Stopwatch.GetTimestamp() > _deadlineTimestamp)
            {
                throw Failure(
                    "COMPILATION_TIMEOUT",
                    "The private geometry compiler exceeded its wall-clock budget.");
            }
        }

        /// <summary>
        /// Counts marks, delays and controls alike; Compile's empty-job test relies on this total.
        /// </summary>
        internal long MarkTrackCount { get; private set; }
        internal long MarkPointCount { get; private set; }
        internal long EffectivePointVisits { get; private set; }
        internal double EffectivePathLengthMm { get; private set; }
        internal double EstimatedMarkSeconds { get; private set; }

        internal void AddOutline(
            TELVIBEX.Core.Laser.LaserTrack track,
            string entityId,
            string profileId)
        {
            AddAllocation(track, entityId, profileId);
        }

        internal void AddMark(
            TELVIBEX.Core.Laser.LaserTrack track,
            string entityId,
            string profileId)
        {
            AddAllocation(track, entityId, profileId);
            // Speed and passes are checked only for marking tracks; delay and control tracks never
            // go through this path.
            if (track.Passes <= 0 || !double.IsFinite(track.MarkSpeed) || track.MarkSpeed <= 0)
            {
                throw Failure(
                    "COMPILED_TRACK_INVALID",
                    "Compiled track has invalid speed or pass settings.",
                    entityId,
                    profileId);
            }
            MarkTrackCount = checked(MarkTrackCount + 1);
            MarkPointCount = checked(MarkPointCount + track.Points.Count);
            EffectivePointVisits = checked(
                EffectivePointVisits + (long)track.Points.Count * track.Passes);
            if (EffectivePointVisits > _limits.MaximumEffectivePointVisits)
            {
                throw Failure(
                    "EFFECTIVE_POINT_BUDGET_EXCEEDED",
                    "Pass-expanded trajectory exceeds the effective point budget.",
                    entityId,
                    profileId);
            }

            var trackLength = TrackLength(track);
            // Length grows by geometric length times passes. IsFinite catches the overflow to
            // infinity that double arithmetic would otherwise carry silently.
            EffectivePathLengthMm += trackLength * track.Passes;
            if (!double.IsFinite(EffectivePathLengthMm)
                || EffectivePathLengthMm > _limits.MaximumEffectivePathLengthMm)
            {
                throw Failure(
                    "PATH_LENGTH_BUDGET_EXCEEDED",
                    "Pass-expanded trajectory exceeds the path-length budget.",
                    entityId,
                    profileId);
            }
            EstimatedMarkSeconds += trackLength * track.Passes / track.MarkSpeed;
            // Dots add their dwell time for each point visit; other tracks add 0.1 ms for each
            // point visit. A 100-point, 50 mm track at 2 passes and 500 mm/s adds 0.2 s plus 0.02
            // s, 0.22 s in total.
            EstimatedMarkSeconds += track.IsDotMode
                ? track.Points.Count * track.Passes * track.DotDurationMs / 1000d
                : track.Points.Count * track.Passes * 0.0001;
            if (!double.IsFinite(EstimatedMarkSeconds)
                || EstimatedMarkSeconds > _limits.MaximumEstimatedMarkSeconds)
            {
                throw Failure(
                    "MARK_TIME_BUDGET_EXCEEDED",
                    "The estimated marking workload exceeds the host time budget.",
                    entityId,
                    profileId);
            }
        }

        internal void AddDelay(
            TELVIBEX.Core.Laser.LaserTrack track,
            string entityId,
            string profileId)
        {
            Checkpoint();
            // Durations must fall within 0 to 89478 ms inclusive.
            if (!track.IsDelayOnly || track.DelayMs is < 0 or > 89478)
            {
                throw Failure(
                    "COMPILED_DELAY_INVALID",
                    "Compiled delay is outside the supported range.",
                    entityId,
                    profileId);
            }
            _allocatedTracks = checked(_allocatedTracks + 1);
            if (_allocatedTracks > _limits.MaximumTracks)
            {
                throw Failure("TRACK_BUDGET_EXCEEDED",
                    "Compiled output exceeds the track budget.", entityId, profileId);
            }
            MarkTrackCount = checked(MarkTrackCount + 1);
            EstimatedMarkSeconds += track.DelayMs / 1000d;
            if (!double.IsFinite(EstimatedMarkSeconds)
                || EstimatedMarkSeconds > _limits.MaximumEstimatedMarkSeconds)
            {
                throw Failure(
                    "MARK_TIME_BUDGET_EXCEEDED",
                    "The estimated task workload exceeds the host time budget.",
                    entityId,
                    profileId);
            }
        }

        internal void AddControl(
            TELVIBEX.Core.Laser.LaserTrack track,
            string entityId,
            string profileId)
        {
            Checkpoint();
            if (track.IsInputWait == track.IsOutputWrite)
            {
                throw Failure(
                    "COMPILED_DIGITAL_CONTROL_INVALID",
                    "Compiled digital task control is invalid.",
                    entityId,
                    profileId);
            }
            _allocatedTracks = checked(_allocatedTracks + 1);
            if (_allocatedTracks > _limits.MaximumTracks)
            {
                throw Failure("TRACK_BUDGET_EXCEEDED",
                    "Compiled output exceeds the track budget.", entityId, profileId);
            }
            MarkTrackCount = checked(MarkTrackCount + 1);
            // Pulse width is added only for pulsed outputs; input timeouts are not counted.
            if (track.IsOutputWrite && track.OutputPulseMode)
            {
                EstimatedMarkSeconds += track.OutputPulseWidthMs / 1000d;
                if (!double.IsFinite(EstimatedMarkSeconds)
                    || EstimatedMarkSeconds > _limits.MaximumEstimatedMarkSeconds)
                {
                    throw Failure(
                        "MARK_TIME_BUDGET_EXCEEDED",
                        "The estimated task workload exceeds the host time budget.",
                        entityId,
                        profileId);
                }
            }
        }

        internal void ReserveHatchIntersectionTests(long count, string entityId, string profileId)
        {
            // The sum runs across every hatch direction of every entity in this compile.
            _hatchIntersectionTests = checked(_hatchIntersectionTests + count);
            if (_hatchIntersectionTests > _limits.MaximumHatchIntersectionTests)
            {
                throw Failure(
                    "HATCH_COMPLEXITY_BUDGET_EXCEEDED",
                    "Hatch clipping exceeds the host computation budget.",
                    entityId,
                    profileId);
            }
        }

        private void AddAllocation(TELVIBEX.Core.Laser.LaserTrack track, string entityId, string profileId)
        {
            Checkpoint();
            // Delay tracks have no points and are rejected here, so they cannot be counted as
            // marks or overlays.
            if (track.IsDelayOnly)
            {
                throw Failure("COMPILED_TRACK_INVALID",
                    "Delay tracks must be added through the delay path.", entityId, profileId);
            }
            // Dots need one point and every other track needs two, and every coordinate, including
            // Z, must be finite.
            var minimumPoints = track.IsDotMode ? 1 : 2;
            if (track.Points is null || track.Points.Count < minimumPoints ||
                track.Points.Any(point => !double.IsFinite(point.X) ||
                    !double.IsFinite(point.Y) || !double.IsFinite(point.Z)))
            {
                throw Failure("COMPILED_TRACK_INVALID",
                    "Compiled track contains invalid point data.", entityId, profileId);
            }
            // Both counters grow before the limits are compared, and the exception ends the
            // compile either way.
            _allocatedTracks = checked(_allocatedTracks + 1);
            _allocatedPoints = checked(_allocatedPoints + track.Points.Count);
            if (_allocatedTracks > _limits.MaximumTracks)
            {
                throw Failure("TRACK_BUDGET_EXCEEDED",
                    "Compiled output exceeds the track budget.", entityId, profileId);
            }
            if (_allocatedPoints > _limits.MaximumPoints)
            {
                throw Failure("POINT_BUDGET_EXCEEDED",
                    "Compiled output exceeds the point budget.", entityId, profileId);
            }
        }

        /// <summary>
        /// Sums the 3D segment lengths. Closed contours already end with their first point, so the
        /// closing edge is included; a one-point dot has length 0.
        /// </summary>
        private static double TrackLength(TELVIBEX.Core.Laser.LaserTrack track)
        {
            var length = 0d;
            for (var index = 1; index < track.Points.Count; index++)
            {
                var a = track.Points[index - 1];
                var b = track.Points[index];
                var dx = b.X - a.X;
                var dy = b.Y - a.Y;
                var dz = b.Z - a.Z;
                length += Math.Sqrt(dx * dx + dy * dy + dz * dz);
            }
            return length;
        }

        /// <summary>
        /// Builds the exception every budget check throws, with optional entity and profile ids.
        /// </summary>
        private static PlanarCompilationException Failure(
            string code, string message, string? entityId = null, string? profileId = null)
            => new(code, message, entityId, profileId);
    }
}
