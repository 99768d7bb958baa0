/*
 * Adds new 3D bodies and binds flat path artwork to a 3D target body, either as a direct surface
 * projection or through a texture-style mapping, which may be a coat layout. Surface assignment
 * checks eligibility twice, derives axis-aligned bounds to centre the artwork on the target,
 * builds one CustomBackingModel binding per source, and applies them. With a mapping, the bindings
 * go through a single ObjectEditTransaction. Without one, the shapes are changed directly under an
 * undo checkpoint and restored on any failure. Z alignment follows the same prepare-then-apply
 * pattern. Every bounds tuple stores the minimum X and Y and then the maximum X and Y, not a width
 * and height.
 */
namespace TELVIBEX.Interaction {

  using System;
  using System.Collections.Generic;
  using System.Linq;
  using Common;
  using Core;
  using Core.Auxiliary;
  using Core.Shapes;
  using Core.Topology;
  using Interaction.Dialogs;
  using Interaction.Tools.Laser;
  using Occt;
  using Resources.Localization;

  /// <summary>
  /// 三维模型相关命令
  /// </summary>
  public static partial class ModelCommands {
    /// <summary>
    /// 创建三维模型
    /// </summary>
    private static void Create3DModel(Create3DModelDialog.ModelType modelType, string modelName)
    {
      // Stops before the dialog opens if a 3D model cannot be started now.
      if (!CanStartThreeDModel())
        return;

      var dlg = new Create3DModelDialog(modelType, modelName) {
        Owner = System.Windows.Application.Current?.MainWindow
      };
      if (!dlg.ShowDialog())
        return;

      Shape shape = dlg.CreateShape();
      if (shape is null)
        return;

      // Position and rotation are set before the body is added, so it enters the document already
      // placed. The undo commit and unsaved mark happen inside the same processing scope.
      using (new ProcessingScope(null, $"Create {modelName}")) {
        Body body = Body.Create(shape);
        body.Position = dlg.CreateBodyPosition();
        body.Rotation = dlg.CreateBodyRotation();

        InteractiveContext.Current.Document?.Add(body);
        InteractiveContext.Current.WorkspaceController?.Invalidate(false);

        InteractiveContext.Current.UndoHandler?.Commit();
        InteractiveContext.Current.Document?.MarkAsUnsaved();
      }
    }

    /// <summary>
    /// Returns true only when the document can receive a new surface-projection transaction now.
    /// </summary>
    public static bool CanAssignSurfaceProjection(Model document, Body target, IReadOnlyList<Body> sources)
    {
      var context = InteractiveContext.Current;
      // Returns false for a null or non-current document, a busy tool, an active laser launch
      // gate, a target that is not a model body or not in the document, and a null or empty source
      // list.
      if (document is null || !ReferenceEquals(document, context?.Document) || context?.WorkspaceController is null ||
          context.WorkspaceController.CurrentTool is not null || !CommandHelper.CanEditObject() ||
          LaserOperationLaunchGate.IsHeld || !IsSurfaceProjectionTarget(target) ||
          !document.Contains(target) || sources is null || sources.Count == 0)
        return false;

      // Each source must be separate from the target, must be engravable path artwork, and must be
      // in the document; one failing source rejects the whole request.
      foreach (var source in sources) {
        if (ReferenceEquals(source, target) || !IsSurfaceProjectionArtwork(source) || !document.Contains(source))
          return false;
      }

      return true;
    }

    /// <summary>
    /// Assigns active and/or inactive palette artwork to a 3D body.
    /// </summary>
    public static int AssignSurfaceProjection(Model document, Body target, IReadOnlyList<Body> sources)
      => AssignSurfaceProjection(document, target, sources, null, true);

