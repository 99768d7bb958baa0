/*
 * Checks a planar marking job before it is run and returns every problem found as a list of coded
 * issues, not stopping at the first one. Validate checks the field size, builds a lookup of the
 * usable mark profiles, and then goes through each entity once. For each entity it checks the id,
 * the profile reference and the transform, then calls a validator for that entity type. That
 * validator returns sample points, and the entity is then checked against the marking field. A
 * polyline point total is carried across entities by reference and compared with the job limit
 * only after the loop ends.
 */
namespace SOLROVIA.PlanarMarking.Sdk;

/// <summary>
/// One finding, with a stable code for callers to match on. EntityId and ProfileId stay null when
/// the issue concerns the job or field as a whole.
/// </summary>
public sealed record ValidationIssue(
    string Code,
    ValidationSeverity Severity,
    string Message,
    string? EntityId = null,
    string? ProfileId = null);

/// <summary>
/// Wraps the collected issues. Warnings, such as the text-bounds notice, are kept in the list but
/// do not make the job invalid.
/// </summary>
public sealed class PlanarJobValidationResult
{
    public IReadOnlyList<ValidationIssue> Issues { get; }
    /// <summary>
    /// Only Error severity counts here, so a job with no issues or with only warnings is valid.
    /// </summary>
    public bool IsValid => Issues.All(issue => issue.Severity != ValidationSeverity.Error);

    /// <summary>
    /// Internal, so results come only from the validator in this assembly.
    /// </summary>
    internal PlanarJobValidationResult(IReadOnlyList<ValidationIssue> issues)
    {
        Issues = issues;
    }
}

