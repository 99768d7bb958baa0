/*
 * Builds a solid cone lying along the X axis, with a base of radius Radius and a point at the
 * apex. Its length comes from AxialLength or, when that is not positive, from the width. The cone
 * is centred on its axis, laid flat, turned about Z by Rotation and placed at the 2D point plus
 * offset at WorkHeight.
 */
using System;
using System.Linq;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes
{
	[SerializeType]
	public class ConeModel : BackingModel
	{
		private double _AxialLength;

		public override ShapeType ShapeType => ShapeType.Solid;
		[SerializeMember]
		public double AxialLength
		{
			get => _AxialLength;
			set
			{
				if (_AxialLength == value)
					return;
				_AxialLength = value;
				RaisePropertyChanged(nameof(AxialLength));
			}
		}

		public override BackingModel Clone()
		{
			return CloneCore(false);
		}

		protected override BackingModel CloneCore(bool objectEditDraft)
		{
			var ret = CreateCloneTarget<ConeModel>(objectEditDraft);
			ret.Radius = Radius;
			ret.AxialLength = AxialLength;
			CopyBasePropertiesTo(ret);
			return ret;
		}

		public override TopoDS_Shape MakeShape(double width, double height, Pnt center2D, Trsf sourceTransform)
		{
			double r1 = Math.Max(Radius, 0.001);
			// For example, AxialLength 0 with width -8 gives length 8; any positive AxialLength is
			// used as given.
			double length = AxialLength > 0 ? AxialLength : Math.Max(Math.Abs(width), 0.001);
			var cone = new BRepPrimAPI_MakeCone(r1, 0, length).Solid();
			var axisToLocal = new Trsf();
			axisToLocal.SetTranslation(new Vec(0, 0, -length / 2));
			var flat = new Trsf();
			// Rotating by -90° about Y sends the +Z axis to -X, so the apex ends up on the
			// negative X side.
			flat.SetRotation(gp.OY, -Math.PI / 2);
			var userRot = new Trsf();
			if (Math.Abs(Rotation) > 0.001) userRot.SetRotation(gp.OZ, Rotation.ToRad());
			double x = center2D.X + CenterX;
			double y = center2D.Y + CenterY;
			double z = WorkHeight;
			var positionTo3D = new Trsf();
			positionTo3D.SetTranslation(new Vec(x, y, z));
			var totalTrsf = positionTo3D.Multiplied(userRot).Multiplied(flat).Multiplied(axisToLocal);
			using TopLoc_Location location = new(totalTrsf);
			return ApplyZAlignment(cone.Moved(location));
		}
	}
}
