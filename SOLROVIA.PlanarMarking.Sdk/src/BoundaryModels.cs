namespace SOLROVIA.PlanarMarking.Sdk;

/// <summary>Non-hardware job construction options.</summary>
public sealed class PlanarWorkspaceJobOptions
{
    /// <summary>Gets the job name.</summary>
    public string Name { get; init; } = "workspace-job";

    /// <summary>Gets the field width in millimeters.</summary>
    public double FieldWidthMm { get; init; } = 110d;

    /// <summary>Gets the field height in millimeters.</summary>
    public double FieldHeightMm { get; init; } = 110d;

    /// <summary>Gets the default sans-serif font family.</summary>
    public string FontFamily { get; init; } = "Arial";

    /// <summary>Gets the default serif font family.</summary>
    public string SerifFontFamily { get; init; } = "Times New Roman";

    /// <summary>Gets the default monospaced font family.</summary>
    public string MonospaceFontFamily { get; init; } = "Consolas";

    /// <summary>Gets the default scan speed in millimeters per second.</summary>
    public double DefaultSpeedMmPerSecond { get; init; } = 500d;

    /// <summary>Gets the default power percentage.</summary>
    public double DefaultPowerPercent { get; init; } = 20d;

    /// <summary>Gets the default frequency in kilohertz.</summary>
    public double DefaultFrequencyKhz { get; init; } = 30d;

    /// <summary>Gets the default pulse width in microseconds.</summary>
    public double DefaultPulseWidthMicroseconds { get; init; } = 2d;

    /// <summary>Gets the default repetition count.</summary>
    public int DefaultPassCount { get; init; } = 1;

    /// <summary>Gets the declared non-hardware point duration.</summary>
    public double PointDurationMilliseconds { get; init; } = 10d;

    /// <summary>Gets whether disabled pen profiles omit their geometry.</summary>
    public bool SkipDisabledPenEntities { get; init; } = true;
}

/// <summary>Structured failure returned by a workspace operation.</summary>
public readonly struct PlanarWorkspaceError
{
    /// <summary>
    /// This is nullable because default(PlanarWorkspaceError) never runs the constructor; Message
    /// maps that null to an empty string.
    /// </summary>
    private readonly string? _message;

    internal PlanarWorkspaceError(PlanarWorkspaceErrorCode code, string message)
    {
        Code = code;
        _message = message;
    }

    /// <summary>Gets the stable failure code.</summary>
    public PlanarWorkspaceErrorCode Code { get; }

    /// <summary>Gets the sanitized diagnostic message.</summary>
    public string Message => _message ?? string.Empty;

    /// <summary>Gets whether this value represents success.</summary>
    public bool IsNone => Code == PlanarWorkspaceErrorCode.None;

    /// <summary>
    /// None carries an empty message, so Message is empty on success.
    /// </summary>
    internal static PlanarWorkspaceError None => new(PlanarWorkspaceErrorCode.None, string.Empty);
}

/// <summary>Base result returned by synchronous workspace operations.</summary>
public abstract class PlanarWorkspaceResult
{
    /// <summary>
    /// The constructor is internal, so only the SDK can create results. Succeeded and Error are
    /// passed separately and are not checked against each other here.
    /// </summary>
    internal PlanarWorkspaceResult(bool succeeded, PlanarWorkspaceError error, long revision)
    {
        Succeeded = succeeded;
        Error = error;
        Revision = revision;
    }

    /// <summary>Gets whether the operation committed successfully.</summary>
    public bool Succeeded { get; }

    /// <summary>Gets the sanitized failure details.</summary>
    public PlanarWorkspaceError Error { get; }

    /// <summary>Gets the resulting revision.</summary>
    public long Revision { get; }

    /// <summary>
    /// These are fixed for every result: in-memory execution, calculated observations, no hardware
    /// backend and no physical completion.
    /// </summary>
    internal PlanarWorkspaceExecutionMode ExecutionMode => PlanarWorkspaceExecutionMode.InMemory;
    internal PlanarObservationSource ObservationSource => PlanarObservationSource.Calculated;
    internal bool HardwareBackendLoaded => false;
    internal bool PhysicalCompletion => false;
}
