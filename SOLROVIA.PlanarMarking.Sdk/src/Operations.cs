/*
 * Provides image, diagnostic and pen-profile operations over one shared PlanarWorkspaceState. Each
 * public method locks the state's SyncRoot, asks TryReady first, and reports failures as result
 * objects that carry the error and the current workspace revision instead of throwing. Argument
 * checks on requests, ids, names and axes run before the lock and throw. Successful mutations
 * write into entity or pen state and then call AdvanceRevision, so their results carry the new
 * revision. Reads leave the revision unchanged.
 */
namespace SOLROVIA.PlanarMarking.Sdk;

/// <summary>
/// Reads and writes the processing settings, source and placement of embedded-image entities. Every
/// method finds its target through TryGetImage, so all of them share the same not-found and
/// invalid-state outcomes.
/// </summary>
public sealed class PlanarImageOperations
{
   /// <summary>
   /// Shared workspace. Its SyncRoot serializes these calls with any other code that locks the same
   /// object.
   /// </summary>
   private readonly PlanarWorkspaceState _state;

   internal PlanarImageOperations(PlanarWorkspaceState state)
   {
      _state = state;
   }

   internal PlanarWorkspaceState State => _state;

   /// <summary>
   /// Replaces the image's processing settings as a whole with request.Settings and advances the
   /// revision. The settings are assigned and echoed back with no Clone call, unlike placement.
   /// </summary>
   public ImageProcessingResult SetImageProcessing(SetImageProcessingRequest request)
   {
      ArgumentNullException.ThrowIfNull(request);
      lock (_state.SyncRoot)
      {
         // Readiness is checked before the lookup, so a workspace that is not ready reports its
         // own error even for an unknown id.
         if (!_state.TryReady(out var stateError))
            return ProcessingFailure(stateError);
         if (!TryGetImage(request.Id, out var image, out var error))
            return ProcessingFailure(error);

         // The write comes before AdvanceRevision, so the revision in the result is the one that
         // includes these settings.
         image.Processing = request.Settings;
         _state.AdvanceRevision();
         return new ImageProcessingResult(true, PlanarWorkspaceError.None, _state.Revision, image.Processing);
      }
   }

   /// <summary>
   /// Read-only. It reports the stored settings with the current revision and does not advance it.
   /// </summary>
   public ImageProcessingResult GetImageProcessing(EntityId id)
   {
      // RequireId runs outside the lock, so an invalid id fails before the call waits on SyncRoot.
      RequestRules.RequireId(id);
      lock (_state.SyncRoot)
      {
         if (!_state.TryReady(out var stateError))
            return ProcessingFailure(stateError);
         if (!TryGetImage(id, out var image, out var error))
            return ProcessingFailure(error);

         return new ImageProcessingResult(true, PlanarWorkspaceError.None, _state.Revision, image.Processing);
      }
   }

   /// <summary>
   /// Builds a new ImageSourceInfo from the image's Source on each call. The revision is not
   /// advanced.
   /// </summary>
   public ImageSourceInfoResult GetImageSourceInfo(EntityId id)
   {
      RequestRules.RequireId(id);
      lock (_state.SyncRoot)
      {
         if (!_state.TryReady(out var stateError))
            return SourceFailure(stateError);
         if (!TryGetImage(id, out var image, out var error))
            return SourceFailure(error);

         return new ImageSourceInfoResult(
            true,
            PlanarWorkspaceError.None,
            _state.Revision,
            new ImageSourceInfo(image.Source));
      }
   }

   /// <summary>
   /// Returns a Clone of the stored placement rather than the stored object, together with bounds
   /// computed from the image itself.
   /// </summary>
   public ImagePlacementResult GetImagePlacement(EntityId id)
   {
      RequestRules.RequireId(id);
      lock (_state.SyncRoot)
      {
         if (!_state.TryReady(out var stateError))
            return PlacementFailure(stateError);
         if (!TryGetImage(id, out var image, out var error))
            return PlacementFailure(error);

         return new ImagePlacementResult(
            true,
            PlanarWorkspaceError.None,
            _state.Revision,
            image.Placement.Clone(),
            image.Bounds());
      }
   }

