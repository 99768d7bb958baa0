using TELVIBEX.Common;

namespace TELVIBEX.Window
{
    /// <summary>
    /// Settings of the 3D mouse (SpaceNavigator). The move and rotate settings page shows it and the
    /// settings dialog restores it on cancel; the 3D mouse stand-in reads no setting, so it registers
    /// none.
    /// </summary>
    public sealed class SpaceNavigatorParameterSet : ParameterSet
    {
    }
}