public static class PlanarJobValidator
{
    /// <summary>
    /// Limits checked by Validate and ValidatePolyline. They are public so callers can read the
    /// same numbers.
    /// </summary>
    public const int MaximumEntities = 10_000;
    public const int MaximumProfiles = 256;
    public const int MaximumPolylinePoints = 200_000;
    /// <summary>
    /// Summed over all polylines in the job, and checked separately from the per-polyline limit.
    /// </summary>
    public const int MaximumTotalPolylinePoints = 1_000_000;
    public static PlanarJobValidationResult Validate(PlanarJob? job)
    {
        var issues = new List<ValidationIssue>();
        // A null job gives exactly one issue and skips all other checks.
        if (job is null)
        {
            issues.Add(Error("JOB_REQUIRED", "A planar job is required."));
            return new PlanarJobValidationResult(issues);
        }

        // Field problems are recorded but do not stop validation. ValidateBoundary later skips its
        // bounds test when the field size is not usable.
        ValidateField(job, issues);
        if (job.Name?.Length > 256)
        {
            issues.Add(Error("JOB_NAME_TOO_LONG", "Job name may not exceed 256 characters."));
        }

        // Profiles are checked before entities so that each entity's profile reference can be
        // looked up. The dictionary holds only profiles with a usable id, and only the first
        // profile for each id.
        Dictionary<string, MarkProfile> profiles = ValidateProfiles(job.Profiles, issues);
        // A null entity list returns early, but the field and profile issues already found are
        // still reported.
        if (job.Entities is null)
        {
            issues.Add(Error("ENTITIES_REQUIRED", "The job entity collection is required."));
            return new PlanarJobValidationResult(issues);
        }

        if (job.Entities.Count == 0)
        {
            issues.Add(Error("JOB_EMPTY", "The job contains no markable entities."));
        }

        // Exceeding the limit is reported once, and every entity is still validated afterwards.
        if (job.Entities.Count > MaximumEntities)
        {
            issues.Add(Error("TOO_MANY_ENTITIES", $"A job may contain at most {MaximumEntities} entities."));
        }

        // Ordinal comparison, so ids that differ only in case count as distinct.
        var entityIds = new HashSet<string>(StringComparer.Ordinal);
        // A long is used so that the sum of many large polylines cannot overflow before the limit
        // check.
        long totalPoints = 0;
        foreach (PlanarEntity entity in job.Entities)
        {
            if (entity is null)
            {
                issues.Add(Error("ENTITY_REQUIRED", "The job contains a null entity."));
                continue;
            }

            // These branches are exclusive. Only ids that are present and at most 128 characters
            // long go into the duplicate set, so an over-long id is never also reported as a
            // duplicate.
            if (string.IsNullOrWhiteSpace(entity.Id))
            {
                issues.Add(Error("ENTITY_ID_REQUIRED", "Every entity requires an id."));
            }
            else if (entity.Id.Length > 128)
            {
                issues.Add(Error("ENTITY_ID_TOO_LONG", "Entity id may not exceed 128 characters.", entity.Id));
            }
            else if (!entityIds.Add(entity.Id))
            {
                issues.Add(Error("ENTITY_ID_DUPLICATE", $"Duplicate entity id '{entity.Id}'.", entity.Id));
            }

            // A profile that was skipped in ValidateProfiles, for example one whose id was too
            // long, is not in the dictionary. Entities that refer to it are therefore also
            // reported here.
            if (string.IsNullOrWhiteSpace(entity.ProfileId) || !profiles.ContainsKey(entity.ProfileId))
            {
                issues.Add(Error(
                    "PROFILE_NOT_FOUND",
                    $"Entity profile '{entity.ProfileId}' does not exist.",
                    entity.Id,
                    entity.ProfileId));
            }

            IReadOnlyList<Point2D> boundary;
            if (!IsFinite(entity.Transform))
            {
                issues.Add(Error("TRANSFORM_INVALID", "The entity transform contains a non-finite value.", entity.Id));
            }
            else
            {
                // Determinant of the 2×2 linear part of the transform; the offsets do not affect
                // it. For example, M11=2, M22=0.5 and M12=M21=0 give 1, which passes. M11=1,
                // M12=2, M21=0.5 and M22=1 give 1−1=0, which fails.
                double determinant = entity.Transform.M11 * entity.Transform.M22 - entity.Transform.M12 * entity.Transform.M21;
                if (Math.Abs(determinant) < 1e-12)
                {
                    issues.Add(Error("TRANSFORM_SINGULAR", "The entity transform collapses geometry to a line or point.", entity.Id));
                }
            }

            // Each type validator records its own issues and returns the points used for the field
            // check. An empty list means there is nothing to place, or the geometry was already
            // found invalid. Any entity type not listed here falls to the last case.
            boundary = entity switch
            {
                PolylineEntity polyline => ValidatePolyline(polyline, issues, ref totalPoints),
                CircleEntity circle => ValidateCircle(circle, issues),
                EllipseEntity ellipse => ValidateEllipse(ellipse, issues),
                TextEntity text => ValidateText(text, issues),
                DelayEntity delay => ValidateDelay(delay, issues),
                PointEntity point => ValidatePoint(point, issues),
                DigitalInputWaitEntity digitalInput => ValidateDigitalInputWait(digitalInput, issues),
                DigitalOutputEntity digitalOutput => ValidateDigitalOutput(digitalOutput, issues),
                _ => ValidateUnsupported(entity, issues)
            };

            // With duplicate profile ids, this looks at the first profile registered under that
            // id. Only open polylines are rejected here; other entity types are not checked
            // against hatching.
            if (entity.ProfileId is not null
                && profiles.TryGetValue(entity.ProfileId, out MarkProfile? entityProfile)
                && entityProfile.Hatch?.Enabled == true
                && entity is PolylineEntity { Closed: false })
            {
                issues.Add(Error(
                    "HATCH_REQUIRES_CLOSED_CONTOUR",
                    "Hatch requires a closed polyline.",
                    entity.Id,
                    entityProfile.Id));
            }

            // Runs even when earlier checks on this entity failed. ValidateBoundary then guards
            // itself against a non-finite transform or field and against empty boundaries.
            ValidateBoundary(job, entity, boundary, issues);
        }

        if (totalPoints > MaximumTotalPolylinePoints)
        {
            issues.Add(Error("TOO_MANY_POINTS", $"A job may contain at most {MaximumTotalPolylinePoints} polyline points."));
        }

        return new PlanarJobValidationResult(issues);
    }

    private static void ValidateField(PlanarJob job, List<ValidationIssue> issues)
    {
        // The ranges exclude zero and include 1000 mm. The IsFinite test comes first so that NaN,
        // which fails every comparison, is still reported.
        if (!IsFinite(job.FieldWidthMm) || job.FieldWidthMm <= 0 || job.FieldWidthMm > 1000)
        {
            issues.Add(Error("FIELD_WIDTH_INVALID", "Field width must be finite and in the range (0, 1000] mm."));
        }

        if (!IsFinite(job.FieldHeightMm) || job.FieldHeightMm <= 0 || job.FieldHeightMm > 1000)
        {
            issues.Add(Error("FIELD_HEIGHT_INVALID", "Field height must be finite and in the range (0, 1000] mm."));
        }
    }

