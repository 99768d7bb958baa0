namespace TELVIBEX.Core.Relief
{
    /// <summary>
    /// Scan pattern of a relief layer: back-and-forth lines repeated at a constant angle,
    /// one-way lines, two crossed passes, or concentric offsets.
    /// </summary>
    public enum ReliefFillPattern
    {
        ConstantRepeat = 0,
        Unidirectional,
        Cross,
        Concentric,
    }

    /// <summary>
    /// When the mechanical Z axis steps during relief marking: every N layers (the legacy mode),
    /// whenever the accumulated laser depth reaches one millimetre step, or following the measured
    /// surface.
    /// </summary>
    public enum ReliefMechanicalZStepMode
    {
        EveryLayer = 0,
        AccumulatedMillimeters = 1,
        SurfaceAdaptive = 2,
        LegacyMechZ = EveryLayer,
        LaserMm = AccumulatedMillimeters,
        IntervalMm = AccumulatedMillimeters,
    }

    /// <summary>Outline of the stock frame (and of the cleaning pass) around a relief.</summary>
    public enum ReliefFrameShape
    {
        None = 0,
        Circle,
        Square,
        Rectangle,
        Hexagon,
        Cylinder,
        Custom,
        ModelOutline,
    }
}
