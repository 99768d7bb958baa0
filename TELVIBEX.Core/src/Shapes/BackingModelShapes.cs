using System;
using TELVIBEX.Common;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes
{
	public partial class BowlModel
	{
		/// <summary>
		/// The lower half of a sphere of Radius, hollowed to a wall of Thickness, opening upwards,
		/// placed at the layout point and work height.
		/// </summary>
		public override TopoDS_Shape MakeShape(double width, double height, Pnt center2D, Trsf sourceTransform)
		{
			double r = Math.Max(Radius, 0.001);
			TopoDS_Shape bowl = new BRepPrimAPI_MakeSphere(r, -Math.PI / 2, 0).Solid();
			double inner = r - Thickness;
			if (inner > 1e-4)
			{
				var cut = new BRepAlgoAPI_Cut(bowl, new BRepPrimAPI_MakeSphere(inner, -Math.PI / 2, 0).Solid());
				if (cut.IsDone())
					bowl = cut.Shape();
			}
			var move = new Trsf();
			move.SetTranslation(new Vec(center2D.X + CenterX, center2D.Y + CenterY, WorkHeight));
			return ApplyZAlignment(bowl.Moved(new TopLoc_Location(move)));
		}
	}

	public partial class HalfPipeModel
	{
		/// <summary>
		/// A half cylinder of Radius with the fixed wall thickness, its axis along X (turned by
		/// Rotation), its curved side up. A positive AxialLength sets the length, else the layout
		/// width does.
		/// </summary>
		public override TopoDS_Shape MakeShape(double width, double height, Pnt center2D, Trsf sourceTransform)
		{
			double r = Math.Max(Radius, 0.001);
			double length = AxialLength > 0 ? AxialLength : Math.Max(Math.Abs(width), 0.001);
			TopoDS_Shape pipe = new BRepPrimAPI_MakeCylinder(r, length, Math.PI).Solid();
			double inner = r - FixedThickness;
			if (inner > 1e-4)
			{
				// The cutter is longer than the pipe so it passes through both end faces.
				var hole = new BRepPrimAPI_MakeCylinder(inner, length + 0.2, Math.PI).Solid();
				var down = new Trsf();
				down.SetTranslation(new Vec(0, 0, -0.1));
				var cut = new BRepAlgoAPI_Cut(pipe, hole.Moved(new TopLoc_Location(down)));
				if (cut.IsDone())
					pipe = cut.Shape();
			}
			var axisToLocal = new Trsf();
			axisToLocal.SetTranslation(new Vec(0, 0, -length / 2));
			var flat = new Trsf();
			flat.SetRotation(gp.OY, -Math.PI / 2);
			var up = new Trsf();
			up.SetRotation(gp.OX, Math.PI / 2);
			var userRot = new Trsf();
			if (Math.Abs(Rotation) > 0.001) userRot.SetRotation(gp.OZ, Rotation.ToRad());
			var positionTo3D = new Trsf();
			positionTo3D.SetTranslation(new Vec(center2D.X + CenterX, center2D.Y + CenterY, WorkHeight));
			var total = positionTo3D.Multiplied(userRot).Multiplied(up).Multiplied(flat).Multiplied(axisToLocal);
			return ApplyZAlignment(pipe.Moved(new TopLoc_Location(total)));
		}
	}
}