    /// <summary>Assign artwork with explicit texture-mapping options.</summary>
    public static int AssignSurfaceProjection(Model document, Body target, IReadOnlyList<Body> sources,
        SurfaceMappingOptions mapping, bool centerArtwork, SurfaceCoatLayout coatLayout = null) {
      // The coat workspace is opened only in coat mode; both scopes are disposed after the inner
      // call returns or throws.
      using var guard = SurfaceMemoryTrace.Begin(nameof(AssignSurfaceProjection), $"mode={mapping?.Mode};sources={sources?.Count}");
      using var coatWorkspace = mapping?.Mode == SurfaceMappingMode.Coat ? SurfaceCoatWorkspace.Begin() : null;
      try {
        return AssignSurfaceProjectionWithMemoryTrace(document, target, sources, mapping, centerArtwork, coatLayout);
      } catch (Exception exception) {
        // Failures are recorded in the memory trace and then rethrown with `throw;`, which keeps
        // the original stack.
        SurfaceMemoryTrace.Failure("assign.failed", exception);
        throw;
      }
    }

    private static int AssignSurfaceProjectionWithMemoryTrace(Model document, Body target, IReadOnlyList<Body> sources,
        SurfaceMappingOptions mapping, bool centerArtwork, SurfaceCoatLayout coatLayout) {
      // Validation runs first, so even a None mapping must be valid. After that, None is treated
      // exactly like a null mapping, which selects direct projection.
      mapping?.Validate();
      if (mapping?.Mode == SurfaceMappingMode.None)
        mapping = null;

      if (!CanAssignSurfaceProjection(document, target, sources))
        throw new InvalidOperationException(Tr.T("ThreeDWorkflow_ProjectUnavailable"));
      // The target's mesh budget is checked before any bounds or bindings are computed.
      SurfaceMeshMemoryBudget.EnsureForTarget(target);

      // Duplicate sources are collapsed here, so each body is moved and bound once, even though
      // the first eligibility check saw the raw list.
      var artwork = sources.Distinct().ToArray();
      bool coat = mapping?.Mode == SurfaceMappingMode.Coat;
      SurfaceCoatLayout preparedCoat = null;
      if (coat) {
        coatLayout?.Validate();
        // An explicit layout is cloned first. Otherwise the code reuses a clone of the first coat
        // layout that some source already binds to this same target.
        var existingLayout = coatLayout?.Clone()
          ?? artwork.Select(source => ((IEngravable)source.Shape).Engraving.Model3D as CustomBackingModel)
            .FirstOrDefault(binding => binding?.TargetBodyGuid == target.Guid &&
            binding.Mapping?.Mode == SurfaceMappingMode.Coat && binding.CoatLayout != null)?.CoatLayout.Clone();
        if (existingLayout is not null)
          preparedCoat = existingLayout;
      }

      // In coat mode, target-based centring applies only when a layout is reused. A newly built
      // coat layout is centred by CreateCentered further down instead.
      bool centerTarget = centerArtwork && (!coat || preparedCoat is not null);
      // Target bounds are also needed for a non-coat mapping when any source lacks a non-coat
      // binding to this target, because such sources take their layout origin from the target's
      // centre.
      bool existingLayoutCenter = centerTarget || mapping is not null && mapping.Mode != SurfaceMappingMode.Coat &&
        artwork.Any(source => ((IEngravable)source.Shape).Engraving.Model3D is not CustomBackingModel existing
          || existing.TargetBodyGuid != target.Guid || existing.Mapping is null
          || existing.Mapping.Mode == SurfaceMappingMode.Coat);
      (double X, double Y, double Width, double Height) targetBounds = default;
      if (existingLayoutCenter) {
        SurfaceMemoryTrace.Step("assign.target-bounds.begin");
        // Coat mode measures the transformed BRep with optimal coat bounds; the other modes use
        // the guaranteed box of the target shape.
        if (!(coat ? TryGetSurfaceCoatBounds(target.Shape.GetTransformedBRep(), out targetBounds)
          : TryGetSurfaceProjectionBounds(target.Shape, out targetBounds)))
          throw new InvalidOperationException(Tr.T("ModelCmd_ProjectBBoxFailed"));
        SurfaceMemoryTrace.Step("assign.target-bounds.ready");
      }

      double minX = double.PositiveInfinity, minY = double.PositiveInfinity, maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
      // Artwork bounds are gathered only when centring or building a new coat layout. Otherwise
      // the min/max stay infinite, and the centre becomes NaN but is never used, because dx and dy
      // stay 0.
      foreach (var source in centerTarget || coat && preparedCoat is null ? artwork : Array.Empty<Body>()) {
        if (!(coat ? TryGetSurfaceCoatArtworkBounds(source, out var bounds)
          : mapping is null ? TryGetSurfaceProjectionBounds(source.Shape, out bounds)
          : TryGetSurfaceArtworkBounds(source.Shape, out bounds)))
          throw new InvalidOperationException(Tr.T("ModelCmd_ProjectBBoxFailed"));
        minX = Math.Min(minX, bounds.X); minY = Math.Min(minY, bounds.Y);
        // The Width and Height slots hold maximum X and Y, so these are plain running maxima.
        maxX = Math.Max(maxX, bounds.Width); maxY = Math.Max(maxY, bounds.Height);
      }

      // Halving before adding keeps huge coordinates from overflowing. For example, artwork
      // spanning X 10 to 30 gives a centre of 20.
      double artworkCenterX = minX / 2 + maxX / 2;
      double artworkCenterY = minY / 2 + maxY / 2;
      // With a target spanning X 0 to 100 (centre 50) and the artwork centre at 20, dx is 30, so
      // every source shifts right by 30.
      double dx = centerTarget ? targetBounds.X / 2 + targetBounds.Width / 2 - artworkCenterX : 0;
      double dy = centerTarget ? targetBounds.Y / 2 + targetBounds.Height / 2 - artworkCenterY : 0;
      if (coat && preparedCoat is null) {
        var templateMesh = SurfaceCoatPreparation.Capture(target);
        // The template mesh is paired with the inverse of the target transformation, which maps
        // world coordinates into target space.
        var worldToTarget = target.GetTransformation().Inverted();
        if (centerArtwork) {
          // The union's extent (maxX - minX, maxY - minY) sizes the centred layout, and the
          // artwork is then moved so its centre sits on the layout's anchor.
          preparedCoat = SurfaceCoatPreparation.CreateCentered(templateMesh, worldToTarget, maxX - minX, maxY - minY, mapping);
          dx = preparedCoat.AnchorX - artworkCenterX;
          dy = preparedCoat.AnchorY - artworkCenterY;
        } else {
          // Without centring, the layout is anchored at the artwork's current centre and the
          // sources keep their positions.
          preparedCoat = SurfaceCoatPreparation.Create(templateMesh, worldToTarget, artworkCenterX, artworkCenterY);
        }
      }

      var positions = artwork.Select(source => new Pnt(
        source.Position.X + dx,
        source.Position.Y + dy,
        source.Position.Z)).ToArray();
      // A non-finite position here means a bounds or anchor result was not usable, so it is
      // reported as a bounds failure before any change.
      if (positions.Any(position => !double.IsFinite(position.X) || !double.IsFinite(position.Y) || !double.IsFinite(position.Z)))
        throw new InvalidOperationException(Tr.T("ModelCmd_ProjectBBoxFailed"));
      if (mapping is null) {
        // Only direct projection checks each source's mesh budget at its future placement.
        for (int i = 0; i < artwork.Length; ++i)
          SurfaceMeshMemoryBudget.EnsureForProjection(target, new Trsf(artwork[i].Rotation, positions[i].ToVec()));
      }

      // Builds one binding per source, in the same order as the artwork and positions arrays.
      var models = artwork.Select((source, index) => {
        var existing = ((IEngravable)source.Shape).Engraving.Model3D as CustomBackingModel;
        bool preserveBinding = existing?.TargetBodyGuid == target.Guid;
        var candidateMapping = mapping?.Clone();
        if (candidateMapping is not null) {
          // An existing binding to the same target keeps its layout origin when its coat or
          // non-coat kind matches this request. A non-coat mapping without such a match uses the
          // target's bounds centre. A coat mapping without a match keeps the origin from the
          // cloned options.
          if (preserveBinding && existing.Mapping is { } existingMapping && (existingMapping.Mode == SurfaceMappingMode.Coat) == coat) {
            candidateMapping.LayoutOriginX = existingMapping.LayoutOriginX;
            candidateMapping.LayoutOriginY = existingMapping.LayoutOriginY;
          } else if (!coat) {
            candidateMapping.LayoutOriginX = targetBounds.X / 2 + targetBounds.Width / 2;
            candidateMapping.LayoutOriginY = targetBounds.Y / 2 + targetBounds.Height / 2;
          }
        }

        // Each binding gets its own copy of the prepared coat layout, so editing one binding never
        // changes another.
        var binding = new CustomBackingModel { TargetBodyGuid = target.Guid, Mapping = candidateMapping, CoatLayout = preparedCoat?.Clone() };
        // Re-binding to the same target carries over the frame, Z placement, work height,
        // rotation, alignment and centre from the old binding.
        if (preserveBinding) {
          binding.LayoutFrame = existing.LayoutFrame?.Clone();
          binding.ZPlacement = existing.ZPlacement?.Clone();
          binding.WorkHeight = existing.WorkHeight;
          binding.Rotation = existing.Rotation;
          binding.ZAlignment = existing.ZAlignment;
          binding.UseZAlignment = existing.UseZAlignment;
          binding.CenterX = existing.CenterX;
          binding.CenterY = existing.CenterY;
        }
        if (existing?.ArchivedProjection is not null && source.Shape is PathCurve pathSource)
          pathSource.ResolveArchivedProjectionForReapplication(existing, binding, target, positions[index].Equals(source.Position));
        return binding;
      }).ToArray();
      // Eligibility is checked again against the deduplicated artwork right before the first
      // change to the document.
      if (!CanAssignSurfaceProjection(document, target, artwork))
        throw new InvalidOperationException(Tr.T("ThreeDWorkflow_ProjectUnavailable"));

      // With a mapping, placement and 3D edits for all sources are prepared as pairs and applied
      // together as one transaction, then the artwork becomes the exclusive selection.
      if (mapping is not null) {
        var prepared = new List<PreparedObjectEditPart>();
        for (int i = 0; i < artwork.Length; ++i) {
          var source = artwork[i];
          var engraving = ((IEngravable)source.Shape).Engraving;
          var model = models[i];
          prepared.Add(source.PreparePlacementEdit(document, source.Shape, positions[i], source.Rotation));
          prepared.Add(engraving.PrepareObjectThreeDEdit(document, source.Shape, true, model));
        }
        ObjectEditTransaction.Apply(document, prepared);
        var controller = InteractiveContext.Current.WorkspaceController;
        controller.Selection.SelectEntities(artwork, SelectionManager.SelectionMode.Exclusive);
        controller.Invalidate(false);
        return artwork.Length;
      }

      var context = InteractiveContext.Current;
      // Position, 3D flag and model are captured for each source, so a failure can put every
      // source back exactly.
      var before = artwork.Select(source => (source.Position, ((IEngravable)source.Shape).Engraving.Enable3D,
        ((IEngravable)source.Shape).Engraving.Model3D)).ToArray();
      var undoHandler = context.UndoHandler;
      // The pending checkpoint is 0 when there is no undo handler.
      int pendingCheckpoint = undoHandler?.CreatePendingCheckpoint() ?? 0;
      using (new ProcessingScope(null, "Project onto 3D body")) {
        try {
          // The first pass moves and binds every source, and only then does the second pass
          // rebuild and check them.
          for (int i = 0; i < artwork.Length; ++i) {
            var source = artwork[i];
            var engraving = ((IEngravable)source.Shape).Engraving;
            source.Position = positions[i];
            engraving.Enable3D = true;
            var model = models[i];
            engraving.Model3D = model;
            source.Shape.Invalidate();
          }
          foreach (var source in artwork) {
            var result = source.Shape.GetBRep();
            // A clipped projection throws a SurfaceMappingException. A null BRep or a shape with
            // errors throws an InvalidOperationException.
            if (((IEngravable)source.Shape).Engraving.Model3D is CustomBackingModel projectedModel && projectedModel.ProjectionWasClipped)
              throw new SurfaceMappingException(SurfaceMappingText.T("Outside"));
            if (result is null || source.Shape.HasErrors)
              throw new InvalidOperationException("图形与所选表面没有有效贴合，请调整位置、大小或贴图参数。");
          }
        } catch {
          // Any exception restores every source, not just the one that failed. Each restored shape
          // is invalidated and rebuilt, the undo checkpoint is rolled back, the view is redrawn,
          // and the exception is rethrown.
          for (int i = 0; i < artwork.Length; ++i) {
            var source = artwork[i];
            var engraving = ((IEngravable)source.Shape).Engraving;
            engraving.Enable3D = before[i].Enable3D;
            engraving.Model3D = before[i].Model3D;
            source.Position = before[i].Position;
            source.Shape.Invalidate();
            source.Shape.GetBRep();
          }
          undoHandler?.RollbackPendingTo(pendingCheckpoint);
          context.WorkspaceController.Invalidate(false);
          throw;
        }
        // The commit and unsaved mark are reached only when every source rebuilt successfully.
        undoHandler?.Commit();
        document.MarkAsUnsaved();
      }
      context.WorkspaceController.Selection.SelectEntities(artwork, SelectionManager.SelectionMode.Exclusive);
      context.WorkspaceController.Invalidate(false);
      return artwork.Length;
    }

