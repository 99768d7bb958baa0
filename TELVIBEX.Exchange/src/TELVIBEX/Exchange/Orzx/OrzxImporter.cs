/*
 * Reads a whole file into memory, turns it through ReadRecords into records carrying a key, a
 * value type and an offset, and builds Body instances from the named objects among them. Import
 * derives sets of name-record offsets for barcode, QR code, helper text, fill source and spiral
 * owners, runs one generic geometry pass and then one pass per object kind, and hands every result
 * to BuildCompositeBodies. Pen 0 settings are read during Import and kept in _pen0Settings, which
 * CreatePenMetadata and WriteImportDiagnostics read afterwards, so Import must be enumerated
 * before either is called.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Exchange.Orzx;

internal sealed partial class OrzxImporter
{
    private const byte RecordMarker = 0x2C;
    /// <summary>
    /// String records under this key form nameRecords, whose offsets the lookups below use to tie
    /// geometry, GUIDs and settings to an owning object.
    /// </summary>
    private const uint NameKey = 790960191u;
    private const uint PenKey = 671017703u;
    private const uint RectanglePoint0Key = 1638627652u;
    private const uint RectanglePoint1Key = 1701471475u;
    private const uint RectanglePoint2Key = 1747534378u;
    private const uint RectanglePoint3Key = 1827168157u;
    private const uint PolygonCenterKey = 943285061u;
    private const uint PolygonRadiusXKey = 1167519486u;
    private const uint PolygonRadiusYKey = 1626690558u;
    private const uint CircleCenterKey = 448157824u;
    private const uint CircleRadiusKey = 2562093494u;
    private const uint BezierStartKey = 676310248u;
    private const uint BezierControl1Key = 852091226u;
    private const uint BezierControl2Key = 906558701u;
    private const uint BezierEndKey = 1066059651u;
    private const uint TextContentKey = 2077828566u;
    private const uint TextPositionKey = 1305885926u;
    private const uint TextHeightKey = 1397735318u;
    private const uint FontNameKey = 3427858227u;
    private const uint SpiralPenKey = 3837017173u;
    private const uint ObjectGuidKey = 962981423u;
    private const uint ImagePathKey = 212217506u;
    private const uint DelayMsKey = 3759107269u;
    private const uint InputMessageKey = 59930355u;
    private const uint InputMessageEnabledKey = 2476850185u;
    private const uint OutputPortIndexKey = 1047560029u;
    private const uint OutputLevelKey = 1188531260u;
    private const uint FillSlotEnabledKey = 288270729u;
    private const uint FillAngleKey = 2898639940u;
    private const uint FillSpacingKey = 705051914u;
    /// <summary>
    /// The eight Pen0 keys are read only by ReadPen0Settings.
    /// </summary>
    private const uint Pen0PassesKey = 2639411558u;
    private const uint Pen0SpeedKey = 3682151733u;
    private const uint Pen0PowerKey = 1820979397u;
    private const uint Pen0FrequencyKey = 3787471891u;
    private const uint Pen0StartDelayKey = 522169966u;
    private const uint Pen0EndDelayKey = 3010407084u;
    private const uint Pen0HatchDelayKey = 809402591u;
    private const uint Pen0PolyDelayKey = 3764576664u;

    private const string ImportParamsLogCategory = "orzx_import_params";
    /// <summary>
    /// Column names for the diagnostic row, in the same order as the thirteen entries built in
    /// WriteImportDiagnostics, so adding a column means changing both.
    /// </summary>
    private const string ImportParamsLogHeader = "timestamp,stage,file,hasAny,bodies,docHash,docName,docEntityCount,currentPen,importedPenNumbers,penSettings,bodySnapshots,docPenSnapshots";

    private readonly string _fileName;
    private readonly byte[] _data;
    /// <summary>
    /// Set only when Import is enumerated; before that it holds its type's default value.
    /// </summary>
    private OrzxPenSettings _pen0Settings;
    private readonly ModelImportBodyDefaults _BodyDefaults;

    public OrzxImporter(string fileName, ModelImportBodyDefaults? bodyDefaults = null)
    {
        _fileName = fileName;
        // Without explicit defaults they are captured from the current core document, which may be
        // absent.
        _BodyDefaults = bodyDefaults ?? ModelImportBodyDefaults.Capture(CoreContext.Current?.Document);
        // The file is read eagerly, so a missing or unreadable file throws from the constructor
        // rather than from Import.
        _data = File.ReadAllBytes(fileName);
    }

    /// <summary>
    /// As an iterator, none of this runs, and _pen0Settings stays unset, until the caller starts
    /// enumerating; each new enumeration re-reads the records and rebuilds every body.
    /// </summary>
    public IEnumerable<Body> Import()
    {
        // Materialized once so the many scans below share one list.
        var records = ReadRecords().ToList();
        var pen0Settings = ReadPen0Settings(records);
        _pen0Settings = pen0Settings;
        var nameRecords = records
            .Where(r => r.Key == NameKey && r.Type == OrzxValueType.String && !string.IsNullOrWhiteSpace(r.StringValue))
            .ToList();

        int nextIndex = 1;
        var importedInfos = new List<ImportedBodyInfo>();
        // Order matters: QR code names are found with no exclusions, and barcode detection then
        // excludes them so no name is claimed by both. Helper text names are found per kind and
        // merged so the text pass can skip them.
        var qrCodeNameOffsets = FindQrCodeNameOffsets(records, nameRecords, new HashSet<int>()).ToHashSet();
        var barcodeNameOffsets = FindBarcodeNameOffsets(records, nameRecords, qrCodeNameOffsets).ToHashSet();
        var barcodeTextNameOffsets = FindCodeHelperTextNameOffsets(records, nameRecords, barcodeNameOffsets).ToHashSet();
        var qrCodeTextNameOffsets = FindCodeHelperTextNameOffsets(records, nameRecords, qrCodeNameOffsets).ToHashSet();
        var codeTextNameOffsets = barcodeTextNameOffsets.Concat(qrCodeTextNameOffsets).ToHashSet();
        var fillSourceNameOffsets = FindFillSourceNameOffsets(nameRecords);
        var spiralNameOffsets = nameRecords
            .Where(r => IsSpiralObjectName(r.StringValue))
            .Select(r => r.Offset)
            .ToHashSet();

        // The generic pass drops unnamed or "No Name" geometry and every name kind that a
        // dedicated pass below handles, so each object is emitted once.
        foreach (var geometry in ExtractStructuredPointLists(records, nameRecords)
                     .Concat(ExtractParametricPolygons(records, nameRecords))
                     .Where(geometry => !string.IsNullOrWhiteSpace(geometry.Name) &&
                                        !geometry.Name.Equals("No Name", StringComparison.OrdinalIgnoreCase))
                     .Where(geometry => !IsTextObjectName(geometry.Name))
                     .Where(geometry => !IsTrueTypeGlyphName(geometry.Name))
                     .Where(geometry => !IsSpiralObjectName(geometry.Name))
                     .Where(geometry => !IsRectangleObjectName(geometry.Name))
                     .Where(geometry => !IsPolygonObjectName(geometry.Name))
                     .Where(geometry => !IsCircleObjectName(geometry.Name))
                     .Where(geometry => !IsCurveObjectName(geometry.Name))
                     .Where(geometry => !IsImageObjectName(geometry.Name))
                     .Where(geometry => !IsDelayTimerObjectName(geometry.Name))
                     .Where(geometry => !IsInputPortObjectName(geometry.Name))
                     .Where(geometry => !IsOutputPortObjectName(geometry.Name))
                     .Where(geometry => !IsFillObjectName(geometry.Name))
                     .Where(geometry =>
                     {
                         // Geometry is also dropped when its owning name belongs to a barcode, QR
                         // code, spiral or fill source, or when IsTextHelperFillObject flags that
                         // owner against the barcode and QR code sets.
                         var ownerOffset = FindOwnerNameOffset(nameRecords, geometry.Offset);
                         return !barcodeNameOffsets.Contains(ownerOffset) &&
                                !qrCodeNameOffsets.Contains(ownerOffset) &&
                                !spiralNameOffsets.Contains(ownerOffset) &&
                                !fillSourceNameOffsets.Contains(ownerOffset) &&
                                !IsTextHelperFillObject(records, nameRecords, ownerOffset, barcodeNameOffsets, qrCodeNameOffsets);
                     }))
        {
            var body = CreateMappedBody(geometry, nextIndex);
            // Pen number comes from at most 64 records lying before the geometry offset, taken in
            // reverse list order.
            body.PenNumber = GetPenNumber(records.Where(r => r.Offset < geometry.Offset).Reverse().Take(64));
            importedInfos.Add(CreateImportedBodyInfo(body, geometry.Offset, nameRecords, records));
            nextIndex++;
        }

        // The dedicated passes name their bodies themselves, so each locates its name record by
        // body name before the GUID lookup.
        foreach (var body in ExtractBarcodeBodies(records, nameRecords, barcodeNameOffsets))
        {
            importedInfos.Add(CreateImportedBodyInfo(body, FindNameOffset(nameRecords, body.Name), records));
            nextIndex++;
        }

        foreach (var body in ExtractQrCodeBodies(records, nameRecords, qrCodeNameOffsets))
        {
            importedInfos.Add(CreateImportedBodyInfo(body, FindNameOffset(nameRecords, body.Name), records));
            nextIndex++;
        }

        foreach (var body in ExtractRectangleBodies(records, nameRecords))
        {
            importedInfos.Add(CreateImportedBodyInfo(body, FindNameOffset(nameRecords, body.Name), records));
            nextIndex++;
        }

        foreach (var body in ExtractPolygonBodies(records, nameRecords))
        {
            importedInfos.Add(CreateImportedBodyInfo(body, FindNameOffset(nameRecords, body.Name), records));
            nextIndex++;
        }

        // Circles get fillSourceNameOffsets, as fills do below, so both passes see the same set of
        // fill source names.
        foreach (var body in ExtractCircleBodies(records, nameRecords, fillSourceNameOffsets))
        {
            importedInfos.Add(CreateImportedBodyInfo(body, FindNameOffset(nameRecords, body.Name), records));
            nextIndex++;
        }

        foreach (var body in ExtractBezierBodies(records, nameRecords))
        {
            importedInfos.Add(CreateImportedBodyInfo(body, FindNameOffset(nameRecords, body.Name), records));
            nextIndex++;
        }

        foreach (var body in ExtractSpiralBodies(records, nameRecords))
        {
            importedInfos.Add(CreateImportedBodyInfo(body, FindNameOffset(nameRecords, body.Name), records));
            nextIndex++;
        }

        // Helper text of barcodes and QR codes is excluded here.
        foreach (var body in ExtractTextBodies(records, nameRecords, codeTextNameOffsets))
        {
            importedInfos.Add(CreateImportedBodyInfo(body, FindNameOffset(nameRecords, body.Name), records));
            nextIndex++;
        }

        foreach (var body in ExtractImageBodies(records, nameRecords))
        {
            importedInfos.Add(CreateImportedBodyInfo(body, FindNameOffset(nameRecords, body.Name), records));
            nextIndex++;
        }

        foreach (var body in ExtractDelayTimerBodies(records, nameRecords))
        {
            importedInfos.Add(CreateImportedBodyInfo(body, FindNameOffset(nameRecords, body.Name), records));
            nextIndex++;
        }

        foreach (var body in ExtractInputPortBodies(records, nameRecords))
        {
            importedInfos.Add(CreateImportedBodyInfo(body, FindNameOffset(nameRecords, body.Name), records));
            nextIndex++;
        }

        foreach (var body in ExtractOutputPortBodies(records, nameRecords))
        {
            importedInfos.Add(CreateImportedBodyInfo(body, FindNameOffset(nameRecords, body.Name), records));
            nextIndex++;
        }

        foreach (var body in ExtractFillBodies(records, nameRecords, fillSourceNameOffsets))
        {
            importedInfos.Add(CreateImportedBodyInfo(body, FindNameOffset(nameRecords, body.Name), records));
            nextIndex++;
        }

        // Every collected info, with its name offset and object GUID, goes to
        // BuildCompositeBodies; pen 0 settings are applied to each returned body just before it is
        // yielded.
        foreach (var body in BuildCompositeBodies(importedInfos, nameRecords, records))
        {
            ApplyImportedPenSettings(body, pen0Settings);
            yield return body;
        }
    }

    /// <summary>
    /// Returns Empty when no pen 0 key was read. Otherwise it lists distinct pen numbers from 0 to
    /// 255 in first-seen order, inserts 0 at the front only if missing, and gives every pen the
    /// same pen 0 values with delays unchanged. For pens 3 then 0 nothing is inserted, so the
    /// second argument is 3; for pens 3 then 5 the list becomes 0, 3, 5 and it is 0. Null bodies
    /// yield pen 0 alone.
    /// </summary>
    public ModelImportMetadata CreatePenMetadata(IEnumerable<Body>? importedBodies)
    {
        if (!_pen0Settings.HasAny)
            return ModelImportMetadata.Empty;

        var usedIndexes = importedBodies?.Select(body => body.PenNumber)
            .Where(index => index >= 0 && index < 256)
            .Distinct()
            .ToList() ?? [];
        if (!usedIndexes.Contains(0))
            usedIndexes.Insert(0, 0);

        var settings = _pen0Settings;
        return new ModelImportMetadata(
            usedIndexes.Select(index => new ModelImportPenSettings
            {
                Index = index,
                UseDefault = false,
                Passes = Math.Max(1, settings.Passes),
                Speed = settings.Speed,
                Power = settings.Power,
                Frequency = settings.Frequency,
                StartDelay = settings.StartDelay,
                EndDelay = settings.EndDelay,
                HatchDelay = settings.HatchDelay,
                PolyDelay = settings.PolyDelay
            }),
            usedIndexes[0]);
    }

    /// <summary>
    /// Builds one CSV row matching ImportParamsLogHeader; any exception while gathering values is
    /// swallowed, so diagnostics never interrupt an import.
    /// </summary>
    public void WriteImportDiagnostics(string stage, IEnumerable<Body>? importedBodies)
    {
        try
        {
            // Null bodies are dropped here, so FormatBody never sees one.
            var bodies = importedBodies?.Where(body => body != null).ToList() ?? [];
            var document = CoreContext.Current?.Document;
            // Unlike CreatePenMetadata, only negative indexes are dropped and the rest are sorted
            // ascending.
            var usedPenIndexes = bodies.Select(body => body.PenNumber)
                .Where(index => index >= 0)
                .Distinct()
                .OrderBy(index => index)
                .ToList();
            var modelPens = document?.Pens == null
                ? "document-or-pens-null"
                : string.Join(";", usedPenIndexes.Select(index => $"{index}:{FormatPen(document.Pens.GetPen(index))}"));

            // RuntimeHelpers.GetHashCode gives an identity hash, so docHash tells document
            // instances apart even if the type overrides GetHashCode. The body count is left
            // unquoted since it holds only digits.
            string[] columns =
            {
                Csv(DateTime.Now.ToString("O")),
                Csv(stage),
                Csv(_fileName),
                Csv(_pen0Settings.HasAny.ToString()),
                bodies.Count.ToString(),
                Csv(document == null ? "null" : RuntimeHelpers.GetHashCode(document).ToString()),
                Csv(document?.Name ?? ""),
                Csv(document?.EntityCount.ToString() ?? ""),
                Csv(document?.Pens?.CurrentIndex.ToString() ?? ""),
                Csv(string.Join(";", usedPenIndexes)),
                Csv(FormatPenSettings(_pen0Settings)),
                Csv(string.Join(" || ", bodies.Select(FormatBody))),
                Csv(modelPens)
            };
            _ = string.Join(",", columns);
        }
        catch
        {
        }
    }

    /// <summary>
    /// For geometry that is not itself a name record: maps its offset to the owning name record,
    /// then defers to the offset overload.
    /// </summary>
    private ImportedBodyInfo CreateImportedBodyInfo(
        Body body,
        int geometryOffset,
        List<OrzxRecord> nameRecords,
        List<OrzxRecord> records)
    {
        var nameOffset = FindOwnerNameOffset(nameRecords, geometryOffset);
        return CreateImportedBodyInfo(body, nameOffset, records);
    }

    private ImportedBodyInfo CreateImportedBodyInfo(
        Body body,
        int nameOffset,
        List<OrzxRecord> records)
    {
        // Both overloads end here with a name record offset, which is what the GUID lookup
        // expects.
        var objectGuid = GetObjectGuid(records, nameOffset);
        return new ImportedBodyInfo(body, nameOffset, objectGuid);
    }

    /// <summary>
    /// HasAny checks keys only, while each value falls back to a default when no record of the
    /// expected type exists: a file with only a speed key gives HasAny true, its speed, and 1 pass,
    /// power 75, frequency 30 for the rest.
    /// </summary>
    private OrzxPenSettings ReadPen0Settings(List<OrzxRecord> records)
    {
        var hasAny = records.Any(r => r.Key is Pen0PassesKey or Pen0SpeedKey or Pen0PowerKey or Pen0FrequencyKey or
            Pen0StartDelayKey or Pen0EndDelayKey or Pen0HatchDelayKey or Pen0PolyDelayKey);
        return new OrzxPenSettings(
            hasAny,
            GetIntRecord(records, Pen0PassesKey, 1),
            GetIntRecord(records, Pen0SpeedKey, 1000),
            GetIntRecord(records, Pen0PowerKey, 75),
            GetSingleRecord(records, Pen0FrequencyKey, 30d),
            GetIntRecord(records, Pen0StartDelayKey, 0),
            GetIntRecord(records, Pen0EndDelayKey, 100),
            GetIntRecord(records, Pen0HatchDelayKey, 50),
            GetIntRecord(records, Pen0PolyDelayKey, 80));
    }

    /// <summary>
    /// Takes the first record in list order with the key and a type of underlying value zero or
    /// Int32B; later duplicates are ignored and no match gives the fallback.
    /// </summary>
    private static int GetIntRecord(List<OrzxRecord> records, uint key, int fallback)
        => records.FirstOrDefault(r => r.Key == key && (r.Type == 0 || r.Type == OrzxValueType.Int32B))?.IntValue ?? fallback;

    /// <summary>
    /// A missing record and a null SingleValue both yield the fallback.
    /// </summary>
    private static double GetSingleRecord(List<OrzxRecord> records, uint key, double fallback)
        => records.FirstOrDefault(r => r.Key == key && r.Type == OrzxValueType.Single)?.SingleValue is float value
            ? value
            : fallback;

    /// <summary>
    /// Skips the body when no pen 0 key was read, or when the shape, null body included, is not
    /// engravable or has no engraving. Passes is clamped so 0 becomes 1, and each delay is divided
    /// by 1000, so an end delay of 100 becomes 0.1.
    /// </summary>
    private static void ApplyImportedPenSettings(Body body, OrzxPenSettings penSettings)
    {
        if (!penSettings.HasAny)
            return;

        if (body?.Shape is not IEngravable engravable || engravable.Engraving == null)
            return;

        var engraving = engravable.Engraving;
        engraving.Passes = Math.Max(1, penSettings.Passes);
        engraving.Speed = penSettings.Speed;
        engraving.Power = penSettings.Power;
        engraving.Frequency = penSettings.Frequency;
        engraving.StartDelay = penSettings.StartDelay / 1000d;
        engraving.EndDelay = penSettings.EndDelay / 1000d;
        engraving.HatchDelay = penSettings.HatchDelay / 1000d;
        engraving.PolyDelay = penSettings.PolyDelay / 1000d;
    }

    /// <summary>
    /// Unlike the body overload, delays are copied without dividing by 1000, and UseDefault is
    /// cleared.
    /// </summary>
    private static void ApplyImportedPenSettings(PenConfig pen, OrzxPenSettings penSettings)
    {
        pen.UseDefault = false;
        pen.Passes = Math.Max(1, penSettings.Passes);
        pen.Speed = penSettings.Speed;
        pen.Power = penSettings.Power;
        pen.Frequency = penSettings.Frequency;
        pen.StartDelay = penSettings.StartDelay;
        pen.EndDelay = penSettings.EndDelay;
        pen.HatchDelay = penSettings.HatchDelay;
        pen.PolyDelay = penSettings.PolyDelay;
    }

    /// <summary>
    /// Always quotes, doubles inner quotes and turns CR and LF into spaces so the row stays on one
    /// line: a"b becomes "a""b", and null gives an empty quoted field.
    /// </summary>
    private static string Csv(string? value)
    {
        value ??= "";
        return "\"" + value.Replace("\"", "\"\"").Replace("\r", " ").Replace("\n", " ") + "\"";
    }

    private static string FormatPenSettings(OrzxPenSettings settings)
        => $"hasAny={settings.HasAny};passes={settings.Passes};speed={settings.Speed};power={settings.Power};" +
           $"frequency={settings.Frequency};startDelay={settings.StartDelay};endDelay={settings.EndDelay};" +
           $"hatchDelay={settings.HatchDelay};polyDelay={settings.PolyDelay}";

    private static string FormatPen(PenConfig? pen)
    {
        if (pen == null)
            return "null";

        return $"useDefault={pen.UseDefault};passes={pen.Passes};speed={pen.Speed};power={pen.Power};" +
               $"frequency={pen.Frequency};startDelay={pen.StartDelay};endDelay={pen.EndDelay};" +
               $"hatchDelay={pen.HatchDelay};polyDelay={pen.PolyDelay};color=0x{pen.ColorArgb:X8}";
    }

    /// <summary>
    /// Groups also list the type and engraving of at most their first 12 leaf shapes.
    /// </summary>
    private static string FormatBody(Body body)
    {
        var shape = body.Shape;
        var formatted = $"{body.Name}|pen={body.PenNumber}|shape={shape?.GetType().Name ?? "null"}|engraving={FormatEngraving(shape as IEngravable)}";
        if (shape is Group2D group)
        {
            var leaves = group.EnumerateLeafShapes()
                .Take(12)
                .Select(leaf => $"{leaf.GetType().Name}:{FormatEngraving(leaf as IEngravable)}");
            formatted += "|leaves=[" + string.Join(";", leaves) + "]";
        }

        return formatted;
    }

    /// <summary>
    /// Returns "null" both for a non-engravable shape and for one without engraving.
    /// </summary>
    private static string FormatEngraving(IEngravable? engravable)
    {
        var cfg = engravable?.Engraving;
        if (cfg == null)
            return "null";

        return $"passes={cfg.Passes};speed={cfg.Speed};power={cfg.Power};frequency={cfg.Frequency};" +
               $"startDelayMs={cfg.StartDelay};endDelayMs={cfg.EndDelay};hatchDelayMs={cfg.HatchDelay};polyDelayMs={cfg.PolyDelay}";
    }
}
