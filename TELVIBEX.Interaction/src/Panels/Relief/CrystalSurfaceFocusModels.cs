namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>
/// Axis-aligned crystal or model bounds in the current Relief machine frame.
/// </summary>
public readonly record struct CrystalSurfaceFocusBox(
    double MinX,
    double MaxX,
    double MinY,
    double MaxY,
    double MinZ,
    double MaxZ)
{
    /// <summary>
    /// The bounds are centred on the origin in X and Y, and Z runs from the crystal's bottom at 0
    /// up to its top at sizeZ. Compute uses MaxZ as the surface plane.
    /// </summary>
    public static CrystalSurfaceFocusBox ForCrystal(
        double sizeXMm,
        double sizeYMm,
        double sizeZMm)
        => new(
            MinX: -sizeXMm / 2.0,
            MaxX: sizeXMm / 2.0,
            MinY: -sizeYMm / 2.0,
            MaxY: sizeYMm / 2.0,
            MinZ: 0.0,
            MaxZ: sizeZMm);

    /// <summary>
    /// A NaN or infinite value in any bound makes the whole box fail this check.
    /// </summary>
    public bool IsFinite =>
        double.IsFinite(MinX) && double.IsFinite(MaxX) &&
        double.IsFinite(MinY) && double.IsFinite(MaxY) &&
        double.IsFinite(MinZ) && double.IsFinite(MaxZ);
}

/// <summary>
/// Geometry and job values needed to stage one crystal-surface Z reference.
/// All task and axis work remains outside this policy model.
/// </summary>
public sealed class CrystalSurfaceFocusInput
{
    public CrystalSurfaceFocusBox Crystal { get; init; }

    /// <summary>
    /// Mesh/point-cloud object bounds in the current Relief machine frame.
    /// Nullable because point-cloud jobs may not have a model preview.
    /// </summary>
    public CrystalSurfaceFocusBox? Model { get; init; }

    /// <summary>
    /// Current Z value to be used as the crystal surface. Null means
    /// the required reference is unknown.
    /// </summary>
    public double? SurfaceZMm { get; init; }

    /// <summary>
    /// Z plane processed by the first layer. NaN means no nonempty layer.
    /// </summary>
    public double FirstLayerZMm { get; init; } = double.NaN;

    /// <summary>
    /// Deepest nonempty processed layer. NaN means no nonempty layer.
    /// </summary>
    public double DeepestLayerZMm { get; init; } = double.NaN;

    /// <summary>
    /// Shallowest nonempty processed layer. NaN means no nonempty layer.
    /// </summary>
    public double ShallowestLayerZMm { get; init; } = double.NaN;

    public bool BottomUp { get; init; } = true;

    public double RefractionIndex { get; init; } = CrystalSurfaceFocusPlan.DefaultRefractionIndex;

    public bool ZAxisAvailable { get; init; } = true;

    /// <summary>
    /// A null or non-finite limit leaves that side of the travel unchecked in Compute.
    /// </summary>
    public double? ZMinMm { get; init; }
    public double? ZMaxMm { get; init; }
}

/// <summary>
/// Immutable physical plan for registering existing mechanical Z travel as a
/// crystal-surface reference.
///
/// <see cref="OpticalDepthMm"/> is the Z distance from the crystal's top plane
/// to the first processed layer; <see cref="MechanicalDepthMm"/> is that depth
/// converted with the refraction index. The plan does not command any movement.
/// </summary>
public sealed class CrystalSurfaceFocusPlan
{
    public const double DefaultRefractionIndex = 1.52;
    /// <summary>
    /// This is in millimetres and is shared by the size, depth, containment and axis-limit
    /// comparisons.
    /// </summary>
    private const double Tolerance = 1e-06;

