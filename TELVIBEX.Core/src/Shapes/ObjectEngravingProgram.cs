/*
 * Defines the settings for repeating objects in a matrix or ring, and a way to find an object
 * again after an edit by stored identities. It also defines engraving programs as ordered lists of
 * stages. Each stage has a fixed id, parameters set to one pass, and a repeat count. A program is
 * either the shared Legacy value with no stages, or holds between 1 and MaxStages slots. Only the
 * first ActiveStageCount slots are active; later slots are kept. Every change returns a new
 * program and goes back through the validating constructor, and programs round-trip through
 * versioned JSON.
 */
using System;
using System.Linq;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Core.Shapes;

/// <summary>
/// Groups the matrix, custom-coordinate and ring layout settings; the defaults describe a
/// one-by-one matrix with spacing 10 and a ring of one object starting at 90 degrees.
/// </summary>
internal sealed record ObjectArrayValues
{
    internal ObjectArrayKind Kind { get; init; }
    internal int MatrixColumns { get; init; } = 1;
    internal int MatrixRows { get; init; } = 1;
    internal double MatrixColumnSpacing { get; init; } = 10;
    internal double MatrixRowSpacing { get; init; } = 10;
    internal MatrixCopyOrder MatrixCopyOrder { get; init; }
    internal bool MatrixBidirectionalOrder { get; init; } = true;
    internal bool MatrixUseShapeSpacing { get; init; }
    internal double MatrixColumnSpacingInput { get; init; } = 10;
    internal double MatrixRowSpacingInput { get; init; } = 10;
    internal bool MatrixProtectSerialText { get; init; }
    internal string CustomCoordinates { get; init; } = "";
    internal string CustomFilePath { get; init; } = "";
    internal bool ReloadCustomFileOnOpen { get; init; }
    internal double RingRadius { get; init; } = 10;
    internal int RingTotalCount { get; init; } = 1;
    internal double RingStartAngle { get; init; } = 90;
    internal double RingObjectAngle { get; init; } = 30;
    internal bool RingEvenDistribution { get; init; }
    internal bool RingRotateObjects { get; init; } = true;
    internal bool RingCounterClockwise { get; init; } = true;
    internal bool RingProtectSerialText { get; init; }
}

/// <summary>
/// Captures the source of an object-property edit by its shape and body identities.
/// This value never retains a shape, body, model, visual, command, dialog or undo object.
/// </summary>
internal readonly record struct ObjectEditSourceIdentity(
    Guid Shape,
    Guid Body,
    bool ArrayRole)
{
    /// <summary>
    /// The source must have a Body, because its Guid is read directly.
    /// </summary>
    internal static ObjectEditSourceIdentity Capture(Shape source)
        => new(source.Guid, source.Body.Guid, ObjectArrayEditing.IsArray(source));

    /// <summary>
    /// Returns the captured shape if it still exists, still has the same body and still uses this
    /// exact config. For an array source it falls back to the body's current shape, which may be a
    /// different instance from the one captured. Otherwise it throws rather than editing the wrong
    /// object.
    /// </summary>
    internal Shape Resolve(Model owner, EngravingConfig config)
    {
        if (owner.FindInstance(Shape) is Shape editable &&
            editable.Body?.Guid == Body &&
            editable is IEngravable engravable &&
            engravable.Engraving == config)
        {
            return editable;
        }
        // The body must be found, contained in this owner and point back to it, so a body left
        // over in another model is not picked.
        if (ArrayRole &&
            owner.FindInstance(Body) is Body body &&
            owner.Contains(body) &&
            body.Model == owner &&
            body.Shape is IEngravable arrayShape &&
            arrayShape.Engraving == config)
        {
            return body.Shape;
        }
        throw new InvalidOperationException(
            "The captured object-property source identity is unavailable.");
    }
}

public sealed record ObjectEngravingStage
{
    private readonly System.Guid _StageId;
    private readonly ObjectEngravingValues _Parameters;
    private readonly int _RepeatCount;

    public System.Guid StageId => _StageId;

    public ObjectEngravingValues Parameters => _Parameters;

    public int RepeatCount => _RepeatCount;

