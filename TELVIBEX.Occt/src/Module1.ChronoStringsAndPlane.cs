internal unsafe partial class Module1
{
	/// <summary>
	/// Byte size of _Count 24-byte items. 178956970 is the largest count whose product fits 32
	/// bits: 178956970 × 24 = 4294967280, and one more would wrap, so ThrowBadArrayNewLength is called above it.
	/// </summary>
	internal static uint djh(uint _Count)
	{
		if (_Count > 178956970)
		{
			ThrowBadArrayNewLength();
		}
		return _Count * 24;
	}

	/// <summary>
	/// Returns a 32-byte-aligned block of at least _Bytes by over-allocating 35 bytes and storing
	/// the raw block address in the 4 bytes just below the returned pointer, where a matching
	/// release can find it; all address arithmetic is 32-bit uint.
	/// </summary>
	internal unsafe static void* djt(uint _Bytes)
	{
		void* result = null;
		uint size = _Bytes + 35;
		// If adding 35 wrapped past 2^32 the sum is not larger than _Bytes, so ThrowBadArrayNewLength is called
		// instead of taking a short block.
		if (size <= _Bytes)
		{
			ThrowBadArrayNewLength();
		}
		// The raw block comes from the one-argument @new, and a zero result leads to
		// _invoke_watson instead of a return.
		uint block = (uint)@new(size);
		if (block == 0)
		{
			_invoke_watson(0, 0, 0, 0u, 0u);
		}
		// Adding 35 and then clearing the low 5 bits gives a 32-byte boundary at least 4 bytes
		// past the block start, so the slot at result-4 and all _Bytes fit inside the block; e.g.
		// block 0x1004 gives 0x1027, masked to 0x1020, with 0x1004 stored at 0x101C.
		result = (void*)(block + 35 & 0xFFFFFFE0u);
		*(uint*)((byte*)result - 4) = block;
		return result;
	}

	internal unsafe static void* dju(uint _Bytes)
	{
		return @new(_Bytes);
	}

	internal unsafe static void* djv(uint _Bytes)
	{
		if (_Bytes == 0)
		{
			return null;
		}
		if (_Bytes >= 4096)
		{
			return djt(_Bytes);
		}
		return @new(_Bytes);
	}

	/// <summary>
	/// Placement form: it obtains no memory and returns the given address unchanged, so the caller
	/// constructs in place.
	/// </summary>
	internal static void* @new(uint _Size, void* _Where)
	{
		return _Where;
	}

	internal static int djy()
	{
		return 2147483647;
	}

	/// <summary>
	/// Returns the pointer to the smaller value, or _Left on a tie; e.g. *_Left 3 and *_Right 5
	/// gives _Left, while 5 and 3 gives _Right.
	/// </summary>
	internal unsafe static uint* djz(uint* _Left, uint* _Right)
	{
		if (*_Right >= *_Left)
		{
			return _Left;
		}
		return _Right;
	}

	internal unsafe static void dka(std._Iterator_base0* _Coll, void* _Src)
	{
	}

	internal static gp_Pnt* dkb(gp_Pnt* _Arg)
	{
		return _Arg;
	}

	internal unsafe static void dkc(std._Container_base0* _Cont, std._Fake_allocator* _Al)
	{
	}

	internal unsafe static void dkd(std._Container_base0* _Left)
	{
	}

	internal static uint dke(uint _Len)
	{
		return _Len;
	}

	internal static int dkf()
	{
		return 2147483647;
	}

	/// <summary>
	/// Runs gnx on the object, then frees it only when bit 0 of _Flags is set: with bit 2 clear,
	/// gne releases it, and with bit 2 set, delete releases 12 bytes. For example, flags 1 uses
	/// gne, 5 uses delete, and 0 or 4 frees nothing; the pointer is returned in every case.
	/// </summary>
	internal unsafe static void* dkh(TopoDS_Shape* _Ptr, uint _Flags)
	{
		gnx(_Ptr);
		if ((_Flags & 1) != 0)
		{
			if ((_Flags & 4) == 0)
			{
				gne((void*)_Ptr);
			}
			else
			{
				delete((void*)_Ptr, 12u);
			}
		}
		return _Ptr;
	}

	internal static Standard_Transient** dkj(Standard_Transient** _Arg)
	{
		return _Arg;
	}

	/// <summary>
	/// Swaps the two stored pointers through a temporary, with no call on either object.
	/// </summary>
	internal unsafe static void dkk(Standard_Transient** _Left, Standard_Transient** _Right)
	{
		Standard_Transient* held = *_Left;
		*_Left = *_Right;
		*_Right = held;
	}

	/// <summary>
	/// Reads the byte at offset 488 as a flag; any nonzero value counts as true.
	/// </summary>
	internal static bool dkn(AISX_BatchCloud* _Left)
	{
		return *(byte*)((byte*)_Left + 488) != 0;
	}

	/// <summary>
	/// Returns an address inside the object rather than a copy, so writes through it change the
	/// stored transform.
	/// </summary>
	internal static gp_Trsf* dko(AISX_BatchCloud* _Left)
	{
		return (gp_Trsf*)((byte*)_Left + 640);
	}

	internal static bool dkp(AISX_BatchCloud* _Left)
	{
		return *(byte*)((byte*)_Left + 752) != 0;
	}

	/// <summary>
	/// Lazily rebuilds the box kept at offset 568. The byte at 632 marks it as built; a rebuild is
	/// tried when that byte is zero or gou reports true for the box, and only when the flag at 752
	/// is set. Otherwise the stored box is returned as it is.
	/// </summary>
	internal unsafe static Bnd_Box* dkq(AISX_BatchCloud* _Left)
	{
		if (*(byte*)((byte*)_Left + 632) == 0 || gou((Bnd_Box*)((byte*)_Left + 568)))
		{
			// After filling, byte 632 becomes 1 only if gou then reports false, so a box that gou
			// still reports true for is rebuilt on the next call.
			if (*(byte*)((byte*)_Left + 752) != 0)
			{
				Bnd_Box* box = (Bnd_Box*)((byte*)_Left + 568);
				// got runs on the box first, then gos adds each point of the range stored at
				// offset 756 in turn.
				got(box);
				std.kh* _Var = (std.kh*)((byte*)_Left + 756);
				gp_Pnt* item = htv(_Var);
				gp_Pnt* end = htu(_Var);
				// Steps 24 bytes, the size of one gp_Pnt, from htv's result up to htu's; an empty
				// range leaves the box as got left it.
				while (item != end)
				{
					gos(box, item);
					item = (gp_Pnt*)((byte*)item + 24);
				}
				*(sbyte*)((byte*)_Left + 632) = (sbyte)((!gou(box)) ? 1 : 0);
			}
		}
		// The same address at 568 is returned whether or not a rebuild happened.
		return (Bnd_Box*)((byte*)_Left + 568);
	}

	internal static bool dkr(AISX_BatchCloud* _Left)
	{
		return *(byte*)((byte*)_Left + 432) != 0;
	}

	/// <summary>
	/// Writes the flag at 432 only when it differs and reports whether it changed; e.g. a stored 1
	/// with enabled true returns false and writes nothing.
	/// </summary>
	internal unsafe static bool dks(AISX_BatchCloud* _Left, bool enabled)
	{
		if (*(byte*)((byte*)_Left + 432) == (enabled ? 1u : 0u))
		{
			return false;
		}
		*(bool*)((byte*)_Left + 432) = enabled;
		return true;
	}

	internal static bool dkt(AISX_BatchCloud* _Left)
	{
		return *(byte*)((byte*)_Left + 780) != 0;
	}

	/// <summary>
	/// Returns the address 128 bytes into the group, not a value read from it.
	/// </summary>
	internal static mm* dkv(Select3D_SensitiveGroup* _Left)
	{
		return (mm*)((byte*)_Left + 128);
	}

	/// <summary>
	/// gsr runs the base colored-shape computation first, then AISX_CommitComputedPresentation runs
	/// on the same presentation with the same mode.
	/// </summary>
	internal unsafe static void dkx(bs.DisplayCarrierShape* _Left, opencascade.dn* theManager, opencascade.dp* thePresentation, int theMode)
	{
		gsr((AIS_ColoredShape*)_Left, theManager, thePresentation, theMode);
		AISX_CommitComputedPresentation((PrsMgr_PresentableObject*)_Left, theManager, thePresentation, theMode);
	}

	internal unsafe static void dkz(bs.DisplayCarrierShape* _Left)
	{
		dla((AIS_ColoredShape*)_Left);
	}

	internal unsafe static void dlc(bs.bt.__l2.Visit* _Left)
	{
		gfw((opencascade.ed*)_Left);
	}

	/// <summary>
	/// dlk supplies an index for the manager. A negative index returns false without calling grz;
	/// otherwise grz decides, using gdf of the manager, hty of the owner at offset 40, and that
	/// index.
	/// </summary>
	internal unsafe static bool dle(bs.DisplayCarrierOwner* _Left, opencascade.dn* theManager, int theMode)
	{
		int index = dlk(_Left, theManager);
		return index >= 0 && grz(gdf(theManager), hty((opencascade.mo*)((byte*)_Left + 40)), index);
	}

	/// <summary>
	/// Acts only when gqz reports false for the manager and gqn reports false for the owner at
	/// offset 40; then grw receives gdf of the manager and gpk of the owner, and in every other
	/// case nothing happens.
	/// </summary>
	internal unsafe static void dlg(bs.DisplayCarrierOwner* _Left, opencascade.dn* theManager, int theMode)
	{
		if (!gqz(theManager))
		{
			opencascade.mo* owner = (opencascade.mo*)((byte*)_Left + 40);
			if (!gqn(owner))
			{
				grw(gdf(theManager), gpk(owner));
			}
		}
	}

	/// <summary>
	/// Forwards unchanged to dlg, so both entry points behave alike.
	/// </summary>
	internal unsafe static void dlh(bs.DisplayCarrierOwner* _Left, opencascade.dn* theManager, int theMode)
	{
		dlg(_Left, theManager, theMode);
	}

	internal unsafe static opencascade.dl* dlq(AISX_SelectionProxy* _Left)
	{
		return dlo();
	}

	internal static void dlv(AISX_SelectionProxy* _Left, opencascade.dn* theManager, opencascade.dp* thePresentation, int theMode)
	{
	}

	internal unsafe static std.chrono.mr* dlw(std.chrono.mr* _Left, long* _Val)
	{
		*(long*)_Left = *(long*)_Val;
		return _Left;
	}

	/// <summary>
	/// Converts the stored long to double and divides by 1,000,000; e.g. 2,500,000 gives 2.5. dmf
	/// does the same.
	/// </summary>
	internal unsafe static std.chrono.na* dly(std.chrono.na* _Left, std.chrono.mr* _Dur)
	{
		*(double*)_Left = (double)(*(long*)_Dur) / 1000000.0;
		return _Left;
	}

	internal static double dlz(std.chrono.na* _Left)
	{
		return *(double*)_Left;
	}

	/// <summary>
	/// Stores _Right minus _Dur into _Left; in C#'s default unchecked context, a long overflow
	/// wraps rather than throwing.
	/// </summary>
	internal unsafe static std.chrono.mr* dme(std.chrono.mr* _Left, std.chrono.mr* _Right, std.chrono.mr* _Dur)
	{
		*(long*)_Left = *(long*)_Right - *(long*)_Dur;
		return _Left;
	}

	internal unsafe static std.chrono.na* dmf(std.chrono.na* _Left, std.chrono.mr* _Dur)
	{
		*(double*)_Left = (double)(*(long*)_Dur) / 1000000.0;
		return _Left;
	}

	internal static opencascade.dr* dmg(opencascade.dr* _Arg)
	{
		return _Arg;
	}

	internal static bs.bt.__l2.Visit* dmh(bs.bt.__l2.Visit* _Ptr)
	{
		return _Ptr;
	}

	internal unsafe static void dmi(std.nx* _Al, bs.bt.__l2.Visit* _Ptr)
	{
		gfw((opencascade.ed*)_Ptr);
	}

	internal static bs.bt.__l2.Visit* dmj(bs.bt.__l2.Visit* _Arg)
	{
		return _Arg;
	}

	internal unsafe static std.ny* dmk(std.ny* _Left, std._Zero_then_variadic_args_t _Types)
	{
		gra((std.ob*)_Left);
		return _Left;
	}

	/// <summary>
	/// Runs gfw on the element, then deletes 8 bytes only when bit 0 of _Flags is set; the pointer
	/// is returned either way.
	/// </summary>
	internal unsafe static void* dmm(bs.bt.__l2.Visit* _Ptr, uint _Flags)
	{
		gfw((opencascade.ed*)_Ptr);
		if ((_Flags & 1) != 0)
		{
			delete((void*)_Ptr, 8u);
		}
		return _Ptr;
	}

	internal unsafe static void dmn(oa* _Left)
	{
		gfw((opencascade.ed*)((byte*)_Left + 4));
	}

	internal unsafe static std.chrono.na* dmo(std.chrono.na* _Left, double* _Val)
	{
		*(double*)_Left = *(double*)_Val;
		return _Left;
	}

	internal static bs.bt.__l2.Visit* dmp(bs.bt.__l2.Visit* _Arg)
	{
		return _Arg;
	}

	/// <summary>
	/// Runs gfw on each 8-byte element from _First up to, but not including, _Last, and an equal
	/// pair returns at once. _Last must be reachable from _First in 8-byte steps, or the loop runs
	/// past it.
	/// </summary>
	internal unsafe static void dmq(bs.bt.__l2.Visit* _First, bs.bt.__l2.Visit* _Last, std.nx* _Al)
	{
		if (_First == _Last)
		{
			return;
		}
		do
		{
			gfw((opencascade.ed*)_First);
			_First = (bs.bt.__l2.Visit*)((byte*)_First + 8);
		}
		while (_First != _Last);
	}

	internal static std.nx* dmr(std.ny* _Left)
	{
		return (std.nx*)_Left;
	}

	internal unsafe static std.nx* dmt(std.nx* _Left)
	{
		return _Left;
	}

	internal unsafe static long dmu(std.chrono.mr* _Left)
	{
		return *(long*)_Left;
	}

	internal static void dmz(oc* _Left)
	{
		gqm((opencascade.np*)((byte*)_Left + 4));
	}

	internal unsafe static bs.bt.__l2.Visit* dnb(std.nx* _Al, uint* _Count)
	{
		return dnl(_Al, *_Count);
	}

	internal unsafe static bs.bt.__l2.Visit* dne(bs.bt.__l2.Visit** _It)
	{
		return *_It;
	}

	internal static bs.bt.__l2.Visit* dnf(bs.bt.__l2.Visit* _Val)
	{
		return _Val;
	}

	/// <summary>
	/// Sets the stored first pointer to the stored last pointer and returns it, leaving an empty
	/// range, so a later dni runs gfw on nothing.
	/// </summary>
	internal unsafe static bs.bt.__l2.Visit* dnh(std.oe* _Left)
	{
		return (bs.bt.__l2.Visit*)(*(void**)_Left = *(void**)((byte*)_Left + 4));
	}

	/// <summary>
	/// Runs gfw on each 8-byte element between the pointers at offsets 0 and 4, without moving
	/// either stored pointer.
	/// </summary>
	internal unsafe static void dni(std.oe* _Left)
	{
		void* first = *(void**)_Left;
		void* last = *(void**)((byte*)_Left + 4);
		if (first == last)
		{
			return;
		}
		do
		{
			gfw((opencascade.ed*)first);
			first = (bs.bt.__l2.Visit*)((byte*)first + 8);
		}
		while (first != last);
	}

	/// <summary>
	/// Starts an empty range by pointing both first and last at _Dest, and keeps the allocator
	/// pointer at offset 8.
	/// </summary>
	internal unsafe static std.oe* dnj(std.oe* _Left, bs.bt.__l2.Visit* _Dest, std.nx* _Al_)
	{
		*(bs.bt.__l2.Visit**)_Left = _Dest;
		*(bs.bt.__l2.Visit**)((byte*)_Left + 4) = _Dest;
		*(std.nx**)((byte*)_Left + 8) = _Al_;
		return _Left;
	}

	/// <summary>
	/// 536870911 is the largest count of 8-byte elements whose byte size fits in 32 bits: 536870911
	/// × 8 = 4294967288.
	/// </summary>
	internal unsafe static uint dnk(std.nx* _Al)
	{
		return 536870911u;
	}

	internal unsafe static bs.bt.__l2.Visit* dnl(std.nx* _Al, uint _Count)
	{
		if (_Count > 536870911)
		{
			ThrowBadArrayNewLength();
		}
		uint size = _Count << 3;
		if (size != 0)
		{
			if (size >= 4096)
			{
				return (bs.bt.__l2.Visit*)djt(size);
			}
			return (bs.bt.__l2.Visit*)@new(size);
		}
		return (bs.bt.__l2.Visit*)null;
	}

	/// <summary>
	/// Applies the same limit check as dnl but returns only the byte size.
	/// </summary>
	internal static uint dnm(uint _Count)
	{
		if (_Count > 536870911)
		{
			ThrowBadArrayNewLength();
		}
		return _Count << 3;
	}

	internal unsafe static bool dnn(std.og* _This, opencascade.ed* _Left, opencascade.ed* _Right)
	{
		return grb(_Left, _Right);
	}

	internal static std.nx* hrl(std.ny* _Left)
	{
		return (std.nx*)_Left;
	}

	internal unsafe static bool dno(std.oq* _This, opencascade.dr* _Left, opencascade.dr* _Right)
	{
		return grc(_Left, _Right);
	}

	/// <summary>
	/// Runs gfw, then deletes 4 bytes only when bit 0 of _Flags is set.
	/// </summary>
	internal unsafe static void* dnp(opencascade.ed* _Ptr, uint _Flags)
	{
		gfw(_Ptr);
		if ((_Flags & 1) != 0)
		{
			delete((void*)_Ptr, 4u);
		}
		return _Ptr;
	}

	internal unsafe static void dnq(nz* _Left)
	{
		gcw((opencascade.dr*)((byte*)_Left + 4));
	}

	internal unsafe static opencascade.lz* dns(opencascade.lz* _Arg)
	{
		return _Arg;
	}

	internal unsafe static std.qa* dnx(std.qa* _Val)
	{
		return _Val;
	}

	internal static bool dob(sbyte _Left, sbyte _Right)
	{
		return ((_Left == _Right) ? 1u : 0u) != 0;
	}

	/// <summary>
	/// Maps -1 to 0 and returns every other value unchanged; e.g. 65 stays 65.
	/// </summary>
	internal unsafe static int doc(int _Meta)
	{
		int result = default(int);
		if (_Meta != -1)
		{
			return _Meta;
		}
		return result;
	}

	/// <summary>
	/// Compares the first 32 bits at each address as unsigned and returns the pointer to the larger
	/// one, or _Left on a tie.
	/// </summary>
	internal unsafe static sbyte** dod(sbyte** _Left, sbyte** _Right)
	{
		if (*(uint*)_Left >= *(uint*)_Right)
		{
			return _Left;
		}
		return _Right;
	}

	/// <summary>
	/// Keeps only the low 8 bits; e.g. 300 becomes 44.
	/// </summary>
	internal static sbyte doe(int _Meta)
	{
		return (sbyte)_Meta;
	}

	internal static bool dof(int _Left, int _Right)
	{
		return ((_Left == _Right) ? 1u : 0u) != 0;
	}

	/// <summary>
	/// Widens through byte so the result is 0 to 255; e.g. -1 gives 255, which keeps every
	/// character distinct from the -1 that doh returns.
	/// </summary>
	internal static int dog(sbyte _Ch)
	{
		return (byte)_Ch;
	}

	internal static int doh()
	{
		return -1;
	}

	/// <summary>
	/// Sums the longs at offsets 8 and 0.
	/// </summary>
	internal unsafe static long doi(std.qk* _Left)
	{
		return *(long*)((byte*)_Left + 8) + *(long*)_Left;
	}

	/// <summary>
	/// Compares those two sums, so pairs with different parts but equal sums count as equal; e.g.
	/// (10, 5) and (12, 3) give false.
	/// </summary>
	internal unsafe static bool doj(std.qk* _Left, std.qk* _Right)
	{
		return *(long*)((byte*)_Left + 8) + *(long*)_Left != *(long*)((byte*)_Right + 8) + *(long*)_Right;
	}

	internal static std.hi* dol(std.hi* _Val)
	{
		return _Val;
	}

	internal static bool dom(std.hi.sentry* _Left)
	{
		return *(byte*)((byte*)_Left + 4) != 0;
	}

	internal static std.pb* doq(std.pb* _Arg)
	{
		return _Arg;
	}

	internal unsafe static std.pb* dos(std.pb* _Left, std.pb* _Al)
	{
		return _Left;
	}

	internal unsafe static std._Fake_proxy_ptr_impl* dow(std._Fake_proxy_ptr_impl* _Left, std._Fake_allocator* _Al, std._Container_base0* _Right)
	{
		return _Left;
	}

	internal unsafe static uint doy(std.pb* _Al)
	{
		return uint.MaxValue;
	}

	internal static std.pb* doz(std.qn* _Left)
	{
		return (std.pb*)_Left;
	}

	internal static std.pb* dpa(std.ox* _Left)
	{
		return (std.pb*)_Left;
	}

	/// <summary>
	/// Returns the pointer to the larger value, or _Left on a tie.
	/// </summary>
	internal static uint* dpb(uint* _Left, uint* _Right)
	{
		if (*_Left >= *_Right)
		{
			return _Left;
		}
		return _Right;
	}

	internal static uint dpc(std.ox* _Left)
	{
		return 2147483647u;
	}

	/// <summary>
	/// Allocates one byte more than *_Capacity through dpz and then restores *_Capacity; e.g. a
	/// capacity of 15 requests 16 bytes and 15 remains stored.
	/// </summary>
	internal unsafe static sbyte* dpd(std.pb* _Al, uint* _Capacity)
	{
		*(int*)_Capacity = *(int*)_Capacity + 1;
		uint result = (uint)(*(int*)_Capacity);
		sbyte* buffer = dpz(_Al, result);
		*(int*)_Capacity = *(int*)_Capacity - 1;
		return buffer;
	}

	internal static sbyte** dpe(sbyte** _Val)
	{
		return _Val;
	}

	internal static sbyte** dpf(sbyte** _Arg)
	{
		return _Arg;
	}

	/// <summary>
	/// Copies only the first 32 bits of _Arg into _Obj.
	/// </summary>
	internal unsafe static void dpg(sbyte** _Obj, sbyte** _Arg)
	{
		*(int*)_Obj = *(int*)_Arg;
	}

	internal unsafe static void dph(std._Fake_proxy_ptr_impl* _Ptr)
	{
	}

	/// <summary>
	/// Counts the bytes before the first zero byte; e.g. "abc" followed by a zero gives 3. The
	/// input must contain a zero byte, since the scan has no limit.
	/// </summary>
	internal unsafe static uint dpi(sbyte* _First)
	{
		sbyte* ptr = _First;
		while (true)
		{
			if (*ptr == 0)
			{
				return (uint)(int)((byte*)ptr - (byte*)_First);
			}
			ptr++;
		}
	}

	internal unsafe static sbyte* dpw(sbyte* _Val)
	{
		return _Val;
	}

	internal unsafe static sbyte* dpx(sbyte* _Val)
	{
		return _Val;
	}

	internal static uint dpy(uint _Count)
	{
		return _Count;
	}

	/// <summary>
	/// Uses the same zero, small, and 4096-or-more split as djv, applied to byte counts.
	/// </summary>
	internal unsafe static sbyte* dpz(std.pb* _Al, uint _Count)
	{
		if (_Count == 0)
		{
			return null;
		}
		if (_Count >= 4096)
		{
			return (sbyte*)djt(_Count);
		}
		return (sbyte*)@new(_Count);
	}

	internal unsafe static sbyte* dqa(std.pb* _Al, uint* _Count)
	{
		return dpz(_Al, *_Count);
	}

	/// <summary>
	/// Returns the 32-bit value at offset 16, the field that dql resets to 0.
	/// </summary>
	internal unsafe static uint dqc(std.ox* _Left)
	{
		return (uint)(*(int*)((byte*)_Left + 16));
	}

	internal static sbyte* dqd(sbyte* _Ptr)
	{
		return _Ptr;
	}

	internal unsafe static sbyte* dqf(std.ox* _Left)
	{
		return dqe((std.pe*)_Left);
	}

	internal static std.pb* dqg(std.pb* _Ptr)
	{
		return _Ptr;
	}

	internal unsafe static void dqk(std.pe* _Left)
	{
	}

	/// <summary>
	/// Resets to an empty state: the value at 16 becomes 0, the value at 20 becomes 15, and the
	/// first byte becomes 0. Afterwards dqp reports false, because 15 is not above 15.
	/// </summary>
	internal unsafe static void dql(std.ox* _Left)
	{
		*(int*)((byte*)_Left + 16) = 0;
		*(int*)((byte*)_Left + 20) = 15;
		*(sbyte*)_Left = 0;
	}

	internal unsafe static void dqm(std.pe._Bxty* _Left)
	{
	}

	internal unsafe static void dqn(std.pe* _Left)
	{
	}

	internal static void dqo(std.qn* _Left)
	{
	}

	/// <summary>
	/// True only when the value at offset 20 exceeds 15; e.g. 15 gives false and 31 gives true.
	/// </summary>
	internal unsafe static bool dqp(std.pe* _Left)
	{
		return *(uint*)((byte*)_Left + 20) > 15u;
	}

	internal static std.pb* hrn(std.qn* _Left)
	{
		return (std.pb*)_Left;
	}

	internal static std.pb* hro(std.ox* _Left)
	{
		return (std.pb*)_Left;
	}

	internal unsafe static void dqs(sbyte** _Obj)
	{
	}

	internal unsafe static void dqt(std.pe._Bxty* _Left)
	{
	}

	internal unsafe static void dqu(sbyte* _Left, sbyte* _Right)
	{
		*_Left = *_Right;
	}

	internal unsafe static opencascade.dl* dra(AISX_Guid* _Left)
	{
		return dqy();
	}

	internal unsafe static void drc(AISX_Guid* _Left)
	{
		gsv((Standard_Transient*)_Left);
	}

	internal unsafe static opencascade.dl* drh(AISX_InstanceFilter* _Left)
	{
		return drf();
	}

	internal unsafe static void drm(SelectMgr_Filter* _Left)
	{
		gsv((Standard_Transient*)_Left);
	}

	internal static void* @new(uint _Size, void* _Where, ag.__clr_placement_new_t _Tag)
	{
		return _Where;
	}

	/// <summary>
	/// Runs gsa, then deletes 4 bytes only when bit 0 of _Flags is set.
	/// </summary>
	internal unsafe static void* drp(opencascade.mo* _Ptr, uint _Flags)
	{
		gsa(_Ptr);
		if ((_Flags & 1) != 0)
		{
			delete((void*)_Ptr, 4u);
		}
		return _Ptr;
	}

	internal static bool drr(AISX_Plane* _Left)
	{
		return false;
	}

	/// <summary>
	/// The unsigned cast accepts only modes 0 and 1; a negative mode such as -1 becomes 4294967295
	/// and is rejected.
	/// </summary>
	internal unsafe static bool drs(AISX_Plane* _Left, int theMode)
	{
		return (uint)theMode <= 1u;
	}

	internal static int drt(AISX_Plane* _Left)
	{
		return 7;
	}

	internal static AIS_KindOfInteractive dru(AISX_Plane* _Left)
	{
		return AIS_KindOfInteractive.AIS_KOI_Datum;
	}

	internal unsafe static opencascade.dl* drx(AISX_Plane* _Left)
	{
		return drv();
	}

	/// <summary>
	/// Sets the color on the base object through gfa, then on the drawer at offset 48 applies it to
	/// the aspects reached through gez, geu and gev for both faces, sets it again via ges, and
	/// switches shading to unlit. geh runs last, after every aspect change.
	/// </summary>
	internal unsafe static void dsb(AISX_Plane* _Left, Quantity_Color* theColor)
	{
		gfa((PrsMgr_PresentableObject*)_Left, theColor);
		opencascade.dq* drawer = (opencascade.dq*)((byte*)_Left + 48);
		gew(gev(geu(gez(drawer))), theColor, Aspect_TypeOfFacingModel.Aspect_TOFM_BOTH_SIDE);
		ges((Graphic3d_Aspects*)ger(geq(gev(geu(gez(drawer))))), theColor);
		gui((Graphic3d_Aspects*)ger(geq(gev(geu(gez(drawer))))), Graphic3d_TypeOfShadingModel.Graphic3d_TOSM_UNLIT);
		geh((PrsMgr_PresentableObject*)_Left);
	}

	/// <summary>
	/// Follows the same pattern for a double value: guh on the base object, gce on the drawer's
	/// aspects for both faces, then geh.
	/// </summary>
	internal unsafe static void dsc(AISX_Plane* _Left, double theValue)
	{
		guh((PrsMgr_PresentableObject*)_Left, theValue);
		gce(gev(geu(gez((opencascade.dq*)((byte*)_Left + 48)))), theValue, Aspect_TypeOfFacingModel.Aspect_TOFM_BOTH_SIDE);
		geh((PrsMgr_PresentableObject*)_Left);
	}

	/// <summary>
	/// Stores both sizes before gfc and gfb run, so both calls see the new values.
	/// </summary>
	internal unsafe static void dsd(AISX_Plane* _Left, double theSizeX, double theSizeY)
	{
		*(double*)((byte*)_Left + 384) = theSizeX;
		*(double*)((byte*)_Left + 392) = theSizeY;
		gfc((PrsMgr_PresentableObject*)_Left);
		gfb((SelectMgr_SelectableObject*)_Left, -1);
	}

	internal unsafe static void dsp(AIS_PointEx.SetMultisamplingElement* _Left, OpenGl_Context* theContext)
	{
	}

	internal static opencascade.dl* dss(AIS_PointEx* _Left)
	{
		return dsq();
	}

	internal unsafe static void dsv(AIS_PointEx.SetMultisamplingElement* _Left)
	{
		gvy((OpenGl_Element*)_Left);
	}

	/// <summary>
	/// Applies the color through the drawer at offset 304 and calls geh only when gvq reports
	/// false; otherwise nothing changes.
	/// </summary>
	internal unsafe static void dta(AIS_PointEx* _Left, Quantity_Color* theColor)
	{
		opencascade.dq* drawer = (opencascade.dq*)((byte*)_Left + 304);
		if (!gvq(drawer))
		{
			gvp(gut(gvn(gez(drawer))), theColor);
			geh((PrsMgr_PresentableObject*)_Left);
		}
	}

	internal static void* @new(uint _Size, void* _Where, bu.__clr_placement_new_t _Tag)
	{
		return _Where;
	}

	internal static void* @new(uint _Size, void* _Where, al.__clr_placement_new_t _Tag)
	{
		return _Where;
	}

	internal unsafe static void dte(std.exception_ptr* _Left)
	{
		__ExceptionPtrDestroy((void*)_Left);
	}

	/// <summary>
	/// Zeroes both 32-bit words of _Left before __ExceptionPtrCopy, so the copy starts from a
	/// cleared value.
	/// </summary>
	internal unsafe static std.exception_ptr* dtf(std.exception_ptr* _Left, std.exception_ptr* _Rhs)
	{
		*(int*)_Left = 0;
		*(int*)((byte*)_Left + 4) = 0;
		__ExceptionPtrCopy((void*)_Left, (void*)_Rhs);
		return _Left;
	}

	internal static void dtk(std._Container_base0* _Left, std._Container_base0* _Val)
	{
	}

	/// <summary>
	/// Clears the second word and copies only the first; dtm copies the first and leaves the second
	/// untouched.
	/// </summary>
	internal unsafe static std._Iterator_base12* dtl(std._Iterator_base12* _Left, std._Iterator_base12* _Right)
	{
		*(int*)((byte*)_Left + 4) = 0;
		*(int*)_Left = *(int*)_Right;
		return _Left;
	}

	internal unsafe static std._Iterator_base12* dtm(std._Iterator_base12* _Left, std._Iterator_base12* _Right)
	{
		*(int*)_Left = *(int*)_Right;
		return _Left;
	}

	internal static std.tn* dtv(std.tn* _Left, std.tn* _Right)
	{
		return _Left;
	}

	internal unsafe static std.tq* dtx(std.tq* _Left, std.tq* _Right)
	{
		*(int*)_Left = *(int*)_Right;
		*(int*)((byte*)_Left + 4) = *(int*)((byte*)_Right + 4);
		return _Left;
	}

	internal unsafe static void due(std.tr* _Left)
	{
		dxh((std.ug*)_Left);
	}

	internal unsafe static void duf(std.ts* _Left)
	{
		dwf((std.uq*)_Left);
	}

	internal unsafe static void dug(std.tt* _Left)
	{
		dvs((std.um*)_Left);
	}

	internal unsafe static void duh(std.tu* _Left)
	{
		dvp((std.ue*)_Left);
	}

	internal unsafe static void dui(std.tv* _Left)
	{
		dvi((std.uk*)_Left);
	}

	/// <summary>
	/// Sums the two-argument dun over each index below the count of 4-byte elements between the
	/// pointers at offsets 60 and 64; e.g. a count of 3 adds terms 0, 1 and 2. An empty range
	/// returns 0.0.
	/// </summary>
	internal unsafe static double dun(SolveImpl* _Left)
	{
		uint index = 0u;
		double total = 0.0;
		if (0u < (uint)(*(int*)((byte*)_Left + 60 + 4) - *(int*)((byte*)_Left + 60)) >> 2)
		{
			do
			{
				total = dun(_Left, (int)index) + total;
				index++;
			}
			while (index < (uint)(*(int*)((byte*)_Left + 60 + 4) - *(int*)((byte*)_Left + 60)) >> 2);
		}
		return total;
	}

	internal static std.tw* duo(std.tw* _Left)
	{
		*(int*)_Left = 0;
		return _Left;
	}

	internal static std.tx* dup(std.tx* _Left)
	{
		*(int*)_Left = 0;
		return _Left;
	}

	internal static std.ty* dur(std.ty* _Left)
	{
		*(int*)_Left = 0;
		return _Left;
	}

	internal static std.tz* dus(std.tz* _Left)
	{
		*(int*)_Left = 0;
		return _Left;
	}

	/// <summary>
	/// Counts 4-byte elements between the pointers at offsets 48 and 52. The subtraction binds
	/// before the shift, so e.g. 0x10C minus 0x100 gives 12, and then 3.
	/// </summary>
	internal unsafe static int duw(SolveImpl* _Left)
	{
		return *(int*)((byte*)_Left + 48 + 4) - *(int*)((byte*)_Left + 48) >> 2;
	}

	internal unsafe static std.tq* dux(std.tq* _Left, varLocation* _Val1, void** _Val2)
	{
		*(int*)_Left = *(int*)_Val1;
		*(int*)((byte*)_Left + 4) = *(int*)_Val2;
		return _Left;
	}

	internal unsafe static std.tq* duy(std.tq* _Left, std.tq* _Right)
	{
		*(int*)_Left = *(int*)_Right;
		*(int*)((byte*)_Left + 4) = *(int*)((byte*)_Right + 4);
		return _Left;
	}

	internal unsafe static std.tq* dva(std.tq* _Left, varLocation* _Val1, double** _Val2)
	{
		*(int*)_Left = *(int*)_Val1;
		*(int*)((byte*)_Left + 4) = *(int*)_Val2;
		return _Left;
	}

	internal static std.ui* dvc(std.ui* _Left)
	{
		*(int*)_Left = 0;
		return _Left;
	}

	/// <summary>
	/// True when the first 32-bit words differ, so it acts as not-equal; dvl works the same way.
	/// </summary>
	internal unsafe static bool dvd(std.uj* _Left, std.uj* _Right)
	{
		return (((byte)((*(int*)_Left == *(int*)_Right) ? 1u : 0u) == 0) ? 1u : 0u) != 0;
	}

	internal static std.uj* dve(std.uj* _Left)
	{
		*(int*)_Left = 0;
		return _Left;
	}

	/// <summary>
	/// Moves the stored position forward by 8 bytes, one element.
	/// </summary>
	internal unsafe static std.tw* dvf(std.tw* _Left)
	{
		*(int*)_Left = *(int*)_Left + 8;
		return _Left;
	}

	internal unsafe static std.tq* dvg(std.tw* _Left)
	{
		return *(std.tq**)_Left;
	}

	/// <summary>
	/// Erases the nodes through dyj, starting from the link at offset 4 of the head node. It then
	/// points all three head links back at the head and zeroes the count at offset 4, leaving an
	/// empty structure whose head still exists.
	/// </summary>
	internal unsafe static void dvh(std.uk* _Left)
	{
		std.we* head = *(std.we**)_Left;
		dyj((std.wc*)_Left, (std.wd*)_Left, *(std.we**)((byte*)head + 4));
		*(std.we**)((byte*)head + 4) = head;
		*(std.we**)head = head;
		*(std.we**)((byte*)head + 8) = head;
		*(int*)((byte*)_Left + 4) = 0;
	}

	internal unsafe static void dvi(std.uk* _Left)
	{
		dyk((std.wc*)_Left, (std.wd*)_Left);
	}

	/// <summary>
	/// Zeroes the first two words before egb runs; dvq and dvu follow the same order with egg and
	/// egk.
	/// </summary>
	internal unsafe static std.tv* dvk(std.tv* _Left)
	{
		*(int*)_Left = 0;
		*(int*)((byte*)_Left + 4) = 0;
		egb((std.uk*)_Left);
		return _Left;
	}

	internal unsafe static bool dvl(std.ul* _Left, std.ul* _Right)
	{
		return (((byte)((*(int*)_Left == *(int*)_Right) ? 1u : 0u) == 0) ? 1u : 0u) != 0;
	}

	/// <summary>
	/// Stores dym's result for the key into _Result and returns _Result.
	/// </summary>
	internal unsafe static std.ul* dvm(std.ue* _Left, std.ul* _Result, double** _Keyval)
	{
		*(void**)_Result = dym(_Left, _Keyval);
		return _Result;
	}

	/// <summary>
	/// Repeats the erase-and-reset sequence of dvh, with dyn doing the erasing.
	/// </summary>
	internal unsafe static void dvn(std.ue* _Left)
	{
		std.vn* head = *(std.vn**)_Left;
		dyn((std.vo*)_Left, (std.wg*)_Left, *(std.vn**)((byte*)head + 4));
		*(std.vn**)((byte*)head + 4) = head;
		*(std.vn**)head = head;
		*(std.vn**)((byte*)head + 8) = head;
		*(int*)((byte*)_Left + 4) = 0;
	}

	internal unsafe static std.ul* dvo(std.ue* _Left, std.ul* _Result)
	{
		*(int*)_Result = *(int*)_Left;
		return _Result;
	}

	internal unsafe static void dvp(std.ue* _Left)
	{
		dyo((std.vo*)_Left, (std.wg*)_Left);
	}

	internal unsafe static std.tu* dvq(std.tu* _Left)
	{
		*(int*)_Left = 0;
		*(int*)((byte*)_Left + 4) = 0;
		egg((std.ue*)_Left);
		return _Left;
	}

	/// <summary>
	/// Walks nodes from the head's link at offset 4 until it reaches one whose byte 13 is nonzero.
	/// For each node, dyp runs on the link at offset 8, and the next node is read from offset 0
	/// before ecs is called on the current one, so the walk never reads a node after handing it to
	/// ecs. The head links and count are then reset as in dvh.
	/// </summary>
	internal unsafe static void dvr(std.um* _Left)
	{
		std.wj* head = *(std.wj**)_Left;
		std.wj* node = *(std.wj**)((byte*)head + 4);
		while (*(sbyte*)((byte*)node + 13) == 0)
		{
			dyp((std.wh*)_Left, (std.wi*)_Left, *(std.wj**)((byte*)node + 8));
			std.wj* erased = node;
			node = *(std.wj**)node;
			ecs((std.wi*)_Left, erased);
		}
		*(std.wj**)((byte*)head + 4) = head;
		*(std.wj**)head = head;
		*(std.wj**)((byte*)head + 8) = head;
		*(int*)((byte*)_Left + 4) = 0;
	}

	internal unsafe static void dvs(std.um* _Left)
	{
		dyq((std.wh*)_Left, (std.wi*)_Left);
	}

	internal unsafe static std.tt* dvu(std.tt* _Left)
	{
		*(int*)_Left = 0;
		*(int*)((byte*)_Left + 4) = 0;
		egk((std.um*)_Left);
		return _Left;
	}

	/// <summary>
	/// Returns the address of element _Pos in a 4-byte array whose base is stored at _Left, with no
	/// bounds check; e.g. base 0x2000 and _Pos 3 give 0x200C.
	/// </summary>
	internal unsafe static uint* dvv(std.un* _Left, uint _Pos)
	{
		return (uint*)(_Pos * 4u + *(uint*)_Left);
	}

	/// <summary>
	/// Gives the element count: the end pointer at offset 4 minus the base, divided by 4.
	/// </summary>
	internal unsafe static uint dvw(std.un* _Left)
	{
		return (uint)(*(int*)((byte*)_Left + 4) - *(int*)_Left >> 2);
	}

	internal unsafe static void dvx(std.un* _Left, uint* _Val)
	{
		dyu(_Left, _Val);
	}

	internal unsafe static std.uo* dvy(std.uo* _Left)
	{
		*(int*)_Left = 0;
		return _Left;
	}

	internal unsafe static std.ty* dvz(std.ty* _Left)
	{
		egn((std.uo*)_Left);
		return _Left;
	}

	/// <summary>
	/// Returns the address 16 bytes past the pointer stored at _Left.
	/// </summary>
	internal unsafe static std.up* dwa(std.ty* _Left)
	{
		return (std.up*)(*(byte**)_Left + 16);
	}
}
