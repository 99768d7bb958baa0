using TELVIBEX.Common;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction
{
	/// <summary>
	/// A resize gizmo for a solid: a box given in its own frame (SetBoxGeometry) shows a handle on
	/// the middle of each face. Dragging a handle reports, in Preview and once more in Finished,
	/// how far the face was pulled along its normal (DeltaSum) and which face it was (Direction,
	/// in the box frame). The owner applies the change; the action only measures.
	/// </summary>
	public class Solid3DBoxAction : LiveAction
	{
		public enum BoundingBoxType
		{
			/// <summary>
			/// The box in the body's own frame.
			/// </summary>
			OBB,
			/// <summary>
			/// The box along the world axes.
			/// </summary>
			AABB
		}

		public delegate void EventHandler(Solid3DBoxAction sender, Solid3DBoxAction.EventArgs args);

		public class EventArgs
		{
			/// <summary>
			/// How far the dragged face moved along its outward normal since the drag started.
			/// </summary>
			public double DeltaSum { get; init; }

			/// <summary>
			/// The outward normal of the dragged face in the box frame (one of ±X, ±Y, ±Z).
			/// </summary>
			public Dir Direction { get; init; }

			public MouseEventData MouseEventData { get; init; }
		}

		public event EventHandler Preview;

		public event EventHandler Finished;

		public event Action<Solid3DBoxAction, BoundingBoxType> BoxTypeChanged;

		// The outward normals of the six faces; an XY box has only the first four.
		static readonly Dir[] _FaceNormals = { Dir.DX, Dir.DX.Reversed(), Dir.DY, Dir.DY.Reversed(), Dir.DZ, Dir.DZ.Reversed() };

		readonly bool _IsXY;
		readonly Body _Body;
		readonly bool _FixedBoxType;
		BoundingBoxType _BoxType = BoundingBoxType.OBB;
		Trsf _Transformation;
		Marker[] _Handles;
		int _DragHandle = -1;
		Ax1 _DragAxis;
		double _DragStart;
		double _DeltaSum;

		/// <param name="isXY">Only the four handles of the XY faces are shown.</param>
		/// <param name="body">The body the box belongs to.</param>
		/// <param name="fixedBoxType">The box stays in the body's frame; BoxType cannot change.</param>
		public Solid3DBoxAction(bool isXY, Body body, bool fixedBoxType = false)
		{
			_IsXY = isXY;
			_Body = body;
			_FixedBoxType = fixedBoxType;
		}

		/// <summary>
		/// The box in its own frame, as last set.
		/// </summary>
		public Bnd_Box Box { get; private set; }

		public Body Body => _Body;

		/// <summary>
		/// Whether the owner measures the box in the body's frame or along the world axes.
		/// Changing it tells the owner to set the box again.
		/// </summary>
		public BoundingBoxType BoxType
		{
			get => _BoxType;
			set
			{
				if (_FixedBoxType || _BoxType == value)
					return;
				_BoxType = value;
				BoxTypeChanged?.Invoke(this, value);
			}
		}

		/// <summary>
		/// Places the box (given in its own frame) with the transformation and moves the handles.
		/// </summary>
		public void SetBoxGeometry(Bnd_Box box, Trsf transformation)
		{
			Box = box;
			_Transformation = transformation;
			_UpdateHandles();
		}

		protected override void OnStart()
		{
			int count = _IsXY ? 4 : 6;
			_Handles = new Marker[count];
			for (int i = 0; i < count; i++)
			{
				_Handles[i] = new Marker(WorkspaceController, Marker.Styles.Bitmap | Marker.Styles.Topmost, Marker.RectImage)
				{
					Color = new Color(0.2f, 0.5f, 1f),
					IsSelectable = true
				};
				Add(_Handles[i]);
			}
			_UpdateHandles();
		}

		protected override void Cleanup()
		{
			_Handles = null;
			_DragHandle = -1;
			Preview = null;
			Finished = null;
			base.Cleanup();
		}

		void _UpdateHandles()
		{
			if (_Handles == null || Box == null || Box.IsVoid())
				return;
			for (int i = 0; i < _Handles.Length; i++)
			{
				_Handles[i].Set(_FaceCenter(i));
				_Handles[i].SetLocalTransformation(_Transformation);
			}
		}

		Pnt _FaceCenter(int face)
		{
			var min = Box.CornerMin();
			var max = Box.CornerMax();
			var center = new Pnt((min.X + max.X) / 2, (min.Y + max.Y) / 2, (min.Z + max.Z) / 2);
			var normal = _FaceNormals[face];
			return new Pnt(
				normal.X > 0 ? max.X : normal.X < 0 ? min.X : center.X,
				normal.Y > 0 ? max.Y : normal.Y < 0 ? min.Y : center.Y,
				normal.Z > 0 ? max.Z : normal.Z < 0 ? min.Z : center.Z);
		}

		int _HandleIndexOf(AIS_InteractiveObject ais)
		{
			if (_Handles == null || ais == null)
				return -1;
			for (int i = 0; i < _Handles.Length; i++)
			{
				if (ReferenceEquals(_Handles[i].AisObject, ais))
					return i;
			}
			return -1;
		}

		internal override bool OwnsHandleAis(AIS_InteractiveObject ais)
		{
			return _HandleIndexOf(ais) >= 0 || base.OwnsHandleAis(ais);
		}

		internal override bool HasActivePointerDrag => _DragHandle >= 0;

		bool _Measure(MouseEventData data, out double value)
		{
			value = 0;
			var viewport = data.ViewportController;
			if (viewport == null)
				return false;
			var sight = viewport.ScreenToViewAxis((int)data.ScreenPoint.X, (int)data.ScreenPoint.Y);
			AxisValueAction.Measure(_DragAxis, sight, out value, out _);
			return double.IsFinite(value);
		}

		public override bool OnMouseDown(MouseEventData data)
		{
			int handle = _HandleIndexOf(data.DetectedAisObject);
			if (handle < 0)
				return base.OnMouseDown(data);
			_DragHandle = handle;
			var worldCenter = _FaceCenter(handle).Transformed(_Transformation);
			_DragAxis = new Ax1(worldCenter, _FaceNormals[handle].Transformed(_Transformation));
			_DeltaSum = 0;
			if (!_Measure(data, out _DragStart))
			{
				_DragHandle = -1;
				return false;
			}
			return true;
		}

		public override bool OnMouseMove(MouseEventData data)
		{
			if (_DragHandle < 0)
				return base.OnMouseMove(data);
			if (_Measure(data, out double value))
			{
				_DeltaSum = value - _DragStart;
				Preview?.Invoke(this, new EventArgs { DeltaSum = _DeltaSum, Direction = _FaceNormals[_DragHandle], MouseEventData = data });
				WorkspaceController.Invalidate();
			}
			return true;
		}

		public override bool OnMouseUp(MouseEventData data)
		{
			if (_DragHandle < 0)
				return base.OnMouseUp(data);
			int handle = _DragHandle;
			_DragHandle = -1;
			Finished?.Invoke(this, new EventArgs { DeltaSum = _DeltaSum, Direction = _FaceNormals[handle], MouseEventData = data });
			return true;
		}
	}
}
