namespace TELVIBEX.Occt;

using System.Runtime.CompilerServices;

#nullable enable

/// <summary>
/// Default implementation of tool to split closed edges.
/// </summary>
public sealed unsafe partial class ShapeUpgrade_ClosedEdgeDivide : ShapeUpgrade_EdgeDivide
{
    /// <summary>
    /// Initializes a wrapper that owns the native instance
    /// </summary>
    public unsafe ShapeUpgrade_ClosedEdgeDivide(global::ShapeUpgrade_ClosedEdgeDivide* nativeInstance) : base((global::ShapeUpgrade_EdgeDivide*)nativeInstance)
    {
    }

    /// <inheritdoc />
    public new global::ShapeUpgrade_ClosedEdgeDivide* NativeInstance => (global::ShapeUpgrade_ClosedEdgeDivide*)_NativeInstance;

    /// <inheritdoc />
    public static new ShapeUpgrade_ClosedEdgeDivide CreateDowncasted(global::ShapeUpgrade_ClosedEdgeDivide* instance) => new(instance);
}
