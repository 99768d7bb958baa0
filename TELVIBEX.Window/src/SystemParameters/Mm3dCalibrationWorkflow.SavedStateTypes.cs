/*
 * Defines the private shapes the calibration workflow keeps between steps. One shape is a
 * JSON-serializable saved session with its focus XY snapshots, and another is a saved photo-focus
 * task. Immutable records tie visual evidence, a bow lens package and a trial's inputs together.
 * GridMarkPreparation holds a grid trial's pending compilation together with the cancellation
 * source it owns.
 */
namespace TELVIBEX.Window.SystemParameters;

using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Laser.Protocol.CC3D;

internal sealed partial class Mm3dCalibrationWorkflow : IMm3dCalibrationWizardBackend
{
    /// <summary>
    /// Members marked WhenWritingNull are left out of the JSON while null. The remaining nullable
    /// arrays and strings are written even when null. State and BaseCor start as null! and hold
    /// values only once assigned.
    /// </summary>
    private sealed class SavedSession
    {
        /// <summary>
        /// Each new session starts with this fixed schema string; a deserialized session keeps it
        /// only when the JSON has no Schema member.
        /// </summary>
        public string Schema { get; set; } = "SOLROVIA.FullCalibration/1";
        public Mm3dCalibrationWizardState State { get; set; } = null!;
        public Dictionary<Mm3dWizardStage, string> Accepted { get; set; } = [];
        public byte[] BaseCor { get; set; } = null!;
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Mm3dLensGeometry? BowGeometry { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public FocusXySnapshot? ResetXyBasis { get; set; }
        public byte[]? XyBase { get; set; }
        public byte[]? XyCor { get; set; }
        public byte[]? PlaneCor { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public FocusXySnapshot? AcceptedXy { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public FocusXySnapshot? BasisXy { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public FocusXySnapshot? FocusXy { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? XyDomainRecoveryError { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public byte[]? OutputKStf { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public byte[]? OutputKCfg { get; set; }
        /// <summary>
        /// WhenWritingDefault omits OutputKOnly while it is false, and a missing member reads back
        /// as false.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool OutputKOnly { get; set; }
        public byte[]? Stf { get; set; }
        public byte[]? Cfg { get; set; }
        public string? XyStamp { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? ManualGridAlgorithmRevision { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? ManualProportionalAlgorithmRevision { get; set; }
        public string? Height { get; set; }
        public string? HeightConfiguration { get; set; }
        public byte[]? HeightBaseline { get; set; }
        public double? PlaneReferenceFocusS { get; set; }
        public string? Integrity { get; set; }
    }

    /// <summary>
    /// Pairs a correction table with the field, K, spans, ring and grid counts and the method it
    /// was computed under. Corresponds compares bytes rather than references, so a clone of Cor
    /// still matches.
    /// </summary>
    private sealed class FocusXySnapshot
    {
        public byte[] Cor { get; set; } = null!;
        public double FieldMm { get; set; }
        public double K { get; set; }
        public double CalibrationSpanMm { get; set; }
        public double AddressSpanMm { get; set; }
        public int RingCount { get; set; }
        public int GridSize { get; set; }
        public Mm3dWizardMethod Method { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Mm3dWizardInterpolation? Interpolation { get; set; }
        public string? BaselineRevision { get; set; }
        /// <summary>True when this snapshot holds exactly these correction bytes.</summary>
        public bool Corresponds(byte[] cor) => Cor.AsSpan().SequenceEqual(cor);
    }

    private sealed record VisualEvidence(
        Mm3dVisualCorrectionCandidate Photo,
        Mm3dVisualGridCandidate Grid,
        Dictionary<string, string> Sources,
        string Summary);

    private sealed record BowBinding(
        Mm3dLensPackage Package,
        Dictionary<string, byte[]> Files,
        string StateStamp);

    /// <summary>
    /// InputHash is compared with a fresh state digest before a compiled trace is accepted. Cor is
    /// the correction table the trial runs against, and AddressSpan is its coordinate span.
    /// Transform and NativeSamplingTransform map plan points for compilation and native sampling.
    /// ReturnTarget stays null when no home return applies.
    /// </summary>
    private sealed record TrialBinding(
        string InputHash,
        byte[] Cor,
        double AddressSpan,
        Func<Mm3dWizardTrialPoint, (double X, double Y, double Z)> Transform,
        Func<Mm3dWizardTrialPoint, (double X, double Y, double Z)> NativeSamplingTransform,
        (double X, double Y, double Z)? ReturnTarget = null);

    private sealed partial record BarrelGridReceipt;

    private sealed class PhotoFocusSavedTask
    {
        public int Version { get; set; } = 1;
        public string? PlanId { get; set; }
        public int RowId { get; set; }
        public PhotoFocusTrialOptions? Options { get; set; }
        public string? StateHash { get; set; }
        public string? SourceHash { get; set; }
        public string? DefinitionHash { get; set; }
        public string? MetadataJson { get; set; }
        public string? SuccessfulRunNonce { get; set; }
        public string? SuccessfulRunUtc { get; set; }
        public string? CompletionHash { get; set; }
        public string? Integrity { get; set; }
    }

    private sealed class GridMarkPreparation
    {
        internal Mm3dWizardTrialPlan Plan;
        internal TrialBinding Binding;
        internal Mm3dWizardTrialSettings Settings;
        internal LaserPhysicalType LaserType;
        internal CC3DCalibrationFocusSettings Focus;
        internal Task<CC3DProtocolTraceDocument> Compilation;
        internal readonly CancellationTokenSource Cancellation = new();
        private int _released;

        internal void Release()
        {
            // Only the first call acts: Exchange sets _released to 1 and returns the old value, so
            // repeated or concurrent calls return at once.
            if (Interlocked.Exchange(ref _released, 1) != 0)
                return;
            // Cancellation is requested at once. The source is disposed only in a continuation
            // that runs once Compilation ends in any state, so the compilation can still read its
            // token while it winds down.
            Cancellation.Cancel();
            Compilation.ContinueWith(
                t =>
                {
                    // Reading Exception marks a faulted compilation as observed, so a failure
                    // after cancellation does not surface as an unobserved task exception.
                    _ = t.Exception;
                    Cancellation.Dispose();
                },
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
    }
}
