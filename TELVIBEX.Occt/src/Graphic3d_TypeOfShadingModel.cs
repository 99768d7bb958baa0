namespace TELVIBEX.Occt
{
    public enum Graphic3d_TypeOfShadingModel : int
    {
        /// <summary>
        /// DEFAULT is -1. Unlit, UNLIT, NONE and V3d_COLOR all equal 0, and PhongFacet, FACET and
        /// V3d_FLAT all equal 1, so converting a value back to a name may not return the original
        /// name.
        /// </summary>
        DEFAULT = 0 - 1,
        /// <summary>Unlit</summary>
        Unlit = 0,
        /// <summary>Phong, facet</summary>
        PhongFacet = 1,
        /// <summary>Gouraud</summary>
        Gouraud = 2,
        /// <summary>Phong</summary>
        Phong = 3,
        /// <summary>Physically Based Rendering</summary>
        Pbr = 4,
        /// <summary>Physically Based Rendering, faceted</summary>
        PbrFacet = 5,
        /// <summary>Unlit, deprecated alias</summary>
        UNLIT = 0,
        /// <summary>Phong, facet, deprecated alias</summary>
        FACET = 1,
        VERTEX = 2,
        FRAGMENT = 3,
        PBR = 4,
        PBR_FACET = 5,
        NONE = 0,
        V3d_COLOR = 0,
        /// <summary>Flat</summary>
        V3d_FLAT = 1,
        V3d_GOURAUD = 2,
        V3d_PHONG = 3,
    }
}
