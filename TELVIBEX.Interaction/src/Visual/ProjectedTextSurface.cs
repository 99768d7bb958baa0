/*
 * Projects world points from a flat engraved shape onto a 3D surface and turns screen picks back
 * into flat source positions. A factory picks one of three ways to do this: an analytic cylinder,
 * a chart-mapping projector taken from the backing binding, or a ray projector run on the target
 * solid's BRep expressed in the source body's frame. It captures the body and shape references,
 * display signatures and transforms when it is created, and IsCurrent compares them again so
 * callers know when to rebuild. TryUnproject casts a view ray, and for the non-chart cases it
 * keeps only hits that TryProject maps back onto the same surface branch. The instance owns its
 * native shape, intersector and projectors until Dispose releases them.
 */
using TELVIBEX.Core;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Visual;

internal sealed class ProjectedTextSurface : IDisposable
{
  private CylinderProjection _analyticCylinder;
  /// <summary>
  /// SurfaceOffset lifts every projected point 0.015 along the source frame's Z so text sits just
  /// above the surface; BranchTolerance is how closely a screen hit's Z must match a forward
  /// projection of the same XY before that hit is accepted.
  /// </summary>
  private const double ProjectionTop=5000d,ProjectionRange=10000d,SurfaceOffset=.015,BranchTolerance=.00001;
  private readonly Body _sourceBody;
  private readonly Shape2D _sourceShape;
  private readonly Body _targetBody;
  private readonly Shape _targetShape;
  private readonly Model _document;
  private readonly Guid _targetGuid;
  /// <summary>
  /// Display signatures taken at creation; IsCurrent treats any change as stale.
  /// </summary>
  private readonly long _sourceSignature,_targetSignature;
  /// <summary>
  /// _worldToSource is the inverse of the source body's transformation and is applied before any
  /// surface query done in the source frame.
  /// </summary>
  private readonly Trsf _sourceToWorld,_worldToSource,_targetToWorld;
  /// <summary>
  /// Surface in the source frame, owned by this instance; it stays null for chart mappings.
  /// </summary>
  private readonly TopoDS_Shape _targetLocal;
  private readonly IntCurvesFace_ShapeIntersector _intersector;
  private bool _disposed;
  private SurfaceMappingProjector _mapping;
  private SurfaceMappingOptions _mappingOptions;
  private CustomBackingModel _binding;
  private SurfaceFaceLayout _faceLayout;
  private SurfaceCoatLayout _coatLayout;
  private SurfaceMappingFrame _layoutFrame;
  private OrdinaryBrepRayProjector _ordinaryProjector;
  internal bool IsAnalyticCylinder=>_analyticCylinder!=null;
  /// <summary>
  /// Only takes effect for cylinders; the delta is taken out before projecting and put back
  /// afterwards, so a body being dragged can preview without a rebuild.
  /// </summary>
  internal void SetAnalyticBodyPreview(Trsf worldDelta)
  {
    if(_analyticCylinder==null)return;
    _analyticPreview=worldDelta;_analyticPreviewInverse=worldDelta.Inverted();
  }
  /// <summary>
  /// The source body is also the target here: the cylinder is built from the shape's own projection
  /// extents in its local frame.
  /// </summary>
  internal static ProjectedTextSurface? TryCreateCylinder(Body? body)
  {
    TopoDS_Shape? local=null;IntCurvesFace_ShapeIntersector? intersector=null;
    try
    {
      Shape2D?c=body?.Shape as Shape2D;CylinderModel model;Model document;CylinderProjection projection;
      // Needs an engraving with 3D enabled and a CylinderModel; anything else is not a cylinder
      // case.
      if(c is not IEngravable{Engraving:{Enable3D:true,Model3D:CylinderModel m} e})return null;
      model=m;document=body!.OwnerDocument as Model;
      // The body and its shape must both still be registered under their guids in the owning
      // document, and the projection must exist and be non-empty.
      if(document==null||!ReferenceEquals(document.FindInstance(body.Guid),body)||!ReferenceEquals(document.FindInstance(c.Guid),c)||!c.TryGetCylinderProjection(out projection,out _)||projection.IsEmpty)return null;
      var source=body.GetTransformation();if(!Finite(source))return null;
      local=model.MakeShape(projection.Width,projection.Height,projection.Centre,source);
      if(local==null||local.IsNull())return null;
      // A screen-pick intersector is kept on this instance for the cylinder, using a tolerance of
      // 0.1.
      intersector=new IntCurvesFace_ShapeIntersector();intersector.Load(local,.1);
      var result=new ProjectedTextSurface(body,c,body,document,source,source.Inverted(),local,intersector)
      {
        _analyticCylinder=projection
      };
      // Ownership now belongs to the new instance; clearing the locals keeps the finally block
      // from disposing them. On any earlier failure the finally releases whatever was created.
      local=null;intersector=null;
      return result;
    }
    catch(Exception)
    {
      return null;
    }
    finally
    {
      intersector?.Dispose();local?.Dispose();
    }
  }
  /// <summary>
  /// Besides the identity checks, the cylinder is current only while the shape has no errors, keeps
  /// its signature, still matches the stored projection, and keeps a bit-identical transformation.
  /// </summary>
  private bool IsCurrentCylinder(Body? body)
  {
    if(_disposed||!ReferenceEquals(body,_sourceBody)||!ReferenceEquals(body?.Shape,_sourceShape)||!ReferenceEquals(body!.OwnerDocument,_document)||
      !ReferenceEquals(_document.FindInstance(body.Guid),body)||!ReferenceEquals(_document.FindInstance(_sourceShape.Guid),_sourceShape))
      return false;
    if(_sourceShape is not IEngravable{Engraving:{Enable3D:true,Model3D:CylinderModel model}} e)return false;
    return !_sourceShape.HasErrors&&_sourceShape.DisplaySignature==_sourceSignature&&_analyticCylinder.Matches(model)&&
      SameTransform(body.GetTransformation(),_sourceToWorld);
  }
  /// <summary>
  /// Takes out the preview delta, moves into the source frame, drops Z, projects onto the cylinder,
  /// raises the result by SurfaceOffset and then reverses both transforms. For example, a local
  /// point (2,3,7) becomes (2,3,0) before it is projected, so the source Z never affects the
  /// result.
  /// </summary>
  private bool TryProjectCylinder(Pnt sourceWorld,out Pnt surfaceWorld)
  {
    surfaceWorld=default;
    try
    {
      var preview=sourceWorld.Transformed(_analyticPreviewInverse);
      var object3d=preview.Transformed(_worldToSource);
      var projected=_analyticCylinder.ProjectPoint(new Pnt(object3d.X,object3d.Y,0));
      var offset=new Pnt(projected.X,projected.Y,projected.Z+SurfaceOffset);
      var unpreviewed=offset.Transformed(_sourceToWorld);
      surfaceWorld=unpreviewed.Transformed(_analyticPreview);
      return Finite(surfaceWorld);
    }
    catch(Exception)
    {
      return false;
    }
  }
  internal Trsf PreviewTransformation=>_analyticPreview;
  /// <summary>
  /// Diagnostic counters: TryProject calls, intersector runs in TryUnproject, and face queries made
  /// by the lazily built ray projector.
  /// </summary>
  internal long ForwardProjectionCalls{get;private set;}
  internal long ScreenProjectionCalls{get;private set;}
  internal long NativeForwardQueries=>_ordinaryProjector?.NativeFaceQueries??0;
  internal bool HasRetainedScreenQuery=>_intersector!=null;
  private Trsf _analyticPreview=Trsf.Identity;
  private Trsf _analyticPreviewInverse=Trsf.Identity;
  /// <summary>
  /// The target transformation is read here and not passed in; IsCurrent later compares it exactly.
  /// </summary>
  private ProjectedTextSurface(Body sourceBody,Shape2D sourceShape,Body targetBody,Model document,
    Trsf sourceToWorld,Trsf worldToSource,TopoDS_Shape targetLocal,IntCurvesFace_ShapeIntersector intersector)
  {
    _sourceBody=sourceBody;_sourceShape=sourceShape;_targetBody=targetBody;_targetShape=targetBody.Shape;_document=document;
    _targetGuid=targetBody.Guid;_sourceSignature=sourceShape.DisplaySignature;_targetSignature=_targetShape.DisplaySignature;
    _sourceToWorld=sourceToWorld;_worldToSource=worldToSource;_targetToWorld=targetBody.GetTransformation();_targetLocal=targetLocal;_intersector=intersector;
  }
  public static ProjectedTextSurface? TryCreate(Body? body)
  {
    // Only the exact types Text, RectangleText and ArcText are accepted; subclasses of them are
    // rejected.
    if(body?.Shape is not Text text||text.GetType()!=typeof(Text)&&
       text.GetType()!=typeof(RectangleText)&&text.GetType()!=typeof(ArcText))
    {
      return null;
    }
    return TryCreateMapped(body);
  }
  internal bool RequiresChartInput{get;private set;}
  internal bool UsesSourceBox{get;private set;}
  internal IDisposable? BeginCoatPreview()
  {
    return _mapping?.BeginCoatWork();
  }
  public static ProjectedTextSurface? TryCreateMapped(Body? body)
  {
    TopoDS_Shape? projected=null;IntCurvesFace_ShapeIntersector? intersector=null;
    try
    {
      // The binding's target must be a different body in the same document with a solid or
      // compound shape, and a compound is allowed only when the binding has a chart mapping.
      if(body?.Shape is not Shape2D sourceShape||
         sourceShape is not IEngravable{Engraving.Enable3D:true,Engraving.Model3D:CustomBackingModel binding}||
         body.OwnerDocument is not Model document||
         document.FindInstance(binding.TargetBodyGuid) is not Body targetBody||
         ReferenceEquals(body,targetBody)||!ReferenceEquals(targetBody.OwnerDocument,document)||
         targetBody.Shape?.ShapeType is not (ShapeType.Solid or ShapeType.Compound)||
         !binding.HasChartMapping&&targetBody.Shape.ShapeType is not ShapeType.Solid)
      {
        return null;
      }
      var source=body.GetTransformation();var target=targetBody.GetTransformation();
      if(!Finite(source)||!Finite(target))
      {
        return null;
      }
      // Despite its name this is the inverse of the source transformation, so the target BRep is
      // moved into the source body's frame, where projection runs along local Z.
      var targetToSource=source.Inverted();
      if(!binding.HasChartMapping)
      {
        var targetBrep=targetBody.Shape.GetTransformedBRep();
        if(targetBrep==null||targetBrep.IsNull()||targetBrep.ShapeType()!=TopAbs_ShapeEnum.TopAbs_SOLID)
        {
          return null;
        }
        // The final true argument asks OCCT to copy the geometry, so the projected shape does not
        // share it with the target's BRep.
        using var transform=new BRepBuilderAPI_Transform(targetBrep,targetToSource,true);
        projected=transform.Shape();
        if(projected==null||projected.IsNull())
        {
          return null;
        }
      }
      // Layouts and frame are cloned, so later edits to the binding's objects do not change the
      // stored copies that IsCurrent compares against.
      var result=new ProjectedTextSurface(body,sourceShape,targetBody,document,source,targetToSource,projected,intersector)
      {
        _binding=binding,
        _faceLayout=binding.FaceLayout?.Clone(),
        _coatLayout=binding.CoatLayout?.Clone(),
        _layoutFrame=binding.LayoutFrame?.Clone()
      };
      if(binding.HasChartMapping)
      {
        // With a chart mapping, every projection and pick is passed to the mapping projector and
        // _targetLocal stays null.
        result._mapping=SurfaceMappingProjector.FromBinding(binding);
        result.RequiresChartInput=binding.FaceLayout!=null||binding.CoatLayout!=null;
        result.UsesSourceBox=binding.CoatLayout!=null;
        // A default options object is stored when the binding has none; IsCurrent builds the same
        // default so that the two compare equal.
        result._mappingOptions=binding.Mapping?.Clone()??new SurfaceMappingOptions();
      }
      projected=null;intersector=null;
      return result;
    }
    catch(Exception)
    {
      return null;
    }
    finally
    {
      intersector?.Dispose();projected?.Dispose();
    }
  }
  internal bool IsCurrent(Body? body)
  {
    if(_analyticCylinder!=null)return IsCurrentCylinder(body);
    // Rejects the cache when any reference, guid, binding instance, options, layout or frame copy,
    // or either display signature differs from what was captured at creation.
    if(_disposed||!ReferenceEquals(body,_sourceBody)||!ReferenceEquals(body?.Shape,_sourceShape)||
       !ReferenceEquals(body!.OwnerDocument,_document)||
       !ReferenceEquals(_document.FindInstance(body.Guid),body)||!ReferenceEquals(_document.FindInstance(_sourceShape.Guid),_sourceShape)||
       _sourceShape is not IEngravable{Engraving.Enable3D:true}||
       ((IEngravable)_sourceShape).Engraving.Model3D is not CustomBackingModel binding||!ReferenceEquals(binding,_binding)||binding.TargetBodyGuid!=_targetGuid||
       !Equals(binding.Mapping??(binding.HasChartMapping?new SurfaceMappingOptions():null),_mappingOptions)||
       !Equals(binding.FaceLayout,_faceLayout)||!Equals(binding.CoatLayout,_coatLayout)||!Equals(binding.LayoutFrame,_layoutFrame)||
       !ReferenceEquals(_document.FindInstance(_targetGuid),_targetBody)||!ReferenceEquals(_targetBody.OwnerDocument,_document)||
       !ReferenceEquals(_targetBody.Shape,_targetShape)||_sourceShape.DisplaySignature!=_sourceSignature||_targetShape.DisplaySignature!=_targetSignature)
    {
      return false;
    }
    // Transform comparison is exact, so even a rounding-level move of either body makes the
    // surface stale.
    return SameTransform(body.GetTransformation(),_sourceToWorld)&&SameTransform(_targetBody.GetTransformation(),_targetToWorld);
  }
  public bool TryProject(Pnt sourceWorld,out Pnt surfaceWorld)
  {
    surfaceWorld=default;
    if(_disposed||!Finite(sourceWorld))
    {
      return false;
    }
    // The counter is also bumped by TryUnproject, which calls this once per surviving hit.
    ForwardProjectionCalls++;
    if(_analyticCylinder!=null)return TryProjectCylinder(sourceWorld,out surfaceWorld);
    if(_mapping!=null)
    {
      return _mapping.TryProject(sourceWorld,out surfaceWorld);
    }
    try
    {
      var topologyPoint=sourceWorld.Transformed(_worldToSource);
      if(!Finite(topologyPoint))
      {
        return false;
      }
      // The ray projector is built on first use; if loading throws it is disposed, the outer catch
      // returns false, and the next call tries again.
      if(_ordinaryProjector==null)
      {
        var projector=new OrdinaryBrepRayProjector();
        try
        {
          projector.Load(_targetLocal);
          _ordinaryProjector=projector;
        }
        catch
        {
          projector.Dispose();
          throw;
        }
      }
      var object3d=default(Pnt);
      if(!_ordinaryProjector.TryProject(topologyPoint,out object3d)||!Finite(object3d))
      {
        return false;
      }
      // Source X and Y are kept; only Z comes from the surface. For example, a local point (2,3,0)
      // over a face at Z=4 becomes (2,3,4.015) before it is sent back to world space.
      var normalBranch=new Pnt(topologyPoint.X,topologyPoint.Y,
        object3d.Z+SurfaceOffset).Transformed(_sourceToWorld);
      if(!Finite(normalBranch))return false;
      surfaceWorld=normalBranch;
      return true;
    }
    catch(Exception)
    {
      return false;
    }
  }
  public bool TryUnproject(ViewportController viewport,int sx,int sy,out Pnt sourceWorld)=>
    TryUnproject(viewport,sx,sy,null,out sourceWorld);
  public bool TryUnproject(ViewportController viewport,int sx,int sy,Pnt? preferredSourceWorld,out Pnt sourceWorld)
  {
    sourceWorld=default;
    if(_disposed||viewport?.V3dView==null||viewport.Viewport==null)
    {
      return false;
    }
    IntCurvesFace_ShapeIntersector? ownedQuery=null;
    try
    {
      Pnt? selectedTopology=null;
      // A preferred point changes the ranking from ray order to planar closeness to it, measured
      // in the source frame.
      if(preferredSourceWorld is {}selected)
      {
        if(!Finite(selected))return false;
        selectedTopology=selected.Transformed(_analyticPreviewInverse).Transformed(_worldToSource);
        if(!Finite(selectedTopology.Value))return false;
      }
      if(viewport.V3dView.IsDisposed()||!viewport.V3dView.IfWindow())
      {
        return false;
      }
      using var camera=viewport.V3dView.Camera();
      var perspective=camera.ProjectionType()==Graphic3d_Camera.Projection.Perspective;
      Pnt origin;Dir direction;
      // In perspective the ray starts at the eye and passes through the unprojected screen point;
      // in orthographic it is the view axis under the cursor.
      if(perspective)
      {
        double px=0,py=0,pz=0;
        viewport.V3dView.Convert(sx,sy,ref px,ref py,ref pz);
        var eye=viewport.Viewport.EyePoint;
        origin=eye;
        direction=new Dir(new Vec(eye,new Pnt(px,py,pz)));
      }
      else
      {
        var ray=viewport.ScreenToViewAxis(sx,sy);
        origin=ray.Location;direction=ray.Direction;
      }
      if(!Finite(origin)||!double.IsFinite(direction.X)||!double.IsFinite(direction.Y)||
         !double.IsFinite(direction.Z))
      {
        return false;
      }
      if(_mapping!=null)
      {
        if(!_mapping.TryPick(origin,direction,perspective,preferredSourceWorld,out sourceWorld))
        {
          return false;
        }
        // With no preferred point, the picked position is flattened onto Z=0 of the source frame.
        if(preferredSourceWorld==null)
        {
          var flat=sourceWorld.Transformed(_worldToSource);
          sourceWorld=new Pnt(flat.X,flat.Y,0).Transformed(_sourceToWorld);
        }
        return true;
      }
      var transformedOrigin=origin.Transformed(_analyticPreviewInverse).Transformed(_worldToSource);
      // The origin is moved down by SurfaceOffset along the source Z.
      var searchOrigin=new Pnt(transformedOrigin.X,transformedOrigin.Y,
        transformedOrigin.Z-SurfaceOffset);
      if(!Finite(searchOrigin))
      {
        return false;
      }
      using var lin=new gp_Lin(searchOrigin,direction.Transformed(_analyticPreviewInverse).Transformed(_worldToSource));
      // Mapped instances have no retained intersector, so a temporary one is built for each call
      // and disposed in the finally block.
      var currentQuery=_intersector;
      if(currentQuery==null)
      {
        ownedQuery=new IntCurvesFace_ShapeIntersector();
        ownedQuery.Load(_targetLocal,.1);
        currentQuery=ownedQuery;
      }
      ScreenProjectionCalls++;
      // A perspective ray counts only forward of the eye, from parameter 0; an orthographic one is
      // searched along the whole line.
      currentQuery.Perform(lin,perspective?0d:double.MinValue,double.MaxValue);
      if(!currentQuery.IsDone())return false;
      var hits=new List<(Pnt Point,double Parameter)>();
      // OCCT results are indexed from 1.
      for(int i=1;i<=currentQuery.NbPnt();i++)
      {
        var t=currentQuery.WParameter(i);var p=currentQuery.Pnt(i);
        if(double.IsFinite(t)&&Finite(p)&&(!perspective||t>=0))hits.Add((p,t));
      }
      bool found=false;double bestDistance=double.PositiveInfinity,bestParameter=double.PositiveInfinity;
      foreach(var hit in hits)
      {
        // Each hit's XY is set at Z=0 and projected forward again; the hit is kept only if the
        // forward result lands within 1e-5 of its own Z plus the offset. This drops hits on faces
        // the forward projection would not choose for that XY, such as a side or underside.
        var source=new Pnt(hit.Point.X,hit.Point.Y,0).Transformed(_sourceToWorld).Transformed(_analyticPreview);
        if(!Finite(source)||!TryProject(source,out var object3d))continue;
        var backTransformed=object3d.Transformed(_analyticPreviewInverse).Transformed(_worldToSource);
        if(!Finite(backTransformed)||
           Math.Abs(backTransformed.Z-(hit.Point.Z+SurfaceOffset))>BranchTolerance)continue;
        double distance=hit.Parameter;
        if(selectedTopology is {}topology)
        {
          double dx=hit.Point.X-topology.X,dy=hit.Point.Y-topology.Y;
          distance=dx*dx+dy*dy;
        }
        if(!double.IsFinite(distance))continue;
        // The lowest ray parameter wins, or the smallest squared XY distance to the preferred
        // point; equal distances go to the hit nearer along the ray.
        if(!found||distance<bestDistance||(distance.Equals(bestDistance)&&hit.Parameter<bestParameter))
        {
          found=true;bestDistance=distance;bestParameter=hit.Parameter;sourceWorld=source;
        }
      }
      return found;
    }
    catch(Exception)
    {
      sourceWorld=default;
      return false;
    }
    finally
    {
      ownedQuery?.Dispose();
    }
  }
  private static bool Finite(Pnt point)
  {
    return double.IsFinite(point.X)&&double.IsFinite(point.Y)&&double.IsFinite(point.Z);
  }
  private static bool Finite(Trsf transform)
  {
    // Trsf is read as its 3×4 matrix with 1-based rows and columns, covering both the rotation or
    // scale part and the translation.
    for(int row=1;row<=3;row++)
    {
      for(int column=1;column<=4;column++)
      {
        if(!double.IsFinite(transform.Value(row,column)))
        {
          return false;
        }
      }
    }
    return true;
  }
  private static bool SameTransform(Trsf left,Trsf right)
  {
    for(int row=1;row<=3;row++)
    {
      for(int column=1;column<=4;column++)
      {
        // Exact Equals, with no tolerance.
        if(!left.Value(row,column).Equals(right.Value(row,column)))
        {
          return false;
        }
      }
    }
    return true;
  }
  public void Dispose()
  {
    // Repeated calls do nothing after the first.
    if(_disposed)
    {
      return;
    }
    _disposed=true;
    _mapping?.Dispose();
    // The nested finally blocks make sure the intersector and the local shape are still released
    // when an earlier Dispose throws.
    try
    {
      _ordinaryProjector?.Dispose();
    }
    finally
    {
      _ordinaryProjector=null;
      try{_intersector?.Dispose();}
      finally{_targetLocal?.Dispose();}
    }
  }
}