    private static Dictionary<string, MarkProfile> ValidateProfiles(
        List<MarkProfile>? source,
        List<ValidationIssue> issues)
    {
        var profiles = new Dictionary<string, MarkProfile>(StringComparer.Ordinal);
        // With no profiles at all, the returned dictionary is empty, so every entity will also get
        // PROFILE_NOT_FOUND.
        if (source is null || source.Count == 0)
        {
            issues.Add(Error("PROFILE_REQUIRED", "At least one mark profile is required."));
            return profiles;
        }

        // Like the entity limit, this is reported once, and every profile is still checked.
        if (source.Count > MaximumProfiles)
        {
            issues.Add(Error("TOO_MANY_PROFILES", $"A job may contain at most {MaximumProfiles} mark profiles."));
        }

        foreach (MarkProfile profile in source)
        {
            // A null profile and a blank id share one code. In both cases the profile is skipped
            // entirely, including its range checks.
            if (profile is null || string.IsNullOrWhiteSpace(profile.Id))
            {
                issues.Add(Error("PROFILE_ID_REQUIRED", "Every mark profile requires an id."));
                continue;
            }

            if (profile.Id.Length > 128)
            {
                issues.Add(Error("PROFILE_ID_TOO_LONG", "Profile id may not exceed 128 characters.", null, profile.Id));
                continue;
            }

            // TryAdd keeps the first profile for an id. A later duplicate is reported but still
            // goes on to the range checks below, so its own values can produce further issues.
            if (!profiles.TryAdd(profile.Id, profile))
            {
                issues.Add(Error("PROFILE_ID_DUPLICATE", $"Duplicate profile id '{profile.Id}'.", null, profile.Id));
            }

            // All ranges include both ends. Required values must also be finite, and optional
            // values are checked only when they are set.
            CheckRange(profile.SpeedMmPerSecond, 0.1, 50_000, "SPEED_OUT_OF_RANGE", "Speed", profile.Id, issues);
            CheckRange(profile.PowerPercent, 0.0, 100.0, "POWER_OUT_OF_RANGE", "Power", profile.Id, issues);
            CheckRange(profile.FrequencyKhz, 0.1, 10_000, "FREQUENCY_OUT_OF_RANGE", "Frequency", profile.Id, issues);
            CheckRange(profile.PulseWidthMicroseconds, 0, 10_000, "PULSE_WIDTH_OUT_OF_RANGE", "Pulse width", profile.Id, issues);
            CheckOptionalRange(profile.JumpSpeedMmPerSecond, 0.1, 50_000, "JUMP_SPEED_OUT_OF_RANGE", "Jump speed", profile.Id, issues);
            CheckOptionalRange(profile.JumpDelayMicroseconds, 0, 60_000, "JUMP_DELAY_OUT_OF_RANGE", "Jump delay", profile.Id, issues);
            CheckOptionalRange(profile.MarkDelayMicroseconds, 0, 60_000, "MARK_DELAY_OUT_OF_RANGE", "Mark delay", profile.Id, issues);
            CheckOptionalRange(profile.PolygonDelayMicroseconds, 0, 60_000, "POLYGON_DELAY_OUT_OF_RANGE", "Polygon delay", profile.Id, issues);
            // The laser-on and laser-off delays are the only ranges here that allow negative
            // values.
            CheckOptionalRange(profile.LaserOnDelayMicroseconds, -60_000, 60_000, "LASER_ON_DELAY_OUT_OF_RANGE", "Laser-on delay", profile.Id, issues);
            CheckOptionalRange(profile.LaserOffDelayMicroseconds, -60_000, 60_000, "LASER_OFF_DELAY_OUT_OF_RANGE", "Laser-off delay", profile.Id, issues);
            if (profile.PassCount < 1 || profile.PassCount > 10_000)
            {
                issues.Add(Error("PASS_COUNT_OUT_OF_RANGE", "Pass count must be in the range [1, 10000].", null, profile.Id));
            }

            HatchSettings? hatch = profile.Hatch;
            // Hatch settings are checked only when hatching is enabled. Values in a disabled hatch
            // block are ignored.
            if (hatch is { Enabled: true })
            {
                CheckRange(hatch.SpacingMm, 0.001, 100, "HATCH_SPACING_OUT_OF_RANGE", "Hatch spacing", profile.Id, issues);
                if (!IsFinite(hatch.AngleDegrees))
                {
                    issues.Add(Error("HATCH_ANGLE_INVALID", "Hatch angle must be finite.", null, profile.Id));
                }

                if (hatch.ContourPasses is < 0 or > 1000)
                {
                    issues.Add(Error("CONTOUR_PASSES_OUT_OF_RANGE", "Contour passes must be in the range [0, 1000].", null, profile.Id));
                }
            }
        }

        return profiles;
    }

