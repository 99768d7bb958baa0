using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction
{
	/// <summary>
	/// Action which asks the user to click a subshape (a face, an edge ...) of one body. The
	/// subshape under the pointer is the one of the asked kinds whose screen box holds the pointer
	/// most tightly. Finished reports it; Reset asks again.
	/// </summary>
	public class SelectSubshapeAction : ToolAction
	{
		public delegate void EventHandler(SelectSubshapeAction sender, SelectSubshapeAction.EventArgs args);

		public class EventArgs
		{
			public SubshapeTypes SelectedSubshapeType { get; init; }

			public TopoDS_Shape SelectedSubshape { get; init; }

			public MouseEventData MouseEventData { get; init; }
		}

		public event EventHandler Finished;

		readonly SubshapeTypes _SubshapeTypes;
		readonly Body _Body;

		public SelectSubshapeAction(SubshapeTypes subshapeTypes, Body body)
		{
			_SubshapeTypes = subshapeTypes;
			_Body = body;
		}

		protected override bool OnStart()
		{
			if (_Body == null)
				return false;
			OpenSelectionContext(SelectionContext.Options.None);
			WorkspaceController.VisualObjects.Get(_Body)?.SetSelectionModes(true, _SubshapeTypes);
			return true;
		}

		protected override void Cleanup()
		{
			Finished = null;
			WorkspaceController?.VisualObjects.Get(_Body)?.SetSelectionModes(false, _SubshapeTypes);
			base.Cleanup();
		}

		static IEnumerable<(SubshapeTypes, TopAbs_ShapeEnum)> _Kinds()
		{
			yield return (SubshapeTypes.Vertex, TopAbs_ShapeEnum.TopAbs_VERTEX);
			yield return (SubshapeTypes.Edge, TopAbs_ShapeEnum.TopAbs_EDGE);
			yield return (SubshapeTypes.Wire, TopAbs_ShapeEnum.TopAbs_WIRE);
			yield return (SubshapeTypes.Face, TopAbs_ShapeEnum.TopAbs_FACE);
		}

		/// <summary>
		/// The asked subshape under the pointer: of all subshapes whose screen box (grown by the
		/// pick tolerance) holds the pointer, the one with the smallest box.
		/// </summary>
		bool _TryPick(MouseEventData data, out SubshapeTypes type, out TopoDS_Shape subshape)
		{
			type = SubshapeTypes.None;
			subshape = null;
			var viewport = data.ViewportController;
			var brep = _Body.GetTransformedBRep();
			if (viewport == null || brep == null || brep.IsNull())
				return false;
			double tolerance = InteractiveContext.Current?.Parameters?.Get<ViewportParameterSet>()?.SelectionPixelTolerance ?? 4;
			double bestArea = double.MaxValue;
			foreach (var (kind, shapeEnum) in _Kinds())
			{
				if (!_SubshapeTypes.HasFlag(kind))
					continue;
				for (var explorer = new TopExp_Explorer(brep, shapeEnum); explorer.More(); explorer.Next())
				{
					var candidate = explorer.Current();
					using var bounds = new Bnd_Box();
					BRepBndLib.Add(candidate, bounds);
					if (bounds.IsVoid()
						|| !WorkspaceController.TryGetScreenBox(viewport, bounds, tolerance, out var left, out var top, out var right, out var bottom)
						|| data.ScreenPoint.X < left || data.ScreenPoint.X > right || data.ScreenPoint.Y < top || data.ScreenPoint.Y > bottom)
						continue;
					double area = (right - left) * (bottom - top);
					if (area < bestArea)
					{
						bestArea = area;
						type = kind;
						subshape = candidate;
					}
				}
			}
			return subshape != null;
		}

		public override bool OnMouseUp(MouseEventData data)
		{
			if (IsFinished)
				return false;
			if (!_TryPick(data, out var type, out var subshape))
				return true;
			IsFinished = true;
			Finished?.Invoke(this, new EventArgs { SelectedSubshapeType = type, SelectedSubshape = subshape, MouseEventData = data });
			return true;
		}

		public override bool OnEntitySelectionChanging(IEnumerable<InteractiveEntity> entitiesToSelect, IEnumerable<InteractiveEntity> entitiesToUnSelect)
		{
			// Clicks pick subshapes; they do not change the workspace selection.
			return false;
		}
	}
}
