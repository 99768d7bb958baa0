/*
 * Declares the records that capture the calibration bench's UI inputs in a form System.Text.Json
 * can write and read, and a record that bundles that UI state with the session and flow state. The
 * explicit JSON property names keep the stored keys fixed even if a serializer naming policy would
 * otherwise rename them.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SOLROVIA.CalibrationBench;

/// <summary>
/// Each JsonPropertyName repeats its property name, so a camel-case policy cannot change the stored
/// keys. The trailing nullable parameters default to null, so when System.Text.Json calls this
/// constructor for JSON that lacks those keys, they come back as null instead of failing.
/// </summary>
internal sealed record BenchUiState([property: JsonPropertyName("Draft")] Dictionary<string, string> Draft,
    [property: JsonPropertyName("NewLens")] bool NewLens,
    [property: JsonPropertyName("PreservePlane")] bool PreservePlane,
    [property: JsonPropertyName("ExplicitRange")] bool ExplicitRange,
    [property: JsonPropertyName("ExistingLens")] string ExistingLens,
    [property: JsonPropertyName("Method")] BenchMethod Method,
    [property: JsonPropertyName("GridSize")] int GridSize,
    [property: JsonPropertyName("LaserType")] int LaserType,
    [property: JsonPropertyName("ContinuousWave")] bool ContinuousWave,
    [property: JsonPropertyName("TimingExpanded")] bool TimingExpanded,
    [property: JsonPropertyName("FocusChoice")] int FocusChoice,
    [property: JsonPropertyName("PlanePicks")] int[] PlanePicks,
    [property: JsonPropertyName("PlaneUnclear")] bool[] PlaneUnclear,
    [property: JsonPropertyName("BowPicks")] int[] BowPicks,
    [property: JsonPropertyName("BowUnclear")] bool[] BowUnclear,
    [property: JsonPropertyName("FocusCheckPicks")] int[] FocusCheckPicks,
    [property: JsonPropertyName("FocusCheckUnclear")] bool[] FocusCheckUnclear,
    [property: JsonPropertyName("BowSingleEdge")] int BowSingleEdge,
    [property: JsonPropertyName("LensSerialNumber")] string? LensSerialNumber = null,
    [property: JsonPropertyName("LaserScene")] string? LaserScene = null,
    [property: JsonPropertyName("InitialPresetId")] string? InitialPresetId = null,
    [property: JsonPropertyName("InitialLensSha256")] string? InitialLensSha256 = null,
    [property: JsonPropertyName("ProcessingFieldMm")] int? ProcessingFieldMm = null,
    [property: JsonPropertyName("WorkingDistanceMm")] double? WorkingDistanceMm = null);
/// <summary>
/// Bundles the session, the flow and the UI state in one record so they can be handled together as
/// a single value.
/// </summary>
internal sealed record BenchResumeState(BenchSession Session, BenchFlowState Flow, BenchUiState Ui);
