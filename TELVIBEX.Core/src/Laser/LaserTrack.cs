using TELVIBEX.Common.Serialization;
using TELVIBEX.Occt;
using Shape = TELVIBEX.Core.Shapes.Shape;
using Text = TELVIBEX.Core.Shapes.Text;

namespace TELVIBEX.Core.Laser;

/// <summary>
/// A single laser marking trajectory.
/// Contains origin and endpoint coordinates, plus parameters derived from the pen settings.
/// Additional fields support the element-level clean-protect flow.
/// </summary>
[SerializeType]
public class LaserTrack : ISerializable
{
    /// <summary>Default minimum turn angle (degrees) for promoting anchors to corners.</summary>
    public const double ExplicitLineCornerThresholdDeg = 45d;

    #region Runtime source metadata (not serialized)

    /// <summary>
    /// These members carry no SerializeMember attribute, and JsonIgnore keeps them out of
    /// System.Text.Json output, so they live only in memory.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public object? TilingObjectKey { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public double? Object25DHeightMm { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public int ReliefSourceSlot { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public int ReliefProcessSlot { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public ObjectProcessSnapshot? ProcessSnapshot { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public ObjectEngravingStageOccurrence? EngravingStage { get; set; }

    /// <summary>
    /// Set only from within the assembly. ProcessSnapshotCaptured is true exactly when this is
    /// non-null, and CopyTimingFrom carries it over from the source track.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public object? ProcessCaptureStamp { get; internal set; }

