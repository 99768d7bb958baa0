// Stand-in for the OpenCascade kernel and for the native half of this mixed assembly, neither of
// which is rebuilt here (continued from Module1.Kernel.cs): further entries the wrappers call, with
// the parameter types of the call sites. Construction entries return the block they are given
// (the caller allocated it at the native size), free entries give memory back to OcctKernel, and
// other entries return a plain value. No geometry is computed.
#pragma warning disable CS8500

internal static unsafe partial class Module1
{
    // Placement construction in the block the caller allocated: returns that block.
    internal static T* ConstructPntArray<T>(T* p0) where T : unmanaged { return p0; }
    internal static T* Construct<T>(T* p0) where T : unmanaged { return p0; }

    // Assignment entries return the object assigned to (C++ operator= returns *this).
    internal static T* NCollection_DataMap_Assign<T>(T* p0, void* p1) where T : unmanaged { return p0; }
    internal static T* assign<T>(T* p0, void* p1) where T : unmanaged { return p0; }
    internal static T* TopTools_MapOfOrientedShape_Assign<T>(T* p0, void* p1) where T : unmanaged { return p0; }

    // NCollection_Sequence::Value, inline in the kernel's headers and so compiled into the native
    // half: walks the nodes from the first one (kept at offset 8 of the sequence, each node's next
    // at 0, x86 addresses kept as ints) and returns the address of the item, which follows the
    // node's two links at offset 8. The caller has checked the index.
    internal static byte* NCollection_Sequence_Value(void* theSeq, int theIndex)
    {
        byte* node = (byte*)*(uint*)((byte*)theSeq + 8);
        for (int i = 1; i < theIndex && node != null; i++)
        {
            node = (byte*)*(uint*)node;
        }
        return node == null ? null : node + 8;
    }

    // Operator delete of a native block, as handed to ___CxxCallUnwindDelDtor when a constructor
    // throws: gives the block back to OcctKernel.
    internal static void quk(void* p0) { OcctKernel.Free(p0); }
    internal static void OffsetWireDelete(void* p0) { OcctKernel.Free(p0); }
    internal static void DeleteNativeObject(void* p0) { OcctKernel.Free(p0); }
    internal static void Deallocate(void* p0) { OcctKernel.Free(p0); }
    internal static void agvn(void* p0) { OcctKernel.Free(p0); }
    internal static void MapOfInterNative_Delete(void* p0) { OcctKernel.Free(p0); }
    internal static void DeleteLin2dArrayOnUnwind(void* p0) { OcctKernel.Free(p0); }
    internal static void DeleteDir2dArrayOnUnwind(void* p0) { OcctKernel.Free(p0); }
    internal static void DeletePntArrayOnUnwind(void* p0) { OcctKernel.Free(p0); }
    internal static void aaxm(void* p0) { OcctKernel.Free(p0); }
    internal static void free(void* p0) { OcctKernel.Free(p0); }

    // Runs the delete function on the block of a constructor that threw; typed so that calls passing
    // a string block are not ambiguous with the untyped overload.
    internal static void ___CxxCallUnwindDelDtor(delegate*<void*, void> p0, global::TCollection_AsciiString* p1) { p0(p1); }

    // Hands theSeq the allocator of the sequence it is split from (kept at offset 4 of that sequence).
    internal static void ClearSequence(global::NativeShapeSequence* p0, global::NativeSequenceNode* p1) { *(int*)((byte*)p0 + 4) = *(int*)p1; }

    // NCollection_Vector::Value, inline in the kernel's headers: the items sit in blocks of
    // "increment" items (increment at offset 20, item size at 16, the block table at 36, x86
    // addresses kept as ints); each block entry starts with the address of its items.
    internal static byte* NCollection_Vector_Value(void* theVector, int theIndex)
    {
        byte* vector = (byte*)theVector;
        int increment = *(int*)(vector + 20);
        int itemSize = *(int*)(vector + 16);
        byte* blocks = (byte*)*(uint*)(vector + 36);
        if (increment <= 0 || blocks == null) return null;
        byte* data = (byte*)*(uint*)(blocks + 16 * (theIndex / increment));
        return data + itemSize * (theIndex % increment);
    }

    internal static void xxBRepFill_DraftLaw_CleanLaw(global::BRepFill_DraftLaw* p0, double p1) { }

    // Copy of an item of a native array of curve adaptors (the stand-in holds no curves: a zeroed one).
    internal static global::BRepAdaptor_Curve* BRepAdaptor_Array1OfCurve_Value(global::NativeArray1OfCurve* p0, int p1) { return OcctKernel.New<global::BRepAdaptor_Curve>(); }
}
