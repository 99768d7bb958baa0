namespace SOLROVIA.PlanarMarking.Sdk;

/// <summary>
/// Auxiliary device features. Set each capability independently.
/// </summary>
public sealed record PlanarDeviceCapabilities(
    double MaximumFieldWidthMm,
    double MaximumFieldHeightMm,
    bool SupportsPolyline,
    bool SupportsCircle,
    bool SupportsEllipse,
    bool SupportsText,
    bool SupportsHatch)
{
    /// <summary>
    /// These five default to true, so a backend that does not set them still advertises support.
    /// The six capabilities after them default to false and must be enabled explicitly.
    /// </summary>
    public bool SupportsDelay { get; init; } = true;
    public bool SupportsPointSet { get; init; } = true;
    public bool SupportsEmbeddedImage { get; init; } = true;
    public bool SupportsEncodedGraphic { get; init; } = true;
    public bool SupportsArcText { get; init; } = true;
    public bool SupportsDigitalIo { get; init; } = false;
    /// <summary>
    /// Backend can enqueue strictly ordered DO transitions/pulses on a dedicated
    /// hardware timing context. Requires SupportsDigitalIo.
    /// </summary>
    public bool SupportsQueuedDigitalIo { get; init; } = false;
    /// <summary>
    /// Backend can pause/resume an active vector window.
    /// </summary>
    public bool SupportsPauseResume { get; init; } = false;
    /// <summary>
    /// Backend can repeat a vector section inside one transaction without host-side
    /// circular planning.
    /// </summary>
    public bool SupportsRepeatedMarking { get; init; } = false;
    /// <summary>
    /// Backend exposes the onboard Z axis provider.
    /// </summary>
    public bool SupportsZAxis { get; init; } = false;
    /// <summary>
    /// Backend implements raw galvo primitives.
    /// </summary>
    public bool SupportsRawGalvo { get; init; } = false;
}
