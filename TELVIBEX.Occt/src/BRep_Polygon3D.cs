namespace TELVIBEX.Occt
{
    /// <summary>
    /// Representation of an approximation of a curve by points in R3.
    /// </summary>
    public sealed unsafe class BRep_Polygon3D : BRep_CurveRepresentation
    {
        /// <summary>
        /// Adds no members beyond typed access. The pointer is passed up as the
        /// curve-representation base.
        /// </summary>
        public BRep_Polygon3D(global::BRep_Polygon3D* nativeInstance) : base((global::BRep_CurveRepresentation*)nativeInstance)
        {
        }

        public global::BRep_Polygon3D* NativeInstance {
            get {
                return (global::BRep_Polygon3D*)_NativeInstance;
            }
        }

        public static BRep_Polygon3D CreateDowncasted(global::BRep_Polygon3D* instance)
        {
            // Wraps the pointer with no type check. The pointer must be a 3D polygon.
            return new BRep_Polygon3D(instance);
        }

    }
}
