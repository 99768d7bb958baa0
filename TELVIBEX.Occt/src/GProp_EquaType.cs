namespace TELVIBEX.Occt
{
    public enum GProp_EquaType : int
    {
        /// <summary>Plane</summary>
        Plane = 0,
        /// <summary>Cylindrical Surface or Linear Edge</summary>
        Line = 1,
        /// <summary>Punctual</summary>
        Point = 2,
        /// <summary>No Special Geometry</summary>
        Space = 3,
        /// <summary>
        /// None is 4 and comes last. The default value 0 is Plane, not None.
        /// </summary>
        None = 4,
    }
}
