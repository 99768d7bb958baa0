/*
 * Builds a rectangular solid plate that is width by height in the plane and Thickness deep. It is
 * centred on the given 2D point plus the model's offset, turned about Z by Rotation, and lifted to
 * WorkHeight before ApplyZAlignment.
 */
using System;
using System.Linq;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes
{
	[SerializeType]
	public class BoxModel : BackingModel
	{
		double _Thickness = 0.01;

		public override ShapeType ShapeType => ShapeType.Solid;
		[SerializeMember]
		public double Thickness
		{
			get => _Thickness;
			set
			{
				if (_Thickness != value)
				{
					_Thickness = value;
					RaisePropertyChanged(nameof(Thickness));
				}
			}
		}

		public override BackingModel Clone()
		{
			return CloneCore(false);
		}

		protected override BackingModel CloneCore(bool objectEditDraft)
		{
			var ret = CreateCloneTarget<BoxModel>(objectEditDraft);
			ret.Thickness = Thickness;
			CopyBasePropertiesTo(ret);
			return ret;
		}

		public override TopoDS_Shape MakeShape(double width, double height, Pnt center2D, Trsf sourceTransform)
		{
			// A zero or negative Thickness becomes 0.001, so the box maker always gets a positive
			// depth.
			double depth = Math.Max(Thickness, 0.001);
			var box = new BRepPrimAPI_MakeBox(width, height, depth).Solid();
			var toLocal = new Trsf();
			toLocal.SetTranslation(new Vec(-width / 2, -height / 2, 0));
			var deform = new Trsf();
			if (Math.Abs(Rotation) > 0.001) deform.SetRotation(gp.OZ, Rotation.ToRad());
			double x = center2D.X + CenterX;
			double y = center2D.Y + CenterY;
			double z = WorkHeight;
			var finalMove = new Trsf();
			finalMove.SetTranslation(new Vec(x, y, z));
			// The rightmost transform applies first: centre the box on the origin, rotate about Z,
			// then translate. For example, a 4 by 2 box spans -2..2 and -1..1 before it is
			// rotated.
			var totalTrsf = finalMove.Multiplied(deform).Multiplied(toLocal);
			using TopLoc_Location location = new(totalTrsf);
			return ApplyZAlignment(box.Moved(location));
		}
	}
}
