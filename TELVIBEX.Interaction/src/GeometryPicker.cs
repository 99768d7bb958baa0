namespace TELVIBEX.Interaction;

using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

/// <summary>A pointer-plane intersection that is memoized only for one pointer event.</summary>
internal sealed class PointerPlaneProjection
{
    ViewportController? _View;
    System.Windows.Point _Screen;
    Sample? _First;
    List<Sample>? _OtherPlanes;

    /// <summary>
    /// Failed projections are counted too, since they are memoized like successful ones.
    /// </summary>
    internal int ComputedPlaneCount => (_First.HasValue ? 1 : 0) + (_OtherPlanes?.Count ?? 0);

    internal void Reset(ViewportController view, System.Windows.Point screen)
    {
        _View = view;
        _Screen = screen;
        _First = null;
        _OtherPlanes?.Clear();
    }

    /// <summary>
    /// A fresh instance never matches because no view is set yet. Points must be exactly equal.
    /// </summary>
    internal bool Matches(ViewportController view, System.Windows.Point screen)
        => _View is not null && ReferenceEquals(view, _View) && screen == _Screen;

    internal static PointerPlaneProjection For(
        ViewportController view,
        System.Windows.Point screen,
        PointerPlaneProjection? current)
    {
        // Any change of view or pointer returns a new instance, so the caller must keep the result
        // for the cache to help.
        if (current?.Matches(view, screen) == true)
            return current;

        var next = new PointerPlaneProjection();
        next.Reset(view, screen);
        return next;
    }

    /// <summary>
    /// Converts the pointer to <paramref name="plane"/>. A failed (parallel)
    /// conversion is memoized too, so the view is asked only once per plane
    /// for the same pointer location.
    /// </summary>
    internal bool TryGetPoint(Pln plane, out Pnt point)
    {
        if (_First is Sample first && first.Plane == plane)
        {
            point = first.Point;
            return first.Succeeded;
        }

        if (_OtherPlanes is not null)
        {
            foreach (var cached in _OtherPlanes)
            {
                if (cached.Plane == plane)
                {
                    point = cached.Point;
                    return cached.Succeeded;
                }
            }
        }

        // Convert.ToInt32 rounds halves to even: 10.5 gives 10, 11.5 gives 12. This needs Reset to
        // have set the view.
        var succeeded = _View!.ScreenToPoint(
            plane,
            Convert.ToInt32(_Screen.X),
            Convert.ToInt32(_Screen.Y),
            out point);
        var sample = new Sample(plane, point, succeeded);
        // The list is created only when a second distinct plane is requested.
        if (_First.HasValue)
            (_OtherPlanes ??= []).Add(sample);
        else
            _First = sample;

        return succeeded;
    }

    readonly record struct Sample(Pln Plane, Pnt Point, bool Succeeded);
}

/// <summary>One pick route, retained as an overlapping candidate.</summary>
internal sealed class PickCandidate
{
    public Core.Topology.InteractiveEntity Entity { get; init; } = null!;
    public AIS_InteractiveObject AisObject { get; init; } = null!;
    public SelectMgr_EntityOwner Owner { get; init; } = null!;
    public double BoundingArea { get; init; }
    public int DetectionOrder { get; init; }
    public bool IsGeometryHit { get; init; }
    public bool IsSelected { get; init; }
}

/// <summary>The ranked candidates found at one pointer location.</summary>
internal sealed class PickResult
{
    public PickResult(
        IReadOnlyList<PickCandidate> broadPhaseCandidates,
        PickCandidate? winner,
        PickCandidate? dragCandidate)
    {
        // A null list becomes empty. Candidates keeps the broad-phase order, so GeometryWinner is
        // the first geometry hit.
        BroadPhaseCandidates = broadPhaseCandidates ?? [];
        Candidates = BroadPhaseCandidates.Where(candidate => candidate.IsGeometryHit).ToArray();
        Winner = winner;
        DragCandidate = dragCandidate;
    }

    public static PickResult Empty { get; } = new([], null, null);

    /// Every candidate reported by the native picker, including ineligible locked entities.
    public IReadOnlyList<PickCandidate> BroadPhaseCandidates { get; }
    /// Eligible candidates whose exact entity geometry contained the pointer.
    public IReadOnlyList<PickCandidate> Candidates { get; }
    public PickCandidate? Winner { get; }
    public PickCandidate? DragCandidate { get; }

    /// The nearest exact geometry hit, independently of click-cycle selection state.
    public PickCandidate? GeometryWinner => Candidates.Count > 0 ? Candidates[0] : null;
    public InteractiveEntity? WinnerEntity => Winner?.Entity;
    public AIS_InteractiveObject? WinnerAisObject => Winner?.AisObject;
    public SelectMgr_EntityOwner? WinnerOwner => Winner?.Owner;
    /// Empty space under the cursor must not drag a lower-detection entity
    /// outside its own picked bounds.
    public InteractiveEntity? DragEntity => DragCandidate?.Entity ?? WinnerEntity;

    /// An explicit repeated click on already selected overlapping geometry cycles to the next candidate.
    public PickCandidate? GetNextCandidate(IReadOnlyCollection<InteractiveEntity> selectedEntities)
    {
        if (Candidates.Count == 0)
            return null;

        var selectedIndex = -1;
        // There is no break, so the index ends at the last selected candidate.
        for (int i = 0; i < Candidates.Count; i++)
        {
            if (selectedEntities.Contains(Candidates[i].Entity))
                selectedIndex = i;
        }

        if (selectedIndex < 0)
            return Candidates[0];

        // The search wraps around. With three candidates and indices 0 and 1 selected, it starts
        // after 1 and returns index 2.
        for (int offset = 1; offset <= Candidates.Count; offset++)
        {
            var candidate = Candidates[(selectedIndex + offset) % Candidates.Count];
            if (!selectedEntities.Contains(candidate.Entity))
                return candidate;
        }

        // This is reached only when every candidate is selected. selectedIndex is then the last
        // one, so this wraps to index 0.
        return Candidates[(selectedIndex + 1) % Candidates.Count];
    }
}
