/*
 * Holds the two control points and the end point of one cubic Bezier segment, and reports edits to
 * listeners. Each setter ignores a new point within 1e-9 of the stored one. Otherwise it raises
 * PropertyChanging while the old value is still in place, stores the new value, then raises
 * PropertyChanged. The three-argument constructor writes the fields directly, so building a
 * segment raises no events.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes
{
	/// <summary>
	/// 贝塞尔片段类：存储当前点与下一个顶点之间的控制点和终点坐标
	/// </summary>
	[SerializeType]
	public class BezierSegment : INotifyPropertyChanged
	{
		private Pnt _ControlPoint1;
		private Pnt _ControlPoint2;
		private Pnt _EndPoint;

		/// <summary>
		/// 第一个控制点
		/// </summary>
		[SerializeMember]
		public Pnt ControlPoint1
		{
			get => _ControlPoint1;
			set
			{
				// A move smaller than the 1e-9 equality tolerance leaves the stored point as it is
				// and raises neither event.
				if (!_ControlPoint1.IsEqual(value, 1e-09))
				{
					PropertyChanging?.Invoke(this, new PropertyChangingEventArgs(nameof(ControlPoint1)));
					_ControlPoint1 = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ControlPoint1)));
				}
			}
		}

		/// <summary>
		/// 第二个控制点
		/// </summary>
		[SerializeMember]
		public Pnt ControlPoint2
		{
			get => _ControlPoint2;
			set
			{
				if (!_ControlPoint2.IsEqual(value, 1e-09))
				{
					PropertyChanging?.Invoke(this, new PropertyChangingEventArgs(nameof(ControlPoint2)));
					_ControlPoint2 = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ControlPoint2)));
				}
			}
		}

		/// <summary>
		/// 终点
		/// </summary>
		[SerializeMember]
		public Pnt EndPoint
		{
			get => _EndPoint;
			set
			{
				if (!_EndPoint.IsEqual(value, 1e-09))
				{
					PropertyChanging?.Invoke(this, new PropertyChangingEventArgs(nameof(EndPoint)));
					_EndPoint = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EndPoint)));
				}
			}
		}

		/// <summary>
		/// 无参构造函数
		/// </summary>
		public BezierSegment()
		{
		}

		/// <summary>
		/// 构造函数
		/// </summary>
		/// <param name="c1">第一个控制点</param>
		/// <param name="c2">第二个控制点</param>
		/// <param name="end">终点</param>
		public BezierSegment(Pnt c1, Pnt c2, Pnt end)
		{
			_ControlPoint1 = c1;
			_ControlPoint2 = c2;
			_EndPoint = end;
		}

		public event PropertyChangedEventHandler? PropertyChanged;
		/// <summary>
		/// Because this event is internal, only code in this assembly can subscribe to the
		/// before-change notification.
		/// </summary>
		internal event PropertyChangingEventHandler? PropertyChanging;
	}
}
