namespace SOLROVIA.PlanarMarking.Sdk;

/// <summary>Parameters describing an exact rectangular array.</summary>
public sealed class RectangularArrayRequest
{
    /// <summary>Initializes a validated rectangular array request.</summary>
    public RectangularArrayRequest(EntityId sourceId, int rows, int columns, double columnSpacing, double rowSpacing, string namePrefix)
    {
        // A default EntityId wraps Guid.Empty and reports IsValid false, so this also rejects an
        // uninitialized id, not only a bad one.
        if (!sourceId.IsValid) throw new ArgumentException("A valid source entity id is required.", nameof(sourceId));
        if (rows is < 1 or > 256) throw new ArgumentOutOfRangeException(nameof(rows));
        if (columns is < 1 or > 256) throw new ArgumentOutOfRangeException(nameof(columns));
        // The product is taken as long. Each count can pass its own 256 limit while the grid still
        // fails here: 200 rows by 60 columns gives 12000 cells and is rejected.
        if ((long)rows * columns > 10000) throw new ArgumentOutOfRangeException(nameof(columns), "An array may contain at most 10000 cells.");

        // Spacing uses the coordinate domain, so zero and negative spacings down to -1,000,000 are
        // accepted.
        NumericRules.RequireCoordinate(columnSpacing, nameof(columnSpacing));
        NumericRules.RequireCoordinate(rowSpacing, nameof(rowSpacing));
        // The name object is discarded. The prefix must simply pass the entity-name rules:
        // non-empty, at most 128 scalars, no edge whitespace.
        _ = new EntityName(namePrefix);

        SourceId = sourceId;
        Rows = rows;
        Columns = columns;
        ColumnSpacing = columnSpacing;
        RowSpacing = rowSpacing;
        NamePrefix = namePrefix;
    }

    /// <summary>Gets the source entity.</summary>
    public EntityId SourceId { get; }

    /// <summary>Gets the row count.</summary>
    public int Rows { get; }

    /// <summary>Gets the column count.</summary>
    public int Columns { get; }

    /// <summary>Gets the column spacing in millimeters.</summary>
    public double ColumnSpacing { get; }

    /// <summary>Gets the row spacing in millimeters.</summary>
    public double RowSpacing { get; }

    /// <summary>Gets the child naming prefix.</summary>
    public string NamePrefix { get; }
}

/// <summary>Parameters describing an exact circular array.</summary>
public sealed class CircularArrayRequest
{
    /// <summary>Initializes a validated circular array request.</summary>
    public CircularArrayRequest(EntityId sourceId, Point2 center, int count, double sweepDegrees, bool rotateItems, string namePrefix)
    {
        if (!sourceId.IsValid) throw new ArgumentException("A valid source entity id is required.", nameof(sourceId));
        // The count is capped at 10000, the same as the rectangular cell limit.
        if (count is < 1 or > 10000) throw new ArgumentOutOfRangeException(nameof(count));
        // The sweep may be negative and may exceed one turn, up to 1000 full turns either way.
        NumericRules.RequireRange(sweepDegrees, -360000, 360000, nameof(sweepDegrees));
        _ = new EntityName(namePrefix);

        SourceId = sourceId;
        Center = center;
        Count = count;
        SweepDegrees = sweepDegrees;
        RotateItems = rotateItems;
        NamePrefix = namePrefix;
    }

    /// <summary>Gets the source entity.</summary>
    public EntityId SourceId { get; }

    /// <summary>Gets the rotation center.</summary>
    public Point2 Center { get; }

    /// <summary>Gets the item count.</summary>
    public int Count { get; }

    /// <summary>Gets the sweep in degrees.</summary>
    public double SweepDegrees { get; }

    /// <summary>Gets whether items are individually rotated.</summary>
    public bool RotateItems { get; }

    /// <summary>Gets the naming prefix.</summary>
    public string NamePrefix { get; }
}

/// <summary>Result of a successful array creation.</summary>
public sealed class PlanarArrayResult : PlanarWorkspaceResult
{
    /// <summary>
    /// The ids are copied into a new array, so later changes to the caller's list do not show
    /// through EntityIds.
    /// </summary>
    internal PlanarArrayResult(bool succeeded, PlanarWorkspaceError error, long revision, IReadOnlyList<EntityId> entityIds)
        : base(succeeded, error, revision) => EntityIds = new System.Collections.ObjectModel.ReadOnlyCollection<EntityId>([.. entityIds]);

    /// <summary>Gets the created child ids in deterministic order.</summary>
    public IReadOnlyList<EntityId> EntityIds { get; }
}
