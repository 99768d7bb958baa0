/*
 * Holds snap state: SnapInfo records the active snap mode and an optional target name.
 * ISnapHandler exposes supported modes, current info and a change event raised with a handler's
 * CurrentInfo.
 */
using TELVIBEX.Core;
using TELVIBEX.Occt;
namespace TELVIBEX.Interaction;

public class SnapInfo(SnapModes mode)
{
    public SnapModes Mode { get; } = mode;
    public string? TargetName { get; set; }

    public static readonly SnapInfo Empty = new(SnapModes.None);
}

public interface ISnapHandler
{
    public SnapModes SupportedModes { get; set; }
    public SnapInfo CurrentInfo { get; set; }
    public delegate void SnapInfoEventHandler(SnapInfo snapInfo);
    /// <summary>
    /// The event is static, so subscribers hear changes from every handler.
    /// </summary>
    public static event SnapInfoEventHandler? SnapInfoChanged;
    protected static void RaiseSnapInfoChanged(ISnapHandler instance) =>
        SnapInfoChanged?.Invoke(instance.CurrentInfo);
    public bool NeedActiveSubshapes(SubshapeType subshapeType);
}
