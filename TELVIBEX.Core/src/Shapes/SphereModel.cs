/*
 * Builds a solid sphere of radius Radius, with a minimum of 0.001. It is centred on the 2D point
 * plus the model's offset at WorkHeight, then passed through ApplyZAlignment.
 */
using System;
using System.Linq;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes
{
	[SerializeType]
	public class SphereModel : BackingModel
	{
		public override ShapeType ShapeType => ShapeType.Solid;
		public override BackingModel Clone()
		{
			return CloneCore(false);
		}

		protected override BackingModel CloneCore(bool objectEditDraft)
		{
			var ret = CreateCloneTarget<SphereModel>(objectEditDraft);
			ret.Radius = Radius;
			CopyBasePropertiesTo(ret);
			return ret;
		}
		public override TopoDS_Shape MakeShape(double width, double height, Pnt center2D, Trsf sourceTransform)
		{
			double r = Math.Max(Radius, 0.001);
			var sphere = new BRepPrimAPI_MakeSphere(r).Solid();
			double finalX = center2D.X + CenterX;
			double finalY = center2D.Y + CenterY;
			double finalZ = WorkHeight;
			// Only a translation is needed here, since turning a sphere about its own centre
			// leaves it unchanged.
			var finalMove = new Trsf();
			finalMove.SetTranslation(new Vec(finalX, finalY, finalZ));
			using TopLoc_Location location = new(finalMove);
			return ApplyZAlignment(sphere.Moved(location));
		}
	}
}
