/*
 * Splits a job's laser tracks across a grid of tiles and turns each tile's share into tracks in
 * that tile's local, rotated frame, ready to mark one field at a time. The plan is built from
 * source groups (pen parameters plus tracks with precomputed bounds); InitializeOptions must run
 * before output is requested, because it stores the options and, in PreserveSmallObjects mode,
 * assigns each small object wholly to one tile. GetTileGroups then copies whole-owned tracks to
 * their owner and clips every other track against the tile boundary, either straight or S-shaped.
 * CreateForceSplitExecutionPlan builds, once and under a lock, a deep-cloned copy of the plan
 * wrapped for execution.
 */
namespace TELVIBEX.Core.Tiling;

using TELVIBEX.Core.Laser;
using TELVIBEX.Occt;
using TELVIBEX.Core.Auxiliary;

public sealed class TiledMarkingPlan
{
    /// <summary>
    /// Created fresh for each GetTileGroups call; it caps one tile's output at 2,000,000 points and
    /// 200,000 tracks by throwing InvalidOperationException once a counter passes its limit.
    /// </summary>
    private sealed class OutputBudget
    {
        private int _points, _tracks;
        public void AddPoint() { if (++_points > 2000000) throw new InvalidOperationException("单块轨迹过多，请缩小分图尺寸。"); }
        public void AddTrack() { if (++_tracks > 200000) throw new InvalidOperationException("单块轨迹过多，请缩小分图尺寸。"); }
    }
    /// <summary>
    /// A source track with its bounds in artwork coordinates, used for the cheap overlap test
    /// before clipping.
    /// </summary>
    internal sealed class SourceTrack
    {
        public LaserTrack Track = null!;
        public TiledMarkingBounds Bounds;
    }
    internal sealed class SourceGroup
    {
        public TELVIBEXPenGroup Parameters = null!;
        public List<SourceTrack> Tracks = new();
    }

    /// <summary>
    /// Cached execution plan; once set, every later call returns this same instance.
    /// </summary>
    private TiledExecutionPlan? _forceSplitExecutionSnapshot;
    TiledMarkingConfig _options = null!;
    /// <summary>
    /// Shared by reference with the plan instance; copies made by CreateForceSplitExecutionPlan get
    /// freshly cloned groups instead.
    /// </summary>
    readonly List<SourceGroup> _sources;
    readonly object _executionSnapshotGate = new();
    /// <summary>
    /// Filled only in PreserveSmallObjects mode; maps a source track to the Index of the single
    /// tile that receives it unclipped.
    /// </summary>
    readonly Dictionary<SourceTrack,int> _wholeOwners = new();

    public TiledExecutionPlan CreateForceSplitExecutionPlan(
        CancellationToken cancellationToken = default) =>
        CreateForceSplitExecutionPlanCore(null, cancellationToken);

    internal TiledExecutionPlan CreateForceSplitExecutionPlan(
        SurfaceMeshMemoryBudget.Snapshot memory,
        CancellationToken cancellationToken = default) =>
        CreateForceSplitExecutionPlanCore(memory, cancellationToken);

    /// <summary>
    /// Runs two memory checks before cloning anything: a lookup keyed on the total track count,
    /// then a structural estimate from a pass over the distinct tracks. When memory is null, each
    /// check captures the current memory state separately.
    /// </summary>
    private TiledExecutionPlan CreateForceSplitExecutionPlanCore(
        SurfaceMeshMemoryBudget.Snapshot? memory,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (_options.ObjectMode != TileObjectMode.ForceSplit)
            throw new NotSupportedException(
                "The S1 execution adapter supports ForceSplit only.");

        // The check-and-build sequence runs under one lock, so concurrent callers build at most
        // one snapshot and all receive it.
        lock (_executionSnapshotGate)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (_forceSplitExecutionSnapshot is not null)
                return _forceSplitExecutionSnapshot;

            var estimate = TiledExecutionMemoryBudget.LookupEstimate(
                _sources.Sum(group => group.Tracks.Count));
            TiledExecutionMemoryBudget.Ensure(
                estimate,
                memory ?? SurfaceMeshMemoryBudget.CaptureCurrent());

            // Keyed by reference, so a LaserTrack shared by several groups or entries is counted
            // and cloned once; null values mark tracks not yet cloned.
            var cloneByTrack =
                new Dictionary<LaserTrack, LaserTrack>(
                    ReferenceEqualityComparer.Instance);
            var estimator = new TiledExecutionMemoryBudget.Estimator(
                _sources.Count,
                Tiles.Count);
            foreach (var sourceGroup in _sources)
            {
                cancellationToken.ThrowIfCancellationRequested();
                estimator.AddGroup(sourceGroup.Tracks.Count);
                foreach (var sourceTrack in sourceGroup.Tracks)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // TryAdd succeeds only on the first sighting of a track, so the estimator sees
                    // each distinct track once.
                    if (cloneByTrack.TryAdd(
                        sourceTrack.Track,
                        null))
                    {
                        estimator.AddDistinctTrack(
                            sourceTrack.Track);
                    }
                }
            }
            var structuralEstimate = estimator.Finish();
            TiledExecutionMemoryBudget.Ensure(
                structuralEstimate,
                memory ?? SurfaceMeshMemoryBudget.CaptureCurrent());

