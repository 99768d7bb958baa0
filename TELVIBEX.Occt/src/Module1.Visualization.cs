internal partial class Module1
{
    /// <summary>
    /// Divides sixteen consecutive floats at self by theScalar in place, in two passes of eight.
    /// Each quotient is computed in double and rounded back to float, so 3.0f / 2 gives 1.5f. A
    /// zero scalar yields infinities or NaN under IEEE rules rather than an exception.
    /// </summary>
    internal static unsafe Vector4fPair* DivideFloatQuads(Vector4fPair* self, float theScalar)
    {
        // The cursor starts 8 bytes in, so the eight offsets -8 through +20 cover bytes 0 to 31 of
        // the current 32-byte block.
        Vector4fPair* cursor = (Vector4fPair*)((nint)self + 8);
        uint remaining = 2U;
        do
        {
            *(float*)((nint)cursor - 8) = (float)((double)(*(float*)((nint)cursor - 8)) / (double)theScalar);
            *(float*)((nint)cursor - 4) = (float)((double)(*(float*)((nint)cursor - 4)) / (double)theScalar);
            *(float*)cursor = (float)((double)(*(float*)cursor) / (double)theScalar);
            *(float*)((nint)cursor + 4) = (float)((double)(*(float*)((nint)cursor + 4)) / (double)theScalar);
            *(float*)((nint)cursor + 8) = (float)((double)(*(float*)((nint)cursor + 8)) / (double)theScalar);
            *(float*)((nint)cursor + 12) = (float)((double)(*(float*)((nint)cursor + 12)) / (double)theScalar);
            *(float*)((nint)cursor + 16) = (float)((double)(*(float*)((nint)cursor + 16)) / (double)theScalar);
            *(float*)((nint)cursor + 20) = (float)((double)(*(float*)((nint)cursor + 20)) / (double)theScalar);
            // Advancing 32 bytes moves to the second block; after two passes bytes 0 to 63 have
            // all been divided.
            cursor = (Vector4fPair*)((nint)cursor + 32);
            remaining--;
        }
        while (remaining > 0U);
        return self;
    }

    /// <summary>
    /// Hands the in-place scaling to vqx and returns self so calls can be chained.
    /// </summary>
    internal static unsafe IntVector4* ScaleIntVector4(IntVector4* self, int theFactor)
    {
        vqx(self, theFactor);
        return self;
    }

    /// <summary>
    /// Components of this layout are 4-byte ints in x, y, z order at offsets 0, 4 and 8; the Get
    /// accessors read them directly.
    /// </summary>
    internal static unsafe int GetIntZ(IntVector4* self)
    {
        return *(int*)((nint)self + 8);
    }

    internal static unsafe int GetIntY(IntVector4* self)
    {
        return *(int*)((nint)self + 4);
    }

    internal static unsafe int GetIntX(IntVector4* self)
    {
        return *(int*)self;
    }

    /// <summary>
    /// Same pattern as ScaleIntVector4, but the work goes to vuc.
    /// </summary>
    internal static unsafe IntVector3* ScaleIntVector3(IntVector3* self, int theFactor)
    {
        vuc(self, theFactor);
        return self;
    }

    internal static unsafe int GetVec3Z(IntVector3* self)
    {
        return *(int*)((nint)self + 8);
    }

    internal static unsafe int GetVec3Y(IntVector3* self)
    {
        return *(int*)((nint)self + 4);
    }

    internal static unsafe int GetVec3X(IntVector3* self)
    {
        return *(int*)self;
    }

    /// <summary>
    /// Hands the scaling to ybg and returns self.
    /// </summary>
    internal static unsafe NativeVec4d* ScaleDoubleVector4(NativeVec4d* self, double theFactor)
    {
        ybg(self, theFactor);
        return self;
    }

    /// <summary>
    /// Writes the component-wise negation of the four doubles at offsets 0, 8, 16 and 24 into
    /// result. Each component is read and written in one statement, so result may point at self for
    /// an in-place negation.
    /// </summary>
    internal static unsafe NativeVec4d* NegateDoubleVector4(NativeVec4d* self, NativeVec4d* result)
    {
        *(double*)result = -(*(double*)self);
        *(double*)((nint)result + 8) = -(*(double*)((nint)self + 8));
        *(double*)((nint)result + 16) = -(*(double*)((nint)self + 16));
        *(double*)((nint)result + 24) = -(*(double*)((nint)self + 24));
        return result;
    }

    /// <summary>
    /// Doubles in this layout sit 8 bytes apart, so z is at offset 16, y at 8 and x at 0.
    /// </summary>
    internal static unsafe double GetDoubleZ(NativeVec4d* self)
    {
        return *(double*)((nint)self + 16);
    }

    internal static unsafe double GetDoubleY(NativeVec4d* self)
    {
        return *(double*)((nint)self + 8);
    }

    internal static unsafe double GetDoubleX(NativeVec4d* self)
    {
        return *(double*)self;
    }

    /// <summary>
    /// Negates four floats into result and returns result.
    /// </summary>
    internal static unsafe FloatVector4* NegateFloatVector4(FloatVector4* self, FloatVector4* result)
    {
        // All four components are loaded before any store, so result and self may overlap.
        float w = *(float*)((nint)self + 12);
        float z = *(float*)((nint)self + 8);
        float y = *(float*)((nint)self + 4);
        float x = *(float*)self;
        *(float*)result = -x;
        *(float*)((nint)result + 4) = -y;
        *(float*)((nint)result + 8) = -z;
        *(float*)((nint)result + 12) = -w;
        return result;
    }

    /// <summary>
    /// Reinterprets the structure as a pointer to its first double without copying anything.
    /// </summary>
    internal static unsafe double* AsDoublePointer(DoubleArrayRef* self)
    {
        return (double*)self;
    }

    /// <summary>
    /// Copies a timer's state from source: the chronometer part first, then the two doubles at
    /// offsets 48 and 56. Bytes 0 to 7 and 42 to 47 are not written.
    /// </summary>
    internal static unsafe OSD_Timer* CopyTimerState(OSD_Timer* self, OSD_Timer* source)
    {
        CopyChronometerState((OSD_Chronometer*)self, (OSD_Chronometer*)source);
        *(double*)((nint)self + 48) = *(double*)((nint)source + 48);
        *(double*)((nint)self + 56) = *(double*)((nint)source + 56);
        return self;
    }

    /// <summary>
    /// Copies the four doubles at offsets 8 through 32 and the two flag bytes at 40 and 41.
    /// CopyTimerState and CopyTimerRange reuse this for the shared part of each timer record.
    /// </summary>
    internal static unsafe OSD_Chronometer* CopyChronometerState(OSD_Chronometer* self, OSD_Chronometer* source)
    {
        *(double*)((nint)self + 8) = *(double*)((nint)source + 8);
        *(double*)((nint)self + 16) = *(double*)((nint)source + 16);
        *(double*)((nint)self + 24) = *(double*)((nint)source + 24);
        *(double*)((nint)self + 32) = *(double*)((nint)source + 32);
        *(byte*)((nint)self + 40) = *(byte*)((nint)source + 40);
        *(byte*)((nint)self + 41) = *(byte*)((nint)source + 41);
        return self;
    }

    /// <summary>
    /// Runs wcv on self, then frees the storage only when bit 0 of flags is set. For example, flags
    /// 1 calls delete with size 4, while flags 0 leaves the memory in place; the original pointer
    /// is returned in both cases.
    /// </summary>
    internal static unsafe void* ReleaseHandleStorage(opencascade.awg* self, uint flags)
    {
        wcv(self);
        bool shouldDelete = (flags & 1U) != 0U;
        if (shouldDelete)
        {
            delete(self, 4U);
        }
        return self;
    }

    internal static unsafe OSD_Timer** IdentityTimerPointer(OSD_Timer** _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Pointers are held as 32-bit ints by these helpers, so dereferencing the iterator means
    /// reading an int and widening it to a pointer.
    /// </summary>
    internal static unsafe OSD_Timer* DereferenceTimerIterator(OSD_Timer** _It)
    {
        return (OSD_Timer*)(*(int*)_It);
    }

    /// <summary>
    /// Copies _Count 64-byte timer records from _First to _Dest and returns the position just past
    /// the last written record. For _Count 2 it writes _Dest and _Dest + 64 and returns _Dest +
    /// 128; for zero it returns _Dest unchanged.
    /// </summary>
    internal static unsafe OSD_Timer* CopyTimerRange(OSD_Timer* _First, uint _Count, OSD_Timer* _Dest)
    {
        bool hasItems = _Count != 0U;
        if (hasItems)
        {
            // source runs 56 bytes ahead of the record start, so source - 56 is the record itself,
            // source - 8 is its offset 48, and source is its offset 56.
            OSD_Timer* source = (OSD_Timer*)((nint)_First + 56);
            uint remaining;
            do
            {
                CopyChronometerState((OSD_Chronometer*)_Dest, (OSD_Chronometer*)((nint)source - 56));
                *(double*)((nint)_Dest + 48) = *(double*)((nint)source - 8);
                *(double*)((nint)_Dest + 56) = *(double*)source;
                _Dest = (OSD_Timer*)((nint)_Dest + 64);
                source = (OSD_Timer*)((nint)source + 64);
                // The do-while counts down through remaining, so it stops after exactly _Count
                // passes.
                remaining = _Count - 1U;
                _Count = remaining;
            }
            while (remaining != 0U);
        }
        return _Dest;
    }

    internal static unsafe double** IdentityDoublePointer(double** _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// The allocator argument is not used. The copy goes through CopyDoubleRange, and the result is
    /// _Dest advanced by _Count doubles.
    /// </summary>
    internal static unsafe double* CopyDoubleRangeAllocated(double* _First, uint _Count, double* _Dest, std.axk* _Al)
    {
        CopyDoubleRange(_First, _Count, _Dest);
        return (double*)(((int)(_Count * 8U)) + (nint)_Dest);
    }

    internal static unsafe double* DereferenceDoubleIterator(double** _It)
    {
        return (double*)(*(int*)_It);
    }

    /// <summary>
    /// Copies _Object_count doubles with memmove, which tolerates overlapping ranges, and returns
    /// the end of the destination. For example, three doubles are 24 bytes, so the result is _Dest
    /// + 24.
    /// </summary>
    internal static unsafe double* CopyDoubleRange(double* _First, uint _Object_count, double* _Dest)
    {
        // Shifting left by 3 multiplies by 8, the size of a double.
        uint byteCount = _Object_count << 3;
        memmove(_Dest, _First, byteCount);
        return (double*)((int)byteCount + (nint)_Dest);
    }

    internal static unsafe double* DereferenceDoubleValue(double** _Val)
    {
        return (double*)(*(int*)_Val);
    }

    /// <summary>
    /// Forwarding wrapper over CopyDoubleRange with the same result.
    /// </summary>
    internal static unsafe double* CopyDoubleRangeForward(double* _First, uint _Count, double* _Dest)
    {
        return CopyDoubleRange(_First, _Count, _Dest);
    }

    /// <summary>
    /// self is not used; the assignment is done by vao on _Ptr.
    /// </summary>
    internal static unsafe void AssignAxisAspect(AxisAspectOwner* self, Graphic3d_GraduatedTrihedron.AxisAspect* _Ptr, Graphic3d_GraduatedTrihedron.AxisAspect* value)
    {
        vao(_Ptr, value);
    }

    /// <summary>
    /// The handle lives 4 bytes into the container.
    /// </summary>
    internal static unsafe opencascade.awg* GetHandleAtOffset4(HandleContainer* self)
    {
        return (opencascade.awg*)((nint)self + 4);
    }

    /// <summary>
    /// List nodes keep the next pointer at offset 0 and the item at offset 4; this returns the
    /// address of the item slot.
    /// </summary>
    internal static unsafe Graphic3d_CStructure** GetListItemPointer(StructureListHead* self)
    {
        return (Graphic3d_CStructure**)((nint)self + 4);
    }

    /// <summary>
    /// Fills a node: theNext goes to offset 0 and the pointer stored in theItem goes to offset 4.
    /// theItem is only read, so the caller keeps its own copy. ConstructStructureListNode performs
    /// the identical writes.
    /// </summary>
    internal static unsafe StructureListHead* InitStructureListNode(StructureListHead* self, Graphic3d_CStructure** theItem, NCollection_ListNode* theNext)
    {
        *(int*)self = (int)theNext;
        *(int*)((nint)self + 4) = *(int*)theItem;
        return self;
    }

    internal static unsafe StructureListHead* ConstructStructureListNode(StructureListHead* self, Graphic3d_CStructure** theItem, NCollection_ListNode* theNext)
    {
        *(int*)self = (int)theNext;
        *(int*)((nint)self + 4) = *(int*)theItem;
        return self;
    }

    /// <summary>
    /// Works like the init helpers, but after copying the item pointer it zeroes the source handle,
    /// so the pointer ends up held only by the new node.
    /// </summary>
    internal static unsafe HandleListNode* MoveHandleListNode(HandleListNode* self, opencascade.axd* theItem, NCollection_ListNode* theNext)
    {
        *(int*)self = (int)theNext;
        *(int*)((nint)self + 4) = *(int*)theItem;
        *(int*)theItem = 0;
        return self;
    }

    internal static unsafe Graphic3d_CView** GetViewListItemPointer(ViewListHead* self)
    {
        return (Graphic3d_CView**)((nint)self + 4);
    }

    /// <summary>
    /// View-list counterpart of InitStructureListNode with the same two writes;
    /// ConstructViewListNode is identical.
    /// </summary>
    internal static unsafe ViewListHead* InitViewListNode(ViewListHead* self, Graphic3d_CView** theItem, NCollection_ListNode* theNext)
    {
        *(int*)self = (int)theNext;
        *(int*)((nint)self + 4) = *(int*)theItem;
        return self;
    }

    internal static unsafe ViewListHead* ConstructViewListNode(ViewListHead* self, Graphic3d_CView** theItem, NCollection_ListNode* theNext)
    {
        *(int*)self = (int)theNext;
        *(int*)((nint)self + 4) = *(int*)theItem;
        return self;
    }

    /// <summary>
    /// Move form for transient handles: the node takes the pointer, and theItem is cleared to zero.
    /// </summary>
    internal static unsafe TransientListNode* MoveTransientListNode(TransientListNode* self, opencascade.awa* theItem, NCollection_ListNode* theNext)
    {
        *(int*)self = (int)theNext;
        *(int*)((nint)self + 4) = *(int*)theItem;
        *(int*)theItem = 0;
        return self;
    }

    /// <summary>
    /// This cast and CastToListNodeBase both reinterpret the pointer as its base node type; no data
    /// is touched.
    /// </summary>
    internal static unsafe std.cbn* AsListNodeBase(std.cbr* self)
    {
        return (std.cbn*)self;
    }

    internal static unsafe std.cbn* CastToListNodeBase(std.cbr* self)
    {
        return (std.cbn*)self;
    }

    /// <summary>
    /// Keys are equal when the 32-bit pointer values stored behind the two key slots match, so
    /// identity, not contents, decides.
    /// </summary>
    [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool AreViewKeysEqual(NativeViewIndexedMap* self, Graphic3d_CView** theKey1, Graphic3d_CView** theKey2)
    {
        return (byte)((*(int*)theKey1 != *(int*)theKey2) ? 0 : 1) != 0;
    }

    /// <summary>
    /// The hash is the key's address truncated to uint. This matches the identity comparison used
    /// for equality, so equal keys always hash alike.
    /// </summary>
    internal static unsafe uint HashViewPointer(ViewHasher* self, Graphic3d_CView* theKey)
    {
        return (uint)(byte*)theKey;
    }

    /// <summary>
    /// Compares the two pointers themselves rather than what they point to.
    /// </summary>
    [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool TransientPointersEqual(TransientHasher* self, Standard_Transient* theK1, Standard_Transient* theK2)
    {
        return (byte)(((nint)theK1 == (nint)theK2) ? 1 : 0) != 0;
    }

    internal static unsafe uint HashTransientPointer(TransientHasher* self, Standard_Transient* theKey)
    {
        return (uint)(byte*)theKey;
    }

    /// <summary>
    /// Move-assigns a handle: self takes theHandle's pointer, and theHandle is set to zero.
    /// </summary>
    internal static unsafe opencascade.awg* MoveHandleAssign(opencascade.awg* self, opencascade.awg* theHandle)
    {
        *(int*)self = *(int*)theHandle;
        *(int*)theHandle = 0;
        return self;
    }

    [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool AreStructureKeysEqual(NativeMap* self, Graphic3d_CStructure** theKey1, Graphic3d_CStructure** theKey2)
    {
        return (byte)((*(int*)theKey1 != *(int*)theKey2) ? 0 : 1) != 0;
    }

    internal static unsafe uint HashStructurePointer(StructureHasher* self, Graphic3d_CStructure* theKey)
    {
        return (uint)(byte*)theKey;
    }

    [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool AreHandleKeysEqual(HandleHasher* self, opencascade.awa* theK1, opencascade.awa* theK2)
    {
        return (byte)((*(int*)theK1 != *(int*)theK2) ? 0 : 1) != 0;
    }

    /// <summary>
    /// The hash of a handle is the pointer value it holds. Two handles to the same object therefore
    /// get the same hash and then pass AreHandleKeysEqual.
    /// </summary>
    internal static unsafe uint HashHandleKey(HandleHasher* self, opencascade.awa* theKey)
    {
        return (uint)(*(int*)theKey);
    }

    /// <summary>
    /// Exchanges the stored pointers of two handles through a temporary. The other Swap methods use
    /// the same three steps for other handle types.
    /// </summary>
    internal static unsafe opencascade.awz* SwapHandleContents(opencascade.awz* self, opencascade.awz* theHandle)
    {
        Standard_Transient* standard_Transient = (Standard_Transient*)(*(int*)self);
        *(int*)self = *(int*)theHandle;
        *(int*)theHandle = (int)standard_Transient;
        return self;
    }

    internal static unsafe opencascade.awa* SwapTransientHandles(opencascade.awa* self, opencascade.awa* theHandle)
    {
        Standard_Transient* standard_Transient = (Standard_Transient*)(*(int*)self);
        *(int*)self = *(int*)theHandle;
        *(int*)theHandle = (int)standard_Transient;
        return self;
    }

    internal static unsafe opencascade.aww* SwapHandleStorage(opencascade.aww* self, opencascade.aww* theHandle)
    {
        Standard_Transient* standard_Transient = (Standard_Transient*)(*(int*)self);
        *(int*)self = *(int*)theHandle;
        *(int*)theHandle = (int)standard_Transient;
        return self;
    }

    internal static unsafe opencascade.awv* SwapHandleTargets(opencascade.awv* self, opencascade.awv* theHandle)
    {
        Standard_Transient* standard_Transient = (Standard_Transient*)(*(int*)self);
        *(int*)self = *(int*)theHandle;
        *(int*)theHandle = (int)standard_Transient;
        return self;
    }

    internal static unsafe opencascade.awx* SwapHandleCells(opencascade.awx* self, opencascade.awx* theHandle)
    {
        Standard_Transient* standard_Transient = (Standard_Transient*)(*(int*)self);
        *(int*)self = *(int*)theHandle;
        *(int*)theHandle = (int)standard_Transient;
        return self;
    }

    internal static unsafe std.axk* AsAllocatorBase(std.axj* self)
    {
        return (std.axk*)self;
    }

    /// <summary>
    /// Adds theAdd into self component by component for three ints. In C#'s default unchecked
    /// context, a sum past int.MaxValue wraps around.
    /// </summary>
    internal static unsafe IntVector3* AddIntVector3(IntVector3* self, IntVector3* theAdd)
    {
        *(int*)self = *(int*)self + *(int*)theAdd;
        *(int*)((nint)self + 4) = *(int*)((nint)self + 4) + *(int*)((nint)theAdd + 4);
        *(int*)((nint)self + 8) = *(int*)((nint)self + 8) + *(int*)((nint)theAdd + 8);
        return self;
    }

    internal static unsafe OSD_Timer* ReturnTimerPointer(OSD_Timer* _Ptr)
    {
        return _Ptr;
    }

    internal static unsafe double* ReturnDoublePointer(double* _Ptr)
    {
        return _Ptr;
    }

    /// <summary>
    /// Copies _Byte_count raw bytes with memmove and returns _Dest advanced by that many bytes;
    /// _Object_count is not used.
    /// </summary>
    internal static unsafe double* CopyBytesToDoubles(sbyte* _First_ch, double* _Dest, uint _Byte_count, uint _Object_count)
    {
        memmove(_Dest, _First_ch, _Byte_count);
        return (double*)((nint)_Dest + (int)_Byte_count);
    }

    internal unsafe static Graphic3d_GraduatedTrihedron.AxisAspect* ReturnAxisAspectPointer(Graphic3d_GraduatedTrihedron.AxisAspect* _Arg)
    {
        return _Arg;
    }

    internal unsafe static Graphic3d_Attribute* ReturnAttributePointer(Graphic3d_Attribute* _Arg)
    {
        return _Arg;
    }

    [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool AreTransientKeysEqual(HandleHasher* self, opencascade.awa* theK1, opencascade.awa* theK2)
    {
        return (byte)((*(int*)theK1 != *(int*)theK2) ? 0 : 1) != 0;
    }

    internal static unsafe uint HashTransientKey(HandleHasher* self, opencascade.awa* theKey)
    {
        return (uint)(*(int*)theKey);
    }

    /// <summary>
    /// Copies the pointer at offset 4 into offset 0 and returns it, so both slots agree afterwards.
    /// </summary>
    internal static unsafe double* ExtractDoubleBuffer(std.cby* self)
    {
        double* buffer = (double*)(*(int*)((nint)self + 4));
        *(int*)self = (int)buffer;
        return buffer;
    }

    /// <summary>
    /// Has no body, so disposing this buffer does nothing.
    /// </summary>
    internal static unsafe void DisposeDoubleBuffer(std.cby* self)
    {
    }

    /// <summary>
    /// Starts a buffer with both position slots set to _Dest and the allocator at offset 8;
    /// ExtractDoubleBuffer later reads the slot at offset 4.
    /// </summary>
    internal static unsafe std.cby* InitDoubleBuffer(std.cby* self, double* _Dest, std.axk* _Al_)
    {
        *(int*)self = (int)_Dest;
        *(int*)((nint)self + 4) = (int)_Dest;
        *(int*)((nint)self + 8) = (int)_Al_;
        return self;
    }

    internal static unsafe OSD_Timer* ExtractTimerBuffer(std.cbw* self)
    {
        OSD_Timer* buffer = (OSD_Timer*)(*(int*)((nint)self + 4));
        *(int*)self = (int)buffer;
        return buffer;
    }

    /// <summary>
    /// Timer-buffer twin of InitDoubleBuffer, with the same three slots.
    /// </summary>
    internal static unsafe std.cbw* InitTimerBuffer(std.cbw* self, OSD_Timer* _Dest, std.cbn* _Al_)
    {
        *(int*)self = (int)_Dest;
        *(int*)((nint)self + 4) = (int)_Dest;
        *(int*)((nint)self + 8) = (int)_Al_;
        return self;
    }

    /// <summary>
    /// Allocates room for _Newcapacity timers and sets three pointers: start at offset 0, current
    /// end at 4 and capacity end at 8. The current end equals start, so there are no elements yet.
    /// For capacity 3 the end slot is start + 192.
    /// </summary>
    internal static unsafe void ReserveTimerStorage(std.cay* self, uint _Newcapacity)
    {
        OSD_Timer* osd_Timer = AllocateTimerMemory((std.cbn*)self, _Newcapacity);
        *(int*)self = (int)osd_Timer;
        *(int*)((nint)self + 4) = (int)osd_Timer;
        *(int*)((nint)self + 8) = (int)(((int)(_Newcapacity * 64U)) + (nint)osd_Timer);
    }

    /// <summary>
    /// Chooses a new capacity: the current one grown by half, or _Newsize if that is larger, capped
    /// at MaxTimerCount.
    /// </summary>
    internal static unsafe uint GrowTimerCapacity(std.cay* self, uint _Newsize)
    {
        // The current capacity in elements is the byte distance between offsets 8 and 0 shifted
        // right by 6, which divides it by 64.
        uint capacity = (uint)(*(int*)((nint)self + 8) - *(int*)self >> 6);
        uint maxCount = MaxTimerCount(self);
        uint half = capacity >> 1;
        // Comparing with maxCount - half detects whether capacity + half would pass the limit
        // without computing a sum that could overflow.
        bool overflows = capacity > maxCount - half;
        uint result;
        if (overflows)
        {
            result = maxCount;
        }
        else
        {
            // Example: capacity 10 gives half 5 and grown 15. _Newsize 12 keeps 15, while _Newsize
            // 20 is used instead.
            uint grown = half + capacity;
            uint chosen;
            if (grown >= _Newsize)
            {
                chosen = grown;
            }
            else
            {
                chosen = _Newsize;
            }
            result = chosen;
        }
        return result;
    }

    /// <summary>
    /// 67108863 is 2^26 - 1. Times the 64-byte record size it gives 2^32 - 64, the largest count
    /// whose byte size still fits in a uint.
    /// </summary>
    internal unsafe static uint MaxTimerCount(std.cay* self)
    {
        return 67108863U;
    }

    [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool ViewPointersEqual(ViewHasher* self, Graphic3d_CView* theK1, Graphic3d_CView* theK2)
    {
        return (byte)(((nint)theK1 == (nint)theK2) ? 1 : 0) != 0;
    }

    [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool StructurePointersEqual(StructureHasher* self, Graphic3d_CStructure* theK1, Graphic3d_CStructure* theK2)
    {
        return (byte)(((nint)theK1 == (nint)theK2) ? 1 : 0) != 0;
    }

    internal static unsafe opencascade.axd* MoveOwnedHandle(opencascade.axd* self, opencascade.axd* theHandle)
    {
        *(int*)self = *(int*)theHandle;
        *(int*)theHandle = 0;
        return self;
    }

    internal static unsafe opencascade.awa* MoveTransientHandle(opencascade.awa* self, opencascade.awa* theHandle)
    {
        *(int*)self = *(int*)theHandle;
        *(int*)theHandle = 0;
        return self;
    }

    internal static unsafe void ReserveDoubleStorage(std.axl* self, uint _Newcapacity)
    {
        double* ptr = AllocateDoubleMemory((std.axk*)self, _Newcapacity);
        *(int*)self = (int)ptr;
        *(int*)((nint)self + 4) = (int)ptr;
        *(int*)((nint)self + 8) = (int)(((int)(_Newcapacity * 8U)) + (nint)ptr);
    }

    /// <summary>
    /// Same 1.5x growth rule as GrowTimerCapacity, for 8-byte elements, capped at MaxDoubleCount.
    /// </summary>
    internal static unsafe uint GrowDoubleCapacity(std.axl* self, uint _Newsize)
    {
        // Shifting right by 3 divides the byte span by 8 to get a count of doubles.
        uint capacity = (uint)(*(int*)((nint)self + 8) - *(int*)self >> 3);
        uint maxCount = MaxDoubleCount(self);
        uint half = capacity >> 1;
        // With capacity at the cap of 536870911, half is 268435455 and maxCount - half is
        // 268435456, so the cap itself is returned.
        bool overflows = capacity > maxCount - half;
        uint result;
        if (overflows)
        {
            result = maxCount;
        }
        else
        {
            uint grown = half + capacity;
            uint chosen;
            if (grown >= _Newsize)
            {
                chosen = grown;
            }
            else
            {
                chosen = _Newsize;
            }
            result = chosen;
        }
        return result;
    }

    /// <summary>
    /// 536870911 is 2^29 - 1, so the count times 8 stays within a uint.
    /// </summary>
    internal unsafe static uint MaxDoubleCount(std.axl* self)
    {
        return 536870911U;
    }

    internal static unsafe OSD_Timer* ForwardTimerPointer(OSD_Timer* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// The allocator is not used; this is a plain value store.
    /// </summary>
    internal static unsafe void AssignDoubleValue(std.axk* allocator, double* _Ptr, double* value)
    {
        *_Ptr = *value;
    }

    /// <summary>
    /// Reads the count through a pointer as a 32-bit value and passes it on to AllocateTimerMemory.
    /// </summary>
    internal static unsafe OSD_Timer* AllocateTimerArray(std.cbn* _Al, uint* _Count)
    {
        return AllocateTimerMemory(_Al, (uint)(*(int*)_Count));
    }

    internal static unsafe double* AllocateDoubleArray(std.axk* _Al, uint* _Count)
    {
        return AllocateDoubleMemory(_Al, (uint)(*(int*)_Count));
    }

    /// <summary>
    /// Hashes by the stored pointer value, the same rule as HashHandleKey.
    /// </summary>
    internal static unsafe uint HashHandleValue(std.cca* self, opencascade.awa* theHandle)
    {
        return (uint)(*(int*)theHandle);
    }

    [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool HandleEquals(std.ccb* self, opencascade.awa* _Left, opencascade.awa* _Right)
    {
        return (byte)((*(int*)_Left != *(int*)_Right) ? 0 : 1) != 0;
    }

    internal unsafe static uint MaxTimerAllocationCount(std.cbn* allocator)
    {
        return 67108863U;
    }

    /// <summary>
    /// Returns the span between the pointers at offsets 8 and 0 in 64-byte units. After
    /// ReserveTimerStorage this is the reserved capacity.
    /// </summary>
    internal static unsafe uint GetTimerCount(std.cay* self)
    {
        return (uint)(*(int*)((nint)self + 8) - *(int*)self >> 6);
    }

    internal unsafe static uint MaxDoubleAllocationCount(std.axk* allocator)
    {
        return 536870911U;
    }

    /// <summary>
    /// Double-vector counterpart of GetTimerCount, dividing the byte span by 8.
    /// </summary>
    internal static unsafe uint GetDoubleCount(std.axl* self)
    {
        return (uint)(*(int*)((nint)self + 8) - *(int*)self >> 3);
    }

    [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool HandlesReferToSame(opencascade.awa* self, opencascade.awa* theHandle)
    {
        return (byte)((*(int*)self != *(int*)theHandle) ? 0 : 1) != 0;
    }

    /// <summary>
    /// Allocates storage for _Count timers of 64 bytes each.
    /// </summary>
    internal static unsafe OSD_Timer* AllocateTimerMemory(std.cbn* self, uint _Count)
    {
        // Counts above 67108863 would make _Count * 64 wrap around, so mab is called before the
        // multiply.
        bool tooLarge = _Count > 67108863U;
        if (tooLarge)
        {
            mab();
        }
        uint byteCount = _Count * 64U;
        void* result;
        // A zero count gives a null pointer instead of a zero-byte allocation.
        if (byteCount == 0U)
        {
            result = null;
        }
        else
        {
            // Requests of 4096 bytes or more go through AllocateAligned, and smaller ones through
            // @new. For example, 100 timers (6400 bytes) take the first path and 10 timers (640
            // bytes) take the second.
            bool isLarge = byteCount >= 4096U;
            if (isLarge)
            {
                result = AllocateAligned(byteCount);
            }
            else
            {
                result = @new(byteCount);
            }
        }
        return (OSD_Timer*)result;
    }

    internal static unsafe double* AllocateDoubleMemory(std.axk* self, uint _Count)
    {
        // Same guard as the timer path: a limit of 2^29 - 1 keeps _Count << 3 within a uint.
        bool tooLarge = _Count > 536870911U;
        if (tooLarge)
        {
            mab();
        }
        uint byteCount = _Count << 3;
        void* result;
        if (byteCount == 0U)
        {
            result = null;
        }
        else
        {
            bool isLarge = byteCount >= 4096U;
            if (isLarge)
            {
                result = AllocateAligned(byteCount);
            }
            else
            {
                result = @new(byteCount);
            }
        }
        return (double*)result;
    }

    /// <summary>
    /// Returns the byte size for _Count timers after the same limit check that AllocateTimerMemory
    /// uses.
    /// </summary>
    internal static uint ComputeTimerByteSize(uint _Count)
    {
        bool tooLarge = _Count > 67108863U;
        if (tooLarge)
        {
            mab();
        }
        return _Count * 64U;
    }

    /// <summary>
    /// Returns the byte size for _Count doubles, behind the same overflow guard as
    /// AllocateDoubleMemory.
    /// </summary>
    internal static uint ComputeDoubleByteSize(uint _Count)
    {
        bool tooLarge = _Count > 536870911U;
        if (tooLarge)
        {
            mab();
        }
        return _Count << 3;
    }

    /// <summary>
    /// Each of the raw release helpers passes the address straight to aiop.
    /// </summary>
    internal unsafe static void ReleaseRawMemory(void* theAddress)
    {
        aiop(theAddress);
    }

    internal unsafe static void ReleaseRawBuffer(void* theAddress)
    {
        aiop(theAddress);
    }

    internal unsafe static void ReleaseRawArray(void* theAddress)
    {
        aiop(theAddress);
    }

    internal unsafe static void ReleaseRawStorage(void* theAddress)
    {
        aiop(theAddress);
    }

    /// <summary>
    /// Treats the timer as its chronometer base and hands it to aohq.
    /// </summary>
    internal static unsafe void DisposeTimerChronometer(OSD_Timer* self)
    {
        aohq((OSD_Chronometer*)self);
    }

    /// <summary>
    /// Clears the handle by zeroing its stored pointer; nothing else is released here.
    /// ClearStructureHandle and ClearSharedHandle do the same for other handle types.
    /// </summary>
    internal static unsafe opencascade.awv* ClearViewHandle(opencascade.awv* self)
    {
        *(int*)self = 0;
        return self;
    }

    internal static unsafe opencascade.awx* ClearStructureHandle(opencascade.awx* self)
    {
        *(int*)self = 0;
        return self;
    }

    internal static unsafe opencascade.awz* ClearSharedHandle(opencascade.awz* self)
    {
        *(int*)self = 0;
        return self;
    }

    /// <summary>
    /// The map's data area begins 4 bytes in.
    /// </summary>
    internal static unsafe NativeSequenceNode* GetMapDataPointer(NCollection_BaseMap* self)
    {
        return (NativeSequenceNode*)((nint)self + 4);
    }

    /// <summary>
    /// Adds the three doubles from theAdd into self in place and returns self.
    /// </summary>
    internal static unsafe DoubleVector3* AddDoubleVector3(DoubleVector3* self, DoubleVector3* theAdd)
    {
        *(double*)self = *(double*)theAdd + *(double*)self;
        *(double*)((nint)self + 8) = *(double*)((nint)theAdd + 8) + *(double*)((nint)self + 8);
        *(double*)((nint)self + 16) = *(double*)((nint)theAdd + 16) + *(double*)((nint)self + 16);
        return self;
    }

    /// <summary>
    /// Thin wrapper over Math.Abs.
    /// </summary>
    internal static double abs(double _Xx)
    {
        return System.Math.Abs(_Xx);
    }

    /// <summary>
    /// w is the fourth int, at offset 12. The Read methods repeat the x, y and z offsets of the Get
    /// accessors.
    /// </summary>
    internal static unsafe int GetIntW(IntVector4* self)
    {
        return *(int*)((nint)self + 12);
    }

    internal static unsafe int ReadIntZ(IntVector4* self)
    {
        return *(int*)((nint)self + 8);
    }

    internal static unsafe int ReadIntY(IntVector4* self)
    {
        return *(int*)((nint)self + 4);
    }

    internal static unsafe int ReadIntX(IntVector4* self)
    {
        return *(int*)self;
    }

    /// <summary>
    /// Passes the handle at self and the handle 4 bytes after it, together with theT and theResult,
    /// to aosb.
    /// </summary>
    internal static unsafe void SplitCurveAtParameter(CurveSplitter* self, double theT, opencascade.awh* theResult)
    {
        aosb((opencascade.awh*)self, (opencascade.awh*)((nint)self + 4), theT, theResult);
    }

    internal static unsafe opencascade.awh* ClearHandleTarget(opencascade.awh* self)
    {
        *(int*)self = 0;
        return self;
    }

    internal unsafe static void ReleaseRawChunk(void* theAddress)
    {
        aiop(theAddress);
    }

    /// <summary>
    /// This method and NoOpRelease both have empty bodies and ignore their arguments.
    /// </summary>
    internal unsafe static void IgnoreAttributeEntry(AttributeCollection* self, Graphic3d_Attribute* thePnt)
    {
    }

    internal static unsafe void NoOpRelease(AttributeHolder* self)
    {
    }

    /// <summary>
    /// Frees the block through aiop; count is not used.
    /// </summary>
    internal static unsafe void ReleaseAttributeBlock(AttributeCollection* self, Graphic3d_Attribute* thePnt, uint count)
    {
        aiop(thePnt);
    }

    /// <summary>
    /// Hands the error handle to wjp.
    /// </summary>
    internal static unsafe void RaiseStructureDefinitionError(opencascade.cau* self)
    {
        wjp(self);
    }

    /// <summary>
    /// The handle stores the error object's pointer as a 32-bit int at offset 0.
    /// </summary>
    internal static unsafe Graphic3d_StructureDefinitionError* GetStructureDefinitionErrorPointer(opencascade.cau* self)
    {
        return (Graphic3d_StructureDefinitionError*)(*(int*)self);
    }

    /// <summary>
    /// Ignores self and returns what wjw returns.
    /// </summary>
    internal static unsafe MemoryHandle* CreateStructureDefinitionErrorType(Graphic3d_StructureDefinitionError* self)
    {
        return wjw();
    }

    /// <summary>
    /// Destroys the error through its Standard_Failure base via aion. The priority, material and
    /// group error helpers follow the same four-method pattern, each with its own routines.
    /// </summary>
    internal unsafe static void DestroyStructureDefinitionError(Graphic3d_StructureDefinitionError* self)
    {
        aion((Standard_Failure*)self);
    }

    /// <summary>
    /// Extension flags are one byte each, starting at offset 20 and indexed by the enum value, so
    /// an extension with value 2 lives at offset 22.
    /// </summary>
    internal unsafe static void SetShaderExtensionEnabled(Graphic3d_ShaderManager* self, Graphic3d_GlslExtension theExt, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool theToEnable)
    {
        *(bool*)((nint)self + (int)theExt + 20) = theToEnable;
    }

    [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
    internal unsafe static bool IsShaderExtensionEnabled(Graphic3d_ShaderManager* self, Graphic3d_GlslExtension theExt)
    {
        return *(byte*)((nint)self + (int)theExt + 20) != 0;
    }

    /// <summary>
    /// The emulation flag is the byte at offset 28.
    /// </summary>
    internal unsafe static void SetShaderEmulation(Graphic3d_ShaderManager* self, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool theToEmulate)
    {
        *(bool*)((nint)self + 28) = theToEmulate;
    }

    [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
    internal unsafe static bool IsShaderEmulationEnabled(Graphic3d_ShaderManager* self)
    {
        return *(byte*)((nint)self + 28) != 0;
    }

    /// <summary>
    /// Sets the use flag at offset 24 and the sign-reverse flag at offset 25 together.
    /// IsShaderUsageEnabled and IsSignReversed read them back separately.
    /// </summary>
    internal unsafe static void SetShaderUsageFlags(Graphic3d_ShaderManager* self, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool theToUse, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool theToReverseSign)
    {
        *(bool*)((nint)self + 24) = theToUse;
        *(bool*)((nint)self + 25) = theToReverseSign;
    }

    [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
    internal unsafe static bool IsSignReversed(Graphic3d_ShaderManager* self)
    {
        return *(byte*)((nint)self + 25) != 0;
    }

    [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
    internal unsafe static bool IsShaderUsageEnabled(Graphic3d_ShaderManager* self)
    {
        return *(byte*)((nint)self + 24) != 0;
    }

    /// <summary>
    /// The red-alpha flag is the byte at offset 27.
    /// </summary>
    internal unsafe static void SetUseRedAlpha(Graphic3d_ShaderManager* self, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool theUseRedAlpha)
    {
        *(bool*)((nint)self + 27) = theUseRedAlpha;
    }

    [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
    internal unsafe static bool IsUseRedAlpha(Graphic3d_ShaderManager* self)
    {
        return *(byte*)((nint)self + 27) != 0;
    }

    /// <summary>
    /// The major version goes to offset 12 and the minor to offset 16, the same slots the version
    /// getters read.
    /// </summary>
    internal unsafe static void SetShaderVersion(Graphic3d_ShaderManager* self, int theVerMajor, int theVerMinor)
    {
        *(int*)((nint)self + 12) = theVerMajor;
        *(int*)((nint)self + 12 + 4) = theVerMinor;
    }

    internal unsafe static int GetShaderMinorVersion(Graphic3d_ShaderManager* self)
    {
        return *(int*)((nint)self + 16);
    }

    internal unsafe static int GetShaderMajorVersion(Graphic3d_ShaderManager* self)
    {
        return *(int*)((nint)self + 12);
    }

    internal static unsafe int* AsIntPointer(IntArrayRef* self)
    {
        return (int*)self;
    }

    /// <summary>
    /// Compares the stored version lexicographically: major first, and minor only when the majors
    /// match.
    /// </summary>
    [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool IsShaderVersionAtLeast(Graphic3d_ShaderManager* self, int theVerMajor, int theVerMinor)
    {
        int major = *(int*)((nint)self + 12);
        // Example: a stored 3.2 passes queries for 3.1 and 2.9 but fails queries for 3.3 and 4.0.
        return (major > theVerMajor) || (major == theVerMajor && (*(int*)((nint)self + 16) >= theVerMinor));
    }

    internal unsafe static void RaisePriorityDefinitionError(opencascade.cav* self)
    {
        wkq(self);
    }

    internal unsafe static Graphic3d_PriorityDefinitionError* GetPriorityDefinitionErrorPointer(opencascade.cav* self)
    {
        return (Graphic3d_PriorityDefinitionError*)(*(int*)self);
    }

    internal static unsafe MemoryHandle* CreatePriorityDefinitionErrorType(Graphic3d_PriorityDefinitionError* self)
    {
        return wkx();
    }

    internal unsafe static void DestroyPriorityDefinitionError(Graphic3d_PriorityDefinitionError* self)
    {
        aion((Standard_Failure*)self);
    }

    /// <summary>
    /// Destroys the texture through its Graphic3d_TextureRoot base via aoix.
    /// </summary>
    internal unsafe static void DestroyMediaTexture(Graphic3d_MediaTexture* self)
    {
        aoix((Graphic3d_TextureRoot*)self);
    }

    internal static unsafe void RaiseMaterialDefinitionError(opencascade.caw* self)
    {
        wle(self);
    }

    internal static unsafe Graphic3d_MaterialDefinitionError* GetMaterialDefinitionErrorPointer(opencascade.caw* self)
    {
        return (Graphic3d_MaterialDefinitionError*)(*(int*)self);
    }

    internal static unsafe MemoryHandle* CreateMaterialDefinitionErrorType(Graphic3d_MaterialDefinitionError* self)
    {
        return wll();
    }

    internal unsafe static void DestroyMaterialDefinitionError(Graphic3d_MaterialDefinitionError* self)
    {
        aion((Standard_Failure*)self);
    }

    internal static unsafe void RaiseGroupDefinitionError(opencascade.cax* self)
    {
        wlr(self);
    }

    internal static unsafe Graphic3d_GroupDefinitionError* GetGroupDefinitionErrorPointer(opencascade.cax* self)
    {
        return (Graphic3d_GroupDefinitionError*)(*(int*)self);
    }

    internal static unsafe MemoryHandle* CreateGroupDefinitionErrorType(Graphic3d_GroupDefinitionError* self)
    {
        return wly();
    }

    internal unsafe static void DestroyGroupDefinitionError(Graphic3d_GroupDefinitionError* self)
    {
        aion((Standard_Failure*)self);
    }

    /// <summary>
    /// The name string sits 8 bytes into the factory.
    /// </summary>
    internal unsafe static TCollection_AsciiString* GetDriverFactoryNamePointer(Graphic3d_GraphicDriverFactory* self)
    {
        return (TCollection_AsciiString*)((nint)self + 8);
    }

    /// <summary>
    /// The timer array pointer is held at offset 12 of the temp data. Slot i is 8 * i bytes past
    /// it, so index 3 is base + 24.
    /// </summary>
    internal unsafe static double* GetFrameTimerSlot(Graphic3d_FrameStatsDataTmp* self, Graphic3d_FrameStatsTimer theIndex)
    {
        return (double*)(((int)theIndex) * 8 + *(int*)((nint)self + 12));
    }

    internal unsafe static double* GetFrameStatsTimerSlot(Graphic3d_FrameStats* self, Graphic3d_FrameStatsTimer theTimer)
    {
        // Offset 132 is the temp data at 120 plus 12, so this reaches the same timer array as
        // GetFrameTimerSlot.
        return (double*)(((int)theTimer) * 8 + *(int*)((nint)self + 132));
    }

    /// <summary>
    /// The counter array pointer is at offset 0 of the temp data, with 4-byte slots.
    /// </summary>
    internal unsafe static uint* GetFrameCounterSlot(Graphic3d_FrameStatsDataTmp* self, Graphic3d_FrameStatsCounter theIndex)
    {
        return (uint*)(((int)theIndex) * 4 + *(int*)self);
    }

    /// <summary>
    /// The temp data is embedded at offset 120, which is why the counter and timer getters on
    /// Graphic3d_FrameStats read offsets 120 and 132.
    /// </summary>
    internal unsafe static Graphic3d_FrameStatsDataTmp* GetFrameStatsTempData(Graphic3d_FrameStats* self)
    {
        return (Graphic3d_FrameStatsDataTmp*)((nint)self + 120);
    }

    internal unsafe static uint* GetFrameStatsCounterSlot(Graphic3d_FrameStats* self, Graphic3d_FrameStatsCounter theCounter)
    {
        return (uint*)(((int)theCounter) * 4 + *(int*)((nint)self + 120));
    }

    /// <summary>
    /// The current record index is at offset 304. The frame-data getters pass it to aojn along with
    /// the container at offset 100.
    /// </summary>
    internal unsafe static int GetFrameDataIndex(Graphic3d_FrameStats* self)
    {
        return *(int*)((nint)self + 304);
    }

    /// <summary>
    /// Reads the double at offset 56 of the current record; GetCurrentFrameTimeA reads offset 48 of
    /// the same record.
    /// </summary>
    internal static unsafe double GetCurrentFrameTimeB(Graphic3d_FrameStats* self)
    {
        return *(double*)((nint)aojn((FrameStatsContainer*)((nint)self + 100), *(int*)((nint)self + 304)) + 56);
    }

    internal unsafe static Graphic3d_FrameStatsData* GetCurrentFrameData(Graphic3d_FrameStats* self)
    {
        return aojn((FrameStatsContainer*)((nint)self + 100), *(int*)((nint)self + 304));
    }

    internal static unsafe double GetCurrentFrameTimeA(Graphic3d_FrameStats* self)
    {
        return *(double*)((nint)aojn((FrameStatsContainer*)((nint)self + 100), *(int*)((nint)self + 304)) + 48);
    }

    /// <summary>
    /// A double at offset 80, separate from the per-frame records.
    /// </summary>
    internal unsafe static double GetLastFrameTime(Graphic3d_FrameStats* self)
    {
        return *(double*)((nint)self + 80);
    }

    /// <summary>
    /// The active flag is the byte at offset 308.
    /// </summary>
    internal unsafe static void SetFrameStatsActive(Graphic3d_FrameStats* self, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool theValue)
    {
        *(bool*)((nint)self + 308) = theValue;
    }

    [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
    internal unsafe static bool IsFrameStatsActive(Graphic3d_FrameStats* self)
    {
        return *(byte*)((nint)self + 308) != 0;
    }

    /// <summary>
    /// The interval is a double at offset 88, written and read without any range check.
    /// </summary>
    internal unsafe static void SetFrameStatsInterval(Graphic3d_FrameStats* self, double theInterval)
    {
        *(double*)((nint)self + 88) = theInterval;
    }

    internal unsafe static double GetFrameStatsInterval(Graphic3d_FrameStats* self)
    {
        return *(double*)((nint)self + 88);
    }

    /// <summary>
    /// The data pointer is at offset 0 and elements are 8 bytes, so position 5 is base + 40. _Pos
    /// must stay below the element count.
    /// </summary>
    internal static unsafe double* GetDoubleElementPointer(std.axl* self, uint _Pos)
    {
        return (double*)((int)(_Pos * 8U) + *(int*)self);
    }

    internal static unsafe double* GetTimerSlotPointer(Graphic3d_FrameStatsDataTmp* self, Graphic3d_FrameStatsTimer theIndex)
    {
        return (double*)(((int)theIndex) * 8 + *(int*)((nint)self + 12));
    }

    /// <summary>
    /// Same indexing with 4-byte elements, so position 5 is base + 20.
    /// </summary>
    internal static unsafe uint* GetUintElementPointer(std.axh* self, uint _Pos)
    {
        return (uint*)((int)(_Pos * 4U) + *(int*)self);
    }

    internal static unsafe uint* GetCounterSlotPointer(Graphic3d_FrameStatsDataTmp* self, Graphic3d_FrameStatsCounter theIndex)
    {
        return (uint*)(((int)theIndex) * 4 + *(int*)self);
    }

    /// <summary>
    /// Computes exactly what GetDoubleElementPointer computes.
    /// </summary>
    internal static unsafe double* GetDoubleElementAt(std.axl* self, uint _Pos)
    {
        return (double*)((int)(_Pos * 8U) + *(int*)self);
    }
}
