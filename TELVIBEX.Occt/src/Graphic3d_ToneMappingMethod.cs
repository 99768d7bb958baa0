namespace TELVIBEX.Occt
{
    /// <summary>
    /// Disabled is 0, so the default value leaves tone mapping off.
    /// </summary>
    public enum Graphic3d_ToneMappingMethod : int
    {
        Disabled = 0,
        /// <summary>Filmic tone mapping approximation</summary>
        Filmic = 1,
    }
}