    public static CrystalSurfaceFocusPlan Compute(CrystalSurfaceFocusInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        List<CrystalSurfaceFocusIssue> issues = new();
        double refractionIndex = input.RefractionIndex;
        // NaN fails IsFinite. An index below 1 is rejected.
        bool hasValidRefractionIndex =
            double.IsFinite(refractionIndex) &&
            refractionIndex >= 1.0;
        if (!hasValidRefractionIndex)
        {
            issues.Add(CrystalSurfaceFocusIssue.InvalidRefractionIndex);
        }

        CrystalSurfaceFocusBox crystal = input.Crystal;
        bool hasValidCrystal =
            crystal.IsFinite &&
            crystal.MaxZ - crystal.MinZ > Tolerance &&
            crystal.MaxX - crystal.MinX > Tolerance &&
            crystal.MaxY - crystal.MinY > Tolerance;
        if (!hasValidCrystal)
        {
            issues.Add(CrystalSurfaceFocusIssue.InvalidCrystal);
        }

        double firstLayerZ = input.FirstLayerZMm;
        bool hasValidFirstLayer = double.IsFinite(firstLayerZ);
        if (!hasValidFirstLayer)
        {
            issues.Add(CrystalSurfaceFocusIssue.InvalidFirstLayer);
        }

        // Containment is only judged against a valid crystal. A model with any non-finite bound is
        // reported as outside.
        if (hasValidCrystal &&
            input.Model is { } model &&
            !(model.IsFinite &&
              model.MinX >= crystal.MinX - Tolerance &&
              model.MaxX <= crystal.MaxX + Tolerance &&
              model.MinY >= crystal.MinY - Tolerance &&
              model.MaxY <= crystal.MaxY + Tolerance &&
              model.MinZ >= crystal.MinZ - Tolerance &&
              model.MaxZ <= crystal.MaxZ + Tolerance))
        {
            issues.Add(CrystalSurfaceFocusIssue.ModelOutsideCrystal);
        }

        // A NaN top here makes every later depth and travel NaN, so the invalid crystal is not
        // reported a second time.
        double crystalTopZ = hasValidCrystal ? crystal.MaxZ : double.NaN;
        // For example, a crystal top at 50 with the first layer at 30 gives an optical depth of
        // 20.
        double opticalDepth = hasValidCrystal && hasValidFirstLayer
            ? crystalTopZ - firstLayerZ
            : double.NaN;
        if (double.IsFinite(opticalDepth))
        {
            double crystalThickness = crystal.MaxZ - crystal.MinZ;
            // A depth at or near zero means the first layer is at or above the top plane.
            if (opticalDepth <= Tolerance)
            {
                issues.Add(CrystalSurfaceFocusIssue.DepthNotPositive);
            }
            else if (opticalDepth > crystalThickness + Tolerance)
            {
                issues.Add(CrystalSurfaceFocusIssue.DepthBeyondCrystal);
            }
        }

        if (!input.ZAxisAvailable)
        {
            issues.Add(CrystalSurfaceFocusIssue.ZAxisUnavailable);
        }

        double mechanicalDepth = hasValidRefractionIndex && double.IsFinite(opticalDepth)
            ? ReliefMarkController.OpticalDepthToMechanicalZ(
                opticalDepth,
                refractionIndex)
            : double.NaN;
        // The travel is the negated depth, so a valid positive depth gives the nonpositive travel
        // that IsValid requires.
        double mechanicalTravel = double.IsFinite(mechanicalDepth)
            ? -mechanicalDepth
            : double.NaN;

        double? targetZ = null;
        double? jobZMin = null;
        double? jobZMax = null;
        // Without a known surface Z and a finite travel, the target and job range stay null and
        // the axis limits are not checked.
        if (input.SurfaceZMm is { } surfaceZ &&
            double.IsFinite(surfaceZ) &&
            double.IsFinite(mechanicalTravel))
        {
            // For example, a surface at 10 with a travel of -13 gives a first-layer target of 3.
            double baseline = surfaceZ + mechanicalTravel;
            double effectiveMin = baseline;
            double effectiveMax = baseline;

            // Each layer is placed relative to the first layer, starting from the baseline. Layers
            // that are NaN are skipped, so the range always contains at least the baseline.
            foreach (double layerZ in new[] { input.DeepestLayerZMm, input.ShallowestLayerZMm })
            {
                if (!double.IsFinite(layerZ))
                {
                    continue;
                }

                double mechanicalZ = baseline +
                    ReliefMarkController.OpticalDepthToMechanicalZ(
                        layerZ - firstLayerZ,
                        refractionIndex);
                effectiveMin = Math.Min(effectiveMin, mechanicalZ);
                effectiveMax = Math.Max(effectiveMax, mechanicalZ);
            }

            targetZ = baseline;
            jobZMin = effectiveMin;
            jobZMax = effectiveMax;

            bool belowLowerLimit = input.ZMinMm is { } zMin &&
                double.IsFinite(zMin) &&
                effectiveMin < zMin - Tolerance;
            bool aboveUpperLimit = input.ZMaxMm is { } zMax &&
                double.IsFinite(zMax) &&
                effectiveMax > zMax + Tolerance;
            if (belowLowerLimit || aboveUpperLimit)
            {
                issues.Add(CrystalSurfaceFocusIssue.TravelBeyondLimits);
            }
        }

        // The plan is built even when there are issues, so callers can still show the partial
        // values. The NaN fields mark the steps that could not be computed.
        return new CrystalSurfaceFocusPlan(
            crystalTopZMm: crystalTopZ,
            firstLayerZMm: firstLayerZ,
            opticalDepthMm: opticalDepth,
            refractionIndex: refractionIndex,
            mechanicalDepthMm: mechanicalDepth,
            mechanicalTravelMm: mechanicalTravel,
            targetZMm: targetZ,
            jobZMinMm: jobZMin,
            jobZMaxMm: jobZMax,
            bottomUp: input.BottomUp,
            issues: issues.AsReadOnly());
    }

