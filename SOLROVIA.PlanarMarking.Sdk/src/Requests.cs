/*
 * Defines immutable request objects that check their arguments in the constructor and throw before
 * any property is set, so a constructed request already meets the rules written in its
 * constructor. Identifier, name and text checks go through RequestRules, whose methods throw
 * ArgumentException when a value's IsValid is false; numeric limits go through NumericRules. Point
 * and member lists are copied into private arrays and exposed through read-only wrappers, so later
 * changes to the caller's list do not reach the request. Settings objects such as FillProfile and
 * the pen profiles check their own values, and the requests that carry them check only that the
 * reference is not null.
 */
using System.Collections.ObjectModel;

namespace SOLROVIA.PlanarMarking.Sdk;

public sealed class AddPointSetRequest
{
    /// <summary>
    /// Holds a private copy of the caller's points, so the request keeps the values it was built
    /// with.
    /// </summary>
    private readonly ReadOnlyCollection<Point2> _points;

    public AddPointSetRequest(EntityName name, IReadOnlyList<Point2> points, PenProfileIndex pen)
    {
        RequestRules.RequireName(name);
        // Requires between 1 and 4096 points and copies them. A null list throws
        // ArgumentNullException named points, and an empty list throws
        // ArgumentOutOfRangeException.
        _points = RequestRules.CopyPoints(points, 1, nameof(points));
        Name = name;
        Pen = pen;
    }

    public EntityName Name  { get; }
    public IReadOnlyList<Point2> Points
    {
        get => _points;
    }
    public PenProfileIndex Pen { get; }
}

public sealed class AddTimedPauseRequest
{
    public AddTimedPauseRequest(EntityName name, int durationMilliseconds)
    {
        RequestRules.RequireName(name);
        // Both ends are inclusive: 0 and 89478 pass, while -1 or 89479 throw.
        if (durationMilliseconds is < 0 or > 89478) throw new ArgumentOutOfRangeException(nameof(durationMilliseconds));
        Name = name;
        DurationMilliseconds = durationMilliseconds;
    }

    public EntityName Name { get; }
    public int DurationMilliseconds { get; }
}

public sealed class UpdateTextRequest
{
    public UpdateTextRequest(EntityId id, TextContent text)
    {
        RequestRules.RequireId(id);
        RequestRules.RequireText(text);
        Id  = id;
        Text = text;
    }

    public EntityId Id  { get; }
    public TextContent Text { get; }
}

public sealed class RenameByIndexRequest
{
    public RenameByIndexRequest(int index, EntityName name)
    {
        // Only the lower bound is checked here. An index past the current entity count is not
        // rejected by this constructor.
        if (index < 0) throw new ArgumentOutOfRangeException(nameof(index));
        RequestRules.RequireName(name);
        Index = index;
        Name  = name;
    }

    public int Index { get; }
    public EntityName Name  { get; }
}

public sealed class RenameEntityRequest
{
    public RenameEntityRequest(EntityId id, EntityName name)
    {
        RequestRules.RequireId(id);
        RequestRules.RequireName(name);
        Id  = id;
        Name = name;
    }

    public EntityId Id  { get; }
    public EntityName Name { get; }
}

public sealed class CopyEntityRequest
{
    public CopyEntityRequest(EntityId id, EntityName name)
    {
        RequestRules.RequireId(id);
        RequestRules.RequireName(name);
        Id  = id;
        Name = name;
    }

    public EntityId Id  { get; }
    public EntityName Name { get; }
}

public sealed class MoveEntityRequest
{
    public MoveEntityRequest(EntityId id, double deltaX, double deltaY)
    {
        RequestRules.RequireId(id);
        // Each delta is checked on its own by the shared coordinate rule, and the constructor
        // throws before any field is stored.
        NumericRules.RequireCoordinate(deltaX, nameof(deltaX));
        NumericRules.RequireCoordinate(deltaY, nameof(deltaY));
        Id = id;
        DeltaX = deltaX;
        DeltaY = deltaY;
    }

    public EntityId Id { get; }
    public double DeltaX { get; }
    public double DeltaY { get; }
}

public sealed class RotateEntityRequest
{
    public RotateEntityRequest(EntityId id, Point2 center, double degrees)
    {
        RequestRules.RequireId(id);
        // The angle must lie within RequireRange's bounds of -360000 and 360000. The center point
        // is stored as given, without a check.
        NumericRules.RequireRange(degrees, -360000d, 360000d, nameof(degrees));
        Id = id;
        Center = center;
        Degrees = degrees;
    }

    public EntityId Id { get; }
    public Point2 Center { get; }
    public double Degrees { get; }
}

