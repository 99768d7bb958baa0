/*
 * Defines the JSON-serializable model for a planar marking job: a job holds a field size, a list
 * of mark profiles and a list of entities, and each entity names its profile through ProfileId.
 * Entities are polymorphic and are written with a "kind" discriminator that selects the concrete
 * type on read. A prepared-job handle carries internal tokens, an expiry and a one-way released
 * flag. The record types report the progress and outcome of single and repeated marks.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Threading;

namespace SOLROVIA.PlanarMarking.Sdk;

public sealed class PlanarJob
{
    public string Name { get; set; } = "Untitled";
    public double FieldWidthMm { get; set; } = 110.0;
    public double FieldHeightMm { get; set; } = 110.0;
    /// <summary>
    /// A new job already holds a profile with Id "default", which matches the ProfileId every new
    /// entity starts with, so the two defaults agree without setup.
    /// </summary>
    public List<MarkProfile> Profiles { get; set; } = [new MarkProfile { Id = "default" }];
    public List<PlanarEntity> Entities { get; set; } = [];
}

public sealed class MarkProfile
{
    public string Id { get; set; } = "default";
    public double SpeedMmPerSecond { get; set; } = 500.0;
    public double PowerPercent { get; set; } = 20.0;
    public double FrequencyKhz { get; set; } = 30.0;
    public double PulseWidthMicroseconds { get; set; } = 2.0;
    public int PassCount { get; set; } = 1;
    public double? JumpSpeedMmPerSecond { get; set; }
    public double? JumpDelayMicroseconds { get; set; }
    public double? MarkDelayMicroseconds { get; set; }
    public double? PolygonDelayMicroseconds { get; set; }
    public double? LaserOnDelayMicroseconds { get; set; }
    public double? LaserOffDelayMicroseconds { get; set; }
    public HatchSettings? Hatch { get; set; }
}

public sealed class HatchSettings
{
    public bool Enabled { get; set; }
    public double AngleDegrees { get; set; }
    public bool CrossHatch { get; set; }
    public double SpacingMm { get; set; } = 0.05;
    public int ContourPasses { get; set; } = 1;
}

public sealed class PreparedJobHandle
{
    /// <summary>
    /// Holds 0 until MarkReleased sets it to 1. No code in this class writes it anywhere else, so
    /// the flag never returns to 0.
    /// </summary>
    private int _released;

    /// <summary>
    /// The constructor is internal, so only code in this assembly can create a handle. The two
    /// tokens are internal too, so callers outside the assembly see only CorrelationId,
    /// ExpiresAtUtc and IsReleased.
    /// </summary>
    internal PreparedJobHandle(
        string correlationId,
        string token,
        string deviceSessionToken,
        DateTimeOffset expiresAtUtc)
    {
        CorrelationId = correlationId;
        Token = token;
        DeviceSessionToken = deviceSessionToken;
        ExpiresAtUtc = expiresAtUtc;
    }

    public string CorrelationId { get; }
    public DateTimeOffset ExpiresAtUtc { get; }
    /// <summary>
    /// Uses a volatile read, so a release made on another thread through Interlocked.Exchange is
    /// seen without taking a lock.
    /// </summary>
    public bool IsReleased => Volatile.Read(ref _released) != 0;
    internal string Token { get; }
    internal string DeviceSessionToken { get; }

    /// <summary>
    /// Sets the flag atomically. A second call writes 1 again and changes nothing.
    /// </summary>
    internal void MarkReleased() => Interlocked.Exchange(ref _released, 1);
}

/// <summary>
/// Each of the eight derived types maps to a fixed "kind" string. Changing one of these strings
/// changes the JSON shape of saved jobs.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(PolylineEntity), "polyline")]
[JsonDerivedType(typeof(CircleEntity), "circle")]
[JsonDerivedType(typeof(EllipseEntity), "ellipse")]
[JsonDerivedType(typeof(TextEntity), "text")]
[JsonDerivedType(typeof(DelayEntity), "delay")]
[JsonDerivedType(typeof(PointEntity), "point")]
[JsonDerivedType(typeof(DigitalInputWaitEntity), "digital-input-wait")]
[JsonDerivedType(typeof(DigitalOutputEntity), "digital-output")]
public abstract class PlanarEntity
{
    /// <summary>
    /// Each new entity gets a fresh 32-character hex id (Guid format "N", with no hyphens). A value
    /// set in code or read from JSON replaces it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string ProfileId { get; set; } = "default";
    public Transform2D Transform { get; set; } = Transform2D.Identity;
}

public sealed class PolylineEntity : PlanarEntity
{
    public List<Point2D> Points { get; set; } = [];
    public bool Closed { get; set; }
}

public sealed class CircleEntity : PlanarEntity
{
    public Point2D Center { get; set; }
    public double RadiusMm { get; set; }
}

public sealed class EllipseEntity : PlanarEntity
{
    public Point2D Center { get; set; }
    public double RadiusXmm { get; set; }
    public double RadiusYmm { get; set; }
    public double RotationDegrees { get; set; }
}

public sealed class TextEntity : PlanarEntity
{
    public Point2D Origin { get; set; }
    public string Text { get; set; } = string.Empty;
    public double HeightMm { get; set; } = 5.0;
    public string FontFamily { get; set; } = "Arial";
    public double RotationDegrees { get; set; }

    /// <summary>
    /// The property is left out of the JSON when its value is 0.0, so text with no extra spacing is
    /// written without it.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public double CharacterSpacingMm { get; set; }
}

public sealed class DelayEntity : PlanarEntity
{
    public int DurationMilliseconds { get; set; }
}

public sealed class PointEntity : PlanarEntity
{
    public Point2D Position { get; set; }
    public double DurationMilliseconds { get; set; } = 10.0;
}

public sealed class DigitalInputWaitEntity : PlanarEntity
{
    public ushort Mask { get; set; }
    public ushort ExpectedValue { get; set; }
    public int TimeoutMilliseconds { get; set; }
    public string Message { get; set; } = string.Empty;
}

public sealed class DigitalOutputEntity : PlanarEntity
{
    public ushort Mask { get; set; }
    public bool High { get; set; }
    public bool Pulse { get; set; }
    public int PulseWidthMilliseconds { get; set; } = 1;
    public bool WholePort { get; set; }
    public ushort WholeValue { get; set; }
}

public sealed record MarkProgress(
    MarkOperationState State,
    int CompletedUnits,
    int TotalUnits,
    double Percent,
    string? Message = null)
{
    /// <summary>
    /// This is an init-only property, not a positional parameter. It is not in the constructor, so
    /// it must be set with an object initializer or a with-expression, and it defaults to false.
    /// </summary>
    public bool PhysicalMarkCompleted { get; init; }
}

public sealed record MarkResult(
    bool Succeeded,
    bool Cancelled,
    TimeSpan Duration,
    string? ErrorCode = null,
    string? ErrorMessage = null)
{
    public bool PhysicalMarkCompleted { get; init; }
}

/// <summary>
/// Wraps the current copy's MarkProgress together with the copy counters.
/// </summary>
public sealed record RepeatedMarkProgress(
    int CompletedCopies,
    int RequestedCopies,
    MarkProgress CurrentCopy);

/// <summary>
/// LastResult holds only the MarkResult of the final copy attempted, not one result per copy.
/// </summary>
public sealed record RepeatedMarkResult(
    bool Succeeded,
    int CompletedCopies,
    int RequestedCopies,
    MarkResult LastResult);
