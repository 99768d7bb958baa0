namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>
/// The relief panel's process mode, as ProcessModeIndex and the relief settings store it:
/// 0 cuts layered tracks, 1 fills each layer with dots.
/// </summary>
public enum ReliefProcessMode
{
    Layered = 0,
    Dot = 1,
}

/// <summary>
/// The dot order the slicer's OrderDots reads: 2 shuffles with the seed, 3 runs the cell tour.
/// </summary>
public enum ReliefDotOrderMode
{
    Random = 2,
    Optimized = 3,
}
