/*
 * Serialises the workspace held in a shared PlanarWorkspaceState into a self-contained binary
 * document, and rebuilds it from one. Export takes the state's lock, picks format 3 or 2, checks
 * that the workspace's order, name set, pen table and running totals agree, and writes a header,
 * 256 pen records and each root entity tree depth-first. Import reads and validates the whole byte
 * array into a DocumentSnapshot before handing it to the state to replace its content and advance
 * the revision. Reader and writer helpers are strictly paired: every field is written and read in
 * the same order, so a change to one side must be mirrored on the other.
 */
using System.Text;

namespace SOLROVIA.PlanarMarking.Sdk;

public sealed class PlanarDocumentOperations
{
    /// <summary>
    /// Format 3 adds the extended text block of encoded graphics, format 2 adds the optional text
    /// frame, and format 1 has neither; exports only ever produce 2 or 3.
    /// </summary>
    private const int CurrentFormatVersion = 3;
    private const int TextFrameFormatVersion = 2;
    private const int LegacyFormatVersion = 1;
    /// <summary>
    /// Written as the first four bytes and compared first on import; a mismatch becomes
    /// InvalidDocument rather than UnsupportedFormat.
    /// </summary>
    private const uint DocumentMagic = 0x31443258;
    /// <summary>
    /// No byte-order mark, and invalid input throws instead of being replaced; the thrown
    /// exceptions derive from ArgumentException, so the catch filters turn them into InvalidState
    /// on export and InvalidDocument on import.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// Shared with the rest of the workspace; every read and write of it here happens inside a lock
    /// on its SyncRoot.
    /// </summary>
    private readonly PlanarWorkspaceState _state;

    internal PlanarDocumentOperations(PlanarWorkspaceState state) => _state = state;
    internal PlanarWorkspaceState State => _state;

    /// <summary>
    /// Holds a fully parsed document so that nothing in the live workspace changes until every
    /// field has been read and checked.
    /// </summary>
    private sealed class DocumentSnapshot
    {
        internal DocumentSnapshot(IReadOnlyList<EntityState> roots, FillProfile defaultFill, TextStyle defaultTextStyle, TextLayout defaultTextLayout, IReadOnlyList<PenState> pens)
        { Roots = roots; DefaultFill = defaultFill; DefaultTextStyle = defaultTextStyle; DefaultTextLayout = defaultTextLayout; Pens = pens; }
        internal IReadOnlyList<EntityState> Roots { get; }
        internal FillProfile DefaultFill { get; }
        internal TextStyle DefaultTextStyle { get; }
        internal TextLayout DefaultTextLayout { get; }
        internal IReadOnlyList<PenState> Pens { get; }
    }

