/*
 * Builds a solid cylinder of radius Radius whose axis lies along Y. CylinderProjection derives its
 * length from the width, height, rotation and offsets. The cylinder is then rotated and placed in
 * the same way as the other shape models.
 */
using System;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes
{
	[SerializeType]
	public class CylinderModel : BackingModel
	{
		public override ShapeType ShapeType => ShapeType.Solid;
		public override BackingModel Clone()
		{
			return CloneCore(false);
		}

		protected override BackingModel CloneCore(bool objectEditDraft)
		{
			var ret = CreateCloneTarget<CylinderModel>(objectEditDraft);
			ret.Radius = Radius;
			CopyBasePropertiesTo(ret);
			return ret;
		}

		public override TopoDS_Shape MakeShape(double width, double height, Pnt center2D, Trsf sourceTransform)
		{
			// Validation runs before any geometry is built, and Radius is then passed to the
			// cylinder maker without clamping.
			CylinderProjection.ValidateModel(this);
			double axisLength = CylinderProjection.GetAxisLength(width, height, Rotation, CenterX, CenterY);
			var cylinder = new BRepPrimAPI_MakeCylinder(Radius, axisLength).Solid();
			var axisToLocal = new Trsf();
			axisToLocal.SetTranslation(new Vec(0, 0, -axisLength / 2));
			var flat = new Trsf();
			// Rotating by +90° about X sends +Z to -Y, so the axis, already centred on the origin,
			// ends up along Y.
			flat.SetRotation(gp.OX, Math.PI / 2);
			var userRot = new Trsf();
			if (Rotation != 0)
				userRot.SetRotation(gp.OZ, Rotation.ToRad());
			double x = center2D.X + CenterX;
			double y = center2D.Y + CenterY;
			double z = WorkHeight;
			var positionTo3D = new Trsf();
			positionTo3D.SetTranslation(new Vec(x, y, z));
			var totalTrsf = positionTo3D.Multiplied(userRot).Multiplied(flat).Multiplied(axisToLocal);
			using TopLoc_Location location = new(totalTrsf);
			return ApplyZAlignment(cylinder.Moved(location));
		}
	}
}
