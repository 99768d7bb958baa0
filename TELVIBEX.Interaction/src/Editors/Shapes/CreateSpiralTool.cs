/*
 * Creates spiral bodies in one of two modes chosen in OnStart. With nothing selected, point
 * placement begins: a press on the working plane builds a default spiral as a preview at the
 * snapped point, and the release adds it to the document as a new body. With exactly one spiral or
 * closed 2D outline body selected, a modal dialog is seeded from that shape; on confirm the body's
 * shape is replaced, or a combined spiral-data and placement edit is applied. Both paths re-check
 * after each step that the captured context, workspace, document and selection are still current,
 * and give up quietly if not. Point-placement state lives in the _Point fields, is subscribed to
 * context and workspace changes, and is released in Cleanup.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes;

public class CreateSpiralTool : Tool
{
 /// <summary>
 /// Axis-aligned XY box of an outline; the centre is the midpoint, so MinX 2 and MaxX 6 give
 /// CenterX 4 and Width 4. Width and Height are not guarded here; TryGetClosedOutlineBounds only
 /// produces boxes wider and taller than 1e-6.
 /// </summary>
 public readonly struct OutlineBounds
 {
 public readonly double MinX;
 public readonly double MinY;
 public readonly double MaxX;
 public readonly double MaxY;
 public OutlineBounds(double minX, double minY, double maxX, double maxY)
 {MinX = minX; MinY = minY; MaxX = maxX; MaxY = maxY;}
 public double Width => MaxX - MinX; public double Height => MaxY - MinY;
 public double CenterX => (MinX + MaxX) * .5; public double CenterY => (MinY + MaxY) * .5;
 }
 /// <summary>
 /// Used in place of ShowDialog when set through the internal constructor; it stays null with the
 /// public constructor.
 /// </summary>
 private readonly System.Func<SpiralCreationDialog, bool?> _Present;
 /// <summary>
 /// True only while the dialog is shown, so OnEntitySelectionChanging refuses every selection
 /// change during that time.
 /// </summary>
 private bool _ShowingDraft;

 /// <summary>
 /// Point-placement state; a non-null _PointWorkspace marks point mode for AllowEditorTools,
 /// right-click and Escape.
 /// </summary>
 private InteractiveContext? _PointContext;
 private TELVIBEX.Core.Workspace? _PointWorkspace;
 private TELVIBEX.Core.Topology.Model? _PointOwner;
 private PrimitiveGridSnap? _PointSnap;
 private PointPress? _PointPress;
 private AIS_Shape? _PointPreview;
 /// <summary>
 /// Blocks a second press before release and stops snap refreshes from moving the effective point
 /// during a press.
 /// </summary>
 private bool _ButtonDown;

 /// <summary>
 /// Captures the view, working plane and rotation at press time; Center and Draft are filled only
 /// after the default spiral builds without errors.
 /// </summary>
 private sealed class PointPress
 {
 internal readonly ViewportController View;internal readonly Pln Plane;internal readonly Quaternion Rotation;
 internal Pnt Center;internal Spiral? Draft;
 public PointPress(ViewportController view, Pln plane, Quaternion rotation)
 {View = view; Plane = plane; Rotation = rotation;}
 }

 /// <summary>创建交互工具。</summary>
 public CreateSpiralTool() { }
 internal CreateSpiralTool(System.Func<SpiralCreationDialog, bool?> present) => _Present = present;

 public override bool OnEntitySelectionChanging(System.Collections.Generic.IEnumerable<InteractiveEntity> toSelect,
  System.Collections.Generic.IEnumerable<InteractiveEntity> toUnselect)
  => !_ShowingDraft && base.OnEntitySelectionChanging(toSelect, toUnselect);

 /// <summary>
 /// The finally block clears the flag even if showing the dialog throws.
 /// </summary>
 private bool? ShowDraft(SpiralCreationDialog dialog)
 {
  _ShowingDraft = true;
 try { return _Present == null ? dialog.ShowDialog() : _Present.Invoke(dialog); }
 finally { _ShowingDraft = false; }
 }

 protected override bool OnStart()
 {
  InteractiveContext? context = InteractiveContext.Current;
 WorkspaceController? workspaceController = WorkspaceController;
 TELVIBEX.Core.Topology.Model? owner = context?.Document;
 var selection = workspaceController?.Selection.SelectedEntities;
 // A null selection fails this test because null == 0 is false, so that case falls through to the
 // failure hint.
 if (selection?.Count == 0 && owner != null)
  return StartPointPlacement(context!, workspaceController!.Workspace, owner);
 Body? body = selection?.Count == 1 ? selection[0] as Body : null;
 if (body?.Shape == null || owner == null) return _Fail(Strings.Hint_SelectEllipseOrSpiral);
 Shape? originalShape = body.Shape;
 Pnt originalCenter = body.Position;
 Quaternion originalRotation = body.Rotation;
 Spiral? source = originalShape as Spiral;
 OutlineBounds bounds = default;
 // An existing spiral seeds the dialog directly; otherwise half the outline's width and height
 // become the radii and the box centre is moved into world space by the body transformation.
 // Bounds 0..10 by 0..4 give radii 5 and 2 and local centre (5, 2, 0). Neither case yields null.
 SpiralCreationDialog editorDialog = source != null ? new(source)
  : TryGetClosedOutlineBounds(originalShape, out bounds) ? new(bounds.Width / 2, bounds.Height / 2,
   new Pnt(bounds.CenterX, bounds.CenterY, 0).Transformed(body.GetTransformation()))
  : null!;
 if (editorDialog == null) return _Fail(Tr.T("Hud_SelectClosedOutlineOrSpiral"));
 Window? host = Application.Current?.MainWindow;
 // The main window becomes the owner only when it is visible and is not the dialog itself.
 if (!ReferenceEquals(host, editorDialog) && host?.IsVisible == true) editorDialog.Owner = host;
 // Records closing so the finally block closes the dialog only if it is still open.
 bool closed = false; editorDialog.Closed += (_, _) => closed = true;
 try
 {
  if (ShowDraft(editorDialog) != true || editorDialog.Result == null) return false;
  // The modal dialog lets the document change; if any captured object, the selection, or the
  // body's shape, position or rotation differs afterwards, nothing is applied.
  if (workspaceController!.IsDisposed || InteractiveContext.Current != context || context!.WorkspaceController != workspaceController ||
   context.Document != owner || workspaceController.Workspace.Model != owner || !owner.Contains(body) || owner.FindInstance(body.Guid) != body ||
   body.Shape != originalShape || workspaceController.Selection.SelectedEntities.Count != 1 ||
   !workspaceController.Selection.SelectedEntities.Contains(body) || !body.Position.Equals(originalCenter) ||
   !body.Rotation.Equals(originalRotation)) return false;
  if (source == null)
  {
   // The outline is measured again and must equal the seeded bounds, so the dialog values still
   // describe the body.
   if (!TryGetClosedOutlineBounds(originalShape, out OutlineBounds currentBounds) || !currentBounds.Equals(bounds)) return false;
   if (!editorDialog.Result.Make()) return _Fail(Tr.T("Spiral_InvalidGeometry"));
   if (!body.Position.Equals(editorDialog.ResultCenter)) body.Position = editorDialog.ResultCenter;
   // The body's shape is replaced by the built spiral, then it is renamed, committed as one undo
   // step and selected alone.
   body.CollapseShapeStack(editorDialog.Result, true);
   string name = Body.GetChineseDisplayName(editorDialog.Result.Name);
   body.Name = owner.AddNextNameSuffix(name);
   owner.UndoHandler.Commit();
   workspaceController.Selection.SelectEntity(body, SelectionManager.SelectionMode.Exclusive);
  }
  else
  {
   // Both prepared parts go into one ObjectEditTransaction, so spiral data and placement change
   // together.
   if (!editorDialog.MatchesSource(source)) return false;
   ObjectEditTransaction.Apply(owner, new PreparedObjectEditPart[]
   {
    source.PrepareSpiralDataEdit(owner, editorDialog.Result.CapturePreparedSpiralData()),
    body.PreparePlacementEdit(owner, source, editorDialog.ResultCenter, originalRotation)
   });
  }
  workspaceController.VisualObjects.Update(body);
  workspaceController.Invalidate(false, false);
  // Stop is deferred to the dispatcher and runs only if this tool is still the current one by
  // then.
  Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() =>
  {if (workspaceController.CurrentTool == this) Stop();}));
  return true;
 }
 finally { if (!closed) editorDialog.Close(); }
 }

 /// <summary>一个封闭 2D 外轮廓是否可以提取 Bounds 并创建为螺线体。</summary>
 /// <returns>若 body 原形状是螺线，或被展示为一个闭合的 2D 外轮廓，则返回 true；否则返回 false。</returns>
 public static bool CanCreateFrom(Body body) => body?.Shape is Spiral || (body?.Shape != null && IsClosedOutline(body.Shape));

 /// <summary>判断形状是否为闭合 2D 外轮廓。</summary>
 /// <returns>若形状是闭合 2D 外轮廓就返回 true；否则返回 false。</returns>
 public static bool IsClosedOutline(Shape shape)
 {
  if (shape == null) return false;
  // These primitive types count as closed without further checks; freehand and path curves report
  // it themselves.
  bool closed = shape is Ellipse || shape is Circle || shape is Rectangle || shape is Polygon;
  if (!closed && shape is FreehandCurve freehand) closed = freehand.IsClosed;
  if (!closed && shape is PathCurve path) closed = path.IsClosed();
  if (closed) return true;
  if (shape is IDisplay2DProvider display)
  {
   var polylines = display.GetDisplayPolylines();
   // A polyline is closed when it has at least 3 points and its ends lie within 1e-7; a provider
   // with no such polyline is never checked through its BRep.
   if (polylines != null) foreach (var polyline in polylines)
     if (polyline != null && polyline.Length >= 3 && polyline[0].Distance(polyline[^1]) < 1e-7)
      return true;
   return false;
  }
  // Otherwise any closed wire in the BRep makes the shape a closed outline.
  TopoDS_Shape? brep = shape.GetBRep();
  return brep != null && !brep.IsNull() && brep.Wires(true).Any(wire => wire != null && !wire.IsNull() && wire.Closed());
 }

 /// <summary>读取闭合 2D 外轮廓的规范化 XY 外接盒。</summary>
 /// <param name="shape">需要判断并读取规范化 2D 外接盒的形状。</param>
 /// <param name="bounds">输出闭合外轮廓的规范化 XY 外接盒。</param>
 /// <returns>若 shape 是闭合 2D 外轮廓，且 Bounds 与有限正尺寸均有效，则返回 true，并通过 bounds 输出 XY 外接盒；否则返回 false。</returns>
 public static bool TryGetClosedOutlineBounds(Shape shape, out OutlineBounds bounds)
 {
  bounds = default;
  if (shape == null || !IsClosedOutline(shape)) return false;
  double minX = 0, minY = 0, maxX = 0, maxY = 0;
  if (shape is IDisplay2DProvider display)
  {
   DisplayBounds2D result = display.GetDisplayBounds();
   if (!result.IsValid) return false;
   minX = result.XMin; minY = result.YMin; maxX = result.XMax; maxY = result.YMax;
  }
  else
  {
   Bnd_Box? box = shape.GetBRep()?.BoundingBox();
   if (box == null || box.IsVoid()) return false;
   // Only X and Y of the box are kept; Z is read and discarded.
   double minZ = 0, maxZ = 0; box.Get(ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ);
  }
  // Flat outlines are rejected, for example a closed shape with zero height, which would give a
  // zero radius.
  if (maxX - minX <= 1e-6 || maxY - minY <= 1e-6) return false;
  bounds = new(minX, minY, maxX, maxY);
  return true;
 }

 /// <summary>
 /// Shows the hint and returns false so callers can return the result directly.
 /// </summary>
 private bool _Fail(string hint) { SetHintMessage(hint); return false; }

 public override bool AllowEditorTools => _PointWorkspace != null;

 private bool StartPointPlacement(InteractiveContext context, TELVIBEX.Core.Workspace workspace, TELVIBEX.Core.Topology.Model owner)
 {
  _PointContext = context;
  _PointWorkspace = workspace;
  _PointOwner = owner;
  if (!PointOwnerIsCurrent()) return false;
  _PointSnap = new PrimitiveGridSnap(WorkspaceController, context, RefreshPointSnap);
  context.PropertyChanged += PointContextChanged;
  workspace.PropertyChanged += PointWorkspaceChanged;
  SetCursor(Cursors.SetPoint);
  SetHintMessage(TELVIBEX.Resources.Localization.Tr.T("Hud_SpiralPointCenter"));
  return true;
 }

 /// <summary>
 /// Point placement stays valid only while the captured context, workspace and document are still
 /// current and the controller is not disposed.
 /// </summary>
 private bool PointOwnerIsCurrent()
   => _PointWorkspace != null && !WorkspaceController!.IsDisposed && InteractiveContext.Current == _PointContext &&
     _PointContext.WorkspaceController == WorkspaceController && _PointContext.Workspace == _PointWorkspace &&
     WorkspaceController.Workspace == _PointWorkspace && _PointContext.Document == _PointOwner &&
     CoreContext.Current?.Document == _PointOwner && _PointWorkspace.Model == _PointOwner;

 /// <summary>
 /// Any context property change that breaks the captured ownership cancels the tool.
 /// </summary>
 private void PointContextChanged(object? sender, PropertyChangedEventArgs e)
 { if (IsActive && !PointOwnerIsCurrent()) Cancel(false); }

 private void PointWorkspaceChanged(object? sender, PropertyChangedEventArgs e)
 {
  // A new working plane invalidates the plane captured in PointPress, so the preview is dropped
  // and snapping restarts.
  if (e.PropertyName != "WorkingPlane") return;
  DropPointDraft();
  _PointSnap?.Reset();
 }

 private void RefreshPointSnap(ModifierKeys modifiers)
 {
  // Called by the snap helper; skipped while the button is down so the effective point stays at
  // the press centre.
  if (IsActive && PointOwnerIsCurrent() && !_ButtonDown &&
   _PointSnap!.TryRefresh(_PointWorkspace!.WorkingPlane, modifiers, out var point))
   _PointSnap.SetEffectivePoint(point);
 }

 public override bool OnMouseMove(MouseEventData? data)
 {
  if (!IsActive || !PointOwnerIsCurrent()) return base.OnMouseMove(data);
  if (!_ButtonDown && _PointSnap!.TryGetPoint(data, _PointWorkspace!.WorkingPlane, out var point))
   _PointSnap.SetEffectivePoint(point);
  return true;
 }

 public override bool OnMouseDown(MouseEventData? data)
 {
 if (!IsActive || !PointOwnerIsCurrent()) return base.OnMouseDown(data);
 if (_ButtonDown) return true;
 // Set before the view check so that even an ignored press is paired with a release that clears
 // it.
 _ButtonDown = true;
 ViewportController? view = data?.ViewportController;
 if (view == null || view.WorkspaceController != WorkspaceController) return true;
 var press = new PointPress(view, _PointWorkspace!.WorkingPlane, _PointWorkspace.GetWorkingPlaneRotation());
 _PointPress = press;
 // OwnsPress is re-checked after each following step, so a press that was replaced, or whose view
 // or plane changed, stops without leaving a preview.
 if (!_PointSnap!.TryGetPoint(data, press.Plane, out var center) || !OwnsPress(press)) return true;
 SpiralDefaults defaults = SpiralDefaults.Load(_PointContext!);
 if (!OwnsPress(press)) return true;
 Spiral spiral = defaults.CreateForPoint();
 TopoDS_Shape? brep = spiral.GetBRep();
 if (!OwnsPress(press) || brep == null || brep.IsNull() || spiral.HasErrors) return true;
 press.Center = center; press.Draft = spiral;
 _PointSnap.SetEffectivePoint(center);
 if (!OwnsPress(press)) return true;
 _PointPreview = new AIS_Shape(brep);
 // The preview is placed with the working-plane rotation captured at press and translated to the
 // snapped centre.
 _PointPreview.SetLocalTransformation(new Trsf(press.Rotation, center.ToVec()));
 PenConfig? pen = _PointOwner!.Pens.GetPen(_PointOwner.Pens.CurrentIndex);
 if (pen != null)
 {
  // Alpha is ignored; 0xFF336699 gives red 0x33/255 = 0.2, green 0.4 and blue 0.6.
  uint argb = pen.ColorArgb;
  _PointPreview.SetColor(TELVIBEX.Core.ColorExtensions.ToQuantityColor(new TELVIBEX.Common.Color(
   ((argb >> 16) & 0xFF) / 255f, ((argb >> 8) & 0xFF) / 255f, (argb & 0xFF) / 255f)));
 }
 WorkspaceController.AisContext.Display(_PointPreview, 0, -1, false);
 WorkspaceController.Invalidate(false, false);
 return true;
 }

 public override bool OnMouseUp(MouseEventData? data)
 {
 if (!IsActive || !PointOwnerIsCurrent()) return base.OnMouseUp(data);
 PointPress? press = _PointPress;
 Spiral? draft = press?.Draft;
 // Creation goes ahead only if a draft exists, the press is still owned and the release comes from
 // the same viewport.
 bool toolChanged = draft != null && OwnsPress(press!) && data?.ViewportController == press.View;
 _ButtonDown = false;
 // The preview and press are always cleared on release, whether or not a body is then created.
 DropPointDraft();
 if (!toolChanged || !PointViewIsCurrent(press!)) return true;
 TELVIBEX.Core.Topology.Model document = _PointOwner!;
 // Pending changes are committed as their own step before the new body is added and committed.
 if (document.UndoHandler.CreatePendingCheckpoint() > 0) document.UndoHandler.Commit();
 if (!PointViewIsCurrent(press!)) return true;
 draft!.PenIndex = document.Pens.CurrentIndex;
 Body shape = Body.Create(draft);
 shape.Position = press.Center;
 shape.Rotation = press.Rotation;
 document.Add(shape, true);
 document.UndoHandler.Commit();
 // The new body is selected only if the document and workspace are still the captured ones after
 // the commit.
 if (PointOwnerIsCurrent())
 {
  WorkspaceController.Selection.SelectEntity(shape, SelectionManager.SelectionMode.Exclusive);
  WorkspaceController.Invalidate(false, false);
 }
 return true;
 }

 public override bool OnViewportRightClick(ViewportController viewportController)
 { if (_PointWorkspace != null) return Cancel(false); return base.OnViewportRightClick(viewportController); }

 public override bool OnKeyPressed(Key key, ModifierKeys modifierKeys)
 { if (_PointWorkspace != null && key == Key.Escape) return Cancel(false); return base.OnKeyPressed(key, modifierKeys); }

 /// <summary>
 /// A press is owned only while the button is down, it is still the current press, and its view and
 /// plane remain valid.
 /// </summary>
 private bool OwnsPress(PointPress press)
   => _ButtonDown && ReferenceEquals(_PointPress, press) && PointViewIsCurrent(press);

 private bool PointViewIsCurrent(PointPress press)
   => IsActive && PointOwnerIsCurrent() && press.View.WorkspaceController == WorkspaceController &&
     press.View.HasRenderWindow && _PointWorkspace!.WorkingPlane.Equals(press.Plane);

 /// <summary>
 /// Clears the press and the preview; the preview is disposed in the finally block even if removing
 /// it from the AIS context throws.
 /// </summary>
 private void DropPointDraft()
 {
  _PointPress = null;
  AIS_Shape? preview = _PointPreview;
  _PointPreview = null;
  if (preview == null) return;
  try
  {
   AIS_InteractiveContext? context = WorkspaceController?.AisContext;
   if (context != null && !context.IsDisposed()) context.Remove(preview, false);
  }
  finally { preview.Dispose(); }
  if (WorkspaceController?.IsDisposed == false) WorkspaceController.Invalidate(false, false);
 }

 /// <summary>
 /// Unsubscribes, disposes the snap helper and resets all point state, so AllowEditorTools reports
 /// false afterwards.
 /// </summary>
 protected override void Cleanup()
 {
  if (_PointContext != null) _PointContext.PropertyChanged -= PointContextChanged;
  if (_PointWorkspace != null) _PointWorkspace.PropertyChanged -= PointWorkspaceChanged;
  _PointSnap?.Dispose(); _PointSnap = null; DropPointDraft();
  _ButtonDown = false; _PointContext = null; _PointWorkspace = null; _PointOwner = null;
  base.Cleanup();
 }
}