   /// <summary>
   /// Works on a Clone of the request's placement and computes its bounds as a validation step
   /// before anything is stored.
   /// </summary>
   public ImagePlacementResult SetImagePlacement(SetImagePlacementRequest request)
   {
      ArgumentNullException.ThrowIfNull(request);
      lock (_state.SyncRoot)
      {
         if (!_state.TryReady(out var stateError))
            return PlacementFailure(stateError);
         if (!TryGetImage(request.Id, out var image, out var error))
            return PlacementFailure(error);

         var placement = request.Placement.Clone();
         EntityBounds bounds;
         try
         {
            // Bounds is computed before any write. An ArgumentOutOfRangeException here becomes an
            // InvalidState failure, and the image keeps its old placement and the revision stays
            // the same. Other exception types are not caught.
            bounds = placement.Bounds();
         }
         catch (ArgumentOutOfRangeException)
         {
            return PlacementFailure(_state.Error(PlanarWorkspaceErrorCode.InvalidState));
         }

         // This is reached only with valid bounds. The stored placement is the same clone that was
         // measured, and a further Clone is returned so the stored object is not handed to the
         // caller.
         image.Placement = placement;
         _state.AdvanceRevision();
         return new ImagePlacementResult(
            true,
            PlanarWorkspaceError.None,
            _state.Revision,
            placement.Clone(),
            bounds);
      }
   }

   /// <summary>
   /// Looks the id up in Entities. A missing id yields EntityNotFound. An entity that exists but is
   /// not an EmbeddedImage, has no Image, or fails HasValidShapeAndChildQuota under the workspace
   /// options yields InvalidState. On failure, image is set to null! and must not be used. Every
   /// caller holds SyncRoot while calling it.
   /// </summary>
   private bool TryGetImage(EntityId id, out ImageEntityState image, out PlanarWorkspaceError error)
   {
      image = null!;
      if (!_state.Entities.TryGetValue(id, out var entity))
      {
         error = _state.Error(PlanarWorkspaceErrorCode.EntityNotFound);
         return false;
      }

      if (entity.Kind != EntityKind.EmbeddedImage ||
          entity.Image == null ||
          !EntityTreeRules.HasValidShapeAndChildQuota(entity, _state.Options))
      {
         error = _state.Error(PlanarWorkspaceErrorCode.InvalidState);
         return false;
      }

      image = entity.Image;
      error = PlanarWorkspaceError.None;
      return true;
   }

   /// <summary>
   /// The failure builders pass the current revision through unchanged with a null payload.
   /// PlacementFailure also leaves the bounds at default.
   /// </summary>
   private ImageProcessingResult ProcessingFailure(PlanarWorkspaceError error) =>
      new(false, error, _state.Revision, null);

   private ImageSourceInfoResult SourceFailure(PlanarWorkspaceError error) =>
      new(false, error, _state.Revision, null);

   private ImagePlacementResult PlacementFailure(PlanarWorkspaceError error) =>
      new(false, error, _state.Revision, null, default);
}

/// <summary>
/// Diagnostic readings gated on workspace readiness. Each method takes the lock, asks TryReady, and
/// reports either success or that error with the current revision. None of them advance the
/// revision.
/// </summary>
internal sealed class PlanarMeasurementOperations
{
   private readonly PlanarWorkspaceState _state;

   internal PlanarMeasurementOperations(PlanarWorkspaceState state)
   {
      _state = state;
   }

   public ActivityDiagnosticResult GetActivity()
   {
      lock (_state.SyncRoot)
      {
         return _state.TryReady(out var error)
            ? new ActivityDiagnosticResult(true, PlanarWorkspaceError.None, _state.Revision, default)
            : new ActivityDiagnosticResult(false, error, _state.Revision, default);
      }
   }

   public ScalarDiagnosticResult GetFeedRate()
   {
      lock (_state.SyncRoot)
      {
         return _state.TryReady(out var error)
            ? new ScalarDiagnosticResult(true, PlanarWorkspaceError.None, _state.Revision, default)
            : new ScalarDiagnosticResult(false, error, _state.Revision, default);
      }
   }

   public PositionDiagnosticResult GetCurrentPosition()
   {
      lock (_state.SyncRoot)
      {
         return _state.TryReady(out var error)
            ? new PositionDiagnosticResult(true, PlanarWorkspaceError.None, _state.Revision, new Point2(0, 0))
            : new PositionDiagnosticResult(false, error, _state.Revision, new Point2(0, 0));
      }
   }

