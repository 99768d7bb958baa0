/*
 * Holds a 3D snap result: mode, point and optional curve; Empty has mode None at the origin.
 */
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction
{
	public sealed class SnapInfo3D : SnapInfo
	{
		public SnapInfo3D(SnapModes mode, Pnt point, Geom_Curve curve) : base(mode)
		{
			Point = point;
			Curve = curve;
		}

		public Pnt Point { get; }
		public Geom_Curve Curve { get; }

		public static readonly SnapInfo3D Empty = new SnapInfo3D(SnapModes.None, Pnt.Origin, null);
	}
}
