namespace TELVIBEX.Occt
{
    public unsafe partial class BRepPrimAPI_MakeSweep
    {
        protected BRepPrimAPI_MakeSweep() { }

        protected BRepPrimAPI_MakeSweep(BRepBuilderAPI_MakeShape.BRepBuilderAPI_MakeShape_* nativeInstance, bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {
        }
    }

    public unsafe partial class BRepPrimAPI_MakePrism
    {
        /// <summary>
        /// Sweeps S along V (a face gives a solid, a wire a shell). Sweeping is kernel work: the
        /// stand-in's builder is not done.
        /// </summary>
        public BRepPrimAPI_MakePrism(TopoDS_Shape S, Vec V)
            : base((BRepBuilderAPI_MakeShape.BRepBuilderAPI_MakeShape_*)Module1.MakeShape_New(), true)
        {
        }
    }
}
