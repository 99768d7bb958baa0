namespace TELVIBEX.Laser.Protocol.CC3D;

internal static class CC3DExecutionErrors
{
    /// <summary>
    /// The first failure of an operation stays the one that is rethrown; a later cleanup failure
    /// is kept only for the record, under the first one's Data.
    /// </summary>
    internal static Exception First(Exception? current, Exception next)
    {
        ArgumentNullException.ThrowIfNull(next);
        if (current is null) return next;
        if (!ReferenceEquals(current, next)) current.Data["CC3D.Execution.LaterFailure"] = next;
        return current;
    }
}
