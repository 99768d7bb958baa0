using System.IO;
using System.Text;

namespace TELVIBEX.Core.Auxiliary;

/// <summary>
/// XD2 DMF 单字体加载器（.jsf / .jdc / .sft 二进制格式）。
/// 解析单字体字库二进制文件，返回可缓存的原始 polyline 数据，后续由调用方自行渲染。
/// </summary>
public sealed class JsfFont
{
	/// <summary>
	/// One character: its polylines in file order, followed by the bounding box and advance values
	/// read from the trailer.
	/// </summary>
	public sealed class Glyph
	{
		public float BBoxMinX { get; set; }

		public float BBoxMinY { get; set; }

		public float BBoxMaxX { get; set; }

		public float BBoxMaxY { get; set; }

		public float AdvanceW { get; set; }

		public float AdvanceH { get; set; }

		public List<(float X, float Y)[]> Strokes { get; } = new List<(float, float)[]>();
	}

	private const string MAGIC = "XD2 SINGLE FONT";

	private static readonly string LegacyMagic = string.Concat([.. "JCZ SINGLE FONT"]);

	private const char FIRST_GLYPH_CODE = '\0';

	public string Description { get; private set; }

	public float CellWidth { get; private set; } = 32f;

	public float CellHeight { get; private set; } = 32f;

	private readonly Dictionary<char, Glyph> _Glyphs = new Dictionary<char, Glyph>();

	public IReadOnlyDictionary<char, Glyph> Glyphs => _Glyphs;

	public bool TryGetGlyph(char ch, out Glyph glyph) => _Glyphs.TryGetValue(ch, out glyph);

	/// <summary>Export editable JSF bitmap-stroke glyphs using this loader's binary layout.</summary>
	public static void SaveCustomFont(string path, IReadOnlyDictionary<char, Glyph> glyphs)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(path, nameof(path));
		ArgumentNullException.ThrowIfNull(glyphs, nameof(glyphs));
		if (glyphs.Count == 0) throw new InvalidDataException("Add a glyph before exporting.");

		const int tableStart = 256;
		const int firstCode = 33, lastCode = 126;
		int[] offsets = new int[128];
		using MemoryStream ms = new MemoryStream();
		using BinaryWriter bw = new BinaryWriter(ms);
		// The header and the 512-byte table are reserved up front, so the first glyph record
		// starts at byte 768.
		ms.SetLength(tableStart + 4 * offsets.Length);
		bw.Write(Encoding.ASCII.GetBytes(MAGIC));
		ms.Position = 158; bw.Write(32f); bw.Write(32f); bw.Write(32f); bw.Write(32f);
		bw.Write(offsets.Length);
		ms.Position = 198; bw.Write(256); ms.Position = ms.Length;
		for (char ch = (char)firstCode; ch <= lastCode; ch++)
		{
			if (!glyphs.TryGetValue(ch, out Glyph g)) continue;
			// The stroke count is stored in one byte, and Load accepts 1–32 strokes, which is
			// where this limit comes from.
			if (g is null || g.Strokes.Count is < 1 or > 32)
				throw new InvalidDataException("A glyph needs 1–32 strokes.");
			bw.Write((byte)g.Strokes.Count);
			bw.Write((byte)0);
			foreach (var s in g.Strokes)
			{
				if (s is null || s.Length is < 2 or > 255)
					throw new InvalidDataException("A stroke needs 2–255 points.");
				// Every stroke is written as [2][count][0]. For the first stroke these bytes are
				// bytes 2–4 of the glyph header that Load reads. For each later stroke they are
				// that stroke's own 3-byte prefix.
				bw.Write((byte)2);
				bw.Write((byte)s.Length);
				bw.Write((byte)0);
				foreach ((float X, float Y) p in s)
				{
					if (!float.IsFinite(p.X) || !float.IsFinite(p.Y))
						throw new InvalidDataException("The glyph has non-finite coordinates.");
					bw.Write(p.X);
					bw.Write(p.Y);
				}
			}
			// The table entry points at the trailer, not at the start of the glyph. Load uses it
			// to check that walking the strokes ends exactly there.
			offsets[ch] = checked((int)ms.Position);
			bw.Write(g.BBoxMinX); bw.Write(g.BBoxMinY); bw.Write(g.BBoxMaxX); bw.Write(g.BBoxMaxY);
			bw.Write(g.AdvanceW); bw.Write(g.AdvanceH);
			bw.Write(new byte[10]);
		}
		int used = 0;
		foreach (int o in offsets) if (o != 0) used++;
		// Only codes 33–126 are exported. A dictionary with any other key, or a null value, leaves
		// used below glyphs.Count and is rejected.
		if (used != glyphs.Count) throw new InvalidDataException("This editor exports printable ASCII glyphs.");
		ms.Position = tableStart;
		foreach (int o in offsets) bw.Write(o);
		string full = Path.GetFullPath(path);
		// The file is written to a uniquely named temporary file and then moved over the target.
		// The finally block removes the temporary file if the move did not happen.
		string tmp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
		try
		{
			using (FileStream fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
				ms.WriteTo(fs);
			File.Move(tmp, full, true);
		}
		finally { File.Delete(tmp); }
		// The font cache is cleared after the file on disk has been replaced.
		JsfFontCache.Clear();
	}