public sealed class ScaleEntityRequest
{
    public ScaleEntityRequest(EntityId id, Point2 center, double scaleX, double scaleY)
    {
        RequestRules.RequireId(id);
        // Each axis is bounded separately, with 0.000001 as the lower bound and 1000 as the upper
        // bound. Zero and negative factors fall below the lower bound.
        NumericRules.RequireRange(scaleX, 0.000001d, 1000d, nameof(scaleX));
        NumericRules.RequireRange(scaleY, 0.000001d, 1000d, nameof(scaleY));
        Id = id;
        Center = center;
        ScaleX = scaleX;
        ScaleY = scaleY;
    }

    public EntityId Id { get; }
    public Point2 Center { get; }
    public double ScaleX { get; }
    public double ScaleY { get; }
}

public sealed class MirrorEntityRequest
{
    public MirrorEntityRequest(EntityId id, MirrorDirection direction, double coordinate)
    {
        RequestRules.RequireId(id);
        // The generic Enum.IsDefined rejects any integer cast to MirrorDirection that is not a
        // declared member, for example (MirrorDirection)99.
        if (!Enum.IsDefined(direction)) throw new ArgumentOutOfRangeException(nameof(direction));
        NumericRules.RequireCoordinate(coordinate, nameof(coordinate));
        Id = id;
        Direction = direction;
        Coordinate = coordinate;
    }

    public EntityId Id { get; }
    public MirrorDirection Direction { get; }
    public double Coordinate { get; }
}

public sealed class ReorderEntityRequest
{
    public ReorderEntityRequest(EntityId id, EntityId anchor)
    {
        RequestRules.RequireId(id);
        RequestRules.RequireId(anchor);
        // Both identifiers must already be valid, and the equality test uses EntityId.Equals.
        // Passing the same id twice throws with the parameter name anchor.
        if (id.Equals(anchor)) throw new ArgumentException("The two identifiers must be different.", nameof(anchor));
        Id = id;
        Anchor = anchor;
    }

    public EntityId Id { get; }
    public EntityId Anchor { get; }
}

public sealed class GroupPairRequest
{
    public GroupPairRequest(EntityId first, EntityId second, EntityName name)
    {
        RequestRules.RequireId(first);
        RequestRules.RequireId(second);
        // The two members must differ according to EntityId.Equals. The name is checked only after
        // the pair passes.
        if (first.Equals(second)) throw new ArgumentException("The two identifiers must be different.", nameof(second));
        RequestRules.RequireName(name);
        First = first;
        Second = second;
        Name = name;
    }

    public EntityId    First { get; }
    public EntityId    Second { get; }
    public EntityName  Name { get; }
}

public sealed class GroupRequest
{
    private readonly ReadOnlyCollection<EntityId> _members;

    public GroupRequest(IReadOnlyList<EntityId> members, EntityName name)
    {
        ArgumentNullException.ThrowIfNull(members);
        // Accepts 2 to 64 members, both limits included. A null list throws before the count is
        // read.
        if (members.Count is < 2 or > 64) throw new ArgumentOutOfRangeException(nameof(members));
        var owned = new EntityId[members.Count];
        // Duplicates are found through EntityId's Equals and GetHashCode. For [A, B, A], index 2
        // fails HashSet.Add and the constructor throws. The order of the caller's list is kept in
        // the copy.
        var seen  = new HashSet<EntityId>();
        for (var index = 0; index < members.Count; index++)
        {
            RequestRules.RequireId(members[index]);
            if (!seen.Add(members[index])) throw new ArgumentException("Member identifiers must be unique.", nameof(members));
            owned[index] = members[index];
        }
        // The name is checked after the member loop, so a bad member list is reported before a bad
        // name.
        RequestRules.RequireName(name);
        _members = Array.AsReadOnly(owned);
        Name = name;
    }

    public IReadOnlyList<EntityId> Members
    {
        get => _members;
    }
    public EntityName Name { get; }
}

public sealed class FillProfile
{
    public FillProfile(double spacing, double degrees, bool crossFill)
    {
        // Spacing has a positive lower bound of 0.000001 and an upper bound of 1000000. The angle
        // uses the same -360000 to 360000 bounds as RotateEntityRequest, and CrossFill accepts
        // either value.
        NumericRules.RequireRange(spacing, 0.000001d, 1000000d, nameof(spacing));
        NumericRules.RequireRange(degrees, -360000d, 360000d, nameof(degrees));
        Spacing = spacing;
        Degrees = degrees;
        CrossFill = crossFill;
    }

    public double Spacing { get; }
    public double Degrees { get; }
    public bool CrossFill { get; }
}