    /// <summary>
    /// Stages compare by their id, normalized parameters and repeat count. Because every instance
    /// passes through this constructor, two stages built from parameters that differ only in pass
    /// counts compare equal.
    /// </summary>
    public ObjectEngravingStage(
        System.Guid stageId,
        ObjectEngravingValues parameters,
        int repeatCount)
    {
        if (stageId == System.Guid.Empty)
        {
            throw new System.ArgumentException(
                $"A stage must have a persistent identity.",
                nameof(stageId));
        }
        // A count of zero is accepted; only negative values are rejected.
        if (repeatCount < 0)
        {
            throw new System.ArgumentOutOfRangeException(
                nameof(repeatCount));
        }
        _StageId = stageId;

        // A stage always runs as one logical pass; repetition is held by RepeatCount.
        var canonical = parameters with { Passes = 1 };
        canonical.CarvingsPasses = 1;
        // Clearing both override flags keeps the stored values from claiming a pass override that
        // the stage no longer carries.
        canonical.Overrides &= ~(ObjectProcessField.Passes | ObjectProcessField.CarvingsPasses);
        _Parameters = canonical;
        _RepeatCount = repeatCount;
    }

    /// <summary>
    /// Rebuilds through the constructor so the new parameters are normalized again and the stage
    /// keeps its id.
    /// </summary>
    public ObjectEngravingStage WithParameters(
        ObjectEngravingValues parameters)
        => new(StageId, parameters, RepeatCount);

    public ObjectEngravingStage WithRepeatCount(int repeatCount)
        => new(StageId, Parameters, repeatCount);
}

[TELVIBEX.Common.Serialization.SerializeType]
public sealed class ObjectEngravingProgram : System.IEquatable<ObjectEngravingProgram>
{
    public const int CurrentVersion = 1;
    public const int MaxStages = 3000;

    private readonly System.Collections.ObjectModel.ReadOnlyCollection<ObjectEngravingStage> _Stages;

    /// <summary>
    /// A program with no active stages can only be the private no-argument instance, because the
    /// other constructor requires at least one.
    /// </summary>
    public bool IsLegacy => ActiveStageCount == 0;

    public int ActiveStageCount { get; }

    public System.Collections.Generic.IReadOnlyList<ObjectEngravingStage> Stages => _Stages;

    private ObjectEngravingProgram()
    {
        ActiveStageCount = 0;
        _Stages = System.Array.AsReadOnly(Array.Empty<ObjectEngravingStage>());
    }

    /// <summary>
    /// Slots after activeStageCount stay stored as inactive authored stages, so lowering and
    /// raising the count does not lose them.
    /// </summary>
    private ObjectEngravingProgram(int activeStageCount, ObjectEngravingStage[] stages)
    {
        if (activeStageCount < 1 || activeStageCount > MaxStages)
            throw new System.ArgumentOutOfRangeException(nameof(activeStageCount));
        if (stages.Length < activeStageCount ||
            stages.Length > MaxStages ||
            stages.Any(stage => stage == null) ||
            stages.Select(stage => stage.StageId).Distinct().Count() != stages.Length)
            throw new System.ArgumentException(
                $"The program requires between {activeStageCount} and {MaxStages} distinct authored slots.",
                nameof(stages));

        ActiveStageCount = activeStageCount;
        // Cloning stops a caller who still holds the array from changing the program's slots.
        _Stages = System.Array.AsReadOnly((ObjectEngravingStage[])stages.Clone());
    }

    public static ObjectEngravingProgram Create(
        int activeStageCount,
        System.Collections.Generic.IEnumerable<ObjectEngravingStage> stages)
        => new(
            activeStageCount,
            (stages ?? throw new System.ArgumentNullException(nameof(stages)))
                .Take(MaxStages + 1)
                .ToArray());

    public static ObjectEngravingProgram CreateSingle(
        ObjectEngravingValues parameters,
        int repeatCount)
        => Create(1, new[] { new ObjectEngravingStage(System.Guid.NewGuid(), parameters, repeatCount) });

    public static ObjectEngravingProgram Legacy { get; } = new();

    /// <summary>
    /// The legacy pass count becomes the repeat count. For example, CarvingsPasses 4 becomes one
    /// stage repeated 4 times, and the constructor sets that stage's CarvingsPasses to 1.
    /// </summary>
    public static ObjectEngravingProgram ImportSingle(ObjectEngravingValues legacyValues)
        => CreateSingle(legacyValues, legacyValues.CarvingsPasses);

