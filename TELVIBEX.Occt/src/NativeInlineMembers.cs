// Inline members of native classes as the extension half's helpers call them on the native
// objects (C++ member calls through a pointer), each forwarding to its kernel entry.
#pragma warning disable 1591

using System.Runtime.CompilerServices;

public unsafe partial struct IteratorStack
{
    private IteratorStack* Self => (IteratorStack*)Unsafe.AsPointer(ref this);

    internal int ItemCount => Module1.IteratorStack_ItemCount(Self);

    internal TopoDS_Iterator** ChangeTop() => Module1.IteratorStack_ChangeTop(Self);
}

internal unsafe partial struct TopoDS_Iterator
{
    /// <summary>
    /// Runs the destructor and, when freeMemory is set, gives the block back.
    /// </summary>
    public void Dispose(bool freeMemory)
    {
        var self = (TopoDS_Iterator*)Unsafe.AsPointer(ref this);
        Module1.TopoDS_Iterator_Destructor(self);
        if (freeMemory) Module1.delete(self);
    }
}

public unsafe partial struct STEPControl_Writer
{
    /// <summary>
    /// The destructor; the memory stays with its owner.
    /// </summary>
    public void Dispose() => Module1.STEPControl_Writer_Destructor((STEPControl_Writer*)Unsafe.AsPointer(ref this));
}
