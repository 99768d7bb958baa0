/*
 * Defines the small immutable value types the importer passes around: a cubic Bézier segment of
 * four 2D points, a set of pen settings, a body paired with a name offset and optional group
 * identifier, and a planned composite that groups such bodies under a kind.
 */
using System.IO.Compression;
using System.Text.Json;
using TELVIBEX.Core.Topology;
using TELVIBEX.Exchange.Svg;
using TELVIBEX.Occt;

namespace TELVIBEX.Exchange.Orzx;

internal sealed partial class OrzxImporter
{
    private readonly partial record struct OrzxBezierSegment(Pnt2d Start, Pnt2d Control1, Pnt2d Control2, Pnt2d End)
    {
        /// <summary>
        /// Each init property is seeded from its positional parameter, so a with expression can
        /// replace one point and keep the others.
        /// </summary>
        public Pnt2d Start { get; init; } = Start;
        public Pnt2d Control1 { get; init; } = Control1;
        public Pnt2d Control2 { get; init; } = Control2;
        public Pnt2d End { get; init; } = End;
        /// <summary>
        /// Yields the points in constructor order, so tuple deconstruction returns start, both
        /// control points, then end.
        /// </summary>
        public void Deconstruct(out Pnt2d Start, out Pnt2d Control1, out Pnt2d Control2, out Pnt2d End)
        {
            Start = this.Start;
            Control1 = this.Control1;
            Control2 = this.Control2;
            End = this.End;
        }
    }
    private readonly record struct OrzxPenSettings(
        bool HasAny,
        int Passes,
        double Speed,
        double Power,
        double Frequency,
        double StartDelay,
        double EndDelay,
        double HatchDelay,
        double PolyDelay)
    {
        /// <summary>
        /// HasAny is stored, not derived from the other values; default(OrzxPenSettings) has it
        /// false and every number zero.
        /// </summary>
        public bool HasAny { get; init; } = HasAny;
        public int Passes { get; init; } = Passes;
        public double Speed { get; init; } = Speed;
        public double Power { get; init; } = Power;
        public double Frequency { get; init; } = Frequency;
        public double StartDelay { get; init; } = StartDelay;
        public double EndDelay { get; init; } = EndDelay;
        public double HatchDelay { get; init; } = HatchDelay;
        public double PolyDelay { get; init; } = PolyDelay;
    }
    private readonly record struct ImportedBodyInfo(Body Body, int NameOffset, Guid? GroupGuid)
    {
        public Body Body { get; init; } = Body;
        public int NameOffset { get; init; } = NameOffset;
        /// <summary>
        /// Nullable, so a body can be recorded without a group identifier.
        /// </summary>
        public Guid? GroupGuid { get; init; } = GroupGuid;
    }
    private readonly record struct PlannedCompositeInfo(CompositeObjectKind Kind, List<ImportedBodyInfo> Members)
    {
        public CompositeObjectKind Kind { get; init; } = Kind;
        /// <summary>
        /// The readonly struct still shares this list by reference, and record equality compares
        /// the list reference, not its contents.
        /// </summary>
        public List<ImportedBodyInfo> Members { get; init; } = Members;
    }
}
