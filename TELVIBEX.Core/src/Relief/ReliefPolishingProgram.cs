/*
 * Holds an ordered, read-only list of polishing curves with unique ids, validates every entry
 * whenever an instance is built, and converts the list to and from versioned JSON. Add, Replace
 * and Remove copy the current array, change the copy and pass it to the private constructor, so
 * validation and the duplicate-id check run again on every edit and the original instance stays
 * unchanged. Saving maps each curve onto private storage classes that hold points and vectors as
 * plain number arrays. Loading rebuilds the curves and goes through Create, so stored data must
 * pass the same rules.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;
namespace TELVIBEX.Core.Relief;
/// <summary>Immutable, ordered polishing target collection.</summary>
[TELVIBEX.Common.Serialization.SerializeType]
public sealed class ReliefPolishingProgram : IEquatable<ReliefPolishingProgram>
{
    private readonly ReadOnlyCollection<ReliefPolishingCurve> _Items;
    public IReadOnlyList<ReliefPolishingCurve> Items => _Items;
    private ReliefPolishingProgram(ReliefPolishingCurve[] items)
    {
        foreach (var item in items) Validate(item);
        // Counting distinct ids catches duplicates; for example, three items where two share an id
        // give 2 != 3 and throw.
        if (items.Select(p => p.Id).Distinct().Count() != items.Length) throw new ArgumentException("抛光对象标识不能重复。");
        // Wraps a copy of the array, so the instance keeps no reference to the array it was given.
        _Items = Array.AsReadOnly((ReliefPolishingCurve[])items.Clone());
    }
    internal static void Validate(ReliefPolishingCurve item)
    {
        if (item is null || item.Id == Guid.Empty || item.Plane is null || item.Name is null || item.PenIndex < -1) throw new ArgumentException("抛光对象、切面或笔号无效。");
        // A negative interval is rejected, and a positive interval is only allowed with
        // ProjectToModel; zero passes either way.
        if (item.StageInterval < 0 || item.StageInterval > 0 && !item.ProjectToModel) throw new ArgumentException("阶段抛光间隔无效。");
        // Fill settings are only checked when fill is on: hatch spacing must be finite and
        // positive, while spot size may be zero.
        if (item.Parameters.Fill && (!Enum.IsDefined(item.FillPattern) || !double.IsFinite(item.HatchMm) || item.HatchMm <= 0 || !double.IsFinite(item.AngleDeg) || !double.IsFinite(item.SpotSizeMm) || item.SpotSizeMm < 0)) throw new ArgumentException("抛光填充间距、角度或光斑尺寸无效。");
        if (item.Parameters.Outline && (!double.IsFinite(item.AutoConnectMm) || item.AutoConnectMm < 0)) throw new ArgumentException("抛光轮廓连接距离无效。");
        // Wraps item.Parameters in a single advanced-parameter entry, passes it to
        // ReliefProcessingProgram.Create and discards the result, so any exception from that call
        // rejects the item.
        ReliefProcessingProgram.Create([], [new ReliefAdvancedParameters { Parameters = item.Parameters }]);
    }
    public static ReliefPolishingProgram Create(IEnumerable<ReliefPolishingCurve> items)
    { ArgumentNullException.ThrowIfNull(items); return new(items.ToArray()); }
    /// <summary>
    /// A null item or one whose id is already present fails in the constructor, and this instance
    /// is left as it was.
    /// </summary>
    public ReliefPolishingProgram Add(ReliefPolishingCurve item) => new(_Items.Append(item).ToArray());
    /// <summary>
    /// The replacement takes the old item's position and is forced to carry the given id through
    /// `with`, so its own Id is ignored; an unknown id throws from IndexOf.
    /// </summary>
    public ReliefPolishingProgram Replace(Guid id, ReliefPolishingCurve item)
    { ArgumentNullException.ThrowIfNull(item); int index = IndexOf(id); var items = _Items.ToArray(); items[index] = item with { Id = id }; return new(items); }
    public ReliefPolishingProgram Remove(Guid id) { int index = IndexOf(id); return new(_Items.Where((_, n) => n != index).ToArray()); }
    private int IndexOf(Guid id)
    { for (int n = 0; n < _Items.Count; n++) if (_Items[n].Id == id) return n; throw new ArgumentException("抛光对象已不存在。", nameof(id)); }
    /// <summary>
    /// Equality depends on order, so the same curves in a different order are not equal.
    /// </summary>
    public bool Equals(ReliefPolishingProgram? other) => ReferenceEquals(this, other) || other is not null && _Items.SequenceEqual(other._Items);
    public override bool Equals(object? obj) => obj is ReliefPolishingProgram p && Equals(p);
    /// <summary>
    /// Items are hashed in sequence, which matches the order-sensitive Equals.
    /// </summary>
    public override int GetHashCode() { HashCode h = new(); foreach (var item in _Items) h.Add(item); return h.ToHashCode(); }
    /// <summary>
    /// Each contour is stored as one flat array of alternating x and y values.
    /// </summary>
    private sealed class PlaneStorage
    { public int SourceLayerNumber { get; set; } public double SourceWorldHeightMm { get; set; } public double[] Origin { get; set; } = null!; public double[] AxisX { get; set; } = null!; public double[] AxisY { get; set; } = null!; public double[][] Contours { get; set; } = null!; }
    /// <summary>
    /// FinishPass defaults to true, so JSON without that property reads back as true.
    /// </summary>
    private sealed class CurveStorage
    { public Guid Id { get; set; } public string Name { get; set; } = null!; public bool Enabled { get; set; } public bool ProjectToModel { get; set; } public int StageInterval { get; set; } public bool FinishPass { get; set; } = true; public PlaneStorage Plane { get; set; } = null!; public ObjectEngravingValues Parameters { get; set; } public int PenIndex { get; set; } public ReliefFillPattern FillPattern { get; set; } public double HatchMm { get; set; } public double AngleDeg { get; set; } public double AutoConnectMm { get; set; } public double SpotSizeMm { get; set; } }
    private sealed class Storage { public int Version { get; set; } public CurveStorage[] Items { get; set; } = null!; }
    /// <summary>
    /// Allows NaN and infinity to be written and read as named literals; without this, serializing
    /// a non-finite double throws.
    /// </summary>
    private static readonly JsonSerializerOptions StorageOptions = new() { NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals };
    public static ReliefPolishingProgram Empty { get; } = new([]);
    /// <summary>
    /// Flattens contours; for example, points (1,2) and (3,4) become [1,2,3,4].
    /// </summary>
    internal string ToStorageString() => JsonSerializer.Serialize(new Storage { Version = 1, Items = _Items.Select(c => new CurveStorage { Id = c.Id, Name = c.Name, Enabled = c.Enabled, Parameters = c.Parameters, PenIndex = c.PenIndex, FillPattern = c.FillPattern, ProjectToModel = c.ProjectToModel, StageInterval = c.StageInterval, FinishPass = c.FinishPass, HatchMm = c.HatchMm, AngleDeg = c.AngleDeg, AutoConnectMm = c.AutoConnectMm, SpotSizeMm = c.SpotSizeMm, Plane = new() { SourceLayerNumber = c.Plane.SourceLayerNumber, SourceWorldHeightMm = c.Plane.SourceWorldHeightMm, Origin = [c.Plane.Origin.X, c.Plane.Origin.Y, c.Plane.Origin.Z], AxisX = [c.Plane.AxisX.X, c.Plane.AxisX.Y, c.Plane.AxisX.Z], AxisY = [c.Plane.AxisY.X, c.Plane.AxisY.Y, c.Plane.AxisY.Z], Contours = [.. c.Plane.Contours.Select(r => r.SelectMany(p => new[] { p.X, p.Y }).ToArray())] } }).ToArray() }, StorageOptions);
    internal static ReliefPolishingProgram FromStorageString(string text)
    {
        try
        {
            var value = JsonSerializer.Deserialize<Storage>(text, StorageOptions);
            // A null document, any version other than 1, or a missing item array is rejected.
            if (value?.Version != 1 || value.Items is null) throw new InvalidDataException("Unsupported polishing program.");
            // ArgumentException thrown by Create's validation is caught below and rethrown as
            // InvalidDataException.
            return Create(value.Items.Select(c =>
            {
                var plane = c?.Plane;
                // An odd-length contour array cannot be split into x,y pairs, so a length of 5 is
                // rejected.
                if (plane is null || plane.Origin?.Length != 3 || plane.AxisX?.Length != 3 || plane.AxisY?.Length != 3 || plane.Contours is null || plane.Contours.Any(r => r is null || (r.Length & 1) != 0)) throw new InvalidDataException("Invalid polishing plane.");
                // Rebuilds points pairwise; an array of length 4 gives i = 0 and 1, so the points
                // are (r[0], r[1]) and (r[2], r[3]).
                return new ReliefPolishingCurve { Id = c!.Id, Name = c.Name, Enabled = c.Enabled, Parameters = c.Parameters, PenIndex = c.PenIndex, FillPattern = c.FillPattern, HatchMm = c.HatchMm, AngleDeg = c.AngleDeg, AutoConnectMm = c.AutoConnectMm, SpotSizeMm = c.SpotSizeMm, ProjectToModel = c.ProjectToModel, StageInterval = c.StageInterval, FinishPass = c.FinishPass, Plane = new(plane.SourceLayerNumber, plane.SourceWorldHeightMm, new(plane.Origin[0], plane.Origin[1], plane.Origin[2]), new(plane.AxisX[0], plane.AxisX[1], plane.AxisX[2]), new(plane.AxisY[0], plane.AxisY[1], plane.AxisY[2]), plane.Contours.Select(r => Enumerable.Range(0, r.Length / 2).Select(i => new Pnt2d(r[i * 2], r[i * 2 + 1])))) };
            }));
        }
        catch (Exception ex) when (ex is ArgumentException or JsonException or OverflowException) { throw new InvalidDataException("抛光对象存档数据无效。", ex); }
    }
}
