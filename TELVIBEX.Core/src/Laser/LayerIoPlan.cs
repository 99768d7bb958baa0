namespace TELVIBEX.Core.Laser;

/// <summary>
/// Consecutive run of pen groups carrying one LayerIoSource.
/// </summary>
public sealed record LayerIoRun(
    LayerIoSource Source,
    IReadOnlyList<TELVIBEXPenGroup> Groups);

/// <summary>
/// Partitions planning output without mutating the groups. A pen group whose
/// tracks change source partway is split across runs. Crossing from one source
/// to another, including a routeless source, always starts a new run.
/// </summary>
public static class LayerIoPlan
{
    public static IReadOnlyList<LayerIoRun> Partition(
        IReadOnlyList<TELVIBEXPenGroup> groups,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(groups);
        List<LayerIoRun> runs = [];
        List<TELVIBEXPenGroup> current = [];
        LayerIoSource? source = null;

        void Finish()
        {
            if (current.Count == 0)
                return;
            runs.Add(new LayerIoRun(source!, current.AsReadOnly()));
            current = [];
        }

        // Needed because null is itself a valid routeless source, so a null source cannot mean "no
        // track yet".
        bool started = false;
        foreach (TELVIBEXPenGroup group in groups)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Null groups and groups without tracks are skipped without ending the current run.
            if (group?.Tracks is null)
                continue;

            List<LaserTrack> bucket = [];
            foreach (LaserTrack track in group.Tracks)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (track is null)
                    continue;
                if (started && source != track.LayerIoSource)
                {
                    if (bucket.Count > 0)
                    {
                        // The part of this group seen so far closes the old run, and its remaining
                        // tracks start the next one. Sources A, A, B give [A, A] then [B].
                        current.Add(group.WithTracks(bucket));
                        bucket = [];
                    }
                    Finish();
                }
                source = track.LayerIoSource;
                started = true;
                bucket.Add(track);
            }
            if (bucket.Count > 0)
                current.Add(group.WithTracks(bucket));
        }
        Finish();
        return runs.AsReadOnly();
    }
}
