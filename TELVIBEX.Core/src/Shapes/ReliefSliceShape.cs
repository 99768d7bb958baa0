/*
 * Holds a relief as a stack of horizontal slice sections, with a 2D model footprint and a stock
 * outline, and maps local slice coordinates through the shape's planar pose (scale, skew, mirror,
 * base corner) and the body's 3D transform. New slicing is computed by PrepareReslice or
 * PrepareResliceByLayerHeight, then installed by ApplyReslice; Create builds a new shape from the
 * same stack data. When the body's rotation moves local up off world up and a source mesh exists,
 * layer counts and depths come from rotated material bounds instead of stored section Z values.
 * CapturePlan and CaptureLayers snapshot sections, stock, pose and options so layers can be
 * generated later under a cancellation token. Stock edits are PreparedStock parts that check their
 * target is unchanged before installing and keep the prior state for undo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Topology;
using TELVIBEX.Core.Relief;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes;

/// <summary>Projection image turned into horizontal layers stacked downwards.</summary>
[SerializeType]
public sealed class ReliefSliceShape : VectorShape {
    private TELVIBEX.Core.Relief.ReliefSliceSection[] _sections=[];
    [SerializeMember] public double[][] ModelFootprint {get;private set;}=[];
    private double[][] _stock=[];
    private double _sliceHeight;
    /// <summary>
    /// A value of zero or less means the total thickness is derived from SliceHeight times
    /// LayerCount instead.
    /// </summary>
    private double _thickness;
    /// <summary>
    /// One-based layer index; the DisplayLayer setter clamps it to 1..PreviewLayerCount.
    /// </summary>
    private int _displayLayer=1;
    private TELVIBEX.Core.Relief.ReliefSliceSource? _source;
    /// <summary>
    /// Separate caches for stock and model bounds, because CapturePlan can ask for both in one call
    /// and each would otherwise evict the other.
    /// </summary>
    private object? _modelBoundsKey,_stockBoundsKey;private MaterialBounds _modelBounds,_stockBounds;
    private object? _displayKey;private IReadOnlyList<Pnt2d[]>? _displayHatches;
    [SerializeMember] public TELVIBEX.Core.Relief.ReliefSliceSection[] Sections {get=>_sections;
        private set{SaveUndo(nameof(Sections));_sections=value??[];InvalidateDisplay();
            // Reassigning DisplayLayer re-runs its clamp against the new layer count. For example,
            // layer 8 with a new five-section stack becomes layer 5.
            RaisePropertyChanged(nameof(Sections));RaisePropertyChanged(nameof(LayerCount));DisplayLayer=_displayLayer;
            RaisePropertyChanged(nameof(PreviewLayerCount));RaisePropertyChanged(nameof(DisplayHeightMm));}}
    [SerializeMember] public double SliceHeight {get=>_sliceHeight;
        private set{SaveUndo(nameof(SliceHeight));_sliceHeight=value;
            RaisePropertyChanged(nameof(SliceHeight));RaisePropertyChanged(nameof(TotalThicknessMm));}}
    [SerializeMember] public double ThicknessMm {get=>_thickness;
        private set{SaveUndo(nameof(ThicknessMm));_thickness=value;
            RaisePropertyChanged(nameof(ThicknessMm));RaisePropertyChanged(nameof(TotalThicknessMm));}}
    /// <summary>
    /// Example: ThicknessMm 0, SliceHeight 0.2 and 15 layers give 3 mm; a positive ThicknessMm is
    /// returned as is.
    /// </summary>
    public double TotalThicknessMm=>ThicknessMm>0 ? ThicknessMm : SliceHeight*LayerCount;
    [SerializeMember] public TELVIBEX.Core.Relief.ReliefSliceSource? Source {get=>_source;
        private set{SaveUndo(nameof(Source));_source=value;RaisePropertyChanged(nameof(Source));}}
    public TELVIBEX.Core.Relief.ReliefSliceStackData PrepareReslice(double thickness,int count,
        System.Threading.CancellationToken ct=default,System.Action<int,int>? progress=null,
        TELVIBEX.Core.Relief.ReliefSliceSource? replacement=null) {
        if(!double.IsFinite(thickness)||thickness<=0||count<=0)
            throw new System.ArgumentException("请输入有效的厚度和层数。");
        var source=replacement??Source;
        // With a retained source, slicing is redone from the original geometry against the current
        // stock outline.
        if(source is not null)return source.Slice(thickness,count,StockContours,progress,ct);
        // Without a source, the existing sections can only be rescaled, so the layer count cannot
        // change.
        if(count!=LayerCount)
            throw new System.InvalidOperationException("旧切片未保存原始几何；请选择原灰度图或模型后重新切片。");
        ct.ThrowIfCancellationRequested();
        // Every section depth and the layer height scale by the same factor. For example, a 3 mm
        // stack resliced to 6 mm gets scale 2, so a section at -1.5 mm moves to -3 mm. Each
        // section keeps its Data reference, and the stock and footprint pass through unchanged.
        var scale=thickness/TotalThicknessMm;
        return new(Sections.Select(s=>new TELVIBEX.Core.Relief.ReliefSliceSection{Index=s.Index,ZMm=s.ZMm*scale,Data=s.Data}).ToArray(),
            StockContours,ModelFootprint,0,0,SliceHeight*scale,null,thickness);
    }
    /// <summary>Keep the pose and change only the linear Z interval between adjacent layer planes.
    /// Each plane is intersected directly; the existing section list is not copied or resampled.</summary>
    public TELVIBEX.Core.Relief.ReliefSliceStackData PrepareResliceByLayerHeight(double layerHeight,
        System.Threading.CancellationToken ct=default,System.Action<int,int>? progress=null,
        TELVIBEX.Core.Relief.ReliefSliceSource? replacement=null) {
        if(!double.IsFinite(layerHeight)||layerHeight<=0)throw new System.ArgumentException("请输入有效的层高。");
        var source=replacement??Source;
        if(source is null)throw new System.InvalidOperationException("旧切片未保存原始几何；请选择原灰度图或模型后重新切片。");
        // The current total thickness is kept and only the plane spacing changes; the source
        // decides how many layers result.
        return source.SliceByLayerHeight(TotalThicknessMm,layerHeight,StockContours,progress,ct);
    }
    public void ApplyReslice(TELVIBEX.Core.Relief.ReliefSliceStackData data) {
        var sections=data?.Sections;
        if(sections is null||sections.Length<=0)throw new System.ArgumentException("切片结果为空。");
        // These go through the property setters, so each one records undo and raises change
        // events. Sections is set last so its DisplayLayer clamp already sees the new SliceHeight
        // and Source, which PreviewLayerCount depends on.
        Source=data!.Source;ThicknessMm=data.ThicknessMm;SliceHeight=data.LayerHeight;Sections=data.Sections;
        InvalidateDisplay();
    }
    [SerializeMember] public double SpotSizeMm {get;set;}
    [SerializeMember] public bool HasWorldHeight {get;private set;}
    public Pnt2d BaseOrigin=>new(BaseMinX,BaseMinY);
    [SerializeMember] public double[][] StockContours {get=>_stock;
        // The frame rectangle is rebuilt from the stock and footprint, except while deserializing.
        private set{SaveUndo(nameof(StockContours));_stock=value;if(!IsDeserializing)UpdateFrame();
            Invalidate();RaisePropertyChanged(nameof(StockContours));}}
    [SerializeMember] public int DisplayLayer {get=>_displayLayer;
        // Max(1, …) keeps the range valid when there are no layers, so the index stays at 1.
        set{var v=System.Math.Clamp(value,1,System.Math.Max(1,PreviewLayerCount));if(v==_displayLayer)return;_displayLayer=v;InvalidateDisplay();
            RaisePropertyChanged(nameof(DisplayLayer));RaisePropertyChanged(nameof(DisplayHeightMm));}}
    public int LayerCount=>Sections.Length;
    /// <summary>
    /// For a tilted source the count comes from the plane layout over the vertical extent of the
    /// rotated displayed material, not from the stored sections.
    /// </summary>
    public int PreviewLayerCount=>HasTiltedSource()
        ? TELVIBEX.Core.Relief.ReliefSlicer.HorizontalPlaneLayout(RotatedMaterialBounds(DisplayedPositive()).Extent,
            SliceHeight,int.MaxValue,false).Item1
        : LayerCount;
    /// <summary>
    /// Gives the depth of the shown layer: the plane offset in the tilted case, otherwise that
    /// section's ZMm. It returns 0 when there are no layers.
    /// </summary>
    public double DisplayHeightMm{get{if(HasTiltedSource()){
        var extent=RotatedMaterialBounds(DisplayedPositive()).Extent;
        int count=TELVIBEX.Core.Relief.ReliefSlicer.HorizontalPlaneLayout(extent,SliceHeight,int.MaxValue,false).Item1;
        return count==0?0:TELVIBEX.Core.Relief.ReliefSlicer.HorizontalPlaneOffset(extent,SliceHeight,
            System.Math.Clamp(DisplayLayer-1,0,count-1),false);}
        return Sections.Length==0?0:Sections[System.Math.Clamp(DisplayLayer-1,0,Sections.Length-1)].ZMm;}}
    /// <summary>
    /// True only when there is a body, a positive slice height and a source mesh, and the body
    /// rotation moves local +Z off world +Z. For example, a 180° turn about X yields top (0,0,-1),
    /// and any X or Y component above 1e-12 also counts.
    /// </summary>
    private bool HasTiltedSource(){
        if(Body is null||SliceHeight<=0||Source?.MeshData is null)return false;
        var top=new Vec(0,0,1).Transformed(new Trsf(Body.Rotation));
        return top.Z<=0||Math.Abs(top.X)+Math.Abs(top.Y)>1e-12;}
    private bool DisplayedPositive()=>Body?.FindComponent<ReliefSettingsComponent>()?.Relief==true;
    /// <summary>Measure the exact rotated displayed material, not only its lateral footprint.
    /// Slicing uses layer planes horizontal in world space, whose count and band depend on
    /// their lowest point across the whole tilted material. Stock caches use another key.</summary>
    private MaterialBounds RotatedMaterialBounds(bool positive) {
        // Stock bounds are used only for the positive (relief) view and only when a stock outline
        // exists; otherwise model bounds are used.
        bool useStock=positive&&StockContours.Length>0;var model=Body;
        // The transform applies the body rotation and only the Z of its position. X and Y
        // placement is added later from the pose origin in CapturePlan.
        double posZ=model?.Position.Z??0;var rotation=Body is null?Trsf.Identity:
            new Trsf(Body.Rotation,new Vec(0,0,posZ));
        // ValueTuple equality compares the arrays by reference, so the cache hits only while the
        // same array instances are held.
        var key=(Source,StockContours,ModelFootprint,useStock,Body?.Rotation,posZ,ScaleX,ScaleY,SkewX,SkewY,
            MirrorX,MirrorY,BaseMinX,BaseMinY,TotalThicknessMm);
        if(Equals(useStock?_stockBoundsKey:_modelBoundsKey,key))return useStock?_stockBounds:_modelBounds;
        // The local-only map places points in the shape's planar pose without the body transform,
        // which the rotation below supplies.
        var map=CaptureMap(false);
        double minX=double.PositiveInfinity,minY=minX,minZ=minX,maxX=double.NegativeInfinity,maxY=maxX,maxZ=maxX;
        void Include(double x,double y,double z) {
            var f=map(x,y);var p=new Pnt(f.X,f.Y,z).Transformed(rotation);
            minX=Math.Min(minX,p.X);minY=Math.Min(minY,p.Y);minZ=Math.Min(minZ,p.Z);
            maxX=Math.Max(maxX,p.X);maxY=Math.Max(maxY,p.Y);maxZ=Math.Max(maxZ,p.Z);
        }
        if(useStock||!HasTiltedSource()) {
            // Each outline vertex is included at the top (z 0) and the bottom (-TotalThicknessMm),
            // bounding the extruded prism.
            foreach(var ring in useStock?StockContours:ModelFootprint) for(int i=0;i<ring.Length;i+=2) {Include(ring[i],ring[i+1],0);Include(ring[i],ring[i+1],-TotalThicknessMm);}
        } else {
            // Mesh depths are rescaled to the current thickness. For example, a source sliced at 4
            // mm with a current total of 2 mm gives k 0.5, so a vertex at z -4 counts at -2.
            var mesh=XMeshCodec.Decode(Source!.MeshData!);double k=TotalThicknessMm/Source.ThicknessMm;
            foreach(var v in mesh.Vertices)Include(v.X,v.Y,v.Z*k);
        }
        var result=new MaterialBounds(minX,minY,minZ,maxX,maxY,maxZ);
        if(useStock) {_stockBoundsKey=key;_stockBounds=result;} else {_modelBoundsKey=key;_modelBounds=result;}
        return result;
    }

    /// <summary>Capture a pure geometry/CAM snapshot.</summary>
    public TELVIBEX.Core.Relief.ReliefSlicePlan CapturePlan(TELVIBEX.Core.Relief.ReliefSliceOptions options,int? previewLayer=null)
    {var s=Sections;var o=(options??new()).Copy();
     // The layer reader is captured first, so it holds the same snapshot of sections and stock as
     // the bounds below.
     var read=CaptureLayers(o,previewLayer);
     var model=RotatedMaterialBounds(false);
     // With relief on, layer depth follows the stock material; otherwise it follows the model.
     var exposed=o.Relief?RotatedMaterialBounds(true):model;
     var pose=Body?.GetTransformation()??Trsf.Identity;var origin=new Pnt(0,0,0).Transformed(pose);
     bool horizontal=HasTiltedSource();
     // In the tilted case the count and depths come from world-horizontal planes over the exposed
     // extent; otherwise they come from the stored section depths.
     int layerCount=horizontal
        ? TELVIBEX.Core.Relief.ReliefSlicer.HorizontalPlaneLayout(exposed.Extent,SliceHeight,int.MaxValue,false).Item1
        : s.Length;
     var depth=horizontal ? new Func<int,double>(index=>TELVIBEX.Core.Relief.ReliefSlicer.HorizontalPlaneOffset(exposed.Extent,SliceHeight,index,false))
        :new Func<int,double>(index=>s[index].ZMm);
     var heights=new TELVIBEX.Core.Relief.ReliefPlaneHeights(layerCount,depth);
     // A world top exists only when the stack was created with one. Without a body it comes from
     // the source; with a body it is the top of the exposed rotated bounds.
     double? worldTop=HasWorldHeight?(Body is null?Source?.WorldTopZMm:exposed.MaxZ):null;
     IReadOnlyList<double> worldHeights=worldTop is {} top ? new TELVIBEX.Core.Relief.ReliefPlaneHeights(layerCount,index=>top+depth(index)) : Array.Empty<double>();
     // The plan's XY extent starts from the model bounds and grows only for the clearing regions
     // below.
     double minX=model.MinX,minY=model.MinY,maxX=model.MaxX,maxY=model.MaxY,extent=exposed.Extent;
     void IncludeConcreteClearing(double left,double low,double right,double high) {
        // A region that clipping made empty (right < left or high < low) is ignored.
        if(right<left||high<low)return;
        minX=Math.Min(minX,left);minY=Math.Min(minY,low);
        maxX=Math.Max(maxX,right);maxY=Math.Max(maxY,high);
     }
     // Relief work, or auto-sized whole-area cleaning, clears the whole stock, so the extent grows
     // to the stock bounds.
     if((o.Relief||(o.CleaningEveryNLayers>0&&o.CleaningAutoSize&&o.CleaningWholeArea))&&StockContours.Length>0)
     {var stock=RotatedMaterialBounds(true);
        IncludeConcreteClearing(stock.MinX,stock.MinY,stock.MaxX,stock.MaxY);}
     if(o.CleaningEveryNLayers>0&&!o.CleaningAutoSize&&o.CleaningRadiusMm>0)
     {double radius=o.CleaningRadiusMm,centerX=(model.MinX+model.MaxX)*.5,centerY=(model.MinY+model.MaxY)*.5;
      double left=centerX-radius,low=centerY-radius,right=centerX+radius,high=centerY+radius;
      // With a custom frame, the square is clipped to the stock bounds.
      if(o.FrameShape==ReliefFrameShape.Custom&&StockContours.Length>0)
       {var stock=RotatedMaterialBounds(true);left=Math.Max(left,stock.MinX);right=Math.Min(right,stock.MaxX);
        low=Math.Max(low,stock.MinY);high=Math.Min(high,stock.MaxY);}
      IncludeConcreteClearing(left,low,right,high);}
     // The pose origin shifts the XY extent into world position, and worldTop minus the extent
     // gives the bottom, which is null when worldTop is.
     return new(layerCount,
     origin.X+minX,origin.Y+minY,
     origin.X+maxX,origin.Y+maxY,worldTop,worldTop-extent,worldHeights,heights,read);}
    public static ReliefSliceShape Create(TELVIBEX.Core.Relief.ReliefSliceStackData data){
        var shape=new ReliefSliceShape{
        Sections=data.Sections,_stock=data.Stock,ModelFootprint=data.Footprint,
        SliceHeight=data.LayerHeight,Source=data.Source,ThicknessMm=data.ThicknessMm,
        HasWorldHeight=data.WorldTopZMm is not null};
        shape.UpdateFrame();return shape;}
    /// <summary>Pose x2D = S·R·x + p. Capture this matrix before applying stock edits.</summary>
    public System.Func<double,double,Pnt2d> CaptureMap(bool world=false) {
        double a=ScaleX*(MirrorX?-1:1);
        double b=ScaleX*Math.Tan(SkewX)*(MirrorY?-1:1);
        double c=ScaleY*Math.Tan(SkewY)*(MirrorX?-1:1);
        double d=ScaleY*(MirrorY?-1:1);double x0=BaseMinX,y0=BaseMinY;
        var pose=world?Body?.GetTransformation()??Trsf.Identity:Trsf.Identity;
        return (x,y)=>{var p=new Pnt(a*(x-x0)+b*(y-y0),c*(x-x0)+d*(y-y0),0).Transformed(pose);return new Pnt2d(p.X,p.Y);};
    }
    /// <summary>Invert this shape's captured transform.</summary>
    public void SetWorldStock(double[][] rings) {
        // The forward map is affine, so sampling it at the origin and the two unit points recovers
        // its matrix columns and offset, which are then inverted with the 2x2 inverse formula.
        var map=CaptureMap(true);var o=map(0,0);var xa=map(1,0);var ya=map(0,1);
        double a=xa.X-o.X,b=ya.X-o.X,c=xa.Y-o.Y,d=ya.Y-o.Y,det=a*d-b*c;
        // A near-zero determinant (a zero scale, or skew reaching 90°) cannot be inverted.
        if(Math.Abs(det)<1e-15)throw new InvalidOperationException("Invalid planar transform.");
        SetStock(rings.Select(r=>TELVIBEX.Core.Relief.ReliefSlicer.MapRing(r,
            (px,py)=>new Pnt2d((d*(px-o.X)-b*(py-o.Y))/det,(-c*(px-o.X)+a*(py-o.Y))/det))).ToArray());
    }
    public void ResetStock()=>SetStock(ModelFootprint);
    /// <summary>
    /// The map is captured before StockContours changes, so it still uses the old pose. If the
    /// frame rebuild moved BaseMinX/BaseMinY, mapping the new corner through the old map gives that
    /// shift, and the body is moved by it, rotated into world, to keep the contours in place.
    /// </summary>
    private void SetStock(double[][] rings) {var map=CaptureMap(false);StockContours=rings;
        if(Body is not null){var o=map(BaseMinX,BaseMinY);
            Body.Position=Body.Position.Translated(new Vec(o.X,o.Y,0).Transformed(new Trsf(Body.Rotation)));}}
    public double[][] GetStockContours(bool world) {
        var map=CaptureMap(world);return StockContours.Select(r=>TELVIBEX.Core.Relief.ReliefSlicer.MapRing(r,map)).ToArray();
    }
    internal double GetStockTopZ()=>RotatedMaterialBounds(true).MaxZ;
    /// <summary>
    /// The frame is the axis-aligned rectangle around all stock and footprint vertices, stored as
    /// four closed edges; it throws if both sets are empty.
    /// </summary>
    private void UpdateFrame() {
        var points=StockContours.Concat(ModelFootprint).SelectMany(r=>Enumerable.Range(0,r.Length/2)
            .Select(i=>new Pnt2d(r[2*i],r[2*i+1]))).ToArray();
        if(points.Length==0)throw new InvalidOperationException("Empty relief footprint.");
        double minX=points.Min(p=>p.X),minY=points.Min(p=>p.Y),maxX=points.Max(p=>p.X),maxY=points.Max(p=>p.Y);
        var corners=new[]{new Pnt2d(minX,minY),new Pnt2d(maxX,minY),new Pnt2d(maxX,maxY),new Pnt2d(minX,maxY)};
        ReplaceGeometry(Enumerable.Range(0,4).Select(i=>(corners[i],corners[(i+1)%4])).ToList(),null,null);
    }
    /// <summary>
    /// Translates the body's relief settings into slicing options for on-screen hatching. Defaults
    /// apply when the body has no settings component.
    /// </summary>
    private TELVIBEX.Core.Relief.ReliefSliceOptions DisplayOptions() {
        var settings=Body?.FindComponent<ReliefSettingsComponent>();
        return new TELVIBEX.Core.Relief.ReliefSliceOptions{
            Program=settings?.Program??ReliefProcessingProgram.Legacy,
            Relief=settings?.Relief??false,
            HatchMm=settings?.HatchMm??0.05,
            SpotSizeMm=SpotSizeMm,
            FillPattern=(ReliefFillPattern)(settings?.FillPatternIndex??0),
            AngleIncDeg=settings?.AngleIncDeg??90,
            ContourEnabled=settings?.ContourEnabled??false,
            AutoConnectMm=settings?.UseAutoConnect==true?0.1:0,
            FrameShape=settings?.Relief==true&&settings.StockShapeIndex==3?ReliefFrameShape.Custom:ReliefFrameShape.Rectangle,
            BottomUp=settings?.BottomUp??false,
            CleaningEveryNLayers=settings?.CleaningEnabled==true?Math.Max(1,settings.CleaningEveryNLayers):0,
            CleaningContourEnabled=settings?.CleaningContourEnabled??false,
            CleaningAutoSize=settings?.CleaningAutoSize??true,
            CleaningWholeArea=settings?.CleaningWholeArea??false,
            CleaningAngleDeg=settings?.CleaningAngleDeg??137,
            CleaningShape=settings?.CleaningShapeIndex==1?ReliefFrameShape.Square:ReliefFrameShape.Circle,
            CleaningRadiusMm=settings?.CleaningRadiusMm??10,
            CleaningHatchMm=settings?.CleaningHatchMm??0,
            LayerStart=settings?.LayerStartN??0,
            LayerEnd=settings?.LayerEndN>0?settings.LayerEndN:int.MaxValue};
    }
    [SerializeMember(Redirect=true)] public System.Guid StockModelId {get;private set;}
    [SerializeMember] public ReliefStockDrawingReference[] StockDrawings {get;private set;}=[];
    internal void SetStockLinks(TELVIBEX.Core.Topology.Body model,System.Collections.Generic.IEnumerable<TELVIBEX.Core.Topology.Body>? drawings)
    {StockModelId=model.Guid;StockDrawings=CaptureStockDrawings(drawings);}
    private static ReliefStockDrawingReference[] CaptureStockDrawings(
        System.Collections.Generic.IEnumerable<TELVIBEX.Core.Topology.Body>? drawings)
        => drawings?.Distinct().Select(body=>new ReliefStockDrawingReference(body.Guid)).ToArray()
            ?? [];
    public override void OnDeserialized(SerializationContext context)
    {base.OnDeserialized(context);StockDrawings??=[];if(context?.Scope!=SerializationScope.Clone)return;
     context.TryGetInstance<CloneOptions>(out var clone);
     if(clone?.IsEntityToClone(StockModelId)!=true)StockModelId=System.Guid.Empty;
     StockDrawings=StockDrawings.Where(drawing=>clone?.IsEntityToClone(drawing.BodyId)==true).ToArray();}
    /// <summary>Prepare one DXF/DWG outline edit; its polygon enters the live inverse pose here.</summary>
    internal PreparedObjectEditPart PrepareDxfStockEdit(Model owner,double[][] worldRings,
        System.Collections.Generic.IEnumerable<TELVIBEX.Core.Topology.Body>? drawings=null)
    {var contours=new TELVIBEX.Core.Relief.ReliefStockOutline(string.Empty,worldRings).CopyContours();
     if(contours.Length==0)throw new ArgumentException("Empty stock outline.");var map=CaptureMap(true);
     var o=map(0,0);var xa=map(1,0);var ya=map(0,1);
     double a=xa.X-o.X,b=ya.X-o.X,c=xa.Y-o.Y,d=ya.Y-o.Y,det=a*d-b*c;
     if(!double.IsFinite(det)||Math.Abs(det)<1e-15)
         throw new InvalidOperationException("Invalid planar transform.");
     return PrepareLocalStockEdit(owner,contours.Select(r=>TELVIBEX.Core.Relief.ReliefSlicer.MapRing(r,
            (px,py)=>new Pnt2d((d*(px-o.X)-b*(py-o.Y))/det,(-c*(px-o.X)+a*(py-o.Y))/det))).ToArray(),
     CaptureStockDrawings(drawings));}
    internal PreparedObjectEditPart PrepareStockReset(Model owner)
    {ReliefStockDrawingReference[] drawings=[];return PrepareLocalStockEdit(owner,ModelFootprint,drawings);}
    private PreparedObjectEditPart PrepareLocalStockEdit(Model owner,double[][] local,
        ReliefStockDrawingReference[] drawings)
    {double minX=double.PositiveInfinity,minY=minX,maxX=double.NegativeInfinity,maxY=maxX;
     foreach(var ring in local.Concat(ModelFootprint))for(int i=0;i<ring.Length;i+=2)
     {minX=Math.Min(minX,ring[i]);maxX=Math.Max(maxX,ring[i]);
      minY=Math.Min(minY,ring[i+1]);maxY=Math.Max(maxY,ring[i+1]);}
     if(!double.IsFinite(minX)||!double.IsFinite(minY)||!double.IsFinite(maxX)||!double.IsFinite(maxY))
         throw new InvalidOperationException("Empty or invalid relief footprint.");
     var corners=new[]{new Pnt2d(minX,minY),new Pnt2d(maxX,minY),new Pnt2d(maxX,maxY),new Pnt2d(minX,maxY)};
     var frame=new VectorShape.StockFrameGeometry([.. Enumerable.Range(0,4).Select(i=>new VectorShape.LineEntry{
            Start=corners[i],End=corners[(i+1)%4]})],[],[],[],BaseMinX,BaseMinY,maxX-minX,maxY-minY);
     return new PreparedStock(owner,this,new(local,frame,drawings));}
    private sealed record StockState(double[][] Rings,VectorShape.StockFrameGeometry Frame,
        ReliefStockDrawingReference[] Drawings);
    private readonly record struct MaterialBounds(double MinX,double MinY,double MinZ,double MaxX,double MaxY,double MaxZ)
    {
        internal double Extent=>MaxZ-MinZ;
    }
    /// <summary>
    /// Reads the raw fields, with no undo recording; InstallStockState likewise skips the setters,
    /// so it neither saves undo nor raises events, and Publish raises them afterwards.
    /// </summary>
    private StockState ReadStockState()=>new(_stock,CaptureStockFrameGeometry(),StockDrawings);
    private void InstallStockState(StockState state)
    {_stock=state.Rings;StockDrawings=state.Drawings;InstallStockFrameGeometry(state.Frame);}
    private sealed class PreparedStock:PreparedObjectEditPart
    {
        private readonly ReliefSliceShape _shape;private readonly TELVIBEX.Core.Topology.Body? _body;
        /// <summary>
        /// The state before the edit is read at construction, together with the body pose and
        /// planar transform, so the edit can later check that nothing has moved.
        /// </summary>
        private readonly StockState _before,_after;
        private readonly TELVIBEX.Occt.Pnt _position;private readonly TELVIBEX.Occt.Quaternion _rotation;
        private readonly (double,double,double,double,bool,bool) _transform;
        internal PreparedStock(TELVIBEX.Core.Topology.Model owner,ReliefSliceShape shape,StockState after)
        {Owner=owner;_shape=shape;_body=shape.Body;_before=shape.ReadStockState();_after=after;
         _position=_body?.Position??TELVIBEX.Occt.Pnt.Origin;
         _rotation=_body?.Rotation??TELVIBEX.Occt.Quaternion.Identity;
         _transform=ReadTransform();ValidateBeforeInstall();}
        private (double,double,double,double,bool,bool) ReadTransform()=>
            (_shape.ScaleX,_shape.ScaleY,_shape.SkewX,_shape.SkewY,
             _shape.MirrorX,_shape.MirrorY);
        internal override TELVIBEX.Core.Topology.Model? Owner{get;}
        internal override string TargetKey=>_shape.Guid+"/relief-stock";
        /// <summary>
        /// An edit is a no-op when the ring array is the same instance and the drawing ids match in
        /// order.
        /// </summary>
        internal override bool IsNoOp=>ReferenceEquals(_before.Rings,_after.Rings)
            &&_before.Drawings.Select(item=>item.BodyId).SequenceEqual(
                _after.Drawings.Select(item=>item.BodyId));
        internal override IEnumerable<Shape> AffectedShapes {get{yield return _shape;}}
        internal override IEnumerable<Shape> ChangedGeometryShapes=>AffectedShapes;
        internal override void ValidateBeforeInstall()
        {if(Owner is not null&&_body is not null&&ReferenceEquals(_body.Model,Owner)
            &&Owner.Contains(_body)&&ReferenceEquals(_body.Shape,_shape)
            &&ReferenceEquals(Owner.FindInstance(_shape.Guid),_shape)
            &&ReferenceEquals(_shape._stock,_before.Rings)
            &&Equals(_shape.CaptureStockFrameGeometry(),_before.Frame)
            &&ReferenceEquals(_shape.StockDrawings,_before.Drawings)
            &&_body.Position.Equals(_position)&&_body.Rotation.Equals(_rotation)
            &&ReadTransform() is var item&&item==_transform)return;
         throw new InvalidOperationException("The relief stock target changed before application.");}
        /// <summary>
        /// Undo captures the prior state; preparing that history builds a PreparedStock whose
        /// target is the old rings.
        /// </summary>
        internal override ObjectEditState CaptureUndoState()=>new StockHistory(_shape.Guid,_before);
        internal override void InstallRaw()=>_shape.InstallStockState(_after);
        internal override void RollbackRaw()=>_shape.InstallStockState(_before);
        internal override void ProjectToClone(System.Func<System.Guid,TELVIBEX.Core.Topology.Entity?> resolve)
        {if(resolve(_shape.Guid) is ReliefSliceShape shape)shape.InstallStockState(_after);}
        internal override void Publish(){_shape.InvalidateDisplay();
            _shape.InvalidateObjectEditGeometryRuntime();
            _shape.RaiseRuntimePropertyChanged(nameof(_shape.StockContours));}
        /// <summary>
        /// Unlike IsNoOp, this compares outline contents by value, so equal rings held in different
        /// arrays still match.
        /// </summary>
        internal override bool HasSameResult(PreparedObjectEditPart other)=>other is PreparedStock p&&ReferenceEquals(p._shape,_shape)
            &&new TELVIBEX.Core.Relief.ReliefStockOutline("",p._after.Rings).Equals(new TELVIBEX.Core.Relief.ReliefStockOutline("",_after.Rings))
            &&p._after.Drawings.Select(item=>item.BodyId).SequenceEqual(_after.Drawings.Select(item=>item.BodyId));
    }
    private sealed class StockHistory(System.Guid id,StockState value):ObjectEditState
    {internal override PreparedObjectEditPart Prepare(TELVIBEX.Core.Topology.Model owner)
        {if(owner.FindInstance(id) is not ReliefSliceShape shape)
            throw new InvalidOperationException("The relief stock history target is missing.");
         return new PreparedStock(owner,shape,value);}}
    /// <summary>The Stock shape's source Body and opted-in CAD references.</summary>
    internal IEnumerable<TELVIBEX.Core.Topology.Body> StockTranslationMembers(TELVIBEX.Core.Topology.Model owner)
    {if(Body?.FindComponent<TELVIBEX.Core.Relief.ReliefSettingsComponent>()?.StockShapeIndex!=3)yield break;
     yield return Body;
     if(owner.FindInstance(StockModelId)is TELVIBEX.Core.Topology.Body b&&owner.Contains(b)
        &&b.Shape?.ShapeType==ShapeType.Solid)yield return b;
     foreach(var drawing in StockDrawings)if(owner.FindInstance(drawing.BodyId)is TELVIBEX.Core.Topology.Body body&&
        owner.Contains(body)&&body.Shape is not ReliefSliceShape&&
        body.Shape?.ShapeType==ShapeType.Sketch)yield return body;}

    public System.Func<System.Threading.CancellationToken,IEnumerable<TELVIBEX.Core.Relief.ReliefLayer>>
        CaptureLayers(TELVIBEX.Core.Relief.ReliefSliceOptions options,int? previewLayer=null)
    {var runReader=CaptureLayerReader(options,previewLayer);
     // The run is read from the options now; CaptureRunReader instead lets the caller pass a run
     // on each call.
     var run=options.ProcessingRun;
     return ct=>runReader(run,ct);}
    public System.Func<TELVIBEX.Core.Relief.ReliefProcessingRun,System.Threading.CancellationToken,IEnumerable<TELVIBEX.Core.Relief.ReliefLayer>>
        CaptureRunReader(TELVIBEX.Core.Relief.ReliefSliceOptions options)
    {var read=CaptureLayerReader(options,null);
     return(run,ct)=>read(run,ct);}
    private System.Func<TELVIBEX.Core.Relief.ReliefProcessingRun?,CancellationToken,IEnumerable<TELVIBEX.Core.Relief.ReliefLayer>>
        CaptureLayerReader(TELVIBEX.Core.Relief.ReliefSliceOptions options,int? previewLayer)
    {var s=Sections;var stock=StockContours;var snapshot=options.Copy();
     var pose=Body?.GetTransformation()??Trsf.Identity;var origin=new Pnt(0,0,0).Transformed(pose);
     var top=new Vec(0,0,1).Transformed(pose);
     // This tilt test uses only the pose; unlike HasTiltedSource, it ignores the mesh and slice
     // height.
     bool shearedTop=Math.Abs(top.X)+Math.Abs(top.Y)>1e-12||top.Z<=0;
     if(shearedTop) {
         var source=Source;bool hasWorldHeight=HasWorldHeight;double thickness=TotalThicknessMm;
         double pitch=SliceHeight;
         var xy=CaptureMap(false);
         // A local point with a depth goes through the planar map, then the full body pose, to
         // reach world space.
         Pnt Transform(double x,double y,double z)
         {var p=xy(x,y);return new Pnt(p.X,p.Y,z).Transformed(pose);}
         return (run,ct)=>TELVIBEX.Core.Relief.ReliefSlicer.FillTiltedStack(
            source!,thickness,pitch,stock,Transform,
            OptionsFor(snapshot,run),previewLayer,hasWorldHeight,ct);
     }
     var map=CaptureMap(true);
     // The rotation centre is the midpoint of the world-mapped footprint's bounding box, or the
     // origin when the footprint is empty.
     var center=ModelFootprint.SelectMany(r=>Enumerable.Range(0,r.Length/2)
        .Select(i=>map(r[2*i],r[2*i+1]))).ToArray();
     var rotationCenter=center.Length==0?Pnt2d.Origin:new Pnt2d(
        (center.Min(p=>p.X)+center.Max(p=>p.X))*.5,
        (center.Min(p=>p.Y)+center.Max(p=>p.Y))*.5);
     // With a body, the world top is the Z of the pose origin.
     double? worldTop=HasWorldHeight ? (Body is null?Source?.WorldTopZMm:origin.Z) : null;
     return (run,ct)=>TELVIBEX.Core.Relief.ReliefSlicer.FillStack(
        s,stock,map,OptionsFor(snapshot,run),ct,rotationCenter,previewLayer,worldTop);
    }
    private static TELVIBEX.Core.Relief.ReliefSliceOptions OptionsFor(
        TELVIBEX.Core.Relief.ReliefSliceOptions snapshot,TELVIBEX.Core.Relief.ReliefProcessingRun? run)
    {var value=snapshot.Copy();value.ProcessingRun=run;return value;}
    public override bool SupportsDirectHatch=>true;
    public override IReadOnlyList<Pnt2d[]> GetDisplayPolylines(){
        if(Sections.Length==0)return[];var map=CaptureMap(false);
        // Section edges are stored as x1,y1,x2,y2 and mapped into the posed plane.
        var result=Sections[System.Math.Clamp(DisplayLayer-1,0,Sections.Length-1)].ReadEdges()
            .Select(e=>new Pnt2d[]{map(e[0],e[1]),map(e[2],e[3])}).ToList();
        if((Body?.FindComponent<ReliefSettingsComponent>()?.Relief)==true) {
            foreach(var ring in StockContours) {
                var p=Enumerable.Range(0,ring.Length/2).Select(i=>map(ring[2*i],ring[2*i+1])).ToList();
                // Each stock ring is closed by repeating its first point.
                if(p.Count>0)p.Add(p[0]);result.Add(p.ToArray());
            }
        }
        return result;
    }
    public override IReadOnlyList<Pnt2d[]> GetDisplayHatches(){
        var options=DisplayOptions();
        // The cache key holds every input that affects the hatches, with the arrays compared by
        // reference.
        var key=(Sections,StockContours,DisplayLayer,ScaleX,ScaleY,SkewX,SkewY,MirrorX,MirrorY,BaseMinX,BaseMinY,
            Body?.Position,Body?.Rotation,options.Program,options.Relief,options.HatchMm,
            options.SpotSizeMm,options.FillPattern,options.AngleIncDeg,options.ContourEnabled,options.AutoConnectMm,
            options.FrameShape,options.BottomUp,options.LayerStart,options.LayerEnd,
            options.CleaningEveryNLayers,options.CleaningContourEnabled,options.CleaningAutoSize,
            options.CleaningWholeArea,options.CleaningAngleDeg,options.CleaningShape,options.CleaningRadiusMm,
            options.CleaningHatchMm);
        if(_displayHatches is not null&&Equals(_displayKey,key))return _displayHatches;
        // Only the shown layer (zero-based DisplayLayer-1) is generated.
        var read=CaptureLayers(options,DisplayLayer-1);
        var pose=Body?.GetTransformation()??Trsf.Identity;var inverse=pose.Inverted();
        var result=read(CancellationToken.None)
            .SelectMany(layer=>layer.Tracks.Select(track=>track.Points.Select(point=>{
                // A layer without a world Z is placed at the pose's Z plus its depth, and world
                // points are brought back into the shape's local plane through the inverse pose.
                var world=new Pnt(point.X,point.Y,layer.WorldZMm??pose.TranslationPart().Z+layer.ZMm);
                var local=world.Transformed(inverse);return new Pnt2d(local.X,local.Y);}).ToArray())).ToArray();
        _displayKey=key;return _displayHatches=result;
    }
    public override DisplayBounds2D GetDisplayBounds()=>base.GetDisplayBounds();
}
