// The part's PDF object model (PdfDomObject, PdfDomPages, PdfDomDocument, PdfWriter), which its callers
// name and no file held; written from the part's own PdfDomCatalog and PdfDomAnnotation, which derive from it.
// The callers build raw PDF objects (dictionaries of names, numbers and references), which this
// writes as numbered indirect objects with a cross-reference table. PDFsharp (served) keeps its
// object writer internal and brings its own catalog, so it is not used for this.
using System.Collections;
using System.Globalization;
using System.Text;

namespace TELVIBEX.Exchange.Pdf;

/// <summary>An indirect PDF object: a dictionary with an optional /Type.</summary>
internal class PdfDomObject
{
    public PdfDomObject(PdfDomDocument document, string? type)
    {
        Document = document;
        Number = document.Register(this);
        if (!string.IsNullOrEmpty(type))
            Attributes["Type"] = "/" + type;
    }

    public PdfDomDocument Document { get; }

    /// <summary>Object number (1-based, in creation order).</summary>
    public int Number { get; }

    /// <summary>
    /// Entries by key without the slash. Values: a string written as is (names carry their
    /// slash), numbers, booleans, other objects (written as references) and sequences (arrays).
    /// </summary>
    public Dictionary<string, object> Attributes { get; } = new(StringComparer.Ordinal);

    /// <summary>Writes this object; objects it owns write themselves in their own Write.</summary>
    public virtual bool Write(PdfWriter writer) => writer.WriteObject(this);
}

/// <summary>The page tree root.</summary>
internal sealed class PdfDomPages : PdfDomObject
{
    public PdfDomPages(PdfDomDocument document) : base(document, "Pages")
    {
        Attributes["Kids"] = Kids;
        Attributes["Count"] = 0;
    }

    public List<PdfDomObject> Kids { get; } = [];

    public override bool Write(PdfWriter writer)
    {
        Attributes["Count"] = Kids.Count;
        bool written = base.Write(writer);
        foreach (var kid in Kids)
            written &= kid.Write(writer);
        return written;
    }
}

/// <summary>A PDF file: its objects, rooted at the catalog.</summary>
internal sealed class PdfDomDocument
{
    private readonly List<PdfDomObject> _Objects = [];

    public PdfDomDocument()
    {
        Catalog = new PdfDomCatalog(this);
    }

    public PdfDomCatalog Catalog { get; }

    internal int Register(PdfDomObject value)
    {
        _Objects.Add(value);
        return _Objects.Count;
    }

    internal int ObjectCount => _Objects.Count;

    /// <summary>Writes the whole file: header, objects from the catalog down, xref and trailer.</summary>
    public void Save(Stream stream)
    {
        var writer = new PdfWriter(stream, this);
        writer.WriteHeader();
        Catalog.Write(writer);
        writer.WriteTrailer(Catalog);
    }
}

/// <summary>Writes indirect objects and remembers their offsets for the cross-reference table.</summary>
internal sealed class PdfWriter
{
    private readonly Stream _Stream;
    private readonly PdfDomDocument _Document;
    private readonly Dictionary<int, long> _Offsets = [];

    public PdfWriter(Stream stream, PdfDomDocument document)
    {
        _Stream = stream;
        _Document = document;
    }

    public void WriteHeader() => _Write("%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n");

    /// <summary>Writes the object once; a second call for the same object writes nothing and gives false.</summary>
    public bool WriteObject(PdfDomObject value)
    {
        if (_Offsets.ContainsKey(value.Number))
            return false;
        _Offsets[value.Number] = _Stream.Position;
        var text = new StringBuilder();
        text.Append(value.Number.ToString(CultureInfo.InvariantCulture)).Append(" 0 obj\n<<");
        foreach (var (key, entry) in value.Attributes)
        {
            text.Append(" /").Append(key).Append(' ');
            _Append(text, entry);
        }
        text.Append(" >>\nendobj\n");
        _Write(text.ToString());
        return true;
    }

    public void WriteTrailer(PdfDomObject root)
    {
        long start = _Stream.Position;
        int size = _Document.ObjectCount + 1;
        var text = new StringBuilder();
        text.Append("xref\n0 ").Append(size.ToString(CultureInfo.InvariantCulture)).Append('\n');
        text.Append("0000000000 65535 f \n");
        for (int number = 1; number < size; number++)
            text.Append(_Offsets.TryGetValue(number, out long offset)
                ? offset.ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n"
                : "0000000000 00000 f \n");
        text.Append("trailer\n<< /Size ").Append(size.ToString(CultureInfo.InvariantCulture))
            .Append(" /Root ").Append(root.Number.ToString(CultureInfo.InvariantCulture)).Append(" 0 R >>\n");
        text.Append("startxref\n").Append(start.ToString(CultureInfo.InvariantCulture)).Append("\n%%EOF\n");
        _Write(text.ToString());
    }

    private static void _Append(StringBuilder text, object? entry)
    {
        switch (entry)
        {
            case null: text.Append("null"); break;
            case string s: text.Append(s); break;
            case PdfDomObject reference: text.Append(reference.Number.ToString(CultureInfo.InvariantCulture)).Append(" 0 R"); break;
            case bool b: text.Append(b ? "true" : "false"); break;
            case double d: text.Append(_Number(d)); break;
            case float f: text.Append(_Number(f)); break;
            case int or long or short: text.Append(Convert.ToString(entry, CultureInfo.InvariantCulture)); break;
            case IEnumerable sequence:
                text.Append('[');
                bool first = true;
                foreach (var item in sequence)
                {
                    if (!first) text.Append(' ');
                    _Append(text, item);
                    first = false;
                }
                text.Append(']');
                break;
            default: text.Append(Convert.ToString(entry, CultureInfo.InvariantCulture)); break;
        }
    }

    /// <summary>PDF reals have no exponent; five decimals are kept.</summary>
    private static string _Number(double value) =>
        Math.Round(value, 5).ToString("0.#####", CultureInfo.InvariantCulture);

    private void _Write(string text)
    {
        var bytes = Encoding.Latin1.GetBytes(text);
        _Stream.Write(bytes, 0, bytes.Length);
    }
}