    private static IReadOnlyList<Point2D> ValidatePolyline(
        PolylineEntity polyline,
        List<ValidationIssue> issues,
        ref long totalPoints)
    {
        // A missing or too-short polyline returns no points. It then adds nothing to the job point
        // total and gets no field check.
        if (polyline.Points is null || polyline.Points.Count < 2)
        {
            issues.Add(Error("POLYLINE_TOO_SHORT", "A polyline requires at least two points.", polyline.Id));
            return [];
        }

        // Counted before the size check, so an oversized polyline still adds all its points to the
        // job total.
        totalPoints += polyline.Points.Count;
        if (polyline.Points.Count > MaximumPolylinePoints)
        {
            issues.Add(Error("POLYLINE_TOO_LARGE", $"A polyline may contain at most {MaximumPolylinePoints} points.", polyline.Id));
        }

        // Non-finite points are still returned. After transformation they fail IsFinite in
        // ValidateBoundary, so they are also reported as outside the field.
        if (polyline.Points.Any(point => !IsFinite(point)))
        {
            issues.Add(Error("POINT_INVALID", "The polyline contains a non-finite point.", polyline.Id));
        }

        if (polyline.Closed)
        {
            // The distinct-point test alone would accept three collinear points. The signed-area
            // test below catches those: (0,0), (1,0), (2,0) has area 0.
            if (polyline.Points.Distinct().Count() < 3)
            {
                issues.Add(Error("CLOSED_POLYLINE_DEGENERATE", "A closed polyline requires at least three distinct points.", polyline.Id));
            }
            else if (Math.Abs(SignedArea(polyline.Points)) < 1e-12)
            {
                issues.Add(Error("CLOSED_POLYLINE_DEGENERATE", "A closed polyline must enclose a non-zero area.", polyline.Id));
            }
        }

        // The raw, untransformed points are returned; ValidateBoundary applies the entity
        // transform itself.
        return polyline.Points;
    }

    private static IReadOnlyList<Point2D> ValidateCircle(CircleEntity circle, List<ValidationIssue> issues)
    {
        // A zero or negative radius is rejected together with non-finite values, under one code.
        if (!IsFinite(circle.Center) || !IsFinite(circle.RadiusMm) || circle.RadiusMm <= 0)
        {
            issues.Add(Error("CIRCLE_INVALID", "A circle requires a finite centre and a positive finite radius.", circle.Id));
            return [];
        }

        // A circle is sampled as an ellipse with equal radii and no rotation.
        return SampleEllipse(circle.Center, circle.RadiusMm, circle.RadiusMm, 0);
    }

    private static IReadOnlyList<Point2D> ValidateEllipse(EllipseEntity ellipse, List<ValidationIssue> issues)
    {
        if (!IsFinite(ellipse.Center)
            || !IsFinite(ellipse.RadiusXmm)
            || ellipse.RadiusXmm <= 0
            || !IsFinite(ellipse.RadiusYmm)
            || ellipse.RadiusYmm <= 0
            || !IsFinite(ellipse.RotationDegrees))
        {
            issues.Add(Error("ELLIPSE_INVALID", "An ellipse requires finite values and positive finite radii.", ellipse.Id));
            return [];
        }

        return SampleEllipse(ellipse.Center, ellipse.RadiusXmm, ellipse.RadiusYmm, ellipse.RotationDegrees);
    }

