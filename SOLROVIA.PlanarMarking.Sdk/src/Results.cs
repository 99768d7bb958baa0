/*
 * Defines the result objects returned by workspace operations. Each constructor passes succeeded,
 * error and revision to the PlanarWorkspaceResult base and then stores values specific to its
 * operation. All constructors are internal, so only this assembly creates results, while callers
 * only read them. WorkspaceMutationResult is the one non-sealed class; it adds an entity count,
 * and the entity, ungroup and flatten results build on it. The pen profile results also carry a
 * SettingsRevision alongside the base revision. The diagnostic results are internal types and are
 * not visible outside the assembly.
 */
using System.Collections.ObjectModel;

namespace SOLROVIA.PlanarMarking.Sdk;

public sealed class PlanarWorkspaceInitializationResult : PlanarWorkspaceResult
{
    internal PlanarWorkspaceInitializationResult(bool succeeded, PlanarWorkspaceError error, long revision, bool alreadyInitialized) : base(succeeded, error, revision)
    { AlreadyInitialized = alreadyInitialized; }
    public bool AlreadyInitialized { get; }
}

public sealed class PlanarWorkspaceStatus : PlanarWorkspaceResult
{
    /// <summary>
    /// Initialized, Disposed and EntityCount are stored independently. The constructor does not tie
    /// them together, for example by requiring a zero count when Initialized is false.
    /// </summary>
    internal PlanarWorkspaceStatus(bool succeeded, PlanarWorkspaceError error, long revision, bool initialized, bool disposed, int entityCount) : base(succeeded, error, revision)
    {
        Initialized = initialized;
        Disposed    = disposed;
        EntityCount = entityCount;
    }

    public bool Initialized { get; }
    public bool Disposed    { get; }
    public int  EntityCount { get; }
}

public sealed class PlanarWorkspaceResetResult : PlanarWorkspaceResult
{
    /// <summary>
    /// RemovedEntityCount is stored as given, with no sign or range check.
    /// </summary>
    internal PlanarWorkspaceResetResult(bool succeeded, PlanarWorkspaceError error, long revision, int removedEntityCount) : base(succeeded, error, revision)
    { RemovedEntityCount = removedEntityCount; }
    public int RemovedEntityCount { get; }
}

/// <summary>
/// The only non-sealed result: EntityMutationResult, UngroupResult and FlattenGroupResult derive
/// from it to add their own values to the shared EntityCount.
/// </summary>
public class WorkspaceMutationResult : PlanarWorkspaceResult
{
    internal WorkspaceMutationResult(bool succeeded, PlanarWorkspaceError error, long revision, int entityCount) : base(succeeded, error, revision) { EntityCount = entityCount; }
    public int EntityCount { get; }
}

public sealed class EntityMutationResult : WorkspaceMutationResult
{
    /// <summary>
    /// The id is stored without the IsValid check that the request types apply through RequireId.
    /// </summary>
    internal EntityMutationResult(bool succeeded, PlanarWorkspaceError error, long revision, int entityCount, EntityId id) : base(succeeded, error, revision, entityCount) { Id = id; }
    public EntityId Id { get; }
}

public sealed class TextQueryResult : PlanarWorkspaceResult
{
    /// <summary>
    /// The text is stored without RequireText, so this constructor accepts a value whose IsValid is
    /// false.
    /// </summary>
    internal TextQueryResult(bool succeeded, PlanarWorkspaceError error, long revision, TextContent text) : base(succeeded, error, revision) { Text = text; }
    public TextContent Text { get; }
}

public sealed class CountQueryResult : PlanarWorkspaceResult
{
    internal CountQueryResult(bool succeeded, PlanarWorkspaceError error, long revision, int count) : base(succeeded, error, revision) { Count = count; }
    public int Count { get; }
}

public sealed class NameQueryResult : PlanarWorkspaceResult
{
    internal NameQueryResult(bool succeeded, PlanarWorkspaceError error, long revision, EntityName name) : base(succeeded, error, revision) { Name = name; }
    public EntityName Name { get; }
}

public sealed class BoundsQueryResult : PlanarWorkspaceResult
{
    /// <summary>
    /// The bounds are stored as supplied, and no consistency check is made between them and the
    /// success flag.
    /// </summary>
    internal BoundsQueryResult(bool succeeded, PlanarWorkspaceError error, long revision, EntityBounds bounds) : base(succeeded, error, revision) { Bounds = bounds; }
    public EntityBounds Bounds { get; }
}

public sealed class UngroupResult : WorkspaceMutationResult
{
    /// <summary>
    /// Adds the count of restored entities to the workspace entity count it inherits.
    /// </summary>
    internal UngroupResult(bool succeeded, PlanarWorkspaceError error, long revision, int entityCount, int restoredCount) : base(succeeded, error, revision, entityCount) { RestoredCount = restoredCount; }
    public int RestoredCount { get; }
}

