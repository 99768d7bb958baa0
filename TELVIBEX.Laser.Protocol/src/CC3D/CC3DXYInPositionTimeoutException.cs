/*
 * Timeout raised when external XY in-position confirmation does not arrive after the step target
 * is reached; it records each axis's in-position flag.
 */
using System;

namespace TELVIBEX.Laser.Protocol.CC3D;

internal sealed class CC3DXYInPositionTimeoutException : TimeoutException
{
    /// <summary>
    /// Passes a null inner exception to the full constructor.
    /// </summary>
    public CC3DXYInPositionTimeoutException(bool xInPosition, bool yInPosition)
        : this(xInPosition, yInPosition, null)
    {
    }

    public CC3DXYInPositionTimeoutException(
        bool xInPosition,
        bool yInPosition,
        Exception? innerException
    )
        : base(
            $"External XY in-position confirmation timed out after reaching the step target: X={xInPosition}, Y={yInPosition}.",
            innerException
        )
    {
        // With X=true and Y=false, only the Y axis failed to confirm.
        XInPosition = xInPosition;
        YInPosition = yInPosition;
    }

    public bool XInPosition { get; }

    public bool YInPosition { get; }
}