	/// <summary>
	/// Each table index is the character code. Walking the table in order, a glyph's data is read
	/// from the running cursor up to the trailer offset stored in the table. Entries that are
	/// empty, out of order or outside the file are skipped.
	/// </summary>
	public static JsfFont Load(string path)
	{
		if (string.IsNullOrEmpty(path)) throw new ArgumentNullException(nameof(path));
		if (!File.Exists(path)) throw new FileNotFoundException("JSF font not found.", path);

		var bytes = File.ReadAllBytes(path);
		if (bytes.Length < 256) throw new InvalidDataException("File too small: " + path);
		var magic = Encoding.ASCII.GetString(bytes, 0, MAGIC.Length);
		if (magic != MAGIC && magic != LegacyMagic) throw new InvalidDataException("Magic mismatch: " + path);

		const int OFFSET_TABLE_START = 256;

		var font = new JsfFont
		{
			Description = ReadAsciiZ(bytes, 51, 64),
			CellWidth = BitConverter.ToSingle(bytes, 158),
			CellHeight = BitConverter.ToSingle(bytes, 162),
		};

		var entryCount = BitConverter.ToInt32(bytes, 174);
		var firstValidOffset = BitConverter.ToInt32(bytes, 198);
		// A bad count or table position returns a font with its header fields filled in and no
		// glyphs, rather than throwing.
		if (entryCount <= 0 || entryCount > 1048576) return font;
		if (firstValidOffset < OFFSET_TABLE_START || firstValidOffset >= bytes.Length) return font;
		if (firstValidOffset + entryCount * 4 > bytes.Length) return font;

		var tableStart = firstValidOffset;
		var i = 0;
		// Glyph data starts right after the table. For example, 128 entries from byte 256 put the
		// first glyph at byte 768.
		var cursor = tableStart + entryCount * 4;
		while (i < entryCount)
		{
			var rel = BitConverter.ToInt32(bytes, tableStart + i * 4);
			if (rel == 0)
			{
				i++;
				continue;
			}

			// An entry whose trailer lies after the next non-zero entry's trailer is skipped, and
			// the cursor does not move.
			if (IsOutOfOrder(bytes, tableStart, entryCount, i, rel))
			{
				i++;
				continue;
			}

			// The trailer must lie after the cursor, and its 24 bytes must fit in the file.
			if (rel <= cursor || rel + 24 > bytes.Length)
			{
				i++;
				continue;
			}

			if (TryParseGlyphSequential(bytes, cursor, rel, out var g))
			{
				var code = i;
				if (code >= 0 && code <= 0xFFFF)
				{
					font._Glyphs[(char)code] = g;
				}
			}

			// skip the 24-byte trailer and its 10 padding bytes to reach the next entry.
			cursor = rel + 34;
			// The cursor moves past this trailer even when parsing fails. This keeps the following
			// glyphs in step with the table.
			i++;
		}

		return font;
	}

