namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>
/// The board connection an operation was bound to changed or closed: the operation stops and can
/// only go on after a reconnect.
/// </summary>
internal sealed class CC3DReconnectRequiredException : InvalidOperationException
{
    internal CC3DReconnectRequiredException(string message)
        : base(message)
    {
    }
}
