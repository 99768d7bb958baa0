/*
 * Tags laser tracks with the object that produced them, for the production log. Constructing a
 * capture pushes it onto a per-thread chain and records the owning body's id, display name, name,
 * shape and a layer I/O snapshot. Nested captures reuse the outermost owner. Attach stamps tracks
 * with that owner, and Dispose pops the chain and ends the text capture.
 */
using System;
using System.Collections.Generic;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Core.Laser;

internal sealed class ProductionLogObjectCapture : IDisposable
{
    /// <summary>
    /// There is one chain per thread; _previous links to whichever capture was current when this
    /// one was created.
    /// </summary>
    [ThreadStatic]
    private static ProductionLogObjectCapture? _current;

    private readonly ProductionLogObjectCapture? _previous;
    private readonly Owner? _owner;
    private readonly ProductionLogTextCapture.Scope? _text;
    private bool _disposed;

    internal ProductionLogObjectCapture(Body body)
    {
        _previous = _current;
        // An enclosing capture's owner wins, so tracks from nested captures are attributed to the
        // outermost body. No owner is created when the body or its shape is null.
        _owner = _previous?._owner ?? (body?.Shape is null
            ? null
            : new Owner(
                body.Guid,
                Body.GetChineseDisplayName(body.Shape.GetType().Name),
                body.Name,
                body.Shape,
                LayerIoSnapshotScope.Capture(body)));
        _text = ProductionLogTextCapture.Begin(_owner?.Shape);
        _current = this;
    }

    internal List<LaserTrack> Attach(
        List<LaserTrack> tracks,
        bool includeLayer = true)
    {
        // With no owner, or with null tracks, the input is returned as is.
        if (_owner is null || tracks is null) return tracks!;
        var source = new ProductionLogObjectSource(
            _owner.Id,
            _owner.Name,
            _owner.Alias,
            _owner.Shape is Text ? _text?.Content : string.Empty);
        foreach (var track in tracks)
        {
            if (track is null) continue;
            // ??= keeps any layer or object source that was already set.
            if (includeLayer) track.LayerIoSource ??= _owner.Layer;
            // Input-wait, output-write and delay-only tracks, and tracks without points, get no
            // object source.
            if (!track.IsInputWait && !track.IsOutputWrite &&
                !track.IsDelayOnly && track.Points?.Count > 0)
                track.ObjectOutputSource ??= source;
        }
        return tracks;
    }

    public void Dispose()
    {
        // A repeated Dispose does nothing. Captures must be disposed in reverse order of creation,
        // because each one restores the capture that was current when it was made.
        if (_disposed) return;
        _disposed = true;
        _current = _previous;
        _text?.Dispose();
    }

    private sealed record Owner(
        Guid Id,
        string Name,
        string Alias,
        Shape Shape,
        LayerIoSource? Layer);
}

public sealed record ProductionLogObjectSource
{
    /// <summary>
    /// The hash is computed once, at construction, from all four values.
    /// </summary>
    private readonly int _hash;

    public ProductionLogObjectSource(
        Guid objectId,
        string name,
        string alias,
        string content)
    {
        ObjectId = objectId;
        Name = name;
        Alias = alias;
        Content = content;
        _hash = HashCode.Combine(objectId, name, alias, content);
    }

    public Guid ObjectId { get; }

    public string Name { get; }

    public string Alias { get; }

    public string Content { get; }

    public override int GetHashCode() => _hash;
}