	/// <summary>
	/// Compares this trailer position only with the next non-zero table entry. If there is none,
	/// the entry counts as in order.
	/// </summary>
	private static bool IsOutOfOrder(byte[] bytes, int tableStart, int entryCount, int i, int trailerPos)
	{
		for (int j = i + 1; j < entryCount; j++)
		{
			var nextRel = BitConverter.ToInt32(bytes, tableStart + j * 4);
			if (nextRel != 0)
			{
				return trailerPos > nextRel;
			}
		}

		return false;
	}

	/// <summary>
	/// format:
	///   [0]=strokeCount(1..32)  [1]=0  [2]=type  [3]=first stroke pointCount  [4]=0
	///   first stroke: points follow the 5-byte header directly
	///   further strokes: [type=2][pointCount][pad=0]  then points
	///   points are pointCount × 8 bytes:  [float X][float Y]
	///   24-byte trailer: BBoxMinX/Y, BBoxMaxX/Y, AdvanceW/H as floats
	/// </summary>
	private static bool TryParseGlyphSequential(byte[] bytes, int cursor, int trailerPos, out Glyph glyph)
	{
		glyph = null;
		if (cursor + 5 > bytes.Length) return false;

		var expectedComps = bytes[cursor];
		if (expectedComps == 0 || expectedComps > 32) return false;
		if (bytes[cursor + 1] != 0) return false;  // must be 0
		if (bytes[cursor + 4] != 0) return false;  // must be 0

		var firstNPts = bytes[cursor + 3];
		var p = cursor + 5;

		var g = new Glyph();

		// stroke 0: points start right after the 5-byte header
		if (!ReadStroke(bytes, ref p, firstNPts, g)) return false;

		// strokes 1..N: [type=2][pointCount][pad=0][points...]
		for (var _i = 1; _i < expectedComps; _i++)
		{
			if (p + 3 > bytes.Length) return false;
			if (bytes[p] != 2) return false;  // expect type==2
			var nPts = bytes[p + 1];
			p += 3;  // skip type + pointCount + pad
			if (nPts < 1) return false;
			if (!ReadStroke(bytes, ref p, nPts, g)) return false;
		}

		// our walk must land exactly on the trailer
		if (p != trailerPos) return false;

		if (p + 24 > bytes.Length) return false;
		g.BBoxMinX = BitConverter.ToSingle(bytes, p);
		g.BBoxMinY = BitConverter.ToSingle(bytes, p + 4);
		g.BBoxMaxX = BitConverter.ToSingle(bytes, p + 8);
		g.BBoxMaxY = BitConverter.ToSingle(bytes, p + 12);
		g.AdvanceW = BitConverter.ToSingle(bytes, p + 16);
		g.AdvanceH = BitConverter.ToSingle(bytes, p + 20);
		glyph = g;
		return true;
	}

	/// <summary>
	/// Advances cursor past one polyline of nPts points × 8 bytes each.
	/// </summary>
	private static bool ReadStroke(byte[] bytes, ref int p, int n, Glyph g)
	{
		// Fails without changing p when the points would run past the end. A zero count adds an
		// empty stroke, which only the first stroke can have.
		if (p + n * 8 > bytes.Length) return false;
		var pts = new (float X, float Y)[n];
		for (var k = 0; k < n; k++)
			pts[k] = (
				BitConverter.ToSingle(bytes, p + k * 8),
				BitConverter.ToSingle(bytes, p + k * 8 + 4)
			);
		g.Strokes.Add(pts);
		p += n * 8;
		return true;
	}

	private static string ReadAsciiZ(byte[] bytes, int start, int maxLen)
	{
		var end = Math.Min(start + maxLen, bytes.Length);
		var len = 0;
		for (var i = start; i < end && bytes[i] != 0; i++) len++;
		return Encoding.ASCII.GetString(bytes, start, len);
	}
}
