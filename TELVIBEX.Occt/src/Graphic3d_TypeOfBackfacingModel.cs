namespace TELVIBEX.Occt
{
    /// <summary>
    /// There are only four distinct values, 0 to 3. The deprecated names alias 0 to 2, and
    /// FrontCulled (3) has no alias. By number, FORCE and V3d_TOBM_ALWAYS_DISPLAYED equal
    /// DoubleSided (1), while DISABLE and V3d_TOBM_NEVER_DISPLAYED equal BackCulled (2).
    /// </summary>
    public enum Graphic3d_TypeOfBackfacingModel : int
    {
        /// <summary>	Default - selects Graphic3d_TypeOfBackfacingModel_BackCulled for polygon elements and Graphic3d_TypeOfBackfacingModel_DoubleSided for line elements</summary>
        Auto = 0,
        /// <summary>rendering of both front and back sides supported; back faces are lighted reversedly</summary>
        DoubleSided = 1,
        /// <summary>	back faces excluded; normals never reversed</summary>
        BackCulled = 2,
        /// <summary>front faces excluded; normals never reversed</summary>
        FrontCulled = 3,
        /// <summary>(deprecated)</summary>
        AUTOMATIC = 0,
        /// <summary>(deprecated)</summary>
        FORCE = 1,
        /// <summary>(deprecated)</summary>
        DISABLE = 2,
        /// <summary>	(deprecated) - use Graphic3d_TypeOfBackfacingModel_Auto instead
        /// Grey dashed segments are displayed on the back faces of the shape</summary>
        V3d_TOBM_AUTOMATIC = 0,
        /// <summary>	(deprecated) - use Graphic3d_TypeOfBackfacingModel_FrontCulled / Graphic3d_TypeOfBackfacingModel_BackCulled instead
        /// Grey dashed segments are displayed on the back faces of the shape in wireframe mode</summary>
        V3d_TOBM_ALWAYS_DISPLAYED = 1,
        /// <summary>	(deprecated) - use Graphic3d_TypeOfBackfacingModel_DoubleSided instead
        /// No segments are displayed on the back faces in wireframe mode</summary>
        V3d_TOBM_NEVER_DISPLAYED = 2,
        Graphic3d_TypeOfBackfacingModel_DoubleSided = DoubleSided,
        Graphic3d_TypeOfBackfacingModel_BackCulled = BackCulled,
    }
}
