using System;

namespace TELVIBEX.Occt
{
    // Boolean operations are kernel work the stand-in kernel does not do: the builders are made with
    // their arguments but report IsDone() == false.

    public unsafe partial class BRepAlgoAPI_Cut
    {
        /// <summary>
        /// S1 with S2 cut away.
        /// </summary>
        public BRepAlgoAPI_Cut(TopoDS_Shape S1, TopoDS_Shape S2)
        {
            _NativeInstance = (BRepBuilderAPI_Command.BRepBuilderAPI_Command_*)Module1.Boolean_New(S1.NativeInstance, S2.NativeInstance, 2);
            GC.KeepAlive(S1);
            GC.KeepAlive(S2);
        }
    }

    public unsafe partial class BRepAlgoAPI_Fuse
    {
        /// <summary>
        /// The union of S1 and S2.
        /// </summary>
        public BRepAlgoAPI_Fuse(TopoDS_Shape S1, TopoDS_Shape S2)
        {
            _NativeInstance = (BRepBuilderAPI_Command.BRepBuilderAPI_Command_*)Module1.Boolean_New(S1.NativeInstance, S2.NativeInstance, 1);
            GC.KeepAlive(S1);
            GC.KeepAlive(S2);
        }
    }

    public unsafe partial class BRepAlgoAPI_Common
    {
        /// <summary>
        /// The part S1 and S2 share.
        /// </summary>
        public BRepAlgoAPI_Common(TopoDS_Shape S1, TopoDS_Shape S2)
        {
            _NativeInstance = (BRepBuilderAPI_Command.BRepBuilderAPI_Command_*)Module1.Boolean_New(S1.NativeInstance, S2.NativeInstance, 0);
            GC.KeepAlive(S1);
            GC.KeepAlive(S2);
        }
    }

    public unsafe partial class BRepAlgoAPI_Section
    {
        /// <summary>
        /// The section (intersection curves and points) of S1 and S2; with PerformNow false it is
        /// computed by Build().
        /// </summary>
        public BRepAlgoAPI_Section(TopoDS_Shape S1, TopoDS_Shape S2, bool PerformNow)
        {
            _NativeInstance = (BRepBuilderAPI_Command.BRepBuilderAPI_Command_*)Module1.Boolean_New(S1.NativeInstance, S2.NativeInstance, 4);
            if (PerformNow) Build();
            GC.KeepAlive(S1);
            GC.KeepAlive(S2);
        }

        /// <summary>
        /// Computes the section with the options set since construction.
        /// </summary>
        public void Build()
        {
            Module1.Boolean_Build(_NativeInstance);
            GC.KeepAlive(this);
        }
    }
}