    /// <summary>
    /// Derives the current-frame mesh layer planes. Planes start half a layer
    /// below the processed object's top and step down by the layer height; a
    /// plane is kept when its source index is inside the layer range and its Z
    /// is not above the Z-clip start nor below the Z-clip end.
    /// Preserving <see cref="CrystalSurfaceFocusLayerPlane.SourceLayerIndex"/>
    /// keeps the original layer numbering of the selected subset.
    /// </summary>
    public static IReadOnlyList<CrystalSurfaceFocusLayerPlane> MeshLayerPlanes(
        double modelTopZMm,
        double modelBottomZMm,
        double layerHeightMm,
        int maxLayers,
        int layerStart,
        int layerEnd,
        double zStartMm,
        double zEndMm,
        bool bottomUp)
    {
        var planes = new List<CrystalSurfaceFocusLayerPlane>();
        if (!double.IsFinite(modelTopZMm) ||
            !double.IsFinite(modelBottomZMm) ||
            !double.IsFinite(layerHeightMm))
        {
            return planes;
        }

        // The planes are computed around the model's midpoint. For example, a top of 40 and a
        // bottom of 10 give a mid of 25, local bounds of ±15 and a height of 30.
        double midZ = (modelBottomZMm + modelTopZMm) / 2.0;
        double localTop = modelTopZMm - midZ;
        double localBottom = modelBottomZMm - midZ;
        double objectHeight = localTop - localBottom;
        if (objectHeight <= 1e-9)
        {
            return planes;
        }

        // The floor keeps a zero or negative layer height from making the loop below endless.
        double candidateHeight = Math.Max(0.0001, layerHeightMm);
        int layerMax = Math.Max(1, maxLayers);
        // Too many candidates stretch the layer height instead of dropping layers. For example, a
        // height of 30 at 0.1 gives 300 candidates. With maxLayers set to 100, the height becomes
        // 0.3. A maxLayers below 1 counts as 1.
        int estimatedCandidates = (int)Math.Ceiling(objectHeight / candidateHeight);
        if (estimatedCandidates > layerMax)
        {
            candidateHeight = objectHeight / layerMax;
        }

        int sourceLayerOrdinal = 0;
        // Planes run from the top downward, starting half a layer below the top. For example, a
        // local top of 15 and a layer of 0.3 give 14.85, 14.55 and so on, stopping once within
        // 1e-9 of the bottom.
        for (double candidateOffset = localTop - (candidateHeight * 0.5);
             candidateOffset > localBottom + 1e-9;
             candidateOffset -= candidateHeight)
        {
            // The ordinal advances for every candidate, including filtered ones, so the kept
            // planes keep their original numbering. Both ends of the range are inclusive.
            if (sourceLayerOrdinal >= layerStart && sourceLayerOrdinal <= layerEnd)
            {
                double currentFrameZ = candidateOffset + midZ;
                // zStart is the upper bound and zEnd is the lower bound. NaN turns either side
                // off.
                bool insideZClip =
                    (double.IsNaN(zStartMm) || currentFrameZ <= zStartMm) &&
                    (double.IsNaN(zEndMm) || currentFrameZ >= zEndMm);
                if (insideZClip)
                {
                    planes.Add(new CrystalSurfaceFocusLayerPlane(
                        sourceLayerOrdinal,
                        currentFrameZ));
                }
            }

            sourceLayerOrdinal++;
        }

        // The list is built top-down, so bottom-up order needs the reverse.
        if (bottomUp)
        {
            planes.Reverse();
        }

        return planes;
    }