   public WordDiagnosticResult ReadInputWord()
   {
      lock (_state.SyncRoot)
      {
         return _state.TryReady(out var error)
            ? new WordDiagnosticResult(true, PlanarWorkspaceError.None, _state.Revision, default)
            : new WordDiagnosticResult(false, error, _state.Revision, default);
      }
   }

   public WordDiagnosticResult ReadOutputWord()
   {
      lock (_state.SyncRoot)
      {
         return _state.TryReady(out var error)
            ? new WordDiagnosticResult(true, PlanarWorkspaceError.None, _state.Revision, default)
            : new WordDiagnosticResult(false, error, _state.Revision, default);
      }
   }

   public WordDiagnosticResult ReadLatchWord()
   {
      lock (_state.SyncRoot)
      {
         return _state.TryReady(out var error)
            ? new WordDiagnosticResult(true, PlanarWorkspaceError.None, _state.Revision, default)
            : new WordDiagnosticResult(false, error, _state.Revision, default);
      }
   }

   /// <summary>
   /// ValidateAxis throws for an undefined AxisId before the lock, so a bad axis becomes an
   /// exception rather than a failed result. A valid axis is echoed into the result whether or not
   /// the workspace is ready.
   /// </summary>
   public AxisCoordinateDiagnosticResult GetAxisCoordinate(AxisId axis)
   {
      ValidateAxis(axis);
      lock (_state.SyncRoot)
      {
         return _state.TryReady(out var error)
            ? new AxisCoordinateDiagnosticResult(true, PlanarWorkspaceError.None, _state.Revision, axis, default)
            : new AxisCoordinateDiagnosticResult(false, error, _state.Revision, axis, default);
      }
   }

   public AxisPulseDiagnosticResult GetAxisPulse(AxisId axis)
   {
      ValidateAxis(axis);
      lock (_state.SyncRoot)
      {
         return _state.TryReady(out var error)
            ? new AxisPulseDiagnosticResult(true, PlanarWorkspaceError.None, _state.Revision, axis, default)
            : new AxisPulseDiagnosticResult(false, error, _state.Revision, axis, default);
      }
   }

   /// <summary>
   /// Enum.IsDefined accepts only declared member values, so an integer cast to AxisId that matches
   /// no declared member is rejected.
   /// </summary>
   private static void ValidateAxis(AxisId axis)
   {
      if (!Enum.IsDefined(axis))
         throw new ArgumentOutOfRangeException(nameof(axis));
   }
}

/// <summary>
/// Manages the indexed array of pen profiles and the pen assignments of entities. Every pen change
/// advances that pen's own revision and then the workspace revision, so callers can detect changes
/// to a single profile apart from the rest of the workspace.
/// </summary>
public sealed class PlanarPenOperations
{
   private readonly PlanarWorkspaceState _state;

   internal PlanarPenOperations(PlanarWorkspaceState state)
   {
      _state = state;
   }

   /// <summary>
   /// The index is used directly as a position in Pens, and a value outside the array throws
   /// IndexOutOfRangeException; the lock statement still releases SyncRoot. When the workspace is
   /// not ready, Pens is not indexed, so such an index gets a failed result instead.
   /// </summary>
   public BasicPenProfileResult GetBasic(PenProfileIndex index)
   {
      lock (_state.SyncRoot)
      {
         return _state.TryReady(out var error)
            ? new BasicPenProfileResult(true, PlanarWorkspaceError.None, _state.Revision, _state.Pens[index.Value].Basic)
            : new BasicPenProfileResult(false, error, _state.Revision, null);
      }
   }

   public ExtendedPenProfileResult GetExtended(PenProfileIndex index)
   {
      lock (_state.SyncRoot)
      {
         return _state.TryReady(out var error)
            ? new ExtendedPenProfileResult(
               true,
               PlanarWorkspaceError.None,
               _state.Revision,
               _state.Pens[index.Value].Extended)
            : new ExtendedPenProfileResult(false, error, _state.Revision, null);
      }
   }

