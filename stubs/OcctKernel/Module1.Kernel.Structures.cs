// Stand-in for the OpenCascade kernel (continued): the entries behind the structure and
// presentation-manager members the array move preview uses. The renderer is not modelled: a
// context's presentation manager computes no presentations, and a structure keeps only its display
// and highlight state, beside the native block and keyed by its address.
#pragma warning disable CS8500

internal static unsafe partial class Module1
{
    private sealed class StructureState
    {
        public bool Displayed;
        public bool Highlighted;
    }

    private static readonly Dictionary<nint, nint> ContextManagers = new Dictionary<nint, nint>();
    private static readonly Dictionary<nint, nint> ViewerManagers = new Dictionary<nint, nint>();
    private static readonly Dictionary<nint, StructureState> Structures = new Dictionary<nint, StructureState>();

    private static StructureState StructureOf(void* structure)
    {
        lock (Structures)
        {
            if (!Structures.TryGetValue((nint)structure, out var state))
                Structures[(nint)structure] = state = new StructureState();
            return state;
        }
    }

    private static nint OneBlockPer(Dictionary<nint, nint> blocks, void* owner)
    {
        lock (blocks)
        {
            if (!blocks.TryGetValue((nint)owner, out var block))
                blocks[(nint)owner] = block = (nint)OcctKernel.Allocate(256);
            return block;
        }
    }

    // One presentation manager and one structure manager per context and viewer, so what the
    // wrappers read back stays the same object.
    internal static global::PrsMgr_PresentationManager* Context_MainPrsMgr(void* context) =>
        (global::PrsMgr_PresentationManager*)OneBlockPer(ContextManagers, context);

    internal static global::Graphic3d_StructureManager* V3d_Viewer_StructureManager(global::V3d_Viewer* viewer) =>
        (global::Graphic3d_StructureManager*)OneBlockPer(ViewerManagers, viewer);

    /// <summary>Display modes are not kept: the default mode, 0.</summary>
    internal static int Context_DisplayMode(void* context) => 0;

    /// <summary>No presentation is computed, so there is none in any mode.</summary>
    internal static bool PrsMgr_HasPresentation(global::PrsMgr_PresentationManager* manager, void* presentable, int mode) => false;

    internal static global::PrsMgr_Presentation* PrsMgr_Presentation(global::PrsMgr_PresentationManager* manager, void* presentable, int mode) => null;

    internal static int Structure_NumberOfGroups(global::Graphic3d_Structure* structure) => 0;

    internal static global::Graphic3d_PresentationAttributes* PresentationAttributes_Ctor() =>
        (global::Graphic3d_PresentationAttributes*)OcctKernel.Allocate(128);

    // Graphic3d_PresentationAttributes: the colour's three floats at +48 (beside the fields the
    // wrapper reads at +24..+36).
    internal static void PresentationAttributes_SetColor(global::Graphic3d_PresentationAttributes* attributes, global::Quantity_Color* color)
    {
        float* rgb = (float*)((byte*)attributes + 48);
        for (int i = 0; i < 3; i++)
            rgb[i] = ((float*)color)[i];
    }

    /// <summary>
    /// A new structure block; the int at +12 is set, since the wrapper reads zero there as deleted.
    /// </summary>
    internal static global::Graphic3d_Structure* Structure_Ctor(global::Graphic3d_StructureManager* manager, global::Graphic3d_Structure* linked)
    {
        var structure = (global::Graphic3d_Structure*)OcctKernel.Allocate(256);
        ((int*)structure)[3] = 1;
        return structure;
    }

    internal static void Structure_Display(global::Graphic3d_Structure* structure) => StructureOf(structure).Displayed = true;

    internal static void Structure_Erase(global::Graphic3d_Structure* structure) => StructureOf(structure).Displayed = false;

    internal static bool Structure_IsDisplayed(global::Graphic3d_Structure* structure) => StructureOf(structure).Displayed;

    internal static void Structure_Highlight(global::Graphic3d_Structure* structure, global::Graphic3d_PresentationAttributes* style) =>
        StructureOf(structure).Highlighted = true;

    internal static bool Structure_IsHighlighted(global::Graphic3d_Structure* structure) => StructureOf(structure).Highlighted;

    /// <summary>Nothing draws the structure, so its transformation is not kept.</summary>
    internal static void Structure_SetTransformation(global::Graphic3d_Structure* structure, global::TopLoc_Datum3D* datum)
    {
    }
}