    private static IReadOnlyList<Point2D> ValidateText(TextEntity text, List<ValidationIssue> issues)
    {
        // The empty and too-long checks are independent. A null text fails the first, and the
        // null-conditional in the second keeps it from failing there too.
        if (string.IsNullOrEmpty(text.Text))
        {
            issues.Add(Error("TEXT_EMPTY", "Text content may not be empty.", text.Id));
        }

        if (text.Text?.Length > 4096)
        {
            issues.Add(Error("TEXT_TOO_LONG", "Text content may not exceed 4096 characters.", text.Id));
        }

        if (string.IsNullOrWhiteSpace(text.FontFamily))
        {
            issues.Add(Error("FONT_REQUIRED", "A font family is required.", text.Id));
        }
        else if (text.FontFamily.Length > 256)
        {
            issues.Add(Error("FONT_NAME_TOO_LONG", "Font family may not exceed 256 characters.", text.Id));
        }

        // A geometry failure returns before the approximate-bounds warning, so an entity gets at
        // most one of the two.
        if (!IsFinite(text.Origin)
            || !IsFinite(text.HeightMm)
            || text.HeightMm <= 0
            || !IsFinite(text.RotationDegrees)
            || !IsFinite(text.CharacterSpacingMm)
            || text.CharacterSpacingMm is < -100 or > 1000)
        {
            issues.Add(Error("TEXT_GEOMETRY_INVALID", "Text origin, height, rotation, or character spacing is invalid.", text.Id));
            return [];
        }

        // The code does not know glyph outlines, so text always returns no points and skips the
        // field check. The warning leaves the job valid.
        issues.Add(new ValidationIssue(
            "TEXT_BOUNDS_APPROXIMATE",
            ValidationSeverity.Warning,
            "Text bounds require the marking host to validate the actual outlined glyphs.",
            text.Id));
        return [];
    }

    private static IReadOnlyList<Point2D> ValidateDelay(DelayEntity delay, List<ValidationIssue> issues)
    {
        // The range includes both 0 and 89478.
        if (delay.DurationMilliseconds is < 0 or > 89478)
        {
            issues.Add(Error(
                "DELAY_DURATION_OUT_OF_RANGE",
                "Delay duration must be in the range [0, 89478] milliseconds.",
                delay.Id));
        }

        return [];
    }

    private static IReadOnlyList<Point2D> ValidatePoint(PointEntity point, List<ValidationIssue> issues)
    {
        // The IsFinite check comes first so that a NaN duration, which matches neither bound of
        // the pattern, is still rejected.
        if (!IsFinite(point.Position)
            || !IsFinite(point.DurationMilliseconds)
            || point.DurationMilliseconds is < 0.001
            or > 60_000.0)
        {
            issues.Add(Error(
                "POINT_MARK_INVALID",
                "A point mark requires a finite position and a duration in the range [0.001, 60000] milliseconds.",
                point.Id));
            return [];
        }

        // The single position becomes the boundary, so the field check applies to the transformed
        // point.
        return [point.Position];
    }

    private static IReadOnlyList<Point2D> ValidateDigitalInputWait(
        DigitalInputWaitEntity input,
        List<ValidationIssue> issues)
    {
        if (input.TimeoutMilliseconds is < 0
            or > 86_400_000)
        {
            issues.Add(Error(
                "DIGITAL_INPUT_TIMEOUT_OUT_OF_RANGE",
                "Digital-input wait timeout must be in the range [0, 86400000] milliseconds.",
                input.Id));
        }

        // A null message is reported under the same code as an over-long one.
        if (input.Message is null || input.Message.Length > 512)
        {
            issues.Add(Error(
                "DIGITAL_INPUT_MESSAGE_TOO_LONG",
                "Digital-input wait message may not exceed 512 characters.",
                input.Id));
        }

        return [];
    }

    private static IReadOnlyList<Point2D> ValidateDigitalOutput(
        DigitalOutputEntity output,
        List<ValidationIssue> issues)
    {
        // In whole-port mode the mask is not checked, so a zero mask is allowed there.
        if (!output.WholePort && output.Mask == 0)
        {
            issues.Add(Error(
                "DIGITAL_OUTPUT_MASK_REQUIRED",
                "A digital-output write requires at least one selected bit unless whole-port mode is enabled.",
                output.Id));
        }

        // Any width outside 0–60000 is rejected. Zero is rejected only when Pulse is set, so with
        // Pulse off a width of 0 passes.
        if (output.PulseWidthMilliseconds is < 0
            or > 60_000
            || (output.Pulse && output.PulseWidthMilliseconds == 0))
        {
            issues.Add(Error(
                "DIGITAL_OUTPUT_PULSE_OUT_OF_RANGE",
                "Digital-output pulse width must be in the range [1, 60000] milliseconds when pulse mode is enabled.",
                output.Id));
        }

        return [];
    }

