/*
 * Four int-backed wire results numbered 0 to 3, with WireDone as the zero default.
 */
namespace TELVIBEX.Occt
{
    public enum BRepLib_WireError : int
    {
        WireDone = 0,
        EmptyWire = 1,
        DisconnectedWire = 2,
        NonManifoldWire = 3,
    }
}
