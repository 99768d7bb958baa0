/*
 * Low-level helpers over native memory read and written at fixed byte offsets, with pointers
 * stored in 4-byte slots. The helpers cover size checks for array allocation, three-pointer
 * headers that are zeroed, filled or moved, and single-pointer holders that hand off or release a
 * shape. Others read fields of font, label, shape-set and layer objects, batch trihedron axis
 * label updates, and send byte writes into a managed MemoryStream reached through a GCHandle and
 * capped by a byte limit. The rest guard a slim reader/writer lock, load a module, and map format
 * codes to library and extension names. Many helpers return their argument unchanged or recast,
 * and several come in pairs that must be called in order on the same object, such as fap then faq,
 * fda then fcz, ffj then ffk, and fgf then fga, fgd and fge.
 */
using System.Runtime.InteropServices;

internal static partial class Module1
{
    /// <summary>
    /// Copies _Byte_count bytes with memmove, so overlapping source and destination are handled.
    /// Returns the address just past the written bytes, counted in bytes rather than elements:
    /// copying 12 bytes returns _Dest advanced by 12 bytes.
    /// </summary>
    internal static unsafe dependencyType* eyi(sbyte* _First_ch, dependencyType* _Dest, uint _Byte_count, uint _Object_count)
    {
        memmove(_Dest, _First_ch, _Byte_count);
        return (dependencyType*)((sbyte*)_Dest + _Byte_count);
    }

