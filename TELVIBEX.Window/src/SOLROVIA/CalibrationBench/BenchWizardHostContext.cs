/*
 * Holds the values the host passes to the bench wizard: the initial lens, laser type and scene,
 * storage root, field size and working distance. It derives storage paths and per-lens settings
 * from them. Per-lens answers compare normalized serial numbers against the initial lens and fall
 * back when they differ.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using TELVIBEX.Core.Laser;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Window;

namespace SOLROVIA.CalibrationBench;

internal sealed class BenchWizardHostContext
{
    internal LensPreset? InitialLens { get; init; }
    internal LaserPhysicalType LaserType { get; init; }
    internal string LensSerialNumber { get; init; } = "";
    internal string LaserScene { get; init; } = "";
    internal int InitialFieldMm { get; init; } = 300;
    internal string StorageRoot { get; init; } = "";
    internal string ResultRoot => System.IO.Path.Combine(System.IO.Path.GetFullPath(StorageRoot), "ManualCalibration", "Results");
    internal double? WorkingDistanceMm { get; init; }
    /// <summary>
    /// The folder name is the lowercase hex SHA-256 of scene and normalized serial joined by '|'.
    /// This gives each scene/lens pair its own fixed-length folder whatever characters the serial
    /// holds.
    /// </summary>
    internal string CheckpointRoot(string lensSerial) =>
        System.IO.Path.Combine(System.IO.Path.GetFullPath(StorageRoot), "ManualCalibration", "Resume",
            System.Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                $"{LaserScene}|{LensSerialNumberNormalized(lensSerial)}"))).ToLowerInvariant());

    internal int ProcessingFieldFor(string lensSerial, int calibrationFieldMm)
    {
        // Only the initial lens is capped by its preset field. For example, a 200 mm preset with a
        // 300 mm calibration gives 200, while other lenses get 300.
        if (InitialLens is null || !string.Equals(LensSerialNumberNormalized(lensSerial),
                LensSerialNumberNormalized(InitialLens.SerialNumber), StringComparison.Ordinal))
            return calibrationFieldMm;
        return Math.Min(InitialLens.FieldSizeMm, calibrationFieldMm);
    }
    /// <summary>
    /// Other lenses get null rather than the host's working distance.
    /// </summary>
    internal double? WorkingDistanceFor(string lensSerial) =>
        InitialLens is null || !string.Equals(LensSerialNumberNormalized(lensSerial),
            LensSerialNumberNormalized(InitialLens.SerialNumber), StringComparison.Ordinal)
            ? null : WorkingDistanceMm;
    internal static string LensSerialNumberNormalized(string? value) => TELVIBEX.Window.LensSerialNumber.Normalize(value, false);
}
