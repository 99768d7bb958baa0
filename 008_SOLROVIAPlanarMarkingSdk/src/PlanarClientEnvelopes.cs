using System;

namespace SOLROVIA.PlanarMarking.Sdk;

/// <summary>
/// Positional records: equality compares every field, so two envelopes built from equal values are
/// equal.
/// </summary>
internal sealed record StartSessionEnvelope(
    string DeviceSessionToken,
    string PublicSessionId,
    PlanarDeviceInfo Device);

internal sealed record HeartbeatEnvelope(
    string DeviceSessionToken,
    PlanarDeviceInfo Device);

internal sealed record WriteMarkEnvelope(
    string DeviceSessionToken,
    PlanarJob Job);

internal sealed record PlanarOutputFileEnvelope(
    string DeviceSessionToken,
    string FilePath);

/// <summary>
/// The prepared job token is tied to a correlation id and an expiry instead of a device session
/// token.
/// </summary>
internal sealed record PrepareMarkJobEnvelope(
    string CorrelationId,
    string PreparedJobToken,
    DateTimeOffset ExpiresAtUtc);

internal sealed record StartPreparedMarkJobEnvelope(
    string DeviceSessionToken,
    string PreparedJobToken);

internal sealed record StartPositionerTraceEnvelope(
    string DeviceSessionToken,
    string PreparedJobToken,
    bool Loop,
    double SpeedMmPerSecond);

internal sealed record StartMarkEnvelope(
    string MarkOperationToken);

internal sealed record StopMarkEnvelope(
    string DeviceSessionToken,
    string MarkOperationToken);
