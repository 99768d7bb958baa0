namespace TELVIBEX.Window
{
    /// <summary>
    /// The 3D mouse of the main window (its options are the SpaceNavigator parameter set). Stand-in:
    /// the device driver is not here, so no device is opened and nothing is read; DeInit, called when
    /// the window unloads, has nothing to release.
    /// </summary>
    public sealed class SpaceNavigator
    {
        public void DeInit()
        {
        }
    }
}