public sealed class FlattenGroupResult : WorkspaceMutationResult
{
    /// <summary>
    /// Keeps two separate counts: leaves put back into the workspace and groups removed. Neither is
    /// derived from the other.
    /// </summary>
    internal FlattenGroupResult(bool succeeded, PlanarWorkspaceError error, long revision, int entityCount, int restoredLeafCount, int removedGroupCount) : base(succeeded, error, revision, entityCount)
    {
        RestoredLeafCount = restoredLeafCount;
        RemovedGroupCount = removedGroupCount;
    }
    public int RestoredLeafCount { get; }
    public int RemovedGroupCount { get; }
}

/// <summary>
/// A readonly struct with an internal constructor, so callers outside the assembly can get
/// non-default entries only from results. default(TimingPlanEntry) has zero numbers and default id
/// and name values.
/// </summary>
public readonly struct TimingPlanEntry
{
    internal TimingPlanEntry(int sequenceIndex, EntityId id, EntityName name, int durationMilliseconds, long startMilliseconds, long endMilliseconds)
    {
        SequenceIndex        = sequenceIndex;
        Id            = id;
        Name          = name;
        DurationMilliseconds = durationMilliseconds;
        StartMilliseconds     = startMilliseconds;
        EndMilliseconds       = endMilliseconds;
    }

    public int         SequenceIndex        { get; }
    public EntityId    Id            { get; }
    public EntityName  Name          { get; }
    /// <summary>
    /// Start and end are long, while a single duration is int. Many int durations added together
    /// can exceed the int range, but they still fit a long offset.
    /// </summary>
    public int         DurationMilliseconds { get; }
    public long        StartMilliseconds     { get; }
    public long        EndMilliseconds       { get; }
}

public sealed class TimingPlanResult : PlanarWorkspaceResult
{
    private readonly ReadOnlyCollection<TimingPlanEntry> _entries;

    internal TimingPlanResult(bool succeeded, PlanarWorkspaceError error, long revision, TimingPlanEntry[] entries, long totalDurationMilliseconds) : base(succeeded, error, revision)
    {
        // Array.AsReadOnly wraps the given array without copying it and throws
        // ArgumentNullException when the array is null. The creating code must therefore not
        // change the array after handing it over.
        _entries = Array.AsReadOnly(entries);
        TotalDurationMilliseconds = totalDurationMilliseconds;
    }

    public IReadOnlyList<TimingPlanEntry> Entries
    {
        get => _entries;
    }
    /// <summary>
    /// The total is stored as passed; the constructor does not compute it from the entries.
    /// </summary>
    public long TotalDurationMilliseconds { get; }
}

public sealed class FillProfileResult : PlanarWorkspaceResult
{
    internal FillProfileResult(bool succeeded, PlanarWorkspaceError error, long revision, FillProfile settings) : base(succeeded, error, revision) { Settings = settings; }
    public FillProfile Settings { get; }
}

public sealed class FillSnapshotResult : PlanarWorkspaceResult
{
    /// <summary>
    /// Exists and Settings are stored independently, so a caller should read Exists before relying
    /// on Settings.
    /// </summary>
    internal FillSnapshotResult(bool succeeded, PlanarWorkspaceError error, long revision, FillProfile settings, bool exists) : base(succeeded, error, revision)
    {
        Settings = settings;
        Exists = exists;
    }
    public FillProfile Settings { get; }
    public bool        Exists   { get; }
}

public sealed class BasicPenProfileResult : PlanarWorkspaceResult
{
    internal BasicPenProfileResult(bool succeeded, PlanarWorkspaceError error, long revision, BasicPenProfile settings) : base(succeeded, error, revision) { Settings = settings; }
    public BasicPenProfile Settings { get; }
}

public sealed class ExtendedPenProfileResult : PlanarWorkspaceResult
{
    internal ExtendedPenProfileResult(bool succeeded, PlanarWorkspaceError error, long revision, ExtendedPenProfile settings) : base(succeeded, error, revision) { Settings = settings; }
    public ExtendedPenProfile Settings { get; }
}

public sealed class CompletePenProfileResult : PlanarWorkspaceResult
{
    /// <summary>
    /// Combines both profile halves and the disabled flag into one result. SettingsRevision is a
    /// second counter, stored beside the base revision.
    /// </summary>
    internal CompletePenProfileResult(bool succeeded, PlanarWorkspaceError error, long revision, BasicPenProfile basic, ExtendedPenProfile extended, bool disabled, long settingsRevision) : base(succeeded, error, revision)
    {
        Basic = basic;
        Extended = extended;
        Disabled = disabled;
        SettingsRevision = settingsRevision;
    }
    public BasicPenProfile    Basic            { get; }
    public ExtendedPenProfile Extended         { get; }
    public bool               Disabled         { get; }
    public long               SettingsRevision { get; }
}

