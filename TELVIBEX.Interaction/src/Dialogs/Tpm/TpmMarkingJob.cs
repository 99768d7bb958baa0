/*
 * Converts the layers of a TpmDocument into laser pen groups ready for marking. The constructor
 * builds a template group once, from a single empty LaserTrack and the given pen, with vector
 * point mode and jitter turned off, and keeps that track as the timing source. BuildLayer turns
 * each path group of one layer into a copy of the template via WithTracks. Each non-empty polyline
 * becomes one open track at the layer's Z height, with the template track's timing and passes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using TELVIBEX.Core;
using TELVIBEX.Core.Laser;
using TELVIBEX.Exchange.Tpm;

namespace TELVIBEX.Interaction.Dialogs.Tpm;

public sealed class TpmMarkingJob
{
    private readonly LaserTrack _timing;
    private readonly TELVIBEXPenGroup _parameters;

    public TpmDocument Document { get; }
    public int PenIndex { get; }

    public TpmMarkingJob(TpmDocument document, PenConfig pen, LaserPhysicalType laserType)
    {
        Document = document ?? throw new ArgumentNullException(nameof(document));
        ArgumentNullException.ThrowIfNull(pen);
        PenIndex = pen.Index;
        _timing = new();
        _parameters = MarkJobBuilder.BuildGroupFromTracks(
            new()
            {
                _timing
            },
            null,
            pen,
            laserType,
            "TPM"
        );
        _parameters.VectorPointMode = false;
        _parameters.JitterEnabled = false;
    }

    public IReadOnlyList<TELVIBEXPenGroup> BuildLayer(int index, CancellationToken ct = default)
    {
        // The uint cast rejects negatives and overlarge indices in one comparison: -1 becomes
        // 4294967295.
        if ((uint)index >= Document.Layers.Count)
            throw new ArgumentOutOfRangeException(nameof(index));
        var layer = Document.Layers[index];
        var result = new List<TELVIBEXPenGroup>(layer.PathGroups.Count);
        foreach (var group in layer.PathGroups)
        {
            ct.ThrowIfCancellationRequested();
            var tracks = new List<LaserTrack>(group.Paths.Count);
            foreach (var polyline in group.Paths)
            {
                ct.ThrowIfCancellationRequested();
                var track = new LaserTrack
                {
                    Points = new(polyline.PointCount),
                    IsClosed = false
                };
                track.CopyTimingFrom(_timing);
                track.Passes = _timing.Passes;
                track.EnableHighSpeedTurnCompensation = false;
                var values = polyline.Coordinates.Span;
                // Coordinates are flat x,y pairs, so [x0,y0,x1,y1] gives two points.
                for (int i = 0; i < values.Length; i += 2)
                {
                    // i is even, so this checks for cancellation once every 2048 points, keeping
                    // the check off the hot path.
                    if ((i & 4095) == 0)
                        ct.ThrowIfCancellationRequested();
                    track.Points.Add(new(values[i], values[i + 1], layer.Z));
                }

                if (track.Points.Count > 0)
                    tracks.Add(track);
            }

            // Groups without any points are left out, so the result can be shorter than
            // PathGroups.
            if (tracks.Count == 0)
                continue;
            var execution = _parameters.WithTracks(tracks);
            // The label shows the layer index 1-based.
            execution.Label = $"TPM {index + 1} / part {group.PartId} / process {group.ParameterId}";
            result.Add(execution);
        }

        return result;
    }
}
