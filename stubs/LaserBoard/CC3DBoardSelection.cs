// Part of the controller-board stand-in (stubs/LaserBoard): where the program picks a CC3D
// transport, the real USB transport serves an attached board and the stand-in board serves
// when none is attached.
using TELVIBEX.Laser.Protocol.SOLROVIA;

namespace TELVIBEX.Laser.Protocol.CC3D;

internal static class CC3DBoardSelection
{
    /// <summary>The board's own transport when a CC3D board is present, else the stand-in.</summary>
    internal static ICC3DUsbTransport Create(Func<ICC3DUsbTransport> board)
    {
        ArgumentNullException.ThrowIfNull(board);
        return SOLROVIADeviceEnumerator.FindDevicePaths().Count > 0 ? board() : new CC3DStandInBoard();
    }
}
