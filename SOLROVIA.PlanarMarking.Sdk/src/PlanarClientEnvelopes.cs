using System;
using System.Text.Json;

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

internal sealed record DigitalOutputEnvelope(
    string DeviceSessionToken,
    int Channel,
    bool High);

internal sealed record ZAxisMoveEnvelope(
    string DeviceSessionToken,
    double Value,
    bool Absolute);

/// <summary>
/// One request on the endpoint's pipe: Operation names the engine member, Payload carries its
/// envelope (or the bare device session token or device id).
/// </summary>
internal sealed record PlanarIpcRequest(
    string Operation,
    JsonElement Payload);

/// <summary>
/// The answer to one request: the member's result, or the engine's error code and message.
/// </summary>
internal sealed record PlanarIpcResponse(
    JsonElement Payload,
    string? ErrorCode = null,
    string? ErrorMessage = null);
