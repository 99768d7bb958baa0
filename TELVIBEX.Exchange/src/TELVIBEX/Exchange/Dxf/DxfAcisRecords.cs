/*
 * Parses the ACIS solid-model payload of a DXF entity into a table of records keyed by index, from
 * either the text (SAT) or the binary (SAB) form. Read picks the format from the leading magic
 * bytes. Each reader fills Version and Tolerance from the header and stores each record through
 * Add; record types not listed in KeepsFields are stored with no fields. After reading, At,
 * Required, Chain and ReverseSense resolve Reference fields against that table. The token given at
 * construction is checked once per record and once per chain step.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace TELVIBEX.Exchange.Dxf;

/// <summary>
///     Shared SAT/SAB records for native DXF ACIS entities.
/// </summary>
internal sealed class DxfAcisRecords
{
    /// <summary>
    /// Records keyed by their index; Reference values in Fields point into this table, and index -1
    /// means no record.
    /// </summary>
    private readonly Dictionary<int, Record> _records;
    private readonly CancellationToken _token;

    public DxfAcisRecords(CancellationToken token) {
        _token = token;
        _records = new Dictionary<int, Record>();
        // Used unless the header carries a finite positive tolerance; see SetTolerance.
        Tolerance = 1e-6;
    }

    public double Tolerance { get; private set; }

    public int Version { get; private set; }

    public bool IsBinary { get; private set; }

    public IEnumerable<Record> Bodies => _records.Values.Where(record => record.Type == "body");

    public static DxfAcisRecords Read(byte[] data, CancellationToken token)
    {
        // All three magic strings are 15 bytes long, and ReadBinary seeks to offset 15 to skip
        // them. Text is decoded as Latin-1, so each byte becomes exactly one char and
        // counted-string lengths match character counts.
        var span = data.AsSpan();
        var result = new DxfAcisRecords(token)
        {
            IsBinary = span.StartsWith("ACIS BinaryFile"u8)
                       || span.StartsWith("ASM BinaryFile4"u8)
                       || span.StartsWith("ASM BinaryFile8"u8)
        };
        if (result.IsBinary)
            result.ReadBinary(data);
        else
            result.ReadText(Encoding.Latin1.GetString(data));
        return result;
    }

    public Record? At(Record owner, int slot)
    {
        // The unsigned cast makes a negative slot fail the same upper-bound test. A slot that
        // holds a number, string or bool instead of a Reference is rejected too.
        if ((uint)slot >= (uint)owner.Fields.Length || owner.Fields[slot] is not Reference reference)
            throw new InvalidDataException($"The ACIS {owner.Type} record has an invalid reference.");
        // -1 is the null reference: $-1 in SAT, and also the value the readers insert in front of
        // pre-700 records.
        if (reference.Index == -1)
            return null;
        if (!_records.TryGetValue(reference.Index, out var result))
            throw new InvalidDataException($"ACIS topology references missing record {reference.Index}.");
        return result;
    }

    public Record Required(Record owner, int slot, string type)
    {
        var result = At(owner, slot);
        // A null result also fails here, because null?.Type never equals type, so Required never
        // returns null.
        if (result?.Type != type)
            throw new InvalidDataException($"The ACIS {owner.Type} record has an invalid {type} reference.");
        return result;
    }

    /// <summary>
    /// Lazily walks records linked through nextSlot, and each must have the given type and appear
    /// only once. Without circular, the walk ends at a null reference. With circular, it stops just
    /// before returning to start and throws if it reaches a null reference or a null start first.
    /// For a loop A→B→C→A it yields A, B, C.
    /// </summary>
    public IEnumerable<Record> Chain(Record? start, int nextSlot, string type, bool circular = false)
    {
        var seen = new HashSet<int>();
        var record = start;
        while (record is not null)
        {
            _token.ThrowIfCancellationRequested();
            if (record.Type != type || !seen.Add(record.Index))
                throw new InvalidDataException($"Invalid ACIS {type} chain.");
            yield return record;
            if (circular && At(record, nextSlot)?.Index == start?.Index)
                yield break;
            record = At(record, nextSlot);
        }

        if (circular) throw new InvalidDataException($"The ACIS {type} loop is open.");
    }

    /// <summary>
    /// Binary files store orientation as tag 10/11 booleans, text files as the words forward or
    /// reversed; a slot past the end yields null and throws.
    /// </summary>
    public bool ReverseSense(Record record, int slot) => record.Fields.ElementAtOrDefault(slot) switch
    {
        bool reversed => reversed,
        "forward" => false,
        "reversed" => true,
        _ => throw new InvalidDataException($"The ACIS {record.Type} record has an invalid orientation.")
    };
    /// <summary>
    /// A type not listed here is still added to the table, so references to it resolve, but its
    /// field array is empty.
    /// </summary>
    private static bool KeepsFields(string type)
    {
        return type switch
        {
            "body" or "lump" or "face" or "loop" or "edge" or "cone" or "shell" or "point" or "plane" or "torus"
                or "subshell" or "straight" or "intcurve" or "coedge" or "vertex" or "sphere" or "spline" or "transform"
                or "straight-curve" or "sphere-surface" or "spline-surface" or "intcurve-curve" or "ellipse"
                or "ellipse-curve" or "plane-surface" or "torus-surface" or "cone-surface" => true,
            _ => false
        };
    }

    /// <summary>
    /// Flattens scalar doubles and the three-element vectors from binary tags 19/20, skipping
    /// references, strings and bools; e.g. [1.0, [2,3,4], $5] gives [1,2,3,4].
    /// </summary>
    public static double[] Numbers(IEnumerable<object?> fields)
    {
        var result = new List<double>();
        foreach (var field in fields)
            if (field is double value)
                result.Add(value);
            else if (field is double[] vector)
                result.AddRange(vector);
        if (result.Any(number => !double.IsFinite(number)))
            throw new InvalidDataException("The ACIS model contains a non-finite coordinate.");
        return result.ToArray();
    }

    private void ReadText(string data)
    {
        // Position just past the next newline, or the text length if there is none; used to skip
        // the header lines the StringReader already read.
        int AfterLine(string text, int start)
        {
            var maybe = text.IndexOf('\n', start);
            return maybe < 0 ? text.Length : maybe + 1;
        }

        using var reader = new StringReader(data);
        // The first header number is the save version; the second is the expected record count,
        // checked after the loop.
        var header = reader.ReadLine()?.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (!int.TryParse(header?.FirstOrDefault(), NumberStyles.None, CultureInfo.InvariantCulture, out var version)
            || version < 100)
            throw new InvalidDataException("The DXF entity does not contain a supported ACIS SAT header.");
        Version = version;
        _ = reader.ReadLine();
        // From version 200 a third header line follows, and its second token is taken as the
        // tolerance.
        var identifiers = version >= 200 ? reader.ReadLine() : null;
        if (identifiers is not null)
        {
            var tokens = identifiers.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length > 1
                && double.TryParse(tokens[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var tolerance))
                SetTolerance(tolerance);
        }

        // Moves the tokenizer past the two or three header lines consumed above.
        var index = AfterLine(data, AfterLine(data, 0));
        if (identifiers is not null)
            index = AfterLine(data, index);

        // Returns the next token, or null at end of text. #, { and } always form one-character
        // tokens, even with no spaces around them.
        string? NextWord()
        {
            while (index < data.Length && char.IsWhiteSpace(data[index]))
                index++;
            if (index == data.Length)
                return null;
            var current = data[index];
            if (current is '#' or '{' or '}')
                return data[index++].ToString();
            var start = index;
            while (index < data.Length && !char.IsWhiteSpace(data[index])
                                       && data[index] is not ('#' or '{' or '}'))
                index++;
            var result = data[start..index];
            // A counted string @N skips one separator character and takes the next N characters
            // verbatim, so spaces and # inside it are kept; e.g. "@5 a b c" yields "a b c".
            if (result.StartsWith('@')
                && int.TryParse(result.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out var count))
            {
                if (index >= data.Length || count > data.Length - index - 1)
                    throw new InvalidDataException("The ACIS SAT counted string is incomplete.");
                result = data.Substring(index + 1, count);
                index += count + 1;
            }

            return result;
        }

        var sequence = 0;
        while (NextWord() is { } first)
        {
            _token.ThrowIfCancellationRequested();
            var type = first;
            var recordSequence = sequence;
            // A leading negative integer such as -12 gives the record the explicit index 12;
            // otherwise the running sequence number is used, and the sequence advances in both
            // cases.
            if (first.StartsWith('-') && int.TryParse(first, NumberStyles.Integer, CultureInfo.InvariantCulture, out var stored))
            {
                recordSequence = checked(0 - stored);
                type = NextWord();
            }

            // A terminator stops reading at once, which skips the record-count check below.
            if (IsTerminator(type))
                return;
            if (type is null) throw new InvalidDataException("The ACIS SAT record name is missing.");

            var fields = new List<object?>();
            var keep = KeepsFields(type);
            string? token;
            // Reads fields up to #. $N becomes a Reference, numbers become doubles, and everything
            // else, braces included, stays a string; for unkept types the tokens are only
            // consumed.
            while ((token = NextWord()) is not null and not "#")
                if (!keep)
                {
                }
                else if (token.StartsWith('$')
                         && int.TryParse(token.AsSpan(1), NumberStyles.Integer, CultureInfo.InvariantCulture,
                             out var slot))
                {
                    fields.Add(new Reference(slot));
                }
                else if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture,
                             out var number))
                {
                    fields.Add(number);
                }
                else
                {
                    fields.Add(token);
                }

            // Reached when the words run out before the # that closes the record.
            if (token != "#") throw new InvalidDataException("The ACIS SAT table ends inside a record.");
            // Drops the first field, or the first two from version 700, then puts a null reference
            // in front of older non-transform records. E.g. version 600 fields [$-1, $4, 3] become
            // [null, $4, 3]; version 700 fields [$-1, -1, $4, 3] become [$4, 3].
            var owned = keep
                ? fields.Skip(version >= 700 ? 2 : 1)
                    .ToArray()
                : [];
            if (keep && version < 700 && type != "transform")
                owned = [new Reference(-1), .. owned];
            Add(recordSequence, type, owned);
            sequence++;
        }

        // With no terminator, the table is accepted only if the header's positive record count
        // equals the number of records read.
        if (!int.TryParse(header?.ElementAtOrDefault(1), NumberStyles.None, CultureInfo.InvariantCulture,
                out var expected) || expected <= 0 || sequence != expected)
            throw new InvalidDataException("The ACIS SAT table has no end marker.");
    }

    private void ReadBinary(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes, false);
        using var reader = new BinaryReader(stream, Encoding.Latin1);
        // The 8 variant stores words as 64-bit integers, the others as 32-bit.
        var longWords = bytes.AsSpan().StartsWith("ASM BinaryFile8"u8);

        long ReadWord()
        {
            return longWords ? reader.ReadInt64() : reader.ReadInt32();
        }

        string ReadTextBytes(long size)
        {
            // Checks the length against the bytes left, so a corrupt size raises
            // InvalidDataException; the int cast then stays in range.
            if (size < 0 || size > stream.Length - stream.Position)
                throw new InvalidDataException("The ACIS binary string is incomplete.");
            return Encoding.Latin1.GetString(reader.ReadBytes((int)size));
        }

        // Decodes one value by its tag byte. Integer and float tags become doubles, 10/11
        // booleans, 12 a Reference, 15/16 the brace strings that delimit subtype groups, and 19/20
        // a three-double vector. The string tags differ only in how the length is stored.
        object? ReadToken(byte tag)
        {
            return tag switch
            {
                2 => (double)reader.ReadByte(),
                3 => (double)reader.ReadInt16(),
                4 or 21 => (double)ReadWord(),
                5 => (double)reader.ReadSingle(),
                6 => reader.ReadDouble(),
                7 or 13 or 14 => ReadTextBytes(reader.ReadByte()),
                8 => ReadTextBytes(reader.ReadUInt16()),
                9 or 18 => ReadTextBytes(ReadWord()),
                10 => true,
                11 => false,
                12 => new Reference(checked((int)ReadWord())),
                15 => "{",
                16 => "}",
                19 or 20 => new[] { reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble() },
                22 => ReadTextBytes(16),
                23 => ReadTextBytes(8),
                _ => throw new InvalidDataException($"The ACIS binary file contains an unsupported tag ({tag}).")
            };
        }

        stream.Position = 15;
        var version = ReadWord();
        if (version is <= 0 or > int.MaxValue)
            throw new InvalidDataException("The ACIS binary save version is invalid.");
        Version = (int)version;
        // The header after the version holds three words, three strings and three doubles; the
        // second double is the tolerance.
        for (var i = 0; i < 3; i++)
            if (ReadWord() < 0)
                throw new InvalidDataException("The ACIS binary save header is invalid.");
        for (var i = 0; i < 3; i++)
            if (ReadToken(reader.ReadByte()) is not string)
                throw new InvalidDataException("The ACIS binary text header is invalid.");
        if (ReadToken(reader.ReadByte()) is not double || ReadToken(reader.ReadByte()) is not double tolerance
            || ReadToken(reader.ReadByte()) is not double)
            throw new InvalidDataException("The ACIS binary precision header is invalid.");
        SetTolerance(tolerance);

        while (stream.Position < stream.Length)
        {
            _token.ThrowIfCancellationRequested();
            var builder = new StringBuilder();
            byte tag;
            // A record name is a run of string parts: tag 14 means another part follows and tag 13
            // ends the name. So 14 "straight" followed by 13 "curve" gives straight-curve.
            do
            {
                tag = reader.ReadByte();
                if (tag is not (13 or 14))
                    throw new InvalidDataException("The ACIS binary file has an invalid record name.");
                if (builder.Length != 0) builder.Append('-');
                builder.Append(ReadTextBytes(reader.ReadByte()));
            } while (tag == 14);

            var type = builder.ToString();
            if (IsTerminator(type))
                return;
            var fields = new List<object?>();
            var keep = KeepsFields(type);
            var groups = 0;
            // Tag 17 ends the record, and the brace groups inside it must balance.
            while ((tag = reader.ReadByte()) != 17)
            {
                if (tag == 15) groups++;
                if (tag == 16) groups--;
                if (groups < 0)
                    throw new InvalidDataException("The ACIS binary file has an unmatched subtype.");
                var value = ReadToken(tag);
                if (keep) fields.Add(value);
            }

            if (groups != 0) throw new InvalidDataException("The ACIS binary file ends inside a subtype.");
            var owned = keep ? fields.Skip(version >= 700 ? 2 : 1).ToArray() : [];
            if (keep && version < 700 && type != "transform")
                owned = [new Reference(-1), .. owned];
            // Binary records carry no explicit index, so each takes the current table count,
            // starting at 0.
            Add(_records.Count, type, owned);
        }

        // Reached when the stream ends exactly at a record boundary without a terminator; ending
        // mid-record throws from BinaryReader instead.
        throw new InvalidDataException("The ACIS binary table has no end marker.");
    }

    private static bool IsTerminator(string? type)
    {
        return type is "End-of-ACIS-data" or "End-of-ASM-data" or "Begin-of-ACIS-History-Data"
            or "Begin-of-ASM-History-Data" or "delta_state";
    }

    private void SetTolerance(double tolerance)
    {
        // A non-finite or non-positive value leaves the current tolerance unchanged.
        if (double.IsFinite(tolerance) && tolerance > 0)
            Tolerance = tolerance;
    }

    private void Add(int sequence, string type, object?[] fields)
    {
        // In text files an explicit -N index can collide with a sequence number, which also ends
        // here.
        if (!_records.TryAdd(sequence, new Record(sequence, type, fields)))
            throw new InvalidDataException("The ACIS model contains a duplicate record identifier.");
    }

    internal readonly record struct Reference(int Index);

    /// <summary>
    /// One table entry: its index, its type name (parts joined with - for multi-part binary names)
    /// and its normalized fields.
    /// </summary>
    internal sealed record Record(int Index, string Type, object?[] Fields);
}
