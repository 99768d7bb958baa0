using System;

namespace TELVIBEX.Occt.Extensions;

/// <summary>
/// Represents custom axis display object.
/// </summary>
public unsafe sealed class AISX_Axis : AIS_InteractiveObject
{
    /// <summary>
    /// Axis display modes.
    /// </summary>
    public enum Mode
    {
        /// <summary>
        /// Axis displayed without an arrowhead.
        /// </summary>
        Headless,
        /// <summary>
        /// Axis displayed as a plain arrow.
        /// </summary>
        Arrow,
        /// <summary>
        /// Arrow that has a knob on its pole.
        /// </summary>
        Knob,
    }

    /// <summary>
    /// The cast is unchecked; _NativeInstance must point to a native AISX_Axis.
    /// </summary>
    public new global::AISX_Axis* NativeInstance => (global::AISX_Axis*)_NativeInstance;

    /// <summary>
    /// Sets axis paramaters.
    /// </summary>
    public void SetSize(double length, double thickness)
    {
        global::Module1.AxisSetArrowDimensions((this).NativeInstance, length, thickness);
        // Keeps the wrapper reachable until the native call returns.
        GC.KeepAlive(this);
    }

    public void SetMargin(double margin)
    {
        global::Module1.AxisSetMargin((this).NativeInstance, margin);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Sends the member's position (Headless 0, Arrow 1, Knob 2), so reordering Mode changes what
    /// is shown.
    /// </summary>
    public void SetDisplayMode(Mode mode)
        => base.SetDisplayMode((int)mode);
}
