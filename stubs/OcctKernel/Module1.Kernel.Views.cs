// Stand-in for the OpenCascade kernel (continued): the entries behind the viewer, context and view the
// viewports make, and the view, window, transform persistence, view affinity and texture members
// the marking-range visuals use. No window or renderer exists: each view has one driver view
// (identification 0, at +8) and no window; a display object keeps its view affinity in its
// presentable state, and what only a renderer would read (transform persistence, plane textures)
// is not kept.
#pragma warning disable CS8500

internal static unsafe partial class Module1
{
    private static readonly Dictionary<nint, nint> ViewDriverViews = new Dictionary<nint, nint>();

    /// <summary>A viewer block; its driver and views are not modelled.</summary>
    internal static global::V3d_Viewer* V3d_Viewer_Ctor() => OcctKernel.New<global::V3d_Viewer>();

    /// <summary>A context block on the viewer; what it displays is kept by Context_Display.</summary>
    internal static global::AIS_InteractiveContext* AIS_InteractiveContext_Ctor(global::V3d_Viewer* viewer) =>
        OcctKernel.New<global::AIS_InteractiveContext>();

    /// <summary>A plain view block (the wrapper writes its immediate-invalidation flag into it).</summary>
    internal static global::V3d_View* V3d_Viewer_CreateView(global::V3d_Viewer* viewer) => OcctKernel.New<global::V3d_View>();

    internal static global::Graphic3d_CView* V3d_View_View(global::V3d_View* view) =>
        (global::Graphic3d_CView*)OneBlockPer(ViewDriverViews, view);

    /// <summary>No native window exists here.</summary>
    internal static global::Aspect_Window* V3d_View_Window(global::V3d_View* view) => null;

    internal static void Aspect_Window_Size(global::Aspect_Window* window, int* width, int* height)
    {
        *width = 0;
        *height = 0;
    }

    // Graphic3d_TransformPers: the mode at +8, the anchor point's three doubles from +16.
    internal static global::Graphic3d_TransformPers* TransformPers_Ctor(int mode, double x, double y, double z)
    {
        byte* block = (byte*)OcctKernel.Allocate(64);
        *(int*)(block + 8) = mode;
        double* anchor = (double*)(block + 16);
        anchor[0] = x;
        anchor[1] = y;
        anchor[2] = z;
        return (global::Graphic3d_TransformPers*)block;
    }

    internal static void Presentable_SetTransformPersistence(void* presentable, void* persistence)
    {
    }

    /// <summary>One affinity block per object; its mask at +8 starts with every view set.</summary>
    internal static global::Graphic3d_ViewAffinity* Presentable_ViewAffinity(void* presentable)
    {
        var state = StateOf(presentable);
        lock (state)
        {
            if (state.ViewAffinity == 0)
            {
                state.ViewAffinity = (nint)OcctKernel.Allocate(16);
                *(uint*)((byte*)state.ViewAffinity + 8) = uint.MaxValue;
            }
            return (global::Graphic3d_ViewAffinity*)state.ViewAffinity;
        }
    }

    internal static void PlaneSetTexture(global::AISX_Plane* plane, global::Image_PixMap* texture)
    {
    }

    /// <summary>
    /// A textured shape is an AIS_Shape block (the shape at +288); the texture flags its wrapper
    /// reads (+444 file name, +456.. flags) start zeroed.
    /// </summary>
    internal static global::AIS_TexturedShape* AIS_TexturedShape_Ctor(global::TopoDS_Shape* shape) =>
        (global::AIS_TexturedShape*)AIS_Shape_Ctor(shape);

    /// <summary>The stand-in draws nothing, so the texture image is not kept.</summary>
    internal static void TexturedShape_SetTexturePixMap(global::AIS_TexturedShape* shape, global::Image_PixMap* pixMap)
    {
    }
}