    internal static unsafe dependencyType* eyj(dependencyType* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Copies one 4-byte int from value into _Ptr; the allocator plays no part in the store.
    /// </summary>
    internal static unsafe void eyk(std.aad* allocator, dependencyType* _Ptr, dependencyType* value)
    {
        *(int*)_Ptr = *(int*)value;
    }

    /// <summary>
    /// Same byte-wise memmove copy as eyi, returning _Dest advanced by _Byte_count bytes, not by
    /// that many doubles.
    /// </summary>
    internal static unsafe double* eyp(sbyte* _First_ch, double* _Dest, uint _Byte_count, uint _Object_count)
    {
        memmove(_Dest, _First_ch, _Byte_count);
        return (double*)((sbyte*)_Dest + _Byte_count);
    }

    internal static unsafe double* eyq(double* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Copies one double from value into _Ptr; the allocator is not consulted.
    /// </summary>
    internal static unsafe void eyr(std.yb* allocator, double* _Ptr, double* value)
    {
        *_Ptr = *value;
    }

    internal static unsafe std.vn** eys(std.vn** _Arg)
    {
        return _Arg;
    }

    internal static unsafe std.vp** eyt(std.vp** _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Byte count for _Count elements of 20 bytes. 214748364 * 20 = 4294967280 still fits in a
    /// uint, and one more element would wrap, so larger counts go to ThrowBadArrayNewLength before multiplying.
    /// </summary>
    internal static uint eyu(uint _Count)
    {
        if (_Count > 214748364)
        {
            ThrowBadArrayNewLength();
        }

        return _Count * 20;
    }

    internal static uint eyv(uint _Count)
    {
        // Counts above this limit go to ThrowBadArrayNewLength before the multiply. 134217727 * 32
        // = 4294967264 still fits in a uint, while 134217728 * 32 is exactly 2^32 and would wrap
        // to 0.
        if (_Count > 134217727)
        {
            ThrowBadArrayNewLength();
        }

        return _Count * 32;
    }

    internal static uint eyw(uint _Count)
    {
        // The shift multiplies by 4. 1073741823 << 2 = 4294967292 fits, and one more element would
        // wrap past 2^32.
        if (_Count > 1073741823)
        {
            ThrowBadArrayNewLength();
        }

        return _Count << 2;
    }

    internal static uint eyx(uint _Count)
    {
        // 153391689 * 28 = 4294967292 fits in a uint, while 153391690 * 28 = 4294967320 would
        // wrap. Larger counts are therefore sent to ThrowBadArrayNewLength first.
        if (_Count > 153391689)
        {
            ThrowBadArrayNewLength();
        }

        return _Count * 28;
    }

    /// <summary>
    /// Reinterprets the same address as another type without touching memory. hsz through hsv below
    /// follow the same pattern, so the target type must start at offset 0 of the source object.
    /// </summary>
    internal static unsafe std.aad* hsy(std.aat* self)
    {
        return (std.aad*)self;
    }

    internal static unsafe std.zu* hsz(std.aau* self)
    {
        return (std.zu*)self;
    }

    internal static unsafe std.wd* hsi(std.yt* self)
    {
        return (std.wd*)self;
    }

    internal static unsafe std.yb* hst(std.wz* self)
    {
        return (std.yb*)self;
    }

    internal static unsafe std.wg* hsj(std.yv* self)
    {
        return (std.wg*)self;
    }

    internal static unsafe std.wi* hsk(std.yw* self)
    {
        return (std.wi*)self;
    }

    internal static unsafe std.wl* hsl(std.yx* self)
    {
        return (std.wl*)self;
    }

    internal static unsafe std.wn* hsm(std.wo* self)
    {
        return (std.wn*)self;
    }

    internal static unsafe std.wp* hsn(std.wq* self)
    {
        return (std.wp*)self;
    }

    internal static unsafe std.wr* hso(std.ws* self)
    {
        return (std.wr*)self;
    }

    internal static unsafe std.ww* hsp(std.zb* self)
    {
        return (std.ww*)self;
    }

    internal static unsafe std.xz* hsv(std.wx* self)
    {
        return (std.xz*)self;
    }

    /// <summary>
    /// Builds an empty header by clearing the three pointer slots at offsets 0, 4 and 8, which hold
    /// first, last and end.
    /// </summary>
    internal static unsafe std.uw* eza(std.uw* self)
    {
        *(dependencyType**)self = (dependencyType*)0;
        *(dependencyType**)((nint)self + 4) = (dependencyType*)0;
        *(dependencyType**)((nint)self + 8) = (dependencyType*)0;
        return self;
    }

    internal static unsafe std.ya* hsx(std.wy* self)
    {
        return (std.ya*)self;
    }

    internal static unsafe std.xp* ezb(std.xp* _Arg)
    {
        return _Arg;
    }

    internal static unsafe std.xs* ezc(std.xs* _Arg)
    {
        return _Arg;
    }

    internal static unsafe std.xu* ezd(std.xu* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Clears the two pointer-sized slots at offsets 0 and 4.
    /// </summary>
    internal static unsafe std.tq* dux(std.tq* self)
    {
        *(IntPtr*)self = 0;
        *(IntPtr*)((nint)self + 4) = 0;
        return self;
    }

    /// <summary>
    /// Clears all three header slots, the same as eza; the tag argument only selects this overload.
    /// </summary>
    internal static unsafe std.aat* eze(std.aat* self, std._Zero_then_variadic_args_t tag)
    {
        *(dependencyType**)self = (dependencyType*)0;
        *(dependencyType**)((nint)self + 4) = (dependencyType*)0;
        *(dependencyType**)((nint)self + 8) = (dependencyType*)0;
        return self;
    }

    internal static unsafe std.un* ezf(std.un* self)
    {
        *(sbyte**)self = (sbyte*)0;
        *(sbyte**)((nint)self + 4) = (sbyte*)0;
        *(sbyte**)((nint)self + 8) = (sbyte*)0;
        return self;
    }

    /// <summary>
    /// Moves a three-pointer header from _Right into self. Each slot of _Right is read and then
    /// nulled, end first, so _Right ends empty and self takes over the buffer. Whatever self held
    /// before is overwritten rather than released, so self should be freshly constructed. When self
    /// and _Right are the same object, the three values are nulled and then written back, which
    /// leaves the header unchanged.
    /// </summary>
    internal static unsafe std.tp* hrs(std.tp* self, std.tp* _Right)
    {
        std.tq* first;
        std.tq* end = *(std.tq**)((nint)_Right + 8);
        *(std.tq**)((nint)_Right + 8) = (std.tq*)0;
        std.tq* last = *(std.tq**)((nint)_Right + 4);
        *(std.tq**)((nint)_Right + 4) = (std.tq*)0;
        first = *(std.tq**)_Right;
        *(std.tq**)_Right = (std.tq*)0;
        *(std.tq**)self = first;
        *(std.tq**)((nint)self + 4) = last;
        *(std.tq**)((nint)self + 8) = end;
        return self;
    }

    /// <summary>
    /// Same move as hrs for a header of dependencyType pointers: _Right is emptied and self
    /// receives first, last and end unreleased.
    /// </summary>
    internal static unsafe std.uw* eza(std.uw* self, std.uw* _Right)
    {
        dependencyType* first;
        dependencyType* end = *(dependencyType**)((nint)_Right + 8);
        *(dependencyType**)((nint)_Right + 8) = (dependencyType*)0;
        dependencyType* last = *(dependencyType**)((nint)_Right + 4);
        *(dependencyType**)((nint)_Right + 4) = (dependencyType*)0;
        first = *(dependencyType**)_Right;
        *(dependencyType**)_Right = (dependencyType*)0;
        *(dependencyType**)self = first;
        *(dependencyType**)((nint)self + 4) = last;
        *(dependencyType**)((nint)self + 8) = end;
        return self;
    }

    internal static unsafe std.aau* ezg(std.aau* self, std._Zero_then_variadic_args_t tag)
    {
        *(sbyte**)self = (sbyte*)0;
        *(sbyte**)((nint)self + 4) = (sbyte*)0;
        *(sbyte**)((nint)self + 8) = (sbyte*)0;
        return self;
    }

    internal static unsafe std.wv* ezh(std.wv* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Exchange: stores the pointer held at _New_val into *_Val and returns the old one. For
    /// example, with *_Val = A and *_New_val = B, *_Val becomes B and A is returned.
    /// </summary>
    internal static unsafe std.tq* ezi(std.tq** _Val, void** _New_val)
    {
        std.tq* _Result = *_Val;
        *_Val = *(std.tq**)_New_val;
        return _Result;
    }

    /// <summary>
    /// Copies the three pointer values into the slots at 0, 4 and 8. The tag and _Val1 arguments
    /// are not read.
    /// </summary>
    internal static unsafe std.wu* ezj(std.wu* self, std._One_then_variadic_args_t tag, std.wv* _Val1, std.tq** first, std.tq** last, std.tq** end)
    {
        *(IntPtr*)self = *(IntPtr*)first;
        *(IntPtr*)((nint)self + 4) = *(IntPtr*)last;
        *(IntPtr*)((nint)self + 8) = *(IntPtr*)end;
        return self;
    }

    internal static unsafe std.aad* ezk(std.aad* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Exchange for dependencyType pointers, the same as ezi: the new value is stored and the
    /// previous value returned.
    /// </summary>
    internal static unsafe dependencyType* ezl(dependencyType** _Val, void** _New_val)
    {
        dependencyType* _Result = *_Val;
        *_Val = *(dependencyType**)_New_val;
        return _Result;
    }

    internal static unsafe std.aat* ezm(std.aat* self, std._One_then_variadic_args_t tag, std.aad* _Val1, dependencyType** first, dependencyType** last, dependencyType** end)
    {
        *(IntPtr*)self = *(IntPtr*)first;
        *(IntPtr*)((nint)self + 4) = *(IntPtr*)last;
        *(IntPtr*)((nint)self + 8) = *(IntPtr*)end;
        return self;
    }

    internal static unsafe std.aaz* ezn(std.aaz* self)
    {
        *(dependencyType**)self = (dependencyType*)0;
        *(dependencyType**)((nint)self + 4) = (dependencyType*)0;
        *(dependencyType**)((nint)self + 8) = (dependencyType*)0;
        return self;
    }

    internal static unsafe std.aad* ezo(std.aad* self)
    {
        return self;
    }

    /// <summary>
    /// Returns self unchanged; other is not read, so nothing is copied.
    /// </summary>
    internal static unsafe std.aad* ezo(std.aad* self, std.aad* other)
    {
        return self;
    }

    internal static unsafe std.tq** ezp(std.tq** _Arg)
    {
        return _Arg;
    }

    internal static unsafe std.aad* ezq(std.aad* _Arg)
    {
        return _Arg;
    }

    internal static unsafe dependencyType** ezr(dependencyType** _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Fills the header slots directly with the given first, last and end pointers, without
    /// allocating or copying elements.
    /// </summary>
    internal static unsafe std.aaz* ezn(std.aaz* self, dependencyType* _First, dependencyType* _Last, dependencyType* _End)
    {
        *(dependencyType**)self = _First;
        *(dependencyType**)((nint)self + 4) = _Last;
        *(dependencyType**)((nint)self + 8) = _End;
        return self;
    }

    internal static unsafe std.aba* ezs(std.aba* self)
    {
        *(IntPtr*)self = 0;
        *(IntPtr*)((nint)self + 4) = 0;
        *(IntPtr*)((nint)self + 8) = 0;
        return self;
    }

    internal static unsafe std.wt* efx(std.wt* self, std.tq* _First, std.tq* _Last, std.tq* _End)
    {
        *(std.tq**)self = _First;
        *(std.tq**)((nint)self + 4) = _Last;
        *(std.tq**)((nint)self + 8) = _End;
        return self;
    }

    internal static unsafe std.zu* ezt(std.zu* self)
    {
        return self;
    }

    /// <summary>
    /// Ignores self and returns whatever ezv returns.
    /// </summary>
    internal static unsafe opencascade.dl* ezx(TELVIBEX.Occt.Helper.AIS_ViewCubeEx* self)
    {
        return ezv();
    }

    internal static unsafe void fad(TELVIBEX.Occt.Helper.AIS_ViewCubeEx* self)
    {
        // Passes the same address typed as AIS_ViewCube to fae, so the AIS_ViewCube part must sit
        // at offset 0.
        fae((AIS_ViewCube*)self);
    }

    internal static unsafe void fag(abt.DataMapNode* self)
    {
        // Hands the TCollection_AsciiString stored at offset 4 of the node to gyg.
        gyg((TCollection_AsciiString*)((nint)self + 4));
    }

    /// <summary>
    /// Always runs gyg on the string at offset 4. Only when bit 0 of flags is set is the 16-byte
    /// node then passed to delete. Flags 1 does both steps, flags 0 only the first. Self is
    /// returned either way, so the caller must not use it after a freeing call.
    /// </summary>
    internal static unsafe void* fah(abt.DataMapNode* self, uint flags)
    {
        gyg((TCollection_AsciiString*)((nint)self + 4));
        if ((flags & 1) != 0)
        {
            delete((IntPtr*)self, 16);
        }

        return (void*)self;
    }

    internal static unsafe void faj(abw* self)
    {
        gyg((TCollection_AsciiString*)((nint)self + 4));
    }

    internal static unsafe void fak(abv.DataMapNode* self)
    {
        gyg((TCollection_AsciiString*)((nint)self + 4));
    }

    /// <summary>
    /// Same pattern as fah for this node type: gyg on the string at offset 4, then a 16-byte delete
    /// only when bit 0 of flags is set.
    /// </summary>
    internal static unsafe void* fal(abv.DataMapNode* self, uint flags)
    {
        gyg((TCollection_AsciiString*)((nint)self + 4));
        if ((flags & 1) != 0)
        {
            delete((IntPtr*)self, 16);
        }

        return (void*)self;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool fam(TELVIBEX.Occt.Helper.Font_FTLibrary* self)
    {
        // True when the pointer-sized field at offset 8 is nonzero.
        return *(IntPtr*)((nint)self + 8) != 0;
    }

    /// <summary>
    /// Stores the point size at offset 0 and the resolution at offset 4, with the uints kept as the
    /// same bits in int slots. It then clears the 4-byte field at offset 8 and the two bool flags
    /// at offsets 12 and 13.
    /// </summary>
    internal static unsafe TELVIBEX.Occt.Helper.Font_FTFontParams* fan(TELVIBEX.Occt.Helper.Font_FTFontParams* self, uint thePointSize, uint theResolution)
    {
        *(int*)self = (int)thePointSize;
        *(int*)((nint)self + 4) = (int)theResolution;
        *(uint*)((nint)self + 8) = 0;
        *(bool*)((nint)self + 12) = false;
        *(bool*)((nint)self + 13) = false;
        return self;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool fao(TELVIBEX.Occt.Helper.Font_FTFont* self)
    {
        // True when the pointer-sized field at offset 28 is nonzero.
        return *(IntPtr*)((nint)self + 28) != 0;
    }

    /// <summary>
    /// Saves the view and the bool that hbf(theView, false) returns. faq later passes that saved
    /// bool back to hbf for the same view, so each fap must be matched by exactly one faq on the
    /// same object.
    /// </summary>
    internal static unsafe TELVIBEX.Occt.Helper.bx.ImmediateUpdateScope* fap(TELVIBEX.Occt.Helper.bx.ImmediateUpdateScope* self, V3d_View* theView)
    {
        *(V3d_View**)self = theView;
        *(bool*)((nint)self + 4) = hbf(theView, false);
        return self;
    }

    internal static unsafe void faq(TELVIBEX.Occt.Helper.bx.ImmediateUpdateScope* self)
    {
        hbf(*(V3d_View**)self, *(bool*)((nint)self + 4));
    }

    internal static unsafe TELVIBEX.Occt.Helper.bx.bz.__l2.acd* faw(TELVIBEX.Occt.Helper.bx.bz.__l2.acd* self, TELVIBEX.Occt.Helper.opencascade.ea* value)
    {
        *(TELVIBEX.Occt.Helper.opencascade.ea**)self = value;
        return self;
    }

    internal static unsafe void faz(TELVIBEX.Occt.Helper.bx.LabelStructure* self)
    {
        haq((Graphic3d_Structure*)self);
    }

    /// <summary>
    /// Counts the entries among the three 4-byte slots at offsets 8, 12 and 16 (end is items + 12)
    /// for which gyu returns false. If gyu is true only for the middle slot, the result is 2.
    /// </summary>
    internal static unsafe int fbi(SOLROVIA_NativeTrihedronLabels* self)
    {
        int count = 0;
        TELVIBEX.Occt.Helper.opencascade.dp* items = (TELVIBEX.Occt.Helper.opencascade.dp*)((nint)self + 8);
        TELVIBEX.Occt.Helper.opencascade.dp* current = items;
        TELVIBEX.Occt.Helper.opencascade.dp* end = (TELVIBEX.Occt.Helper.opencascade.dp*)((nint)items + 12);
        while (current != end)
        {
            if (!gyu(current))
            {
                count++;
            }

            current = (TELVIBEX.Occt.Helper.opencascade.dp*)((nint)current + 4);
        }

        return count;
    }

    internal static unsafe void fbl(SOLROVIA_NativeTrihedronLabels* self)
    {
        // Runs only when the pending flag at offset 48 is set and hah returns false for the object
        // at offset 4; otherwise the call does nothing.
        if (*(bool*)((nint)self + 48) && !hah((opencascade.acp*)((nint)self + 4)))
        {
            int i = 0;
            TCollection_AsciiString* label = (TCollection_AsciiString*)((nint)self + 20);
            do
            {
                // Axis index i runs over 0, 1 and 2, each used as a V3d_TypeOfAxe. The label slot
                // for index i sits at offset 20 + 8 * i, giving 20, 28 and 36. Text for which hbl
                // returns true is not passed to hag.
                TCollection_AsciiString* text = hak(gyq((opencascade.acp*)((nint)self + 4)), (V3d_TypeOfAxe)i);
                if (!hbl(text))
                {
                    hag(label, text);
                }

                i++;
                // Advances to the next 8-byte label slot in step with i.
                label = (TCollection_AsciiString*)((nint)label + 8);
            }
            while (i < 3);
            // All three slots are passed together in one haf call. The pending flag is then
            // cleared, so later calls skip all work until something sets offset 48 again.
            haf(gyq((opencascade.acp*)((nint)self + 4)), (TCollection_AsciiString*)((nint)self + 20), (TCollection_AsciiString*)((nint)self + 28), (TCollection_AsciiString*)((nint)self + 36));
            *(bool*)((nint)self + 48) = false;
        }
    }

    internal static unsafe TCollection_AsciiString* fbp(std.acf* self, uint _Pos)
    {
        // Element address for 8-byte elements with no bounds check; _Pos 2 gives offset 16. hta
        // below computes the same address.
        return (TCollection_AsciiString*)((sbyte*)self + _Pos * 8);
    }

    internal static unsafe TCollection_AsciiString* hta(std.acf* self, uint _Pos)
    {
        return (TCollection_AsciiString*)((sbyte*)self + _Pos * 8);
    }

    internal static unsafe TELVIBEX.Occt.Helper.opencascade.dp* fbq(std.ace* self, uint _Pos)
    {
        // Element address for 4-byte elements with no bounds check; _Pos 2 gives offset 8.
        return (TELVIBEX.Occt.Helper.opencascade.dp*)((sbyte*)self + _Pos * 4);
    }

    internal static unsafe TELVIBEX.Occt.Helper.opencascade.dp* fbr(std.ace* self)
    {
        // Offset 12 is one past three 4-byte elements, the same end that fbi walks to.
        return (TELVIBEX.Occt.Helper.opencascade.dp*)((nint)self + 0xC);
    }

    internal static unsafe TELVIBEX.Occt.Helper.opencascade.dp* htb(std.ace* self)
    {
        return (TELVIBEX.Occt.Helper.opencascade.dp*)((nint)self + 0xC);
    }

    internal static unsafe TELVIBEX.Occt.Helper.opencascade.dp* fbs(std.ace* self)
    {
        return (TELVIBEX.Occt.Helper.opencascade.dp*)self;
    }

    internal static unsafe TELVIBEX.Occt.Helper.opencascade.dp* htc(std.ace* self)
    {
        return (TELVIBEX.Occt.Helper.opencascade.dp*)self;
    }

    internal static unsafe SOLROVIA_NativeFontCapability fbx(SOLROVIA_NativeTrihedronLabels* self)
    {
        // Reads the int at offset 44 and returns it as a SOLROVIA_NativeFontCapability value.
        return (SOLROVIA_NativeFontCapability)(*(int*)((nint)self + 44));
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool fby(SOLROVIA_NativeTrihedronLabels* self)
    {
        // Reads the bool at offset 49, which sits next to the pending-update flag at 48 that fbl
        // uses.
        return *(bool*)((nint)self + 49);
    }

    internal static unsafe void* fbz(SOLROVIA_NativeTrihedronLabels* self, uint flags)
    {
        // Runs fbh first. Only when bit 0 of flags is set is the whole 52-byte object then passed
        // to delete.
        fbh(self);
        if ((flags & 1) != 0)
        {
            delete((IntPtr*)self, 52);
        }

        return (void*)self;
    }

    internal static unsafe Graphic3d_SequenceOfHClipPlane* fca(TELVIBEX.Occt.Helper.adg* self)
    {
        Graphic3d_SequenceOfHClipPlane* memory = (Graphic3d_SequenceOfHClipPlane*)gdu(40);
        Graphic3d_SequenceOfHClipPlane* sequence;
        // Stays false if hco throws, so that the finally block hands the raw 40-byte block from
        // gdu to gfh before the exception leaves the method.
        bool constructed = false;
        try
        {
            sequence = memory != null ? hco(memory) : null;
            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                gfh(memory);
            }
        }

        // Reached only after construction succeeded. If gdu returned null, sequence is null and is
        // still passed to hcn.
        hcn(sequence, true);
        return sequence;
    }

    internal static unsafe gp_Pnt2d* fcd(gp_Pnt2d* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Stores the triangles flag at offset 300 of the object.
    /// </summary>
    internal static unsafe void fcf(TELVIBEX.Occt.Helper.BRepTools_ShapeSet* self, [MarshalAs(UnmanagedType.U1)] bool theWithTriangles)
    {
        *(bool*)((nint)self + 300) = theWithTriangles;
    }

    internal static unsafe void fcg(TELVIBEX.Occt.Helper.BRepTools_ShapeSet* self)
    {
        // Calls hdy with the fixed arguments true and false.
        hdy(self, true, false);
    }

    /// <summary>
    /// Stores the triangles flag at offset 8, whereas fcf uses offset 300 for the other shape-set
    /// layout.
    /// </summary>
    internal static unsafe void fch(TELVIBEX.Occt.Helper.BinTools_ShapeSetBase* self, [MarshalAs(UnmanagedType.U1)] bool theWithTriangles)
    {
        *(bool*)((nint)self + 8) = theWithTriangles;
    }

    internal static unsafe int fci(TELVIBEX.Occt.Helper.BinTools_ShapeSetBase* self)
    {
        // Reads the int field at offset 4.
        return *(int*)((nint)self + 4);
    }

    internal static unsafe void fcj(TELVIBEX.Occt.Helper.BinTools_ShapeSetBase* self)
    {
    }

    internal static unsafe void fck(TELVIBEX.Occt.Helper.BinTools_ShapeSetBase* self, std.hi* stream, Message_ProgressRange* range)
    {
    }

    internal static unsafe void fcl(TELVIBEX.Occt.Helper.BinTools_ShapeSetBase* self, std.pw* stream, Message_ProgressRange* range)
    {
    }

    internal static unsafe void fck(TELVIBEX.Occt.Helper.BinTools_ShapeSetBase* self, TopoDS_Shape* shape, std.hi* stream)
    {
    }

    internal static unsafe void fcl(TELVIBEX.Occt.Helper.BinTools_ShapeSetBase* self, std.pw* stream, TopoDS_Shape* shape)
    {
    }

    internal static unsafe ulong* fcm(TELVIBEX.Occt.Helper.BinTools_OStream* self)
    {
        // Returns the address of the 8-byte field at offset 8, not its value.
        return (ulong*)((nint)self + 8);
    }

    internal static unsafe void fcn(TELVIBEX.Occt.Helper.BinTools_ShapeSet* self, std.pw* stream, TopoDS_Shape* shape)
    {
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool fcp(TELVIBEX.Occt.Helper.bl.ManagedMemoryOutputStreamBuffer* self)
    {
        // Overflow flag at offset 72, set by fcq and fcr when a write would pass the byte limit.
        return *(bool*)((nint)self + 72);
    }

    /// <summary>
    /// The MemoryStream reached through the GCHandle slot at offset 56 receives the bytes, and the
    /// byte limit sits at offset 64. Counts of zero or less, or above int.MaxValue, return 0 with
    /// nothing written and the overflow flag untouched.
    /// </summary>
    internal static unsafe long fcq(TELVIBEX.Occt.Helper.bl.ManagedMemoryOutputStreamBuffer* self, sbyte* source, long count)
    {
        if (count <= 0)
        {
            return 0;
        }

        if (count > int.MaxValue)
        {
            return 0;
        }

        ulong bufferLimit = *(ulong*)((nint)self + 64);
        // The write is all or nothing. With a limit of 100 and Position 90, a count of 10 is
        // written, but a count of 11 sets the overflow flag and returns 0 without writing any
        // bytes.
        if (count > (long)bufferLimit - fcy((TELVIBEX.Occt.Helper.ado*)((nint)self + 56)).Position)
        {
            *(bool*)((nint)self + 72) = true;
            return 0;
        }

        int length = (int)count;
        // The native bytes are first copied into a managed array with Marshal.Copy, because the
        // MemoryStream Write call needs a byte array.
        byte[] buffer = new byte[length];
        IntPtr ptr = (IntPtr)(void*)source;
        System.Runtime.InteropServices.Marshal.Copy(ptr, buffer, 0, length);
        fcy((TELVIBEX.Occt.Helper.ado*)((nint)self + 56)).Write(buffer, 0, length);
        return count;
    }

    internal static unsafe int fcr(TELVIBEX.Occt.Helper.bl.ManagedMemoryOutputStreamBuffer* self, int value)
    {
        // An input of -1 writes nothing and returns 0.
        if (value == -1)
        {
            return value == -1 ? 0 : value;
        }

        TELVIBEX.Occt.Helper.ado* uPtr = (TELVIBEX.Occt.Helper.ado*)((nint)self + 56);
        ulong bufferLimit = *(ulong*)((nint)self + 64);
        // With a limit of 100, a stream already at Position 100 cannot take another byte, so the
        // overflow flag is set and -1 is returned.
        if (fcy(uPtr).Position >= (long)bufferLimit)
        {
            *(bool*)((nint)self + 72) = true;
            return -1;
        }

        // Only the low byte is written, but the full value is returned. A value of 0x141 writes
        // 0x41 and returns 0x141.
        fcy(uPtr).WriteByte((byte)(uint)value);
        return value;
    }

    /// <summary>
    /// Moves the owned shape pointer out of _Right, leaving _Right null. Any pointer self held
    /// before is overwritten, not released.
    /// </summary>
    internal static unsafe std.adn* fcx(std.adn* self, std.adn* _Right)
    {
        TopoDS_Shape* shape = *(TopoDS_Shape**)_Right;
        *(IntPtr*)_Right = 0;
        *(TopoDS_Shape**)self = shape;
        return self;
    }

    internal static unsafe std.adn* fcx(std.adn* self, TopoDS_Shape* _Ptr)
    {
        *(TopoDS_Shape**)self = _Ptr;
        return self;
    }

    [System.Security.SecuritySafeCritical]
    internal static unsafe System.IO.MemoryStream fcy(TELVIBEX.Occt.Helper.ado* self)
    {
        // The slot holds a GCHandle value stored by fda. If fcz has already cleared the slot to
        // zero, converting it back to a GCHandle throws InvalidOperationException.
        IntPtr ptr = new IntPtr(*(int*)self);
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)ptr;
        return (System.IO.MemoryStream)handle.Target;
    }

    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal static unsafe void fcz(TELVIBEX.Occt.Helper.ado* self)
    {
        // Frees the handle and zeroes the slot, which ends the reference that kept the stream
        // reachable. A second call finds zero and fails in the same way fcy would.
        IntPtr ptr = new IntPtr(*(int*)self);
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)ptr;
        handle.Free();
        *(int*)self = (int)0;
    }

    internal static unsafe TELVIBEX.Occt.Helper.ado* fda(TELVIBEX.Occt.Helper.ado* self, System.IO.MemoryStream t)
    {
        // A normal, unpinned GCHandle keeps the MemoryStream reachable while native code holds
        // only the handle value. The handle stays allocated until fcz frees it.
        IntPtr ptr = (nint)System.Runtime.InteropServices.GCHandle.Alloc(t);
        *(void**)self = ptr.ToPointer();
        return self;
    }

    internal static unsafe TopoDS_Shape* fdb(std.adn* self)
    {
        // Hands the pointer to the caller and nulls the slot, so a later fde on this holder leaves
        // the shape alone.
        TopoDS_Shape* _Result = *(TopoDS_Shape**)self;
        *(IntPtr*)self = 0;
        return _Result;
    }

    internal static unsafe TopoDS_Shape* fdc(std.adn* self)
    {
        return *(TopoDS_Shape**)self;
    }

    internal static unsafe TopoDS_Shape* fdd(std.adn* self)
    {
        return *(TopoDS_Shape**)self;
    }

    /// <summary>
    /// Destroys the holder. A null pointer is skipped; otherwise the shape goes to fds with the
    /// same address typed as std.adx.
    /// </summary>
    internal static unsafe void fde(std.adn* self)
    {
        TopoDS_Shape* shape = *(TopoDS_Shape**)self;
        if (shape != null)
        {
            fds((std.adx*)self, shape);
        }
    }

    internal static unsafe std.adx* fdh(std.adx* _Arg)
    {
        return _Arg;
    }

    internal static unsafe std.ady* fdi(std.ady* self, std._One_then_variadic_args_t tag, std.adx* _Val1, TopoDS_Shape** source)
    {
        *(TopoDS_Shape**)self = *(TopoDS_Shape**)source;
        return self;
    }

    internal static unsafe std.ady* fdj(std.ady* self, std._Zero_then_variadic_args_t tag, TopoDS_Shape** source)
    {
        *(TopoDS_Shape**)self = *(TopoDS_Shape**)source;
        return self;
    }

    internal static unsafe sbyte* fdk(sbyte* _Ptr)
    {
        return _Ptr;
    }

    internal static unsafe std.adz* fdl(std.adz* self, std._One_then_variadic_args_t tag, std.pb* _Val1)
    {
        // Runs hcx on self; the tag and _Val1 arguments are not read.
        hcx((std.aea*)self);
        return self;
    }

    internal static unsafe TopoDS_Shape* fdm(TopoDS_Shape** _Val, void** _New_val)
    {
        TopoDS_Shape* _Result = *_Val;
        *_Val = *(TopoDS_Shape**)_New_val;
        return _Result;
    }

    internal static unsafe std.adw* fdn(std.adw* _Val)
    {
        return _Val;
    }

    internal static unsafe std.adw* fdo(std.adw* _Val)
    {
        return _Val;
    }

    internal static unsafe std.adx* fdq(std.ady* self)
    {
        return (std.adx*)self;
    }

    internal static unsafe std.adx* fdr(std.adn* self)
    {
        return (std.adx*)self;
    }

    internal static unsafe void fds(std.adx* self, TopoDS_Shape* _Ptr)
    {
        // A null pointer does nothing. Otherwise gnx and then gne are called on the same pointer,
        // in that order.
        if (_Ptr != null)
        {
            gnx(_Ptr);
            gne((void*)_Ptr);
        }
    }

    internal static unsafe sbyte* fdt(std.ox* self)
    {
        return hrp((std.pe*)self);
    }

    internal static unsafe std.ox* fdu(std.ox* self, uint _Off, uint _Count)
    {
        // Range check that treats the int at offset 16 as unsigned. With 5 stored, an _Off of 6
        // calls fen, while an _Off of 5 passes to fec.
        if ((uint)(*(int*)((nint)self + 16)) < _Off)
        {
            fen();
        }

        return fec(self, _Off, _Count);
    }

    internal static unsafe TopoDS_Shape** fdw(TopoDS_Shape** _Arg)
    {
        return _Arg;
    }

    internal static unsafe TopoDS_Shape** fdx(TopoDS_Shape** _Arg)
    {
        return _Arg;
    }

    internal static unsafe void fdz(sbyte* _First, sbyte* _Last, std.pb* _Al)
    {
    }

    internal static unsafe std.vd* fea(std.vd* _Val)
    {
        return _Val;
    }

    internal static unsafe void feb(std.aeb* self)
    {
        void* chunk = *(void**)self;
        // A null first pointer skips the call. A non-null one is passed to hcw as a uint.
        if (chunk != null)
        {
            hcw((uint)chunk);
        }
    }

    internal static unsafe sbyte* fef(std.aeh* self)
    {
        // Commits the range by moving the start slot up to the current slot at offset 4, and
        // returns that position.
        sbyte* _Val = *(sbyte**)((nint)self + 4);
        *(sbyte**)self = _Val;
        return _Val;
    }

    internal static unsafe void feg(std.aeh* self)
    {
    }

    /// <summary>
    /// Starts with both the start and current slots at _Dest, so the tracked range is empty, and
    /// stores the allocator at offset 8.
    /// </summary>
    internal static unsafe std.aeh* feh(std.aeh* self, sbyte* _Dest, std.pb* _Al_)
    {
        *(sbyte**)self = _Dest;
        *(sbyte**)((nint)self + 4) = _Dest;
        *(std.pb**)((nint)self + 8) = _Al_;
        return self;
    }

    internal static unsafe std.pb* fei(std.adz* self)
    {
        return (std.pb*)self;
    }

    internal static unsafe std.pb* htd(std.adz* self)
    {
        return (std.pb*)self;
    }

    internal static unsafe sbyte* fem(sbyte** _Val)
    {
        return *_Val;
    }

    internal static unsafe void feo(std.pe* self, uint _Off)
    {
        // Same bound check as fdu, calling fen when the unsigned int at offset 16 is below _Off,
        // but it returns nothing afterwards.
        if ((uint)(*(int*)((nint)self + 16)) < _Off)
        {
            fen();
        }
    }

    internal static unsafe std.pb* fep(std.pb* _Arg)
    {
        return _Arg;
    }

    internal static unsafe sbyte* feq(std.ox* self)
    {
        return dqe((std.pe*)self);
    }

    internal static unsafe std._Facet_base** fex(std._Facet_base** _Arg)
    {
        return _Arg;
    }

    internal static unsafe std.ps* fey(std.ps* self, std._Zero_then_variadic_args_t tag, std._Facet_base** source)
    {
        *(std._Facet_base**)self = *(std._Facet_base**)source;
        return self;
    }

    internal static unsafe std.pu* fez(std.pu* self, std._Facet_base* _Ptr)
    {
        *(std._Facet_base**)self = _Ptr;
        return self;
    }

    internal static unsafe std.pv* ffb(std.ps* self)
    {
        return (std.pv*)self;
    }

    internal static unsafe std._Facet_base* ffd(std._Facet_base** _Val, void** _New_val)
    {
        // Exchange for facet pointers: the new value is stored and the old one returned.
        std._Facet_base* _Result = *(std._Facet_base**)_Val;
        *(std._Facet_base**)_Val = *(std._Facet_base**)_New_val;
        return _Result;
    }

    internal static unsafe std._Facet_base* ffe(std.pu* self)
    {
        // Releases ownership by returning the pointer and nulling the slot.
        std._Facet_base* _Result = *(std._Facet_base**)self;
        *(std._Facet_base**)self = (std._Facet_base*)0;
        return _Result;
    }

    internal static unsafe sbyte* fff(sbyte* _First1, sbyte* _First2, uint _Count)
    {
        // memmove handles overlap; the destination pointer is returned rather than its end.
        memmove(_First1, _First2, _Count);
        return _First1;
    }

    /// <summary>
    /// Clears thirteen 4-byte counters at offsets 0 through 48, 52 bytes in all.
    /// </summary>
    internal static unsafe ExactBoundsStatistics* ffh(ExactBoundsStatistics* self)
    {
        *(int*)self = 0;
        *(int*)((nint)self + 4) = 0;
        *(int*)((nint)self + 8) = 0;
        *(int*)((nint)self + 12) = 0;
        *(int*)((nint)self + 16) = 0;
        *(int*)((nint)self + 20) = 0;
        *(int*)((nint)self + 24) = 0;
        *(int*)((nint)self + 28) = 0;
        *(int*)((nint)self + 32) = 0;
        *(int*)((nint)self + 36) = 0;
        *(int*)((nint)self + 40) = 0;
        *(int*)((nint)self + 44) = 0;
        *(int*)((nint)self + 48) = 0;
        return self;
    }

    internal static unsafe void ffi(DE_ConfigurationNode* self, TELVIBEX.Occt.Helper.aeq* node)
    {
    }

    internal static unsafe TELVIBEX.Occt.Helper.br.ExclusiveSrwLockGuard* ffj(TELVIBEX.Occt.Helper.br.ExclusiveSrwLockGuard* self, _RTL_SRWLOCK* @lock)
    {
        *(_RTL_SRWLOCK**)self = @lock;
        AcquireSRWLockExclusive(@lock);
        return self;
    }

    internal static unsafe void ffk(TELVIBEX.Occt.Helper.br.ExclusiveSrwLockGuard* self)
    {
        ReleaseSRWLockExclusive(*(_RTL_SRWLOCK**)self);
    }

    /// <summary>
    /// parameter points to a pair of values: a wide module name pointer at offset 0 and an error
    /// slot at offset 4. If the module is already loaded, it returns 1 without loading it again.
    /// </summary>
    internal static unsafe int ffl(_RTL_RUN_ONCE* runOnce, void* parameter, void** context)
    {
        if (GetModuleHandleW(*(ushort**)parameter) == null)
        {
            // The loader is called with flags 0x900. On failure the GetLastError code goes into
            // the slot at offset 4 and 0 is returned; context is never written.
            if (LoadLibraryExW(*(ushort**)parameter, null, 0x900) == null)
            {
                *(uint*)((sbyte*)parameter + 4) = GetLastError();
                return 0;
            }
        }

        return 1;
    }

    /// <summary>
    /// Maps format codes 0 to 3 to library file names, and any other code to null. The codes must
    /// stay aligned with ffn, so that code 1 gives "TKDEGLTF.dll" here and "gltf" there.
    /// </summary>
    internal static string ffm(int format)
    {
        return format switch
        {
            0 => "TKDEOBJ.dll",
            1 => "TKDEGLTF.dll",
            2 => "TKDEPLY.dll",
            3 => "TKDEVRML.dll",
            _ => null,
        };
    }

    /// <summary>
    /// Same code numbering as ffm. An unknown code returns null, so callers must handle null from
    /// both tables.
    /// </summary>
    internal static string ffn(int format)
    {
        return format switch
        {
            0 => "obj",
            1 => "gltf",
            2 => "ply",
            3 => "wrl",
            _ => null,
        };
    }

    internal static unsafe void ffr(TopoDS_Wire* self)
    {
        gnx((TopoDS_Shape*)self);
    }

    /// <summary>
    /// Passes self and other to grt and returns self for chaining.
    /// </summary>
    internal static unsafe TopoDS_Wire* ffs(TopoDS_Wire* self, TopoDS_Wire* other)
    {
        grt((TopoDS_Shape*)self, (TopoDS_Shape*)(other));
        return self;
    }

    internal static unsafe std.afd* fft(std.afd* self)
    {
        return self;
    }

    internal static unsafe std.afe* ffu(std.afe* self, std._One_then_variadic_args_t tag, std.afd* _Val1)
    {
        hen((std.aff*)self);
        return self;
    }

    internal static unsafe std.afd* fft(std.afd* self, std.afd* other)
    {
        return self;
    }

    internal static unsafe std.afd* ffv(std.afd* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Walks from _First to _Last in 12-byte steps, calling gnx on each vertex. Three vertices span
    /// 36 bytes, and an empty range does nothing. _Last must be reachable from _First in whole
    /// 12-byte steps, or the loop never stops.
    /// </summary>
    internal static unsafe void ffx(TopoDS_Vertex* _First, TopoDS_Vertex* _Last, std.afd* _Al)
    {
        if (_First != _Last)
        {
            do
            {
                gnx((TopoDS_Shape*)_First);
                _First = (TopoDS_Vertex*)((sbyte*)_First + 12);
            }
            while (_First != _Last);
        }
    }

    /// <summary>
    /// A null pointer skips the call. A non-null one is passed to hem as a uint.
    /// </summary>
    internal static unsafe void ffy(std.afg* self)
    {
        TopoDS_Vertex* chunk = *(TopoDS_Vertex**)self;
        if (chunk != null)
        {
            hem((uint)chunk);
        }
    }

    /// <summary>
    /// Hands the vertex at the current slot to heo and then advances current by 12 bytes. Current
    /// therefore always marks one past the last vertex handled.
    /// </summary>
    internal static unsafe void fga(std.afh* self)
    {
        heo(*(TopoDS_Vertex**)((nint)self + 4));
        *(TopoDS_Vertex**)((nint)self + 4) = (TopoDS_Vertex*)((sbyte*)*(TopoDS_Vertex**)((nint)self + 4) + 12);
    }

    internal static unsafe TopoDS_Vertex* fgb(TopoDS_Vertex* _Ptr)
    {
        return _Ptr;
    }

    internal static unsafe void fgc(std.afd* allocator, TopoDS_Vertex* _Ptr)
    {
        gnx((TopoDS_Shape*)_Ptr);
    }

    internal static unsafe TopoDS_Vertex* fgd(std.afh* self)
    {
        // Commits by moving start up to current. After this, fge sees an empty range and gnx is
        // run on none of the vertices.
        TopoDS_Vertex* _Val = *(TopoDS_Vertex**)((nint)self + 4);
        *(TopoDS_Vertex**)self = _Val;
        return _Val;
    }

    internal static unsafe void fge(std.afh* self)
    {
        // Passes the range from start to current, with the allocator at offset 8, to ffx. Every
        // vertex that fga handled but fgd did not commit then goes through gnx.
        ffx(*(TopoDS_Vertex**)self, *(TopoDS_Vertex**)((nint)self + 4), *(std.afd**)((nint)self + 8));
    }

    internal static unsafe std.afh* fgf(std.afh* self, TopoDS_Vertex* _Dest, std.afd* _Al_)
    {
        *(TopoDS_Vertex**)self = _Dest;
        *(TopoDS_Vertex**)((nint)self + 4) = _Dest;
        *(std.afd**)((nint)self + 8) = _Al_;
        return self;
    }

    internal static unsafe std.afd* fgg(std.afe* self)
    {
        return (std.afd*)self;
    }

    internal static unsafe void* fgh(TopoDS_Vertex* self, uint flags)
    {
        // gnx always runs. Bit 0 of flags decides whether the memory is freed, and bit 2 picks
        // how. Flags 1 goes to hep, flags 5 deletes the 12 bytes, and flags 0 frees nothing.
        gnx((TopoDS_Shape*)self);
        if ((flags & 1) != 0)
        {
            if ((flags & 4) == 0)
            {
                hep((void*)self);
            }
            else
            {
                delete((IntPtr*)self, 12);
            }
        }

        return (void*)self;
    }

    internal static unsafe void fgi(TopoDS_Vertex* self)
    {
        gnx((TopoDS_Shape*)self);
    }

    internal static unsafe void fgj(std.afd* allocator, TopoDS_Vertex* _Ptr)
    {
        heo(_Ptr);
    }

    internal static unsafe TopoDS_Vertex* fgk(std.afd* _Al, uint* _Count)
    {
        // Reads the requested count through the pointer and forwards it to fgm.
        return fgm(_Al, *_Count);
    }

    internal static unsafe uint fgl(std.afd* allocator)
    {
        // 357913941 * 12 = 4294967292, the largest vertex count whose byte size still fits in a
        // uint. It matches the limit that fgm checks.
        return 357913941u;
    }

    internal static unsafe std.afd* hte(std.afe* self)
    {
        return (std.afd*)self;
    }

    internal static unsafe TopoDS_Vertex* fgm(std.afd* self, uint _Count)
    {
        if (_Count > 357913941)
        {
            ThrowBadArrayNewLength();
        }

        // The multiply cannot wrap here, because counts above 357913941 were sent to
        // ThrowBadArrayNewLength.
        uint bytes = _Count * 12;
        TopoDS_Vertex* _Result;
        // A count of zero returns null without any allocation. Sizes of 4096 bytes and up go to
        // djt, and smaller ones to @new. So 341 vertices (4092 bytes) use @new, while 342 vertices
        // (4104 bytes) use djt.
        if (bytes == 0)
        {
            _Result = null;
        }
        else if (bytes >= 4096)
        {
            _Result = (TopoDS_Vertex*)djt(bytes);
        }
        else
        {
            _Result = (TopoDS_Vertex*)@new(bytes);
        }

        return _Result;
    }

    internal static unsafe void fgn(TELVIBEX.Occt.Helper.OSD_Timer* self)
    {
        // Calls hft with false.
        hft(self, false);
    }

    internal static unsafe int fgo(Graphic3d_Layer* self)
    {
        // Reads the int field at offset 448.
        return *(int*)((nint)self + 448);
    }

    internal static unsafe Graphic3d_ZLayerSettings* fgp(Graphic3d_Layer* self)
    {
        // Returns the address of the settings block embedded at offset 368, not a copy of it.
        return (Graphic3d_ZLayerSettings*)((nint)self + 368);
    }
}