    private static bool IsSurfaceProjectionTarget(Body body) => ThreeDWorkflowState.IsModelBody(body);
    /// <summary>
    /// Artwork must be a path shape whose engraving object exists.
    /// </summary>
    private static bool IsSurfaceProjectionArtwork(Body body) =>
      body?.Shape is IEngravable engravable && engravable.Engraving is not null && body.Shape.ShapeType == ShapeType.Path;

    private static bool TryGetSurfaceProjectionBounds(Shape shape, out (double X, double Y, double Width, double Height) bounds) {
      bounds = default;
      // Bounds come from the transformed BRep, so they are in world coordinates.
      var transformedShape = shape?.GetTransformedBRep();
      if (transformedShape is null || shape.HasErrors)
        return false;
      using var guaranteedBox = new Bnd_Box();
      BRepBndLib.Add(transformedShape, guaranteedBox);
      if (guaranteedBox.IsVoid())
        return false;
      double xMin = 0, yMin = 0, zMin = 0, xMax = 0, yMax = 0, zMax = 0;
      guaranteedBox.Get(ref xMin, ref yMin, ref zMin, ref xMax, ref yMax, ref zMax);
      bounds = (xMin, yMin, xMax, yMax);
      // Returns false when a coordinate is not finite or the box is inverted. The out values are
      // set even when the result is false.
      return double.IsFinite(xMin) && double.IsFinite(yMin) && double.IsFinite(xMax) && double.IsFinite(yMax) && xMin <= xMax && yMin <= yMax;
    }