    public static IReadOnlyList<CrystalSurfaceFocusLayerPlane> PointCloudLayerPlanes(
        IEnumerable<double>? pointZs,
        double layerHeightMm,
        bool bottomUp)
    {
        var planes = new List<CrystalSurfaceFocusLayerPlane>();
        // A null source or non-finite layer height yields an empty list. Non-finite points are
        // ignored below.
        if (pointZs is null || !double.IsFinite(layerHeightMm))
        {
            return planes;
        }

        var finiteZs = new List<double>();
        double topZ = double.NegativeInfinity;
        foreach (double pointZ in pointZs)
        {
            if (!double.IsFinite(pointZ))
            {
                continue;
            }

            finiteZs.Add(pointZ);
            if (pointZ > topZ)
            {
                topZ = pointZ;
            }
        }

        if (finiteZs.Count == 0)
        {
            return planes;
        }

        double sliceHeight = Math.Max(0.0001, layerHeightMm);
        var sourceOrdinalsByBand = new SortedSet<int>();
        foreach (double pointZ in finiteZs)
        {
            // Each point snaps to the nearest band below the highest point. For example, with a
            // top of 5, a z of 4.84 and a slice of 0.1, the value 1.6 rounds to band 2. Exact
            // halves round away from zero.
            int sourceOrdinal = Math.Max(
                0,
                (int)Math.Round(
                    (topZ - pointZ) / sliceHeight,
                    MidpointRounding.AwayFromZero));
            // Points in the same band collapse into one entry. Ascending ordinals are the top-down
            // order.
            sourceOrdinalsByBand.Add(sourceOrdinal);
        }

        foreach (int sourceOrdinal in sourceOrdinalsByBand)
        {
            // The plane sits at the band's nominal Z, not at any point's actual Z. In the example
            // above it is 4.8.
            planes.Add(new CrystalSurfaceFocusLayerPlane(
                sourceOrdinal,
                topZ - (sourceOrdinal * sliceHeight)));
        }

        if (bottomUp)
        {
            planes.Reverse();
        }

        return planes;
    }

    /// <summary>
    /// Returns the first plane in job order as the anchor, or null when there
    /// are no planes.
    /// </summary>
    public static CrystalSurfaceFocusLayerPlane? SelectAnchorPlane(
        IReadOnlyList<CrystalSurfaceFocusLayerPlane>? orderedPlanes,
        int moveEveryNLayers)
    {
        if (orderedPlanes is null || orderedPlanes.Count == 0)
        {
            return null;
        }

        // In bottom-up lists this is the deepest plane, because of the earlier reverse.
        return orderedPlanes[0];
    }

    public double CrystalTopZMm { get; }
    public double FirstLayerZMm { get; }
    public double OpticalDepthMm { get; }
    public double RefractionIndex { get; }
    public double MechanicalDepthMm { get; }
    public double MechanicalTravelMm { get; }
    public double? TargetZMm { get; }
    public double? JobZMinMm { get; }
    public double? JobZMaxMm { get; }
    public bool BottomUp { get; }
    public IReadOnlyList<CrystalSurfaceFocusIssue> Issues { get; }

    /// <summary>
    /// NaN travel is invalid even when no issue was recorded.
    /// </summary>
    public bool IsValid => Issues.Count == 0 &&
        double.IsFinite(MechanicalTravelMm) &&
        MechanicalTravelMm <= 0.0;

    public bool Has(CrystalSurfaceFocusIssue issue)
    {
        foreach (CrystalSurfaceFocusIssue candidate in Issues)
        {
            if (candidate == issue)
            {
                return true;
            }
        }

        return false;
    }

    /// <param name="targetZMm">
    /// Absolute Z for the first layer in the caller's current frame, or null
    /// when no surface reference exists.
    /// </param>
    /// <param name="jobZMinMm">
    /// Minimum absolute Z across the validated layer endpoints, checked against
    /// the configured axis travel limits.
    /// </param>
    private CrystalSurfaceFocusPlan(
        double crystalTopZMm,
        double firstLayerZMm,
        double opticalDepthMm,
        double refractionIndex,
        double mechanicalDepthMm,
        double mechanicalTravelMm,
        double? targetZMm,
        double? jobZMinMm,
        double? jobZMaxMm,
        bool bottomUp,
        IReadOnlyList<CrystalSurfaceFocusIssue> issues)
    {
        CrystalTopZMm = crystalTopZMm;
        FirstLayerZMm = firstLayerZMm;
        OpticalDepthMm = opticalDepthMm;
        RefractionIndex = refractionIndex;
        MechanicalDepthMm = mechanicalDepthMm;
        MechanicalTravelMm = mechanicalTravelMm;
        TargetZMm = targetZMm;
        JobZMinMm = jobZMinMm;
        JobZMaxMm = jobZMaxMm;
        BottomUp = bottomUp;
        Issues = issues;
    }
}