   /// <summary>
   /// Reads one pen under the lock, so the basic settings, extended settings, disabled flag and pen
   /// revision all come from the same moment. On failure the pen revision is reported as 0.
   /// </summary>
   public CompletePenProfileResult GetComplete(PenProfileIndex index)
   {
      lock (_state.SyncRoot)
      {
         if (!_state.TryReady(out var error))
            return new CompletePenProfileResult(false, error, _state.Revision, null, null, false, 0);

         var pen = _state.Pens[index.Value];
         return new CompletePenProfileResult(
            true,
            PlanarWorkspaceError.None,
            _state.Revision,
            pen.Basic,
            pen.Extended,
            pen.Disabled,
            pen.Revision);
      }
   }

   /// <summary>
   /// Writes the settings, advances the pen revision, then advances the workspace revision, and
   /// returns both new values. A failure reports pen revision 0, not the pen's actual revision.
   /// </summary>
   public PenProfileMutationResult SetBasic(SetBasicPenProfileRequest request)
   {
      ArgumentNullException.ThrowIfNull(request);
      lock (_state.SyncRoot)
      {
         if (!_state.TryReady(out var error))
            return new PenProfileMutationResult(false, error, _state.Revision, request.Index, 0);

         var pen = _state.Pens[request.Index.Value];
         pen.Basic = request.Settings;
         pen.AdvanceRevision();
         _state.AdvanceRevision();
         return new PenProfileMutationResult(true, PlanarWorkspaceError.None, _state.Revision, request.Index, pen.Revision);
      }
   }

   /// <summary>
   /// Follows the same write-then-advance sequence as SetBasic, applied to the extended settings.
   /// </summary>
   public PenProfileMutationResult SetExtended(SetExtendedPenProfileRequest request)
   {
      ArgumentNullException.ThrowIfNull(request);
      lock (_state.SyncRoot)
      {
         if (!_state.TryReady(out var error))
            return new PenProfileMutationResult(false, error, _state.Revision, request.Index, 0);

         var pen = _state.Pens[request.Index.Value];
         pen.Extended = request.Settings;
         pen.AdvanceRevision();
         _state.AdvanceRevision();
         return new PenProfileMutationResult(true, PlanarWorkspaceError.None, _state.Revision, request.Index, pen.Revision);
      }
   }

   /// <summary>
   /// No comparison with the current flag is made, so setting Disabled to the value it already has
   /// still advances both revisions.
   /// </summary>
   public PenProfileMutationResult SetDisabled(SetPenDisabledRequest request)
   {
      ArgumentNullException.ThrowIfNull(request);
      lock (_state.SyncRoot)
      {
         if (!_state.TryReady(out var error))
            return new PenProfileMutationResult(false, error, _state.Revision, request.Index, 0);

         var pen = _state.Pens[request.Index.Value];
         pen.Disabled = request.Disabled;
         pen.AdvanceRevision();
         _state.AdvanceRevision();
         return new PenProfileMutationResult(true, PlanarWorkspaceError.None, _state.Revision, request.Index, pen.Revision);
      }
   }

   /// <summary>
   /// The failure path reports Disabled as false, which does not mean the pen is enabled. Check the
   /// success flag first.
   /// </summary>
   public PenDisabledResult GetDisabled(PenProfileIndex index)
   {
      lock (_state.SyncRoot)
      {
         return _state.TryReady(out var error)
            ? new PenDisabledResult(true, PlanarWorkspaceError.None, _state.Revision, index, _state.Pens[index.Value].Disabled)
            : new PenDisabledResult(false, error, _state.Revision, index, false);
      }
   }

   /// <summary>
   /// TryCollectGeometryTargets serves only as a validity check here; its targets are discarded,
   /// and a failed collection gives InvalidState. The returned index is the entity's own Pen field.
   /// </summary>
   public EntityPenProfileResult GetEntityProfileIndex(EntityId id)
   {
      RequestRules.RequireId(id);
      lock (_state.SyncRoot)
      {
         if (!_state.TryReady(out var error))
            return new EntityPenProfileResult(false, error, _state.Revision, id, default);
         if (!_state.Entities.TryGetValue(id, out var entity))
            return new EntityPenProfileResult(
               false,
               _state.Error(PlanarWorkspaceErrorCode.EntityNotFound),
               _state.Revision,
               id,
               default);
         if (!EntityTreeRules.TryCollectGeometryTargets(entity, _state.Options, out _))
            return new EntityPenProfileResult(
               false,
               _state.Error(PlanarWorkspaceErrorCode.InvalidState),
               _state.Revision,
               id,
               default);

         return new EntityPenProfileResult(true, PlanarWorkspaceError.None, _state.Revision, id, entity.Pen);
      }
   }

