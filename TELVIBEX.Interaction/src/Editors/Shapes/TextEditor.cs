/*
 * Edits a Text entity through a BoxScaleLiveAction that shows scale, move, rotate and skew handles
 * around the text. When no drag is running, _UpdateActions snapshots the entity's scale, skew,
 * mirror flags, placement and base box into the _Start fields and sizes the handle box in Rotate,
 * AABB or OBB layout. During a drag, each preview handler computes the candidate transform from
 * those start values into the _Preview fields and draws blue hint lines, leaving the entity
 * untouched. The matching Finished handler writes the preview to the entity once, records one undo
 * step, clears the preview and calls _UpdateActions so the next drag snapshots afresh.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Input;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Interaction.Utilities;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using TELVIBEX.Resources;
using System.Linq;

namespace TELVIBEX.Interaction.Editors.Shapes
{
	/// <summary>
	/// Registered as the editor for Text. Its transform tools stay up from OnToolsStart to
	/// OnToolsStop, and each drag is previewed live but written to the entity only in the matching
	/// Finished handler.
	/// </summary>
	public sealed class TextEditor : Editor<Text>
	{
		/// <summary>
		/// Runs the deferred first _ShowActions that OnToolsStart schedules. OnToolsStart cancels
		/// it when it shows the handles at once, and OnToolsStop always cancels it.
		/// </summary>
		private readonly DeferredUiAction _DeferredActionStartup = new DeferredUiAction();
		/// <summary>
		/// Null until _ShowActions has created and started the action, and set back to null when
		/// the tools stop or the entity has no body. Every handler below relies on this single
		/// instance.
		/// </summary>
		private BoxScaleLiveAction _ScaleAction = null;
		/// <summary>
		/// Slot 0 holds the HUD label created on the first preview of any drag. Every Finished
		/// handler and OnToolsStop remove both slots and refill them with null.
		/// </summary>
		private LabelHudElement[] _HudElements = new LabelHudElement[2];
		private ProjectedTextSurface _SurfaceProjection = null;
		/// <summary>
		/// Re-entrancy guard. _UpdateActions sets it while it pushes box state into the action, so
		/// a nested call returns at once.
		/// </summary>
		private bool _IsUpdatingActions = false;
		/// <summary>
		/// Set while a preview is written to the entity. Shape changes raised by that write then
		/// skip _UpdateActions and do not re-snapshot the start state partway through the commit.
		/// </summary>
		private bool _IsCommittingTransform = false;
		/// <summary>
		/// Masks 1 and 2 record whether the X and Y handle directions were negative when the scale
		/// drag began. Mask 8 marks that they are already captured, and _UpdateActions clears it
		/// between drags.
		/// </summary>
		private BitVector32 _ScaleAxisReversed = new BitVector32 ();
		/// <summary>
		/// Size and minimum corner of the unscaled base box from Entity.GetBaseBox2d. They are the
		/// reference that _ApplySkewTransform divides the new edges by to recover scale and skew.
		/// </summary>
		private double _StartGeoWidth = 0;
		private double _StartGeoHeight = 0;
		private double _StartGeoMinX = 0;
		private double _StartGeoMinY = 0;

		// Skew state
		private double _StartSkewAngle = 0;
		/// <summary>
		/// Start values captured by _UpdateActions while no drag is active. All scale, move and
		/// rotate previews are computed from these values, never from the entity's current state.
		/// </summary>
		private double _StartSkewAngleY = 0;
		private double _StartScaleX = 1;
		private double _StartScaleY = 1;
		private Bnd_Box2d _StartLocalBox = new Bnd_Box2d();
		private Pnt _StartPosition = Pnt.Origin;
		private Quaternion _StartRotation = default;
		/// <summary>
		/// World corners and world box of the text as they were when a skew drag began. Only the
		/// skew handlers fill them, and SkewFinished clears them.
		/// </summary>
		private Bnd_Box _StartBox;
		private Pnt[] _StartCorners = null;
		/// <summary>
		/// World axis-aligned box captured by _UpdateActionsForAABB. _ProcessAABBScale scales about
		/// its corners or centre, and a move in AABB mode translates its minimum corner.
		/// </summary>
		private double _StartAabbW = 0;
		private double _StartAabbH = 0;
		private Pnt _StartAabbMin = new Pnt();
		private Pnt _StartAabbMax = new Pnt();
		private bool _StartIsMirrored = false;
		private bool _StartIsFlippedY = false;
		private bool _IsScaling = false;
		private bool _IsMoving = false;
		private bool _IsRotating = false;
		private bool _IsSkewing = false;
		private double _CurrentSkewAngle = 0.0;
		/// <summary>
		/// Handle index (4 to 7) of the current skew drag, or -1 when no skew drag is running.
		/// </summary>
		private int _SkewHandleIndex = -1;
		private HintLine[] _SkewObbLines = null;
		/// <summary>
		/// Last previewed world corners in order 0-1-2-3 around the box. _ProcessOBBScale rebuilds
		/// the OBB handle box from them when they exist.
		/// </summary>
		private Pnt[] _PreviewCorners = null;
		private HintLine[] _PreviewObbLines = null;

		// Preview state — full body transform, committed once on mouse up
		private Pnt? _PreviewBodyPosition;
		/// <summary>
		/// Null or zero means no preview exists. The Finished handlers commit only when
		/// _PreviewBodyPosition has a value, and rotation is committed only if _PreviewBodyRotation
		/// is also set.
		/// </summary>
		private Quaternion? _PreviewBodyRotation;
		private double _PreviewScaleX;
		private double _PreviewScaleY;
		private double _PreviewSkewAngle;
		private double _PreviewSkewAngleY;
		private bool _PreviewIsMirrored;
		private bool _PreviewIsFlippedY;

		/// <summary>
		/// True only while the editor and its tools are active and the scale action reports live
		/// handles. It is false whenever no action exists.
		/// </summary>
		internal bool HasActiveTransformHandles =>
			Active && ToolsActive && (_ScaleAction?.HasActiveHandles ?? false);

		internal bool HasSurfaceProjection => _SurfaceProjection != null;

		/// <summary>
		/// Surface projection editing needs all of the following: normal 3D mode, a view that is
		/// explicitly not locked to a plane, and 3D engraving enabled on a CustomBackingModel. A
		/// null LockedToPlane also yields false.
		/// </summary>
		private bool _IsSurfaceProjectionEditing
		{
			get
			{
				if (!(WorkspaceController?.IsNormalThreeDModeActive ?? false))
					return false;
				if (WorkspaceController.ActiveViewControlller?.LockedToPlane != false)
					return false;
				EngravingConfig engraving = Entity?.Engraving;
				return engraving != null && engraving.Enable3D &&
					engraving.Model3D is CustomBackingModel;
			}
		}

		/// <summary>
		/// Creates the four blue outline lines once per drag. When a surface projection exists it
		/// creates none, so the _UpdatePreviewLines calls that follow do nothing.
		/// </summary>
		private void _EnsurePreviewLines()
		{
			if (_SurfaceProjection != null)
				return;

			if (_PreviewObbLines == null)
			{
				_PreviewObbLines = new HintLine[4];
				for (int i = 0; i < 4; i++)
				{
					_PreviewObbLines[i] = new HintLine(WorkspaceController, HintStyle.Solid)
					{
						Color = Core.Colors.ActionBlue
					};
					Add(_PreviewObbLines[i]);
				}
			}
		}

		private void _UpdatePreviewLines(Pnt[] corners)
		{
			if (_PreviewObbLines == null || corners == null) return;
			for (int i = 0; i < 4; i++)
			{
				// Line i joins corner i to the next corner, wrapping 3 back to 0, so the four
				// lines close the quadrilateral.
				_PreviewObbLines[i].Set(corners[i], corners[(i + 1) % 4]);
			}
		}

		/// <summary>
		/// Removes the outline lines and forgets the preview corners. The next drag therefore
		/// starts with no corners, and _ProcessOBBScale falls back to the entity-based OBB until a
		/// preview sets them again.
		/// </summary>
		private void _RemovePreviewLines()
		{
			if (_PreviewObbLines != null)
			{
				foreach (var line in _PreviewObbLines)
				{
					if (line != null) Remove(line);
				}
				_PreviewObbLines = null;
			}
			_PreviewCorners = null;
		}

		/// <summary>
		/// Clears the uncommitted transform. This must come after the commit in each Finished
		/// handler, because the commit reads these fields.
		/// </summary>
		private void _ResetPreviewState()
		{
			_PreviewBodyPosition = null;
			_PreviewBodyRotation = null;
			_PreviewScaleX = 0;
			_PreviewScaleY = 0;
			_PreviewSkewAngle = 0;
			_PreviewSkewAngleY = 0;
			_PreviewIsMirrored = false;
			_PreviewIsFlippedY = false;
		}

		protected override void OnStart()
		{
			// Opens the text content property panel for the entity as soon as the editor starts,
			// independent of the transform tools.
			CreatePanel<TextContentPropertyPanel>(Entity, 131072);
		}

		protected override void OnToolsStart()
		{
			// Subscribed before any handles are shown, so edits to the entity or to the backing
			// model's target body keep the handle box in sync. OnToolsStop unsubscribes it.
			Shape.ShapeChanged += _Shape_ShapeChanged;
			// In unlocked normal 3D mode the handles are shown at once and any pending deferred
			// startup is cancelled, so it cannot run _ShowActions a second time.
			if ((WorkspaceController?.IsNormalThreeDModeActive ?? false) &&
				WorkspaceController.ActiveViewControlller?.LockedToPlane == false)
			{
				_DeferredActionStartup.Cancel();
				_ShowActions();
				return;
			}

			// Without a dispatcher, or once it is shutting down, nothing can be deferred, so the
			// handles are shown synchronously.
			var dispatcher = Application.Current?.Dispatcher;
			if (dispatcher == null || dispatcher.HasShutdownStarted)
			{
				_ShowActions();
				return;
			}

			// Posts the startup at Background dispatcher priority. The guard checks that the
			// editor and its tools are still active and that the entity still has a body before
			// _ShowActions runs.
			_DeferredActionStartup.Schedule(continuation =>
			{
				dispatcher.BeginInvoke(
					DispatcherPriority.Background,
					continuation);
			}, () => Active && ToolsActive && Entity?.Body != null, _ShowActions);
		}

		protected override void OnToolsStop()
		{
			// Cancels first so a deferred _ShowActions cannot recreate the action after this
			// teardown.
			_DeferredActionStartup.Cancel();
			Shape.ShapeChanged -= _Shape_ShapeChanged;

			_HudElements.ForEach(Remove);
			_HudElements.Fill(null);

			_RemovePreviewLines();
			// Drops any drag in progress. Its uncommitted preview is not written to the entity.
			_IsScaling = _IsMoving = _IsRotating = _IsSkewing = false;

			if (_SkewObbLines != null)
			{
				foreach (var l in _SkewObbLines)
				{
					if (l != null) Remove(l);
				}
				_SkewObbLines = null;
			}

			// Detaches all ten handlers that _ShowActions attached before stopping the action, so
			// no stale events reach this editor.
			if (_ScaleAction != null)
			{
				_ScaleAction.Preview -= _ScaleAction_Preview;
				_ScaleAction.MovePreview -= _ScaleAction_MovePreview;
				_ScaleAction.RotatePreview -= _ScaleAction_RotatePreview;
				_ScaleAction.SkewPreview -= _ScaleAction_SkewPreview;
				_ScaleAction.Finished -= _ScaleAction_Finished;
				_ScaleAction.MoveFinished -= _ScaleAction_MoveFinished;
				_ScaleAction.RotateFinished -= _ScaleAction_RotateFinished;
				_ScaleAction.SkewFinished -= _ScaleAction_SkewFinished;
				_ScaleAction.ModeChanged -= _ScaleAction_ModeChanged;
				_ScaleAction.BoxTypeChanged -= _ScaleAction_BoxTypeChanged;
				StopAction(_ScaleAction);
			}

			// Releasing clears the projection from the action before _ScaleAction is set to null,
			// because _ReleaseSurfaceProjection only talks to a non-null action.
			_ReleaseSurfaceProjection();
			_ScaleAction = null;
			WorkspaceController?.RefreshThreeDTextSelectionFrame();
		}

		/// <summary>
		/// Refreshes the handles when the edited entity changes. It also refreshes them when the
		/// changed shape's body is the target body of the custom backing model used by 3D
		/// engraving, since the text's projected surface depends on that body.
		/// </summary>
		private void _Shape_ShapeChanged(Shape shape)
		{
			Body modelBody = shape?.Body;
			EngravingConfig engraving = Entity?.Engraving;
			CustomBackingModel model = engraving?.Enable3D == true ?
				engraving.Model3D as CustomBackingModel : null;
			bool dependsOnModelTarget = model != null &&
				(modelBody?.Guid == model.TargetBodyGuid);
			if (ReferenceEquals(shape, Entity) || dependsOnModelTarget)
				_UpdateActions();
		}

		private void _ShowActions()
		{
			var entity = Entity;
			// With no body there is nothing to frame, so all actions stop, the projection is
			// released and the selection frame is refreshed.
			if (entity?.Body == null)
			{
				StopAllActions();
				_ReleaseSurfaceProjection();
				_ScaleAction = null;
				WorkspaceController?.RefreshThreeDTextSelectionFrame();
				return;
			}
			// The action is created and subscribed only once. Later calls, for example from the
			// deferred startup, just refresh its box through _UpdateActions.
			if (_ScaleAction == null)
			{
				_ScaleAction = new BoxScaleLiveAction(true, entity.Body);
				_ScaleAction.Preview += _ScaleAction_Preview;
				_ScaleAction.MovePreview += _ScaleAction_MovePreview;
				_ScaleAction.RotatePreview += _ScaleAction_RotatePreview;
				_ScaleAction.SkewPreview += _ScaleAction_SkewPreview;
				_ScaleAction.Finished += _ScaleAction_Finished;
				_ScaleAction.MoveFinished += _ScaleAction_MoveFinished;
				_ScaleAction.RotateFinished += _ScaleAction_RotateFinished;
				_ScaleAction.SkewFinished += _ScaleAction_SkewFinished;
				_ScaleAction.ModeChanged += _ScaleAction_ModeChanged;
				_ScaleAction.BoxTypeChanged += _ScaleAction_BoxTypeChanged;
				_UpdateHintMessage();
				// If the action cannot start, the field is reset to null, so handlers and
				// _UpdateActions treat the tools as having no handles.
				if (!StartAction(_ScaleAction))
				{
					_ScaleAction = null;
					WorkspaceController?.RefreshThreeDTextSelectionFrame();
					return;
				}
			}

			_UpdateActions();
		}

		/// <summary>
		/// Keeps the existing projection while it is still wanted and current for the body.
		/// Otherwise it creates one with TryCreate or drops it.
		/// </summary>
		private void _RefreshSurfaceProjection()
		{
			bool wantProjection = _IsSurfaceProjectionEditing;
			if (wantProjection && _SurfaceProjection?.IsCurrent(Entity.Body) == true)
				return;
			if (!wantProjection && _SurfaceProjection == null)
				return;

			ProjectedTextSurface previous = _SurfaceProjection;
			_SurfaceProjection = wantProjection
				? ProjectedTextSurface.TryCreate(Entity.Body)
				: null;
			// The action is handed the new projection, or null, before the previous one is
			// disposed, so the action never holds a disposed projection.
			_ScaleAction.SetSurfaceProjection(
				_SurfaceProjection, update: false);
			previous?.Dispose();
		}

		private void _ReleaseSurfaceProjection()
		{
			if (_ScaleAction != null)
			{
				_ScaleAction.SetSurfaceProjection(
					null, update: false);
			}
			_SurfaceProjection?.Dispose();
			_SurfaceProjection = null;
		}

		/// <summary>
		/// Runs the entity write. When a surface projection exists it sets _IsCommittingTransform
		/// around the write, so ShapeChanged events from it do not re-enter _UpdateActions. The
		/// flag is cleared in finally even if the write throws.
		/// </summary>
		private void _CommitPreviewTransform(Action apply)
		{
			if (_SurfaceProjection == null)
			{
				apply();
				return;
			}
			_IsCommittingTransform = true;
			try { apply(); }
			finally { _IsCommittingTransform = false; }
		}

		/// <summary>
		/// Writes the previewed scale, skew, mirror flags and position to the entity. It returns
		/// true only on the chart-mapped path, which applies everything through
		/// ObjectEditTransaction, and callers then skip CommitChanges. It returns false after a
		/// plain write that still needs CommitChanges.
		/// </summary>
		private bool _ApplyAffinePreview(Pnt position)
		{
			Body body = Entity.Body;
			var model = body.OwnerDocument as Model;
			if (model != null && Entity.SupportsPreparedTextData)
			{
				var engraving = Entity.Engraving;
				var custom = engraving?.Model3D as CustomBackingModel;
				// The transaction path is taken for a Model-owned body with prepared text data, 3D
				// engraving enabled and a backing model with a chart mapping. The placement edit
				// keeps the body's current rotation.
				if (engraving?.Enable3D == true && custom?.HasChartMapping == true)
				{
					// Guards the transaction the same way _CommitPreviewTransform does, but
					// unconditionally.
					_IsCommittingTransform = true;
					try
					{
						ObjectEditTransaction.Apply(model, new[]
						{
							Entity.PrepareTextAffineEdit(
								model,
								_PreviewScaleX,
								_PreviewScaleY,
								_PreviewSkewAngle,
								_PreviewSkewAngleY,
								_PreviewIsMirrored,
								_PreviewIsFlippedY),
							body.PreparePlacementEdit(
								model, Entity, position, body.Rotation)
						});
					}
					catch (OperationCanceledException) { }
					catch (SurfaceMappingException ex)
					{
						Trace.TraceWarning("Mapped text transform: {0}", ex);
						Messages.Error(ex.Message);
					}
					finally
					{
						_IsCommittingTransform = false;
					}
					// True is returned even when the transaction was cancelled or failed with a
					// reported mapping error, so no separate undo step is committed in either
					// case.
					return true;
				}
			}

			// Plain path: position, scale, skew and mirror flags are all written inside one
			// guarded commit.
			_CommitPreviewTransform(() =>
			{
				body.Position = position;
				Entity.SetScaleCommitted(_PreviewScaleX, _PreviewScaleY);
				Entity.SkewAngle = _PreviewSkewAngle;
				Entity.SkewAngleY = _PreviewSkewAngleY;
				Entity.IsMirrored = _PreviewIsMirrored;
				Entity.IsFlippedY = _PreviewIsFlippedY;
			});
			return false;
		}

		/// <summary>
		/// Every box update goes through here so the action's rotation centre is reset each time.
		/// </summary>
		private void _SetActionBoxState(
			Bnd_Box box, Trsf transformation, double skewX, double skewY)
		{
			_ScaleAction.SetBoxState(
				box, transformation, skewX, skewY, resetRotationCenter: true);
		}

		/// <summary>
		/// Maps a point of the base box into body-local coordinates. It scales and shears the point
		/// about the box's minimum corner. For example, with the minimum corner at (0,0), the point
		/// (10,5), scaleX 2, scaleY 1 and a skew of 45° in X (tan 1) give localX 0 + 20 + 5 = 25
		/// and localY 5.
		/// </summary>
		private Pnt _TransformToBodyLocal(Pnt2d pt, double scaleX, double scaleY, double skewAngleX, double skewAngleY)
		{
			double originX = 0, originY = 0, maxX = 0, maxY = 0;
			_StartLocalBox.Get(ref originX, ref originY, ref maxX, ref maxY);

			double tanSK = Math.Tan(skewAngleX.ToRad());
			double tanSK_y = Math.Tan(skewAngleY.ToRad());
			double dx = pt.X - originX;
			double dy = pt.Y - originY;

			// X gains dy times the X skew tangent and Y gains dx times the Y skew tangent, so the
			// two skew angles shear along different axes.
			double localX = originX + dx * scaleX + dy * tanSK;
			double localY = originY + dy * scaleY + dx * tanSK_y;

			return new Pnt(localX, localY, 0);
		}

		/// <summary>
		/// Returns the four base-box corners (min, +X, max, +Y) in body-local space, using the
		/// entity's current signed scales and skews.
		/// </summary>
		private Pnt[] _GetLocalCorners()
		{
			double originX = 0, originY = 0, maxX = 0, maxY = 0;
			_StartLocalBox.Get(ref originX, ref originY, ref maxX, ref maxY);

			var c0 = new Pnt2d(originX, originY);
			var c1 = new Pnt2d(maxX, originY);
			var c2 = new Pnt2d(maxX, maxY);
			var c3 = new Pnt2d(originX, maxY);

			// Mirroring and Y flipping become negative scale factors, which reverses the
			// corresponding edge vectors.
			double gsx = Entity.ScaleX * (Entity.IsMirrored ? -1 : 1);
			double gsy = Entity.ScaleY * (Entity.IsFlippedY ? -1 : 1);

			return new[]
			{
				_TransformToBodyLocal(c0, gsx, gsy, Entity.SkewAngle, Entity.SkewAngleY),
				_TransformToBodyLocal(c1, gsx, gsy, Entity.SkewAngle, Entity.SkewAngleY),
				_TransformToBodyLocal(c2, gsx, gsy, Entity.SkewAngle, Entity.SkewAngleY),
				_TransformToBodyLocal(c3, gsx, gsy, Entity.SkewAngle, Entity.SkewAngleY)
			};
		}

		/// <summary>
		/// Same as _GetLocalCorners, but built from the values snapshotted at drag start, so
		/// previews do not feed back into themselves.
		/// </summary>
		private Pnt[] _GetStartLocalCorners()
		{
			double originX = 0, originY = 0, maxX = 0, maxY = 0;
			_StartLocalBox.Get(ref originX, ref originY, ref maxX, ref maxY);

			var c0 = new Pnt2d(originX, originY);
			var c1 = new Pnt2d(maxX, originY);
			var c2 = new Pnt2d(maxX, maxY);
			var c3 = new Pnt2d(originX, maxY);

			double gsx = _StartScaleX * (_StartIsMirrored ? -1 : 1);
			double gsy = _StartScaleY * (_StartIsFlippedY ? -1 : 1);

			return new[]
			{
				_TransformToBodyLocal(c0, gsx, gsy, _StartSkewAngle, _StartSkewAngleY),
				_TransformToBodyLocal(c1, gsx, gsy, _StartSkewAngle, _StartSkewAngleY),
				_TransformToBodyLocal(c2, gsx, gsy, _StartSkewAngle, _StartSkewAngleY),
				_TransformToBodyLocal(c3, gsx, gsy, _StartSkewAngle, _StartSkewAngleY)
			};
		}

		private void _UpdateActions()
		{
			// Returns while no action exists, during its own nested call, or while a preview is
			// being committed.
			if (_ScaleAction == null || _IsUpdatingActions || _IsCommittingTransform) return;

			_IsUpdatingActions = true;
			try
			{
				// Snapshotting happens only between drags. During a drag, shape changes must not
				// move the start values that the previews are derived from.
				if (!_IsScaling && !_IsMoving && !_IsRotating && !_IsSkewing)
				{
					_StartSkewAngle = Entity.SkewAngle;
					_StartSkewAngleY = Entity.SkewAngleY;
					_StartScaleX = Entity.ScaleX;
					_StartScaleY = Entity.ScaleY;
					_StartPosition = Entity.Body.Position;
					_StartRotation = Entity.Body.Rotation;
					// A new drag must capture its handle directions again on the first scale
					// preview.
					_ScaleAxisReversed[8] = false;
					_StartIsMirrored = Entity.IsMirrored;
					_StartIsFlippedY = Entity.IsFlippedY;
					_StartLocalBox = Entity.GetBaseBox2d();

					double aMinX = 0, aMinY = 0, aMaxX = 0, aMaxY = 0;
					_StartLocalBox.Get(ref aMinX, ref aMinY, ref aMaxX, ref aMaxY);
					_StartGeoWidth = Math.Abs(aMaxX - aMinX);
					_StartGeoHeight = Math.Abs(aMaxY - aMinY);
					_StartGeoMinX = aMinX;
					_StartGeoMinY = aMinY;
					// Runs after the snapshot, because the projection check reads the entity's
					// body.
					_RefreshSurfaceProjection();

					// Rotate mode uses the world axis-aligned bounds of the transformed corners
					// with an identity transform and no skew.
					if (_ScaleAction.CurrentMode == BoxScaleLiveAction.OperationMode.Rotate)
					{
						var scaleM = Entity.Body.GetTransformation();
						var scaleC = _GetLocalCorners();
						Bnd_Box scaleWb = new Bnd_Box();
						foreach (var sc in scaleC) scaleWb.Add(sc.Transformed(scaleM));
						_SetActionBoxState(scaleWb, Trsf.Identity, 0, 0);
						return;
					}

					if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
					{
						_UpdateActionsForAABB();
						return;
					}

					_UpdateActionsForOBB();
				}
			}
			finally
			{
				// Runs on every path, including the early returns inside the try, so the guard
				// cannot stay stuck and the 3D selection frame is always refreshed.
				_IsUpdatingActions = false;
				WorkspaceController?.RefreshThreeDTextSelectionFrame();
			}
		}

		/// <summary>
		/// Fits an oriented box to the body-local corners. The width is the length of edge 0→1, the
		/// height is edge 0→3 projected onto the perpendicular of that edge, and the leftover
		/// along-edge component becomes the X skew. For example, edges (10,0) and (5,20) give width
		/// 10, height 20 and skew ratio 0.25, passed on as atan(0.25) ≈ 0.245 rad.
		/// </summary>
		private void _UpdateActionsForOBB()
		{
			var localC = _GetLocalCorners();
			Pnt p0 = localC[0];
			Pnt p1 = localC[1];
			Pnt p3 = localC[3];

			var edgeX = new Vec(p0, p1);
			var edgeY = new Vec(p0, p3);

			// A near-zero width falls back to the world X axis so the unit vectors stay defined.
			double geoW = edgeX.Magnitude();
			Vec unitX = (geoW > 1e-9) ? edgeX.Multiplied(1.0 / geoW) : new Vec(1, 0, 0);
			Vec unitY = new Vec(-unitX.Y, unitX.X, 0);

			// A negative projection means edge 0→3 lies on the clockwise side of edge 0→1. In that
			// case the box is mirrored about the ZOX plane instead of being given a negative
			// height.
			double shearGeoX = edgeY.Dot(unitX);
			double projectedGeoH = edgeY.Dot(unitY);
			bool isMirrored = (projectedGeoH < 0);
			double dispGeoH = Math.Abs(projectedGeoH);

			// Both sides are clamped to at least 0.001 so the handle box never collapses and the
			// skew division below never divides by zero.
			double baseW = Math.Max(geoW, 0.001);
			double baseH = Math.Max(dispGeoH, 0.001);
			var localBox = new Bnd_Box(Pnt.Origin, new Pnt(baseW, baseH, 0.1));

			double skewX = shearGeoX / baseH;

			Trsf trsf = new Trsf();
			if (isMirrored)
				trsf.SetMirror(Ax2.ZOX);

			// The local transform is applied in this order: mirror, then rotate about Z to the
			// direction of edge 0→1, then translate to corner 0.
			double angle = Math.Atan2(unitX.Y, unitX.X);
			Trsf rotation = new Trsf();
			rotation.SetRotation(Ax1.OZ, angle);
			trsf = rotation.Multiplied(trsf);

			Trsf translation = new Trsf();
			translation.SetTranslation(p0.ToVec());
			trsf = translation.Multiplied(trsf);

			// The body transform is applied last because the corners were body-local.
			Trsf bodyTrsf = Entity.Body.GetTransformation();
			_SetActionBoxState(localBox, bodyTrsf.Multiplied(trsf), Math.Atan(skewX), 0);
		}

		/// <summary>
		/// Same fitting as _UpdateActionsForOBB, but for corners that are already in world space,
		/// so no body transform is applied afterwards.
		/// </summary>
		private void _UpdateActionsForOBBWithPreviewCorners(Pnt[] worldCorners)
		{
			Pnt p0 = worldCorners[0];
			Pnt p1 = worldCorners[1];
			Pnt p3 = worldCorners[3];

			var edgeX = new Vec(p0, p1);
			var edgeY = new Vec(p0, p3);

			double geoW = edgeX.Magnitude();
			Vec unitX = (geoW > 1e-9) ? edgeX.Multiplied(1.0 / geoW) : new Vec(1, 0, 0);
			Vec unitY = new Vec(-unitX.Y, unitX.X, 0);

			double shearGeoX = edgeY.Dot(unitX);
			double projectedGeoH = edgeY.Dot(unitY);
			bool isMirrored = (projectedGeoH < 0);
			double dispGeoH = Math.Abs(projectedGeoH);

			double baseW = Math.Max(geoW, 0.001);
			double baseH = Math.Max(dispGeoH, 0.001);
			var localBox = new Bnd_Box(Pnt.Origin, new Pnt(baseW, baseH, 0.1));

			double skewX = shearGeoX / baseH;

			Trsf trsf = new Trsf();
			if (isMirrored)
				trsf.SetMirror(Ax2.ZOX);

			double angle = Math.Atan2(unitX.Y, unitX.X);
			Trsf rotation = new Trsf();
			rotation.SetRotation(Ax1.OZ, angle);
			trsf = rotation.Multiplied(trsf);

			Trsf translation = new Trsf();
			translation.SetTranslation(p0.ToVec());
			trsf = translation.Multiplied(trsf);

			_SetActionBoxState(localBox, trsf, Math.Atan(skewX), 0);
		}

		/// <summary>
		/// Frames the world-space bounds of the current corners and stores them as the start AABB,
		/// which AABB scaling and AABB moves use as their reference.
		/// </summary>
		private void _UpdateActionsForAABB()
		{
			var localC = _GetLocalCorners();
			// Without corners it switches the action to OBB and frames the text that way instead.
			if (localC == null || localC.Length == 0)
			{
				_ScaleAction.BoxType = BoxScaleLiveAction.BoundingBoxType.OBB;
				_UpdateActionsForOBB();
				return;
			}

			var bodyTrsf = Entity.Body.GetTransformation();
			Bnd_Box wb = new Bnd_Box();
			foreach (var c in localC) wb.Add(c.Transformed(bodyTrsf));

			// A void box would give meaningless extents, so the action keeps its previous state.
			if (wb.IsVoid())
				return;

			double xMin = 0, yMin = 0, zMin = 0, xMax = 0, yMax = 0, zMax = 0;
			wb.Get(ref xMin, ref yMin, ref zMin, ref xMax, ref yMax, ref zMax);

			_StartAabbMin = new Pnt(xMin, yMin, zMin);
			_StartAabbMax = new Pnt(xMax, yMax, zMax);
			_StartAabbW = xMax - xMin;
			_StartAabbH = yMax - yMin;

			var bndBox = new Bnd_Box(Pnt.Origin, new Pnt(_StartAabbW, _StartAabbH, 0));
			_SetActionBoxState(bndBox, new Trsf(_StartAabbMin.ToVec()), 0, 0);
		}

		/// <summary>
		/// Picks the idle hint from the current mode and box type. Rotate mode takes precedence
		/// over the box type.
		/// </summary>
		private void _UpdateHintMessage()
		{
			if (_ScaleAction == null)
				return;

			if (_ScaleAction.CurrentMode == BoxScaleLiveAction.OperationMode.Rotate)
			{
				SetHintMessage(TELVIBEX.Resources.Localization.Strings.Hint_Rotate_Black_Tilt);
			}
			else if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
			{
				SetHintMessage(TELVIBEX.Resources.Localization.Strings.Hint_AABB_Scale_Green);
			}
			else
			{
				SetHintMessage(TELVIBEX.Resources.Localization.Strings.Hint_OBB_Scale_Red);
			}
		}

		/// <summary>
		/// Scale previews are routed by box type. The _IsScaling flag stops _UpdateActions from
		/// re-snapshotting until _ScaleAction_Finished clears it.
		/// </summary>
		private void _ScaleAction_Preview(BoxScaleLiveAction sender, BoxScaleLiveAction.EventArgs args)
		{
			_IsScaling = true;

			if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
			{
				_ProcessAABBScale(args);
			}
			else
			{
				_ProcessOBBScale(args);
			}
		}

		/// <summary>
		/// Scales the start corners along their own edge directions about an anchor chosen from the
		/// handle direction. It then converts the result into preview scale, skew and position
		/// through _ApplySkewTransform, refits the OBB handle box, and shows the resulting size in
		/// the HUD.
		/// </summary>
		private void _ProcessOBBScale(BoxScaleLiveAction.EventArgs args)
		{
			SetHintMessage(TELVIBEX.Resources.Localization.Strings.Hint_OBB_Mode_Basic);

			var localC = _GetStartLocalCorners();
			Pnt p0 = localC[0];
			Pnt p1 = localC[1];
			Pnt p3 = localC[3];

			var edgeX = new Vec(p0, p1);
			var edgeY = new Vec(p0, p3);

			double geoW = edgeX.Magnitude();
			double geoH = edgeY.Magnitude();

			// The handle direction is captured once per drag, on its first preview, so later
			// preview events keep using the sign the drag began with.
			if (!_ScaleAxisReversed[8])
			{
				_ScaleAxisReversed[1] = args.Direction.X < 0;
				_ScaleAxisReversed[2] = args.Direction.Y < 0;
				_ScaleAxisReversed[8] = true;
			}

			// Each component is negated when its start direction was negative, so the delta keeps
			// the sign it had when the drag began.
			var delta = new XY(
				args.DeltaSum * args.Direction.X * (_ScaleAxisReversed[1] ? -1 : 1),
				args.DeltaSum * args.Direction.Y * (_ScaleAxisReversed[2] ? -1 : 1));

			bool isMaintainCenter = args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift);

			// With Shift held the box grows on both sides, so the delta is doubled to keep the
			// dragged edge under the cursor.
			if (isMaintainCenter)
			{
				delta.Multiply(2.0);
			}

			// With Control held, the resulting width and height snap to the grid and the delta is
			// recomputed from them. For example, width 12.3, delta 2.4 and grid step 1 give 14.7,
			// which snaps to 15, so the delta becomes 2.7.
			if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Control))
			{
				double gridStep = WorkspaceController.Workspace.GridStep;
				if (delta.X != 0)
				{
					double newW = geoW + delta.X;
					newW = Maths.RoundToNearest(newW, gridStep);
					delta.X = newW - geoW;
				}
				if (delta.Y != 0)
				{
					double newH = geoH + delta.Y;
					newH = Maths.RoundToNearest(newH, gridStep);
					delta.Y = newH - geoH;
				}
			}

			double newGeoW = geoW + delta.X;
			double newGeoH = geoH + delta.Y;

			// Sizes smaller than 0.001 in magnitude are clamped to ±0.001 with their sign kept.
			// Math.Sign returns 0 for an exact zero, which the next two lines turn into 0.001.
			if (Math.Abs(newGeoW) < 0.001) newGeoW = 0.001 * Math.Sign(newGeoW);
			if (Math.Abs(newGeoH) < 0.001) newGeoH = 0.001 * Math.Sign(newGeoH);
			if (newGeoW == 0) newGeoW = 0.001;
			if (newGeoH == 0) newGeoH = 0.001;

			// Scale factors are relative to the start size. A width of 20 resized to 30 gives
			// scaleX 1.5.
			double scaleX = newGeoW / geoW;
			double scaleY = newGeoH / geoH;

			// Anchor fractions run along edge X and edge Y: 0 is corner 0's side, 1 the opposite
			// side and 0.5 the middle. A positive handle direction anchors the opposite, zero
			// side, and no movement on an axis anchors its middle.
			double absAnchorX = 0, absAnchorY = 0;
			if (isMaintainCenter)
			{
				absAnchorX = 0.5;
				absAnchorY = 0.5;
			}
			else
			{
				if (args.Direction.X > 0) absAnchorX = 0;
				else if (args.Direction.X < 0) absAnchorX = 1;
				else absAnchorX = 0.5;

				if (args.Direction.Y > 0) absAnchorY = 0;
				else if (args.Direction.Y < 0) absAnchorY = 1;
				else absAnchorY = 0.5;
			}

			// The determinant is the signed area spanned by the two edges. Below 1e-10 the edges
			// are parallel and cannot serve as a basis.
			double det = edgeX.X * edgeY.Y - edgeX.Y * edgeY.X;
			var newOrigin = p0.Translated(edgeX.Multiplied(absAnchorX).Added(edgeY.Multiplied(absAnchorY)));

			var newWorldCorners = new Pnt[4];

			// Degenerate fallback: each corner is measured in an orthonormal frame built from edge
			// X, then scaled in that frame.
			if (Math.Abs(det) < 1e-10)
			{
				var ux = edgeX.Normalized();
				var uy = new Vec(-ux.Y, ux.X, 0);
				for (int i = 0; i < 4; i++)
				{
					var d_i = new Vec(newOrigin, localC[i]);
					double sx = d_i.Dot(ux) * scaleX;
					double sy = d_i.Dot(uy) * scaleY;
					newWorldCorners[i] = newOrigin.Translated(ux.Multiplied(sx).Added(uy.Multiplied(sy)));
				}
			}
			else
			{
				// Cramer's rule gives each corner's coordinates (A, B) relative to the anchor in
				// the edge basis. Scaling A and B along their own edges keeps any existing skew.
				for (int i = 0; i < 4; i++)
				{
					var localDelta = new Vec(newOrigin, localC[i]);
					double areaRatioA = (localDelta.X * edgeY.Y - localDelta.Y * edgeY.X) / det;
					double areaRatioB = (edgeX.X * localDelta.Y - edgeX.Y * localDelta.X) / det;

					var newLocalDelta = edgeX.Multiplied(areaRatioA * scaleX).Added(edgeY.Multiplied(areaRatioB * scaleY));
					newWorldCorners[i] = newOrigin.Translated(newLocalDelta);
				}
			}

			// Converts the body-local result into world space through the start placement.
			var startPlaceTrsf = new Trsf(_StartRotation, _StartPosition.ToVec());
			var bodyRelativeCorners = new Pnt[4];
			for (int i = 0; i < 4; i++)
			{
				bodyRelativeCorners[i] = newWorldCorners[i].Transformed(startPlaceTrsf);
			}

			// Records the new corners as a preview only. The entity is not changed until
			// _ScaleAction_Finished.
			_ApplySkewTransform(bodyRelativeCorners, true);

			// Once preview corners exist, the handle box follows them. Otherwise it is rebuilt
			// from the entity's committed state.
			if (_PreviewCorners != null)
			{
				_UpdateActionsForOBBWithPreviewCorners(_PreviewCorners);
			}
			else
			{
				_UpdateActionsForOBB();
			}

			// Returns the new corners to the start local frame so the HUD can read size and
			// mirroring along the text's own axes.
			var invRotTrsf = new Trsf(_StartRotation, Vec.Zero).Inverted();
			var localRelativeCorners = new Pnt[4];
			for (int i = 0; i < 4; i++)
			{
				localRelativeCorners[i] = bodyRelativeCorners[i].Translated(_StartPosition.ToVec().Reversed()).Transformed(invRotTrsf);
			}

			var newEdgeX = new Vec(localRelativeCorners[0], localRelativeCorners[1]);
			var newEdgeY = new Vec(localRelativeCorners[0], localRelativeCorners[3]);

			double newAbsW = Math.Abs(newEdgeX.X);
			double newAbsH = Math.Abs(newEdgeY.Y);

			// The measured corners already carry the start signs, so these are the resulting
			// flags. The suffix appears only when the result differs from the drag start.
			bool newIsMirrored = newEdgeX.X < 0;
			bool newIsFlippedY = newEdgeY.Y < 0;

			string sugSuffix = "";
			if (newIsMirrored != _StartIsMirrored || newIsFlippedY != _StartIsFlippedY)
			{
				if (newIsMirrored) sugSuffix += " (Mirrored)";
				if (newIsFlippedY) sugSuffix += " (FlippedY)";
			}

			if (_HudElements[0] == null)
			{
				_HudElements[0] = new LabelHudElement();
				Add(_HudElements[0]);
			}
			_HudElements[0].SetValue($"Size: {newAbsW:F2} x {newAbsH:F2} mm{sugSuffix}");
		}

		/// <summary>
		/// Inverts a world quadrilateral back to text parameters. The start placement is removed,
		/// the edges are divided by the base box size to get signed scales and skew tangents, and
		/// the body position is found by subtracting the rotated base-box minimum from corner 0.
		/// For example, a base width of 20 and a local edge 0→1 of (-40, 0) give scaleX 2,
		/// mirrored, and Y skew 0.
		/// </summary>
		private void _ApplySkewTransform(Pnt[] skewedCorners, bool isPreview = false)
		{
			var invRotTrsf = new Trsf(_StartRotation, Vec.Zero).Inverted();
			var localRelativeCorners = new Pnt[4];
			for (int i = 0; i < 4; i++)
			{
				localRelativeCorners[i] = skewedCorners[i].Translated(_StartPosition.ToVec().Reversed()).Transformed(invRotTrsf);
			}

			var skewedEdgeX = new Vec(localRelativeCorners[0], localRelativeCorners[1]);
			var skewedEdgeY = new Vec(localRelativeCorners[0], localRelativeCorners[3]);

			// The 1e-9 floor avoids dividing by zero for empty text.
			double refW = Math.Max(_StartGeoWidth, 1e-9);
			double refH = Math.Max(_StartGeoHeight, 1e-9);

			// Edge 0→1 over the width gives the signed X scale and the tangent of the Y skew. Edge
			// 0→3 over the height gives the signed Y scale and the tangent of the X skew, which
			// matches the mapping in _TransformToBodyLocal.
			double c_ltSH = skewedEdgeX.X / refW;
			double c_ltSK_y = skewedEdgeY.Y / refH;
			double c_ltSH_minus = skewedEdgeX.Y / refW;
			double c_ltSK = skewedEdgeY.X / refH;

			double appendLocalX = _StartGeoMinX;
			double appendLocalY = _StartGeoMinY;

			var startPlaceTrsf2 = new Trsf(_StartRotation, Vec.Zero);
			// The base box need not start at the body origin, so its rotated minimum corner is
			// removed from corner 0 to get the body position.
			Pnt appendBodyRel = new Pnt(appendLocalX, appendLocalY, 0).Transformed(startPlaceTrsf2);
			Pnt bodyPos = skewedCorners[0].Translated(appendBodyRel.ToVec().Reversed());

			// In preview mode it fills the _Preview fields and the outline lines. Otherwise it
			// writes the same values straight to the entity.
			if (isPreview)
			{
				_PreviewBodyPosition = bodyPos;
				_PreviewScaleX = Math.Abs(c_ltSH);
				_PreviewScaleY = Math.Abs(c_ltSK_y);
				_PreviewSkewAngle = Math.Atan(c_ltSK).ToDeg();
				_PreviewSkewAngleY = Math.Atan(c_ltSH_minus).ToDeg();
				_PreviewIsMirrored = c_ltSH < 0;
				_PreviewIsFlippedY = c_ltSK_y < 0;
				_PreviewCorners = skewedCorners;
				_EnsurePreviewLines();
				_UpdatePreviewLines(skewedCorners);
			}
			else
			{
				Entity.SetScaleCommitted(Math.Abs(c_ltSH), Math.Abs(c_ltSK_y));
				Entity.IsMirrored = c_ltSH < 0;
				Entity.IsFlippedY = c_ltSK_y < 0;
				Entity.SkewAngle = Math.Atan(c_ltSK).ToDeg();
				Entity.SkewAngleY = Math.Atan(c_ltSH_minus).ToDeg();
				Entity.Body.Position = bodyPos;
			}
		}

		/// <summary>
		/// Scales the world axis-aligned box about a fixed world anchor. It maps the text's start
		/// frame through that scale to get the preview scale, skew, mirroring and position, and
		/// draws the new rectangle as the preview outline and handle box.
		/// </summary>
		private void _ProcessAABBScale(BoxScaleLiveAction.EventArgs args)
		{
			SetHintMessage(TELVIBEX.Resources.Localization.Strings.Hint_AABB_Mode_Flip);
			// The handle direction is captured on the first preview only, the same way as in OBB
			// scaling.
			if (!_ScaleAxisReversed[8])
			{
				_ScaleAxisReversed[1] = args.Direction.X < 0;
				_ScaleAxisReversed[2] = args.Direction.Y < 0;
				_ScaleAxisReversed[8] = true;
			}

			double scaleX, scaleY, anchorX, anchorY;

			var delta = new XY(
				args.DeltaSum * args.Direction.X * (_ScaleAxisReversed[1] ? -1 : 1),
				args.DeltaSum * args.Direction.Y * (_ScaleAxisReversed[2] ? -1 : 1));

			bool isMaintainCenter = args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift);

			if (isMaintainCenter)
			{
				delta.Multiply(2.0);
			}

			// Sizes are relative to the start AABB. For example, width 50 with delta 10 gives newW
			// 60 and scaleX 1.2. A negative newW means the drag passed the opposite side.
			double newW = _StartAabbW + delta.X;
			double newH = _StartAabbH + delta.Y;

			scaleX = newW / _StartAabbW;
			scaleY = newH / _StartAabbH;

			// Tiny scale factors are clamped to ±0.001, and an exact zero becomes 0.001.
			if (Math.Abs(scaleX) < 0.001) scaleX = 0.001 * Math.Sign(scaleX);
			if (Math.Abs(scaleY) < 0.001) scaleY = 0.001 * Math.Sign(scaleY);
			if (scaleX == 0) scaleX = 0.001;
			if (scaleY == 0) scaleY = 0.001;

			// The anchor is the side opposite the dragged handle: the maximum when the start
			// direction was negative, otherwise the minimum. Shift moves it to the centre.
			anchorX = _ScaleAxisReversed[1] ? _StartAabbMax.X : _StartAabbMin.X;
			anchorY = _ScaleAxisReversed[2] ? _StartAabbMax.Y : _StartAabbMin.Y;

			if (isMaintainCenter)
			{
				anchorX = (_StartAabbMin.X + _StartAabbMax.X) / 2.0;
				anchorY = (_StartAabbMin.Y + _StartAabbMax.Y) / 2.0;
			}

			// The base-box minimum and the images of the local unit axes (p3 for X, p2 for Y, with
			// p1 as origin) carry the start scale, mirroring and skew. They are placed in the
			// world, scaled about the anchor, and the resulting edge vectors are read back in the
			// start rotation frame.
			double gs0 = _StartScaleX * (_StartIsMirrored ? -1 : 1);
			double gs1 = _StartScaleY * (_StartIsFlippedY ? -1 : 1);
			double tanSK = Math.Tan(_StartSkewAngle.ToRad());
			double tanSK_y = Math.Tan(_StartSkewAngleY.ToRad());

			var p0 = new Pnt(_StartGeoMinX, _StartGeoMinY, 0);
			var p1 = new Pnt(0, 0, 0);
			var p3 = new Pnt(gs0, tanSK_y, 0);
			var p2 = new Pnt(tanSK, gs1, 0);

			var trsf = new Trsf(_StartRotation, _StartPosition.ToVec());
			var wp0 = p0.Transformed(trsf);
			p1.Transform(trsf);
			p3.Transform(trsf);
			p2.Transform(trsf);

			// The local function captures anchorX, anchorY, scaleX and scaleY, so it must run
			// after they are final. Z is left unchanged.
			ScaleAboutAnchor(ref wp0);
			ScaleAboutAnchor(ref p1);
			ScaleAboutAnchor(ref p3);
			ScaleAboutAnchor(ref p2);

			// The new body position is the scaled base-box minimum less its rotated local offset.
			var unskewedP0 = p0.Transformed(new Trsf(_StartRotation, Vec.Zero));
			var appendPreview = new Pnt(wp0.X - unskewedP0.X, wp0.Y - unskewedP0.Y, wp0.Z - unskewedP0.Z);

			// Back in the start rotation frame, X of edge p1→p3 is the new signed X scale and its
			// Y is the tangent of the Y skew. Likewise, Y of edge p1→p2 is the signed Y scale and
			// its X is the tangent of the X skew.
			var absEdgeX = new Vec(p1, p3);
			var absEdgeY = new Vec(p1, p2);
			var invTrsf = new Trsf(_StartRotation, Vec.Zero).Inverted();
			absEdgeX.Transform(invTrsf);
			absEdgeY.Transform(invTrsf);

			_PreviewBodyPosition = appendPreview;
			_PreviewScaleX = Math.Abs(absEdgeX.X);
			_PreviewSkewAngleY = Math.Atan(absEdgeX.Y).ToDeg();
			_PreviewScaleY = Math.Abs(absEdgeY.Y);
			_PreviewSkewAngle = Math.Atan(absEdgeY.X).ToDeg();
			_PreviewIsMirrored = absEdgeX.X < 0;
			_PreviewIsFlippedY = absEdgeY.Y < 0;

			// When the handle or centre anchoring moves the minimum side, the box origin shifts by
			// the negated delta, halved under Shift. For example, dragging the minimum-side handle
			// with delta 10 moves the origin 10 in the negative direction, while the width becomes
			// 60.
			var transOffset = new Vec();
			if (delta.X != 0 && (_ScaleAxisReversed[1] | isMaintainCenter)) transOffset.X -= delta.X;
			if (delta.Y != 0 && (_ScaleAxisReversed[2] | isMaintainCenter)) transOffset.Y -= delta.Y;
			if (isMaintainCenter) transOffset.Scale(0.5);

			double baseW = Math.Max(Math.Abs(newW), 0.001);
			double baseH = Math.Max(Math.Abs(newH), 0.001);

			var previewOrigin = _StartAabbMin.Translated(transOffset);
			// A negative size means the box passed its anchor, so the origin moves to the new
			// minimum and the drawn width stays positive.
			if (newW < 0) previewOrigin.X += newW;
			if (newH < 0) previewOrigin.Y += newH;

			var corners = new[]
				{
					previewOrigin,
					new Pnt(previewOrigin.X + baseW, previewOrigin.Y, 0),
					new Pnt(previewOrigin.X + baseW, previewOrigin.Y + baseH, 0),
					new Pnt(previewOrigin.X, previewOrigin.Y + baseH, 0)
				};

			_PreviewCorners = corners;
			_EnsurePreviewLines();
			_UpdatePreviewLines(corners);

			// The handle box keeps the action's own current skew values.
			var bndBox = new Bnd_Box(Pnt.Origin, new Pnt(baseW, baseH, 0));
			_SetActionBoxState(bndBox, new Trsf(previewOrigin.ToVec()), _ScaleAction.SkewX, _ScaleAction.SkewY);

			if (_HudElements[0] == null)
			{
				_HudElements[0] = new LabelHudElement();
				Add(_HudElements[0]);
			}
			_HudElements[0].SetValue($"Scale: {scaleX:F2} x {scaleY:F2}");

			// Applies the scale about the anchor in place, on X and Y only.
			void ScaleAboutAnchor(ref Pnt p)
			{
				p.X = anchorX + (p.X - anchorX) * scaleX;
				p.Y = anchorY + (p.Y - anchorY) * scaleY;
			}
		}

		/// <summary>
		/// Writes the scale preview to the entity once, then resets preview state and HUD and
		/// re-snapshots. _IsScaling is cleared first so the final _UpdateActions takes a new
		/// snapshot.
		/// </summary>
		private void _ScaleAction_Finished(BoxScaleLiveAction sender, BoxScaleLiveAction.EventArgs args)
		{
			_IsScaling = false;

			// A transaction commit counts as its own undo step, so CommitChanges runs only for the
			// plain path and only when the drag actually moved.
			bool committed = false;
			if (_PreviewBodyPosition.HasValue)
			{
				Pnt position = _PreviewBodyPosition.Value;
				committed = _ApplyAffinePreview(position);
			}

			_RemovePreviewLines();
			_ResetPreviewState();

			// Commit a single undo entry for the entire scale operation
			if (!committed && !args.DeltaSum.IsEqual(0, double.Epsilon))
			{
				CommitChanges();
			}

			_HudElements.ForEach(Remove);
			_HudElements.Fill(null);
			RemoveHintMessage();
			_UpdateHintMessage();
			_UpdateActions();
		}

		/// <summary>
		/// Previews a translation of the start position. It draws the moved start corners and moves
		/// the handle box without writing to the entity.
		/// </summary>
		private void _ScaleAction_MovePreview(BoxScaleLiveAction sender, BoxScaleLiveAction.MoveEventArgs args)
		{
			_IsMoving = true;
			SetHintMessage(TELVIBEX.Resources.Localization.Strings.Hint_DragInsideBBox_Move);
			var delta = args.DeltaSum;

			// With Control held, the resulting position snaps to the grid rather than the delta.
			// For example, start X 3.2 with delta 1.5 gives 4.7, which snaps to 5, so the delta
			// becomes 1.8.
			if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Control))
			{
				double snappedX = Maths.RoundToNearest(_StartPosition.X + delta.X, WorkspaceController.Workspace.GridStep);
				double snappedY = Maths.RoundToNearest(_StartPosition.Y + delta.Y, WorkspaceController.Workspace.GridStep);
				delta = new Vec(snappedX - _StartPosition.X, snappedY - _StartPosition.Y, 0);
			}

			// The delta is a world translation in AABB and OBB mode alike, so it is used as it is.
			Vec worldDelta = delta;

			// The preview position is always derived from the start position, so each event
			// replaces the previous one rather than adding to it.
			_PreviewBodyPosition = _StartPosition.Translated(worldDelta);

			// The corners are placed by the start rotation and the preview position, which is the
			// body placement that a commit of this move would produce.
			var localC = _GetStartLocalCorners();
			var invRot = new Trsf(_StartRotation);
			invRot.SetTranslationPart(_PreviewBodyPosition.Value.ToVec());
			var skewedC = new Pnt[4];
			for (int i = 0; i < 4; i++)
			{
				skewedC[i] = localC[i].Transformed(invRot);
			}
			_PreviewCorners = skewedC;
			_EnsurePreviewLines();
			_UpdatePreviewLines(skewedC);

			// AABB mode only shifts the stored box origin. OBB mode refits the oriented box around
			// the moved placement.
			if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
			{
				var previewAabbMin = _StartAabbMin.Translated(worldDelta);
				_ScaleAction.SetTransformationDuringDrag(new Trsf(previewAabbMin.ToVec()));
			}
			else
			{
				_UpdateActionsForOBBWithPreview();
			}
		}

		/// <summary>
		/// Fits the OBB in the same way as _UpdateActionsForOBB from the start corners, then places
		/// it with the start rotation and the preview position. It requires _PreviewBodyPosition to
		/// have a value and uses the action's drag-time setter.
		/// </summary>
		private void _UpdateActionsForOBBWithPreview()
		{
			var localC = _GetStartLocalCorners();
			Pnt p0 = localC[0];
			Pnt p1 = localC[1];
			Pnt p3 = localC[3];

			var edgeX = new Vec(p0, p1);
			var edgeY = new Vec(p0, p3);

			double geoW = edgeX.Magnitude();
			Vec unitX = (geoW > 1e-9) ? edgeX.Multiplied(1.0 / geoW) : new Vec(1, 0, 0);
			Vec unitY = new Vec(-unitX.Y, unitX.X, 0);

			double shearGeoX = edgeY.Dot(unitX);
			double projectedGeoH = edgeY.Dot(unitY);
			bool isMirrored = (projectedGeoH < 0);
			double dispGeoH = Math.Abs(projectedGeoH);

			double baseW = Math.Max(geoW, 0.001);
			double baseH = Math.Max(dispGeoH, 0.001);
			var localBox = new Bnd_Box(Pnt.Origin, new Pnt(baseW, baseH, 0.1));

			double skewX = shearGeoX / baseH;

			Trsf trsf = new Trsf();
			if (isMirrored)
				trsf.SetMirror(Ax2.ZOX);

			double angle = Math.Atan2(unitX.Y, unitX.X);
			Trsf rotation = new Trsf();
			rotation.SetRotation(Ax1.OZ, angle);
			trsf = rotation.Multiplied(trsf);

			Trsf translation = new Trsf();
			translation.SetTranslation(p0.ToVec());
			trsf = translation.Multiplied(trsf);

			Trsf placementTrsf = new Trsf(_StartRotation);
			placementTrsf.SetTranslationPart(_PreviewBodyPosition.Value.ToVec());
			_ScaleAction.SetBoxStateDuringDrag(
				localBox, placementTrsf.Multiplied(trsf), Math.Atan(skewX), 0);
		}

		/// <summary>
		/// Writes only the body position, then clears the preview. One undo step is recorded when
		/// the total delta is not zero within 1e-10.
		/// </summary>
		private void _ScaleAction_MoveFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.MoveEventArgs args)
		{
			_IsMoving = false;

			// Commit the final body position to the real geometry
			if (_PreviewBodyPosition.HasValue)
			{
				_CommitPreviewTransform(() =>
				{
					Entity.Body.Position = _PreviewBodyPosition.Value;
				});
			}

			_RemovePreviewLines();
			_ResetPreviewState();

			// Commit a single undo entry for the entire move operation
			if (!args.DeltaSum.IsEqual(Vec.Zero, 1e-10, 1e-10))
			{
				CommitChanges();
			}

			_HudElements.ForEach(Remove);
			_HudElements.Fill(null);
			RemoveHintMessage();
			_UpdateHintMessage();
			_UpdateActions();
		}

		/// <summary>
		/// Previews a rotation about the Z axis through the action's rotation centre. Both the body
		/// position and the rotation are derived from the start placement.
		/// </summary>
		private void _ScaleAction_RotatePreview(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
		{
			if (!_IsRotating)
			{
				_IsRotating = true;
			}

			SetHintMessage(TELVIBEX.Resources.Localization.Strings.Hint_DragCorners_Rotate15);
			double angle = args.DeltaSum;

			// With Shift held the angle snaps to 15° steps. For example, 0.3 rad divided by 0.2618
			// rounds to 1, which gives 15°.
			if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift))
			{
				double step = 15.0 * (Math.PI / 180.0);
				angle = Math.Round(angle / step) * step;
			}

			var pivot = args.RotationCenter;
			var rotAx1 = new Ax1(pivot, Dir.DZ);
			var trsf = new Trsf();
			trsf.SetRotation(rotAx1, angle);

			// The body origin orbits the pivot, and the same Z rotation is composed in front of
			// the start rotation.
			var newPos = _StartPosition.Transformed(trsf);

			var deltaQuat = new Quaternion(Dir.DZ.ToVec(), angle);
			var newRot = deltaQuat.Multiplied(_StartRotation);

			_PreviewBodyPosition = newPos;
			_PreviewBodyRotation = newRot;

			// Update preview corners for OBB lines
			var localC = _GetStartLocalCorners();
			// The preview outline is the start world corners rotated about the pivot.
			var composedTrsf = new Trsf(_StartRotation, _StartPosition.ToVec());
			var newWorldCorners = new Pnt[4];
			var newWb = new Bnd_Box();
			for (int i = 0; i < 4; i++)
			{
				var p = localC[i].Transformed(composedTrsf);
				newWorldCorners[i] = p.Transformed(trsf);
				newWb.Add(newWorldCorners[i]);
			}
			_PreviewCorners = newWorldCorners;
			_EnsurePreviewLines();
			_UpdatePreviewLines(newWorldCorners);

			// A projected surface is shown through the action's own rotation preview, because no
			// outline lines exist in that case.
			if (_SurfaceProjection != null)
				sender.UpdateSurfaceRotationPreview(trsf);

			double rotDeg = angle * 180.0 / Math.PI;
			if (_HudElements[0] == null)
			{
				_HudElements[0] = new LabelHudElement();
				Add(_HudElements[0]);
			}
			_HudElements[0].SetValue("Rotation: " + rotDeg.ToInvariantString("F1") + "°");
		}

		/// <summary>
		/// Lets the action place the text on the projected surface first. If it handled the
		/// placement, the plain position and rotation writes are skipped, and so is the undo
		/// commit.
		/// </summary>
		private void _ScaleAction_RotateFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
		{
			_IsRotating = false;

			// Commit the final placement once
			bool handledSurface = false;
			_CommitPreviewTransform(() =>
			{
				Body body = Entity.Body;
				if (_PreviewBodyPosition.HasValue && _PreviewBodyRotation.HasValue)
				{
					handledSurface = sender.HandleSurfacePlacement(
						_PreviewBodyPosition.Value, _PreviewBodyRotation.Value);
				}
				if (handledSurface)
					return;

				if (_PreviewBodyPosition.HasValue)
					body.Position = _PreviewBodyPosition.Value;
				if (_PreviewBodyRotation.HasValue)
					body.Rotation = _PreviewBodyRotation.Value;
			});

			_RemovePreviewLines();
			_ResetPreviewState();

			// Commit a single undo entry for the entire rotation operation
			if (!handledSurface && !args.DeltaSum.IsEqual(0, 1e-10))
			{
				CommitChanges();
			}

			_HudElements.ForEach(Remove);
			_HudElements.Fill(null);
			RemoveHintMessage();
			_UpdateHintMessage();
			_UpdateActions();
		}

		/// <summary>
		/// On the first event of a skew drag it records the handle, captures the start world
		/// corners and box and creates outline lines. Each event then shears those corners from the
		/// fixed start box and turns them into a preview through _ApplySkewTransform.
		/// </summary>
		private void _ScaleAction_SkewPreview(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
		{
			if (!_IsSkewing)
			{
				_IsSkewing = true;
				_SkewHandleIndex = args.HandleIndex;

				// Start data is captured only while _StartCorners is empty. SkewFinished clears it
				// so the next skew captures afresh.
				if (_StartCorners == null || _StartCorners.Length == 0)
				{
					var trsf = Entity.Body.GetTransformation();
					var localC = _GetLocalCorners();
					_StartCorners = new Pnt[localC.Length];
					_StartBox = new Bnd_Box();
					for (int i = 0; i < localC.Length; i++)
					{
						_StartCorners[i] = localC[i].Transformed(trsf);
						_StartBox.Add(_StartCorners[i]);
					}

					_StartPosition = Entity.Body.Position;
					_StartRotation = Entity.Body.Rotation;
					_StartSkewAngle = Entity.SkewAngle;
					_StartSkewAngleY = Entity.SkewAngleY;

					// A zero base size would break the scale division in _ApplySkewTransform, so
					// the base box is re-read here.
					if (_StartGeoWidth <= 1e-9 || _StartGeoHeight <= 1e-9)
					{
						var baseB = Entity.GetBaseBox2d();
						double minX = 0, minY = 0, maxX = 0, maxY = 0;
						baseB.Get(ref minX, ref minY, ref maxX, ref maxY);
						_StartGeoWidth = Math.Abs(maxX - minX);
						_StartGeoHeight = Math.Abs(maxY - minY);
						_StartGeoMinX = minX;
						_StartGeoMinY = minY;
					}
				}

				// Outline lines are created only without a surface projection.
				if (_SurfaceProjection == null)
				{
					_SkewObbLines = new HintLine[4];
					for (int i = 0; i < 4; i++)
					{
						_SkewObbLines[i] = new HintLine(WorkspaceController, HintStyle.Solid)
						{
							Color = Core.Colors.ActionBlue
						};
						Add(_SkewObbLines[i]);
					}
				}
			}

			SetHintMessage(TELVIBEX.Resources.Localization.Strings.Hint_DragMidpoints_Skew);

			// Without start corners there is nothing to shear.
			if (_StartCorners == null || _StartCorners.Length == 0)
			{
				return;
			}

			double angle = args.DeltaSum;
			// With Shift held the angle snaps to 5° steps (about 0.0873 rad).
			if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift))
			{
				double step = 5.0 * (Math.PI / 180.0);
				angle = Math.Round(angle / step) * step;
			}

			// Handles 5 and 6 negate the angle so the drag direction matches the shear direction
			// on those sides.
			if (args.HandleIndex == 5 || args.HandleIndex == 6)
			{
				angle = -angle;
			}

			_CurrentSkewAngle = angle;
			Pnt minPt = _StartBox.CornerMin();
			Pnt maxPt = _StartBox.CornerMax();
			double tanAngle = Math.Tan(angle);

			var skewedCorners = new Pnt[4];
			for (int i = 0; i < 4; i++)
			{
				var p = _StartCorners[i];
				double newX = p.X;
				double newY = p.Y;

				// Each handle shears about one edge of the start box, which stays fixed. For
				// handle 4, corners on the maximum-Y edge stay put, and a corner 10 below it moves
				// 10·tan(angle) in X, so 45° gives a shift of 10. Handles 6 and 7 pin the minimum
				// edges.
				switch (args.HandleIndex)
				{
					case 4: newX = p.X + (maxPt.Y - p.Y) * tanAngle; break;
					case 5: newY = p.Y + (maxPt.X - p.X) * tanAngle; break;
					case 6: newX = p.X + (p.Y - minPt.Y) * tanAngle; break;
					case 7: newY = p.Y + (p.X - minPt.X) * tanAngle; break;
				}

				skewedCorners[i] = new Pnt(newX, newY, p.Z);
			}

			if (_SkewObbLines != null)
			{
				_SkewObbLines[0].Set(skewedCorners[0], skewedCorners[1]);
				_SkewObbLines[1].Set(skewedCorners[1], skewedCorners[2]);
				_SkewObbLines[2].Set(skewedCorners[2], skewedCorners[3]);
				_SkewObbLines[3].Set(skewedCorners[3], skewedCorners[0]);
			}

			// Update Box Editor (no body transformation because corners already world)
			var skewWb = new Bnd_Box();
			// The skewed corners are already in world space, so the handle box takes their bounds
			// with an identity transform.
			foreach (var c in skewedCorners) skewWb.Add(c);
			_SetActionBoxState(skewWb, Trsf.Identity, 0, 0);

			// Show angle while skewing
			double angleDeg = angle * 180.0 / Math.PI;
			if (_HudElements[0] == null)
			{
				_HudElements[0] = new LabelHudElement();
				Add(_HudElements[0]);
			}
			_HudElements[0].SetValue("Skew: " + angleDeg.ToInvariantString("F1") + "°");

			// Runs last so the preview reflects this event's sheared corners.
			_ApplySkewTransform(skewedCorners, true);
		}

		/// <summary>
		/// Removes the skew outline and commits the skew preview. CommitChanges is called only when
		/// the plain path was used. It then clears all skew-drag state so the final _UpdateActions
		/// takes a new snapshot.
		/// </summary>
		private void _ScaleAction_SkewFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
		{
			if (_SkewObbLines != null)
			{
				foreach (var l in _SkewObbLines)
				{
					if (l != null) Remove(l);
				}
				_SkewObbLines = null;
			}

			if (_PreviewBodyPosition.HasValue)
			{
				Pnt position = _PreviewBodyPosition.Value;
				if (!_ApplyAffinePreview(position))
				{
					CommitChanges();
				}
			}

			_RemovePreviewLines();
			_ResetPreviewState();

			// The flag must be cleared before _UpdateActions, which takes no snapshot while any
			// drag flag is set.
			_IsSkewing = false;
			_CurrentSkewAngle = 0.0;
			_SkewHandleIndex = -1;
			_StartCorners = null;
			_StartBox = null;

			_HudElements.ForEach(Remove);
			_HudElements.Fill(null);
			RemoveHintMessage();
			_UpdateHintMessage();
			_UpdateActions();
		}

		/// <summary>
		/// A mode or box-type change alters the hint and the handle box layout, so both are
		/// rebuilt.
		/// </summary>
		private void _ScaleAction_ModeChanged(BoxScaleLiveAction sender, BoxScaleLiveAction.OperationMode mode)
		{
			_UpdateHintMessage();
			_UpdateActions();
		}

		private void _ScaleAction_BoxTypeChanged(BoxScaleLiveAction sender, BoxScaleLiveAction.BoundingBoxType boxType)
		{
			_UpdateHintMessage();
			_UpdateActions();
		}

		/// <summary>
		/// Registers TextEditor through RegisterEditor.
		/// </summary>
		[AutoRegister]
		internal static void Register()
		{
			RegisterEditor<TextEditor>();
		}
	}
}
