/*
 * Takes a one-shot enumeration of relief layers, skips layers without machining points, and either
 * passes the live enumerator through or, when an exact work area is given, drains it into a
 * delete-on-close temp file while checking every point against that area. Capture must run first:
 * it advances to the first machining layer and sets HasOutput, and in the spooled case it also
 * disposes the source and rewinds the file. Read then replays the layers once, either decoding the
 * binary records in the exact order WriteAndCheck wrote them or continuing the live enumerator
 * from its current layer. Dispose releases whichever of the enumerator, the linked cancellation
 * source and the file are still held.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using TELVIBEX.Common;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>
/// Consumes a layer stream once.  With an exact work area, machining layers are spooled
/// to a private Relief temp file and every point is checked against that area before the
/// first read; otherwise the live source is handed on as it is read.
/// </summary>
internal sealed class PreparedReliefLayers : IDisposable
{
    /// <summary>
    /// Enumerator from the read delegate; in live mode it stays positioned on the next layer to
    /// yield, and in spooled mode it is disposed and nulled once drained.
    /// </summary>
    private IEnumerator<ReliefLayer>? _source;
    /// <summary>
    /// Live mode only: a source linked to Capture's token and handed to the read delegate, so that
    /// Read can later cancel the producer with its own token.
    /// </summary>
    private CancellationTokenSource? _liveSourceCancellation;
    private FileStream? _file;
    /// <summary>
    /// Number of records spooled; the file has no end marker, so Read decodes exactly this many
    /// layers.
    /// </summary>
    private int _count;
    /// <summary>
    /// Set to 1 by the first enumeration of Read; Interlocked.Exchange makes a second or concurrent
    /// enumeration throw instead of sharing the enumerator or the file position.
    /// </summary>
    private int _taken;
    /// <summary>
    /// True once a first machining layer was found; false means the stream had none, and Read then
    /// yields nothing.
    /// </summary>
    internal bool HasOutput { get; private set; }

    internal static PreparedReliefLayers Capture(
        Func<CancellationToken, IEnumerable<ReliefLayer>> read,
        ReliefOutputWorkArea? exactArea,
        CancellationToken ct)
    {
        var prepared = new PreparedReliefLayers();
        try
        {
            ct.ThrowIfCancellationRequested();
            if (exactArea is null)
            {
                prepared._liveSourceCancellation = CancellationTokenSource.CreateLinkedTokenSource(ct);
            }

            // In spooled mode the delegate gets the caller's token directly, since all reading
            // happens inside Capture.
            prepared._source = read(
                prepared._liveSourceCancellation?.Token ?? ct).GetEnumerator();
            // Positions the enumerator on the first machining layer, which the live path yields
            // first and the spooled loop writes first.
            if (!prepared.MoveToMachiningLayer(ct))
            {
                return prepared;
            }

            prepared.HasOutput = true;
            if (exactArea is not { } area)
            {
                return prepared;
            }

            // The file name is a fresh GUID, and CreateNew fails rather than reuse an existing
            // file; DeleteOnClose removes the file when Dispose closes the stream.
            string directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MivaNo", "SOLROVIA", "Temp", "Relief");
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
            prepared._file = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite,
                                            FileShare.None, 65536,
                                            FileOptions.DeleteOnClose | FileOptions.SequentialScan);
            // leaveOpen keeps the stream usable for Read after the writer is disposed.
            using (var writer = new BinaryWriter(prepared._file, Encoding.UTF8, leaveOpen: true))
            {
                // A do-while because the enumerator already sits on a machining layer; e.g. with
                // layers A (no machining points), B and C, only B and C are written and _count
                // ends at 2.
                do
                {
                    prepared.WriteAndCheck(writer, prepared._source.Current, area, ct);
                    prepared._count++;
                }
                while (prepared.MoveToMachiningLayer(ct));
                writer.Flush();
            }
            // Checked again after the final flush, so a late cancellation still discards the file
            // through the catch.
            ct.ThrowIfCancellationRequested();
            prepared._source.Dispose();
            prepared._source = null;
            // Rewinding lets Read start decoding at the first record.
            prepared._file.Position = 0;
            return prepared;
        }
        catch
        {
            // Any failure, including a rejected point or a cancellation, releases the enumerator,
            // the linked source and the temp file before rethrowing.
            prepared.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Advances until the current layer passes ReliefMarkController.HasMachiningPoints, checking
    /// cancellation before each step, and returns false when the source ends.
    /// </summary>
    private bool MoveToMachiningLayer(CancellationToken ct)
    {
        do
        {
            ct.ThrowIfCancellationRequested();
            if (!_source!.MoveNext())
            {
                return false;
            }
        }
        while (!ReliefMarkController.HasMachiningPoints(_source.Current));

        return true;
    }

    /// <summary>
    /// Writes one layer record and validates its points in the same pass, so a bad point aborts
    /// Capture partway and Dispose then drops the partial file. The field order here is the layout
    /// Read decodes.
    /// </summary>
    private void WriteAndCheck(
        BinaryWriter writer,
        ReliefLayer layer,
        ReliefOutputWorkArea area,
        CancellationToken ct)
    {
        writer.Write(layer.Index);
        writer.Write(layer.ZMm);
        // A presence flag precedes the optional world Z so that Read knows whether to read another
        // double.
        writer.Write(layer.WorldZMm.HasValue);
        if (layer.WorldZMm is { } worldZMm)
        {
            writer.Write(worldZMm);
        }
        // The GUID is stored as its raw 16 bytes, matching ReadBytes(16) on the way back.
        writer.Write(layer.PolishingObjectId.ToByteArray());
        // BinaryWriter cannot write a null string, so a missing name is stored, and later read
        // back, as an empty string.
        writer.Write(layer.PolishingName ?? string.Empty);
        writer.Write(layer.OutputIndex);
        writer.Write(layer.Tracks.Count);
        foreach (LaserTrack track in layer.Tracks)
        {
            ct.ThrowIfCancellationRequested();
            // A null track or point list would leave the record unreadable, so the layer is
            // rejected as invalid data.
            if (track is null || track.Points is null)
            {
                throw new InvalidDataException("切片含有无效轨迹。");
            }
            writer.Write(track.IsClosed);
            writer.Write(track.IsCleaning);
            writer.Write(track.MarkSpeed);
            writer.Write((int)track.FillStyle);
            writer.Write(track.ReliefSourceSlot);
            writer.Write(track.ReliefProcessSlot);
            writer.Write(track.Points.Count);
            for (int i = 0; i < track.Points.Count; i++)
            {
                // Cancellation is polled once per 256 points (i = 0, 256, 512, ...) to keep the
                // check cheap on long tracks.
                if ((i & 0xFF) == 0)
                {
                    ct.ThrowIfCancellationRequested();
                }
                Pnt p = track.Points[i];
                // Z must be finite, and X and Y go to the area's Contains check, each value passed
                // twice; the message shows the 1-based layer number, e.g. Index 4 appears as 5.
                if (!double.IsFinite(p.Z) || !area.Contains(p.X, p.X, p.Y, p.Y))
                {
                    throw new InvalidOperationException(
                        $"切层 {layer.Index + 1} 的轨迹超出加工范围或坐标无效 (X {p.X:0.###}，Y {p.Y:0.###})。");
                }
                writer.Write(p.X);
                writer.Write(p.Y);
                writer.Write(p.Z);
            }
        }
    }

    public void Dispose()
    {
        // The finally still releases the cancellation source and the file if disposing the
        // enumerator throws; nulling the fields makes a second Dispose do nothing.
        try { _source?.Dispose(); } finally
        {
            _source = null;
            _liveSourceCancellation?.Dispose();
            _liveSourceCancellation = null;
            _file?.Dispose();
            _file = null;
        }
    }

    /// <summary>
    /// Yields the prepared machining layers.  The layers can be taken only once.
    /// </summary>
    internal IEnumerable<ReliefLayer> Read(CancellationToken ct)
    {
        // Because this is an iterator, the body, including this once-only check, runs at the first
        // MoveNext, not when Read is called.
        if (Interlocked.Exchange(ref _taken, 1) != 0)
        {
            throw new InvalidOperationException("切片轨迹已由当前加工任务读取。");
        }
        if (!HasOutput)
        {
            yield break;
        }
        // Live mode: Read's token is registered to cancel the linked source handed to the
        // producer, and the registration ends when enumeration finishes or is disposed.
        if (_file is null)
        {
            using CancellationTokenRegistration linked = ct.Register(static state =>
                ((CancellationTokenSource)state!).Cancel(), _liveSourceCancellation);
            do
            {
                ct.ThrowIfCancellationRequested();
                // The first pass yields the layer Capture already moved to; MoveToMachiningLayer
                // then keeps skipping layers without machining points.
                yield return _source!.Current;
            }
            while (MoveToMachiningLayer(ct));
            yield break;
        }

        // Decoding mirrors WriteAndCheck field for field, so a change to one must be matched in
        // the other.
        using var reader = new BinaryReader(_file, Encoding.UTF8, leaveOpen: true);
        for (int layerIndex = 0; layerIndex < _count; ++layerIndex)
        {
            ct.ThrowIfCancellationRequested();
            var layer = new ReliefLayer
            {
                Index = reader.ReadInt32(),
                ZMm = reader.ReadDouble()
            };
            if (reader.ReadBoolean()) layer.WorldZMm = reader.ReadDouble();
            layer.PolishingObjectId = new Guid(reader.ReadBytes(16));
            layer.PolishingName = reader.ReadString();
            layer.OutputIndex = reader.ReadInt32();
            int trackCount = reader.ReadInt32();
            for (int t = 0; t < trackCount; ++t)
            {
                ct.ThrowIfCancellationRequested();
                var track = new LaserTrack
                {
                    IsClosed = reader.ReadBoolean(),
                    IsCleaning = reader.ReadBoolean(),
                    MarkSpeed = reader.ReadDouble(),
                    FillStyle = (HatchStyle)reader.ReadInt32(),
                    ReliefSourceSlot = reader.ReadInt32(),
                    ReliefProcessSlot = reader.ReadInt32()
                };
                int pointCount = reader.ReadInt32();
                // The list is sized from the stored count, so each track's points are allocated
                // once.
                track.Points = new List<Pnt>(pointCount);
                for (int p = 0; p < pointCount; ++p)
                {
                    if ((p & 0xFF) == 0)
                    {
                        ct.ThrowIfCancellationRequested();
                    }
                    track.Points.Add(new Pnt(reader.ReadDouble(), reader.ReadDouble(),
                                             reader.ReadDouble()));
                }
                layer.Tracks.Add(track);
            }
            yield return layer;
        }
    }
}
