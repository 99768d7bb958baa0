/*
 * Turns per-axis scale input into factors and applies a scale of one captured body from a dialog.
 * ModelScaleInputDraft ties each axis's ratio and final-size fields through the captured size, so
 * editing one refills the other, or all six fields when SameRatio is on; TryGetFactors then yields
 * the three factors. ModelScaleSession captures the selected body. BeginPrepare makes a
 * ScaleRequest whose PrepareAsync builds geometry on a pool thread, and Apply publishes that
 * geometry on the dispatcher thread as an undo step. A change to the target disposes the session,
 * and so does a newer session for the same body.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Dialogs
{
	/// <summary>
	/// Editable ratio and final-size text for the three scale axes of a captured size.
	/// </summary>
	internal sealed class ModelScaleInputDraft
	{
		/// <summary>
		/// Holds either a number set by the draft or text typed by the user; a derived number is
		/// read back as stored, so its G12 display text costs no precision.
		/// </summary>
		internal sealed class Field
		{
			private double _derived;
			private bool _hasDerived;

			internal string Text { get; private set; }

			internal void SetDerived(double value)
			{
				_derived = value;
				_hasDerived = true;
				Text = value.ToString("G12", CultureInfo.InvariantCulture);
			}

			internal void SetAuthored(string text)
			{
				Text = text ?? string.Empty;
				_hasDerived = false;
			}

			/// <summary>
			/// Authored text starting with '=' is evaluated as an expression from the next
			/// character; other text must parse as an invariant-culture float, so '1,5' fails.
			/// Null, unparseable or non-finite input returns false.
			/// </summary>
			internal bool TryRead(out double value)
			{
				if (_hasDerived)
				{
					value = _derived;
					return double.IsFinite(value);
				}

				string trimmed = Text?.Trim();
				double? parsed = trimmed?.StartsWith("=", StringComparison.Ordinal) == true
					? TELVIBEX.Common.Evaluator.Evaluator.EvaluateExpression(trimmed[1..], out _)
					: double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out double numeric)
						? numeric : (double?)null;
				value = parsed.GetValueOrDefault();
				return parsed.HasValue && double.IsFinite(value);
			}
		}

		internal readonly Field[] Ratios = { new(), new(), new() };
		internal readonly Field[] Sizes = { new(), new(), new() };

		/// <summary>
		/// Per axis, true when the size field rather than the ratio field is the input that
		/// TryGetFactors reads; the other field on that axis is derived from it.
		/// </summary>
		private readonly bool[] _sizeAuthority = new bool[3];
		private readonly double[] _baseline = new double[3];
		/// <summary>
		/// The field edited last; with SameRatio on, its factor drives all three axes.
		/// </summary>
		private int _lastAxis;
		private bool _lastSize;

		internal bool SameRatio { get; private set; }

		internal ModelScaleInputDraft(double[] dimensions) => Reset(dimensions);

		/// <summary>
		/// A size needs a positive baseline because its factor is size divided by baseline.
		/// </summary>
		internal bool CanEditSize(int axis)
			=> _baseline[axis] > 0d;

		internal void Reset(double[] dimensions)
		{
			// Each axis restarts at ratio 1 and its captured size, with the ratio as the input
			// field.
			if (dimensions is not { Length: 3 })
				throw new ArgumentException(nameof(dimensions));
			for (int axis = 0; axis < 3; axis++)
			{
				if (!double.IsFinite(dimensions[axis]) || dimensions[axis] < 0d)
					throw new ArgumentOutOfRangeException(nameof(dimensions));
				_baseline[axis] = dimensions[axis];
				Ratios[axis].SetDerived(1d);
				Sizes[axis].SetDerived(dimensions[axis]);
				_sizeAuthority[axis] = false;
			}
			_lastAxis = 0;
			_lastSize = false;
		}

		internal void SetSameRatio(bool enabled)
		{
			SameRatio = enabled;
			if (enabled)
				RefreshLinkedFields();
		}

		/// <summary>
		/// Size edits on a zero-baseline axis are dropped. Unlinked, a valid entry refills the same
		/// axis's other field: with baseline 20, size '50' gives ratio 2.5 and ratio '3' gives size
		/// 60. Invalid text leaves the other field as it was.
		/// </summary>
		internal void Edit(int axis, bool size, string text)
		{
			if (size && !CanEditSize(axis))
				return;
			(size ? Sizes[axis] : Ratios[axis]).SetAuthored(text);
			_sizeAuthority[axis] = size;
			_lastAxis = axis;
			_lastSize = size;
			if (SameRatio)
				RefreshLinkedFields();
			else if (TryFactor(axis, size, out double factor))
			{
				double derived = _baseline[axis] * factor;
				if (!double.IsFinite(derived))
					return;
				if (size) Ratios[axis].SetDerived(factor);
				else Sizes[axis].SetDerived(derived);
			}
		}

		/// <summary>
		/// Spreads the last edited field's factor to every axis, changing nothing if any axis would
		/// overflow. With baselines (10, 20, 0) and size Y typed as 40, every ratio shows 2, sizes
		/// X and Z become 20 and 0, size Y keeps its text, and only Y stays size-driven.
		/// </summary>
		private void RefreshLinkedFields()
		{
			if (!TryFactor(_lastAxis, _lastSize, out double factor))
				return;
			for (int axis = 0; axis < 3; axis++)
			{
				if (!double.IsFinite(_baseline[axis] * factor))
					return;
			}
			for (int axis = 0; axis < 3; axis++)
			{
				if (axis != _lastAxis || _lastSize)
					Ratios[axis].SetDerived(factor);
				if (axis != _lastAxis || !_lastSize)
					Sizes[axis].SetDerived(_baseline[axis] * factor);
				_sizeAuthority[axis] = axis == _lastAxis && _lastSize;
			}
		}

		/// <summary>
		/// A ratio is used as the factor directly and a size is divided by the baseline; zero,
		/// negative, unreadable or non-finite values fail.
		/// </summary>
		private bool TryFactor(int axis, bool size, out double factor)
		{
			factor = 0d;
			if (size && !CanEditSize(axis))
				return false;
			if (!(size ? Sizes[axis] : Ratios[axis]).TryRead(out double raw) || raw <= 0d)
				return false;
			factor = size ? raw / _baseline[axis] : raw;
			return double.IsFinite(factor) && factor > 0d;
		}

		/// <summary>
		/// On failure, badAxis and badSize name the field to flag: the last edited field when
		/// linked, otherwise the first axis whose input fails. An axis still at its reset state
		/// yields factor 1.
		/// </summary>
		internal bool TryGetFactors(out double[] factors, out int badAxis, out bool badSize)
		{
			factors = new double[3];
			badAxis = _lastAxis;
			badSize = _lastSize;
			if (SameRatio)
			{
				if (!TryFactor(_lastAxis, _lastSize, out double shared))
					return false;
				for (int axis = 0; axis < 3; axis++)
					factors[axis] = shared;
			}
			else
			{
				for (int axis = 0; axis < 3; axis++)
				{
					if (!TryFactor(axis, _sizeAuthority[axis], out factors[axis]))
					{
						badAxis = axis;
						badSize = _sizeAuthority[axis];
						return false;
					}
				}
			}
			// Valid factors still fail when a baseline times its factor overflows.
			for (int axis = 0; axis < 3; axis++)
			{
				if (!double.IsFinite(_baseline[axis] * factors[axis]))
				{
					badAxis = SameRatio ? _lastAxis : axis;
					badSize = SameRatio ? _lastSize : _sizeAuthority[axis];
					return false;
				}
			}
			return true;
		}
	}

	/// <summary>
	/// Dialog-scoped model-scale session. The selected body is captured once, results are applied
	/// on the UI thread, and the session disposes itself when the captured target changes.
	/// </summary>
	internal sealed class ModelScaleSession : IDisposable
	{
		/// <summary>
		/// Maps each body to its live session through a weak reference, so the table keeps neither
		/// body nor session alive; a new session uses it to find and dispose the previous one.
		/// </summary>
		private static readonly ConditionalWeakTable<Body, WeakReference<ModelScaleSession>> Sessions = new();
		/// <summary>
		/// One single-slot gate per body, shared by every session on that body, so only one request
		/// at a time prepares geometry for it.
		/// </summary>
		private static readonly ConditionalWeakTable<Body, SemaphoreSlim> WorkerGates = new();

		/// <summary>
		/// One captured scale request. It can be prepared only once; cancellation is cooperative.
		/// </summary>
		internal sealed class ScaleRequest
		{
			private readonly double _x, _y, _z;
			private readonly ModelScalePivot _pivot;
			private readonly SemaphoreSlim _worker;
			private readonly CancellationToken _token;
			private readonly object _resultLock = new();
			private PreparedModelScaleGeometry _prepared;
			private int _started;

			internal ModelScaleGeometrySnapshot Snapshot { get; }

			internal bool IsCancellationRequested => _token.IsCancellationRequested;

			internal ScaleRequest(ModelScaleGeometrySnapshot snapshot, double x, double y, double z,
				ModelScalePivot pivot, SemaphoreSlim worker, CancellationToken token)
			{
				Snapshot = snapshot;
				_x = x; _y = y; _z = z; _pivot = pivot;
				_worker = worker;
				_token = token;
			}

			internal void DiscardPrepared()
			{
				lock (_resultLock)
				{
					_prepared?.Dispose();
					_prepared = null;
				}
			}

			internal Task<PreparedModelScaleGeometry> PrepareAsync()
			{
				// Only the first caller gets past the exchange. The gate wait sits before the try,
				// so a wait cancelled by the token never releases a slot it did not take.
				if (Interlocked.Exchange(ref _started, 1) != 0)
					throw new InvalidOperationException("A model-scale request can be prepared only once.");
				return Task.Run(async () =>
				{
					await _worker.WaitAsync(_token).ConfigureAwait(false);
					try
					{
						var prepared = Snapshot.Prepare(_x, _y, _z, _pivot, _token);
						// Because CancelPending cancels before discarding, the lock ensures that
						// either DiscardPrepared finds and disposes the stored result or this step
						// sees the cancellation and disposes it here.
						lock (_resultLock)
						{
							if (_token.IsCancellationRequested)
							{
								prepared.Dispose();
								_token.ThrowIfCancellationRequested();
							}
							return _prepared = prepared;
						}
					}
					finally
					{
						_worker.Release();
					}
				}, _token);
			}
		}

		private readonly WorkspaceController _workspace;
		private readonly Model _document;
		private readonly UndoHandler _undo;
		/// <summary>
		/// The thread that builds the session; BeginPrepare, Apply, CancelPending and Dispose
		/// verify they run on it.
		/// </summary>
		private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
		private readonly Quaternion _rotation;
		private readonly SemaphoreSlim _worker;
		private CancellationTokenSource _cancellation;
		private ScaleRequest _request;
		/// <summary>
		/// Pose at capture; IsAvailable fails on any later change except the position that a
		/// published scale moves the body to.
		/// </summary>
		private Pnt _position;
		private bool _disposed;
		/// <summary>
		/// True while this session publishes, so its own body and shape notifications do not
		/// dispose it.
		/// </summary>
		private bool _writing;

		internal Body Body { get; }
		internal Shape Shape { get; private set; }

		internal static ModelScaleSession CaptureSelection()
		{
			var workspace = InteractiveContext.Current?.WorkspaceController;
			// Captures only a first selected Body with a supported shape that its model still
			// resolves by Guid to the same object; otherwise, or when the new session is
			// unavailable, null is returned.
			if (workspace?.Selection?.SelectedEntities.FirstOrDefault() is not Body body ||
				!ModelScaleGeometrySnapshot.Supports(body.Shape) || body.Model is not { } document ||
				!document.Contains(body) || !ReferenceEquals(document.FindInstance(body.Guid), body))
				return null;
			var session = new ModelScaleSession(workspace, document, body);
			if (session.IsAvailable)
				return session;
			session.Dispose();
			return null;
		}

		private ModelScaleSession(WorkspaceController workspace, Model document, Body body)
		{
			// Remove comes before Add because ConditionalWeakTable.Add throws on an existing key.
			if (Sessions.TryGetValue(body, out var previous) && previous.TryGetTarget(out var oldSession))
				oldSession.Dispose();
			Sessions.Remove(body);
			Sessions.Add(body, new WeakReference<ModelScaleSession>(this));
			_worker = WorkerGates.GetValue(body, _ => new SemaphoreSlim(1, 1));
			_workspace = workspace;
			_document = document;
			_undo = document.UndoHandler;
			Body = body;
			Shape = body.Shape;
			_position = body.Position;
			_rotation = body.Rotation;
			Body.PropertyChanged += BodyChanged;
			Shape.PropertyChanged += ShapeChanged;
			// These static events hold this session until Dispose unsubscribes.
			Entity.EntityRemoved += EntityRemoved;
			Layer.InteractivityChanged += LayerChanged;
			UserAccessRuntime.Changed += AccessChanged;
		}

		internal bool IsAvailable
		{
			get
			{
				// Requires workspace, document, body and shape to still reference one another, the
				// pose to match the capture within 1e-12, transform permission and an unlocked
				// layer.
				if (_disposed || _workspace?.IsDisposed != false || !ReferenceEquals(_workspace.Workspace.Model, _document) ||
					!_document.Workspaces.Contains(_workspace.Workspace) || !ReferenceEquals(Body.Model, _document) ||
					!_document.Contains(Body) || !ReferenceEquals(_document.FindInstance(Body.Guid), Body) ||
					!ReferenceEquals(Body.Shape, Shape) || !ReferenceEquals(Shape.Body, Body) ||
					!ReferenceEquals(Shape.OwnerDocument, _document) || !ReferenceEquals(_document.FindInstance(Shape.Guid), Shape) ||
					!Body.Position.IsEqual(_position, 1e-12) || !Body.Rotation.IsEqual(_rotation) ||
					!UserAccessRuntime.HasPermission(UserPermission.TransformEntities))
					return false;
				return Body.Layer?.IsLocked != true;
			}
		}

		internal ScaleRequest BeginPrepare(double x, double y, double z, ModelScalePivot pivot)
		{
			_dispatcher.VerifyAccess();
			// A new request first cancels and discards the previous one.
			CancelPending();
			if (!IsAvailable)
				throw new InvalidOperationException("The captured model-scale target is no longer editable.");
			ModelScaleGeometrySnapshot.Validate(x, y, z, pivot);
			var snapshot = ModelScaleGeometrySnapshot.Capture(Shape, x != 1 || y != 1 || z != 1);
			_cancellation = new CancellationTokenSource();
			return _request = new ScaleRequest(snapshot, x, y, z, pivot, _worker, _cancellation.Token);
		}

		internal bool Apply(ScaleRequest request, PreparedModelScaleGeometry result)
		{
			_dispatcher.VerifyAccess();
			// A stale target ends the session; a result for a replaced, cancelled or outdated
			// request is refused without touching the model.
			if (!IsAvailable) { Dispose(); return false; }
			if (request is null || !ReferenceEquals(_request, request) || result is null ||
				result.IsDisposed || !ReferenceEquals(request.Snapshot, result.Snapshot) ||
				!request.Snapshot.IsCurrent || request.IsCancellationRequested)
				return false;
			// A no-op result is dropped and reported as success with no undo step.
			if (result.IsNoOp)
			{
				result.Dispose();
				CancelPending();
				return true;
			}
			// Seal the pending undo baseline before the result is published.
			if (_undo.CreatePendingCheckpoint() != 0)
				_undo.Commit();
			// Checks repeat after that commit, before anything is written.
			if (!IsAvailable || !request.Snapshot.IsCurrent || request.IsCancellationRequested)
				return false;

			_writing = true;
			try
			{
				result.Publish();
				AdoptPublishedTarget(result);
				_undo.Commit();
				_workspace.Invalidate(false, false);
				// Releases the request, disposes its stored result and clears the token source.
				CancelPending();
				return true;
			}
			finally { _writing = false; }
		}

		private void AdoptPublishedTarget(PreparedModelScaleGeometry result)
		{
			// Without a PublishedPosition the captured position is expected; if the body does not
			// hold the published shape at that pose, the session ends.
			var target = result.PublishedPosition ?? _position;
			if (!ReferenceEquals(Body.Shape, result.PublishedShape) || !Body.Position.IsEqual(target, 1e-12) ||
				!Body.Rotation.IsEqual(_rotation))
			{
				Dispose();
				return;
			}
			// Moves the shape subscription to the published shape so its edits invalidate and
			// Dispose detaches from the right object.
			if (!ReferenceEquals(Shape, result.PublishedShape))
			{
				Shape.PropertyChanged -= ShapeChanged;
				Shape = result.PublishedShape;
				Shape.PropertyChanged += ShapeChanged;
			}
			_position = target;
			if (!IsAvailable)
				Dispose();
		}

		internal void CancelPending()
		{
			_dispatcher.VerifyAccess();
			_cancellation?.Cancel();
			_request?.DiscardPrepared();
			_request = null;
			_cancellation?.Dispose();
			_cancellation = null;
		}

		private void BodyChanged(object sender, PropertyChangedEventArgs args)
		{
			// Outside publishing, a change of shape, position or rotation, or a move onto a locked
			// layer, ends the session.
			if (!_writing && args.PropertyName is nameof(Body.Shape) or nameof(Body.Position) or nameof(Body.Rotation))
				Invalidate();
			else if (!_writing && args.PropertyName == nameof(Body.LayerId) && Body.Layer?.IsLocked == true)
				Invalidate();
		}

		private void ShapeChanged(object sender, PropertyChangedEventArgs args)
		{
			if (_writing)
				return;
			// Geometry data changes invalidate for any shape; parameter changes do so only for
			// shapes PrimitiveModelScale supports.
			if (args.PropertyName is "Data" or "GeometryState" or "SourcePath")
				Invalidate();
			else if (PrimitiveModelScale.Supports(Shape) && args.PropertyName is
				"DimensionX" or "DimensionY" or "DimensionZ" or
				"IsReversed" or "Radius" or "Height" or
				"SegmentAngle" or "MinLatitude" or "MaxLatitude")
				Invalidate();
		}

		private void EntityRemoved(Entity entity)
		{
			if (ReferenceEquals(entity, Body) || ReferenceEquals(entity, Shape))
				Invalidate();
		}

		private void LayerChanged(Layer layer)
		{
			if (ReferenceEquals(Body.Layer, layer) && layer.IsLocked)
				Invalidate();
		}

		private void AccessChanged(object sender, EventArgs args)
		{
			if (!UserAccessRuntime.HasPermission(UserPermission.TransformEntities))
				Invalidate();
		}

		/// <summary>
		/// Notifications may come from other threads while Dispose must run on the dispatcher
		/// thread, so it is posted there asynchronously.
		/// </summary>
		private void Invalidate()
		{
			if (_dispatcher.CheckAccess())
				Dispose();
			else
				_dispatcher.BeginInvoke(new Action(Dispose));
		}

		public void Dispose()
		{
			_dispatcher.VerifyAccess();
			if (_disposed)
				return;
			_disposed = true;
			CancelPending();
			Body.PropertyChanged -= BodyChanged;
			Shape.PropertyChanged -= ShapeChanged;
			Entity.EntityRemoved -= EntityRemoved;
			Layer.InteractivityChanged -= LayerChanged;
			UserAccessRuntime.Changed -= AccessChanged;
			// Removes the registration only while it still names this session, so an older session
			// never unregisters a newer one.
			if (Sessions.TryGetValue(Body, out var stored) && stored.TryGetTarget(out var session) &&
				ReferenceEquals(session, this))
				Sessions.Remove(Body);
		}
	}
}
