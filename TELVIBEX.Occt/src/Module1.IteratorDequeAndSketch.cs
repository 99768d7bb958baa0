/*
 * Implements container and helper routines over raw native memory laid out with 4-byte pointers.
 * The main parts are a double-ended queue of TopoDS_Iterator pointers, whose state sits at fixed
 * offsets (block map pointer at 4, map size at 8, start offset at 12, element count at 16), and a
 * growable array of 12-byte three-pointer elements. Every count-checked allocator refuses counts
 * whose byte size would overflow 32 bits, returns null for a zero size, sends sizes under 4096
 * bytes to @new and larger ones to djt. Clearing the queue pops elements from the back until the
 * count is zero, and only then releases the map through fro. The rest covers zero-initialising
 * constructors for geometry records, a point-to-line distance, exception throwers and module-state
 * flag accessors.
 */
#pragma warning disable 1591

using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

internal partial class Module1
{
    /// <summary>
    /// Allocates one 8-byte proxy through fri, points its first word back at self and nulls its
    /// second word, then stores the proxy in self's first word, so container and proxy reference
    /// each other.
    /// </summary>
    internal static unsafe void fqs(std._Container_base12* self, std.arf* _Al)
    {
        // A count of 1 asks fri for 8 bytes, which is below 4096, so the memory comes from @new.
        var _Ptr = fri(_Al, 1);
        *(std._Container_base12**)_Ptr = self;
        *(std._Container_proxy**)((nint)_Ptr + 4) = (std._Container_proxy*)((nint)0);
        *(std._Container_proxy**)self = _Ptr;
        *(std._Container_base12**)_Ptr = self;
    }

    /// <summary>
    /// Reinterprets the queue as its ari view; fsa reads that view's map size at offset 8, the same
    /// word fsc reads on the queue itself.
    /// </summary>
    internal static unsafe std.ari* fqt(std.are* self)
    {
        return (std.ari*)self;
    }

    internal static unsafe std.arg* fqu(std.are* self)
    {
        return (std.arg*)self;
    }

    /// <summary>
    /// Empties the queue by repeated back pops, then calls fro only when the map pointer at offset
    /// 4 is non-zero; an already empty queue skips the loop entirely.
    /// </summary>
    internal static unsafe void fqv(std.are* self)
    {
        var _Mysize = (uint*)((nint)self + 16);

        // Each fqw call lowers the count by one, so the loop runs exactly as many times as there
        // were elements.
        while (*_Mysize != 0)
        {
            fqw(self);
        }

        if (*(int*)((nint)self + 4) != 0)
        {
            fro(self);
        }
    }

    /// <summary>
    /// Removes the last element; the caller must make sure the count is non-zero, which fqv does
    /// through its loop test.
    /// </summary>
    internal static unsafe void fqw(std.are* self)
    {
        var _Mysize = (uint*)((nint)self + 16);
        var _Myoff = (uint*)((nint)self + 12);

        // The last element's logical index is offset + count - 1, e.g. offset 6 and count 3 give
        // index 8, which frg receives before the count drops.
        frg((std.ari*)self, *_Mysize + *_Myoff - 1);
        (*_Mysize)--;

        // Once the queue is empty, the start offset goes back to 0, so the next element is placed
        // from the start of the map again.
        if (*_Mysize == 0)
        {
            *_Myoff = 0;
        }
    }

    internal static unsafe void fqx(std.are* self, TopoDS_Iterator** _Val)
    {
        fre(self, _Val);
    }

