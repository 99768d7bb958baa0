namespace TELVIBEX.Occt
{
    /// <summary>
    /// Contiguous from 0 to 18. The Max entries query numeric limits, and the Has and Is entries
    /// report support.
    /// </summary>
    public enum Graphic3d_TypeOfLimit : int
    {
        /// <summary>Number of lights limit in the shader.</summary>
        MaxNbLights = 0,
        /// <summary>Number of Clipping Planes in the shader.</summary>
        MaxNbClipPlanes = 1,
        MaxNbViews = 2,
        /// <summary>Width and height of the texture: 2D or cubemap, generally the same for both width and height.</summary>
        MaxTextureSize = 3,
        /// <summary> Maximum Width of the dump of an active view.</summary>
        MaxViewDumpSizeX = 4,
        /// <summary>Maximum Height of the dump of an active view</summary>
        MaxViewDumpSizeY = 5,
        /// <summary>Maximum number of supported texture units.</summary>
        MaxCombinedTextureUnits = 6,
        /// <summary>Maximum supported MSAA samples limit. Special value "0" means unknown value.</summary>
        MaxMsaa = 7,
        /// <summary>Report support of PBR.</summary>
        HasPBR = 8,
        /// <summary>Report support of ray-tracing (not only rendering mode is ray-tracing, but also hardware support is OK).</summary>
        HasRayTracing = 9,
        /// <summary> Report support of ray-tracing textures.</summary>
        HasRayTracingTextures = 10,
        /// <summary> Report support of ray-tracing adaptive sampling.</summary>
        HasRayTracingAdaptiveSampling = 11,
        /// <summary> Report support of ray-tracing adaptive sampling atomic operation.</summary>
        HasRayTracingAdaptiveSamplingAtomic = 12,
        HasSRGB = 13,
        /// <summary>Report if Blending OIT rendering is supported.</summary>
        HasBlendedOit = 14,
        /// <summary> Report if Blending OIT supports MSAA buffers (requires more capable hardware).</summary>
        HasBlendedOitMsaa = 15,
        HasFlatShading = 16,
        /// <summary>Report if mesh edges are supported.</summary>
        HasMeshEdges = 17,
        /// <summary>Report if graphic driver uses fallback FBO mechanism.</summary>
        IsWorkaroundFBO = 18,
        /// <summary>
        /// Equals the number of limits listed above it (0 to 18). It is not a limit of its own.
        /// </summary>
        NB = 19,
    }
}
