using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Core.Diagnostics;

/// <summary>
/// Fields describing a body and the tracks made from it, for the runtime log entries written
/// when a body converts to no tracks, throws, or loses its tracks to pen filtering.
/// </summary>
public static class MarkGeometryDiagnostics
{
    /// <summary>At most this many tracks are sampled when samples are asked for.</summary>
    private const int MaxSampledTracks = 16;

    public static Dictionary<string, object> CaptureBody(Body body,
        IReadOnlyList<LaserTrack> tracks = null, bool includeTrackSamples = false)
    {
        var fields = new Dictionary<string, object>();
        if (body == null)
        {
            fields["body"] = null;
            return fields;
        }
        var shape = body.Shape;
        fields["bodyId"] = body.Guid;
        fields["bodyName"] = body.Name;
        fields["penNumber"] = body.PenNumber;
        fields["shapeType"] = shape?.GetType().Name;
        fields["shapeName"] = shape?.Name;
        if (tracks == null) return fields;

        fields["trackCount"] = tracks.Count;
        fields["pointCount"] = tracks.Sum(track => track?.Points?.Count ?? 0);
        fields["closedTrackCount"] = tracks.Count(track => track?.IsClosed == true);
        fields["fillTrackCount"] = tracks.Count(track => track != null
            && track.FillStyle != TELVIBEX.Core.Shapes.HatchStyle.None);
        if (!includeTrackSamples) return fields;

        // Each sampled track gives its pen, point count and end points.
        fields["trackSamples"] = tracks.Take(MaxSampledTracks).Select(track => track == null
            ? "null"
            : string.Create(CultureInfo.InvariantCulture,
                $"pen={track.PenIndex} points={track.Points?.Count ?? 0} closed={track.IsClosed} "
                + $"{Describe(track.Points?.FirstOrDefault())} -> {Describe(track.Points?.LastOrDefault())}"))
            .ToArray();
        return fields;
    }

    private static string Describe(TELVIBEX.Occt.Pnt? point) => point is { } p
        ? string.Create(CultureInfo.InvariantCulture, $"({p.X:0.###}, {p.Y:0.###}, {p.Z:0.###})")
        : "-";
}