   /// <summary>
   /// Writes the index to every collected geometry target, then advances the revision once for the
   /// whole batch. A failed collection returns before any write. If collection succeeds with no
   /// targets, the revision still advances.
   /// </summary>
   public EntityPenProfileResult SetEntityProfileIndex(EntityId id, PenProfileIndex index)
   {
      RequestRules.RequireId(id);
      lock (_state.SyncRoot)
      {
         if (!_state.TryReady(out var error))
            return new EntityPenProfileResult(false, error, _state.Revision, id, default);
         if (!_state.Entities.TryGetValue(id, out var entity))
            return new EntityPenProfileResult(
               false,
               _state.Error(PlanarWorkspaceErrorCode.EntityNotFound),
               _state.Revision,
               id,
               default);
         if (!EntityTreeRules.TryCollectGeometryTargets(entity, _state.Options, out var targets))
            return new EntityPenProfileResult(
               false,
               _state.Error(PlanarWorkspaceErrorCode.InvalidState),
               _state.Revision,
               id,
               default);

         foreach (var target in targets)
            target.Pen = index;

         _state.AdvanceRevision();
         return new EntityPenProfileResult(true, PlanarWorkspaceError.None, _state.Revision, id, index);
      }
   }

   /// <summary>
   /// Rejects the name when any other pen already holds a valid name equal to it under an ordinal,
   /// case-insensitive comparison. Pens whose names are not valid are ignored. For example, if pen
   /// 2 is named "Cut", pen 2 may be renamed "CUT", but pen 5 asking for "cut" gets NameConflict.
   /// </summary>
   public PenProfileNameResult SetProfileName(PenProfileIndex index, PenProfileName name)
   {
      RequestRules.RequireProfileName(name);
      lock (_state.SyncRoot)
      {
         if (!_state.TryReady(out var error))
            return new PenProfileNameResult(false, error, _state.Revision, index, default, 0);

         for (var i = 0; i < _state.Pens.Length; i++)
         {
            // Skipping the pen being renamed lets it keep its own name or take a case variant of
            // it.
            if (i == index.Value)
               continue;

            var existing = _state.Pens[i].Name;
            if (existing.IsValid &&
                string.Equals(existing.Value, name.Value, StringComparison.OrdinalIgnoreCase))
               return new PenProfileNameResult(
                  false,
                  _state.Error(PlanarWorkspaceErrorCode.NameConflict),
                  _state.Revision,
                  index,
                  default,
                  0);
         }

         // This point is reached only after the whole scan found no conflict, so a rejected rename
         // leaves the pen and both revisions untouched.
         var pen = _state.Pens[index.Value];
         pen.Name = name;
         pen.AdvanceRevision();
         _state.AdvanceRevision();
         return new PenProfileNameResult(true, PlanarWorkspaceError.None, _state.Revision, index, name, pen.Revision);
      }
   }

   /// <summary>
   /// Scans Pens from index 0 and returns the first pen whose valid name matches
   /// case-insensitively, so the lowest index wins if several match. The result carries that pen's
   /// stored name and revision.
   /// </summary>
   public PenProfileNameResult ResolveProfileIndex(PenProfileName name)
   {
      RequestRules.RequireProfileName(name);
      lock (_state.SyncRoot)
      {
         if (!_state.TryReady(out var error))
            return new PenProfileNameResult(false, error, _state.Revision, default, default, 0);

         for (var i = 0; i < _state.Pens.Length; i++)
         {
            var pen = _state.Pens[i];
            if (pen.Name.IsValid &&
                string.Equals(pen.Name.Value, name.Value, StringComparison.OrdinalIgnoreCase))
               return new PenProfileNameResult(
                  true,
                  PlanarWorkspaceError.None,
                  _state.Revision,
                  new PenProfileIndex(i),
                  pen.Name,
                  pen.Revision);
         }

         // No match is a failure with ProfileNameNotFound, a default index and name, and pen
         // revision 0.
         return new PenProfileNameResult(
            false,
            _state.Error(PlanarWorkspaceErrorCode.ProfileNameNotFound),
            _state.Revision,
            default,
            default,
            0);
      }
   }
}