    private static IReadOnlyList<Point2D> ValidateUnsupported(PlanarEntity entity, List<ValidationIssue> issues)
    {
        // Reports the runtime type name, so subclasses not listed in the switch are named
        // individually.
        issues.Add(Error("ENTITY_TYPE_UNSUPPORTED", $"Entity type '{entity.GetType().Name}' is not supported.", entity.Id));
        return [];
    }

    private static void ValidateBoundary(
        PlanarJob job,
        PlanarEntity entity,
        IReadOnlyList<Point2D> boundary,
        List<ValidationIssue> issues)
    {
        // These problems were already reported by Validate and ValidateField. Returning here
        // avoids a second, misleading out-of-field issue.
        if (!IsFinite(entity.Transform) || !IsFinite(job.FieldWidthMm) || !IsFinite(job.FieldHeightMm)
            || job.FieldWidthMm <= 0 || job.FieldHeightMm <= 0)
        {
            return;
        }

        double halfWidth = job.FieldWidthMm / 2;
        double halfHeight = job.FieldHeightMm / 2;
        // Circles and ellipses with valid values use an exact bounding box instead of the sampled
        // points. Invalid ones fall through and have an empty boundary, so they return at the
        // check below.
        if (entity is CircleEntity circle
            && IsFinite(circle.Center)
            && IsFinite(circle.RadiusMm)
            && circle.RadiusMm > 0)
        {
            ValidateEllipseBounds(
                entity.Id,
                circle.Center,
                circle.RadiusMm,
                circle.RadiusMm,
                0,
                entity.Transform,
                halfWidth,
                halfHeight,
                issues);
            return;
        }

        if (entity is EllipseEntity ellipse
            && IsFinite(ellipse.Center)
            && IsFinite(ellipse.RadiusXmm)
            && ellipse.RadiusXmm > 0
            && IsFinite(ellipse.RadiusYmm)
            && ellipse.RadiusYmm > 0
            && IsFinite(ellipse.RotationDegrees))
        {
            ValidateEllipseBounds(
                entity.Id,
                ellipse.Center,
                ellipse.RadiusXmm,
                ellipse.RadiusYmm,
                ellipse.RotationDegrees,
                entity.Transform,
                halfWidth,
                halfHeight,
                issues);
            return;
        }

        // Covers text, delays, digital I/O, unsupported types and failed geometry, none of which
        // are placed in the field.
        if (boundary.Count == 0)
        {
            return;
        }

        // The field is centred on the origin and its limits are inclusive. The first point outside
        // ends the loop, so each entity gets at most one ENTITY_OUTSIDE_FIELD issue.
        foreach (Point2D rawPoint in boundary)
        {
            Point2D transformed = entity.Transform.Apply(rawPoint);
            if (!IsFinite(transformed)
                || transformed.X < -halfWidth
                || transformed.X > halfWidth
                || transformed.Y < -halfHeight
                || transformed.Y > halfHeight)
            {
                issues.Add(Error("ENTITY_OUTSIDE_FIELD", "The transformed entity extends outside the marking field.", entity.Id));
                return;
            }
        }
    }

