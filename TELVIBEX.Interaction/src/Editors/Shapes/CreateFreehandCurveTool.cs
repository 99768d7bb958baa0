using System;
using System.Collections.Generic;
using System.Windows.Input;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;
using Pnt = TELVIBEX.Occt.Pnt;

namespace TELVIBEX.Interaction.Editors.Shapes;

/// <summary>
/// Freehand curve creation: the stroke follows the working plane; a mouse-down starts drawing, drag builds
/// the stroke from the mouse trajectory (crossings included), releasing the button completes the stroke, and
/// the tool remains active until <see cref="Tool.Stop"/>.
/// </summary>
/// <remarks>
/// Stroke points live in the working plane's local frame (as required by <see cref="Shape.Points"/>) and the
/// body is placed with <see cref="Body.Position"/>/<see cref="Body.Rotation"/>, so the same body works whether
/// the host plane is XY or rotated — consistent with the other plane tools. Points are recorded only while the
/// pointer is dragging.
/// </remarks>
public class CreateFreehandCurveTool : Tool
{
	/// <summary>Number of segments per preview body; a full chunk is retired and a new one started.</summary>
	private const int SegmentsPerChunk = 64;

	/// <summary>Minimum distance between successive recorded points (in the working plane).</summary>
	private const double MinDistanceThreshold = 0.5;

	private PrimitiveGridSnap _GridSnap;
	private readonly List<Pnt> _Points = new();
	private readonly List<VisualShape> _PreviewVisuals = new();
	private Coord2DHudElement _CoordHudElement;
	private ValueHudElement _PointsCountHud;

	private Model _Owner;
	private Layer _Layer;
	private int _Pen;
	private TELVIBEX.Common.Color _Color;
	private Pln _Plane;
	private Quaternion _Rotation;
	private Trsf _WorldToLocal;
	private Pnt _Origin;           // first point, world (body position)
	private Pnt _LastPoint;        // last recorded point, world
	private int _PresentedCount;   // points already turned into visuals
	private int _ChunkStart;       // first point of the open (tail) chunk
	private FreehandCurve _Tail;   // editable body of the open chunk
	private bool _IsDragging;      // pointer held down

	public override bool AllowEditorTools => true;

	/// <summary>
	/// True while this instance is active and still owns the document being created in.
	/// </summary>
	private bool OwnsDocument => IsActive &&
		!WorkspaceController.IsDisposed &&
		ReferenceEquals(InteractiveContext.Current?.WorkspaceController, WorkspaceController) &&
		ReferenceEquals(WorkspaceController.Workspace.Model, _Owner) &&
		ReferenceEquals(CoreContext.Current?.Document, _Owner);

	protected override bool OnStart()
	{
		_Owner = WorkspaceController.Workspace.Model;
		// The snap refresh projects onto the plane frozen at mouse-down while dragging, otherwise onto the
		// current working plane.
		_GridSnap = new PrimitiveGridSnap(WorkspaceController, InteractiveContext.Current, modifiers =>
		{
			Pln plane = _IsDragging ? _Plane : WorkspaceController.Workspace.WorkingPlane;
			if (_GridSnap.TryRefresh(plane, modifiers, out var world))
			{
				_GridSnap.SetEffectivePoint(world);
			}
		});
		WorkspaceController.Selection.SelectEntity(null, SelectionManager.SelectionMode.Exclusive);
		SetCursor(Cursors.Move);
		SetHintMessage(Strings.Hint_HoldDragCurve);

		_CoordHudElement = new Coord2DHudElement();
		_PointsCountHud = new ValueHudElement
		{
			Label = Tr.T("Common_Points") + ":",
			Units = ValueUnits.None
		};
		Add(_CoordHudElement);
		Add(_PointsCountHud);
		return true;
	}

	protected override void Cleanup()
	{
		// Preview visuals are removed while the snap still exists; the snap is released only
		// afterwards.
		_ResetStroke();
		_GridSnap?.Dispose();
		_GridSnap = null;
		base.Cleanup();
	}

	public override bool OnMouseDown(MouseEventData data)
	{
		if (!OwnsDocument)
		{
			return false;
		}

		if (_IsDragging) // extra mouse button presses don't restart the stroke
		{
			return true;
		}

		// The plane is frozen for the whole stroke. Later moves, the release point and the snap
		// refresh all project onto it, even if the working plane changes mid-drag.
		_Plane = WorkspaceController.Workspace.WorkingPlane;
		// Snap point at the act of drawing: it feeds the body position and first point.
		if (!_GridSnap.TryGetPoint(data, _Plane, out var world))
		{
			return false;
		}

		_GridSnap.SetEffectivePoint(world);
		_Origin = world;
		_Rotation = WorkspaceController.Workspace.GetWorkingPlaneRotation();
		// This is the inverse of the body placement (working-plane rotation plus translation to
		// the first point). World points map into the frame that Body.Position/Rotation map back,
		// and the first point becomes the local origin.
		_WorldToLocal = new Trsf(_Rotation, new Vec(world.X, world.Y, world.Z)).Inverted();
		_Layer = _Owner.Layers.ActiveLayer;
		var pen = _Owner.Pens?.GetPen(_Owner.Pens.CurrentIndex);
		_Pen = pen?.Index ?? 0;
		uint argb = pen?.ColorArgb ?? 0xFF000000;
		// The pen colour is ARGB and alpha is dropped. For example, 0xFF336699 gives (0.2, 0.4,
		// 0.6), and the default 0xFF000000 gives black.
		_Color = new TELVIBEX.Common.Color(
			(byte)(argb >> 16 & 0xFF) / 255f,
			(byte)(argb >> 8 & 0xFF) / 255f,
			(byte)(argb & 0xFF) / 255f);

		_IsDragging = true;
		_Append(world);
		return true;
	}