    /// <summary>Whether a process snapshot has been captured for this track.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool ProcessSnapshotCaptured => ProcessCaptureStamp != null;

    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyCollection<Text>? AutoTextSources { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyCollection<AutoTextOutputSource>? AutoTextOutputSources { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public ProductionLogObjectSource? ObjectOutputSource { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public LayerIoSource? LayerIoSource { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public AutoHatchOutputSource? AutoHatchOutputSource { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyCollection<AutoHatchOutputSource>? AggregateAutoHatchOutputSources { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public TELVIBEX.Core.ExtensionAxis.RotarySurfaceCutFragment? RotarySurfaceCut { get; internal set; }

    #endregion

    /// <summary>
    /// Runs only for design-file scope, starting HighSpeedTurnResponsePercent at 100 instead of the
    /// initializer default of 25. Other scopes keep 25.
    /// </summary>
    void ISerializable.OnBeginDeserializing(SerializationContext context)
    {
        if (context.Scope == SerializationScope.DesignFile)
        {
            HighSpeedTurnResponsePercent = 100;
        }
    }
    void ISerializable.OnDeserialized(SerializationContext context)
    {
    }
    void ISerializable.OnBeginSerializing(SerializationContext context)
    {
    }
    void ISerializable.OnSerialized(SerializationContext context)
    {
    }
    #region Point and path data

    /// <summary>Point coordinates (OCCT parameter space).</summary>
    [SerializeMember]
    public List<Pnt> Points { get; set; } = new();

    /// <summary>Whether the path is a closed loop.</summary>
    [SerializeMember] public bool IsClosed { get; set; } = false;

    /// <summary>
    /// Not stored itself; reads and writes go through EnableHighSpeedTurnCompensation and
    /// HighSpeedTurnResponsePercent.
    /// </summary>
    public double HighSpeedTurnCompensationStrength
    {
        get => HighSpeedTurnCompensation.FromResponsePercent(
            EnableHighSpeedTurnCompensation,
            HighSpeedTurnResponsePercent);
        set
        {
            double strength = HighSpeedTurnCompensation.NormalizeStrength(value);
            HighSpeedTurnResponsePercent =
                HighSpeedTurnCompensation.ToResponsePercent(strength);
            // The enable flag follows the normalized strength: any positive strength turns
            // compensation on, and zero turns it off.
            EnableHighSpeedTurnCompensation = strength > 0d;
        }
    }

    #endregion

    #region Element clean-protect flow
    /// <summary>
    /// Internal and without SerializeMember, so it is not persisted.
    /// </summary>
    internal int UnsplitMarkingPasses { get; set; } = 0;

    /// <summary>Whether this track belongs to a clean vertex.</summary>
    [SerializeMember] public bool IsCleaning { get; set; } = false;
    #endregion

    #region New file writer fields

    /// <summary>Fill style of the source graphic. Non-serializable UI metadata.</summary>
    public TELVIBEX.Core.Shapes.HatchStyle FillStyle { get; set; }

    /// <summary>Fill angle in degrees. Non-serializable UI metadata.</summary>
    public double FillAngle { get; set; } = 0;

    /// <summary>
    /// Whether DataPipeline must prevent brightness-based tracks from merging.
    /// </summary>
    internal bool KeepTrackSeparate { get; set; } = false;

    /// <summary>Fill or trajectory style.</summary>
    [SerializeMember] public TELVIBEX.Core.Shapes.HatchStyle TrajectoryStyle { get; set; }

    /// <summary>
    /// Marking vertices: the original true endpoints of the source figure.
    /// <para/>
    /// <see cref="PromoteDirectionChangingAnchorsToCorners"/> may promote those where the path
    /// turns sharply to corners.
    /// </summary>
    public HashSet<int>? AnchorIndices { get; set; } = null;

    /// <summary>
    /// Corner labels: point indices treated as corners of the path.
    /// <para/>
    /// External builders may explicitly set this property and then call
    /// <see cref="PromoteDirectionChangingAnchorsToCorners"/> to add sharp shape-recognition anchors.
    /// </summary>
    public HashSet<int>? CornerIndices { get; set; } = null;

    /// <summary>
    /// Alias for <see cref="AnchorIndices"/>, readable as &quot;explicit line positions&quot;.
    /// </summary>
    public HashSet<int>? VertexIndices { get => AnchorIndices; set => AnchorIndices = value; }

    /// <summary>Point cloud track.</summary>
    [SerializeMember] public bool IsPointCloud { get; set; } = false;

    /// <summary>Bidirectional laser marking path.</summary>
    [SerializeMember] public bool IsBidirectional { get; set; } = false;

    /// <summary>Dot marking mode.</summary>
    [SerializeMember] public bool IsDotMode { get; set; } = false;

    /// <summary>The pen's "grayscale-adjusts-power" flag, copied from the source graphics.</summary>
    [SerializeMember] public bool AdjustPowerByGray { get; set; } = false;

    /// <summary>Per-point grayscale, parallel to Points.</summary>
    [SerializeMember] public List<byte>? PointGrayscales { get; set; } = null;

    /// <summary>Scan in the Y direction.</summary>
    [SerializeMember] public bool YDirectionScan { get; set; } = false;

    /// <summary>Skip black points with grayscale 0..LowGrayThreshold.</summary>
    [SerializeMember] public bool SkipLowGray { get; set; } = false;

    /// <summary>Dot-marking interleaved scan.</summary>
    [SerializeMember] public bool DotInterleaved { get; set; } = false;

    /// <summary>Optimization mode.</summary>
    [SerializeMember] public bool OptimizeMode { get; set; } = false;

    /// <summary>Acceleration distance (mm).</summary>
    [SerializeMember] public double AccelDistance { get; set; } = 0;

    /// <summary>Deceleration distance (mm).</summary>
    [SerializeMember] public double DecelDistance { get; set; } = 0;

    /// <summary>Overall start offset for this track.</summary>
    [SerializeMember] public double OverallOffset { get; set; } = 0;

    /// <summary>
    /// Bidirectional compensation offset (mm).
    /// 0 means no compensation.
    /// </summary>
    [SerializeMember]
    public double BidirectionalOffset
    {
        get;
        set;
    } = 0;

    #region Fields retained temporarily for old C programs

    /// <summary>Per-point power table.</summary>
    #pragma warning disable
    [SerializeMember(WriterFunc = "WriteGrayscalePowerTable")]
    public byte[]? GrayscalePowerTable { get; set; } = null;

    /// <summary>
    /// When the table is null, this writes an empty string in its place and returns true. A
    /// non-null table returns false without writing anything.
    /// </summary>
    private bool WriteGrayscalePowerTable(Writer writer, SerializationContext context)
    {
        if (GrayscalePowerTable != null)
            return false;
        string empty = string.Empty;
        writer.WriteValueString(ref empty);
        return true;
    }

    /// <summary>Whether this track is delay-only.</summary>
    [SerializeMember] public bool IsDelayOnly { get; set; } = false;

    /// <summary>Delay duration for the delay track (ms).</summary>
    [SerializeMember] public int DelayMs { get; set; } = 0;

    /// <summary>Whether this track waits for an external input signal.</summary>
    [SerializeMember] public bool IsInputWait { get; set; } = false;

    /// <summary>
    /// Output/prerequisite track of an object.
    /// </summary>
    public bool IsObjectPrerequisite { get; set; } = false;

    /// <summary>Bits that must settle before the object may mark.</summary>
    [SerializeMember] public ushort InputMask { get; set; } = 0;

    /// <summary>Expected settled bit values.</summary>
    [SerializeMember] public ushort InputExpected { get; set; } = 0;

    /// <summary>
    /// Whether a completion message is sent after the masked inputs settle.
    /// </summary>
    [SerializeMember] public bool InputMessageEnabled { get; set; } = false;

    /// <summary>Optional timeout in milliseconds for that completion message.</summary>
    [SerializeMember] public int InputTimeoutMs { get; set; } = 0;

    /// <summary>Whether this track writes an external output.</summary>
    [SerializeMember] public bool IsOutputWrite { get; set; } = false;

    /// <summary>Which output bits to write.</summary>
    [SerializeMember] public ushort OutputMask { get; set; } = 0;

    /// <summary>Output value (high / low).</summary>
    [SerializeMember]
    public bool OutputHigh { get; set; } = true;

    /// <summary>
    /// Whether the output is written as a pulse of <see cref="OutputPulseWidthMs"/>.
    /// </summary>
    [SerializeMember]
    public bool OutputPulseMode { get; set; } = false;

    /// <summary>Whole-port write semantics for <see cref="OutputMask"/> using <see cref="OutputWholeValue"/>.</summary>
    [SerializeMember]
    public bool OutputWholePortMode { get; set; } = false;

    /// <summary>Value used when <see cref="OutputWholePortMode"/> is true.</summary>
    [SerializeMember]
    public ushort OutputWholeValue { get; set; } = 0;

    /// <summary>Output pulse width in milliseconds, used only in <see cref="OutputPulseMode"/>.</summary>
    [SerializeMember]
    public int OutputPulseWidthMs { get; set; } = 1;

    /// <summary>Whether this track has been reversed.</summary>
    [SerializeMember]
    public bool IsReversed { get; set; } = false;

    #endregion
    /// <summary>Layer order for multi-pen hierarchical marking.</summary>
    [SerializeMember]
    public int NestingLevel { get; set; } = -1;

    /// <summary>
    /// These defaults hold until LaserTrackParameterApplier overwrites them. It sets every timing
    /// value here except LaserOnDelay.
    /// </summary>
    [SerializeMember]
    public double MarkSpeed { get; set; } = 2000;
    [SerializeMember]
    public double JumpSpeed { get; set; } = 5000;
    [SerializeMember]
    public double JumpDelay { get; set; } = 200;
    [SerializeMember]
    public double MarkDelay { get; set; } = 100;
    [SerializeMember]
    public double PolyDelay { get; set; } = 50;
    /// <summary>
    /// Whether high-speed turn compensation is enabled for this track.
    /// </summary>
    [SerializeMember]
    public bool EnableHighSpeedTurnCompensation { get; set; } = true;
    /// <summary>
    /// Panel-facing 0–100 high-speed turn response value.
    /// </summary>
    [SerializeMember]
    public double HighSpeedTurnResponsePercent { get; set; } = 25;
    [SerializeMember]
    public double LaserOnDelay { get; set; } = 100;
    [SerializeMember]
    public double LaserOffDelay { get; set; } = 100;
    [SerializeMember]
    public int Passes { get; set; } = 1;
    [SerializeMember]
    public int FillPenIndex { get; set; } = -1;
    [SerializeMember]
    public int PenIndex { get; set; } = -1;
    /// <summary>
    /// No SerializeMember attribute, so this is not persisted.
    /// </summary>
    public bool FillBeforeOutline { get; set; } = true;
    [SerializeMember]
    public double StitchTolerance { get; set; } = 0.01;
    [SerializeMember]
    public double DotDurationMs { get; set; } = 10;
    [SerializeMember]
    public int RowIncrement { get; set; } = 1;
    [SerializeMember]
    public int LowGrayThreshold { get; set; } = 1;
    [SerializeMember]
    public string InputMessage { get; set; } = "";
    #endregion

    /// <summary>Copies timing parameters and source metadata from another track.</summary>
    public void CopyTimingFrom(LaserTrack source)
    {
        // Reference members are assigned, not copied, so both tracks share the same source
        // collections and snapshot. Points, pen indices, Passes and flags other than
        // IsObjectPrerequisite are left unchanged.
        AutoTextSources = source.AutoTextSources;
        AutoTextOutputSources = source.AutoTextOutputSources;
        ObjectOutputSource = source.ObjectOutputSource;
        LayerIoSource = source.LayerIoSource;
        AutoHatchOutputSource = source.AutoHatchOutputSource;
        AggregateAutoHatchOutputSources = source.AggregateAutoHatchOutputSources;
        ProcessSnapshot = source.ProcessSnapshot;
        EngravingStage = source.EngravingStage;
        ProcessCaptureStamp = source.ProcessCaptureStamp;
        IsObjectPrerequisite = source.IsObjectPrerequisite;
        MarkSpeed = source.MarkSpeed;
        JumpSpeed = source.JumpSpeed;
        JumpDelay = source.JumpDelay;
        MarkDelay = source.MarkDelay;
        PolyDelay = source.PolyDelay;
        EnableHighSpeedTurnCompensation = source.EnableHighSpeedTurnCompensation;
        HighSpeedTurnResponsePercent = source.HighSpeedTurnResponsePercent;
        LaserOnDelay = source.LaserOnDelay;
        LaserOffDelay = source.LaserOffDelay;
    }

    #region Cloning and corner preprocessing

    /// <summary>Clone only parameters, with empty points.</summary>
    public LaserTrack CloneParameters()
    {
        // MemberwiseClone is shallow. Each point-related collection is replaced below so the clone
        // cannot alter the original's lists or array. Snapshots and source metadata stay shared.
        LaserTrack clone = (LaserTrack)this.MemberwiseClone();
        clone.Points = new List<Pnt>();
        clone.AnchorIndices = null;
        clone.CornerIndices = null;
        // An empty grayscale list is created only if the original had one, so the clone keeps
        // whether grayscale is present.
        clone.PointGrayscales = PointGrayscales != null ? new List<byte>() : null;
        clone.GrayscalePowerTable = GrayscalePowerTable != null ? (byte[])GrayscalePowerTable.Clone() : null;
        return clone;
    }

    /// <summary>Full deep copy, including point lists and index collections.</summary>
    public LaserTrack DeepClone()
    {
        LaserTrack clone = (LaserTrack)this.MemberwiseClone();
        // New lists and sets, so adding, removing or reordering on the clone leaves the original
        // untouched.
        clone.Points = (Points != null) ? new List<Pnt>(Points) : new List<Pnt>();
        clone.AnchorIndices = (AnchorIndices != null) ? new HashSet<int>(AnchorIndices) : null;
        clone.CornerIndices = (CornerIndices != null) ? new HashSet<int>(CornerIndices) : null;
        clone.PointGrayscales = (PointGrayscales != null) ? new List<byte>(PointGrayscales) : null;
        clone.GrayscalePowerTable = GrayscalePowerTable != null ? (byte[])GrayscalePowerTable.Clone() : null;
        return clone;
    }

    /// <summary>
    /// Promote an <see cref="AnchorIndices"/> vertex to a corner when it changes segment direction
    /// by more than the supplied turn angle, including turns at the first/last point of closed
    /// polylines.
    /// <para/>
    /// Existing corner labels are preserved; this method only adds sharp anchors. When a closed
    /// path repeats its first point at the end, the first/last turn is evaluated across the ring
    /// seam instead of between the identical duplicate points.
    /// </summary>
    public void PromoteDirectionChangingAnchorsToCorners(double minimumTurnAngleDeg = LaserTrack.ExplicitLineCornerThresholdDeg)
    {
        // With fewer than three points or no anchors, this returns before touching CornerIndices,
        // which stays null if it was null.
        if (Points == null || Points.Count < 3 || AnchorIndices == null || AnchorIndices.Count == 0)
            return;

        // A non-finite angle falls back to the 45° default rather than producing a NaN threshold.
        if (double.IsNaN(minimumTurnAngleDeg) || double.IsInfinity(minimumTurnAngleDeg))
            minimumTurnAngleDeg = ExplicitLineCornerThresholdDeg;

        // Clamped to 0–180, then converted to radians: 45 gives about 0.785. At 180 nothing is
        // promoted, because the turn angle never exceeds π. At 0, any turn above 1e-12 rad is
        // promoted.
        double minimumTurnRad =
            Math.Clamp(minimumTurnAngleDeg, 0.0, 180.0) *
            Math.PI / 180.0;

        // When CornerIndices already exists, additions go into that same set instance, so any
        // other holder of it sees them.
        HashSet<int> promoted = CornerIndices ?? new HashSet<int>();
        int lastPointIndex = Points.Count - 1;
        // A closed ring needs at least four points to carry a repeated end, e.g. A, B, C, A. A
        // squared distance of 1e-18 is a distance of 1e-9.
        bool hasClosureDuplicate = IsClosed &&
                                   Points.Count >= 4 &&
                                   Points[0].SquareDistance(Points[lastPointIndex]) <= 1e-18;

        foreach (int idx in AnchorIndices)
        {
            if (idx > 0 && idx < lastPointIndex)
            {
                // Interior point — full three-point turn test.
                if (TryGetTurnAngle(Points[idx - 1], Points[idx], Points[idx + 1], out double acuteDeg) &&
                    acuteDeg > minimumTurnRad + 1e-12)
                {
                    promoted.Add(idx);
                }
                continue;
            }

            // On an open path, the first and last points have only one segment, so they are never
            // promoted.
            if (!IsClosed)
                continue;

            // Closed-loop endpoint detection:
            //   hasClosureDuplicate: pts[0] == pts[n-1] geometric duplicate.
            //     index 0 or n-1 → turn at vertex via [n-2, 0, 1]; both indices are promoted.
            //   no duplicate:
            //     index 0    → wrap turn at [n-1, 0, 1].
            //     index n-1  → wrap turn at [n-2, n-1, 0].
            if (idx != 0 && idx != lastPointIndex)
                continue;

            TELVIBEX.Occt.Pnt previous, current, next;
            // With a repeated end, both index 0 and the last index use [n-2, 0, 1]. This skips the
            // zero-length segment between the duplicates, which would make TryGetTurnAngle fail.
            if (idx == 0 || (hasClosureDuplicate && idx == lastPointIndex))
            {
                previous = hasClosureDuplicate ? Points[lastPointIndex - 1] : Points[lastPointIndex];
                current = Points[0];
                next = Points[1];
            }
            else // idx == lastPointIndex, no closure duplicate
            {
                previous = Points[lastPointIndex - 1];
                current = Points[lastPointIndex];
                next = Points[0];
            }

            if (!TryGetTurnAngle(previous, current, next, out double turnDeg) ||
                turnDeg <= minimumTurnRad + 1e-12)
                continue;

            promoted.Add(idx);
            if (hasClosureDuplicate)
            {
                // Mirror onto the geometric duplicate so downstream consumers
                // see the corner from either side of the closure seam.
                promoted.Add(0);
                promoted.Add(lastPointIndex);
            }
        }

        // Leaves CornerIndices null when nothing was promoted and no set existed before, rather
        // than storing an empty set.
        if (promoted.Count > 0 || CornerIndices != null)
            CornerIndices = promoted;
    }

    private static bool TryGetTurnAngle(
        TELVIBEX.Occt.Pnt previous,
        TELVIBEX.Occt.Pnt current,
        TELVIBEX.Occt.Pnt next,
        out double angleRadians)
    {
        // A segment shorter than 1e-9 has no usable direction. Coincident neighbours therefore
        // yield no angle, and the anchor is not promoted.
        const double Epsilon = 1e-9;

        angleRadians = 0.0;
        double ax = current.X - previous.X;
        double ay = current.Y - previous.Y;
        double bx = next.X - current.X;
        double by = next.Y - current.Y;
        double ancho = Math.Sqrt(ax * ax + ay * ay);
        double bnorm = Math.Sqrt(bx * bx + by * by);

        if (ancho < Epsilon || bnorm < Epsilon)
            return false;

        double cos = (ax * bx + ay * by) / (ancho * bnorm);
        // Rounding can push cos slightly past ±1, where Math.Acos returns NaN.
        angleRadians = Math.Acos(Math.Clamp(cos, -1.0, 1.0));
        return true;
    }
    /// <summary>
    /// Reverses the physical firing order of this track's own points in place.
    /// Point, grayscale and marking-hint indices are all remapped together so an
    /// anchor, an explicit corner and the corresponding grayscale sample
    /// remain attached to the same geometry.
    /// </summary>
    public void ReversePointOrder()
    {
        if (Points == null || Points.Count <= 1)
            return;

        int pointCount = Points.Count;
        Points.Reverse();

        // A grayscale list whose count differs from Points is left in its original order.
        if (PointGrayscales != null && PointGrayscales.Count == pointCount)
            PointGrayscales.Reverse();

        // Index i maps to n-1-i; with 5 points, 1 becomes 3. Out-of-range indices are dropped.
        // Each set is replaced by a new instance, so other holders of the old set keep the old
        // indices.
        AnchorIndices = RemapForReverse(AnchorIndices, pointCount);
        CornerIndices = RemapForReverse(CornerIndices, pointCount);
    }

    private static HashSet<int>? RemapForReverse(HashSet<int>? source, int pointCount)
    {
        if (source == null)
            return null;

        HashSet<int> remapped = new HashSet<int>();
        foreach (int idx in source)
        {
            if (idx >= 0 && idx < pointCount)
                remapped.Add(pointCount - 1 - idx);
        }
        return remapped;
    }
    #endregion
}
