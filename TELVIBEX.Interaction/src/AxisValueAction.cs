using TELVIBEX.Occt;
using TELVIBEX.Interaction.Visual;

namespace TELVIBEX.Interaction
{
	/// <summary>
	/// Action which asks for a value measured along an axis: a height above a base point, or a
	/// radius around it. The pointer's line of sight is related to the axis: Value is where the two
	/// lines come closest, measured along the axis from its location, and Distance is how far apart
	/// they are there. A click finishes the action.
	/// </summary>
	public class AxisValueAction : ToolAction
	{
		public delegate void EventHandler(AxisValueAction sender, AxisValueAction.EventArgs args);

		public class EventArgs
		{
			/// <summary>
			/// The signed position along the axis.
			/// </summary>
			public double Value { get; init; }

			/// <summary>
			/// The distance between the axis and the pointer's line of sight (never negative).
			/// </summary>
			public double Distance { get; init; }

			/// <summary>
			/// The point on the axis that Value names.
			/// </summary>
			public Pnt PointOnAxis { get; init; }

			public MouseEventData MouseEventData { get; init; }
		}

		public event EventHandler Preview;

		public event EventHandler Finished;

		readonly Ax1 _Axis;
		HintLine _AxisHint;

		public AxisValueAction(Ax1 axis)
		{
			_Axis = axis;
		}

		protected override bool OnStart()
		{
			_AxisHint = new HintLine(WorkspaceController, HintStyle.ThinDashed | HintStyle.Topmost);
			_AxisHint.Set(_Axis);
			Add(_AxisHint);
			return true;
		}

		protected override void Cleanup()
		{
			// Cleared so subscribers are not called after cleanup.
			Preview = null;
			Finished = null;
			base.Cleanup();
		}

		EventArgs _Measure(MouseEventData data)
		{
			var viewport = data.ViewportController;
			if (viewport == null)
				return null;
			var sight = viewport.ScreenToViewAxis((int)data.ScreenPoint.X, (int)data.ScreenPoint.Y);
			Measure(_Axis, sight, out double value, out double distance);
			return new EventArgs
			{
				Value = value,
				Distance = distance,
				PointOnAxis = _Axis.Location.Translated(_Axis.Direction.ToVec(value)),
				MouseEventData = data,
			};
		}

		/// <summary>
		/// The closest approach of the line of sight to the axis: the parameter on the axis and the
		/// distance between the lines. A line of sight along the axis measures from where it
		/// pierces the plane through the axis location.
		/// </summary>
		internal static void Measure(Ax1 axis, Ax1 sight, out double value, out double distance)
		{
			var u = axis.Direction.ToVec(1.0);
			var v = sight.Direction.ToVec(1.0);
			var w = new Vec(sight.Location, axis.Location);
			double b = u.Dot(v);
			double d = u.Dot(w);
			double e = v.Dot(w);
			double denominator = 1.0 - b * b;
			if (Math.Abs(denominator) < 1e-12)
			{
				// Parallel lines: every point of the axis is equally close.
				value = 0.0;
				var offset = w.Subtracted(v.Multiplied(e));
				distance = offset.Magnitude();
				return;
			}
			// Parameters s on the axis and t on the sight minimizing |axis(s) - sight(t)|.
			double s = (b * e - d) / denominator;
			double t = (e - b * d) / denominator;
			value = s;
			var pointOnAxis = axis.Location.Translated(u.Multiplied(s));
			var pointOnSight = sight.Location.Translated(v.Multiplied(t));
			distance = pointOnAxis.Distance(pointOnSight);
		}

		public override bool OnMouseMove(MouseEventData data)
		{
			if (IsFinished)
				return false;
			var args = _Measure(data);
			if (args == null)
				return false;
			Preview?.Invoke(this, args);
			WorkspaceController.Invalidate();
			return base.OnMouseMove(data);
		}

		public override bool OnMouseUp(MouseEventData data)
		{
			if (IsFinished)
				return false;
			var args = _Measure(data);
			if (args == null)
				return false;
			IsFinished = true;
			Finished?.Invoke(this, args);
			return true;
		}
	}
}