public sealed class SetEntityFillProfileRequest
{
    public SetEntityFillProfileRequest(EntityId id, FillProfile settings)
    {
        RequestRules.RequireId(id);
        // FillProfile checked its own values when it was built and exposes only getters, so the
        // reference is stored as it is.
        ArgumentNullException.ThrowIfNull(settings);
        Id = id;
        Settings = settings;
    }

    public EntityId Id { get; }
    public FillProfile Settings { get; }
}

public sealed class BasicPenProfile
{
    public BasicPenProfile(double strengthPercent, double nominalRate, double pulseRate)
    {
        // Strength is bounded to 0–100. Both rates share the bounds 0–1000000, so zero is passed
        // to RequireRange as the lower bound.
        NumericRules.RequireRange(strengthPercent, 0d, 100d, nameof(strengthPercent));
        NumericRules.RequireRange(nominalRate, 0d, 1000000d, nameof(nominalRate));
        NumericRules.RequireRange(pulseRate, 0d, 1000000d, nameof(pulseRate));
        StrengthPercent = strengthPercent;
        NominalRate = nominalRate;
        PulseRate = pulseRate;
    }

    public double StrengthPercent { get; }
    public double NominalRate { get; }
    public double PulseRate { get; }
}

public sealed class ExtendedPenProfile
{
    public ExtendedPenProfile(double startPause, double endPause, double cornerPause, int patternSlot)
    {
        NumericRules.RequireRange(startPause, 0d, 60000d, nameof(startPause));
        NumericRules.RequireRange(endPause, 0d, 60000d, nameof(endPause));
        NumericRules.RequireRange(cornerPause, 0d, 60000d, nameof(cornerPause));
        // The slot must fit in 0–65535, the range of an unsigned 16-bit value. The three pauses
        // are each bounded to 0–60000.
        if (patternSlot is < 0 or > 65535) throw new ArgumentOutOfRangeException(nameof(patternSlot));
        StartPause = startPause;
        EndPause = endPause;
        CornerPause = cornerPause;
        PatternSlot = patternSlot;
    }

    public double StartPause { get; }
    public double EndPause { get; }
    public double CornerPause { get; }
    public int PatternSlot { get; }
}

public sealed class SetBasicPenProfileRequest
{
    public SetBasicPenProfileRequest(PenProfileIndex index, BasicPenProfile settings)
    {
        // The pen index is stored without a range check here. Only a null settings object is
        // rejected.
        ArgumentNullException.ThrowIfNull(settings);
        Index = index;
        Settings = settings;
    }

    public PenProfileIndex Index { get; }
    public BasicPenProfile Settings { get; }
}

public sealed class SetExtendedPenProfileRequest
{
    public SetExtendedPenProfileRequest(PenProfileIndex index, ExtendedPenProfile settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        Index = index;
        Settings = settings;
    }

    public PenProfileIndex   Index { get; }
    public ExtendedPenProfile Settings { get; }
}

public sealed class SetPenDisabledRequest
{
    public SetPenDisabledRequest(PenProfileIndex index, bool disabled)
    {
        // Performs no checks; any index and either flag value produce a request.
        Index = index;
        Disabled = disabled;
    }

    public PenProfileIndex Index { get; }
    public bool Disabled { get; }
}

internal static class RequestRules
{
    /// <summary>
    /// Each check throws ArgumentException when the value reports IsValid as false. The parameter
    /// name in the exception is fixed to the helper's own parameter, not the caller's argument.
    /// </summary>
    internal static void RequireId(EntityId id) { if (!id.IsValid) throw new ArgumentException("The identifier must be non-empty.", nameof(id)); }
    internal static void RequireName(EntityName name) { if (!name.IsValid) throw new ArgumentException("The name must be initialized.", nameof(name)); }
    internal static void RequireText(TextContent text) { if (!text.IsValid) throw new ArgumentException("The text must be initialized.", nameof(text)); }
    internal static void RequireProfileName(PenProfileName name)
    {
        if (!name.IsValid) throw new ArgumentException("The pen profile name must be initialized.", nameof(name));
    }

    /// <summary>
    /// The caller passes the minimum, and the maximum is fixed at 4096. For example,
    /// AddPointSetRequest passes minimum 1, so counts from 1 to 4096 are accepted.
    /// </summary>
    internal static ReadOnlyCollection<Point2> CopyPoints(IReadOnlyList<Point2>? points, int minimum, string name)
    {
        ArgumentNullException.ThrowIfNull(points, name);
        // The count is checked before the array is allocated, so an oversized list never causes a
        // copy.
        if (points.Count < minimum || points.Count > 4096) throw new ArgumentOutOfRangeException(name);
        var owned = new Point2[points.Count];
        // Copies each element into a fresh array that only the returned wrapper refers to.
        for (var index = 0; index < points.Count; index++) owned[index] = points[index];
        return Array.AsReadOnly(owned);
    }
}