    public ObjectEngravingProgram WithStage(
        int index,
        ObjectEngravingStage stage)
    {
        // Any stored slot, active or not, can be replaced. A stage whose id duplicates another
        // slot makes Create throw.
        if (index < 0 || index >= _Stages.Count)
            throw new System.ArgumentOutOfRangeException(nameof(index));

        var next = _Stages.ToArray();
        next[index] = stage ?? throw new System.ArgumentNullException(nameof(stage));
        return Create(ActiveStageCount, next);
    }

    public ObjectEngravingProgram WithActiveStageCount(
        int count,
        int templateStageIndex = 0)
    {
        // Legacy has no slot to use as a template, so it must first go through ImportSingle.
        if (IsLegacy)
            throw new System.InvalidOperationException(
                "Import the legacy values explicitly before enabling stages.");
        if (count < 1 || count > MaxStages)
            throw new System.ArgumentOutOfRangeException(nameof(count));
        if (templateStageIndex < 0 || templateStageIndex >= _Stages.Count)
            throw new System.ArgumentOutOfRangeException(nameof(templateStageIndex));

        var stages = _Stages.ToList();
        var template = stages[templateStageIndex];
        // Growing appends copies of the template with new ids. Shrinking keeps every slot and only
        // lowers the active count. For example, 3 slots with count 1 still hold 3 slots, and 2
        // slots with count 4 add two copies of the template.
        while (stages.Count < count)
            stages.Add(new(System.Guid.NewGuid(), template.Parameters, template.RepeatCount));
        return Create(count, stages);
    }

    /// <summary>
    /// Two programs are equal when they have the same active count and equal stages in the same
    /// slot order, inactive slots included.
    /// </summary>
    public bool Equals(ObjectEngravingProgram other)
        => ReferenceEquals(this, other) ||
            (other != null &&
                ActiveStageCount == other.ActiveStageCount &&
                _Stages.SequenceEqual(other._Stages));

    public override bool Equals(object obj)
        => obj is ObjectEngravingProgram program && Equals(program);

    /// <summary>
    /// Hashes the same parts that Equals compares, in slot order.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new System.HashCode();
        hash.Add(ActiveStageCount);
        foreach (var stage in _Stages)
            hash.Add(stage);
        return hash.ToHashCode();
    }

    internal string ToStorageString()
    {
        var storage = new Storage
        {
            Version = CurrentVersion,
            ActiveStageCount = ActiveStageCount,
            Stages = _Stages
                .Select(stage => new StoredStage
                {
                    StageId = stage.StageId,
                    Parameters = stage.Parameters,
                    RepeatCount = stage.RepeatCount
                })
                .ToArray()
        };
        // Legacy is written as version 1 with zero active stages and an empty array, which
        // FromStorageString maps back to the shared Legacy instance.
        return System.Text.Json.JsonSerializer.Serialize(storage, StorageOptions);
    }

    internal static ObjectEngravingProgram FromStorageString(string value)
    {
        var storage = System.Text.Json.JsonSerializer.Deserialize<Storage>(value, StorageOptions)
            ?? throw new System.IO.InvalidDataException("The engraving program is missing.");
        if (storage.Version != CurrentVersion || storage.Stages == null)
            throw new System.IO.InvalidDataException(
                "Unsupported engraving program version or slots.");
        // Any other zero count with stored stages falls through to Create, which rejects it.
        if (storage.ActiveStageCount == 0 && storage.Stages.Length == 0)
            return Legacy;
        try
        {
            return Create(
                storage.ActiveStageCount,
                storage.Stages.Select(stage =>
                    stage == null
                        ? null
                        : new ObjectEngravingStage(
                            stage.StageId,
                            stage.Parameters,
                            stage.RepeatCount)));
        }
        catch (ArgumentException ex)
        {
            throw new System.IO.InvalidDataException(
                "Invalid engraving program.", ex);
        }
    }

    /// <summary>
    /// Lets NaN and infinite parameter values be written and read as named literals instead of
    /// making serialization fail.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions StorageOptions =
        new()
        {
            NumberHandling =
                System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals
        };

    /// <summary>
    /// These are plain settable types for System.Text.Json, kept separate from the immutable public
    /// types.
    /// </summary>
    private sealed class Storage
    {
        public int Version { get; set; }
        public int ActiveStageCount { get; set; }
        public StoredStage[] Stages { get; set; }
    }

    private sealed class StoredStage
    {
        public Guid StageId { get; set; }
        public ObjectEngravingValues Parameters { get; set; }
        public int RepeatCount { get; set; }
    }
}
