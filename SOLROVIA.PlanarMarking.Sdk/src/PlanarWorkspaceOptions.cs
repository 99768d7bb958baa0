namespace SOLROVIA.PlanarMarking.Sdk;

/// <summary>Immutable resource quotas for a workspace.</summary>
public sealed class PlanarWorkspaceOptions
{
    /// <summary>Initializes quotas with conservative defaults.</summary>
    public PlanarWorkspaceOptions(int maxEntities = 1024, int maxPoints = 65_536, int maxGroupMembers = 32, int maxSafeDataBytes = 64 * 1024 * 1024)
    {
        // Each quota is bounded at both ends. The defaults of 1024 entities and 65,536 points lie
        // inside the limits of 100,000 and 1,000,000.
        if (maxEntities is < 1 or > 100_000) throw new ArgumentOutOfRangeException(nameof(maxEntities));
        if (maxPoints is < 1 or > 1_000_000) throw new ArgumentOutOfRangeException(nameof(maxPoints));
        // A group limit must be between 2 and 64; a value of 1 is rejected.
        if (maxGroupMembers is < 2 or > 64) throw new ArgumentOutOfRangeException(nameof(maxGroupMembers));
        // 128 * 1024 * 1024 is 134,217,728 and still fits in an int; the default of 64 MiB is half
        // of it.
        if (maxSafeDataBytes is < 1 or > 128 * 1024 * 1024) throw new ArgumentOutOfRangeException(nameof(maxSafeDataBytes));
        MaxEntities = maxEntities;
        MaxPoints = maxPoints;
        MaxGroupMembers = maxGroupMembers;
        MaxSafeDataBytes = maxSafeDataBytes;
    }

    /// <summary>Gets the maximum tree nodes.</summary>
    public int MaxEntities { get; }

    /// <summary>Gets the maximum geometry points.</summary>
    public int MaxPoints { get; }

    /// <summary>Gets the maximum members in one group.</summary>
    public int MaxGroupMembers { get; }

    /// <summary>Gets the maximum safe-data character quota.</summary>
    public int MaxSafeDataBytes { get; }
}