public sealed class PenProfileMutationResult : PlanarWorkspaceResult
{
    /// <summary>
    /// Echoes the affected pen index together with the settings revision recorded for the change.
    /// </summary>
    internal PenProfileMutationResult(bool succeeded, PlanarWorkspaceError error, long revision, PenProfileIndex index, long settingsRevision) : base(succeeded, error, revision) { Index = index; SettingsRevision = settingsRevision; }
    public PenProfileIndex Index            { get; }
    public long            SettingsRevision { get; }
}

public sealed class PenProfileNameResult : PlanarWorkspaceResult
{
    /// <summary>
    /// The name is stored without the RequestRules.RequireProfileName check.
    /// </summary>
    internal PenProfileNameResult(bool succeeded, PlanarWorkspaceError error, long revision, PenProfileIndex index, PenProfileName name, long settingsRevision) : base(succeeded, error, revision) { Index = index; Name = name; SettingsRevision = settingsRevision; }
    public PenProfileIndex Index            { get; }
    public PenProfileName  Name             { get; }
    public long            SettingsRevision { get; }
}

public sealed class TextSequenceResult : PlanarWorkspaceResult
{
    /// <summary>
    /// Pairs a long value with a text value for one entity. The two are stored as given, without
    /// any check between them.
    /// </summary>
    internal TextSequenceResult(bool succeeded, PlanarWorkspaceError error, long revision, EntityId id, long value, TextContent text) : base(succeeded, error, revision) { Id = id; Value = value; Text = text; }
    public EntityId    Id    { get; }
    public long        Value { get; }
    public TextContent Text  { get; }
}

public sealed class PenDisabledResult : PlanarWorkspaceResult
{
    /// <summary>
    /// Returns the pen index with its disabled state, mirroring the two fields of
    /// SetPenDisabledRequest.
    /// </summary>
    internal PenDisabledResult(bool succeeded, PlanarWorkspaceError error, long revision, PenProfileIndex index, bool disabled) : base(succeeded, error, revision)
    {
        Index = index;
        Disabled = disabled;
    }
    public PenProfileIndex Index    { get; }
    public bool            Disabled { get; }
}

public sealed class EntityPenProfileResult : PlanarWorkspaceResult
{
    /// <summary>
    /// Pairs an entity id with a pen profile index, each stored unchecked.
    /// </summary>
    internal EntityPenProfileResult(bool succeeded, PlanarWorkspaceError error, long revision, EntityId id, PenProfileIndex index) : base(succeeded, error, revision) { Id = id; Index = index; }
    public EntityId        Id    { get; }
    public PenProfileIndex Index { get; }
}

internal sealed class ActivityDiagnosticResult : PlanarWorkspaceResult
{
    /// <summary>
    /// This class and the other diagnostic results below are internal, so their public properties
    /// can be read only inside this assembly.
    /// </summary>
    internal ActivityDiagnosticResult(bool succeeded, PlanarWorkspaceError error, long revision, bool active) : base(succeeded, error, revision) { Active = active; }
    public bool Active { get; }
}

internal sealed class ScalarDiagnosticResult : PlanarWorkspaceResult
{
    internal ScalarDiagnosticResult(bool succeeded, PlanarWorkspaceError error, long revision, double value) : base(succeeded, error, revision) { Value = value; }
    public double Value { get; }
}

internal sealed class PositionDiagnosticResult : PlanarWorkspaceResult
{
    /// <summary>
    /// Carries a single Point2, stored as given.
    /// </summary>
    internal PositionDiagnosticResult(bool succeeded, PlanarWorkspaceError error, long revision, Point2 position) : base(succeeded, error, revision) { Position = position; }
    public Point2 Position { get; }
}

internal sealed class WordDiagnosticResult : PlanarWorkspaceResult
{
    /// <summary>
    /// The value is a ushort, so it lies in 0–65535 by type alone.
    /// </summary>
    internal WordDiagnosticResult(bool succeeded, PlanarWorkspaceError error, long revision, ushort value) : base(succeeded, error, revision) { Value = value; }
    public ushort Value { get; }
}

internal sealed class AxisCoordinateDiagnosticResult : PlanarWorkspaceResult
{
    /// <summary>
    /// Holds an axis coordinate as a double, while AxisPulseDiagnosticResult holds the same kind of
    /// axis pairing as an int.
    /// </summary>
    internal AxisCoordinateDiagnosticResult(bool succeeded, PlanarWorkspaceError error, long revision, AxisId axis, double value) : base(succeeded, error, revision)
    {
        Axis = axis;
        Value = value;
    }
    public AxisId Axis  { get; }
    public double Value { get; }
}

internal sealed class AxisPulseDiagnosticResult : PlanarWorkspaceResult
{
    /// <summary>
    /// The value is an int count rather than a double coordinate, and neither the axis nor the
    /// value is checked.
    /// </summary>
    internal AxisPulseDiagnosticResult(bool succeeded, PlanarWorkspaceError error, long revision, AxisId axis, int value) : base(succeeded, error, revision)
    {
        Axis = axis;
        Value = value;
    }
    public AxisId Axis  { get; }
    public int    Value { get; }
}
