/*
 * Bowl-shaped solid backing model. Cloning copies Radius and Thickness, then the shared base
 * properties.
 */
using TELVIBEX.Common.Serialization;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes
{
	[SerializeType]
	public partial class BowlModel : BackingModel
	{
		private double _Thickness = 0.5;

		public override ShapeType ShapeType => ShapeType.Solid;
		[SerializeMember]
		public double Thickness
		{
			get => _Thickness;
			// Zero or negative input is stored as 0.001; for example, setting -2 leaves Thickness
			// at 0.001.
			set { if (_Thickness != value) { _Thickness = value > 0 ? value : 0.001; RaisePropertyChanged(nameof(Thickness)); } }
		}

		public override BackingModel Clone()
		{
			return CloneCore(false);
		}

		protected override BackingModel CloneCore(bool objectEditDraft)
		{
			var ret = CreateCloneTarget<BowlModel>(objectEditDraft);
			ret.Radius = Radius;
			ret.Thickness = Thickness;
			CopyBasePropertiesTo(ret);
			return ret;
		}
	}
}
