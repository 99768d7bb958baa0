/*
 * Immutable record of what one calibration save carries: lens and board identity, scene, session,
 * candidate hash, field sizes, working distance and verification flags.
 */
using System.Security.Cryptography;

namespace SOLROVIA.CalibrationBench;

internal sealed record BenchSaveRequest(string LensPath, string LensSerialNumber, string LaserScene,
    string SessionId, string BoardSerialNumber, string CandidateSha256,
    int CalibrationFieldMm, int ProcessingFieldMm, double? WorkingDistanceMm,
    bool ApplyRequested, bool DiagnosticOnly, bool Verified, bool SavedWithoutValidation)
{
}