    /// <summary>
    /// Produces a document for the current workspace, or a failed result carrying the unchanged
    /// revision and entity count.
    /// </summary>
    public DocumentResult ExportDocument()
    {
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var error))
                return Failure(error);
            try
            {
                // Format 3 is used only when some entity in some tree has encoded-graphic text
                // options; otherwise format 2 is written, which omits the per-graphic text flag
                // entirely.
                var formatVersion = NeedsEncodedTextFormat()
                    ? CurrentFormatVersion
                    : TextFrameFormatVersion;
                var content = WriteSnapshot(formatVersion);
                // The same version goes into the document header, so ImportDocument's check that
                // the header matches FormatVersion holds for exported documents.
                var value = new MemoryDocument(formatVersion, content);
                return new DocumentResult(true, PlanarWorkspaceError.None,
                    _state.Revision, value, _state.Order.Count);
            }
            catch (DocumentQuotaException)
            {
                // Raised by DocumentWriter when the output would pass 16,777,216 bytes.
                return Failure(_state.Error(PlanarWorkspaceErrorCode.QuotaExceeded));
            }
            catch (Exception exception) when (exception is ArgumentException or
                InvalidOperationException or OverflowException)
            {
                // Inconsistent accounting, invalid trees, over-long strings, unencodable text and
                // checked overflows all land here.
                return Failure(_state.Error(PlanarWorkspaceErrorCode.InvalidState));
            }
        }
    }

    public DocumentResult ImportDocument(ImportDocumentRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var error))
                return Failure(error);
            // The declared version is checked before reading, and ReadSnapshot then insists the
            // header names the same version.
            var document = request.Document;
            // Formats 1 to 3 are read, and the header must carry the version the document names.
            if (document.FormatVersion is < LegacyFormatVersion or > CurrentFormatVersion)
                return Failure(_state.Error(PlanarWorkspaceErrorCode.UnsupportedFormat));
            try
            {
                // The snapshot is read and validated in full before the workspace is replaced, so a
                // damaged document leaves the content and the revision as they were.
                var snapshot = ReadSnapshot(document.Content, document.FormatVersion);
                // Replacement happens before the revision is advanced, so the returned revision
                // and count describe the imported content; the result carries the caller's own
                // document object.
                _state.ReplaceContentFromValidatedSnapshot(snapshot.Roots, snapshot.DefaultFill,
                    snapshot.DefaultTextStyle, snapshot.DefaultTextLayout, snapshot.Pens);
                _state.AdvanceRevision();
                return new DocumentResult(true, PlanarWorkspaceError.None,
                    _state.Revision, document, _state.Order.Count);
            }
            catch (UnsupportedDocumentException)
            {
                // Thrown when the header version differs from the declared FormatVersion.
                return Failure(_state.Error(PlanarWorkspaceErrorCode.UnsupportedFormat));
            }
            catch (Exception exception) when (exception is ArgumentException or
                InvalidOperationException or OverflowException or EndOfStreamException)
            {
                // Bad signatures, truncated or trailing data, invalid fields and broken quotas are
                // all reported as InvalidDocument.
                return Failure(_state.Error(PlanarWorkspaceErrorCode.InvalidDocument));
            }
        }
    }

    /// <summary>
    /// Failures report the workspace's current revision and root count, which no failing path here
    /// has changed.
    /// </summary>
    private DocumentResult Failure(PlanarWorkspaceError error)
        => new(false, error, _state.Revision, null, _state.Order.Count);

    /// <summary>
    /// Walks every entity of every tree with an explicit stack and stops at the first graphic that
    /// has text options. A node met twice, whether shared by two parents or part of a cycle,
    /// throws, and so does a walk longer than MaxEntities, so a malformed graph cannot loop forever
    /// here.
    /// </summary>
    private bool NeedsEncodedTextFormat()
    {
        var pending = new Stack<EntityState>(_state.Entities.Values);
        var visited = new HashSet<EntityState>(ReferenceEqualityComparer.Instance);
        while (pending.Count != 0)
        {
            var entity = pending.Pop();
            // The visited count grows by one per node, so with MaxEntities of 1000 the 1001st
            // distinct node throws.
            if (!visited.Add(entity) || visited.Count > _state.Options.MaxEntities)
                throw new InvalidOperationException("An entity tree is invalid.");
            if (entity.EncodedGraphic?.TextOptions is not null) return true;
            foreach (var child in entity.Children) pending.Push(child);
        }
        return false;
    }

    private byte[] WriteSnapshot(int formatVersion)
    {
        // Order, the entity map and the name set must all have one entry per root, and the pen
        // table must have exactly 256 slots, matching what ReadSnapshot demands.
        if (_state.Order.Count != _state.Entities.Count ||
            _state.Names.Count != _state.Order.Count || _state.Pens.Length != 256)
            throw new InvalidOperationException("Workspace accounting is inconsistent.");
        // Owns its stream; the byte array is copied out before disposal at the end of the method.
        using var writer = new DocumentWriter();
        writer.WriteUInt32(DocumentMagic);
        writer.WriteInt32(formatVersion);
        // This is the root count; descendants are written nested inside their parents.
        writer.WriteInt32(_state.Order.Count);
        WriteFill(writer, _state.DefaultFill);
        WriteTextStyle(writer, _state.DefaultTextStyle);
        WriteTextLayout(writer, _state.DefaultTextLayout);
        writer.WriteInt32(_state.Pens.Length);
        // A null slot stops export instead of writing a record the reader could not rebuild.
        foreach (var pen in _state.Pens)
            WritePen(writer, pen ?? throw new InvalidOperationException("A pen record is missing."));
        // These sets span all roots, so an entity, id or name reused across two trees is rejected
        // just as within one tree.
        var visited = new HashSet<EntityState>(ReferenceEqualityComparer.Instance);
        var identifiers = new HashSet<EntityId>();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // allNames checks the root names only; names, passed into WriteEntity, collects every
        // node's name, with case ignored in both.
        var allNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var nodes = 0;
        var points = 0;
        var safeBytes = 0;
        foreach (var id in _state.Order)
        {
            // Each id in Order must map to an entity with that same id, whose name is registered
            // in the workspace and not used by an earlier root.
            if (!_state.Entities.TryGetValue(id, out var entity) || !entity.Id.Equals(id) ||
                !_state.Names.Contains(entity.Name.Value) || !allNames.Add(entity.Name.Value))
                throw new InvalidOperationException("Workspace order is inconsistent.");
            // The bounds value is discarded; any of the filtered exceptions it throws turns the
            // export into InvalidState.
            _ = entity.Bounds();
            WriteEntity(writer, entity, formatVersion, 1, visited, identifiers, names,
                ref nodes, ref points, ref safeBytes);
        }
        // The stored totals must equal what the walk counted; a mismatch means the cached quotas
        // no longer describe the content.
        if (nodes != _state.TotalNodes || points != _state.TotalPoints ||
            safeBytes != _state.TotalSafeDataBytes)
            throw new InvalidOperationException("Workspace totals are inconsistent.");
        return writer.ToArray();
    }

    /// <summary>
    /// Writes one entity record and then its children recursively, counting nodes, points and image
    /// plus graphic byte costs through the ref totals. Every check runs before the entity's bytes
    /// are written, but earlier records are already in the buffer, so a thrown error leaves a
    /// partial buffer that is discarded with the writer.
    /// </summary>
    private void WriteEntity(DocumentWriter writer, EntityState entity, int formatVersion, int depth,
        HashSet<EntityState> references, HashSet<EntityId> identifiers, HashSet<string> names,
        ref int nodes, ref int points, ref int dataBytes)
    {
        // Roots start at depth 1, so at most 64 levels are allowed, the same limit ReadEntity
        // applies; the reference set catches cycles even when ids differ.
        if (depth > 64 || !references.Add(entity) || !identifiers.Add(entity.Id) ||
            !names.Add(entity.Name.Value) || !EntityTreeRules.HasValidShapeAndChildQuota(entity, _state.Options))
            throw new InvalidOperationException("An entity tree is invalid.");
        // checked makes overflow throw OverflowException, which the export handler maps to
        // InvalidState.
        nodes = checked(nodes + 1);
        points = checked(points + entity.Points.Count);
        dataBytes = checked(dataBytes + (entity.Image?.ByteCost ?? 0));
        dataBytes = checked(dataBytes + (entity.EncodedGraphic?.ByteCost ?? 0));
        if (nodes > _state.Options.MaxEntities ||
            points > _state.Options.MaxPoints || dataBytes > _state.Options.MaxSafeDataBytes)
            throw new InvalidOperationException("An entity tree exceeds workspace quotas.");
        // Record marker; ReadEntity rejects any record whose first byte differs.
        writer.WriteByte(0xA5);
        // Guid.ToByteArray yields exactly 16 bytes, which ReadEntity reads back with
        // ReadFixedBytes(16).
        writer.WriteBytes(entity.Id.Value.ToByteArray());
        // The cap is in UTF-8 bytes, not characters, and equals the read limit.
        writer.WriteString(entity.Name.Value, 512);
        writer.WriteInt32((int)entity.Kind);
        writer.WriteInt32(entity.Pen.Value);
        writer.WriteInt32(entity.Points.Count);
        foreach (var point in entity.Points)
            WritePoint(writer, point);
        // Only a valid text is written after the flag; an invalid one is restored on import as
        // default.
        writer.WriteBoolean(entity.Text.IsValid);
        if (entity.Text.IsValid)
            writer.WriteString(entity.Text.Value, 16384);
        // Written for every kind; import requires zero for kinds other than Text and ArcText.
        writer.WriteDouble(entity.TextHeight);
        writer.WriteInt32(entity.TimedPauseMilliseconds);
        WriteOptionalFill(writer, entity.Fill);
        WriteOptionalFill(writer, entity.FillSnapshot);
        WriteSequence(writer, entity.TextSequence);
        WriteOptionalTextStyle(writer, entity.TextStyle);
        WriteOptionalTextLayout(writer, entity.TextLayout);
        WriteCircle(writer, entity.Circle);
        WriteImage(writer, entity.Image);
        WriteEncoded(writer, entity.EncodedGraphic, formatVersion);
        WriteArc(writer, entity.ArcText);
        // This flag is written in every record because both exported formats carry it; format 1
        // readers skip it.
        writer.WriteBoolean(entity.TextBasis is not null);
        if (entity.TextBasis is { } basis)
        {
            WritePoint(writer, basis.GlyphX);
            WritePoint(writer, basis.GlyphY);
        }
        // The child count is written before the children, whose records follow immediately and
        // recursively.
        writer.WriteInt32(entity.Children.Count);
        foreach (var child in entity.Children)
            WriteEntity(writer, child, formatVersion, checked(depth + 1), references,
                identifiers, names, ref nodes, ref points, ref dataBytes);
    }

    /// <summary>
    /// Parses header, pens and root trees in exactly the order WriteSnapshot emits them, then
    /// requires every byte to be consumed.
    /// </summary>
    private DocumentSnapshot ReadSnapshot(byte[] content, int expectedVersion)
    {
        var reader = new DocumentReader(content);
        if (reader.ReadUInt32() != DocumentMagic)
            throw new InvalidOperationException("Document signature mismatch.");
        // A valid signature with a different version is reported as unsupported, not as a damaged
        // document.
        if (reader.ReadInt32() != expectedVersion) throw new UnsupportedDocumentException();
        // The root count alone is bounded here; nested nodes are counted against MaxEntities
        // inside ReadEntity.
        var entityCount = reader.ReadCount(_state.Options.MaxEntities);
        var defaultFill = ReadFill(reader);
        var defaultTextStyle = ReadTextStyle(reader);
        var defaultTextLayout = ReadTextLayout(reader);
        // Exactly 256 pen records are accepted, matching the export check.
        if (reader.ReadInt32() != 256) throw new InvalidOperationException("The pen record count is invalid.");
        var pens = new PenState[256];
        for (var index = 0; index < pens.Length; index++) pens[index] = ReadPen(reader);
        var roots = new List<EntityState>(entityCount);
        var identifiers = new HashSet<EntityId>();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var nodes = 0;
        var points = 0;
        var safeBytes = 0;
        // The three totals run across all roots, so quotas apply to the whole document rather than
        // to each tree.
        for (var index = 0; index < entityCount; index++)
            roots.Add(ReadEntity(reader, expectedVersion, 1, identifiers, names,
                ref nodes, ref points, ref safeBytes));
        // Extra bytes after the last record are rejected, so the byte array must contain the
        // snapshot and nothing more.
        if (!reader.AtEnd) throw new InvalidOperationException("Trailing document data is not allowed.");
        return new DocumentSnapshot(roots, defaultFill, defaultTextStyle, defaultTextLayout, pens);
    }

    /// <summary>
    /// Reads one entity record and its children, checking quotas as soon as each count is known so
    /// an oversized document fails before large allocations. Fields are read in WriteEntity's
    /// order; the text frame is read only for format 2 and later.
    /// </summary>
    private EntityState ReadEntity(DocumentReader reader, int formatVersion, int depth, HashSet<EntityId> identifiers,
        HashSet<string> names, ref int nodes, ref int points, ref int dataBytes)
    {
        // The depth check comes before the marker is read, so a 65th level fails without consuming
        // more input.
        if (depth > 64 || reader.ReadByte() != 0xA5)
            throw new InvalidOperationException("The entity record is invalid.");
        // The node is counted before its body is read; with MaxEntities of 10, the 11th record
        // anywhere in the document throws.
        nodes = checked(nodes + 1);
        if (nodes > _state.Options.MaxEntities) throw new InvalidOperationException("The entity quota is exceeded.");
        var id = new EntityId(new Guid(reader.ReadFixedBytes(16)));
        var name = new EntityName(reader.ReadString(512));
        // Ids and names are unique across the whole document, names compared with case ignored, so
        // "Logo" and "LOGO" clash.
        if (!identifiers.Add(id) || !names.Add(name.Value))
            throw new InvalidOperationException("An entity identity is duplicated.");
        var rawKind = reader.ReadInt32();
        // Undefined numeric values are rejected before the cast is used.
        if (!Enum.IsDefined<EntityKind>((EntityKind)rawKind)) throw new InvalidOperationException("The entity kind is invalid.");
        var kind = (EntityKind)rawKind;
        var pen = new PenProfileIndex(reader.ReadInt32());
        // Each entity may hold up to 4096 points, and the running total must also stay within
        // MaxPoints before the list is allocated.
        var pointCount = reader.ReadCount(4096);
        points = checked(points + pointCount);
        if (points > _state.Options.MaxPoints) throw new InvalidOperationException("The point quota is exceeded.");
        var entityPoints = new List<Point2>(pointCount);
        for (var index = 0; index < pointCount; index++) entityPoints.Add(ReadPoint(reader));
        // When the flag is 0 the text is default, the same state an invalid text had at export.
        var text = reader.ReadBoolean() ? new TextContent(reader.ReadString(16384)) : default;
        var textHeight = reader.ReadDouble();
        // Text and ArcText need a height from 1e-06 to 1e+06 as checked by
        // NumericRules.RequireRange; every other kind must store exactly 0.
        if (kind is EntityKind.Text or EntityKind.ArcText)
            NumericRules.RequireRange(textHeight, 1e-06,
                1e+06, nameof(textHeight));
        else if (textHeight != 0)
            throw new InvalidOperationException("The entity text height is invalid.");
        // The pause is taken as stored, with no range check here.
        var pause = reader.ReadInt32();
        var fill = ReadOptionalFill(reader);
        var fillSnapshot = ReadOptionalFill(reader);
        var sequence = ReadSequence(reader);
        var style = ReadOptionalTextStyle(reader);
        var layout = ReadOptionalTextLayout(reader);
        var circle = ReadCircle(reader);
        var image = ReadImage(reader);
        var encoded = ReadEncoded(reader, formatVersion);
        var arc = ReadArc(reader);
        TextFrameBasis? textBasis = null;
        // Format 1 records have no flag byte, so reading one here would misalign every later
        // field.
        if (formatVersion >= TextFrameFormatVersion && reader.ReadBoolean())
        {
            if (kind is not (EntityKind.Text or EntityKind.ArcText))
                throw new InvalidOperationException(
                    "A text frame is attached to a non-text entity.");
            // C# evaluates arguments left to right, so the first point read becomes GlyphX and the
            // second GlyphY, as written.
            textBasis = new TextFrameBasis(ReadPoint(reader), ReadPoint(reader));
            if (!textBasis.Value.IsInvertible)
                throw new InvalidOperationException("The text frame is singular.");
        }
        // The image and graphic byte costs are added after both are read, then checked against
        // MaxSafeDataBytes.
        dataBytes = checked(dataBytes + (image?.ByteCost ?? 0));
        dataBytes = checked(dataBytes + (encoded?.ByteCost ?? 0));
        if (dataBytes > _state.Options.MaxSafeDataBytes) throw new InvalidOperationException("The safe-data quota is exceeded.");
        // A group may hold at most 64 children, or MaxGroupMembers if that is smaller.
        var childCount = reader.ReadCount(Math.Min(64, _state.Options.MaxGroupMembers));
        var children = new List<EntityState>(childCount);
        // The entity is built before its children are read; they are then added to the children
        // list passed to the constructor.
        var result = new EntityState(id, name, kind, pen, entityPoints, text, textHeight, children, circle, pause, style, layout, image, encoded, arc)
        {
            Fill = fill,
            FillSnapshot = fillSnapshot,
            TextSequence = sequence,
            TextBasis = textBasis
        };
        for (var index = 0; index < childCount; index++)
            children.Add(ReadEntity(reader, formatVersion, checked(depth + 1), identifiers, names,
                ref nodes, ref points, ref dataBytes));
        // The shape and child-count rule runs after all children are read, so it sees the complete
        // subtree.
        if (!EntityTreeRules.HasValidShapeAndChildQuota(result, _state.Options))
            throw new InvalidOperationException("The entity shape is invalid.");
        return result;
    }

    /// <summary>
    /// Writes the pen fields in the order ReadPen's initializer reads them.
    /// </summary>
    private static void WritePen(DocumentWriter writer, PenState pen)
    {
        writer.WriteDouble(pen.Basic.StrengthPercent);
        writer.WriteDouble(pen.Basic.NominalRate);
        writer.WriteDouble(pen.Basic.PulseRate);
        writer.WriteDouble(pen.Extended.StartPause);
        writer.WriteDouble(pen.Extended.EndPause);
        writer.WriteDouble(pen.Extended.CornerPause);
        writer.WriteInt32(pen.Extended.PatternSlot);
        writer.WriteBoolean(pen.Disabled);
        writer.WriteBoolean(pen.Name.IsValid);
        if (pen.Name.IsValid) writer.WriteString(pen.Name.Value, 512);
        writer.WriteInt64(pen.Revision);
    }

    /// <summary>
    /// Object initializer assignments run in the order written, which matches WritePen's field
    /// order; a negative revision is rejected.
    /// </summary>
    private static PenState ReadPen(DocumentReader reader) => new()
    {
        Basic = new BasicPenProfile(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble()),
        Extended = new ExtendedPenProfile(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble(), reader.ReadInt32()),
        Disabled = reader.ReadBoolean(),
        Name = reader.ReadBoolean() ? new PenProfileName(reader.ReadString(512)) : default,
        Revision = reader.ReadNonNegativeInt64()
    };
    private static void WritePoint(DocumentWriter writer, Point2 point) { writer.WriteDouble(point.X); writer.WriteDouble(point.Y); }
    private static Point2 ReadPoint(DocumentReader reader) => new(reader.ReadDouble(), reader.ReadDouble());
    /// <summary>
    /// Spacing and angle are read as finite doubles; no further range check is applied here.
    /// </summary>
    private static void WriteFill(DocumentWriter writer, FillProfile fill) { writer.WriteDouble(fill.Spacing); writer.WriteDouble(fill.Degrees); writer.WriteBoolean(fill.CrossFill); }
    private static FillProfile ReadFill(DocumentReader reader) => new(reader.ReadDouble(), reader.ReadDouble(), reader.ReadBoolean());
    /// <summary>
    /// Optional values use a 0 or 1 flag byte followed by the value only when the flag is 1.
    /// </summary>
    private static void WriteOptionalFill(DocumentWriter writer, FillProfile? fill) { writer.WriteBoolean(fill is not null); if (fill is not null) WriteFill(writer, fill); }
    private static FillProfile? ReadOptionalFill(DocumentReader reader) => reader.ReadBoolean() ? ReadFill(reader) : null;
    /// <summary>
    /// Stores the sequence definition and its current value; prefix and suffix are each capped at
    /// 16384 UTF-8 bytes.
    /// </summary>
    private static void WriteSequence(DocumentWriter writer,
        DecimalTextSequenceState? sequence)
    {
        writer.WriteBoolean(sequence is not null);
        if (sequence is null) return;
        writer.WriteString(sequence.Definition.Prefix,
            16384);
        writer.WriteString(sequence.Definition.Suffix,
            16384);
        writer.WriteInt64(sequence.Definition.StartValue);
        writer.WriteInt64(sequence.Definition.Step);
        writer.WriteInt32(sequence.Definition.Width);
        writer.WriteInt64(sequence.CurrentValue);
    }
    /// <summary>
    /// Constructor arguments are evaluated left to right, so prefix, suffix, start, step and width
    /// are consumed in write order before the current value.
    /// </summary>
    private static DecimalTextSequenceState? ReadSequence(DocumentReader reader)
        => reader.ReadBoolean()
            ? new DecimalTextSequenceState(
                new DecimalTextSequenceDefinition(
                    reader.ReadString(16384),
                    reader.ReadString(16384),
                    reader.ReadInt64(), reader.ReadInt64(), reader.ReadInt32()),
                reader.ReadInt64())
            : null;
    /// <summary>
    /// The typeface index is written as a raw Int32 and read back without a range check here.
    /// </summary>
    private static void WriteTextStyle(DocumentWriter writer, TextStyle style) { writer.WriteInt32(style.TypefaceIndex); writer.WriteDouble(style.WidthScale); writer.WriteDouble(style.SlantDegrees); writer.WriteDouble(style.CharacterSpacing); }
    private static TextStyle ReadTextStyle(DocumentReader reader) => new(reader.ReadInt32(), reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble());
    private static void WriteOptionalTextStyle(DocumentWriter writer, TextStyle? style) { writer.WriteBoolean(style is not null); if (style is not null) WriteTextStyle(writer, style); }
    private static TextStyle? ReadOptionalTextStyle(DocumentReader reader) => reader.ReadBoolean() ? ReadTextStyle(reader) : null;
    /// <summary>
    /// Enumerations are stored as Int32 values; ReadEnum rejects any value the enum type does not
    /// define.
    /// </summary>
    private static void WriteTextLayout(DocumentWriter writer, TextLayout layout) { writer.WriteInt32((int)layout.HorizontalAlignment); writer.WriteInt32((int)layout.VerticalAlignment); writer.WriteInt32((int)layout.FlowDirection); writer.WriteDouble(layout.LineSpacing); }
    private static TextLayout ReadTextLayout(DocumentReader reader) => new(reader.ReadEnum<TextHorizontalAlignment>(), reader.ReadEnum<TextVerticalAlignment>(), reader.ReadEnum<TextFlowDirection>(), reader.ReadDouble());
    private static void WriteOptionalTextLayout(DocumentWriter writer, TextLayout? layout) { writer.WriteBoolean(layout is not null); if (layout is not null) WriteTextLayout(writer, layout); }
    private static TextLayout? ReadOptionalTextLayout(DocumentReader reader) => reader.ReadBoolean() ? ReadTextLayout(reader) : null;
    /// <summary>
    /// A circle is stored as its centre followed by two axis vectors.
    /// </summary>
    private static void WriteCircle(DocumentWriter writer, CircleState? circle)
    {
        writer.WriteBoolean(circle is not null);
        if (circle is null) return;
        WritePoint(writer, circle.Center); writer.WriteDouble(circle.Ux); writer.WriteDouble(circle.Uy); writer.WriteDouble(circle.Vx); writer.WriteDouble(circle.Vy);
    }
    private static CircleState? ReadCircle(DocumentReader reader)
    {
        if (!reader.ReadBoolean()) return null;
        var result = new CircleState(ReadPoint(reader), reader.ReadDouble(), reader.ReadDouble(),
            reader.ReadDouble(), reader.ReadDouble());
        // The bounds are computed only for validation; a circle they reject aborts the import.
        _ = result.Bounds();
        return result;
    }
    /// <summary>
    /// A placement is an origin followed by horizontal and vertical axis points.
    /// </summary>
    private static void WritePlacement(DocumentWriter writer, ImagePlacement placement) { WritePoint(writer, placement.Origin); WritePoint(writer, placement.HorizontalAxis); WritePoint(writer, placement.VerticalAxis); }
    private static ImagePlacement ReadPlacement(DocumentReader reader) => new(ReadPoint(reader), ReadPoint(reader), ReadPoint(reader));
    /// <summary>
    /// Threshold is a single byte, so it round-trips its full 0 to 255 range.
    /// </summary>
    private static void WriteProcessing(DocumentWriter writer, ImageProcessingSettings settings) { writer.WriteDouble(settings.Brightness); writer.WriteDouble(settings.Contrast); writer.WriteByte(settings.Threshold); writer.WriteBoolean(settings.Invert); writer.WriteInt32((int)settings.DitherMode); }
    private static ImageProcessingSettings ReadProcessing(DocumentReader reader) => new(reader.ReadDouble(), reader.ReadDouble(), reader.ReadByte(), reader.ReadBoolean(), reader.ReadEnum<ImageDitherMode>());
    /// <summary>
    /// Only the pixel buffer is length-prefixed; width, height, stride and format precede it.
    /// </summary>
    private static void WriteImage(DocumentWriter writer, ImageEntityState? image)
    {
        writer.WriteBoolean(image is not null); if (image is null) return;
        writer.WriteInt32(image.Source.Width); writer.WriteInt32(image.Source.Height); writer.WriteInt32(image.Source.Stride); writer.WriteInt32((int)image.Source.PixelFormat);
        writer.WriteLengthPrefixedBytes(image.Source.PixelSpan); WriteProcessing(writer, image.Processing); WritePlacement(writer, image.Placement);
    }
    /// <summary>
    /// Validates dimensions, stride and total size before reading pixels, so the length prefix must
    /// equal stride times height exactly.
    /// </summary>
    private static ImageEntityState? ReadImage(DocumentReader reader)
    {
        if (!reader.ReadBoolean()) return null;
        var width = reader.ReadInt32(); var height = reader.ReadInt32(); var stride = reader.ReadInt32();
        var format = reader.ReadEnum<ImagePixelFormat>();
        // Width and height are passed to SafeDataRules.RequireDimensions with limits of 8192 each
        // and 16,777,216 in total.
        SafeDataRules.RequireDimensions(width, height, 8192, 8192, 16777216);
        // With 3 bytes per pixel and a width of 100, the stride must be at least 300 bytes and
        // never above 32768.
        var minimumStride = checked(width * SafeDataRules.BytesPerPixel(format));
        if (stride < minimumStride || stride > 32768)
            throw new InvalidOperationException("The image stride is invalid.");
        // For stride 300 and height 50 this gives 15000, the only length the pixel field may
        // declare.
        var byteCount = checked(stride * height);
        if (byteCount > 67108864)
            throw new InvalidOperationException("The image byte quota is exceeded.");
        // Minimum and maximum are the same, so a shorter or longer pixel field is rejected.
        var pixels = reader.ReadLengthPrefixedBytes(byteCount, byteCount);
        var source = new EmbeddedImageData(width, height, stride, format, pixels);
        return new ImageEntityState(source, ReadProcessing(reader), ReadPlacement(reader));
    }
    /// <summary>
    /// Writes the graphic's content, options, packed matrix and placement; the text-control block
    /// and its flag are written only for format 3.
    /// </summary>
    private static void WriteEncoded(DocumentWriter writer, EncodedGraphicState? encoded,
        int formatVersion)
    {
        writer.WriteBoolean(encoded is not null); if (encoded is null) return;
        writer.WriteString(encoded.Content.Value, 16384);
        writer.WriteInt32((int)encoded.Options.Format); writer.WriteDouble(encoded.Options.ModuleSize);
        writer.WriteInt32(encoded.Options.QuietZoneModules); writer.WriteBoolean(encoded.Options.Invert);
        writer.WriteInt32((int)encoded.Options.ChecksumMode); writer.WriteInt32(encoded.Matrix.Width);
        writer.WriteInt32(encoded.Matrix.Height); writer.WriteLengthPrefixedBytes(encoded.Matrix.PackedSpan);
        WritePlacement(writer, encoded.Placement);
        // Format 2 stops here with no flag byte, matching ReadEncoded's version test.
        if (formatVersion < CurrentFormatVersion) return;
        var text = encoded.TextOptions;
        writer.WriteBoolean(text is not null);
        if (text is null) return;
        writer.WriteBoolean(text.ShowText);
        writer.WriteString(text.FontFamily, 124);
        writer.WriteDouble(text.FontSizeMm);
        writer.WriteDouble(text.WidthScale);
        writer.WriteDouble(text.CharacterSpacingMm);
        writer.WriteDouble(text.MarginMm);
        writer.WriteDouble(text.OffsetXmm);
        writer.WriteDouble(text.OffsetYmm);
        writer.WriteBoolean(text.FixedSizeEnabled);
        writer.WriteDouble(text.FixedWidthMm);
        writer.WriteDouble(text.FixedHeightMm);
        writer.WriteBoolean(text.ShowChecksum);
        writer.WriteBoolean(text.CustomDisplayEnabled);
        writer.WriteString(text.CustomDisplayTemplate,
            16384);
        writer.WriteInt32(text.TextPenIndex);
        writer.WriteBoolean(text.FillText);
        writer.WriteDouble(text.HatchSpacingMm);
        writer.WriteDouble(text.HatchAngleDegrees);
        writer.WriteBoolean(text.CrossHatch);
    }
    /// <summary>
    /// Reads an encoded graphic and requires its packed matrix to be exactly as long as its
    /// dimensions imply.
    /// </summary>
    private static EncodedGraphicState? ReadEncoded(DocumentReader reader,
        int formatVersion)
    {
        if (!reader.ReadBoolean()) return null;
        var content = new TextContent(reader.ReadString(16384));
        var options = new EncodedGraphicOptions(reader.ReadEnum<EncodedGraphicFormat>(), reader.ReadDouble(),
            reader.ReadInt32(), reader.ReadBoolean(), reader.ReadEnum<EncodedChecksumMode>());
        var width = reader.ReadInt32();
        var height = reader.ReadInt32();
        SafeDataRules.RequireDimensions(width, height, 512, 512, 262144);
        // One bit per module, rounded up to whole bytes: a 21 by 21 matrix has 441 modules, and
        // (441 + 7) / 8 gives 56 bytes.
        var rowByteCount = checked(width * height + 7) / 8;
        // The length prefix must equal the computed size exactly.
        var matrix = new EncodedGraphicMatrix(width, height, reader.ReadLengthPrefixedBytes(rowByteCount, rowByteCount));
        var placement = ReadPlacement(reader);
        EncodedGraphicTextOptions? text = null;
        // Older format-2 documents do not carry the extended text-control block.
        // Format 3 always carries a flag that tells whether the block follows.
        if (formatVersion >= CurrentFormatVersion && reader.ReadBoolean())
            text = new EncodedGraphicTextOptions
            {
                ShowText = reader.ReadBoolean(),
                FontFamily = reader.ReadString(124),
                FontSizeMm = reader.ReadDouble(),
                WidthScale = reader.ReadDouble(),
                CharacterSpacingMm = reader.ReadDouble(),
                MarginMm = reader.ReadDouble(),
                OffsetXmm = reader.ReadDouble(),
                OffsetYmm = reader.ReadDouble(),
                FixedSizeEnabled = reader.ReadBoolean(),
                FixedWidthMm = reader.ReadDouble(),
                FixedHeightMm = reader.ReadDouble(),
                ShowChecksum = reader.ReadBoolean(),
                CustomDisplayEnabled = reader.ReadBoolean(),
                CustomDisplayTemplate = reader.ReadString(16384),
                TextPenIndex = reader.ReadInt32(),
                FillText = reader.ReadBoolean(),
                HatchSpacingMm = reader.ReadDouble(),
                HatchAngleDegrees = reader.ReadDouble(),
                CrossHatch = reader.ReadBoolean()
            };
        return new EncodedGraphicState(content, options, matrix, placement, text);
    }
    /// <summary>
    /// Arc text is stored as centre and two axes, then start and sweep angles, direction and
    /// baseline offset.
    /// </summary>
    private static void WriteArc(DocumentWriter writer, ArcTextState? arc)
    {
        writer.WriteBoolean(arc is not null); if (arc is null) return;
        var layout = arc.Layout;
        WritePoint(writer, layout.Center); WritePoint(writer, layout.HorizontalAxis); WritePoint(writer, layout.VerticalAxis);
        writer.WriteDouble(layout.StartAngleDegrees); writer.WriteDouble(layout.SweepAngleDegrees); writer.WriteInt32((int)layout.Direction); writer.WriteDouble(layout.BaselineOffset);
    }
    /// <summary>
    /// Argument order follows the write order: three points, two angles, direction, then the
    /// offset.
    /// </summary>
    private static ArcTextState? ReadArc(DocumentReader reader) => reader.ReadBoolean()
        ? new ArcTextState(new ArcTextLayout(ReadPoint(reader), ReadPoint(reader), ReadPoint(reader), reader.ReadDouble(), reader.ReadDouble(), reader.ReadEnum<ArcTextDirection>(), reader.ReadDouble()))
        : null;

    /// <summary>
    /// Appends fields to an in-memory stream and refuses any write that would take the buffer past
    /// 16,777,216 bytes.
    /// </summary>
    private sealed class DocumentWriter : IDisposable
    {
        private readonly MemoryStream _memory = new();
        private readonly BinaryWriter _writer;
        /// <summary>
        /// The stream is left open by the BinaryWriter so that ToArray can read it after flushing
        /// and Dispose releases both.
        /// </summary>
        internal DocumentWriter() => _writer = new BinaryWriter(_memory, StrictUtf8, true);
        internal void WriteByte(byte value) { Ensure(1); _writer.Write(value); }
        internal void WriteBoolean(bool value) => WriteByte(value ? (byte)1 : (byte)0);
        internal void WriteInt32(int value) { Ensure(4); _writer.Write(value); }
        internal void WriteUInt32(uint value) { Ensure(4); _writer.Write(value); }
        internal void WriteInt64(long value) { Ensure(8); _writer.Write(value); }
        internal void WriteDouble(double value) { Ensure(8); _writer.Write(value); }
        /// <summary>
        /// Strings are stored as an Int32 byte count followed by the UTF-8 bytes; a string over its
        /// cap throws before anything is written.
        /// </summary>
        internal void WriteString(string value, int maximumBytes)
        {
            var encoded = StrictUtf8.GetBytes(value);
            if (encoded.Length > maximumBytes) throw new InvalidOperationException("A string exceeds its byte quota.");
            WriteInt32(encoded.Length); WriteBytes(encoded);
        }
        internal void WriteLengthPrefixedBytes(ReadOnlySpan<byte> value)
        { WriteInt32(value.Length); WriteBytes(value); }
        internal void WriteBytes(ReadOnlySpan<byte> value) { Ensure(value.Length); _writer.Write(value); }
        /// <summary>
        /// Flushing first makes sure every buffered field has reached the stream before it is
        /// copied.
        /// </summary>
        internal byte[] ToArray() { _writer.Flush(); return _memory.ToArray(); }
        public void Dispose() { _writer.Dispose(); _memory.Dispose(); }
        /// <summary>
        /// Written in subtraction form so adding a large count cannot overflow: at length
        /// 16,777,210 an 8-byte write fails because 16,777,210 exceeds 16,777,208.
        /// </summary>
        private void Ensure(int additional)
        {
            if (additional < 0 || _memory.Length > 16777216 - additional)
                throw new DocumentQuotaException();
        }
    }
    /// <summary>
    /// Reads fields from a byte array with a forward-only offset, throwing on short input and on
    /// values that break the format's rules.
    /// </summary>
    private sealed class DocumentReader
    {
        private readonly byte[] _content;
        private int _offset;
        internal DocumentReader(byte[] content) => _content = content ?? throw new ArgumentNullException(nameof(content));
        /// <summary>
        /// True only when every byte has been consumed, which ReadSnapshot requires.
        /// </summary>
        internal bool AtEnd => _offset == _content.Length;
        internal byte ReadByte()
        {
            Require(1);
            return _content[_offset++];
        }
        internal bool ReadBoolean()
        {
            var value = ReadByte();
            // Only 0 and 1 are accepted, so each Boolean has one valid encoding.
            if (value > 1) throw new InvalidOperationException("A Boolean field is invalid.");
            return value == 1;
        }
        internal int ReadInt32()
        {
            Require(4);
            var value = BitConverter.ToInt32(_content, _offset);
            _offset += 4;
            return value;
        }
        internal uint ReadUInt32()
        {
            Require(4);
            var value = BitConverter.ToUInt32(_content, _offset);
            _offset += 4;
            return value;
        }
        internal long ReadInt64()
        {
            Require(8);
            var value = BitConverter.ToInt64(_content, _offset);
            _offset += 8;
            return value;
        }
        /// <summary>
        /// Used for pen revisions, which must not be negative.
        /// </summary>
        internal long ReadNonNegativeInt64()
        {
            var value = ReadInt64();
            if (value < 0) throw new InvalidOperationException("A revision is invalid.");
            return value;
        }
        internal double ReadDouble()
        {
            Require(8);
            var value = BitConverter.ToDouble(_content, _offset);
            _offset += 8;
            // NaN and both infinities are rejected for every double, so later range checks see
            // only finite numbers.
            if (!double.IsFinite(value)) throw new InvalidOperationException("A numeric field is not finite.");
            return value;
        }
        /// <summary>
        /// Counts are Int32 values in 0 to maximum; a negative value cannot slip through as a huge
        /// allocation size.
        /// </summary>
        internal int ReadCount(int maximum)
        {
            var value = ReadInt32();
            if (value < 0 || value > maximum) throw new InvalidOperationException("A count is outside its quota.");
            return value;
        }
        internal T ReadEnum<T>() where T : struct, Enum
        {
            var value = ReadInt32();
            if (!Enum.IsDefined(typeof(T), value)) throw new InvalidOperationException("An enumeration field is invalid.");
            return (T)Enum.ToObject(typeof(T), value);
        }
        /// <summary>
        /// The byte length is limited before reading, then decoded strictly, so invalid UTF-8
        /// throws.
        /// </summary>
        internal string ReadString(int maximumBytes)
        {
            var length = ReadCount(maximumBytes);
            var bytes = ReadFixedBytes(length);
            return StrictUtf8.GetString(bytes);
        }
        /// <summary>
        /// Used where the exact length is known in advance, with minimum and maximum equal.
        /// </summary>
        internal byte[] ReadLengthPrefixedBytes(int minimum, int maximum)
        {
            var length = ReadInt32();
            if (length < minimum || length > maximum) throw new InvalidOperationException("A byte field has an invalid length.");
            return ReadFixedBytes(length);
        }
        internal byte[] ReadFixedBytes(int length)
        {
            Require(length);
            var result = new byte[length];
            Buffer.BlockCopy(_content, _offset, result, 0, length);
            _offset += length;
            return result;
        }
        /// <summary>
        /// Comparing the offset with the length minus the count avoids overflow; a negative count
        /// or a short array raises EndOfStreamException, reported as InvalidDocument.
        /// </summary>
        private void Require(int count)
        {
            if (count < 0 || _offset > _content.Length - count) throw new EndOfStreamException();
        }
    }
    /// <summary>
    /// Private markers that let the handlers tell a version mismatch and a size overrun apart from
    /// other failures.
    /// </summary>
    private sealed class UnsupportedDocumentException : Exception;
    private sealed class DocumentQuotaException : Exception;
}
