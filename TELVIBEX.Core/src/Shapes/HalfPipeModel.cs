/*
 * Half-pipe backing model with a fixed wall thickness and a serialized axial length. Cloning
 * copies Radius and AxialLength, then the base properties.
 */
using TELVIBEX.Common.Serialization;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes
{
	[SerializeType]
	public partial class HalfPipeModel : BackingModel
	{
		// HalfPipeModel 固定使用统一厚度，不作为属性展示。
		private double _AxialLength;
		private const double FixedThickness = 0.1;

		public override ShapeType ShapeType => ShapeType.Solid;
		[SerializeMember]
		public double AxialLength { get => _AxialLength; set { if (_AxialLength == value) return; _AxialLength = value; RaisePropertyChanged(nameof(AxialLength)); } }

		public override BackingModel Clone()
		{
			return CloneCore(false);
		}

		protected override BackingModel CloneCore(bool objectEditDraft)
		{
			var ret = CreateCloneTarget<HalfPipeModel>(objectEditDraft);
			ret.Radius = Radius;
			ret.AxialLength = AxialLength;
			CopyBasePropertiesTo(ret);
			return ret;
		}
	}
}
