/*
 * Decodes a binary scene archive, read from a file or a byte array, into an immutable EzmArchive,
 * and enforces the size, record, vertex, triangle, part, depth and string budgets taken from
 * EzmLimits. One Context holds the whole byte buffer, the running budget counters, cancellation
 * and progress. Cursor objects walk bounded windows of that buffer, and Sub opens nested cursors
 * over tag payloads so a nested read cannot run past its record. Decoding follows a fixed order:
 * header and embedded models, a prefix of fill tables and markers, a recursive object tree, then a
 * source label and trailing tag sections. Any unexpected marker, version or kind raises
 * EzmReadException carrying the byte position. Progress runs from 0 to 0.2 while the file loads
 * and from 0.2 to 1.0 while it is parsed.
 */
using System.Buffers.Binary; using System.Collections.ObjectModel; using System.Security.Cryptography; using System.Text;
namespace TELVIBEX.Exchange.Ezm3D;
internal static class Ezm3DSceneReader
{
    /// <summary>
    /// Read-only empty map, used as the default tag map for nodes and for the optional trailing
    /// section when no tags are read.
    /// </summary>
    private static readonly IReadOnlyDictionary<ushort, EzmBlob> EmptyTags = new ReadOnlyDictionary<ushort, EzmBlob>(new Dictionary<ushort, EzmBlob>());
    /// <summary>
    /// Per-decode state shared by every cursor over the same buffer. Its counters are cumulative
    /// across nested cursors, so each budget applies to the whole archive rather than to a single
    /// record.
    /// </summary>
    private sealed class Context
    {
        internal readonly byte[] Data; internal readonly EzmLimits Limits; internal readonly CancellationToken Cancel; internal readonly IProgress<double>? Progress;
        /// <summary>
        /// Running totals checked against Limits. Furthest is the highest position passed to Check
        /// and is used only to compute progress.
        /// </summary>
        internal int Vertices, Triangles, Parts, Records, Operations, Furthest;
        internal Context(byte[] data, EzmLimits limits, CancellationToken cancel, IProgress<double>? progress) { Data=data; Limits=limits; Cancel=cancel; Progress=progress; }
        /// <summary>
        /// Called from every Require. It throws on cancellation, tracks the furthest position and
        /// reports progress on every 4096th call. For example, with a 1000-byte buffer and Furthest
        /// at 500, the report is 0.2 + 0.8 * 0.5 = 0.6.
        /// </summary>
        internal void Check(int position) { Cancel.ThrowIfCancellationRequested(); Furthest = Math.Max(Furthest, position); if ((++Operations & 4095) == 0) { Progress?.Report(.2 + .8 * Furthest / Math.Max(1.0, Data.Length)); } }
        internal void AddRecords(int n, int position)
        {
            // The comparison is against the remaining budget rather than Records + n, so a huge n
            // cannot overflow int. Example: limit 100, Records 98, n 3 gives 3 > 2, which throws.
            if (n > Limits.Records - Records)
            {
                throw new EzmReadException(position, "aggregate record budget exceeded");
            }

            Records += n;
            Check(position);
        }
        internal void Record(int p)
        {
            AddRecords(1, p);
        }
        /// <summary>
        /// A part is also charged as one record. Parts is incremented before the comparison, so the
        /// part that reaches the limit is accepted and the next one throws.
        /// </summary>
        internal void Part(int p) { Record(p); if (++Parts > Limits.Parts) { throw new EzmReadException(p, "aggregate part budget exceeded"); } }
    }
    /// <summary>
    /// Reads little-endian values from the window [start, end) of the shared buffer. Position
    /// advances only through Blob, so every read passes Require's bounds and cancellation check.
    /// </summary>
    private sealed class Cursor(Context c, int start, int end)
    {
        internal readonly Context Context = c; private readonly int _start = start, _end = end;
        internal int Position { get; private set; } = start;
        internal int Remaining => _end - Position;
        internal EzmReadException Error(string m) => new(Position, m);
        internal void Fail(string m) => throw Error(m);
        /// <summary>
        /// n is a long so callers can pass count * 8 without int overflow. A negative value fails
        /// the same way as one larger than what remains.
        /// </summary>
        internal void Require(long n) { Context.Check(Position); if (n < 0 || n > Remaining) { Fail($"truncated record (need {n}, remaining {Remaining})"); } }
        /// <summary>
        /// Checks against the window bounds rather than Position, so callers can re-slice bytes
        /// they have already consumed to capture a record's raw span. The long addition keeps p + n
        /// from overflowing.
        /// </summary>
        internal EzmBlob Slice(int p, int n) { if (p < _start || n < 0 || p + (long)n > _end) { Fail("invalid slice"); } return new EzmBlob(Context.Data, p, n); }
        internal EzmBlob Blob(int n) { Require(n); int p = Position; Position += n; return Slice(p, n); }
        /// <summary>
        /// The nested window must lie entirely inside this cursor's window. The new cursor shares
        /// Context, so budgets, cancellation and progress carry on across the nesting.
        /// </summary>
        internal Cursor Sub(EzmBlob b) { if (b.Offset < _start || b.Offset + (long)b.Length > _end) { Fail("invalid nested record"); } return new Cursor(Context, b.Offset, b.Offset + b.Length); }
        internal byte Byte() => Blob(1).Span[0];
        internal ushort U16() => BinaryPrimitives.ReadUInt16LittleEndian(Blob(2).Span);
        internal uint U32() => BinaryPrimitives.ReadUInt32LittleEndian(Blob(4).Span);
        internal ulong U64() => BinaryPrimitives.ReadUInt64LittleEndian(Blob(8).Span);
        /// <summary>
        /// Reads without advancing. Node uses it to decide whether another child follows before a
        /// closing marker.
        /// </summary>
        internal ushort Peek16() { Require(2); return BinaryPrimitives.ReadUInt16LittleEndian(Context.Data.AsSpan(Position, 2)); }
        internal double FiniteDouble() { double v = BinaryPrimitives.ReadDoubleLittleEndian(Blob(8).Span); if (!double.IsFinite(v)) { Fail("non-finite numeric field"); } return v; }
        /// <summary>
        /// The up-front Require confirms that all n doubles fit in the remaining bytes before the
        /// array is allocated, so a large count from the data cannot force a large allocation. NaN
        /// and infinite values are rejected one by one.
        /// </summary>
        internal IReadOnlyList<double> Doubles(int n) { Require(n * 8L); var a = new double[n]; for (int i=0;i<n;i++) { a[i]=FiniteDouble(); } return Freeze(a); }
        internal void FiniteDoubles(int n) { Require(n * 8L); for (int i=0;i<n;i++) { FiniteDouble(); } }
        internal IReadOnlyList<uint> UInts(int n) { Require(n * 4L); var a = new uint[n]; for (int i=0;i<n;i++) { a[i]=U32(); } return Freeze(a); }
        /// <summary>
        /// The count is capped by the records still available and then charged to that budget. With
        /// 10 records left, a count of 11 fails.
        /// </summary>
        internal IReadOnlyList<uint> UIntArray() { int n = Count(Context.Limits.Records - Context.Records, "integer array"); Context.AddRecords(n, Position); return UInts(n); }
        /// <summary>
        /// A negative max means no budget is left, and any count then fails. Once n &lt;= max is
        /// established, the checked cast cannot fail.
        /// </summary>
        internal int Count(int max,string name) { uint n = U32(); if (max < 0 || n > max) { Fail(name + " budget exceeded"); } return checked((int)n); }
        internal void Expect16(ushort expected) { if (U16() != expected) { Fail($"expected 16-bit marker {expected}"); } }
        internal void Expect32(uint expected) { if (U32() != expected) { Fail($"expected 32-bit marker {expected}"); } }
        /// <summary>
        /// Trailing bytes in a nested window are treated as an error rather than ignored.
        /// </summary>
        internal void Complete() { if (Position != _end) { Fail($"unconsumed nested data ({Remaining} bytes)"); } }
        internal string String16() => Text(U16(), true); internal string String32(bool unicode) => Text(U32(), unicode);
        /// <summary>
        /// n is a character count. UTF-16 is read little-endian, two bytes per character, with no
        /// BOM, and invalid sequences throw, so five characters consume ten bytes. Latin-1 uses one
        /// byte per character. A decoding failure is reported at the offset where the string
        /// starts. The checked multiply turns an oversize product into OverflowException.
        /// </summary>
        private string Text(uint n, bool unicode) { if (n > Context.Limits.StringCharacters) { Fail("string character budget exceeded"); } var b = Blob(checked((int)n) * (unicode?2:1)); try { return unicode ? new UnicodeEncoding(false,false,true).GetString(b.Span) : Encoding.Latin1.GetString(b.Span); } catch (DecoderFallbackException) { throw new EzmReadException(b.Offset, "invalid UTF-16 text"); } }
        /// <summary>
        /// A tag section is a 16-bit opening marker followed by repeated entries of a 16-bit tag, a
        /// 32-bit length and a payload, up to a closing tag value. Payloads are kept as raw blobs
        /// for later parsing through Sub, and each entry is charged one record.
        /// </summary>
        internal IReadOnlyDictionary<ushort, EzmBlob> Tags()
        {
            Expect16(65278);
            var map = new Dictionary<ushort, EzmBlob>();
            while (true)
            {
                ushort tag = U16();
                if (tag == 65244)
                {
                    break;
                }

                Context.Record(Position);
                uint n = U32();
                // Comparing against Remaining before the int cast makes an oversize length fail as
                // truncation rather than overflow.
                if (n > Remaining)
                {
                    Fail("truncated tag");
                }

                var v = Blob(checked((int)n));
                // Duplicate tags are rejected so a lookup by tag has exactly one answer.
                if (!map.TryAdd(tag, v))
                {
                    Fail($"duplicate tag {tag}");
                }
            }

            return new ReadOnlyDictionary<ushort, EzmBlob>(map);
        }
    }
    /// <summary>
    /// File entry point. Null limits fall back to defaults, and the whole file is loaded into
    /// memory before decoding starts.
    /// </summary>
    public static EzmArchive Read(string path, EzmLimits? limits = null, CancellationToken cancellationToken = default, IProgress<double>? progress = null)
    {
        limits ??= new();
        var data = ReadSource(path, limits, cancellationToken, progress);
        return DecodeOwned(data, limits, cancellationToken, progress);
    }
    /// <summary>
    /// Decodes only the header and model list, then checks the 32-bit marker that opens the
    /// following prefix and stops. The object tree is not parsed, and no progress is reported.
    /// </summary>
    public static IReadOnlyList<EzmModel> ReadEmbeddedModels(string path, EzmLimits limits, CancellationToken cancellationToken)
    {
        var data = ReadSource(path, limits, cancellationToken, null);
        var ctx = new Context(data, limits, cancellationToken, null); var r = new Cursor(ctx, 0, data.Length);
        var header = ReadHeaderAndModels(r);
        r.Expect32(2);
        cancellationToken.ThrowIfCancellationRequested();
        return header.Models;
    }
    /// <summary>
    /// Rejects a file larger than SourceBytes before allocating anything, then reads it in 64 KiB
    /// chunks with a cancellation check between chunks. A zero-byte read before the buffer is full
    /// means the file got shorter after its length was taken.
    /// </summary>
    private static byte[] ReadSource(string path, EzmLimits limits, CancellationToken cancellationToken, IProgress<double>? progress)
    {
        ValidateLimits(limits); cancellationToken.ThrowIfCancellationRequested();
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (file.Length > limits.SourceBytes) { throw new EzmReadException(0, "source byte budget exceeded"); }
        // If the length does not fit in an int, the checked cast throws OverflowException instead
        // of wrapping.
        var data = new byte[checked((int)file.Length)]; int offset=0;
        while (offset < data.Length) { cancellationToken.ThrowIfCancellationRequested(); int n = file.Read(data, offset, Math.Min(65536, data.Length-offset)); if (n == 0) { throw new EndOfStreamException("EZM3D source shortened during read"); } offset += n; if (progress != null) { progress.Report(data.Length == 0 ? 0 : .2 * offset / data.Length); } }
        return data;
    }
    /// <summary>
    /// In-memory entry point. It decodes a clone, so later changes to the caller's array cannot
    /// alter the bytes being parsed or the hash.
    /// </summary>
    internal static EzmArchive ReadBytes(byte[] data, EzmLimits? limits = null, CancellationToken cancellationToken = default, IProgress<double>? progress = null)
    {
        limits ??= new();
        ValidateLimits(limits);
        cancellationToken.ThrowIfCancellationRequested();
        if (data.Length > limits.SourceBytes)
        {
            throw new EzmReadException(0, "source byte budget exceeded");
        }

        return DecodeOwned((byte[])data.Clone(), limits, cancellationToken, progress);
    }
    private static void ValidateLimits(EzmLimits l)
    {
        // Every budget must be at least 1, and Depth must lie in 1–128. The Depth cap bounds how
        // deep Node can recurse.
        if (l.SourceBytes < 1 || l.Records < 1 || l.Vertices < 1 || l.Triangles < 1 || l.Parts < 1 || l.Depth is < 1 or > 128 || l.StringCharacters < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(l));
        }
    }
    /// <summary>
    /// Runs the decode stages in order over a single cursor spanning the whole buffer. The archive
    /// identity is the uppercase hex SHA-256 of the full input.
    /// </summary>
    private static EzmArchive DecodeOwned(byte[] data, EzmLimits limits, CancellationToken cancel, IProgress<double>? progress)
    {
        var ctx = new Context(data, limits, cancel, progress); var r = new Cursor(ctx, 0, data.Length);
        var header = ReadHeaderAndModels(r);
        PrefixAfterModels(r);
        var root = Node(r, 0);
        // After the root node come fixed markers and a 24-byte ASCII field that is cut at its
        // first NUL; bytes 'A', 'B', 0, … give "AB".
        r.Expect16(5); r.Expect16(101); r.Expect32(1); string source = Encoding.ASCII.GetString(r.Blob(24).Span).Split('\0', StringSplitOptions.None)[0];
        // The second tag section is read only if bytes remain and it opens with 102. Complete then
        // requires the buffer to end exactly there.
        var fdom = r.Tags(); var top = EmptyTags; if (r.Remaining > 0) { r.Expect16(102); top = r.Tags(); } r.Complete();
        cancel.ThrowIfCancellationRequested(); progress?.Report(1.0); cancel.ThrowIfCancellationRequested();
        // Constant notes attached to every archive. They are not derived from the data.
        var unsupported = new List<string>{"Archive decoder only; no SOLROVIA document adapter, undo/save/reopen, or rendered acceptance yet.","Polygon and stored 3x3 transforms have a neutral converter; text shaping, curved spans, rounded rectangles and editable projections remain incomplete.","Model/UV contracts are derived from static serializers; no real mixed model+drawing fixture is available.","Opaque tags preserve unconverted fields; machine/laser/calibration parameters are never applied."};
        return new EzmArchive(Convert.ToHexString(SHA256.HashData(data)), data.Length, header.Version, source, header.Models, root, header.Pens, fdom, top, header.PenGeometry, ctx.Vertices, ctx.Triangles, Freeze(unsupported), new EzmBlob(data, 0, data.Length));
    }
    private static (IReadOnlyDictionary<ushort, EzmBlob> Pens,IReadOnlyList<EzmPenGeometry> PenGeometry,double Version,IReadOnlyList<EzmModel> Models) ReadHeaderAndModels(Cursor r)
    {
        // The first 30 bytes must match the fixed signature byte for byte.
        if (!r.Blob(30).Span.SequenceEqual("EZDraw By Eastern Logic-FILE02"u8)) { r.Fail("unsupported signature"); }
        r.Expect16(8); var saw = new HashSet<ushort>();
        // Each 16-bit header field may appear only once and has a fixed payload size: 260 bytes
        // for 7, 4 for 10–13 and 8 for 3–6. Payloads are skipped, field 9 ends the loop, and any
        // other id throws from the switch expression.
        while (true) { ushort f = r.U16(); if (f == 9) { break; } if (!saw.Add(f)) { r.Fail("duplicate header field"); } r.Blob(f switch { 7 => 260, 10 or 11 or 12 or 13 => 4, 3 or 4 or 5 or 6 => 8, _ => throw r.Error($"unsupported header field {f}") }); }
        // The pen tag section comes first, then its geometry. The database version must be exactly
        // 12.
        var pens = r.Tags(); var pen = ReadPenGeometry(r, pens); double version = r.FiniteDouble(); if (version != 12) { r.Fail($"unsupported database version {version}"); }
        // The model count is capped by the part budget, and each top-level model starts at depth
        // 0.
        int count = r.Count(r.Context.Limits.Parts,"models"); var models = new List<EzmModel>(); for (int i=0;i<count;i++) { models.Add(Model(r,0)); }
        return (pens,pen,version,Freeze(models));
    }
    /// <summary>
    /// Tag 1 holds a count followed by that many tag sections. Only entries whose tag 3 payload is
    /// exactly 64 bytes are decoded: a 4-byte color, seven skipped doubles (56 bytes) and a 4-byte
    /// width. The index i keeps the record's position, so skipped entries leave gaps in the
    /// numbering.
    /// </summary>
    private static IReadOnlyList<EzmPenGeometry> ReadPenGeometry(Cursor parent, IReadOnlyDictionary<ushort, EzmBlob> pens)
    {
        var result = new List<EzmPenGeometry>();
        if (!pens.TryGetValue(1, out var records))
        {
            return Freeze(result);
        }

        var r = parent.Sub(records);
        int count = r.Count(r.Context.Limits.Parts, "pen geometry records");
        for (int i=0;i<count;i++)
        {
            if (r.Tags().TryGetValue(3, out var payload) && payload.Length == 64)
            {
                var d = r.Sub(payload);
                uint color = d.U32();
                d.Doubles(7);
                uint width = d.U32();
                d.Complete();
                // Widths of 101 and above yield width − 101, so 105 gives 4; widths below 101 give
                // null.
                result.Add(new EzmPenGeometry(i, color, width, width >= 101u ? width - 101u : null, payload));
            }
        }

        r.Complete();
        return Freeze(result);
    }
    private static IReadOnlyList<T> Freeze<T>(List<T> list) => list.AsReadOnly();
    private static IReadOnlyList<T> Freeze<T>(T[] array) => Array.AsReadOnly(array);
    /// <summary>
    /// Validates and skips the section between the models and the object tree; nothing from it is
    /// returned.
    /// </summary>
    private static void PrefixAfterModels(Cursor r)
    {
        // The three tables are read in a fixed order: color, a second fill category, and hatch.
        r.Expect32(2); r.Tags(); for (int table=0; table<3; table++)
        {
            int n = r.Count(r.Context.Limits.Parts,"fill table"); for (int item=0;item<n;item++)
            {
                // Each item is charged one record, and its two 32-bit values select which payload
                // layout follows.
                r.Context.Record(r.Position); uint a=r.U32(), b=r.U32();
                switch (table)
                {
                    case 0:
                        r.Tags();
                        if (a!=1 || b!=2) { r.Fail("unsupported color table"); }
                        r.Blob(12);
                        break;
                    case 1:
                        if (a!=4 || b!=1) { r.Fail("unsupported second fill-table category"); }
                        r.Blob(112);
                        break;
                    default:
                        r.Tags();
                        if (a!=2 || b is < 1 or > 7) { r.Fail("unsupported hatch table"); }
                        // The hatch payload grows with b. It is 44 bytes for b = 1, 44 + 4 + 8 =
                        // 56 for b = 3, and 76 for b = 7.
                        r.Blob((b>=6?8:0)+(b>=5?4:0)+(b>=4?8:0)+(b>=3?8:0)+(b>=2?4:0)+44);
                        break;
                }

                // Every item closes by repeating a, then a fill-process version of 1–3, a tag
                // section, and one more 32-bit value for versions 2 and 3.
                r.Expect32(a); uint v=r.U32(); if (v is < 1 or > 3) { r.Fail("unsupported fill process version"); } r.Tags(); if (v >= 2) { r.U32(); }
            }
        }
        // Fixed trailer of markers. Autotext version 2 carries a tag section, while 2060000 does
        // not.
        r.Expect32(1); r.Expect32(0); r.Expect32(1010); r.Doubles(2); r.Blob(8); r.Expect32(2020); uint at=r.U32(); if (at is not 2 and not 2060000) { r.Fail("unsupported autotext version"); } if (at==2){r.Tags();} r.Expect32(16); r.Expect32(0); r.Expect16(38); r.Expect16(20); r.U32(); r.Expect16(201); r.Expect16(202);
    }
    /// <summary>
    /// Three model kinds are accepted: 0 is a triangle mesh, 2 must wrap a kind-0 mesh, and 6 must
    /// wrap a kind-2 wrapper. The depth cap of 2 allows exactly that chain. Each model keeps its
    /// raw bytes from the kind field to its end marker.
    /// </summary>
    private static EzmModel Model(Cursor r, int depth)
    {
        if (depth > 2) { r.Fail("invalid nested model wrapper"); }
        r.Context.Record(r.Position); int start=r.Position; uint kind=r.U32();
        switch (kind)
        {
            case 0:
            {
                r.Expect32(3); int parts=r.Count(r.Context.Limits.Parts,"mesh parts"); var list=new List<EzmTrianglePart>();
                for (int i=0;i<parts;i++)
                {
                    // The triangle budget is checked and charged before any triangle is read. Each
                    // triangle is 100 bytes, a 32-bit marker of 1 plus twelve doubles, and the
                    // whole run is bounds-checked first, so 3 triangles need 300 bytes.
                    r.Context.Part(r.Position); byte role=r.Byte(); int n=r.Count(r.Context.Limits.Triangles-r.Context.Triangles,"triangles"); r.Context.Triangles+=n; int p=r.Position; r.Require(n*100L);
                    for (int j=0;j<n;j++)
                    {
                        r.Expect32(1);
                        r.FiniteDoubles(12);
                    }

                    // The slice captures the raw triangle bytes of this part.
                    list.Add(new EzmTrianglePart(role,n,r.Slice(p,r.Position-p)));
                }
                // A 16-double local transform, a tag section and a closing marker of 1 complete
                // the mesh.
                var localTransform = r.Doubles(16); var tags = r.Tags();
                r.Expect32(1);
                return new EzmModel(kind,r.Slice(start,r.Position-start),tags,null,Freeze(list),localTransform);
            }

            case 2:
            {
                var wrapper=r.Tags(); string? name=null;
                // Tag 3 holds a UTF-16 name that must fill its payload exactly.
                if (wrapper.TryGetValue(3,out var nameRecord)) { var s=r.Sub(nameRecord); name=s.String32(true); s.Complete(); }
                // Tags 1, 5 and 6, and tags 4 and 2 below, are only checked against their fixed
                // layouts. Their raw payloads remain available in the wrapper tag map.
                foreach (ushort tag in new ushort[]{1,5,6}) { if (wrapper.TryGetValue(tag,out var b)) { var s=r.Sub(b); s.Doubles(3); s.Complete(); } }
                if (wrapper.TryGetValue(4,out var p)) { var s=r.Sub(p); s.U32(); s.Doubles(3); s.U32(); s.Doubles(3); s.Complete(); }
                if (wrapper.TryGetValue(2,out var t)) { var s=r.Sub(t); s.Byte(); s.Doubles(6); s.Doubles(16); s.Complete(); }
                var nested=Model(r,depth+1); if (nested.Kind!=0) { r.Fail("MM STL requires base mesh"); }
                r.Expect32(3);
                return new EzmModel(kind,r.Slice(start,r.Position-start),wrapper,nested,Array.Empty<EzmTrianglePart>(),null,null,name);
            }

            case 6:
            {
                var tags=r.Tags(); if (!tags.TryGetValue(1,out var g)) { r.Fail("BREP model has no geometry tag"); }
                // The geometry payload holds four 32-bit header values, three doubles, a 64-bit
                // length with an opaque blob of that length, and a face-order array charged to the
                // record budget. The length is compared with the remaining bytes as a ulong before
                // the int cast.
                var b=r.Sub(g); uint count=b.U32(), version=b.U32(), useMask=b.U32(), unknown=b.U32(); var row0=b.Doubles(3); ulong blobLength=b.U64(); if (blobLength > (ulong)b.Remaining) { b.Fail("truncated embedded BREP"); } var blob=b.Blob(checked((int)blobLength)); var faceOrder=b.UIntArray(); b.Complete();
                IReadOnlyList<uint> faceMap=Array.Empty<uint>(); if (tags.TryGetValue(3,out var m)) { var s=r.Sub(m); faceMap=s.UIntArray(); s.Complete(); }
                IReadOnlyList<double>? offset=null; if (tags.TryGetValue(2,out var o)) { var s=r.Sub(o); offset=s.Doubles(3); s.Complete(); }
                var nested=Model(r,depth+1); if (nested.Kind!=2) { r.Fail("BREP requires MM STL wrapper"); }
                r.Expect32(7);
                // The BREP takes its name from the wrapped model.
                return new EzmModel(kind,r.Slice(start,r.Position-start),tags,nested,Array.Empty<EzmTrianglePart>(),null,new EzmBrep(count,version,useMask,unknown,row0,blob,faceOrder,faceMap,offset),nested.Name);
            }

            default: throw r.Error($"unsupported model kind {kind}; scene was not returned");
        }
    }
    /// <summary>
    /// Reads a list ended by a kind of 0. Every entity is charged one record, and only curve (9)
    /// and text (6) kinds are accepted.
    /// </summary>
    private static IReadOnlyList<EzmEntity> Entities(Cursor r)
    {
        var result=new List<EzmEntity>();
        while (true)
        {
            int p=r.Position; uint kind=r.U32();
            if (kind==0)
            {
                break;
            }

            r.Context.Record(p);
            switch (kind)
            {
                case 9:
                    // The vertex count is charged to the vertex budget. A vertex is 53 bytes in
                    // version 1 (four doubles, one byte, two doubles, four raw bytes) and 61 bytes
                    // in version 2, which adds one double.
                    r.Expect32(1); uint color=r.U32(); double stroke=r.FiniteDouble(); uint width=r.U32(), pattern=r.U32(); r.Expect32(9); r.Expect32(4); int n=r.Count(r.Context.Limits.Vertices-r.Context.Vertices,"vertices"); r.Context.Vertices+=n; byte role=r.Byte(); uint v=r.U32(); int size=v==1?53:v==2?61:throw r.Error("unsupported vertex version");
                    // The whole vertex block is taken at once, with a checked n * size, and then
                    // walked by a sub-cursor that only validates that each double is finite.
                    var vb=r.Blob(checked(n*size)); var vr=r.Sub(vb);
                    for (int i=0;i<n;i++)
                    {
                        vr.FiniteDoubles(4);
                        vr.Byte();
                        vr.FiniteDoubles(2);
                        vr.Blob(4);
                        if (v == 2)
                        {
                            vr.FiniteDouble();
                        }
                    }
                    result.Add(new EzmEntity(kind,1,r.Slice(p,r.Position-p),n,size,v,vb,null,null,null,new EzmCurveProperties(color,stroke,width,pattern,role))); break;
                case 6:
                    // Version 2060000 adds an encoding field: 0 means Latin-1, and 16 or 32 mean
                    // UTF-16. The 68-byte geometry block holds four doubles, two 32-bit values, a
                    // double, a 32-bit value, a double and two more 32-bit values.
                    uint ev=r.U32(); if (ev is not 1 and not 2060000) { r.Fail("unsupported text entity version"); } uint encoding=ev==2060000?r.U32():0; if (encoding is not 0 and not 16 and not 32) { r.Fail("unsupported text encoding"); } var geometry=r.Blob(68); var gr=r.Sub(geometry); gr.FiniteDoubles(4); gr.U32(); gr.U32(); gr.FiniteDouble(); gr.U32(); gr.FiniteDouble(); gr.U32(); gr.U32(); gr.Complete();
                    // The alignment field is 32 bits wide only under encoding 32; otherwise it is
                    // 16 bits.
                    string text=r.String32(encoding!=0); uint font=r.U32(); uint align=encoding==32?r.U32():r.U16(); var justification=Matrix(r); var textBox=RealBox(r);
                    result.Add(new EzmEntity(kind,ev,r.Slice(p,r.Position-p),0,0,0,default,new EzmTextGlyph(encoding,text,font,align,geometry),justification,textBox,null)); break;
                default: throw r.Error($"unsupported entity kind {kind}");
            }
        }
        return Freeze(result);
    }
    /// <summary>
    /// A marker of 1 followed by nine doubles.
    /// </summary>
    private static IReadOnlyList<double> Matrix(Cursor r)
    {
        r.Expect32(1); return r.Doubles(9);
    }
    /// <summary>
    /// A marker of 1 followed by eight doubles.
    /// </summary>
    private static IReadOnlyList<double> RealBox(Cursor r)
    {
        r.Expect32(1); return r.Doubles(8);
    }
    /// <summary>
    /// Always runs inside a Sub cursor and consumes it to its end. The 16-bit value read last
    /// decides which tail layout follows.
    /// </summary>
    private static EzmAttributes Attributes(Cursor r)
    {
        uint marker=r.U32(); if (r.U32()!=3) { r.Fail("unsupported object fill version"); } var active=r.Tags(); var perm=r.UInts(4); uint fillMode=r.U32(); var color=r.Doubles(3); var a=r.UInts(3); var relativeB=Matrix(r); var colorA=RealBox(r); int finalStart=r.Position; ushort final=r.U16();
        string? title=null; EzmMarkingAttributes? marking=null; bool trailer=false;
        // When that value is 15117, the next 70 bytes are inspected without being consumed. If the
        // first 32 bits are 64 and the 16 bits at offset 68 are 15102, the 68 bytes and that
        // marker are skipped and the marking section is parsed.
        if (final==15117 && r.Remaining>=70)
        {
            var span=r.Slice(r.Position,70).Span;
            trailer = BinaryPrimitives.ReadUInt32LittleEndian(span) == 64 && BinaryPrimitives.ReadUInt16LittleEndian(span[68..]) == 15102;
        }
        if (trailer) { r.Blob(68); r.Expect16(15102); }
        if (final==15102 || trailer)
        {
            r.U32();
            uint version=r.U32(); if (version is < 9 or > 10) { r.Fail("unsupported marking attribute version"); }
            var wrapper=r.Tags(); uint? copies=null; if (wrapper.TryGetValue(11,out var copyPayload)) { var c=r.Sub(copyPayload); copies=c.U32(); c.Complete(); }
            // The work-reference count is 16 bits and is capped both by the part budget and by the
            // remaining bytes at 8 bytes per entry.
            var topology=new List<EzmWorkReference>(); if (wrapper.TryGetValue(9,out var topologyPayload)) { var t=r.Sub(topologyPayload); ushort count=t.U16(); if (count>r.Context.Limits.Parts || count*8L>t.Remaining) { t.Fail("invalid work reference count"); } for (int i=0;i<count;i++) { topology.Add(new EzmWorkReference((int)t.U32(),t.U32())); } }
            marking=new EzmMarkingAttributes(version,copies,Freeze(topology),wrapper);
            // Fixed fields come before the 16-bit-length title.
            r.Expect16(1); r.Expect32(1); r.Expect16(2); r.Expect16(20102); r.FiniteDouble(); r.U32(); r.FiniteDouble(); r.Blob(16); r.U32(); title=r.String16();
            if (trailer)
            {
                // With the trailer present, any bytes after the title are swallowed.
                r.Blob(r.Remaining);
            }

            r.Complete();
        }
        else
        {
            // Any other final value leaves the rest of the payload unparsed, captured only in the
            // raw slice below.
            r.Blob(r.Remaining);
        }

        // The raw slice runs from the final marker to the end of the payload.
        return new EzmAttributes(marker,perm,fillMode,color,a,relativeB,colorA,final,r.Slice(finalStart,r.Position-finalStart),title,active,marking);
    }
    /// <summary>
    /// Shared tail of every object: a 0 marker, version 4 or 2060001, tags, primary entities and a
    /// 1 marker. Tag 1 adds attributes, and tag 2 adds two further entity lists, invisible and
    /// extra.
    /// </summary>
    private static EzmObjectBase Base(Cursor r)
    {
        r.Expect16(0); uint version=r.U32(); if (version is not 4 and not 2060001) { r.Fail("unsupported base object version"); } var tags=r.Tags(); var primary=Entities(r); r.Expect16(1);
        EzmAttributes? attributes=null; if (tags.TryGetValue(1,out var a)) { var s=r.Sub(a); attributes=Attributes(s); s.Complete(); }
        IReadOnlyList<EzmEntity> invisible=Array.Empty<EzmEntity>(); IReadOnlyList<EzmEntity> extra=Array.Empty<EzmEntity>();
        if (tags.TryGetValue(2,out var x))
        {
            var s=r.Sub(x); invisible=Entities(s); extra=Entities(s); s.Expect16(1); s.Complete();
        }

        return new EzmObjectBase(version,tags,primary,invisible,extra,attributes);
    }
    private static EzmUvBinding UvBinding(Cursor r, IReadOnlyDictionary<ushort, EzmBlob> tags)
    {
        // The binding tag is mandatory, and the 64-bit field inside it must be 0.
        if (!tags.TryGetValue(1, out var record))
        {
            r.Fail("UV object missing binding tag");
        }

        var b = r.Sub(record);
        var entities = Entities(b); uint kind=b.U32(), target=b.U32(); double stretch=b.FiniteDouble(), coherence=b.FiniteDouble(); uint mode=b.U32(); if (b.U64()!=0) { b.Fail("legacy embedded UV payload not decoded"); } uint uv=b.U32(), ft=b.U32(); b.Complete();
        // The optional tag 2 holds a count charged to the record budget, followed by two parallel
        // arrays of n 32-bit values. Require(n * 8) confirms that both arrays fit before either is
        // read.
        IReadOnlyList<uint> isv=Array.Empty<uint>(); IReadOnlyList<uint> iws=Array.Empty<uint>(); if (tags.TryGetValue(2,out var scan)) { var s=r.Sub(scan); int n=s.Count(r.Context.Limits.Records,"UV face mappings"); s.Context.AddRecords(n,s.Position); s.Require(n*8L); isv=s.UInts(n); iws=s.UInts(n); s.Complete(); }
        return new EzmUvBinding(target,kind,stretch,coherence,mode,0,uv,ft,entities,isv,iws);
    }
    private static EzmTextBlock TextBlock(Cursor r)
    {
        // A text block is wrapped by markers 14 and 15 and holds a row, tags, a 3×3 matrix, a box
        // and the line entities.
        r.Expect16(14); uint row=r.U32(); var tags=r.Tags(); r.Expect16(3); r.Expect32(1); var transform=Matrix(r); var box=RealBox(r); var lines=Entities(r); r.Expect16(4); r.Expect16(15); return new EzmTextBlock(row,tags,transform,box,lines);
    }
    /// <summary>
    /// Recursive object reader, bounded by Limits.Depth. Every kind closes with the marker kind +
    /// 1, for example 16 → 17 and 47 → 48. Kinds 93 and 97 have no version field. The node keeps
    /// the raw bytes from its kind field to its end.
    /// </summary>
    private static EzmNode Node(Cursor r, int depth)
    {
        if (depth>r.Context.Limits.Depth) { r.Fail("object hierarchy depth exceeded"); } int start=r.Position; r.Context.Record(start); ushort kind=r.U16();
        uint? version=kind is 93 or 97 ? null : r.U32(); IReadOnlyDictionary<ushort,EzmBlob> tags=EmptyTags; var children=new List<EzmNode>(); EzmObjectBase? commonBase=null; string? name=null;
        IReadOnlyList<double>? twoPointBounds=null; IReadOnlyList<double>? matrix=null; IReadOnlyList<EzmTextBlock>? blocks=null; EzmUvBinding? uv=null;
        uint? referenceFlags=null; byte? layerRole=null; IReadOnlyList<byte>? layerColor=null; uint? uvRow=null; EzmCircle? circle=null;
        switch (kind)
        {
            // Group: child nodes are read until the next 16-bit value is 101, followed by the base
            // and closing marker 17.
            case 16:
                if (version is not 2 and not 3) { r.Fail("unsupported group version"); }
                while (r.Peek16()!=101) { children.Add(Node(r,depth+1)); } r.Expect16(101); commonBase=Base(r); r.Expect16(17); break;
            case 47:
                // Layer: after the tags come a 32-bit flags value and 3 raw color bytes, plus a
                // one-byte role under tag 4.
                if (version!=3) { r.Fail("unsupported layer version"); } tags=r.Tags(); referenceFlags=r.U32(); layerColor=Freeze(r.Blob(3).Span.ToArray());
                if (tags.TryGetValue(4,out var role)) { var s=r.Sub(role); layerRole=s.Byte(); s.Complete(); }
                while (r.Peek16()!=101) { children.Add(Node(r,depth+1)); } r.Expect16(101); commonBase=Base(r); r.Expect16(48); break;
            case 18:
                // Version 2060003 adds a name encoding field, where 16 selects UTF-16; version 3
                // uses Latin-1.
                if (version is not 3 and not 2060003) { r.Fail("unsupported graph version"); } tags=r.Tags(); uint nameEncoding = version >= 2060000 ? r.U32():0; if (nameEncoding is not 0 and not 16) { r.Fail("unsupported graph reference encoding"); } name=r.String32(nameEncoding==16); r.Blob(8); commonBase=Base(r); r.Expect16(19); break;
            case 8:
                if (version is not 1 and not 2) { r.Fail("unsupported curve object version"); } tags=r.Tags(); commonBase=Base(r); r.Expect16(9); break;
            case 2:
                // Version 1 stores one double, and versions 2 and 3 store two.
                if (version is not 1 and not 2 and not 3) { r.Fail("unsupported rectangle version"); } tags=r.Tags(); twoPointBounds=r.Doubles(version>=2?2:1); commonBase=Base(r); r.Expect16(3); break;
            case 4:
                if (version is not 1 and not 2) { r.Fail("unsupported circle version"); } if (version>=2) { tags=r.Tags(); }
                circle=new EzmCircle(r.Doubles(5),r.U32()); commonBase=Base(r); r.Expect16(5); break;
            case 6:
                if (version is not 1 and not 2060000) { r.Fail("unsupported text object version"); } tags=r.Tags(); matrix=Matrix(r);
                // A single child node comes before the text blocks unless the next value is 14 (a
                // block) or 51 (the end of the blocks).
                if (r.Peek16() is not 14 and not 51) { children.Add(Node(r,depth+1)); }
                var textBlocks=new List<EzmTextBlock>(); while (r.Peek16()==14) { r.Context.Record(r.Position); textBlocks.Add(TextBlock(r)); }
                blocks=Freeze(textBlocks); r.Expect16(51); commonBase=Base(r); r.Expect16(7); break;
            case 53:
                if (version!=2) { r.Fail("unsupported object 53 version"); } tags=r.Tags(); r.Byte(); r.FiniteDouble(); commonBase=Base(r); r.Expect16(54); break;
            case 69:
                // The auxiliary double and 32-bit value must both be zero.
                if (version!=2) { r.Fail("unsupported object 69 version"); } tags=r.Tags(); r.Expect16(4); r.Expect32(1); if (r.FiniteDouble()!=0 || r.U32()!=0) { r.Fail("unsupported object 69 auxiliary geometry"); } commonBase=Base(r); r.Expect16(70); break;
            case 93:
                tags=r.Tags(); uv=UvBinding(r,tags); commonBase=Base(r); r.Expect16(94); break;
            case 95:
                if (version is not 1 and not 2) { r.Fail("unsupported UV layer version"); } if (version>=2) { tags=r.Tags(); }
                // Wraps exactly one layer node and has no base section.
                var child=Node(r,depth+1); if (child.Kind!=47) { r.Fail("UV layer requires layer base"); } children.Add(child); r.Expect16(96); break;
            case 97:
                tags=r.Tags(); if (tags.TryGetValue(1,out var uvPayload)) { var s=r.Sub(uvPayload); uvRow=s.U32(); s.Complete(); } commonBase=Base(r); r.Expect16(98); break;
            default: throw r.Error($"unsupported object kind {kind}; scene was not returned");
        }
        return new EzmNode(kind,version,r.Slice(start,r.Position-start),tags,commonBase,Freeze(children),name,twoPointBounds,matrix,blocks,uv,referenceFlags,layerColor,uvRow,layerRole,circle);
    }
}
