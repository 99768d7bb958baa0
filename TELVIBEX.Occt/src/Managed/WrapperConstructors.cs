// Pointer constructors of wrapper classes whose files kept none, written like the neighbours'
// (TopoDS_Shape): the pointer form owns the native instance, the ref form borrows it.
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    public unsafe partial class TopoDS_Face
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal TopoDS_Face(global::TopoDS_Face* nativeInstance) : base((global::TopoDS_Shape*)nativeInstance)
        {
        }

        /// <summary>
        /// Initializes a wrapper that does not own the native instance
        /// </summary>
        internal TopoDS_Face(ref global::TopoDS_Face nativeInstance) : base((global::TopoDS_Shape*)Unsafe.AsPointer(ref nativeInstance))
        {
        }
    }

    public unsafe partial class TopoDS_Solid
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal TopoDS_Solid(global::TopoDS_Solid* nativeInstance) : base((global::TopoDS_Shape*)nativeInstance)
        {
        }

        /// <summary>
        /// Initializes a wrapper that does not own the native instance
        /// </summary>
        internal TopoDS_Solid(ref global::TopoDS_Solid nativeInstance) : base((global::TopoDS_Shape*)Unsafe.AsPointer(ref nativeInstance))
        {
        }
    }

    public unsafe partial class TopoDS_Wire
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal TopoDS_Wire(global::TopoDS_Wire* nativeInstance) : base((global::TopoDS_Shape*)nativeInstance)
        {
        }

        /// <summary>
        /// Initializes a wrapper that does not own the native instance
        /// </summary>
        internal TopoDS_Wire(ref global::TopoDS_Wire nativeInstance) : base((global::TopoDS_Shape*)Unsafe.AsPointer(ref nativeInstance))
        {
        }
    }

    public unsafe partial class Extrema_POnSurfParams
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public Extrema_POnSurfParams(global::Extrema_POnSurfParams* nativeInstance) : base((global::Extrema_POnSurf*)nativeInstance)
        {
        }

        /// <summary>
        /// Initializes a wrapper that does not own the native instance
        /// </summary>
        public Extrema_POnSurfParams(ref global::Extrema_POnSurfParams nativeInstance) : base((global::Extrema_POnSurf*)Unsafe.AsPointer(ref nativeInstance))
        {
        }
    }

    public unsafe partial class GProp_PGProps
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public GProp_PGProps(global::GProp_PGProps* nativeInstance) : base((global::GProp_GProps*)nativeInstance)
        {
        }

        /// <summary>
        /// Initializes a wrapper that does not own the native instance
        /// </summary>
        public GProp_PGProps(ref global::GProp_PGProps nativeInstance) : base((global::GProp_GProps*)Unsafe.AsPointer(ref nativeInstance))
        {
        }
    }

    public unsafe partial class TopoDS_Vertex
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal TopoDS_Vertex(global::TopoDS_Vertex* nativeInstance) : base((global::TopoDS_Shape*)nativeInstance)
        {
        }

        /// <summary>
        /// Initializes a wrapper that does not own the native instance
        /// </summary>
        internal TopoDS_Vertex(ref global::TopoDS_Vertex nativeInstance) : base((global::TopoDS_Shape*)Unsafe.AsPointer(ref nativeInstance))
        {
        }
    }

    public unsafe partial class TopoDS_Compound
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal TopoDS_Compound(global::TopoDS_Compound* nativeInstance) : base((global::TopoDS_Shape*)nativeInstance)
        {
        }

        /// <summary>
        /// Initializes a wrapper that does not own the native instance
        /// </summary>
        internal TopoDS_Compound(ref global::TopoDS_Compound nativeInstance) : base((global::TopoDS_Shape*)Unsafe.AsPointer(ref nativeInstance))
        {
        }
    }

    public unsafe partial class TopoDS_CompSolid
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public TopoDS_CompSolid(global::TopoDS_CompSolid* nativeInstance) : base((global::TopoDS_Shape*)nativeInstance)
        {
        }

        /// <summary>
        /// Initializes a wrapper that does not own the native instance
        /// </summary>
        public TopoDS_CompSolid(ref global::TopoDS_CompSolid nativeInstance) : base((global::TopoDS_Shape*)Unsafe.AsPointer(ref nativeInstance))
        {
        }
    }

    public unsafe partial class TopoDS_Shell
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal TopoDS_Shell(global::TopoDS_Shell* nativeInstance) : base((global::TopoDS_Shape*)nativeInstance)
        {
        }

        /// <summary>
        /// Initializes a wrapper that does not own the native instance
        /// </summary>
        internal TopoDS_Shell(ref global::TopoDS_Shell nativeInstance) : base((global::TopoDS_Shape*)Unsafe.AsPointer(ref nativeInstance))
        {
        }
    }

    public unsafe partial class Aspect_GradientBackground
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public Aspect_GradientBackground(global::Aspect_GradientBackground* nativeInstance) : base((global::Aspect_Background*)nativeInstance)
        {
        }

        /// <summary>
        /// Initializes a wrapper that does not own the native instance
        /// </summary>
        public Aspect_GradientBackground(ref global::Aspect_GradientBackground nativeInstance) : base((global::Aspect_Background*)Unsafe.AsPointer(ref nativeInstance))
        {
        }
    }

    public unsafe partial class Graphic3d_FrameStatsDataTmp
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public Graphic3d_FrameStatsDataTmp(global::Graphic3d_FrameStatsDataTmp* nativeInstance) : base((global::Graphic3d_FrameStatsData*)nativeInstance)
        {
        }

        /// <summary>
        /// Initializes a wrapper that does not own the native instance
        /// </summary>
        public Graphic3d_FrameStatsDataTmp(ref global::Graphic3d_FrameStatsDataTmp nativeInstance) : base((global::Graphic3d_FrameStatsData*)Unsafe.AsPointer(ref nativeInstance))
        {
        }
    }

    public unsafe partial class TopoDS_Edge
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal TopoDS_Edge(global::TopoDS_Edge* nativeInstance) : base((global::TopoDS_Shape*)nativeInstance)
        {
        }

        /// <summary>
        /// Initializes a wrapper that does not own the native instance
        /// </summary>
        internal TopoDS_Edge(ref global::TopoDS_Edge nativeInstance) : base((global::TopoDS_Shape*)Unsafe.AsPointer(ref nativeInstance))
        {
        }
    }

    public unsafe partial class ProjLib_Plane
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public ProjLib_Plane(global::ProjLib_Plane* nativeInstance) : base((global::ProjLib_Projector*)nativeInstance)
        {
        }

        /// <summary>
        /// Initializes a wrapper that does not own the native instance
        /// </summary>
        public ProjLib_Plane(ref global::ProjLib_Plane nativeInstance) : base((global::ProjLib_Projector*)Unsafe.AsPointer(ref nativeInstance))
        {
        }
    }

}
