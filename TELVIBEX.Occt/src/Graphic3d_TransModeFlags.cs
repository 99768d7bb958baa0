namespace TELVIBEX.Occt
{
    /// <summary>
    /// The single bits start at 1 &lt;&lt; 1, and bits 0, 2 and 4 are unused. ZoomRotatePers = 8 |
    /// 2 = 10, and AxialZoomPers = 512 | 2 = 514.
    /// </summary>
    public enum Graphic3d_TransModeFlags : int
    {
        /// <summary> nothing at all</summary>
        None = 0,
        /// <summary> Zoom at constant scale</summary>
        ZoomPers = 1 << 1,
        /// <summary>Rotate with centering on given point</summary>
        RotatePers = 1 << 3,
        TriedronPers = 1 << 5,
        /// <summary> Transform in 2d context</summary>
        TMF_2d = 1 << 6,
        CameraPers = 1 << 7,
        OrthoPers = 1 << 8,
        /// <summary> Scale asymmetric</summary>
        AxialScalePers = 1 << 9,
        /// <summary>Zoom and Rotate</summary>
        ZoomRotatePers = 1 << 3 | 1 << 1,
        /// <summary>Axial Scaling and Zoom</summary>
        AxialZoomPers = 1 << 9 | 1 << 1,
        Graphic3d_TMF_ZoomRotatePers = ZoomRotatePers,
    }
}
