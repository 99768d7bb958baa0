/*
 * Holds the full state of a calibration bench session as one flat record that System.Text.Json can
 * read and write, and rebuilds that record from a dictionary of raw JSON elements. Each property
 * has an explicit camelCase JSON name and JsonRequired, so reading JSON fails when any key is
 * absent, even for properties whose value may be null. FromLegacy0514 uses a different key scheme.
 * It first checks that the dictionary holds exactly the expected key set, then decodes each
 * element into its property through a local helper, keeping Focus as raw JSON text instead. The
 * result is built in one object initializer because every property is init-only.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using SOLROVIA.CalibrationBench;

namespace SOLROVIA.CalibrationBench;

/// <summary>
/// The class is sealed and internal, and its setters are init-only, so values are fixed once an
/// object initializer or the deserializer has finished. Arrays and dictionaries it points to can
/// still be changed in place by whoever holds them. There is no constructor logic, so a snapshot is
/// exactly what the JSON or FromLegacy0514 supplied.
/// </summary>
internal sealed class BenchSessionSnapshot
{
    /// <summary>
    /// JsonRequired checks only that the key is present in the JSON object. Under default options a
    /// present null still deserializes, so Id and the other non-nullable strings can end up null.
    /// </summary>
    [JsonPropertyName("id")] [JsonRequired] public string Id { get; init; }
    [JsonPropertyName("geometry")] [JsonRequired] public BenchGeometry Geometry { get; init; }
    [JsonPropertyName("method")] [JsonRequired] public BenchMethod Method { get; init; }
    [JsonPropertyName("boardSerial")] [JsonRequired] public string BoardSerial { get; init; }
    [JsonPropertyName("baselinePath")] [JsonRequired] public string BaselinePath { get; init; }
    /// <summary>
    /// System.Text.Json writes byte[] as a Base64 string and reads it back from one, so Baseline
    /// and Candidate appear in the JSON as text, not as arrays of numbers.
    /// </summary>
    [JsonPropertyName("baseline")] [JsonRequired] public byte[] Baseline { get; init; }
    [JsonPropertyName("candidate")] [JsonRequired] public byte[] Candidate { get; init; }
    [JsonPropertyName("referenceS")] [JsonRequired] public double ReferenceS { get; init; }
    [JsonPropertyName("measurementMarked")] [JsonRequired] public bool MeasurementMarked { get; init; }
    [JsonPropertyName("candidateMarked")] [JsonRequired] public bool CandidateMarked { get; init; }
    /// <summary>
    /// Because the type is object?, reading stores a boxed JsonElement for any non-null value and
    /// null for JSON null. Callers must inspect the element themselves, and RawScale below behaves
    /// the same way.
    /// </summary>
    [JsonPropertyName("rawMeasurements")] [JsonRequired] public object? RawMeasurements { get; init; }
    [JsonPropertyName("phoneEvidence")] [JsonRequired] public object? PhoneEvidence { get; init; }
    [JsonPropertyName("checkPhotoEvidence")] [JsonRequired] public object? CheckPhotoEvidence { get; init; }
    [JsonPropertyName("measurementReceipt")] [JsonRequired] public string MeasurementReceipt { get; init; }
    [JsonPropertyName("checkReceipt")] [JsonRequired] public string CheckReceipt { get; init; }
    [JsonPropertyName("resultSummary")] [JsonRequired] public string ResultSummary { get; init; }
    /// <summary>
    /// Focus is a string, but FromLegacy0514 fills it with the raw JSON text of the stored element
    /// rather than a decoded value. A stored object {"x":1} becomes the string {"x":1}, and a
    /// stored JSON string "a" becomes three characters, with both quote marks kept.
    /// </summary>
    [JsonPropertyName("focus")] [JsonRequired] public string? Focus { get; init; }
    [JsonPropertyName("focusPosition")] [JsonRequired] public int FocusPosition { get; init; }
    /// <summary>
    /// These arrays are nullable, so a JSON null leaves the property null. That is distinct from an
    /// empty array [], and both pass JsonRequired.
    /// </summary>
    [JsonPropertyName("lastFocusValues")] [JsonRequired] public double[]? LastFocusValues { get; init; }
    [JsonPropertyName("lastPlaneGroups")] [JsonRequired] public BenchFocusGroup[]? LastPlaneGroups { get; init; }
    /// <summary>
    /// A jagged double[][] maps to nested JSON arrays. Each row is its own array, and nothing here
    /// requires the rows to share a length.
    /// </summary>
    [JsonPropertyName("lastPlaneValues")] [JsonRequired] public double[][]? LastPlaneValues { get; init; }
    [JsonPropertyName("lastPlaneSpread")] [JsonRequired] public double? LastPlaneSpread { get; init; }
    [JsonPropertyName("lastCornerSpread")] [JsonRequired] public double? LastCornerSpread { get; init; }
    /// <summary>
    /// The Plane* and Bow* arrays are separate properties with no length rule between them here.
    /// PlaneCenters, PlaneSteps, PlaneMask, PlaneRecorded and PlaneGeometric are kept exactly as
    /// read, whatever their lengths.
    /// </summary>
    [JsonPropertyName("planeCenters")] [JsonRequired] public double[] PlaneCenters { get; init; }
    [JsonPropertyName("planeSteps")] [JsonRequired] public double[] PlaneSteps { get; init; }
    [JsonPropertyName("planeMask")] [JsonRequired] public bool[] PlaneMask { get; init; }
    /// <summary>
    /// double?[] allows null per element, so [1.5, null] is valid and gives a two-slot array whose
    /// second slot has no value.
    /// </summary>
    [JsonPropertyName("planeRecorded")] [JsonRequired] public double?[] PlaneRecorded { get; init; }
    [JsonPropertyName("planeRound")] [JsonRequired] public int PlaneRound { get; init; }
    [JsonPropertyName("planeGeometric")] [JsonRequired] public bool[] PlaneGeometric { get; init; }
    [JsonPropertyName("focusGeometric")] [JsonRequired] public bool FocusGeometric { get; init; }
    [JsonPropertyName("bowCenters")] [JsonRequired] public double[] BowCenters { get; init; }
    [JsonPropertyName("bowSteps")] [JsonRequired] public double[] BowSteps { get; init; }
    [JsonPropertyName("bowMask")] [JsonRequired] public bool[] BowMask { get; init; }
    [JsonPropertyName("bowRecorded")] [JsonRequired] public double?[] BowRecorded { get; init; }
    /// <summary>
    /// LastBowValues follows the same nullable jagged shape as LastPlaneValues: the outer array may
    /// be null, and each row is a separate double array.
    /// </summary>
    [JsonPropertyName("lastBowValues")] [JsonRequired] public double[][]? LastBowValues { get; init; }
    [JsonPropertyName("bowRound")] [JsonRequired] public int BowRound { get; init; }
    [JsonPropertyName("bowApplied")] [JsonRequired] public bool BowApplied { get; init; }
    /// <summary>
    /// BowSingleGroup is int? and may be null, while BowSingleBend beside it is a plain double and
    /// must be a JSON number.
    /// </summary>
    [JsonPropertyName("bowSingleGroup")] [JsonRequired] public int? BowSingleGroup { get; init; }
    [JsonPropertyName("bowSingleBend")] [JsonRequired] public double BowSingleBend { get; init; }
    [JsonPropertyName("focusCheck")] [JsonRequired] public BenchFocusCheck FocusCheck { get; init; }
    [JsonPropertyName("lastFocusCheckValues")] [JsonRequired] public double[][]? LastFocusCheckValues { get; init; }
    [JsonPropertyName("lastFocusCheckGroups")] [JsonRequired] public BenchFocusGroup[]? LastFocusCheckGroups { get; init; }
    /// <summary>
    /// In FromLegacy0514 each property named Stored... is read from an underscore-prefixed key,
    /// such as _lastFocusCheckStamp, rather than from a &lt;Name&gt;k__BackingField key. Here their
    /// JSON names are the camelCase stored... forms.
    /// </summary>
    [JsonPropertyName("storedLastFocusCheckStamp")] [JsonRequired] public string? StoredLastFocusCheckStamp { get; init; }
    [JsonPropertyName("bowGeometric")] [JsonRequired] public bool[] BowGeometric { get; init; }
    [JsonPropertyName("storedLastBowStamp")] [JsonRequired] public string? StoredLastBowStamp { get; init; }
    [JsonPropertyName("storedLastMeasured")] [JsonRequired] public double[] StoredLastMeasured { get; init; }
    [JsonPropertyName("storedLastMeasuredUnit")] [JsonRequired] public double StoredLastMeasuredUnit { get; init; }
    [JsonPropertyName("rangeProvidedMeasurement")] [JsonRequired] public bool RangeProvidedMeasurement { get; init; }
    [JsonPropertyName("kEstimated")] [JsonRequired] public bool KEstimated { get; init; }
    [JsonPropertyName("rangeConfirmed")] [JsonRequired] public bool RangeConfirmed { get; init; }
    [JsonPropertyName("scaleMarked")] [JsonRequired] public bool ScaleMarked { get; init; }
    [JsonPropertyName("rangeMarked")] [JsonRequired] public bool RangeMarked { get; init; }
    /// <summary>
    /// EstimatedFullScaleMm, Diagonal1Mm, Diagonal2Mm, RuleReadingSmallCrossMm and RawScaleFactor
    /// are double?, so JSON null means no value. RuleFactor and Shear next to them are plain
    /// doubles and need a number.
    /// </summary>
    [JsonPropertyName("estimatedFullScaleMm")] [JsonRequired] public double? EstimatedFullScaleMm { get; init; }
    [JsonPropertyName("ruleFactor")] [JsonRequired] public double RuleFactor { get; init; }
    [JsonPropertyName("shear")] [JsonRequired] public double Shear { get; init; }
    [JsonPropertyName("diagonal1Mm")] [JsonRequired] public double? Diagonal1Mm { get; init; }
    [JsonPropertyName("diagonal2Mm")] [JsonRequired] public double? Diagonal2Mm { get; init; }
    [JsonPropertyName("storedRangeFullX")] [JsonRequired] public double StoredRangeFullX { get; init; }
    [JsonPropertyName("storedRangeFullY")] [JsonRequired] public double StoredRangeFullY { get; init; }
    [JsonPropertyName("storedRangeFrameStamp")] [JsonRequired] public string? StoredRangeFrameStamp { get; init; }
    [JsonPropertyName("rangeMeasuredWithRule")] [JsonRequired] public bool RangeMeasuredWithRule { get; init; }
    [JsonPropertyName("ruleReadingSmallCrossMm")] [JsonRequired] public double? RuleReadingSmallCrossMm { get; init; }
    [JsonPropertyName("rawScale")] [JsonRequired] public object? RawScale { get; init; }
    [JsonPropertyName("rawScaleFactor")] [JsonRequired] public double? RawScaleFactor { get; init; }
    [JsonPropertyName("dimensionCheck")] [JsonRequired] public BenchDimensionCheck DimensionCheck { get; init; }
    [JsonPropertyName("fieldCheck")] [JsonRequired] public BenchFieldCheck FieldCheck { get; init; }
    [JsonPropertyName("dimensionRefinements")] [JsonRequired] public int DimensionRefinements { get; init; }
    [JsonPropertyName("revision")] [JsonRequired] public int Revision { get; init; }
    [JsonPropertyName("syntheticTestData")] [JsonRequired] public bool SyntheticTestData { get; init; }
    [JsonPropertyName("stepTesting")] [JsonRequired] public bool StepTesting { get; init; }
    [JsonPropertyName("prerequisitesFaked")] [JsonRequired] public bool PrerequisitesFaked { get; init; }
    [JsonPropertyName("savedWithoutValidation")] [JsonRequired] public bool SavedWithoutValidation { get; init; }
    /// <summary>
    /// Dictionaries map to JSON objects whose property names are the keys. Here every value must be
    /// a JSON string, and for StoredMarkCounts every value must be a JSON integer.
    /// </summary>
    [JsonPropertyName("storedSourceHashes")] [JsonRequired] public Dictionary<string, string> StoredSourceHashes { get; init; }
    /// <summary>
    /// Like Baseline, these byte arrays are carried as Base64 strings, and a JSON null leaves the
    /// property null.
    /// </summary>
    [JsonPropertyName("storedStf")] [JsonRequired] public byte[]? StoredStf { get; init; }
    [JsonPropertyName("storedCfg")] [JsonRequired] public byte[]? StoredCfg { get; init; }
    [JsonPropertyName("storedXyResult")] [JsonRequired] public byte[]? StoredXyResult { get; init; }
    [JsonPropertyName("storedXyNoBow")] [JsonRequired] public byte[]? StoredXyNoBow { get; init; }
    [JsonPropertyName("axisTicks")] [JsonRequired] public double[] AxisTicks { get; init; }
    [JsonPropertyName("storedRho")] [JsonRequired] public double[][] StoredRho { get; init; }
    [JsonPropertyName("storedTotalsAtMeasurement")] [JsonRequired] public double[] StoredTotalsAtMeasurement { get; init; }
    [JsonPropertyName("focusAsym")] [JsonRequired] public double[] FocusAsym { get; init; }
    /// <summary>
    /// double?[]? is nullable at both levels: the whole array may be null, and each knot inside it
    /// may also be null.
    /// </summary>
    [JsonPropertyName("storedFocusKnots")] [JsonRequired] public double?[]? StoredFocusKnots { get; init; }
    [JsonPropertyName("storedMeasurementStamp")] [JsonRequired] public string? StoredMeasurementStamp { get; init; }
    [JsonPropertyName("storedScaleStamp")] [JsonRequired] public string? StoredScaleStamp { get; init; }
    [JsonPropertyName("storedRangeStamp")] [JsonRequired] public string? StoredRangeStamp { get; init; }
    [JsonPropertyName("storedLastFocusStamp")] [JsonRequired] public string? StoredLastFocusStamp { get; init; }
    [JsonPropertyName("storedLastPlaneStamp")] [JsonRequired] public string? StoredLastPlaneStamp { get; init; }
    [JsonPropertyName("storedAcceptedFocusStamp")] [JsonRequired] public string? StoredAcceptedFocusStamp { get; init; }
    [JsonPropertyName("storedXyStamp")] [JsonRequired] public string? StoredXyStamp { get; init; }
    [JsonPropertyName("storedPlaneApplied")] [JsonRequired] public bool StoredPlaneApplied { get; init; }
    [JsonPropertyName("storedBaselineVerifiedZero")] [JsonRequired] public bool StoredBaselineVerifiedZero { get; init; }
    [JsonPropertyName("storedBaselineZeroEvidence")] [JsonRequired] public byte[]? StoredBaselineZeroEvidence { get; init; }
    [JsonPropertyName("storedMarkCounts")] [JsonRequired] public Dictionary<string, int> StoredMarkCounts { get; init; }

    /// <summary>
    /// Rebuilds a snapshot from a dictionary that uses the &lt;Name&gt;k__BackingField form for
    /// most properties and an underscore-prefixed form for the Stored* ones, for example
    /// "&lt;Id&gt;k__BackingField" for Id and "_rho" for StoredRho. Validation happens in two
    /// stages: the key set is checked first, then each value is deserialized, and that second stage
    /// can still throw JsonException.
    /// </summary>
    internal static BenchSessionSnapshot FromLegacy0514(Dictionary<string, JsonElement> fields)
    {
        // Lists the 93 keys the method reads, one per property. The length of this array is also
        // the exact number of entries the dictionary must have.
        string[] required = {
            "<Id>k__BackingField", "<Geometry>k__BackingField", "<Method>k__BackingField", "<BoardSerial>k__BackingField", "<BaselinePath>k__BackingField",
            "<Baseline>k__BackingField", "<Candidate>k__BackingField", "<ReferenceS>k__BackingField",
            "<MeasurementMarked>k__BackingField", "<CandidateMarked>k__BackingField", "<RawMeasurements>k__BackingField", "<PhoneEvidence>k__BackingField",
            "<CheckPhotoEvidence>k__BackingField", "<MeasurementReceipt>k__BackingField", "<CheckReceipt>k__BackingField", "<ResultSummary>k__BackingField",
            "<Focus>k__BackingField", "<FocusPosition>k__BackingField", "<LastFocusValues>k__BackingField", "<LastPlaneGroups>k__BackingField", "<LastPlaneValues>k__BackingField",
            "<LastPlaneSpread>k__BackingField", "<LastCornerSpread>k__BackingField", "<PlaneCenters>k__BackingField", "<PlaneSteps>k__BackingField", "<PlaneMask>k__BackingField",
            "<PlaneRecorded>k__BackingField", "<PlaneRound>k__BackingField", "<PlaneGeometric>k__BackingField", "<FocusGeometric>k__BackingField", "<BowCenters>k__BackingField",
            "<BowSteps>k__BackingField", "<BowMask>k__BackingField", "<BowRecorded>k__BackingField", "<LastBowValues>k__BackingField", "<BowRound>k__BackingField", "<BowApplied>k__BackingField",
            "<BowSingleGroup>k__BackingField", "<BowSingleBend>k__BackingField", "<FocusCheck>k__BackingField", "<LastFocusCheckValues>k__BackingField",
            "<LastFocusCheckGroups>k__BackingField", "_lastFocusCheckStamp", "<BowGeometric>k__BackingField", "_lastBowStamp", "_lastMeasured",
            "_lastMeasuredUnit", "<RangeProvidedMeasurement>k__BackingField", "<KEstimated>k__BackingField", "<RangeConfirmed>k__BackingField",
            "<ScaleMarked>k__BackingField", "<RangeMarked>k__BackingField", "<EstimatedFullScaleMm>k__BackingField", "<RuleFactor>k__BackingField", "<Shear>k__BackingField",
            "<Diagonal1Mm>k__BackingField", "<Diagonal2Mm>k__BackingField", "_rangeFullX", "_rangeFullY", "_rangeFrameStamp",
            "<RangeMeasuredWithRule>k__BackingField", "<RuleReadingSmallCrossMm>k__BackingField", "<RawScale>k__BackingField", "<RawScaleFactor>k__BackingField",
            "<DimensionCheck>k__BackingField", "<FieldCheck>k__BackingField", "<DimensionRefinements>k__BackingField", "<Revision>k__BackingField", "<SyntheticTestData>k__BackingField",
            "<StepTesting>k__BackingField", "<PrerequisitesFaked>k__BackingField", "<SavedWithoutValidation>k__BackingField",
            "_sourceHashes", "_stf", "_cfg", "_xyResult", "_xyNoBow", "<AxisTicks>k__BackingField", "_rho",
            "_totalsAtMeasurement", "<FocusAsym>k__BackingField", "_focusKnots", "_measurementStamp", "_scaleStamp", "_rangeStamp",
            "_lastFocusStamp", "_lastPlaneStamp", "_acceptedFocusStamp", "_xyStamp", "_planeApplied",
            "_baselineVerifiedZero", "_baselineZeroEvidence", "_markCounts"
        };
        // Rejects a null dictionary, any missing key and, through the count comparison, any extra
        // key. With 93 distinct required names, equal counts plus all names present means the key
        // sets are identical. For example, 94 entries that include all 93 names fail on the count
        // alone. Failure is raised as InvalidDataException before any value is decoded, so no
        // partial snapshot is built.
        if (fields == null || fields.Count != required.Length || required.Any(key => !fields.ContainsKey(key)))
            throw new InvalidDataException("旧会话结构不完整，未恢复测量结果。");
        // 0.5.14 在 Focus 无值时写入 JSON null。
        T Get<T>(string key) => JsonSerializer.Deserialize<T>(fields[key].GetRawText())!;
        // Get re-parses each value from its raw JSON text with default serializer options.
        // Matching inside nested types is therefore case-sensitive, and doubles must be JSON
        // numbers, not quoted text. A JSON null for a value type such as int or bool throws
        // JsonException, while for reference types it yields null despite the null-forgiving
        // operator. Focus alone skips Get. Because everything is assigned in a single initializer,
        // an exception from any Get discards the whole object.
        var snapshot = new BenchSessionSnapshot
        {
            Id = Get<string>("<Id>k__BackingField"), Geometry = Get<BenchGeometry>("<Geometry>k__BackingField"),
            Method = Get<BenchMethod>("<Method>k__BackingField"), BoardSerial = Get<string>("<BoardSerial>k__BackingField"),
            BaselinePath = Get<string>("<BaselinePath>k__BackingField"), Baseline = Get<byte[]>("<Baseline>k__BackingField"),
            Candidate = Get<byte[]>("<Candidate>k__BackingField"), ReferenceS = Get<double>("<ReferenceS>k__BackingField"),
            MeasurementMarked = Get<bool>("<MeasurementMarked>k__BackingField"), CandidateMarked = Get<bool>("<CandidateMarked>k__BackingField"),
            RawMeasurements = Get<object?>("<RawMeasurements>k__BackingField"), PhoneEvidence = Get<object?>("<PhoneEvidence>k__BackingField"),
            CheckPhotoEvidence = Get<object?>("<CheckPhotoEvidence>k__BackingField"), MeasurementReceipt = Get<string>("<MeasurementReceipt>k__BackingField"),
            CheckReceipt = Get<string>("<CheckReceipt>k__BackingField"), ResultSummary = Get<string>("<ResultSummary>k__BackingField"),
            Focus = fields["<Focus>k__BackingField"].ValueKind == JsonValueKind.Null ? null : fields["<Focus>k__BackingField"].GetRawText(),
            FocusPosition = Get<int>("<FocusPosition>k__BackingField"),
            LastFocusValues = Get<double[]?>("<LastFocusValues>k__BackingField"),
            LastPlaneGroups = Get<BenchFocusGroup[]?>("<LastPlaneGroups>k__BackingField"),
            LastPlaneValues = Get<double[][]?>("<LastPlaneValues>k__BackingField"),
            LastPlaneSpread = Get<double?>("<LastPlaneSpread>k__BackingField"),
            LastCornerSpread = Get<double?>("<LastCornerSpread>k__BackingField"),
            PlaneCenters = Get<double[]>("<PlaneCenters>k__BackingField"),
            PlaneSteps = Get<double[]>("<PlaneSteps>k__BackingField"),
            PlaneMask = Get<bool[]>("<PlaneMask>k__BackingField"),
            PlaneRecorded = Get<double?[]>("<PlaneRecorded>k__BackingField"),
            PlaneRound = Get<int>("<PlaneRound>k__BackingField"),
            PlaneGeometric = Get<bool[]>("<PlaneGeometric>k__BackingField"),
            FocusGeometric = Get<bool>("<FocusGeometric>k__BackingField"),
            BowCenters = Get<double[]>("<BowCenters>k__BackingField"),
            BowSteps = Get<double[]>("<BowSteps>k__BackingField"),
            BowMask = Get<bool[]>("<BowMask>k__BackingField"),
            BowRecorded = Get<double?[]>("<BowRecorded>k__BackingField"),
            LastBowValues = Get<double[][]?>("<LastBowValues>k__BackingField"),
            BowRound = Get<int>("<BowRound>k__BackingField"),
            BowApplied = Get<bool>("<BowApplied>k__BackingField"),
            BowSingleGroup = Get<int?>("<BowSingleGroup>k__BackingField"),
            BowSingleBend = Get<double>("<BowSingleBend>k__BackingField"),
            FocusCheck = Get<BenchFocusCheck>("<FocusCheck>k__BackingField"),
            LastFocusCheckValues = Get<double[][]?>("<LastFocusCheckValues>k__BackingField"),
            LastFocusCheckGroups = Get<BenchFocusGroup[]?>("<LastFocusCheckGroups>k__BackingField"),
            StoredLastFocusCheckStamp = Get<string?>("_lastFocusCheckStamp"),
            BowGeometric = Get<bool[]>("<BowGeometric>k__BackingField"),
            StoredLastBowStamp = Get<string?>("_lastBowStamp"),
            StoredLastMeasured = Get<double[]>("_lastMeasured"),
            StoredLastMeasuredUnit = Get<double>("_lastMeasuredUnit"),
            RangeProvidedMeasurement = Get<bool>("<RangeProvidedMeasurement>k__BackingField"),
            KEstimated = Get<bool>("<KEstimated>k__BackingField"),
            RangeConfirmed = Get<bool>("<RangeConfirmed>k__BackingField"),
            ScaleMarked = Get<bool>("<ScaleMarked>k__BackingField"),
            RangeMarked = Get<bool>("<RangeMarked>k__BackingField"),
            EstimatedFullScaleMm = Get<double?>("<EstimatedFullScaleMm>k__BackingField"),
            RuleFactor = Get<double>("<RuleFactor>k__BackingField"),
            Shear = Get<double>("<Shear>k__BackingField"),
            Diagonal1Mm = Get<double?>("<Diagonal1Mm>k__BackingField"),
            Diagonal2Mm = Get<double?>("<Diagonal2Mm>k__BackingField"),
            StoredRangeFullX = Get<double>("_rangeFullX"),
            StoredRangeFullY = Get<double>("_rangeFullY"),
            StoredRangeFrameStamp = Get<string?>("_rangeFrameStamp"),
            RangeMeasuredWithRule = Get<bool>("<RangeMeasuredWithRule>k__BackingField"),
            RuleReadingSmallCrossMm = Get<double?>("<RuleReadingSmallCrossMm>k__BackingField"),
            RawScale = Get<object?>("<RawScale>k__BackingField"),
            RawScaleFactor = Get<double?>("<RawScaleFactor>k__BackingField"),
            DimensionCheck = Get<BenchDimensionCheck>("<DimensionCheck>k__BackingField"),
            FieldCheck = Get<BenchFieldCheck>("<FieldCheck>k__BackingField"),
            DimensionRefinements = Get<int>("<DimensionRefinements>k__BackingField"),
            Revision = Get<int>("<Revision>k__BackingField"),
            SyntheticTestData = Get<bool>("<SyntheticTestData>k__BackingField"),
            StepTesting = Get<bool>("<StepTesting>k__BackingField"),
            PrerequisitesFaked = Get<bool>("<PrerequisitesFaked>k__BackingField"),
            SavedWithoutValidation = Get<bool>("<SavedWithoutValidation>k__BackingField"),
            StoredSourceHashes = Get<Dictionary<string, string>>("_sourceHashes"),
            StoredStf = Get<byte[]?>("_stf"),
            StoredCfg = Get<byte[]?>("_cfg"),
            StoredXyResult = Get<byte[]?>("_xyResult"),
            StoredXyNoBow = Get<byte[]?>("_xyNoBow"),
            AxisTicks = Get<double[]>("<AxisTicks>k__BackingField"),
            StoredRho = Get<double[][]>("_rho"),
            StoredTotalsAtMeasurement = Get<double[]>("_totalsAtMeasurement"),
            FocusAsym = Get<double[]>("<FocusAsym>k__BackingField"),
            StoredFocusKnots = Get<double?[]?>("_focusKnots"),
            StoredMeasurementStamp = Get<string?>("_measurementStamp"),
            StoredScaleStamp = Get<string?>("_scaleStamp"),
            StoredRangeStamp = Get<string?>("_rangeStamp"),
            StoredLastFocusStamp = Get<string?>("_lastFocusStamp"),
            StoredLastPlaneStamp = Get<string?>("_lastPlaneStamp"),
            StoredAcceptedFocusStamp = Get<string?>("_acceptedFocusStamp"),
            StoredXyStamp = Get<string?>("_xyStamp"),
            StoredPlaneApplied = Get<bool>("_planeApplied"),
            StoredBaselineVerifiedZero = Get<bool>("_baselineVerifiedZero"),
            StoredBaselineZeroEvidence = Get<byte[]?>("_baselineZeroEvidence"),
            StoredMarkCounts = Get<Dictionary<string, int>>("_markCounts")
        };
        // The snapshot is returned as decoded. No range or cross-field rules are applied here, so
        // values such as Revision or PlaneRound come back exactly as stored.
        return snapshot;
    }
}
