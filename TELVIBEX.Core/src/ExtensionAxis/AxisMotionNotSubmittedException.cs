/*
 * An InvalidOperationException subtype whose only constructor passes its message to the base
 * class.
 */
using System;

namespace TELVIBEX.Core.ExtensionAxis
{
    public sealed class AxisMotionNotSubmittedException : InvalidOperationException
    {
        public AxisMotionNotSubmittedException(string message)
            : base(message)
        {
        }
    }
}
