/*
 * Holds one compiled CC3D stream as a JSON-serializable record: public properties form the written
 * document, while members marked JsonIgnore keep in-memory compiler state that never reaches JSON.
 * SealRuntimeContent stores a private digest of the finished document and clears the exported
 * digest. The first later read of TraceContentSha256 recomputes that private digest, throws if it
 * no longer matches, and then computes and caches the exported digest. Assigning
 * TraceContentSha256 replaces the cached value and drops the private digest, so an assigned value
 * is returned as given. CopyStreamHeader clones the document with header-only statements, copied
 * warnings and an empty summary.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Occt;

namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>Machine-readable platform-neutral CC3D artifact. Binary frame bytes are authoritative; text is review only.</summary>
/// <remarks>Exported Z_DAC is an inert compiled protocol/replay record. None of the Export* helpers
/// applies it as an executable memory write, source-position evaluator or laser output.</remarks>
public sealed class CC3DProtocolTraceDocument
{
    /// <summary>
    /// Like every JsonIgnore member here, this is never written to JSON, so a document read back
    /// from JSON has it unset.
    /// </summary>
    [JsonIgnore] internal CC3DCompiledStream? RuntimeBinaryStream { get; set; }
    [JsonIgnore] internal TELVIBEX.Core.Laser.MarkOutputAttribution? RuntimeOutputAttribution { get; set; }

    /// <summary>Copies only the compiler-owned stream identity. Any caller-provided
    /// object-stage or output attribution is deliberately discarded.</summary>
    internal CC3DProtocolTraceDocument CopyStreamHeader()
    {
        // MemberwiseClone is shallow, so every reference member not reassigned below, such as the
        // runtime stream, the digests and NativeCalibrationCurveFocusEvents, stays shared with the
        // source document.
        CC3DProtocolTraceDocument result = (CC3DProtocolTraceDocument)MemberwiseClone();
        // New lists are built for Statements and Warnings, so adding to or removing from the
        // copy's lists does not change the source.
        result.Statements = [.. Statements.Select(s => s.CopyHeaderStatement())];
        result.Warnings = [.. Warnings];
        // An empty summary is used so totals derived from the source's full statements are not
        // carried onto the header-only copy.
        result.Summary = new CC3DProtocolTraceSummary();
        result.RuntimeOutputAttribution = null;
        return result;
    }
    [JsonIgnore] internal object? InProcessCompilationSeal { get; set; }
    [JsonIgnore] public TELVIBEX.Core.Laser.Calibration.Mm3dCorGrid? RuntimeDeviceCorrectionGrid { get; internal set; }

    /// <summary>Virtual R0 in DAC and preserved as an inert source-position witness.</summary>
    [JsonIgnore] internal CC3DEncodedPosition? RuntimeOrigin { get; set; }
    /// <summary>Full source-position translation, including rounded Z, preserved in memory.</summary>
    [JsonIgnore] internal Pnt? RuntimeFinalSourcePositionMm { get; set; }
    [JsonIgnore] internal CC3DCalibrationFocusSettings? RuntimeCalibrationFocus { get; set; }
    [JsonIgnore] internal Func<CC3DEncodedPosition, CC3DProtocolTraceDocument>? RuntimeCalibrationInitialPositionCompiler { get; set; }
    /// <summary>
    /// WhenWritingDefault leaves false out of the JSON and writes only true; when reading, a
    /// missing value becomes false.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool NativeCalibrationDotOrder { get; set; }
    /// <summary>JSON presence records an explicit zero-length-jump decision; older absent values round-trip as null.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? NativeCalibrationZeroJumpBypass { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool NativeCalibrationInitialJumpStationary { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? NativeCalibrationDotSourceSha256 { get; set; }
    /// <summary>
    /// AllowNamedFloatingPointLiterals lets NaN and the infinities be written and read as the
    /// strings "NaN", "Infinity" and "-Infinity" instead of failing; a null value is left out
    /// entirely.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonNumberHandling(JsonNumberHandling.AllowNamedFloatingPointLiterals)]
    public double? NativeCalibrationFocusSpeedDacPerSecond { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonNumberHandling(JsonNumberHandling.AllowNamedFloatingPointLiterals)]
    public double? NativeCalibrationFocusDelayMicroseconds { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<CC3DNativeCalibrationCurveFocusEvent>? NativeCalibrationCurveFocusEvents { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? NativeCalibrationDotPulseCount { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonNumberHandling(JsonNumberHandling.AllowNamedFloatingPointLiterals)]
    public double? NativeCalibrationDotRequestedDwellMilliseconds { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonNumberHandling(JsonNumberHandling.AllowNamedFloatingPointLiterals)]
    public double? NativeCalibrationDotIntervalMilliseconds { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public uint? NativeCalibrationDotDwellTicks10Us { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? NativeCalibrationDotIntervalTicks10Us { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CC3DNativeCalibrationReturnTarget? NativeCalibrationReturnTarget { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool NativeCalibrationReturnFocusPreparation { get; set; }
    /// <summary>
    /// With no ignore condition this flag is written even when false, unlike the calibration flags
    /// around it.
    /// </summary>
    public bool NativeCalibrationSymmetricXy { get; set; }
    [JsonIgnore] internal double RuntimeFirstPulseSuppressionUs { get; set; }

    /// <summary>
    /// These flags carry no ignore condition, so false values are written explicitly and the reader
    /// of the JSON sees every one.
    /// </summary>
    public bool ActualDeviceTrace { get; set; }
    public bool WireExecutable { get; set; }
    public bool HardwareCompatibilityVerified { get; set; }
    public bool ReachableEnvelopeVerified { get; set; }
    public DateTimeOffset GeneratedAtUtc { get; set; }
    public double FieldSizeMm { get; set; }
    public bool CalibrationReady { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ushort? UniformPolygonDelayMicroseconds { get; set; }
    public ushort StartListNumber { get; set; }
    public double InitialSourceXMm { get; set; }
    public double InitialSourceYMm { get; set; }
    public double InitialSourceZMm { get; set; }
    public short InitialXDac { get; set; }
    public short InitialYDac { get; set; }
    public short InitialZDac { get; set; }
    /// <summary>
    /// Only SealRuntimeContent gives this a value; the TraceContentSha256 setter clears it again.
    /// </summary>
    [JsonIgnore] internal string? RuntimeContentSha256 { get; private set; }
    public string TraceContentSha256
    {
        get
        {
            // This branch runs only after sealing, when the exported digest was cleared and the
            // private digest is still held; in every other state the stored value is returned
            // unchanged.
            if (_traceContentSha256 is null && RuntimeContentSha256 is not null)
            {
                // The digest is recomputed from the current content; an ordinal mismatch means
                // something covered by that digest was edited after SealRuntimeContent.
                if (!string.Equals(
                        RuntimeContentSha256,
                        CC3DProtocolTraceExporter.ComputeRuntimeContentSha256(this),
                        StringComparison.Ordinal))
                {
                    throw new InvalidDataException(
                        "The compiled CC3D trace metadata changed before export.");
                }
                // The result is cached, so later reads skip both computations until the document
                // is sealed again.
                _traceContentSha256 =
                    CC3DProtocolTraceExporter.ComputeTraceContentSha256(this);
            }
            return _traceContentSha256!;
        }
        set
        {
            // Trace JSON remains a human-readable/document format. Only an
            // in-process compiled trace may carry a private verified digest.
            _traceContentSha256 = value;
            // Dropping the private digest means an assigned value, such as one read from JSON, is
            // never compared with the document's content.
            RuntimeContentSha256 = null;
        }
    }

    /// <summary>
    /// Call this only once the document is fully populated: a later change covered by the private
    /// digest makes the next read of TraceContentSha256 throw InvalidDataException.
    /// </summary>
    internal void SealRuntimeContent()
    {
        RuntimeContentSha256 =
            CC3DProtocolTraceExporter.ComputeRuntimeContentSha256(this);
        // Setting the field to null is what sends the next getter read into the verify-and-compute
        // branch.
        _traceContentSha256 = null;
    }
    /// <summary>
    /// These header strings are defaults; a deserialized document keeps whatever values its JSON
    /// supplies.
    /// </summary>
    public string Schema { get; set; } = "solrovia.cc3d.protocol-trace/v1";
    public string Protocol { get; set; } = "CC3D";
    public string ProtocolRevision { get; set; } = "protocol-doc-v2026.09.05-list";
    public string FirmwareSourceBaseline { get; set; } = "3ff20a387bb034fd43356eae0b735512ec37aaed";
    public string ConnectedFirmwareVersion { get; set; } = string.Empty;
    public string Product { get; set; } = "SOLROVIA";
    public string Mode { get; set; } = "normal-3d";
    public string TracePhase { get; set; } = "COMPILED_OFFLINE";
    public bool WireSyntaxComplete { get; set; } = true;
    public string EncodingProfile { get; set; } = "REVIEW_ONLY";
    public string LaserTimingContract { get; set; } = "CC3D_0X08_PULSE_WIDTH";
    public string ReplayZPolicy { get; set; } =
        "SOURCE_Z_MM_BOUND_TO_TRACE_CONTENT_HASH__Z_DAC_IS_PROTOCOL_TRUTH";
    public string EvidenceClass { get; set; } = "OFFLINE_COMPILER_ARTIFACT";
    public string ReplaySafetyPolicy { get; set; } =
        "HARDWARE_REPLAY_PROHIBITED_WITHOUT_EXECUTOR_IDENTITY_CALIBRATION_ENVELOPE_AND_LASER_AUTHORIZATION_GATES";
    public string IntegrityNotice { get; set; } =
        "Unkeyed SHA-256 detects accidental edits; it is not proof of device delivery, execution, authorship, or authenticity.";
    public string CoordinateNotice { get; set; } =
        "Preview XYZ millimetres are host workpiece coordinates under the recorded encoding profile, not measured device-corrected physical positions.";
    public string DeliveryNotice { get; set; } =
        "Exact frames produced by the CC3D compiler. COMPILED_NOT_SENT is not evidence of an EP2 write, device execution, or laser output.";
    public string SourcePolicy { get; set; } =
        "Visible engravable flat or projected artwork; imported model/support bodies are never compiled as marking geometry.";
    public List<string> Warnings { get; set; } = [];
    public string CalibrationProfileId { get; set; } = string.Empty;
    public string HostCalibrationHash { get; set; } = string.Empty;
    public string HostCorrectionProfileHash { get; set; } = string.Empty;
    public string DeviceCorrectionProfileHash { get; set; } = string.Empty;
    public string CorrectionOwner { get; set; } = string.Empty;
    public string OrderedFrameSha256 { get; set; } = string.Empty;
    /// <summary>
    /// It starts non-null, so an unsealed document whose digest was never assigned returns this
    /// initial value without any hashing.
    /// </summary>
    private string _traceContentSha256 = string.Empty;
    /// <summary>
    /// CopyStreamHeader rebuilds this list from each statement's CopyHeaderStatement result.
    /// </summary>
    public List<CC3DProtocolStatement> Statements { get; set; } = [];
    public CC3DProtocolTraceSummary Summary { get; set; } = new();
}
