/*
 * Lets the user draw a chain of cubic Bezier segments on the working plane, pen-tool style: a
 * press places a snapped node, dragging pulls out symmetric handles, and releasing commits the
 * node. The handlers keep a list of committed nodes plus one provisional (dragged) or hover node.
 * A deferred preview rebuilds a temporary curve body and a tangent guide from these nodes. Nearly
 * every step rechecks that the tool is active and still bound to the model, workspace and context
 * captured at start, and compares a chain version counter so work begun before a reset stops. C
 * closes the chain and a right click finishes it open, turning the preview into a model entity
 * that gets selected.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;
namespace TELVIBEX.Interaction.Editors.Shapes{public class CreateBezierCurveTool:Tool{
 /// <summary>
 /// Position and both handles are plane coordinates; a fresh node has both handles on its position,
 /// so it forms a corner with no tangent.
 /// </summary>
 private sealed class PenNode{internal Pnt2d Position,ControlIn,ControlOut;internal PenNode(Pnt2d p){Position=ControlIn=ControlOut=p;}}
 /// <summary>
 /// Committed nodes in click order; _Nodes[0] also fixes the local origin of the preview body.
 /// </summary>
 readonly List<PenNode> _Nodes=new List<PenNode>();
 /// <summary>
 /// _Provisional is the node being dragged between press and release, and _Hover is a trailing node
 /// that follows the pointer once a node exists. _RawDown is the unsnapped press point that handle
 /// offsets are measured from. _Plane and _PlaneRotation are locked at the first press of a chain.
 /// </summary>
 PenNode _Provisional,_Hover;Pnt2d _RawDown;Pln _Plane;Quaternion _PlaneRotation;
 Model _OwnerModel;Workspace _TargetWorkspace;InteractiveContext _TargetContext;IHudManager _OwnerHud;
 /// <summary>
 /// _ChainVersion is bumped on every chain reset and on cleanup; callers capture it before calls
 /// that can raise events and give up if it changed.
 /// </summary>
 bool _HasPlane,_HasRawDown,_PointerPreviewPending;int _ChainVersion;
 LineCreationInput _Input;Snap3D _ObjectSnap;BezierCurve _PreviewCurve;Body _PreviewBody;VisualShape _VisualPreview;AIS_Line _TangentGuide;Coord2DHudElement _CoordHudElement;
 public override bool AllowEditorTools=>true;
 /// <summary>
 /// Captures model, workspace and current context, clears the selection and rechecks ownership
 /// afterwards. It then subscribes to property changes, installs vertex and edge snapping, creates
 /// the input helper with refresh and pointer-lost callbacks, and adds the coordinate HUD. If
 /// ownership is lost during setup, Cleanup undoes everything and the start fails.
 /// </summary>
 protected override bool OnStart(){
  _OwnerModel=WorkspaceController?.Workspace?.Model;_TargetWorkspace=WorkspaceController?.Workspace;_TargetContext=InteractiveContext.Current;
  if(!_IsOwnerContext())return false;WorkspaceController.Selection.SelectEntity(null,SelectionManager.SelectionMode.Exclusive);
  if(!_IsOwnerContext())return false;
  _OwnerHud=WorkspaceController.HudManager;_TargetWorkspace.PropertyChanged+=_WorkspaceChanged;_TargetContext.PropertyChanged+=_ContextChanged;
  _ObjectSnap=SetSnapHandler(new Snap3D{SupportedModes=SnapModes.Vertex|SnapModes.Edge});OpenSelectionContext(SelectionContext.Options.None);
  _Input=new LineCreationInput(WorkspaceController,_TargetContext,_ObjectSnap,_RefreshInput,_PointerUnavailable,null);
  _CoordHudElement=new Coord2DHudElement();_OwnerHud?.AddElement(_CoordHudElement);_OwnerHud?.SetCursor(this,Cursors.SetPoint);_SetHint();
  if(_IsOwnerContext())return true;
  Cleanup();return false;
 }
 /// <summary>
 /// True only while every captured object still matches the global state: the live controller
 /// points to the captured workspace, which holds the captured model, and both the interactive and
 /// core contexts still name them.
 /// </summary>
 bool _IsOwnerContext()=>WorkspaceController!=null&&!WorkspaceController.IsDisposed&&_OwnerModel!=null&&_TargetWorkspace!=null&&_TargetContext!=null&&InteractiveContext.Current==_TargetContext&&_TargetContext.WorkspaceController==WorkspaceController&&WorkspaceController.Workspace==_TargetWorkspace&&_TargetWorkspace.Model==_OwnerModel&&CoreContext.Current?.Document==_OwnerModel&&CoreContext.Current?.Workspace==_TargetWorkspace;
 bool _CanProcessInput()=>IsActive&&_IsOwnerContext();
 bool _OwnsPreview(BezierCurve shape)=>_CanProcessInput()&&shape!=null&&ReferenceEquals(_PreviewCurve,shape);
 /// <summary>
 /// The plane test compares working plane positions, so a working plane change fails it just as a
 /// chain reset does.
 /// </summary>
 bool _IsSameChain(int version,Model owner,Workspace workspace,Pln plane)=>_CanProcessInput()&&version==_ChainVersion&&ReferenceEquals(_OwnerModel,owner)&&ReferenceEquals(_TargetWorkspace,workspace)&&plane.Position.Equals(workspace.WorkingPlane.Position);
 void _ContextChanged(object sender,PropertyChangedEventArgs e){
  if(!ReferenceEquals(sender,_TargetContext)||!IsActive)return;
  // Only document, workspace or controller swaps can break ownership; other property changes are
  // ignored.
  if(e.PropertyName!="Document"&&e.PropertyName!="Workspace"&&e.PropertyName!="WorkspaceController")return;
  if(!_IsOwnerContext())Cancel(false);
 }
 void _WorkspaceChanged(object sender,PropertyChangedEventArgs e){if(!ReferenceEquals(sender,_TargetWorkspace)||!IsActive)return;
  // A new working plane discards the chain, since its nodes are in the old plane's coordinates.
  if(!_IsOwnerContext()){Cancel(false);return;}if(e.PropertyName=="WorkingPlane")_ResetChain();
 }
 /// <summary>
 /// Passes before the first node or while the locked plane still matches; otherwise it resets the
 /// chain and returns false, so the caller ignores the event.
 /// </summary>
 bool _CheckPlane(){if(!_HasPlane||_Plane.Position.Equals(_TargetWorkspace.WorkingPlane.Position))return true;_ResetChain();return false;}
 static bool _Finite(Pnt2d p)=>double.IsFinite(p.X)&&double.IsFinite(p.Y);
 /// <summary>
 /// Exact equality: handles that were never dragged hold the same values as the position, which the
 /// segment and tangent checks look for.
 /// </summary>
 static bool _Exact(Pnt2d a,Pnt2d b)=>a.X==b.X&&a.Y==b.Y;
 /// <summary>
 /// Usable means inside the viewport's pixel bounds (0 &lt;= X &lt; width, 0 &lt;= Y &lt; height),
 /// on a view of this controller with a render window, and with no navigation drag running.
 /// </summary>
 bool _HasUsablePointer(MouseEventData data,Point? position=null){var view=data?.ViewportController;var point=position??data?.ScreenPoint??default(Point);return _CanProcessInput()&&view!=null&&ReferenceEquals(view.WorkspaceController,WorkspaceController)&&view.HasRenderWindow&&!view.IsPointerNavigationActive&&double.IsFinite(point.X)&&double.IsFinite(point.Y)&&point.X>=0&&point.Y>=0&&point.X<view.ScreenSize.Item1&&point.Y<view.ScreenSize.Item2;}
 /// <summary>
 /// Projects the screen point onto the plane without snapping; drag offsets use these raw points so
 /// snapping cannot make the handles jump. Coordinates are rounded to whole pixels by
 /// Convert.ToInt32.
 /// </summary>
 bool _TryRawPoint(MouseEventData data,Pln plane,out Pnt2d point,Point? position=null){
  point=default(Pnt2d);
  var view=data?.ViewportController;
  var p=position??data?.ScreenPoint??default(Point);
  if(!_HasUsablePointer(data,p)||!view.ScreenToPoint(plane,Convert.ToInt32(p.X),Convert.ToInt32(p.Y),out Pnt world))return false;
  point=plane.Parameters(world);
  return _Finite(point);
 }
 /// <summary>
 /// A press while a node is provisional is swallowed. The snapped point becomes the node position.
 /// If the raw press point fails to project, _HasRawDown stays false and the next move or release
 /// supplies the reference.
 /// </summary>
 public override bool OnMouseDown(MouseEventData data){
  if(!_CanProcessInput())return false;
  if(!_CheckPlane()||_Provisional!=null)return true;
  var plane=_HasPlane?_Plane:_TargetWorkspace.WorkingPlane;
  var rotation=_HasPlane?_PlaneRotation:_TargetWorkspace.GetWorkingPlaneRotation();
  // TryGetPoint can raise events; if the chain was reset meanwhile, the press is dropped.
  int version=_ChainVersion;
  if(!_Input.TryGetPoint(data,plane,out Pnt world)||!_CanProcessInput())return true;
  if(version!=_ChainVersion){_Input.Reset();return true;}
  var raw=plane.Parameters(world);
  if(!_Finite(raw))return true;
  if(!_HasPlane){_Plane=plane;_PlaneRotation=rotation;_HasPlane=true;}
  _HasRawDown=_TryRawPoint(data,plane,out Pnt2d down);
  _RawDown=down;
  _Provisional=new PenNode(raw);_Hover=null;_PublishPreview();
  if(!_CanProcessInput())return true;
  _Input.SetEffectivePoint(world);_CoordHudElement?.SetValues(raw.X,raw.Y);_SetHint();return true;
 }
 public override bool OnMouseMove(MouseEventData data){if(!_CanProcessInput())return false;
  if(!_CheckPlane())return true;
  if(_Provisional!=null){
   // A failed raw projection is tolerated only while no reference point exists and the pointer is
   // still usable; otherwise the provisional node is abandoned.
   if(!_TryRawPoint(data,_Plane,out Pnt2d raw)){if(!_HasRawDown&&_HasUsablePointer(data))return true;_PointerUnavailable();return true;}
   if(!_HasRawDown){_RawDown=raw;_HasRawDown=true;}
   _UpdateDrag(raw);return true;
  }
  var plane=_HasPlane?_Plane:_TargetWorkspace.WorkingPlane;int version=_ChainVersion;
  if(!_Input.TryGetPoint(data,plane,out Pnt world)||!_CanProcessInput()){_PointerUnavailable();return true;}
  if(version!=_ChainVersion){_Input.Reset();return true;}_AcceptHover(plane,world);return true;
 }
 /// <summary>
 /// Handles mirror through the node by the raw pointer offset from the press. Example: node (10,5),
 /// press (10.2,5.1), pointer (13.2,9.1) give dx=3, dy=4, ControlOut (13,9), ControlIn (7,1).
 /// Non-finite results drop the node; the preview is only requested here.
 /// </summary>
 void _UpdateDrag(Pnt2d raw){
  var node=_Provisional;
  if(node==null||!_CanProcessInput())return;
  double dx=raw.X-_RawDown.X,dy=raw.Y-_RawDown.Y;
  var control=new Pnt2d(node.Position.X+dx,node.Position.Y+dy);var mirror=new Pnt2d(node.Position.X-dx,node.Position.Y-dy);
  if(!_Finite(mirror)||!_Finite(control)){_PointerUnavailable();return;}
  node.ControlIn=mirror;node.ControlOut=control;_Input.ClearFeedback();
  if(!_CanProcessInput()||!ReferenceEquals(_Provisional,node))return;
  _CoordHudElement?.SetValues(raw.X,raw.Y);_RequestPointerPreview();
 }
 /// <summary>
 /// Uses the recorded release position. If it projects, the handles get one last update. If it
 /// cannot, the node is still committed with its current handles only when no reference was ever
 /// taken and the pointer is usable. The node is appended only if chain and provisional node
 /// survived those calls.
 /// </summary>
 public override bool OnMouseUp(MouseEventData data)
 {
  if(!_CanProcessInput())return false;
  if(!_CheckPlane()||_Provisional==null)return true;
  var node=_Provisional;int version=_ChainVersion;
  var release=data?.ViewportController?.PointerReleasePosition;
  if(_TryRawPoint(data,_Plane,out Pnt2d raw,release)){if(!_HasRawDown){_RawDown=raw;_HasRawDown=true;}_UpdateDrag(raw);}
  else if(_HasRawDown||!_HasUsablePointer(data,release)){_PointerUnavailable();return true;}
  if(!_CanProcessInput()||version!=_ChainVersion||!ReferenceEquals(_Provisional,node))return true;
  _Nodes.Add(node);_Provisional=null;_Hover=null;_Input.ClearFeedback();
  if(!_CanProcessInput()||version!=_ChainVersion)return true;
  _RemoveTangent();_PublishPreview();_SetHint();return true;
 }
 /// <summary>
 /// Called by the input helper when modifiers change: during a drag it only clears snap feedback,
 /// otherwise it re-snaps the hover point.
 /// </summary>
 void _RefreshInput(ModifierKeys modifiers){if(!_CanProcessInput()||_Input==null||!_CheckPlane())return;
  if(_Provisional!=null){_Input.ClearFeedback();return;}var plane=_HasPlane?_Plane:_TargetWorkspace.WorkingPlane;int version=_ChainVersion;
  if(!_Input.TryRefresh(plane,modifiers,out Pnt world)||!_CanProcessInput()){_PointerUnavailable();return;}
  if(version!=_ChainVersion){_Input.Reset();return;}_AcceptHover(plane,world);
 }
 /// <summary>
 /// A hover node exists only after the first commit, so a lone press point never shows a hover
 /// segment.
 /// </summary>
 void _AcceptHover(Pln plane,Pnt world){var raw=plane.Parameters(world);_CoordHudElement?.SetValues(raw.X,raw.Y);_Hover=_Nodes.Count>0?new PenNode(raw):null;_RemoveTangent();_RequestPointerPreview();if(_CanProcessInput())_Input.SetEffectivePoint(world);}
 /// <summary>
 /// Each segment takes the previous node's outgoing handle, the current incoming handle and the
 /// current position; its start is the previous position. The pending node is the provisional one
 /// if present, else the hover one. A segment is skipped only when fully degenerate: same position
 /// as the previous node and both handles on that point.
 /// </summary>
 List<BezierSegment> _BuildSegments(bool includePending,bool closed){
  var nodes=new List<PenNode>(_Nodes);if(includePending){if(_Provisional!=null)nodes.Add(_Provisional);else if(_Hover!=null)nodes.Add(_Hover);}
  var outSegments=new List<BezierSegment>();
  for(int i=1;i<nodes.Count;i++)if(!_Exact(nodes[i-1].Position,nodes[i].Position)||!_Exact(nodes[i-1].ControlOut,nodes[i].Position)||!_Exact(nodes[i].ControlIn,nodes[i].Position))
    outSegments.Add(new BezierSegment(_Local(nodes[i-1].ControlOut),_Local(nodes[i].ControlIn),_Local(nodes[i].Position)));
  // The closing segment from last node back to first follows the same rule.
  if(closed&&nodes.Count>1){var a=nodes[nodes.Count-1];var b=nodes[0];if(!_Exact(a.Position,b.Position)||!_Exact(a.ControlOut,b.Position)||!_Exact(b.ControlIn,b.Position))outSegments.Add(new BezierSegment(_Local(a.ControlOut),_Local(b.ControlIn),_Local(b.Position)));}
  return outSegments;
 }
 /// <summary>
 /// Callers must ensure a committed or provisional node exists. Example: origin (10,5) and point
 /// (13,9) give local (3,4,0).
 /// </summary>
 Pnt _Local(Pnt2d point){var origin=_Nodes.Count>0?_Nodes[0].Position:_Provisional.Position;return new Pnt(point.X-origin.X,point.Y-origin.Y,0);}
 /// <summary>
 /// Creates the preview body once per chain at the same origin _Local uses; a provisional node that
 /// becomes _Nodes[0] keeps its position, and abandoning it with no nodes drops the preview.
 /// Ownership is rechecked after each assignment, so if one stops the tool or replaces the preview,
 /// no stale body is reported ready.
 /// </summary>
 bool _EnsurePreview(){
  if(!_CanProcessInput()||!_HasPlane||(_Nodes.Count==0&&_Provisional==null))return false;
  if(_PreviewCurve!=null)return true;
  var shape=BezierCurve.CreatePreview();
  _PreviewCurve=shape;
  var body=Body.CreateForImport(shape,null);_PreviewBody=body;var origin=_Nodes.Count>0?_Nodes[0].Position:_Provisional.Position;
  body.Position=_Plane.Value(origin);
  if(!_OwnsPreview(shape))return false;
  body.Rotation=_PlaneRotation;
  if(!_OwnsPreview(shape))return false;
  body.Layer=_OwnerModel.Layers.ActiveLayer;
  if(!_OwnsPreview(shape))return false;
  var pen=_OwnerModel.Pens?.GetPen(_OwnerModel.Pens.CurrentIndex);
  // Packed ARGB; alpha is ignored and each 8-bit channel scaled to 0..1, e.g. 0xFF3366CC gives
  // 0.2, 0.4, 0.8.
  if(pen!=null){body.PenNumber=pen.Index;if(!_OwnsPreview(shape))return false;uint c=pen.ColorArgb;shape.Engraving.OutlineColor=new TELVIBEX.Common.Color(((c>>16)&255)/255f,((c>>8)&255)/255f,(c&255)/255f);}
  return _OwnsPreview(shape);
 }
 /// <summary>
 /// Several moves before one frame cost a single rebuild in PreparePointerFrame.
 /// </summary>
 void _RequestPointerPreview(){if(_Nodes.Count==0&&_Provisional==null)return;_PointerPreviewPending=true;WorkspaceController.Invalidate(false,false);}
 internal override void PreparePointerFrame(){
  if(!_PointerPreviewPending||!_CanProcessInput()||!_CheckPlane())return;
  var node=_Provisional;_PublishPreview();if(node!=null&&_CanProcessInput()&&ReferenceEquals(_Provisional,node))_ShowTangent(node);
 }
 /// <summary>
 /// The curve starts at the local origin and is published open. With no segments only the visual is
 /// removed; the curve is kept. The visual is created lazily, hidden on a hidden layer, and not
 /// selectable.
 /// </summary>
 void _PublishPreview(){_PointerPreviewPending=false;if(!_EnsurePreview())return;var curve=_PreviewCurve;var segments=_BuildSegments(true,false);
  curve.SetCreationPreviewGeometry(Pnt.Origin,segments,false);
  if(!_OwnsPreview(curve))return;
  if(segments.Count==0)_RemoveVisual();
  else if(_VisualPreview==null){var visual=new VisualShape(WorkspaceController,curve.Body,curve.Body.Layer?.IsVisible==false?VisualShape.Options.Hidden:VisualShape.Options.None);
   if(!_OwnsPreview(curve)){visual.Remove();return;}_VisualPreview=visual;visual.IsSelectable=false;}
  _VisualPreview?.Update();WorkspaceController.Invalidate(false,false);
 }
 /// <summary>
 /// C or Shift+C finishes a closed curve; Escape cancels the tool.
 /// </summary>
 public override bool OnKeyPressed(Key key,ModifierKeys modifiers){if(!_CanProcessInput())return false;   if(key==Key.C&&(modifiers==ModifierKeys.None||modifiers==ModifierKeys.Shift)){_Finish(true);return true;}if(key==Key.Escape){Cancel(false);return true;}return base.OnKeyPressed(key,modifiers);}
 public override bool OnViewportRightClick(ViewportController view){if(!_CanProcessInput()||view?.WorkspaceController!=WorkspaceController)return false;_Finish(false);return true;}
 /// <summary>
 /// Fewer than two committed nodes or a changed plane cancels instead. State is captured first so
 /// checks after event-raising calls compare against the chain being finished. The pending node is
 /// discarded.
 /// </summary>
 void _Finish(bool closed){
  if(!_CanProcessInput())return;
  if(!_CheckPlane()||_Nodes.Count<2){Cancel(false);return;}
  var owner=_OwnerModel;var workspace=_TargetWorkspace;var context=_TargetContext;var controller=WorkspaceController;var plane=_Plane;int version=_ChainVersion;
  _Input.Reset();
  if(!_IsSameChain(version,owner,workspace,plane))return;
  _Provisional=null;_Hover=null;if(!_EnsurePreview())return;
  var shape=_PreviewCurve;var segments=_BuildSegments(false,closed);
  if(segments.Count==0){Cancel(false);return;}
  shape.SetCreationPreviewGeometry(Pnt.Origin,segments,closed);
  if(!_IsSameChain(version,owner,workspace,plane)||!_OwnsPreview(shape))return;
  _RemovePreview();_RemoveTangent();
  if(!_IsSameChain(version,owner,workspace,plane))return;
  // The tool stops before selecting; the entity is selected only if the captured controller and
  // context still hold that model and workspace.
  var created=shape.CompletePreview(owner);
  if(IsActive)Stop();
  if(controller.IsDisposed||!ReferenceEquals(InteractiveContext.Current,context)||!ReferenceEquals(context.WorkspaceController,controller)||!ReferenceEquals(context.Document,owner)||!ReferenceEquals(context.Workspace,workspace)||!ReferenceEquals(created.Model,owner))return;
  controller.Selection.SelectEntity(created,SelectionManager.SelectionMode.Exclusive);controller.Invalidate(false,false);}
 /// <summary>
 /// A solid black line between the two handles mapped onto the plane, deactivated after display so
 /// picking ignores it, and reused via SetPoints on later drags.
 /// </summary>
 void _ShowTangent(PenNode node){if(_Exact(node.ControlIn,node.ControlOut)){_RemoveTangent();return;}var context=WorkspaceController.AisContext;if(context==null||context.IsDisposed())return;
  var from=new Geom_CartesianPoint(_Plane.Value(node.ControlIn));var to=new Geom_CartesianPoint(_Plane.Value(node.ControlOut));
  if(_TangentGuide==null){_TangentGuide=new AIS_Line(from,to);_TangentGuide.Attributes().SetLineAspect(new Prs3d_LineAspect(TELVIBEX.Common.Color.Black.ToQuantityColor(),Aspect_TypeOfLine.Aspect_TOL_SOLID,1));context.Display(_TangentGuide,false);context.Deactivate(_TangentGuide);}
  else{_TangentGuide.SetPoints(from,to);context.Redisplay(_TangentGuide,false);}WorkspaceController.Invalidate(false,false);
 }
 /// <summary>
 /// The field is cleared first and the guide disposed in finally, even if removal throws.
 /// </summary>
 void _RemoveTangent(){var guide=_TangentGuide;_TangentGuide=null;if(guide==null)return;try{var context=WorkspaceController?.AisContext;if(context!=null&&!context.IsDisposed())context.Remove(guide,false);}finally{guide.Dispose();}WorkspaceController.Invalidate(false,false);}
 /// <summary>
 /// With no committed nodes it also unlocks the plane and drops the preview, so the next press
 /// starts fresh.
 /// </summary>
 void _PointerUnavailable(){
  if(!_CanProcessInput())return;
  _Input?.Reset();if(!_CanProcessInput())return;_Provisional=null;_Hover=null;
  if(_Nodes.Count==0){_HasPlane=false;_RemovePreview();}
  _RemoveTangent();_PublishPreview();_SetHint();
 }
 /// <summary>
 /// Bumping the version first makes handlers holding the old value abandon their work after their
 /// current call.
 /// </summary>
 void _ResetChain(){_ChainVersion++;_Input?.Reset();_Nodes.Clear();_Provisional=null;_Hover=null;_HasPlane=false;_RemovePreview();_RemoveTangent();_SetHint();WorkspaceController.Invalidate(false,false);}
 void _RemoveVisual(){var visual=_VisualPreview;_VisualPreview=null;if(visual==null)return;visual.Remove();}
 void _RemovePreview(){_PointerPreviewPending=false;_PreviewCurve=null;_PreviewBody=null;_RemoveVisual();}
 void _SetHint(){_OwnerHud?.SetHintMessage(this,_Provisional!=null?Tr.T("Hud_CurveDrag"):_Nodes.Count==0?Tr.T("Hud_CurveFirstNode"):string.Format(Tr.T("Hud_CurveNextNode"),_Nodes.Count));}
 /// <summary>
 /// Bumps the version, disposes the input helper, unsubscribes and clears preview, guide and HUD
 /// state before base.Cleanup; the coordinate element is disposed in finally.
 /// </summary>
 protected override void Cleanup(){var element=_CoordHudElement;try{_ChainVersion++;_Input?.Dispose();_Input=null;if(_TargetContext!=null)_TargetContext.PropertyChanged-=_ContextChanged;if(_TargetWorkspace!=null)_TargetWorkspace.PropertyChanged-=_WorkspaceChanged;
  _Nodes.Clear();_Provisional=null;_Hover=null;_HasPlane=false;_RemovePreview();_RemoveTangent();
  if(element!=null)_OwnerHud?.RemoveElement(element);_CoordHudElement=null;
  _OwnerHud?.SetHintMessage(this,null);_OwnerHud?.SetCursor(this,null);_OwnerHud=null;_OwnerModel=null;_TargetWorkspace=null;_TargetContext=null;base.Cleanup();_ObjectSnap=null;}finally{element?.Dispose();}}
}}
