namespace TELVIBEX.Occt
{
    /// <summary>
    /// ALL is 3, numbered sequentially after COMPUTED. It is not WIREFRAME | SHADING, which would
    /// be 1.
    /// </summary>
    public enum Graphic3d_TypeOfStructure : int
    {
        /// <summary>display in wireframe mode only</summary>
        WIREFRAME = 0,
        /// <summary>display in shading mode only</summary>
        SHADING = 1,
        /// <summary>no more used</summary>
        COMPUTED = 2,
        /// <summary>display in wireframe mode or in shading mode</summary>
        ALL = 3,
    }
}
