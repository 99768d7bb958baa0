namespace TELVIBEX.Occt
{
    /// <summary>
    /// The values are ordinal levels 0 to 3, not the filtering level itself: QUALITY is 3 but
    /// stands for level 16.
    /// </summary>
    public enum Graphic3d_LevelOfTextureAnisotropy : int
    {
        /// <summary>Anisotropic filtration is disabled.</summary>
        OFF = 0,
        /// <summary>Anisotropic filtration level is 2.</summary>
        FAST = 1,
        /// <summary>Anisotropic filtration level is 4.</summary>
        MIDDLE = 2,
        /// <summary>Anisotropic filtration level is 16.</summary>
        QUALITY = 3,
    }
}
