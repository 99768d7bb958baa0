// HalfPipe.cs

using System;
using System.Text.Json.Serialization;

using TELVIBEX.Occt;
using TELVIBEX.Common.Serialization;

namespace TELVIBEX.Core.Shapes
{
    [SerializeType]
    public sealed class HalfPipe : Shape
    {
        #region Properties

        private double _Radius;
        [SerializeMember]
        public double Radius
        {
            get => _Radius;
            set
            {
                // Skipping equal values keeps an unchanged assignment from adding an undo step,
                // forcing a rebuild or raising a change event; SaveUndo runs before the field
                // changes.
                if (_Radius != value)
                {
                    SaveUndo("Radius", null);
                    // Values below 0.001, negatives included, are stored as 0.001, so setting -5
                    // yields 0.001.
                    _Radius = value >= 0.001 ? value : 0.001;
                    Invalidate();
                    RaisePropertyChanged("Radius");
                }
            }
        }

        private double _Length;
        [SerializeMember]
        public double Length
        {
            get => _Length;
            set
            {
                if (_Length != value)
                {
                    SaveUndo("Length", null);
                    // Only the magnitude is tested here, so -3 is kept as -3 while -0.0005 becomes
                    // 0.001; MakeInternal still builds with a length of at least 0.001.
                    _Length = Math.Abs(value) >= 0.001 ? value : 0.001;
                    Invalidate();
                    RaisePropertyChanged("Length");
                }
            }
        }

        public override ShapeType ShapeType => ShapeType.Solid;

        #endregion

        #region Factory Methods

        /// <summary>
        /// Writes the fields directly, skipping clamping, undo, invalidation and change events, so
        /// any value passed is kept until MakeInternal clamps it.
        /// </summary>
        public static HalfPipe Create(double radius, double length)
        {
            return new HalfPipe() { _Radius = radius, _Length = length };
        }

        #endregion

        #region Constructors

        public HalfPipe()
        {
            _Radius = 1.0;
            _Length = 2.0;
        }

        #endregion

        #region Implementations

        protected override bool MakeInternal(MakeFlags flags)
        {
            #region Parameters

            double R = Radius >= 0.001 ? Radius : 0.001;
            double L = Length >= 0.001 ? Length : 0.001;
            // The wall is a fixed 0.1 thick: R = 1 gives an inner radius of 0.9.
            double centerTubeR = R - 0.1;

            #endregion

            try
            {
                // 1. 作成: 外側の半円柱
                TopoDS_Solid outerRodSolid = new BRepPrimAPI_MakeCylinder(R, L, Math.PI).Solid();
                // When R is about 0.1 or less there is no room for a hole, so the plain half
                // cylinder becomes the shape.
                if (centerTubeR <= 1e-4)
                {
                    this.BRep = outerRodSolid;
                    return base.MakeInternal(flags);
                }

                // 2. 作成: 内側の円柱（上下に余裕を持たせて切り抜き用に作る）
                const double L_margin = 0.1; // 穴の突き抜け防止用の長さマージン
                // Uses the same half-turn angle as the outer solid so the cut follows its curved
                // face, and is 0.2 longer so that after the move it passes both ends.
                TopoDS_Solid innerHoleSolid = new BRepPrimAPI_MakeCylinder(centerTubeR, L + L_margin * 2, Math.PI).Solid();

                // 3. 移動: 内側の円柱をマージン分だけ下げて、両端を突き抜けさせる
                Trsf trsf = default(Trsf);
                trsf.SetTranslation(new Vec(0.0, 0.0, -L_margin));
                TopLoc_Location loc = new TopLoc_Location(trsf);
                innerHoleSolid.Move(loc);

                // 4. 論理演算: オブジェクト間の差分（Cut）
                var cutOp = new BRepAlgoAPI_Cut(outerRodSolid, innerHoleSolid);
                if (!cutOp.IsDone())
                {
                    return false;
                }
                this.BRep = cutOp.Shape();
                return base.MakeInternal(flags);
            }
            catch
            {
                // Any exception from the geometry calls is reported as a failed build instead of
                // being passed on.
                return false;
            }
        }
        #endregion
    }
}