    public static bool AlignSurfaceModelZ(Model document, Body target, IEnumerable<Body> sources,
        EngravingZAlign alignment, double height = 0) {
      // The target must belong to the given document.
      if (document is null || target is null || !ReferenceEquals(target.Model, document))
        throw new ArgumentException("贴图工件无效。");
      // Null entries, the target itself and duplicates are dropped; a null source list aligns only
      // the target.
      var bodies = sources?.Where(b => b is not null && !ReferenceEquals(b, target)).Distinct().ToArray() ?? Array.Empty<Body>();
      // The target's world Z shift is worked out once and applied to the target and, where
      // allowed, to each source.
      double delta = SurfaceMappingZPlacement.WorldZDelta(target, alignment, height);
      Trsf shift = Trsf.Identity;
      shift.SetTranslation(new Vec(0, 0, delta));
      // Z placement is captured against the shifted transformation, which is where the target will
      // sit after the edit, not where it sits now.
      var shifted = shift.Multiplied(target.GetTransformation());
      var prepared = new List<PreparedObjectEditPart>();
      // Shifts of 1e-9 or less are treated as no move, so no placement edit is prepared.
      if (Math.Abs(delta) > 1.0e-9)
        prepared.Add(target.PreparePlacementEdit(document, target.Shape,
          target.Position.Translated(new Vec(0, 0, delta)), target.Rotation));
      foreach (var body in bodies) {
        // Every source must already be bound to this target. One unbound source throws before
        // anything is applied, because all edits are applied together at the end.
        if (!ReferenceEquals(body.Model, document) || body.Shape is not IEngravable engravable ||
            engravable.Engraving is not { Model3D: CustomBackingModel current } || current.TargetBodyGuid != target.Guid)
          throw new ArgumentException("图案没有连接到该贴图工件。");

        var binding = (CustomBackingModel)current.Clone();
        binding.UseZAlignment = true;
        binding.ZAlignment = alignment;
        binding.WorkHeight = height;
        binding.ZPlacement = SurfaceMappingZPlacement.Capture(binding, target, shifted);
        // A source moves with the target only when the shift is non-zero and MoveArtwork allows it
        // for that binding; its binding is updated either way.
        if (Math.Abs(delta) > 1.0e-9 && SurfaceMappingZPlacement.MoveArtwork(binding, target))
          prepared.Add(body.PreparePlacementEdit(document, body.Shape,
            body.Position.Translated(new Vec(0, 0, delta)), body.Rotation));
        prepared.Add(engravable.Engraving.PrepareObjectThreeDEdit(document, body.Shape,
          engravable.Engraving.Enable3D, binding));
      }
      // The result of the single transaction that holds every prepared edit is returned.
      return ObjectEditTransaction.Apply(document, prepared);
    }