            var sources =
                new List<SourceGroup>(_sources.Count);
            foreach (var sourceGroup in _sources)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var completeGroup = new SourceGroup
                {
                    Parameters = TiledMarkingPlanner.CopyGroup(
                        sourceGroup.Parameters)
                };
                foreach (var sourceTrack in sourceGroup.Tracks)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Every key was added during the estimating pass, so this lookup cannot miss;
                    // a null value means this is the first occurrence and the clone is made here.
                    var completeTrack =
                        cloneByTrack[sourceTrack.Track];
                    if (completeTrack is null)
                    {
                        completeTrack =
                            sourceTrack.Track.DeepClone();
                        // Replaces the cloned AutoTextSources with a read-only wrapper over a
                        // fresh array, so the snapshot's list is separate from the clone's
                        // original sequence.
                        if (completeTrack.AutoTextSources
                            is not null)
                        {
                            completeTrack.AutoTextSources =
                                Array.AsReadOnly(
                                    completeTrack
                                        .AutoTextSources
                                        .ToArray());
                        }
                        cloneByTrack[sourceTrack.Track] =
                            completeTrack;
                    }
                    // Bounds are reused as computed for the source; cloning does not change
                    // geometry.
                    completeGroup.Tracks.Add(new SourceTrack
                    {
                        Track = completeTrack,
                        Bounds = sourceTrack.Bounds
                    });
                }
                sources.Add(completeGroup);
            }

            cancellationToken.ThrowIfCancellationRequested();
            // The tile list is passed as a new List because the constructor wraps the list it
            // receives rather than copying it.
            var plan = new TiledMarkingPlan(
                sources, Bounds, FieldBounds,
                HasFixedWorkpieceBounds,
                TileWidthMm, TileHeightMm, Columns, Rows,
                SourcePointCount, new(Tiles),
                TableReferenceX, TableReferenceY,
                TableOriginX, TableOriginY,
                TableDirectionX, TableDirectionY,
                TilePitchX, TilePitchY, TableTargetBounds);
            // Rebuilds whole-object ownership for the cloned tracks, since _wholeOwners is keyed
            // by SourceTrack instances that differ from this plan's.
            plan.InitializeOptions(
                _options, GridDefinition, cancellationToken,
                StartTileFallbackApplied);
            var execution = new TiledExecutionPlan(plan);
            cancellationToken.ThrowIfCancellationRequested();
            return _forceSplitExecutionSnapshot = execution;
        }
    }

    public bool HasLayerIo => _sources.Any(g=>g.Tracks.Any(t=>t.Track.LayerIoSource?.Settings.IsEnabled==true));
    public bool HasLayerInputConditions =>
        _sources.Any(g => g.Tracks.Any(
            t => t.Track.LayerIoSource?.Settings.HasInput == true));
    public TiledMarkingBounds Bounds { get; }
    public bool HasFixedWorkpieceBounds { get; }
    public TiledMarkingBounds FieldBounds { get; }
    public double TileWidthMm { get; }
    public double TileHeightMm { get; }
    public double TilePitchX { get; }
    public double TilePitchY { get; }
    /// <summary>
    /// Overlap is the tile size minus the step between tile centres; for example a 100 mm tile at a
    /// 90 mm pitch gives 10 mm. A single column or row has no overlap.
    /// </summary>
    public double EffectiveOverlapX => Columns <= 1 ? 0 : TileWidthMm - TilePitchX;
    public double EffectiveOverlapY => Rows <= 1 ? 0 : TileHeightMm - TilePitchY;
    /// <summary>
    /// Halving each bound before adding avoids overflow of the sum for very large coordinates.
    /// </summary>
    public double ArtworkCenterX => Bounds.MinX/2+Bounds.MaxX/2;
    public double ArtworkCenterY => Bounds.MinY/2+Bounds.MaxY/2;
    public double TableReferenceX { get; }
    public double TableReferenceY { get; }
    public double TableOriginX { get; }
    public double TableOriginY { get; }
    public int TableDirectionX { get; }
    public int TableDirectionY { get; }
    public TiledMarkingBounds TableTargetBounds { get; }
    public double RequiredTravelX => TableTargetBounds.Width;
    public double RequiredTravelY => TableTargetBounds.Height;
    public int Columns { get; }
    public int Rows { get; }
    public TiledGridDefinition GridDefinition {
        get; private set;
    }
    public TiledMarkingTile FirstTile => Tiles[0];
    public long SourcePointCount { get; }
    public TileSeamStyle SeamStyle => _options.SeamStyle;
    public double SeamWidthMm => _options.SeamWidthMm;
    public double SeamPeriodMm => _options.SeamPeriodMm;
    public bool CompensationApplied => _options.CompensationEnabled;
    public bool StartTileFallbackApplied { get; private set; }
    public int WholeObjectsPreserved { get; private set; }
    public IReadOnlyList<TiledMarkingTile> Tiles { get; }
    /// <summary>
    /// Lazily filtered when SelectedBlockOnly is set; it yields nothing if no tile matches the
    /// selected column and row.
    /// </summary>
    public IEnumerable<TiledMarkingTile> ExecutionTiles => _options.SelectedBlockOnly
        ? Tiles.Where(t=>t.Column==_options.SelectedColumn && t.Row==_options.SelectedRow)
        : Tiles;

    /// <summary>
    /// Tiles exposes a read-only wrapper over the given list, so the caller must not modify that
    /// list afterwards.
    /// </summary>
    internal TiledMarkingPlan(List<SourceGroup> sources, TiledMarkingBounds bounds,
        TiledMarkingBounds fieldBounds,
        bool hasFixedWorkpieceBounds,
        double tileWidthMm, double tileHeightMm, int columns, int rows, long sourcePointCount,
        List<TiledMarkingTile> tiles, double tableReferenceX, double tableReferenceY,
        double tableOriginX, double tableOriginY,
        int tableDirectionX, int tableDirectionY,
        double tilePitchX, double tilePitchY,
        TiledMarkingBounds tableTargetBounds)
    { _sources=sources; Bounds=bounds; HasFixedWorkpieceBounds=hasFixedWorkpieceBounds;
      FieldBounds=fieldBounds;
      TileWidthMm=tileWidthMm; TileHeightMm=tileHeightMm; TilePitchX=tilePitchX; TilePitchY=tilePitchY;
      TableReferenceX=tableReferenceX; TableReferenceY=tableReferenceY;
      TableOriginX=tableOriginX; TableOriginY=tableOriginY;
      TableDirectionX=tableDirectionX;
      TableDirectionY=tableDirectionY;
      TableTargetBounds=tableTargetBounds;
      Columns=columns; Rows=rows; SourcePointCount=sourcePointCount; Tiles=tiles.AsReadOnly(); }
    /// <summary>
    /// Keeps the grid and table geometry but drops all tracks and the point count; with empty
    /// sources, InitializeOptions skips ownership assignment.
    /// </summary>
    internal TiledMarkingPlan WithoutMarkingSources(){
        var p=new TiledMarkingPlan(new(), Bounds,FieldBounds,HasFixedWorkpieceBounds,
            TileWidthMm,TileHeightMm,Columns,Rows,
            0,new(Tiles),
            TableReferenceX,TableReferenceY,
            TableOriginX,TableOriginY,
            TableDirectionX,TableDirectionY,
            TilePitchX,TilePitchY,
            TableTargetBounds);
        p.InitializeOptions(_options,GridDefinition,default,StartTileFallbackApplied);
        return p;
    }
    public TiledMarkingTravelAssessment EvaluateConfiguredTravel(double minimumX,double maximumX,double minimumY,double maximumY)=>
        TiledMarkingTravelAssessment.Evaluate(this,minimumX,maximumX,minimumY,maximumY);
    /// <summary>
    /// The options are cloned, so later changes to the caller's config do not reach this plan. In
    /// PreserveSmallObjects mode, tracks sharing a TilingObjectKey (or a track alone when it has
    /// none) form one object, and each object that fits inside a tile is given to exactly one tile.
    /// </summary>
    internal void InitializeOptions(TiledMarkingConfig options, TiledGridDefinition grid, CancellationToken ct,
        bool startTileFallbackApplied = false)
    {
        _options=options.Clone(); GridDefinition=grid; StartTileFallbackApplied=startTileFallbackApplied;
        // Ownership is computed only in PreserveSmallObjects mode; other modes always clip.
        if(options.ObjectMode!=TileObjectMode.PreserveSmallObjects || _sources.Count==0)return;
        // Reference equality keeps keys with custom Equals from merging distinct objects.
        var objects=new Dictionary<object,List<SourceTrack>>(ReferenceEqualityComparer.Instance);
        foreach(var s in _sources.SelectMany(g=>g.Tracks)){ ct.ThrowIfCancellationRequested(); var key=s.Track.TilingObjectKey??(object)s.Track; if(!objects.TryGetValue(key,out var g))objects.Add(key,g=new List<SourceTrack>()); g.Add(s); }
        // ToDictionary throws if two tiles share a column and row, and the lookup of (0,0) throws
        // if that tile is absent, so the grid must be complete and unique.
        var byPosition=Tiles.ToDictionary(t=>(t.Column,t.Row));
        var origin=byPosition[(0,0)];
        // The object's bounds are the union of its tracks' bounds.
        foreach(var g in objects.Values){ ct.ThrowIfCancellationRequested(); var minX=g.Min(t=>t.Bounds.MinX); var maxX=g.Max(t=>t.Bounds.MaxX); var minY=g.Min(t=>t.Bounds.MinY); var maxY=g.Max(t=>t.Bounds.MaxY);
            // Objects larger than a tile in either direction can never fit whole and are left to
            // be clipped.
            if(maxX-minX>TileWidthMm || maxY-minY>TileHeightMm)continue;
            double cx=minX/2+maxX/2, cy=minY/2+maxY/2;
            // The nearest column is guessed from the distance to tile (0,0) in pitches and clamped
            // into range; for example origin centre 50, pitch 90 and object centre 230 give
            // round(180/90) = column 2.
            int guessColumn=Columns==1?0:(int)Math.Clamp(Math.Round((cx-origin.CenterX)/TilePitchX),0,Columns-1);
            int guessRow=Rows==1?0:(int)Math.Clamp(Math.Round((cy-origin.CenterY)/TilePitchY),0,Rows-1);
            TiledMarkingTile? owner=null; double best=double.PositiveInfinity;
            // Only the guessed tile and its eight neighbours are tried. A tile qualifies when all
            // four corners of the object's bounding box, moved into the tile's rotated local
            // frame, lie within half its size plus 1e-9. Among qualifying tiles the closest centre
            // wins, and ties go to the lower DefaultVisitIndex.
            for(int c=Math.Max(0,guessColumn-1);c<=Math.Min(Columns-1,guessColumn+1);c++)for(int r=Math.Max(0,guessRow-1);r<=Math.Min(Rows-1,guessRow+1);r++){ var t=byPosition[(c,r)]; if(!new Pnt[]{new(minX,minY,0),new(minX,maxY,0),new(maxX,minY,0),new(maxX,maxY,0)}.All(p=>{var l=LocalPoint(p,p,0,t); return Math.Abs(l.X)<=TileWidthMm/2+1e-9 && Math.Abs(l.Y)<=TileHeightMm/2+1e-9;}))continue; double d=Math.Pow(t.CenterX-cx,2)+Math.Pow(t.CenterY-cy,2); if(owner is null || d<best || d==best && t.DefaultVisitIndex<owner.DefaultVisitIndex){owner=t; best=d;} }
            // An object with no qualifying tile gets no owner and falls back to clipping.
            if(owner is not null){ WholeObjectsPreserved++; foreach(var s in g)_wholeOwners.Add(s,owner.Index); }
        }
    }
    /// <summary>
    /// Builds one tile's output: copied pen groups holding that tile's local-frame tracks, with
    /// empty groups left out.
    /// </summary>
    public List<TELVIBEXPenGroup> GetTileGroups(TiledMarkingTile tile,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(tile);
        // The tile must be the same instance stored at its index, so tiles from another plan are
        // rejected.
        if (tile.Index < 0 || tile.Index >= Tiles.Count
            || !ReferenceEquals(Tiles[tile.Index], tile))
        {
            throw new ArgumentException("分图不属于当前任务。", nameof(tile));
        }
        // A tile outside the selected block yields an empty list rather than an error.
        if (_options.SelectedBlockOnly
            && (tile.Column != _options.SelectedColumn
                || tile.Row != _options.SelectedRow))
        {
            return new();
        }
        cancellationToken.ThrowIfCancellationRequested();
        var result=new List<TELVIBEXPenGroup>(); var budget=new OutputBudget();
        foreach(var group in _sources){
            var complete=TiledMarkingPlanner.CopyGroup(group.Parameters);
            foreach(var source in group.Tracks){
                cancellationToken.ThrowIfCancellationRequested();
                // Whole-owned tracks go only to their owner tile in full and are skipped by every
                // other tile, even ones they overlap.
                bool whole=_wholeOwners.TryGetValue(source,out var owner);
                if(whole){ if(owner==tile.Index)CopyWholeTrack(source.Track,tile,complete.Tracks,budget,cancellationToken); continue; }
                // The bounding-box test against the widened envelope skips tracks that cannot
                // reach this tile before any per-segment work.
                if(Intersects(source.Bounds,OwnershipEnvelope(tile))) ClipTrack(source.Track,tile,complete.Tracks,budget,cancellationToken);
            }
            if(complete.Tracks.Count!=0){
                // The fill angle is turned by the tile rotation to match the rotated local
                // coordinates of the points.
                if(tile.RotationDegrees!=0) foreach(var t in complete.Tracks) t.FillAngle+=tile.RotationDegrees;
                result.Add(complete);
            }
        }
        return result;
    }
    /// <summary>
    /// Inclusive on every side, so boxes that only touch still count as intersecting.
    /// </summary>
    private static bool Intersects(TiledMarkingBounds a,TiledMarkingBounds b)=>
        a.MinX<=b.MaxX && a.MaxX>=b.MinX && a.MinY<=b.MaxY && a.MaxY>=b.MinY;
    /// <summary>
    /// Copies every point in order into the tile frame and keeps the closed flag; the point range
    /// is still checked per point in AppendPoint.
    /// </summary>
    private void CopyWholeTrack(LaserTrack source,TiledMarkingTile tile,List<LaserTrack> output,OutputBudget budget,
        CancellationToken ct){ var clone=NewFragment(source,budget); clone.IsClosed=source.IsClosed; for(int i=0;i<source.Points.Count;i++){ if((i & 1023)==0)ct.ThrowIfCancellationRequested(); AppendPoint(clone,source,i,i,0,tile,budget);} output.Add(clone); }
    /// <summary>
    /// For S-shaped seams the tile bounds are widened by half the seam width on every side;
    /// otherwise the envelope is the tile bounds.
    /// </summary>
    private TiledMarkingBounds OwnershipEnvelope(TiledMarkingTile tile)=>
        new(tile.Bounds.MinX - (SeamStyle==TileSeamStyle.SShape ? SeamWidthMm/2 : 0),
            tile.Bounds.MinY - (SeamStyle==TileSeamStyle.SShape ? SeamWidthMm/2 : 0),
            tile.Bounds.MaxX + (SeamStyle==TileSeamStyle.SShape ? SeamWidthMm/2 : 0),
            tile.Bounds.MaxY + (SeamStyle==TileSeamStyle.SShape ? SeamWidthMm/2 : 0));
    public bool OwnsArtworkPoint(TiledMarkingTile tile,double x,double y)=>
        OwnsSeamPoint(new Pnt(x,y,0),tile);
    bool OwnsPoint(Pnt point,TiledMarkingTile tile)=>OwnsSeamPoint(point,tile);
    /// <summary>
    /// Half-open ownership: each minimum edge is inclusive and each maximum edge exclusive, except
    /// that a tile flagged IncludeMaxX or IncludeMaxY also takes points exactly on that maximum
    /// edge. Vertical edges are shifted by Wave of the point's Y and horizontal edges by Wave of
    /// its X; the first column and row keep straight minimum edges.
    /// </summary>
    bool OwnsSeamPoint(Pnt p,TiledMarkingTile tile)=>
        p.X>=tile.Bounds.MinX+(tile.Column==0?0:Wave(p.Y)) &&
        (p.X<tile.Bounds.MaxX+(tile.IncludeMaxX?0:Wave(p.Y)) || tile.IncludeMaxX&&p.X<=tile.Bounds.MaxX) &&
        p.Y>=tile.Bounds.MinY+(tile.Row==0?0:Wave(p.X)) &&
        (p.Y<tile.Bounds.MaxY+(tile.IncludeMaxY?0:Wave(p.X)) || tile.IncludeMaxY&&p.Y<=tile.Bounds.MaxY);
    /// <summary>
    /// Zero for straight seams, so OwnsSeamPoint then reduces to the plain half-open box test.
    /// </summary>
    double Wave(double coordinate)=>SeamStyle==TileSeamStyle.SShape
        ? TiledSeamGeometry.Offset(coordinate,SeamWidthMm,SeamPeriodMm)
        : 0;
    /// <summary>
    /// Clips against the wavy boundary by first clipping each segment to the widened envelope, then
    /// splitting it at knots and clipping each short piece linearly against its four signed
    /// boundary distances. Consecutive kept pieces that join are merged into one open fragment.
    /// </summary>
    private void ClipCurvedTrack(LaserTrack source,TiledMarkingTile tile,List<LaserTrack> output,OutputBudget budget,
        CancellationToken ct)
    {
        // exact stays true only if no part of any segment was removed; it decides whether a single
        // output fragment may be marked closed.
        LaserTrack? fragment=null; bool exact=true;
        // Signed distances to the left, right, bottom and top wavy edges, positive on the inside,
        // matching the edge offsets in OwnsSeamPoint.
        double[] Distances(Pnt p)=>new[]{p.X-tile.Bounds.MinX-(tile.Column==0?0:Wave(p.Y)),
            tile.Bounds.MaxX+(tile.IncludeMaxX?0:Wave(p.Y))-p.X,p.Y-tile.Bounds.MinY-(tile.Row==0?0:Wave(p.X)),
            tile.Bounds.MaxY+(tile.IncludeMaxY?0:Wave(p.X))-p.Y};
        // Fragments with fewer than two points are dropped.
        void Flush(){ if(fragment?.Points.Count>=2)output.Add(fragment); fragment=null; }
        int before=output.Count;
        // For a closed track whose last point differs from its first, one extra iteration walks
        // the closing segment back to point 0 through the modulo index.
        int end=source.Points.Count-1; if(source.IsClosed && !SamePoint(source.Points[0],source.Points[^1]))end++;
        // Zero-length segments are skipped without breaking the current fragment.
        for(int i=0;i<end;i++){ ct.ThrowIfCancellationRequested(); int j=(i+1)%source.Points.Count; var a=source.Points[i]; var b=source.Points[j]; if(SamePoint(a,b))continue;
            double dx=b.X-a.X, dy=b.Y-a.Y;
            if(!double.IsFinite(dx)||!double.IsFinite(dy))throw new ArgumentException("Invalid seam segment.");
            var envelope=OwnershipEnvelope(tile);
            double lo=0,hi=1;
            // Four Liang-Barsky steps trim [lo,hi] to the part inside the envelope; an empty
            // result drops the segment and ends the current fragment.
            if(!Clip(-dx,a.X-envelope.MinX,ref lo,ref hi)||!Clip(dx,envelope.MaxX-a.X,ref lo,ref hi)||
                !Clip(-dy,a.Y-envelope.MinY,ref lo,ref hi)||!Clip(dy,envelope.MaxY-a.Y,ref lo,ref hi)||hi<=lo){
                exact=false; Flush(); continue;
            }
            if(lo>0||hi<1)exact=false;
            // Cut parameters include the clipped ends plus every point where X or Y crosses a
            // multiple of the knot spacing; the sorted set keeps them ordered and unique.
            var cuts=new SortedSet<double>{lo,hi}; AddKnots(a.X,dx,lo,hi,cuts); AddKnots(a.Y,dy,lo,hi,cuts);
            var knots=cuts.ToArray();
            for(int k=1;k<knots.Length;k++){
                if ((k & 255) == 0)
                    ct.ThrowIfCancellationRequested();
                // l and h are the kept fraction of this piece, found by treating each boundary
                // distance as linear between the piece's ends.
                double ta=knots[k-1],tb=knots[k]; double l=0,h=1;
                var s=new Pnt(a.X+ta*dx,a.Y+ta*dy,0); var e=new Pnt(a.X+tb*dx,a.Y+tb*dy,0);
                var sd=Distances(s);
                var ed=Distances(e);
                bool inside=true;
                for(int n=0;n<4;n++){
                    if(n==1 && !tile.IncludeMaxX || n==3 && !tile.IncludeMaxY){
                        // A boundary the tile does not include belongs to
                        // the neighbouring tile; a piece lying along it is
                        // skipped.
                        if(Math.Abs(sd[n])<1e-10 && Math.Abs(ed[n])<1e-10)
                        {inside=false;break;}
                    }
                    // Clip with direction sd-ed and distance sd keeps the part where sd +
                    // t·(ed−sd) ≥ 0, which is the part on the inner side of that edge.
                    if(!Clip(sd[n]-ed[n],sd[n],ref l,ref h)){inside=false;break;}
                }
                if(!inside || h<=l){exact=false;Flush();continue;}
                // Maps the piece fraction back onto the whole segment; for example ta 0.2, tb 0.4
                // and l 0.5 give lt 0.3.
                double lt=ta+(tb-ta)*l, ht=ta+(tb-ta)*h;
                var start=LocalPoint(a,b,lt,tile);
                // A new fragment starts whenever the piece does not begin where the previous one
                // ended.
                if(fragment is not null && !SamePoint(fragment.Points[^1],start))Flush();
                if(fragment is null){ fragment=NewFragment(source,budget); AppendPoint(fragment,source,i,j,lt,tile,budget); }
                AppendPoint(fragment,source,i,j,ht,tile,budget);
                if(l>0||h<1)exact=false;
                // If the piece ends before its far end, the path left the tile there, so the
                // fragment is closed off.
                if(h<1)Flush();
            }
        }
        Flush();
        // Only a closed source that survived unclipped as exactly one fragment is marked closed
        // again.
        if(exact && source.IsClosed && output.Count==before+1)output[before].IsClosed=true;
    }
    /// <summary>
    /// Adds segment parameters where start + delta·t lands on a multiple of SeamPeriodMm/32,
    /// strictly between lo and hi. For example start 0, delta 10, range 0–1 and period 32 give
    /// spacing 1 and cuts at t = 0.1 through 0.9.
    /// </summary>
    void AddKnots(double start,double delta,double lo,double hi,SortedSet<double> cuts)
    {
        if(delta==0)return;
        double sub=SeamPeriodMm/32;
        double f=(start+delta*lo)/sub, g=(start+delta*hi)/sub;
        // First and last are the integer multiples lying strictly inside the clipped span.
        double first=Math.Floor(Math.Min(f,g))+1, last=Math.Ceiling(Math.Max(f,g))-1;
        // Throws when the count is not finite (for example with a zero period), exceeds 8192 cuts
        // per axis, or the multiples pass 9e15, near where doubles stop holding every integer
        // exactly.
        if(!double.IsFinite(first)||!double.IsFinite(last)||last-first>
                8192||
            Math.Abs(first)>9.0e15)throw new ArgumentException("S-seam period is too small for this job.");
        for(double k=first;k<=last;k++){
            double t=(k*sub-start)/delta;
            if(t>lo && t<hi)cuts.Add(t);
        }
    }
    /// <summary>
    /// Dispatches by track kind: point-like tracks keep their owned points, S-shaped seams use
    /// curved clipping, and a line wholly owned by the tile is copied exactly. Anything else is
    /// clipped segment by segment against the straight tile bounds.
    /// </summary>
    void ClipTrack(LaserTrack source,TiledMarkingTile tile,List<LaserTrack> output,OutputBudget budget,CancellationToken cancellationToken)
    {
        // Points are kept or dropped one by one with no interpolation; all kept points go into a
        // single open fragment.
        if(source.IsPointCloud || source.IsDotMode || source.Points.Count==1)
        {
            LaserTrack? c=null;
            for(int i=0;i<source.Points.Count;i++)
            {
                if ((i & 1023) == 0)
                    cancellationToken.ThrowIfCancellationRequested();
                if(!OwnsPoint(source.Points[i],tile))
                    continue;
                if(c is null)
                    c=NewFragment(source,budget);
                AppendPoint(c,source,i,i,0,tile,budget);
            }
            if(c is not null)
                output.Add(c);
            return;
        }
        if (SeamStyle == TileSeamStyle.SShape)
        {
            ClipCurvedTrack(source, tile, output, budget, cancellationToken);
            return;
        }
        // A line fully inside a grid tile must retain every source knot.
        // Otherwise it is clipped at the tile boundaries.
        bool wholeInside=true;
        for(int i=0;i<source.Points.Count;i++)
        {
            if ((i & 1023) == 0)
                cancellationToken.ThrowIfCancellationRequested();
            if(!OwnsPoint(source.Points[i],tile))
            {
                wholeInside=false;
                break;
            }
        }
        if(wholeInside)
        {
            // The exact copy keeps the source's closed flag, unlike clipped fragments.
            var exactCopy=NewFragment(source,budget);
            exactCopy.IsClosed=source.IsClosed;
            for(int i=0;i<source.Points.Count;i++)
            {
                if ((i & 1023) == 0)
                    cancellationToken.ThrowIfCancellationRequested();
                AppendPoint(exactCopy,source,i,i,0,tile,budget);
            }
            output.Add(exactCopy);
            return;
        }
        LaserTrack? fragment=null;
        void Flush(){ if(fragment is null)return; if(fragment.Points.Count>=2)output.Add(fragment); fragment=null; }
        int n=source.Points.Count-1;
        // Adds the closing segment for a closed track whose last point differs from its first.
        if(source.IsClosed&&!SamePoint(source.Points[0],source.Points[^1]))n++;
        for(int i=0;i<n;i++)
        {
            if ((i & 1023) == 0)
                cancellationToken.ThrowIfCancellationRequested();
            int j=(i+1)%source.Points.Count; var a=source.Points[i]; var b=source.Points[j];
            // A segment with no part inside the tile ends the current fragment.
            if(!ClipSegment(a,b,tile,out double t0,out double t1)){ Flush(); continue; }
            var start=LocalPoint(a,b,t0,tile);
            if(fragment is not null && !SamePoint(fragment.Points[^1],start))Flush();
            if(fragment is null){ fragment=NewFragment(source,budget); AppendPoint(fragment,source,i,j,t0,tile,budget); }
            AppendPoint(fragment,source,i,j,t1,tile,budget);
            // t1 below 1 means the segment leaves the tile, so the fragment ends there.
            if(t1<1)Flush();
        }
        Flush();
    }
    /// <summary>
    /// Every new output track, including empty point-like ones never emitted, counts against the
    /// track limit.
    /// </summary>
    private static LaserTrack NewFragment(LaserTrack source,OutputBudget budget)
    {
        budget.AddTrack();
        var f=source.CloneParameters();
        f.IsClosed=false;
        return f;
    }
    /// <summary>
    /// Interpolates at t, moves the tile centre to the origin and rotates counterclockwise by the
    /// tile rotation; Z is interpolated but not shifted. For example, 10 mm right of the centre
    /// with rotation 90 becomes (0, 10).
    /// </summary>
    private static Pnt LocalPoint(Pnt start,Pnt end,double t,TiledMarkingTile tile)
    {
        double x0=start.X*(1-t)+end.X*t-tile.CenterX, y0=start.Y*(1-t)+end.Y*t-tile.CenterY;
        double r=tile.RotationDegrees*Math.PI/180;
        return new Pnt(x0*Math.Cos(r)-y0*Math.Sin(r),x0*Math.Sin(r)+y0*Math.Cos(r),start.Z*(1-t)+end.Z*t);
    }
    /// <summary>
    /// Appends one interpolated point in tile-local coordinates and carries over anchor, corner and
    /// grayscale data for it.
    /// </summary>
    private void AppendPoint(LaserTrack target,LaserTrack source,
        int startIndex,int endIndex,double t,TiledMarkingTile tile,
        OutputBudget budget)
    {
        budget.AddPoint();
        int index=target.Points.Count; var local=LocalPoint(source.Points[startIndex],source.Points[endIndex],t,tile);
        // Every output point must stay within half the tile size plus 1e-8 after rotation;
        // otherwise the whole call throws.
        if(!double.IsFinite(local.X)||!double.IsFinite(local.Y)||Math.Abs(local.X)>TileWidthMm/2+1e-8||Math.Abs(local.Y)>TileHeightMm/2+1e-8)
            throw new ArgumentException("Compensated tile geometry exceeds its single-field range. Reduce rotation or reserve more field margin.");
        target.Points.Add(local);
        // sourceExact is the source index when t hits a segment end exactly, otherwise -1.
        int sourceExact=t==0?startIndex:t==1?endIndex:-1;
        // Interpolated clip points are always anchors; exact source points are anchors only if
        // they were in the source.
        if(sourceExact<0||source.AnchorIndices?.Contains(sourceExact)==true)
            (target.AnchorIndices??=new()).Add(index);
        // Corner marks carry over only for exact source points, never for clip points.
        if(sourceExact>=0&&source.CornerIndices?.Contains(sourceExact)==true)
            (target.CornerIndices??=new()).Add(index);
        // Grayscale is interpolated linearly, rounded and clamped to 0–255.
        if(source.PointGrayscales is not null)
            target.PointGrayscales.Add((byte)Math.Clamp(
                Math.Round(source.PointGrayscales[startIndex]*(1-t)+
                    source.PointGrayscales[endIndex]*t),0,255));
    }
    /// <summary>
    /// Per-axis tolerance of 1e-10, Z included.
    /// </summary>
    private static bool SamePoint(Pnt a,Pnt b)=>Math.Abs(a.X-b.X)<=1e-10 && Math.Abs(a.Y-b.Y)<=1e-10 && Math.Abs(a.Z-b.Z)<=1e-10;
    private static bool ClipSegment(Pnt a,Pnt b,TiledMarkingTile tile,out double t0,out double t1)
    {
        t0=0;t1=1;
        // Segments lying exactly on an excluded maximum edge belong to the neighbouring tile and
        // are rejected outright.
        if(!tile.IncludeMaxX && a.X==tile.Bounds.MaxX && b.X==tile.Bounds.MaxX ||
            !tile.IncludeMaxY && a.Y==tile.Bounds.MaxY && b.Y==tile.Bounds.MaxY)
            return false;
        double dx=b.X-a.X, dy=b.Y-a.Y;
        if(!double.IsFinite(dx)||!double.IsFinite(dy))throw new ArgumentException("轨迹长度超出有效范围。");
        // Liang-Barsky clipping against the plain tile bounds; it succeeds only for a non-empty
        // interval on a segment of non-zero length.
        return Clip(-dx,a.X-tile.Bounds.MinX,ref t0,ref t1) && Clip(dx,tile.Bounds.MaxX-a.X,ref t0,ref t1) &&
            Clip(-dy,a.Y-tile.Bounds.MinY,ref t0,ref t1) && Clip(dy,tile.Bounds.MaxY-a.Y,ref t0,ref t1) &&
            t1>t0 && !SamePoint(a,b);
    }
    /// <summary>
    /// One Liang-Barsky step that keeps the t where direction·t ≤ distance. A negative direction
    /// can raise t0 and a positive one can lower t1; it returns false when the interval becomes
    /// empty.
    /// </summary>
    private static bool Clip(double direction,double distance,ref double t0,ref double t1)
    {
        // A zero direction means the segment is parallel to this edge, so it is kept in full or
        // dropped depending on which side it lies.
        if(direction==0)return distance>=0;
        double t=distance/direction;
        // For example a.X −5, MinX 0 and dx 10 give Clip(−10, −5): t is 0.5, so t0 rises to 0.5.
        if(direction<0){ if(t>t1)return false; if(t>t0)t0=t; }
        else { if(t<t0)return false; if(t<t1)t1=t; }
        return true;
    }
}
