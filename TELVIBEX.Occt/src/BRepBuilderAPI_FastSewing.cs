/*
 * Wraps a native fast-sewing object held through Standard_Transient. Shapes are added with Add,
 * sewn with Perform, and the outcome is read back through GetStatuses. The tolerance is read and
 * written directly in the native object's memory rather than through a call.
 */
namespace TELVIBEX.Occt;

public unsafe sealed partial class BRepBuilderAPI_FastSewing : Standard_Transient
{
    public BRepBuilderAPI_FastSewing(BRepBuilderAPI_FastSewing.BRepBuilderAPI_FastSewing_* nativeInstance)
        : base((Standard_Transient.Standard_Transient_*)nativeInstance)
    { }

    public new BRepBuilderAPI_FastSewing.BRepBuilderAPI_FastSewing_* NativeInstance
    {
        get { return (BRepBuilderAPI_FastSewing.BRepBuilderAPI_FastSewing_*)_NativeInstance; }
    }

    public bool Add(TopoDS_Shape theShape)
    {
        var __ret = Module1.BRepBuilderAPI_FastSewing_Add(NativeInstance, theShape.NativeInstance);
        GC.KeepAlive(this);
        // Converts the native result byte, so any nonzero value becomes true.
        return __ret != 0;
    }

    public void Perform()
    {
        Module1.BRepBuilderAPI_FastSewing_Perform(NativeInstance);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Writes the double at byte offset 104 of the native object. GetTolerance reads the same
    /// location, so it returns the value set here until the native side changes it.
    /// </summary>
    public void SetTolerance(double theToler)
    {
        *(double*)((nint)_NativeInstance + 104) = theToler;
        GC.KeepAlive(this);
    }

    public double GetTolerance()
    {
        var __ret = *(double*)((nint)_NativeInstance + 104);
        GC.KeepAlive(this);
        return __ret;
    }

    public uint GetStatuses()
    {
        // Passes 0 as the second argument to the native status query.
        var __ret = Module1.BRepBuilderAPI_FastSewing_GetStatuses(NativeInstance, 0);
        GC.KeepAlive(this);
        return __ret;
    }

    /// <summary>
    /// Wraps the pointer in a new object without checking its dynamic type.
    /// </summary>
    public static BRepBuilderAPI_FastSewing CreateDowncasted(BRepBuilderAPI_FastSewing.BRepBuilderAPI_FastSewing_* instance)
    {
        return new BRepBuilderAPI_FastSewing(instance);
    }

    /// <summary>
    /// Each nonzero value is a distinct bit, so a combined value such as 6 reads as FindVertexError
    /// together with FindEdgeError; 0 means no bit is set.
    /// </summary>
    public enum FS_Statuses : int
    {
        OK = 0,
        Degenerated = 1,
        FindVertexError = 2,
        FindEdgeError = 4,
        FaceWithNullSurface = 8,
        NotNaturalBoundsFace = 16,
        InfiniteSurface = 32,
        EmptyInput = 64,
        Exception = 128
    }
}