    private static bool TryGetSurfaceCoatArtworkBounds(Body source, out (double X, double Y, double Width, double Height) bounds) {
      // The source is measured on a clone inside a detached preview, so the real body and its
      // shape are not changed.
      using var detached = CoreContext.Current.MessageHandler.BeginDetachedGeometryPreview();
      var clone = (Body)ExistingGeometryClone.Create(source, out _);
      // Clearing the mapping means the clone is measured as flat artwork rather than as its
      // projected form.
      SurfaceCoatPreparation.ClearMappingForPlanarSource(clone.Shape);
      clone.Shape.Invalidate();
      var brep = clone.Shape.GetBRep();
      if (brep is null || clone.Shape.HasErrors) {
        bounds = default;
        return false;
      }
      // The clone's BRep is moved by the source's own transformation to get world bounds, and the
      // moved copy is disposed afterwards.
      var transformed = brep.Moved(new TopLoc_Location(source.GetTransformation()));
      try {
        return TryGetSurfaceCoatBounds(transformed, out bounds);
      } finally {
        transformed?.Dispose();
      }
    }

    private static bool TryGetSurfaceCoatBounds(TopoDS_Shape shape, out (double X, double Y, double Width, double Height) bounds) {
      bounds = default;
      if (shape is null || shape.IsNull())
        return false;
      using var box = new Bnd_Box();
      // The box is built with the optimal bounding method, and whether the shape is a mesh
      // projection target is passed in as well.
      BRepBndLib.AddOptimal(shape, box, ProjectionHelper.IsMeshProjectionTarget(shape), false);
      if (box.IsVoid())
        return false;
      var min = box.CornerMin();
      var max = box.CornerMax();
      bounds = (min.X, min.Y, max.X, max.Y);
      // Unlike the projection bounds, only finiteness is checked; an inverted box is not rejected
      // here.
      return double.IsFinite(min.X) && double.IsFinite(min.Y) && double.IsFinite(max.X) && double.IsFinite(max.Y);
    }
  }

}