    /// <summary>
    /// Computes the exact axis-aligned half-extents of the ellipse after rotation and transform. On
    /// the ellipse, each transformed coordinate has the form A·cos t + B·sin t, and its largest
    /// value is √(A²+B²).
    /// </summary>
    private static void ValidateEllipseBounds(
        string entityId,
        Point2D center,
        double radiusX,
        double radiusY,
        double rotationDegrees,
        Transform2D transform,
        double halfFieldWidth,
        double halfFieldHeight,
        List<ValidationIssue> issues)
    {
        double rotation = rotationDegrees * Math.PI / 180.0;
        double cos = Math.Cos(rotation);
        double sin = Math.Sin(rotation);
        Point2D transformedCenter = transform.Apply(center);
        // The two ellipse axes after rotation are passed through the linear part of the transform.
        // X uses M11 and M21, and Y uses M12 and M22, matching how the code treats the transform
        // matrix.
        double majorAxisX = radiusX * (cos * transform.M11 + sin * transform.M21);
        double minorAxisX = radiusY * (-sin * transform.M11 + cos * transform.M21);
        double majorAxisY = radiusX * (cos * transform.M12 + sin * transform.M22);
        double minorAxisY = radiusY * (-sin * transform.M12 + cos * transform.M22);
        // For example, a circle of radius 10 with the identity transform gives majorAxisX=10 and
        // minorAxisX=0, so the extent is 10. Centred at (45, 0) in a 100 mm field, 45+10 is
        // greater than 50, so it is outside.
        double worldExtentX = Math.Sqrt(majorAxisX * majorAxisX + minorAxisX * minorAxisX);
        double worldExtentY = Math.Sqrt(majorAxisY * majorAxisY + minorAxisY * minorAxisY);
        if (transformedCenter.X - worldExtentX < -halfFieldWidth
            || transformedCenter.X + worldExtentX > halfFieldWidth
            || transformedCenter.Y - worldExtentY < -halfFieldHeight
            || transformedCenter.Y + worldExtentY > halfFieldHeight)
        {
            issues.Add(Error("ENTITY_OUTSIDE_FIELD", "The transformed entity extends outside the marking field.", entityId));
        }
    }

    private static IReadOnlyList<Point2D> SampleEllipse(
        Point2D center,
        double radiusX,
        double radiusY,
        double rotationDegrees)
    {
        // 72 points, one every 5 degrees. The first point lies on the rotated X radius; index 18
        // (angle π/2) lies on the rotated Y radius.
        const int segmentCount = 72;
        var points = new Point2D[segmentCount];
        double rotation = rotationDegrees * Math.PI / 180.0;
        double cos = Math.Cos(rotation);
        double sin = Math.Sin(rotation);
        for (int index = 0; index < segmentCount; index++)
        {
            double angle = index * 2 * Math.PI / segmentCount;
            double x = radiusX * Math.Cos(angle);
            double y = radiusY * Math.Sin(angle);
            // Each point on the ellipse is rotated about the centre by the given angle, then moved
            // to the centre.
            points[index] = new Point2D(
                center.X + x * cos - y * sin,
                center.Y + x * sin + y * cos);
        }

        return points;
    }

    private static void CheckRange(
        double value,
        double minimum,
        double maximum,
        string code,
        string label,
        string profileId,
        List<ValidationIssue> issues)
    {
        // NaN fails every comparison, so non-finite values are caught explicitly. The message
        // shows the same limits that are checked.
        if (!IsFinite(value) || value < minimum || value > maximum)
        {
            issues.Add(Error(code, $"{label} must be finite and in the range [{minimum}, {maximum}].", null, profileId));
        }
    }

    private static void CheckOptionalRange(
        double? value,
        double minimum,
        double maximum,
        string code,
        string label,
        string profileId,
        List<ValidationIssue> issues)
    {
        if (value is not null)
        {
            CheckRange(value.Value, minimum, maximum, code, label, profileId, issues);
        }
    }

    private static bool IsFinite(Point2D point) => IsFinite(point.X) && IsFinite(point.Y);

    /// <summary>
    /// Shoelace formula. The modulo joins the last point back to the first, so the result is
    /// correct whether or not the first point is repeated at the end. The unit square (0,0), (1,0),
    /// (1,1), (0,1) gives term sums 0+1+1+0=2, so the area is 1; clockwise order gives a negative
    /// sign.
    /// </summary>
    private static double SignedArea(IReadOnlyList<Point2D> points)
    {
        double area = 0;
        for (int index = 0; index < points.Count; index++)
        {
            Point2D current = points[index];
            Point2D next = points[(index + 1) % points.Count];
            area += current.X * next.Y - next.X * current.Y;
        }

        return area / 2;
    }

    /// <summary>
    /// All six values are checked, including the offsets, which the determinant test does not use.
    /// </summary>
    private static bool IsFinite(Transform2D transform) =>
        IsFinite(transform.M11)
        && IsFinite(transform.M12)
        && IsFinite(transform.M21)
        && IsFinite(transform.M22)
        && IsFinite(transform.OffsetX)
        && IsFinite(transform.OffsetY);

    private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>
    /// Builds an Error-severity issue, which makes IsValid false. Warnings are created directly
    /// with ValidationIssue instead.
    /// </summary>
    private static ValidationIssue Error(string code, string message, string? entityId = null, string? profileId = null) =>
        new(code, ValidationSeverity.Error, message, entityId, profileId);
}
