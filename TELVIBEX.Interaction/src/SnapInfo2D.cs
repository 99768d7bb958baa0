/*
 * Holds a 2D snap result with its distance; the ^ operator picks the nearer of two results.
 */
using System;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction
{
    /// <summary>
    /// 2D模式的捕捉信息。
    /// </summary>
	public sealed class SnapInfo2D : SnapInfo
	{
		public SnapInfo2D(SnapModes mode, Pnt2d point, Double distance) : base(mode)
		{
			Point = point;
			Distance = distance;
		}

		public Pnt2d Point { get; }
		public Double Distance { get; }

		/// <summary>
		/// 获取最靠近的2D捕捉信息。
		/// </summary>
		/// <param name="info1">第一个2D捕捉信息。</param>
		/// <param name="info2">第二个2D捕捉信息。</param>
		/// <returns>最靠近的2D捕捉信息。</returns>
		public static SnapInfo2D operator ^(SnapInfo2D info1, SnapInfo2D info2)
		{
			// A null operand yields the other. Ties keep info1, and Empty, whose distance is
			// MaxValue, never beats a result with a smaller distance.
			if (info1 == null)
				return info2;
			if (info2 == null)
				return info1;
			return info1.Distance <= info2.Distance ? info1 : info2;
		}

		public static readonly SnapInfo2D Empty = new SnapInfo2D(SnapModes.None, Pnt2d.Origin, Double.MaxValue);

    }
}
