namespace TELVIBEX.Occt
{
    /// <summary>
    /// NoneIso is 2, not 0. The default value of this type is IsoU.
    /// </summary>
    public enum GeomAbs_IsoType : int
    {
        /// <summary>they are U isoparametric</summary>
        IsoU = 0,
        /// <summary>they are V isoparametric</summary>
        IsoV = 1,
        /// <summary>the surface does not include isoparametric curves</summary>
        NoneIso = 2,          
    }
}
