/*
 * Keeps one process-wide rotary clipping session and clips marking output to the machine's band.
 * Update captures the current context, document, workspace and computed area in an immutable State
 * record. It also subscribes to context, document, shape, selection, body and group events. Those
 * handlers bump a revision counter and raise Changed, while Clear unhooks them and acts only for
 * the owner that set the state. The clip helpers compute the band from the workspace limit
 * rectangle on every call, not from the session state. They convert shapes to laser tracks, clip
 * them, report removals back into the session and rebuild shapes from the strokes that survive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using TELVIBEX.Core;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis;

/// <summary>
/// Session-level rotary work area: holds the band the dialog set up for the
/// open document and clips marking tracks, shapes and text segments to it.
/// Only the owner that set the band may clear it.
/// </summary>
public static class RotaryWorkAreaSession
{
   /// <summary>
   /// Raised through NotifyChanged, so it fires on the application dispatcher thread when one
   /// exists and the caller is on another thread.
   /// </summary>
   public static event Action? Changed;

   /// <summary>
   /// Replaced as a whole by Update and set to null by Clear; readers copy it into a local first so
   /// one read sees a single consistent state.
   /// </summary>
   private static State? _state;
   /// <summary>
   /// Latched true by ReportRemovedParts and reset by every source change and by Clear, so it
   /// reflects only removals since the last source change.
   /// </summary>
   private static bool _removedParts;
   /// <summary>
   /// Read and incremented only through Interlocked, so any thread can compare revisions to detect
   /// stale clipping.
   /// </summary>
   private static long _revision;

   /// <summary>
   /// SourceBodies is compared with Equals in Update, so passing a new delegate instance on each
   /// call counts as a change.
   /// </summary>
   private sealed record State(
      object Owner,
      Model Document,
      InteractiveContext Context,
      WorkspaceController Workspace,
      RotaryWorkArea Area,
      bool SelectedOnly,
      bool IncludeDocumentArtwork,
      Func<IEnumerable<Body>>? SourceBodies);

   /// <summary>Incremented every time the clipping source or area changes.</summary>
   public static long Revision => Interlocked.Read(ref _revision);

   /// <summary>
   /// The session's current area, once the dialog has set one.
   /// <c>null</c> while no session is active.
   /// </summary>
   public static RotaryWorkArea? CurrentArea => _state?.Area;

   public static Model? Document => _state?.Document;

   public static bool HasRemovedParts => _removedParts;
   public static bool SelectedOnly => _state?.SelectedOnly ?? false;
   public static bool IncludeDocumentArtwork => _state?.IncludeDocumentArtwork ?? false;
   /// <summary>
   /// Invokes the delegate on every read, so each access enumerates the source afresh.
   /// </summary>
   public static IEnumerable<Body>? SourceBodies => _state?.SourceBodies?.Invoke();
   public static bool IsFor(Model? document) => _state != null && ReferenceEquals(_state.Document, document);

   /// <summary>What the dialog's red notice line should say.</summary>
   public static string Notice
   {
      get
      {
         State? s = _state;
         // Empty when no session is active; the removed-parts line is appended only while the
         // latch is set.
         return s == null
            ? ""
            : AxisSettingsText.F("RotaryWorkAreaRange",
                  s.Area.MinX, s.Area.MaxX, s.Area.MinY, s.Area.MaxY)
               + (_removedParts ? "\n" + AxisSettingsText.T("RotaryWorkAreaRemovedParts") : "");
      }
   }

   /// <summary>Compute the live band from the workspace's limit rectangle.</summary>
   public static RotaryWorkArea? GetWorkArea(double diameterMm,
                                             bool circumferenceAlongY = false)
   {
      // Reads InteractiveContext.Current rather than the session, so the band is available even
      // with no session; it is null when there is no workspace.
      WorkspaceController? wc = InteractiveContext.Current?.WorkspaceController;
      if (wc?.Workspace == null)
         return null;
      Workspace w = wc.Workspace;
      return RotaryWorkArea.Create(
         w.LimitRectOriginX, w.LimitRectOriginY,
         w.LimitRectWidth, w.LimitRectHeight,
         diameterMm, circumferenceAlongY);
   }

   /// <summary>
   /// Dialog only: put the machine's band on the virtual rotary axle and tell
   /// every player.
   /// </summary>
   public static void Update(object owner,
                             double diameterMm,
                             bool circumferenceAlongY = false,
                             bool selectedOnly = false,
                             bool includeDocumentArtwork = true,
                             Func<IEnumerable<Body>>? sourceBodies = null)
   {
      ArgumentNullException.ThrowIfNull(owner);
      InteractiveContext? context = InteractiveContext.Current;
      WorkspaceController? workspace = context?.WorkspaceController;
      Model? document = context?.Document;
      // With no document or workspace, the caller's session is ended rather than left pointing at
      // stale objects; Clear does nothing if another owner holds it.
      if (document == null || workspace == null)
      {
         Clear(owner);
         return;
      }

      RotaryWorkArea? area = GetWorkArea(diameterMm, circumferenceAlongY);
      // An unusable band throws a localized error and leaves the previous state untouched.
      if (area is not RotaryWorkArea readyArea)
         throw new InvalidOperationException(AxisSettingsText.T("RotaryWorkAreaInvalid"));
      State? current = _state;
      // All four references must match; a different owner, document, context or controller starts
      // a fresh set of subscriptions.
      bool sameSession = current != null &&
                         ReferenceEquals(current.Owner, owner) &&
                         ReferenceEquals(current.Document, document) &&
                         ReferenceEquals(current.Context, context) &&
                         ReferenceEquals(current.Workspace, workspace);
      // Nothing differs, so the revision is not bumped and Changed is not raised.
      if (sameSession && current!.Area == readyArea &&
          current.SelectedOnly == selectedOnly &&
          current.IncludeDocumentArtwork == includeDocumentArtwork &&
          Equals(current.SourceBodies, sourceBodies))
         return;
      if (!sameSession)
      {
         // The previous session is cleared before new handlers are attached, so handlers are never
         // doubled; Clear also raises Changed, so a takeover notifies twice.
         if (current != null)
            Clear(current.Owner);
         context!.PropertyChanged += ContextChanged;
         document!.CollectionChanged += DocumentChanged;
         Shape.ShapeChanged += ShapeChanged;
         if (workspace!.Selection != null)
            workspace.Selection.SelectionChanged += SelectionChanged;
      }
      // State is assigned before ObserveBodies, which reads the document from _state.
      _state = new State(owner, document!, context!, workspace!, readyArea, selectedOnly, includeDocumentArtwork, sourceBodies);
      ObserveBodies();
      SourceChanged();
   }

   /// <summary>Dialog only: end the session held by <paramref name="owner"/>.</summary>
   public static void Clear(object owner)
   {
      State? s = _state;
      // A non-owner's Clear call is ignored, so one dialog cannot end another's session.
      if (s == null || !ReferenceEquals(s.Owner, owner))
         return;
      // State is dropped before unhooking, so any handler that still runs sees no session.
      _state = null;
      s.Context.PropertyChanged -= ContextChanged;
      s.Document.CollectionChanged -= DocumentChanged;
      Shape.ShapeChanged -= ShapeChanged;
      if (s.Workspace.Selection != null)
         s.Workspace.Selection.SelectionChanged -= SelectionChanged;
      // The body and group sets are shared statics, so they are emptied here for the next session
      // to start from nothing.
      foreach (Body body in ObservedBodies)
         body.PropertyChanged -= BodyChanged;
      ObservedBodies.Clear();
      foreach (Group2D group in ObservedGroups)
         group.PropertyChanged -= GroupSelectionChanged;
      ObservedGroups.Clear();
      _removedParts = false;
      Interlocked.Increment(ref _revision);
      NotifyChanged();
   }

   private static void ContextChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
   {
      State? s = _state;
      // Fires on any property change and ends the session once the context no longer points at the
      // captured document or workspace controller.
      if (s != null && (!ReferenceEquals(s.Context.Document, s.Document) || !ReferenceEquals(s.Context.WorkspaceController, s.Workspace)))
         Clear(s.Owner);
   }

   private static void DocumentChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
   {
      // A collection change can add or remove bodies and groups, so subscriptions are
      // resynchronised before signalling.
      ObserveBodies();
      SourceChanged();
   }

   /// <summary>
   /// These sets hold exactly the objects that currently carry this class's handlers.
   /// </summary>
   private static readonly HashSet<Body> ObservedBodies = new();
   private static readonly HashSet<Group2D> ObservedGroups = new();

   private static void ObserveBodies()
   {
      if (_state == null)
         return;
      // The sets are diffed: objects that are gone are unsubscribed and new ones are subscribed.
      // ToArray avoids removing from the set while it is being enumerated, and HashSet.Add
      // returning false prevents a second subscription.
      HashSet<Body> current = _state.Document.OfType<Body>().ToHashSet();
      foreach (Body body in ObservedBodies.Where(b => !current.Contains(b)).ToArray())
      {
         body.PropertyChanged -= BodyChanged;
         ObservedBodies.Remove(body);
      }
      foreach (Body body in current)
         if (ObservedBodies.Add(body))
            body.PropertyChanged += BodyChanged;
      // Groups are collected from all shape instances in the document, not only from top-level
      // bodies.
      HashSet<Group2D> groups = _state.Document.FindInstances<Shape>().OfType<Group2D>().ToHashSet();
      foreach (Group2D group in ObservedGroups.Where(group => !groups.Contains(group)).ToArray())
      {
         group.PropertyChanged -= GroupSelectionChanged;
         ObservedGroups.Remove(group);
      }
      foreach (Group2D group in groups)
         if (ObservedGroups.Add(group))
            group.PropertyChanged += GroupSelectionChanged;
   }

   private static void SelectionChanged(SelectionManager selection)
   {
      // Selection matters only when clipping is limited to selected artwork.
      if (_state?.SelectedOnly == true)
         SourceChanged();
   }

   private static void GroupSelectionChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
   {
      // Within a group, only a change of the selected child index affects selected-only clipping.
      if (_state?.SelectedOnly == true && e.PropertyName == nameof(Group2D.SelectedChildIndex))
         SourceChanged();
   }

   private static void BodyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
   {
      // Runtime notifications and changes to selection or explorer visibility are ignored; any
      // other body property change counts as a source change.
      if (Shape.IsRuntimeChangeNotification ||
          e.PropertyName == "IsSelected" ||
          e.PropertyName == "IsVisibleInDocumentExplorer")
         return;
      SourceChanged();
   }

   private static void ShapeChanged(Shape? shape)
   {
      // Filters to shapes whose owner document compares equal with == to the session's document.
      if (!Shape.IsRuntimeChangeNotification && shape != null && shape.OwnerDocument == _state?.Document)
         SourceChanged();
   }

   /// <summary>
   /// Any source change invalidates the removed-parts notice, because it may no longer hold for the
   /// new artwork.
   /// </summary>
   private static void SourceChanged()
   {
      _removedParts = false;
      Interlocked.Increment(ref _revision);
      NotifyChanged();
   }

   public static void GeneratedArtworkChanged()
   {
      // Acts only while a session exists with document artwork excluded; with no session the
      // comparison is false.
      if (_state?.IncludeDocumentArtwork == false)
         SourceChanged();
   }

   /// <summary>Preview players only: note that clipping removed parts of the artwork.</summary>
   public static void ReportRemovedParts(bool removed)
   {
      // Notifies only on the false-to-true transition and only with a session, so repeated reports
      // from each clip call cost nothing.
      if (!removed || _state == null || _removedParts)
         return;
      _removedParts = true;
      NotifyChanged();
   }

   private static void NotifyChanged()
   {
      Dispatcher? dispatcher = System.Windows.Application.Current?.Dispatcher;
      // BeginInvoke queues the event asynchronously; with no application dispatcher, handlers run
      // on the calling thread.
      if (dispatcher != null && !dispatcher.CheckAccess())
         dispatcher.BeginInvoke(() => Changed?.Invoke());
      else
         Changed?.Invoke();
   }

   /// <summary>Clip a world-space stroke set to the live band.</summary>
   public static List<LaserTrack> ClipWorldTracks(IEnumerable<LaserTrack>? tracks,
                                                  double diameterMm,
                                                  bool circumferenceAlongY = false)
   {
      RotaryWorkArea? area = GetWorkArea(diameterMm, circumferenceAlongY);
      // With no band the tracks come back as deep copies, or as an empty list for null input.
      if (area == null)
         return tracks?.Select(t => t.DeepClone()).ToList() ?? new List<LaserTrack>();
      List<LaserTrack> clipped = area.Value.ClipTracks(tracks, out bool removed);
      ReportRemovedParts(removed);
      return clipped;
   }

   /// <summary>
   /// Uses the default circumference axis, not the Y orientation.
   /// </summary>
   public static IReadOnlyList<RotAngleMarkItem> ClipWorldItems(
      IEnumerable<RotAngleMarkItem>? items, double diameterMm) => ClipWorldItems(items, GetWorkArea(diameterMm));
   internal static IReadOnlyList<RotAngleMarkItem> ClipWorldItems(
      IEnumerable<RotAngleMarkItem>? items, RotaryWorkArea? area)
   {
      List<RotAngleMarkItem> kept = new();
      // Angles of items that are clipped away are carried into the next kept item. For example,
      // angles 10, 20 and 30 with the second removed yield kept angles 10 and 50. Angles of
      // trailing removed items are dropped.
      double claim = 0;
      foreach (RotAngleMarkItem? item in items ?? Array.Empty<RotAngleMarkItem>())
      {
         if (item == null)
            continue;
         claim += item.AngleDegrees;
         bool removed = false;
         // Without a band the tracks are deep-cloned and removed stays false.
         List<LaserTrack> clipped = area is RotaryWorkArea readyArea
            ? readyArea.ClipTracks(item.Tracks, out removed)
            : item.Tracks.Select(track => track.DeepClone()).ToList();
         ReportRemovedParts(removed);
         // An item survives only if some track has points and is neither an input-wait nor an
         // output-write track.
         if (!clipped.Any(t => !t.IsInputWait && !t.IsOutputWrite && t.Points?.Count > 0))
            continue;
         kept.Add(new RotAngleMarkItem
         {
            Source = item.Source,
            SourceShape = item.SourceShape,
            PenIndex = item.PenIndex,
            Shape = item.Shape,
            Tracks = clipped,
            Name = item.Name,
            AngleDegrees = claim,
         });
         claim = 0;
      }
      return kept;
   }

   public static IReadOnlyList<RotaryTextSplitter.TextSegment> ClipPreparedSegments(
      IReadOnlyList<RotaryTextSplitter.TextSegment> original, double diameterMm, Trsf sourceToOriented)
   {
      RotaryWorkArea? area = GetWorkArea(diameterMm);
      // Without a band the original list instance is returned as is.
      return area == null ? original : ClipPreparedSegments(original, area.Value, sourceToOriented);
   }

   internal static IReadOnlyList<RotaryTextSplitter.TextSegment> ClipPreparedSegments(
      IReadOnlyList<RotaryTextSplitter.TextSegment> original, RotaryWorkArea area, Trsf sourceToOriented)
   {
      List<RotaryTextSplitter.TextSegment> result = new();
      foreach (RotaryTextSplitter.TextSegment segment in original ?? Array.Empty<RotaryTextSplitter.TextSegment>())
      {
         if (segment == null)
            continue;
         // Segment points are mapped through the inverse of the combined transform for clipping
         // against the band, then mapped back with the same transform.
         Trsf replay = segment.SourceToSegment.Multiplied(sourceToOriented);
         Trsf inverse = replay.Inverted();
         List<LaserTrack> tracks = ShapeStrokes(segment.Shape);
         foreach (LaserTrack track in tracks)
            for (int i = 0; i < track.Points.Count; i++)
               track.Points[i] = track.Points[i].Transformed(inverse);
         List<LaserTrack> clipped = area.ClipTracks(tracks, out bool removed);
         ReportRemovedParts(removed);
         foreach (LaserTrack track in clipped)
            for (int i = 0; i < track.Points.Count; i++)
               track.Points[i] = track.Points[i].Transformed(replay);
         bool hasExposure = clipped.Any(t => !t.IsInputWait && !t.IsOutputWrite && t.Points?.Count > 0);
         // The shape is rebuilt only when clipping removed something. If nothing is left, an empty
         // compound stands in, so Shape is never null.
         TopoDS_Shape? shape = removed ? StrokesToShape(clipped) : segment.Shape;
         if (shape == null)
         {
            BRep_Builder builder = new();
            TopoDS_Compound empty = new();
            builder.MakeCompound(empty);
            shape = empty;
         }
         result.Add(new RotaryTextSplitter.TextSegment
         {
            Shape = shape,
            HasExposure = hasExposure,
            SourceToSegment = segment.SourceToSegment,
            Fragments = segment.Fragments,
            FlattenStrokeZ = segment.FlattenStrokeZ,
            WidthMm = segment.WidthMm,
            CenterXMm = segment.CenterXMm,
            XMin = segment.XMin,
            XMax = segment.XMax,
            WindowMin = segment.WindowMin,
            WindowMax = segment.WindowMax,
            ClipMin = segment.ClipMin,
            ClipMax = segment.ClipMax,
         });
      }
      // If no segment keeps exposure, an empty array is returned instead of segments with nothing
      // to mark.
      return result.Any(s => s.HasExposure) ? result : Array.Empty<RotaryTextSplitter.TextSegment>();
   }

   internal static List<LaserTrack> ShapeStrokes(TopoDS_Shape shape)
   {
      if (shape == null || shape.IsNull())
         return new List<LaserTrack>();
      SketchConverter converter = new();
      // Edges become tracks, and vertex tracks are appended only when the shape contains at least
      // one edge.
      List<LaserTrack> tracks = converter.ConvertShapeToTracks(shape, Trsf.Identity);
      using (TopExp_Explorer edges = new(shape, TopAbs_ShapeEnum.TopAbs_EDGE, TopAbs_ShapeEnum.TopAbs_SHAPE))
         if (edges.More())
            tracks.AddRange(converter.ConvertVerticesToTracks(shape, Trsf.Identity));
      return tracks;
   }

   internal static bool HasMarkingGeometry(Body? body) =>
      body?.Shape != null && ObjectMarkingParticipation.HasParticipatingArtwork(body.Shape);

   internal static TopoDS_Shape? MarkingShape(Body? body, TopoDS_Shape? worldShape)
   {
      // Null when the body has no participating artwork; a null or empty world shape is passed
      // through.
      if (!HasMarkingGeometry(body))
         return null;
      if (worldShape == null || worldShape.IsNull())
         return worldShape;
      SketchConverter converter = new();
      if (SketchConverter.IsPointCloudBody(body, worldShape))
         return StrokesToShape(converter.ConvertVerticesToTracks(worldShape, Trsf.Identity));
      // Group bodies and shapes that need leaf conversion are rebuilt from the body's own tracks;
      // other bodies keep the world shape.
      return body!.Shape is Group2D || ObjectProcessSnapshot.RequiresLeafConversion(body.Shape)
            ? StrokesToShape(converter.ConvertBodyToTracks(body))
            : worldShape;
   }

   /// <summary>
   /// Clip an already-world artwork shape to the live scan field. Returns the
   /// input unchanged when nothing has to be removed, and <c>null</c> when the
   /// shape has no extent or nothing of it is left inside the band.
   /// </summary>
   public static TopoDS_Shape? ClipWorldShape(TopoDS_Shape? shape,
                                              double diameterMm,
                                              bool circumferenceAlongY = false)
   {
      RotaryWorkArea? area = GetWorkArea(diameterMm, circumferenceAlongY);
      if (area == null || shape == null || shape.IsNull())
         return shape;
      using Bnd_Box bounds = new();
      BRepBndLib.Add(shape!, bounds);
      // A shape with a void bounding box has no extent and yields null.
      if (bounds.IsVoid())
         return null;
      double x0 = 0, y0 = 0, z0 = 0, x1 = 0, y1 = 0, z1 = 0;
      bounds.Get(ref x0, ref y0, ref z0, ref x1, ref y1, ref z1);
      // Quick accept: when both bounding-box corners lie in the band, the shape is returned
      // without stroke conversion.
      if (area.Value.Contains(x0, y0) && area.Value.Contains(x1, y1))
         return shape;
      List<LaserTrack> tracks = ShapeStrokes(shape!);
      List<LaserTrack> clipped = area.Value.ClipTracks(tracks, out bool removed);
      ReportRemovedParts(removed);
      // If clipping removed nothing, the original shape is kept.
      if (!removed)
         return shape;
      return StrokesToShape(clipped);
   }

   internal static TopoDS_Shape? StrokesToShape(IReadOnlyList<LaserTrack>? tracks)
   {
      // Point-cloud, dot-mode and single-point tracks become vertices; other tracks become edges
      // between consecutive points, plus a closing edge when IsClosed is set.
      if (tracks == null || tracks.Count == 0)
         return null;
      BRep_Builder builder = new();
      TopoDS_Compound compound = new();
      builder.MakeCompound(compound);
      // This is an x86 preview/export assembly; make a tiny non-standard density
      // fail clearly instead of building millions of faces and exhausting memory.
      int count = 0;
      void Add()
      {
         // Vertices and edges share one budget, so the 200001st element throws.
         if (++count > 200000)
            throw new InvalidOperationException("Rotary clipped geometry exceeds the x86 element budget.");
      }
      void Segment(in Pnt a, in Pnt b)
      {
         // Near-zero-length edges are skipped and not counted, so a set of degenerate tracks can
         // give count 0 and a null result.
         if (a.Distance(b) <= 1e-9)
            return;
         Add();
         using BRepBuilderAPI_MakeEdge edge = new(a, b);
         builder.Add(compound, edge.Edge());
      }
      foreach (LaserTrack track in tracks)
      {
         if (track?.Points == null || track.Points.Count == 0)
            continue;
         if (track.IsPointCloud || track.IsDotMode || track.Points.Count == 1)
         {
            foreach (Pnt point in track.Points)
            {
               Add();
               using BRepBuilderAPI_MakeVertex vertex = new(point);
               builder.Add(compound, vertex.Vertex());
            }
            continue;
         }
         for (int i = 1; i < track.Points.Count; i++)
            Segment(track.Points[i - 1], track.Points[i]);
         if (track.IsClosed)
            Segment(track.Points[^1], track.Points[0]);
      }
      return count == 0 ? null : compound;
   }
}