    /// <summary>
    /// Returns the address of the last element, using index count - 1 through frj; with a zero
    /// count that index would wrap to 4294967295, so the queue must not be empty.
    /// </summary>
    internal static unsafe TopoDS_Iterator** fqy(std.are* self)
    {
        var _Mysize = (uint*)((nint)self + 16);
        return frj(self, *_Mysize - 1);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool fqz(std.are* self)
    {
        var _Mysize = (uint*)((nint)self + 16);
        return *_Mysize == 0;
    }

    /// <summary>
    /// Frees a proxy made by fqs; the size 8 matches the per-object size fri uses, and the
    /// allocator argument is not read.
    /// </summary>
    internal static unsafe void fra(std.arf* _Al, std._Container_proxy* _Ptr)
    {
        delete((void*)_Ptr, 8);
    }

    internal static unsafe std._Container_proxy* frb(std._Container_proxy* _Ptr)
    {
        return _Ptr;
    }

    /// <summary>
    /// Builds a proxy in place: the first word takes the container pointer read through a, and the
    /// second word is set to null.
    /// </summary>
    internal static unsafe void frc(std._Container_proxy* _Obj, std._Container_base12** a)
    {
        *(std._Container_base12**)_Obj = *a;
        *(std._Container_proxy**)((nint)_Obj + 4) = (std._Container_proxy*)((nint)0);
    }

    internal static unsafe void frd(std.arg* __unnamed000, TopoDS_Iterator** _Ptr)
    {
        // Empty
    }

    internal static unsafe std.arg* frf(std.arh* self)
    {
        return (std.arg*)self;
    }

    /// <summary>
    /// Zeroes all five 32-bit words: the word at 0 that fqs later fills with the proxy, plus map
    /// pointer, map size, offset and count, so the queue starts empty and has no map.
    /// </summary>
    internal static unsafe std.ari* frh(std.ari* self)
    {
        *(int*)self = 0;
        *(int*)((nint)self + 4) = 0;
        *(int*)((nint)self + 8) = 0;
        *(int*)((nint)self + 12) = 0;
        *(int*)((nint)self + 16) = 0;
        return self;
    }

    /// <summary>
    /// Allocates room for _Count 8-byte proxies. 536870911 is the largest count whose size times 8
    /// still fits in 32 bits, so any larger count throws before the multiplication can wrap.
    /// </summary>
    internal static unsafe std._Container_proxy* fri(std.arf* self, uint _Count)
    {
        if (_Count > 536870911)
        {
            ThrowBadArrayNewLength();
        }

        var _Size = _Count * 8;
        // A zero size returns null and allocates nothing; e.g. a count of 600 gives 4800 bytes,
        // which goes to djt instead of @new.
        return (std._Container_proxy*)(_Size == 0 ? (void*)((nint)0) : _Size < 4096 ? @new(_Size) : djt(_Size));
    }

    /// <summary>
    /// frk and htl both return the address of the element count at offset 16.
    /// </summary>
    internal static unsafe uint* frk(std.are* self)
    {
        return (uint*)((nint)self + 16);
    }

    internal static unsafe uint* htl(std.are* self)
    {
        return (uint*)((nint)self + 16);
    }

    internal static unsafe uint* frl(std.are* self)
    {
        return (uint*)((nint)self + 12);
    }

    /// <summary>
    /// Returns the address of the map pointer field at offset 4, which points to an array of block
    /// pointers.
    /// </summary>
    internal static unsafe TopoDS_Iterator**** frm(std.are* self)
    {
        return (TopoDS_Iterator****)((nint)self + 4);
    }

    internal static unsafe void frn(std.are* self)
    {
        // Empty
    }

    internal static unsafe std.arg* frp(std.arg* self)
    {
        return self;
    }

    /// <summary>
    /// Nulls the proxy pointer, so a freshly built container has no proxy attached until fqs runs.
    /// </summary>
    internal static unsafe std._Container_base12* frq(std._Container_base12* self)
    {
        *(std._Container_proxy**)self = (std._Container_proxy*)((nint)0);
        return self;
    }

    internal static unsafe std._Container_proxy* frr(std._Container_proxy* _Val)
    {
        return _Val;
    }

    internal static unsafe std._Container_base12** frs(std._Container_base12** _Arg)
    {
        return _Arg;
    }

    internal static unsafe TopoDS_Iterator** frt(TopoDS_Iterator** _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Builds an element in place by copying the pointer value read through _Args1 into the slot at
    /// _Ptr.
    /// </summary>
    internal static unsafe void fru(std.arg* __unnamed000, TopoDS_Iterator** _Ptr, TopoDS_Iterator** _Args1)
    {
        *_Ptr = *_Args1;
    }

    internal static unsafe TopoDS_Iterator** frv(TopoDS_Iterator** _Ptr)
    {
        return _Ptr;
    }

    internal static unsafe void frw(TopoDS_Iterator*** _Obj)
    {
        // Empty
    }

    internal static unsafe std.ark* frx(std.ark* self, std.arg* _Al)
    {
        return self;
    }

    /// <summary>
    /// Turns a logical offset into a block number: offset &gt;&gt; 2 gives the block at four
    /// elements per block, and the mask with map size minus one wraps it around the map. E.g. map
    /// size 8 and offset 37 give 9 &amp; 7 = 1. The mask equals a modulo only when the map size is
    /// a power of two.
    /// </summary>
    internal static unsafe int fsa(std.ari* self, uint _Off)
    {
        return (*(int*)((nint)self + 8) - 1) & (int)(_Off >>> 2);
    }

    internal static unsafe int fsc(std.are* self)
    {
        return *(int*)((nint)self + 8);
    }

    internal static unsafe uint* fsd(std.are* self)
    {
        return (uint*)((nint)self + 8);
    }

    internal static unsafe std.ari* hti(std.are* self)
    {
        return (std.ari*)self;
    }

    /// <summary>
    /// Gives the same result as fsa, read from the queue directly; the cast to int comes before the
    /// shift, and &gt;&gt;&gt; shifts in zero bits, so high offsets stay non-negative.
    /// </summary>
    internal static unsafe int fse(std.are* self, uint _Off)
    {
        return (int)_Off >>> 2 & (*(int*)((nint)self + 8) - 1);
    }

    /// <summary>
    /// Allocates room for _Count 4-byte element pointers; 1073741823 is the largest count whose
    /// size times 4 fits in 32 bits.
    /// </summary>
    internal static unsafe TopoDS_Iterator** fsg(std.arg* self, uint _Count)
    {
        if (_Count > 1073741823)
        {
            ThrowBadArrayNewLength();
        }

        var _Size = _Count << 2;
        return (TopoDS_Iterator**)(_Size == 0 ? (void*)((nint)0) : _Size < 4096 ? @new(_Size) : djt(_Size));
    }

    internal static unsafe TopoDS_Iterator*** fsi(std.ark* _Al, uint* _Count)
    {
        return fsw(_Al, *_Count);
    }

    /// <summary>
    /// Passes straight through fss to fsy, so the copy is a single memmove.
    /// </summary>
    internal static unsafe TopoDS_Iterator*** fsj(TopoDS_Iterator*** _First, TopoDS_Iterator*** _Last, TopoDS_Iterator*** _Dest)
    {
        return fss(_First, _Last, _Dest);
    }

    internal static unsafe TopoDS_Iterator*** fsk(TopoDS_Iterator**** _It)
    {
        return *_It;
    }

    /// <summary>
    /// Counts the 4-byte slots between two positions as the byte difference shifted right by 2;
    /// e.g. positions 24 bytes apart give 6.
    /// </summary>
    internal static unsafe int fsl(TopoDS_Iterator**** _First, TopoDS_Iterator**** _Last)
    {
        return (int)((nint)(*_Last) - (nint)(*_First)) >> 2;
    }

    internal static unsafe TopoDS_Iterator*** fsm(TopoDS_Iterator**** _It, int _Off)
    {
        return *_It;
    }

    internal static unsafe void fso(TopoDS_Iterator*** _First, TopoDS_Iterator*** _Last)
    {
        // Empty
    }

    /// <summary>
    /// Reports the same maximum count that fsg and fsw enforce before multiplying by 4.
    /// </summary>
    internal static unsafe uint fsq(std.are* self)
    {
        return 1073741823;
    }

    internal static unsafe void fsr(TopoDS_Iterator**** _First, TopoDS_Iterator**** _Last)
    {
        // Empty
    }

    internal static unsafe TopoDS_Iterator*** fss(TopoDS_Iterator*** _First, TopoDS_Iterator*** _Last, TopoDS_Iterator*** _Dest)
    {
        return fsy(_First, _Last, _Dest);
    }

    internal static unsafe void fst(TopoDS_Iterator**** _It, TopoDS_Iterator**** _UIt)
    {
        *_It = *_UIt;
    }

    internal static unsafe TopoDS_Iterator*** fsv(TopoDS_Iterator**** _Val)
    {
        return *_Val;
    }

    /// <summary>
    /// Allocates a map of _Count 4-byte block pointers, with the same limit and the same size split
    /// as fsg.
    /// </summary>
    internal static unsafe TopoDS_Iterator*** fsw(std.ark* self, uint _Count)
    {
        if (_Count > 1073741823)
        {
            ThrowBadArrayNewLength();
        }

        var _Size = _Count << 2;
        return (TopoDS_Iterator***)(_Size == 0 ? (void*)((nint)0) : _Size < 4096 ? @new(_Size) : djt(_Size));
    }

    internal static unsafe uint fsx(std.arg* _Al)
    {
        return 1073741823;
    }

    internal static unsafe std.arg* htj(std.are* self)
    {
        return (std.arg*)self;
    }

    /// <summary>
    /// Copies the bytes from _First up to _Last to _Dest with memmove, which handles overlapping
    /// ranges, and returns the slot just past the copy; e.g. 3 slots copy 12 bytes and return _Dest
    /// + 12.
    /// </summary>
    internal static unsafe TopoDS_Iterator*** fsy(TopoDS_Iterator*** _First, TopoDS_Iterator*** _Last, TopoDS_Iterator*** _Dest)
    {
        var _Count_bytes = (uint)((nint)_Last - (nint)_First);
        memmove((void*)_Dest, (void*)_First, _Count_bytes);
        return (TopoDS_Iterator***)((nint)_Dest + (int)_Count_bytes);
    }

    internal static unsafe TopoDS_Iterator**** fta(TopoDS_Iterator**** _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Releases the guard: it copies the end pointer at offset 4 into the start field at 0, which
    /// leaves an empty start-to-end range, and returns that end.
    /// </summary>
    internal static unsafe TopoDS_Iterator*** ftb(std.arm* self)
    {
        var _Last = *(TopoDS_Iterator****)((nint)self + 4);
        *(TopoDS_Iterator****)self = _Last;
        return _Last;
    }

    internal static unsafe void ftc(std.arm* self)
    {
        // Empty
    }

    /// <summary>
    /// Starts a guard with both its start and end at _Dest, so it covers nothing until the end
    /// moves forward.
    /// </summary>
    internal static unsafe std.arm* ftd(std.arm* self, TopoDS_Iterator*** _Dest)
    {
        *(TopoDS_Iterator****)self = _Dest;
        *(TopoDS_Iterator****)((nint)self + 4) = _Dest;
        return self;
    }

    internal static unsafe std.arg* htk(std.arh* self)
    {
        return (std.arg*)self;
    }

    internal static unsafe TopoDS_Iterator**** fte(TopoDS_Iterator**** _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Copies _Byte_count bytes with memmove and returns _Dest moved forward by that many bytes.
    /// </summary>
    internal static unsafe TopoDS_Iterator*** ftf(sbyte* _First_ch, TopoDS_Iterator*** _Dest, uint _Byte_count, uint _Object_count)
    {
        memmove((void*)_Dest, (void*)_First_ch, _Byte_count);
        return (TopoDS_Iterator***)((byte*)_Dest + _Byte_count);
    }

    internal static unsafe TopoDS_Iterator*** fth(TopoDS_Iterator*** _Val)
    {
        return _Val;
    }

    internal static unsafe void fti(std._Container_base12* self)
    {
        // Empty
    }

    /// <summary>
    /// Builds a proxy in place for the given container: first word _Mycont_, second word null.
    /// </summary>
    internal static unsafe std._Container_proxy* ftj(std._Container_proxy* self, std._Container_base12* _Mycont_)
    {
        *(std._Container_base12**)self = _Mycont_;
        *(std._Container_proxy**)((nint)self + 4) = (std._Container_proxy*)((nint)0);
        return self;
    }

    /// <summary>
    /// Gets memory of theSize bytes from hfu; ftl gives such memory back through hfv.
    /// </summary>
    internal static unsafe void* ftk(uint theSize)
    {
        void* theAddress;

        theAddress = hfu(theSize);
        return theAddress;
    }

    internal static unsafe void ftl(void* theAddress)
    {
        hfv(theAddress);
    }

    /// <summary>
    /// Runs ftm first, then frees the object only if bit 1 of _Flags is set. In that case bit 4
    /// clear frees through hfv, and bit 4 set frees through delete with 144 bytes. With bit 1 clear
    /// the memory stays in place and the same pointer is returned.
    /// </summary>
    internal static unsafe void* ftn(BRepTopAdaptor_FClass2d* self, uint _Flags)
    {
        ftm(self);

        if ((_Flags & 1) != 0)
        {
            if ((_Flags & 4) == 0)
            {
                hfv((void*)self);
            }
            else
            {
                delete((void*)self, 144);
            }
        }
        return (void*)self;
    }

    /// <summary>
    /// Assigns by passing both compounds as TopoDS_Shape to grt, then returns self so assignments
    /// can be chained.
    /// </summary>
    [SpecialName]
    internal static unsafe TopoDS_Compound* ftq(TopoDS_Compound* self, TopoDS_Compound* _Right)
    {
        grt((TopoDS_Shape*)self, (TopoDS_Shape*)_Right);
        return self;
    }

    /// <summary>
    /// Placement form: it returns _Where unchanged and allocates nothing; the tag parameter only
    /// selects this overload.
    /// </summary>
    internal static unsafe void* @new(uint __unnamed000, void* _Where, bo.__clr_placement_new_t __unnamed002)
    {
        return _Where;
    }

    /// <summary>
    /// Returns the distance from point (px, py) to the infinite line through (lx, ly) with
    /// direction (dx, dy). u is the projection parameter ((px-lx)dx + (py-ly)dy) / (dx²+dy²), and
    /// (x, y) is the foot of the perpendicular. E.g. for a line through (0,0) along (1,0) and the
    /// point (3,4): u = 3, the foot is (3,0) and the result is 4.
    /// </summary>
    internal static double P2LDistanceE(double lx, double ly, double dx, double dy, double px, double py)
    {
        // The direction need not have unit length, since dividing by its squared length scales u
        // to match. A zero direction gives 0/0, so u and the returned distance become NaN.
        var u = -((lx * dx - dx * px) + (ly * dy - dy * py)) / (dx * dx + dy * dy);
        double x, y, dyl, dxl;

        x = u * dx + lx;
        y = u * dy + ly;

        dyl = py - y;
        dxl = px - x;

        return Math.Sqrt(dxl * dxl + dyl * dyl);
    }

    internal static unsafe void* @new(uint __unnamed000, void* _Where, bj.__clr_placement_new_t __unnamed002)
    {
        return _Where;
    }

    internal static unsafe void ftw(Solver* self)
    {
        // Empty
    }

    /// <summary>
    /// Calls fty with all arguments unchanged, then duq on self viewed as SolveImpl, and returns
    /// fty's result; duq runs only if fty returns normally.
    /// </summary>
    internal static unsafe int ftx(Solver* self, double** x, int xLength, constraint* cons, int consLength, int isFine)
    {
        var result = fty(self, x, xLength, cons, consLength, isFine);
        duq((SolveImpl*)self);
        return result;
    }

    /// <summary>
    /// Works only on the sub-object at offset 104: fuf runs first, then hog on the same address
    /// viewed as std.pj.
    /// </summary>
    internal static unsafe void ftz(std.ml* self)
    {
        var _Val2 = (std.ml*)((nint)self + 104);
        fuf(_Val2);
        hog((std.pj*)_Val2);
    }

    /// <summary>
    /// Returns element _Pos of a 12-byte-element array whose start pointer is the first word; e.g.
    /// _Pos 3 lies 36 bytes in. No bounds check is made.
    /// </summary>
    internal static unsafe std.ua* fua(std.art* self, uint _Pos)
    {
        return (std.ua*)((nint)(*(std.ua**)self) + (int)(_Pos * 12));
    }

    internal static unsafe void fuc(std.art* self)
    {
        fup(self);
    }

    /// <summary>
    /// Sets the first, last and end pointers to null, so the array starts empty with no capacity.
    /// </summary>
    internal static unsafe std.art* fud(std.art* self)
    {
        *(int*)self = 0;
        *(int*)((nint)self + 4) = 0;
        *(int*)((nint)self + 8) = 0;
        return self;
    }

    /// <summary>
    /// Counts 8-byte items between the first pointer and the last pointer; e.g. 40 bytes apart
    /// gives 5.
    /// </summary>
    internal static unsafe uint fue(std.ua* self)
    {
        return (uint)((*(int*)((nint)self + 4) - *(int*)self) >> 3);
    }

    /// <summary>
    /// Tries to step back one char and put _Meta there. Needs a non-null pointer from hop that lies
    /// above the pointer from hoq, and either _Meta is -1, or _Meta equals the char just before it,
    /// or bit 2 of the word at offset 60 is clear. If these hold, it moves back by one through hom
    /// and writes _Meta unless it is -1. Otherwise it returns -1.
    /// </summary>
    internal static unsafe int fuk(std.qa* self, int _Meta)
    {
        var _Back0 = hop((std.pi*)self);
        if (_Back0 != (sbyte*)((nint)0) && (nuint)_Back0 > (nuint)hoq((std.pi*)self))
        {
            if (-1 == _Meta || (sbyte)_Meta == _Back0[-1] || (*(int*)((nint)self + 60) & 2) == 0)
            {
                hom((std.pi*)self, -1);

                if (-1 != _Meta)
                {
                    *hop((std.pi*)self) = (sbyte)_Meta;
                }

                // A -1 _Meta is reported as 0, so a successful step back never returns the -1
                // failure value.
                return _Meta == -1 ? 0 : _Meta;
            }
        }

        return -1;
    }

    /// <summary>
    /// Resizes the 12-byte-element array to _Newsize. Shrinking runs ebl on each element from the
    /// new end to the old end and then moves last back. Growing within capacity lets fuu build the
    /// extra elements at the end, and growing past capacity goes to fut. Equal sizes change
    /// nothing.
    /// </summary>
    internal static unsafe void fun(std.art* self, uint _Newsize, std._Value_init_tag* _Val)
    {
        std.ua* _Mylast;
        std.ua* _Myfirst;

        _Myfirst = *(std.ua**)self;
        _Mylast = *(std.ua**)((nint)self + 4);
        // Size is the byte distance divided by 12; e.g. 60 bytes hold 5 elements.
        uint _Oldsize = (uint)((int)((nint)_Mylast - (nint)_Myfirst) / 12);

        if (_Newsize < _Oldsize)
        {
            var _Newlast = (std.ua*)((nint)_Myfirst + (int)(_Newsize * 12));
            for (std.ua* _Pnext = _Newlast; _Pnext != _Mylast; _Pnext = (std.ua*)((nint)_Pnext + 12))
            {
                ebl(_Pnext);
            }

            *(std.ua**)((nint)self + 4) = _Newlast;
        }
        else if (_Newsize > _Oldsize)
        {
            bool _Growth_condition;

            // Capacity comes from the end pointer at offset 8. E.g. with size 5 and capacity 8, a
            // new size of 7 stays in place and fuu builds 2 elements, while 9 goes to fut.
            _Growth_condition = _Newsize > (uint)((int)((nint)(*(std.ua**)((nint)self + 8)) - (nint)_Myfirst) / 12);
            if (_Growth_condition)
            {
                fut(self, _Newsize, _Val);
            }
            else
            {
                *(std.ua**)((nint)self + 4) = fuu(_Mylast, _Newsize - _Oldsize, (std.arv*)self);
            }
        }
    }

    internal static unsafe std.aru* fuo(std.aru* self, std._Zero_then_variadic_args_t __unnamed001)
    {
        *(int*)self = 0;
        *(int*)((nint)self + 4) = 0;
        *(int*)((nint)self + 8) = 0;
        return self;
    }

    /// <summary>
    /// Runs ebl on each element from _First up to _Last, stepping 12 bytes each time; an empty
    /// range does nothing.
    /// </summary>
    internal static unsafe void fus(std.ua* _First, std.ua* _Last, std.arv* _Al)
    {
        for (; _First != _Last; _First = (std.ua*)((nint)_First + 12))
        {
            ebl(_First);
        }
    }

    internal static unsafe std.arw* fuv(std.arw* self)
    {
        *(int*)self = 0;
        *(int*)((nint)self + 4) = 0;
        *(int*)((nint)self + 8) = 0;
        return self;
    }

    internal static unsafe std.arv* fuw(std.art* self)
    {
        return (std.arv*)self;
    }

    internal static unsafe void fux(std.art* self, std.ua* _First, std.ua* _Last)
    {
        // Empty
    }

    internal static unsafe std.arv* fuz(std.arv* self)
    {
        return self;
    }

    /// <summary>
    /// Translates mode bits into flags: bit 1 clear adds 4, bit 2 clear adds 2, bit 8 carries over
    /// as 8, and bit 4 becomes 16. E.g. mode 1 gives 2, and mode 6 gives 4 | 16 = 20.
    /// </summary>
    internal static int fva(int _Mode)
    {
        int _Flags = 0;

        _Flags |= (_Mode & 1) != 0 ? 0 : 4;

        if ((_Mode & 2) == 0)
        {
            _Flags |= 2;
        }

        if ((_Mode & 8) != 0)
        {
            _Flags |= 8;
        }

        if ((_Mode & 4) != 0)
        {
            _Flags |= 16;
        }

        return _Flags;
    }

    internal static unsafe std.ua* fvb(std.ua* _Ptr)
    {
        return _Ptr;
    }

    internal static unsafe void fvc(std.arv* __unnamed000, std.ua* _Ptr)
    {
        ebl(_Ptr);
    }

    /// <summary>
    /// Allocates the count read through _Count by way of fvw, so the same 357913941 limit applies.
    /// </summary>
    internal static unsafe std.ua* fvd(std.arv* _Al, uint* _Count)
    {
        return fvw(_Al, *_Count);
    }

    internal static unsafe std.ua* fvf(std.ua** _It)
    {
        return *_It;
    }

    /// <summary>
    /// Value-initialises the element at the guard's end by zeroing its three words, then moves the
    /// end 12 bytes forward so fvi would include it.
    /// </summary>
    internal static unsafe void fvg(std.ary* self)
    {
        var _Mylast = *(std.ua**)((nint)self + 4);
        *(int*)_Mylast = 0;
        *(int*)((nint)_Mylast + 4) = 0;
        *(int*)((nint)_Mylast + 8) = 0;

        *(std.ua**)((nint)self + 4) = (std.ua*)((nint)_Mylast + 12);
    }

    /// <summary>
    /// Releases the guard: start takes the value of end, so fvi then has nothing to destroy; the
    /// end pointer is returned.
    /// </summary>
    internal static unsafe std.ua* fvh(std.ary* self)
    {
        var _Mylast = *(std.ua**)((nint)self + 4);
        *(std.ua**)self = _Mylast;
        return _Mylast;
    }

    /// <summary>
    /// Runs ebl on every element between the guard's start and end, in increasing address order.
    /// </summary>
    internal static unsafe void fvi(std.ary* self)
    {
        var _Mylast = *(std.ua**)((nint)self + 4);
        for (var _Ptr = *(std.ua**)self; _Ptr != _Mylast; _Ptr = (std.ua*)((nint)_Ptr + 12))
        {
            ebl(_Ptr);
        }
    }

    /// <summary>
    /// Begins a guard with an empty range at _Dest and keeps the allocator pointer at offset 8.
    /// </summary>
    internal static unsafe std.ary* fvj(std.ary* self, std.ua* _Dest, std.arv* _Al_)
    {
        *(std.ua**)self = _Dest;
        *(std.ua**)((nint)self + 4) = _Dest;
        *(std.arv**)((nint)self + 8) = _Al_;
        return self;
    }

    internal static unsafe std.arv* fvk(std.aru* self)
    {
        return (std.arv*)self;
    }

    /// <summary>
    /// Chooses a new capacity that grows by half; e.g. capacity 10 gives 15, but a request for 20
    /// gives 20, since the result is never below _Newsize. If adding half would pass the maximum
    /// from fvp, the maximum is returned instead.
    /// </summary>
    internal static unsafe uint fvo(std.art* self, uint _Newsize)
    {
        uint _Oldcapacity = (uint)((*(int*)((nint)self + 8) - *(int*)self) / 12);
        uint _Max;
        uint _Masked_capacity;

        _Max = fvp(self);
        _Masked_capacity = _Oldcapacity >> 1;
        if (_Oldcapacity > _Max - _Masked_capacity)
        {
            return _Max;
        }

        uint _Geometric;

        _Geometric = _Masked_capacity + _Oldcapacity;
        return _Geometric >= _Newsize ? _Geometric : _Newsize;
    }

    /// <summary>
    /// 357913941 is the largest count whose size times 12 stays within 32 bits, the same limit fvw
    /// enforces.
    /// </summary>
    internal static unsafe uint fvp(std.art* self)
    {
        return 357913941;
    }

    /// <summary>
    /// Runs ebl on the element, then frees its 12 bytes only if bit 1 of _Flags is set; the pointer
    /// is returned in either case.
    /// </summary>
    internal static unsafe void* fvq(std.ua* self, uint _Flags)
    {
        ebl(self);

        if ((_Flags & 1) != 0)
        {
            delete((void*)self, 12);
        }
        return (void*)self;
    }

    internal static unsafe std.ua* fvr(std.ua* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Move-constructs a new element at the guard's end from _Val through dxz, then moves the end
    /// 12 bytes forward.
    /// </summary>
    internal static unsafe void fvs(std.ary* self, std.ua* _Val)
    {
        dxz(*(std.ua**)((nint)self + 4), _Val);
        *(std.ua**)((nint)self + 4) = (std.ua*)((nint)(*(std.ua**)((nint)self + 4)) + 12);
    }

    internal static unsafe void fvt(std.arv* __unnamed000, std.ua* _Ptr)
    {
        *(int*)_Ptr = 0;
        *(int*)((nint)_Ptr + 4) = 0;
        *(int*)((nint)_Ptr + 8) = 0;
    }

    internal static unsafe uint fvu(std.arv* _Al)
    {
        return 357913941;
    }

    internal static unsafe std.arv* htm(std.art* self)
    {
        return (std.arv*)self;
    }

    internal static unsafe uint fvv(std.art* self)
    {
        return (uint)((*(int*)((nint)self + 8) - *(int*)self) / 12);
    }

    /// <summary>
    /// Allocates room for _Count 12-byte elements, with 357913941 as the highest count before the
    /// size would wrap; e.g. 400 elements make 4800 bytes and go to djt.
    /// </summary>
    internal static unsafe std.ua* fvw(std.arv* self, uint _Count)
    {
        if (_Count > 357913941)
        {
            ThrowBadArrayNewLength();
        }

        var _Size = _Count * 12;
        return (std.ua*)(_Size == 0 ? (void*)((nint)0) : _Size < 4096 ? @new(_Size) : djt(_Size));
    }

    internal static unsafe std.ua* fvx(std.ua* _Arg)
    {
        return _Arg;
    }

    internal static unsafe void fvy(std.arv* __unnamed000, std.ua* _Ptr, std.ua* _Right)
    {
        dxz(_Ptr, _Right);
    }

    internal static unsafe std.arv* htn(std.aru* self)
    {
        return (std.arv*)self;
    }

    /// <summary>
    /// Moves the three pointers from _Right into self and leaves _Right's three words null, so only
    /// self refers to the buffer afterwards. Each field is read before it is cleared.
    /// </summary>
    internal static unsafe std.ua* dxz(std.ua* self, std.ua* _Right)
    {
        var __temp = *(double**)((nint)_Right + 8);
        *(double**)((nint)_Right + 8) = (double*)((nint)0);
        var _Exchange_tmp = *(double**)((nint)_Right + 4);
        *(double**)((nint)_Right + 4) = (double*)((nint)0);
        double* _Result = *(double**)_Right;
        *(double**)_Right = (double*)((nint)0);
        *(double**)self = _Result;
        *(double**)((nint)self + 4) = _Exchange_tmp;
        *(double**)((nint)self + 8) = __temp;
        return self;
    }

    internal static unsafe std.yb* fvz(std.yb* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Stores the pointer read through _New_val into the slot at _Val and returns the value that
    /// slot held before.
    /// </summary>
    internal static unsafe double* fwa(double** _Val, void** _New_val)
    {
        var _Old_val = *_Val;
        *_Val = (double*)(*_New_val);
        return _Old_val;
    }

    /// <summary>
    /// Fills the three pointer words of self, in order, from the values behind _Val2, _Val3 and
    /// _Val4.
    /// </summary>
    internal static unsafe std.wz* fwb(std.wz* self, std._One_then_variadic_args_t __unnamed000, std.yb* _Val1, double** _Val2, double** _Val3, double** _Val4)
    {
        *(double**)self = *_Val2;
        *(double**)((nint)self + 4) = *_Val3;
        *(double**)((nint)self + 8) = *_Val4;
        return self;
    }

    [SpecialName]
    internal static unsafe std.yb* ehw(std.yb* self, std.yb* _Right)
    {
        return self;
    }

    internal static unsafe std.yb* fwc(std.yb* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Sets first, last and end directly from the three arguments, with no check on their order.
    /// </summary>
    internal static unsafe std.yu* egd(std.yu* self, double* _First, double* _Last, double* _End)
    {
        *(double**)self = _First;
        *(double**)((nint)self + 4) = _Last;
        *(double**)((nint)self + 8) = _End;
        return self;
    }

    internal static unsafe void* @new(uint __unnamed000, void* _Where, r.__clr_placement_new_t __unnamed002)
    {
        return _Where;
    }

    internal static unsafe point* fwd(point* self)
    {
        *(int*)self = 0;
        *(int*)((nint)self + 4) = 0;
        return self;
    }

    internal static unsafe line* fwe(line* self)
    {
        *(int*)self = 0;
        *(int*)((nint)self + 4) = 0;
        *(int*)((nint)self + 8) = 0;
        *(int*)((nint)self + 8 + 4) = 0;
        return self;
    }

    /// <summary>
    /// Zeroes nine 32-bit words, 36 bytes in all: single words at 0, 4 and 8, and word pairs
    /// starting at 12, 20 and 28.
    /// </summary>
    internal static unsafe arc* fwf(arc* self)
    {
        *(int*)((nint)self + 12) = 0;
        *(int*)((nint)self + 12 + 4) = 0;
        *(int*)((nint)self + 20) = 0;
        *(int*)((nint)self + 20 + 4) = 0;
        *(int*)((nint)self + 28) = 0;
        *(int*)((nint)self + 28 + 4) = 0;
        *(int*)self = 0;
        *(int*)((nint)self + 4) = 0;
        *(int*)((nint)self + 8) = 0;
        return self;
    }

    internal static unsafe circle* fwg(circle* self)
    {
        *(int*)self = 0;
        *(int*)((nint)self + 4) = 0;
        *(int*)((nint)self + 8) = 0;
        return self;
    }

    internal static unsafe ellipse* fwh(ellipse* self)
    {
        *(int*)self = 0;
        *(int*)((nint)self + 4) = 0;
        *(int*)((nint)self + 8) = 0;
        *(int*)((nint)self + 12) = 0;
        *(int*)((nint)self + 16) = 0;
        return self;
    }

    /// <summary>
    /// Zeroes every word from offset 4 through 131, then builds the two 36-byte arc records through
    /// fwf; these fill offsets 132 to 203 back to back. Finally it zeroes the word at 204. The word
    /// at offset 0 is not written here.
    /// </summary>
    internal static unsafe constraint* fwi(constraint* self)
    {
        *(int*)((nint)self + 4) = 0;
        *(int*)((nint)self + 4 + 4) = 0;
        *(int*)((nint)self + 12) = 0;
        *(int*)((nint)self + 12 + 4) = 0;
        *(int*)((nint)self + 20) = 0;
        *(int*)((nint)self + 20 + 4) = 0;
        *(int*)((nint)self + 20 + 8) = 0;
        *(int*)((nint)self + 20 + 8 + 4) = 0;
        *(int*)((nint)self + 36) = 0;
        *(int*)((nint)self + 36 + 4) = 0;
        *(int*)((nint)self + 36 + 8) = 0;
        *(int*)((nint)self + 36 + 8 + 4) = 0;
        *(int*)((nint)self + 52) = 0;
        *(int*)((nint)self + 52 + 4) = 0;
        *(int*)((nint)self + 52 + 8) = 0;
        *(int*)((nint)self + 52 + 8 + 4) = 0;
        *(int*)((nint)self + 68) = 0;
        *(int*)((nint)self + 68 + 4) = 0;
        *(int*)((nint)self + 68 + 8) = 0;
        *(int*)((nint)self + 80) = 0;
        *(int*)((nint)self + 80 + 4) = 0;
        *(int*)((nint)self + 80 + 8) = 0;
        *(int*)((nint)self + 92) = 0;
        *(int*)((nint)self + 92 + 4) = 0;
        *(int*)((nint)self + 92 + 8) = 0;
        *(int*)((nint)self + 92 + 12) = 0;
        *(int*)((nint)self + 92 + 16) = 0;
        *(int*)((nint)self + 112) = 0;
        *(int*)((nint)self + 112 + 4) = 0;
        *(int*)((nint)self + 112 + 8) = 0;
        *(int*)((nint)self + 112 + 12) = 0;
        *(int*)((nint)self + 112 + 16) = 0;
        fwf((arc*)((nint)self + 132));
        fwf((arc*)((nint)self + 168));
        *(int*)((nint)self + 204) = 0;
        return self;
    }

    internal static unsafe void* @new(uint __unnamed000, void* _Where, be.__clr_placement_new_t __unnamed002)
    {
        return _Where;
    }

    /// <summary>
    /// Passes the object to hot viewed as Standard_ProgramError.
    /// </summary>
    internal static unsafe void fwu(Standard_OutOfMemory* self)
    {
        hot((Standard_ProgramError*)self);
    }

    internal static unsafe void fwz(std.vv* self)
    {
        // Empty
    }

    internal static unsafe void fxb(std.vy* self)
    {
        // Empty
    }

    internal static unsafe std.vz* fxc(std.vz* _Arg)
    {
        return _Arg;
    }

    internal static unsafe void fxe(std.vy._Bxty* self)
    {
        // Empty
    }

    internal static unsafe std.vz* fxg(std.to* self)
    {
        return (std.vz*)self;
    }

    internal static unsafe std.vz* fxk(std.vz* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Asks fyv for one char more than the capacity read through _Capacity, then restores that
    /// value, so the buffer holds one char beyond the stated capacity.
    /// </summary>
    internal static unsafe char* fxl(std.vz* _Al, uint* _Capacity)
    {
        ++*_Capacity;
        char* _Result = fyv(_Al, *_Capacity);
        --*_Capacity;
        return _Result;
    }

    internal static unsafe void fxm(char** _Obj, char** _Args1)
    {
        *_Obj = *_Args1;
    }

    internal static unsafe char* fxn(char* _Ptr)
    {
        return _Ptr;
    }

    internal static unsafe std.vy* fxo(std.vy* _Val)
    {
        return _Val;
    }

    internal static unsafe void fxp(char** _Obj, char** _Args1)
    {
        *_Obj = *_Args1;
    }

    internal static unsafe std.vz* fxr(std.vv* self)
    {
        return (std.vz*)self;
    }

    internal static unsafe void fxs(std.vy._Bxty* self)
    {
        // Empty
    }

    internal static unsafe void fxt(std.vy* self)
    {
        // Empty
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool fxu(std.vy* self)
    {
        // True when the 32-bit word at offset 20 is above 7.
        return *(uint*)((nint)self + 20) > 7;
    }

    internal static unsafe std.vz* fxw(std.vz* self, std.vz* _Al)
    {
        return self;
    }

    internal static unsafe std.vz* htp(std.to* self)
    {
        return (std.vz*)self;
    }

    internal static unsafe void fxx(std.to* self, std.to* _Right)
    {
        // Empty
    }

    internal static unsafe uint fxz(std.to* self)
    {
        return 2147483646;
    }

    internal static unsafe void fyb(char* _Left, char* _Right)
    {
        *_Left = *_Right;
    }

    /// <summary>
    /// Runs hpb on the member at offset 8 first, then frees the 12-byte node only if bit 1 of
    /// _Flags is set.
    /// </summary>
    internal static unsafe void* fyc(awo.Node* self, uint _Flags)
    {
        hpb((opencascade.asq*)((nint)self + 8));
        if ((_Flags & 1) != 0)
        {
            delete((void*)self, 12);
        }
        return (void*)self;
    }

    /// <summary>
    /// Runs gfd, then frees 4 bytes only if bit 1 of _Flags is set.
    /// </summary>
    internal static unsafe void* fyd(opencascade.ih* self, uint _Flags)
    {
        gfd(self);
        if ((_Flags & 1) != 0)
        {
            delete((void*)self, 4);
        }
        return (void*)self;
    }

    internal static unsafe void fye(awo.Node* self)
    {
        hpb((opencascade.asq*)((nint)self + 8));
    }

    internal static unsafe char* fyf(std.vz* _Al, uint* _Count)
    {
        return fyv(_Al, *_Count);
    }

    internal static unsafe char** fyg(char** _Val)
    {
        return _Val;
    }

    internal static unsafe char** fyh(char** _Arg)
    {
        return _Arg;
    }

    internal static unsafe opencascade.ih* fyi(opencascade.ih* _Arg)
    {
        return _Arg;
    }

    internal static unsafe float* fyj(float* _Arg)
    {
        return _Arg;
    }

    internal static unsafe Poly_Triangle* fyk(Poly_Triangle* _Arg)
    {
        return _Arg;
    }

    internal static unsafe byte* fyl(byte* _Arg)
    {
        return _Arg;
    }

    internal static unsafe int* fym(int* _Arg)
    {
        return _Arg;
    }

    internal static unsafe gp_Pnt2d* fyn(gp_Pnt2d* _Arg)
    {
        return _Arg;
    }

    internal static unsafe double* fyo(double* _Arg)
    {
        return _Arg;
    }

    internal static unsafe gp_Pnt* fyp(gp_Pnt* _Arg)
    {
        return _Arg;
    }

    internal static unsafe char** fyq(char** _Arg)
    {
        return _Arg;
    }

    internal static unsafe void fyr(char** _Obj)
    {
        // Empty
    }

    internal static unsafe std.vz* htq(std.vv* self)
    {
        return (std.vz*)self;
    }

    internal static unsafe uint fyt(std.vz* _Al)
    {
        return 2147483647;
    }

    /// <summary>
    /// Allocates _Count 2-byte chars; 2147483647 is the largest count whose doubled size fits in 32
    /// bits, and a zero count gives null.
    /// </summary>
    internal static unsafe char* fyv(std.vz* self, uint _Count)
    {
        if (_Count > 2147483647)
        {
            ThrowBadArrayNewLength();
        }

        var _Size = _Count << 1;
        return (char*)(_Size == 0 ? (void*)((nint)0) : _Size < 4096 ? @new(_Size) : djt(_Size));
    }

    /// <summary>
    /// Computes the byte size of _Count 2-byte chars under the same limit as fyv, but allocates
    /// nothing; e.g. 10 gives 20.
    /// </summary>
    internal static uint fyw(uint _Count)
    {
        if (_Count > 2147483647)
        {
            ThrowBadArrayNewLength();
        }

        return _Count << 1;
    }

    /// <summary>
    /// Always throws, and passes both the primary exception and the later nested one to the new
    /// exception.
    /// </summary>
    internal static void fyx(Exception innerException, Exception nestedException)
    {
        throw new f.ModuleLoadExceptionHandlerException(
            "A nested exception occurred after the primary exception that caused " +
            "the C++ module to fail to load.\n",
            innerException,
            nestedException
        );
    }

    /// <summary>
    /// Always throws, with the message only; the overload below also passes an inner exception.
    /// </summary>
    internal static void fyy(string errorMessage)
    {
        throw new f.ModuleLoadException(errorMessage);
    }

    internal static void fyy(string errorMessage, Exception innerException)
    {
        throw new f.ModuleLoadException(errorMessage, innerException);
    }

    /// <summary>
    /// Passes handler to the AddHandler call shown and invokes nothing itself.
    /// </summary>
    internal static void fyz(EventHandler handler)
    {
        f.ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
    }

    [SecuritySafeCritical]
    internal static unsafe Guid fza(_GUID* guid)
    {
        // Builds a Guid from the 16-byte native layout: a 32-bit value at 0, 16-bit values at 4
        // and 6, then single bytes from 8 to 15, all read in the machine's byte order.
        var result = new Guid(
            *(uint*)guid, *(ushort*)((nint)guid + 4), *(ushort*)((nint)guid + 6),
            *(byte*)((nint)guid + 8), *(byte*)((nint)guid + 9), *(byte*)((nint)guid + 10),
            *(byte*)((nint)guid + 11), *(byte*)((nint)guid + 12), *(byte*)((nint)guid + 13),
            *(byte*)((nint)guid + 14), *(byte*)((nint)guid + 15)
        );

        return result;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool __scrt_is_safe_for_managed_code()
    {
        // Reason values 0 and 1 give false; every other value gives true.
        switch (__scrt_native_dllmain_reason)
        {
        case 0:
        case 1:
            return false;
        }

        return true;
    }

    [SecuritySafeCritical]
    internal static unsafe int fzd(void* cookie)
    {
        // The cookie is not read; the result is always 0.
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    [SecuritySafeCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool fzg()
    {
        // True when fze holds and cxk is false, or when fzf holds, cxr is false and the native
        // startup state is 0.
        var result = (fze() && !cxk)
            || (fzf() && !cxr && (int)__scrt_current_native_startup_state == 0)
            ? (sbyte)1 : (sbyte)0;
        return result != 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool fzh()
    {
        // Returns the cxi flag as it stands, with no side effects.
        return cxi;
    }

    internal static void fzj()
    {
        // Resets cxm to 0; fzk does the same for cxg.
        cxm = 0;
    }

    internal static void fzk()
    {
        cxg = 0;
    }
}