	public override bool OnMouseMove(MouseEventData data)
	{
		if (!OwnsDocument)
		{
			return false;
		}

		Pln plane = _IsDragging ? _Plane : WorkspaceController.Workspace.WorkingPlane;
		if (!_GridSnap.TryGetPoint(data, plane, out var world))
		{
			return false;
		}

		_GridSnap.SetEffectivePoint(world);
		if (!_IsDragging)
		{
			return base.OnMouseMove(data);
		}

		// Moves of 0.5 or less from the last recorded world point are dropped to thin out pointer
		// jitter. The HUD still updates.
		if (world.Distance(_LastPoint) > MinDistanceThreshold)
		{
			_Append(world);
		}

		// HUD shows the snapped point in plane coordinates.
		Pnt2d p = plane.Parameters(world);
		_CoordHudElement.SetValues(p.X, p.Y);
		return true;
	}

	private void _Append(Pnt world)
	{
		_LastPoint = world;
		Pnt local = world.Transformed(_WorldToLocal);
		// Z is flattened so the stroke stays planar in the local frame even if a snapped point
		// sits slightly off the plane.
		local.Z = 0;
		_Points.Add(local);
		_PointsCountHud.SetValue(_Points.Count);
		// Request a redraw each time a point is added.
		WorkspaceController.Invalidate();
	}

	/// <summary>A candidate body for the stroke, built in the plane-local frame.</summary>
	private Body _CreateStrokeBody(Pnt[] localPoints)
	{
		var shape = FreehandCurve.CreatePreview(localPoints);
		var body = Body.CreateForImport(shape);
		body.Position = _Origin;
		body.Rotation = _Rotation;
		body.Layer = _Layer;
		body.PenNumber = _Pen;
		shape.Engraving.OutlineColor = _Color;
		return body;
	}

	internal override void PreparePointerFrame()
	{
		// Chunks are rebuilt only when points were added since the last frame, and only once there
		// is at least one segment (two points).
		if (_IsDragging && OwnsDocument && _Points.Count >= 2 && _Points.Count != _PresentedCount)
		{
			while (_ChunkStart < _Points.Count - 1)
			{
				// Consecutive chunks share their seam point. For 150 points, the chunks cover
				// 0..64 and 64..128, then an open tail covers 128..149 (21 segments).
				int segments = Math.Min(SegmentsPerChunk, _Points.Count - 1 - _ChunkStart);
				var chunk = new Pnt[segments + 1];
				_Points.CopyTo(_ChunkStart, chunk, 0, chunk.Length);

				if (_Tail is null)
				{
					var body = _CreateStrokeBody(chunk);
					_Tail = (FreehandCurve)body.Shape;
					_PreviewVisuals.Add(new VisualShape(WorkspaceController, body, VisualShape.Options.None)
					{
						IsSelectable = false,
					});
				}
				else
				{
					// The open tail is edited in place instead of creating a new body each frame.
					_Tail.Points = chunk;
					_PreviewVisuals[^1].Update();
				}

				// A chunk with fewer than 64 segments stays as the open tail for later frames.
				if (segments < SegmentsPerChunk)
				{
					break;
				}

				_ChunkStart += segments;
				// A full chunk is frozen. If no points remain past the seam, the loop ends with
				// _Tail null and the next point starts a new body.
				_Tail = null; // retire the full chunk behind a seam
			}

			_PresentedCount = _Points.Count;
		}
	}

	public override bool OnMouseUp(MouseEventData data)
	{
		if (!_IsDragging)
		{
			return base.OnMouseUp(data);
		}

		if (!OwnsDocument)
		{
			_ResetStroke();
			return true;
		}

		// The release point is added whenever it differs from the last point at all. Unlike moves,
		// the 0.5 spacing does not apply here.
		if (_GridSnap.TryGetPoint(data, _Plane, out var world) && !_LastPoint.IsEqual(world, 1e-10))
		{
			_Append(world);
		}

		_GridSnap.Reset();

		// Capture the stroke before _ResetStroke clears the tracked points this body was built from.
		var owner = _Owner;
		// The body is built from the full point list, independent of the chunked previews. A click
		// without movement (one point) creates nothing.
		Body body = _Points.Count >= 2 ? _CreateStrokeBody(_Points.ToArray()) : null;
		_ResetStroke();
		_PointsCountHud.SetValue(0);

		if (body is not null && OwnsDocument)
		{
			CreationPreview.Complete(body.Shape, owner);
			// Select the finished stroke only if it ended up in the owned document.
			if (OwnsDocument && ReferenceEquals(body.Model, owner))
			{
				WorkspaceController.Selection.SelectEntity(body, SelectionManager.SelectionMode.Exclusive);
			}
		}

		if (OwnsDocument)
		{
			WorkspaceController.Invalidate();
		}

		return true; // stay in the tool until Stop is called
	}

	private void _ResetStroke()
	{
		// This serves both commit and cancel: the previews are discarded and the chunk bookkeeping
		// starts again at zero.
		_IsDragging = false;
		foreach (var visual in _PreviewVisuals)
		{
			visual.Remove();
		}

		_PreviewVisuals.Clear();
		_Points.Clear();
		_Tail = null;
		_ChunkStart = _PresentedCount = 0;
	}
}
