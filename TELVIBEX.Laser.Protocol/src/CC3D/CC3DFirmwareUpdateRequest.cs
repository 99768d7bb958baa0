namespace TELVIBEX.Laser.Protocol.CC3D;

internal sealed class CC3DFirmwareUpdateRequest
{
    /// <summary>
    /// The null! defaults are not checked here; ValidateRequest refuses a request without them.
    /// </summary>
    internal string DevicePath { get; init; } = null!;
    internal string? PackagePath { get; init; }
    internal Ufw2Package Package { get; init; } = null!;
    internal IUfw2SignatureVerifier SignatureVerifier { get; init; } = null!;
    internal IDisposable OperationLease { get; init; } = null!;
    internal string? ManifestDirectory { get; init; }
    /// <summary>An empty-card provision is refused unless this is set.</summary>
    internal bool AllowProvision { get; init; }
    /// <summary>Writing the version already running is refused unless this is set.</summary>
    internal bool ForceSameVersion { get; init; }
    internal bool RestartAndVerify { get; init; }
    internal CC3DFirmwareAuthenticationExpectation AuthenticationExpectation { get; init; }
    internal int RequestedChunkSize { get; init; } = CC3DFirmwareUpdateProtocol.DefaultDataChunk;
    internal int DataPacingMilliseconds { get; init; }
    internal int MaximumStreamRecoveries { get; init; }
}
