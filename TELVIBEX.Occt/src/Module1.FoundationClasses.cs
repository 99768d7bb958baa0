/*
 * Gathers small native-layout helpers: memory allocation and release, teardown routines driven by
 * deletion flags, forwarding of messages to a messenger at a fixed gravity, and field access at
 * fixed byte offsets into native objects. Allocation has two paths. Requests under 4096 bytes go
 * straight to @new, and larger ones go through AllocateAligned, which over-allocates and rounds
 * the address up to a 32-byte boundary. Most Delete methods follow one pattern: run the type's
 * teardown call, then free the block only if bit 0 of deleteFlags is set. The 2D geometry helpers
 * edit doubles in place; SetTrsfIdentity and TransformXY depend on a shared layout with the scale
 * at offset 0, the matrix at offset 16 and the translation at offset 48.
 */
using System;

internal partial class Module1
{
	/// <summary>
	/// Does nothing, so copying leaves both container bases unchanged.
	/// </summary>
	internal static unsafe void CopyContainerBase(std._Container_base0* self, std._Container_base0* other)
	{
	}

	/// <summary>
	/// Also a no-op; neither anchor is read or written.
	/// </summary>
	internal static unsafe void CopyAnchor(std.NativeBlock24* self, std.NativeBlock24* _Right)
	{
	}

	/// <summary>
	/// The size is ignored and the given address is returned unchanged, so the caller must supply
	/// storage that is already big enough.
	/// </summary>
	internal static unsafe void* PlaceAt(uint _Size, void* _Where)
	{
		return _Where;
	}

	internal static unsafe sbyte** ReturnPointerRef(sbyte** _Val)
	{
		return _Val;
	}

	internal static unsafe sbyte** ReturnPointerArg(sbyte** _Arg)
	{
		return _Arg;
	}

	/// <summary>
	/// Copies the pointer stored at source into the slot at _Obj; the characters it points to are
	/// not copied.
	/// </summary>
	internal static unsafe void AssignPointerInt(sbyte** _Obj, sbyte** source)
	{
		*_Obj = *source;
	}

	internal static unsafe void ReleaseNodeHead(std.anx* self)
	{
	}

	/// <summary>
	/// Maps each input bit to an output bit independently. A clear bit 1 gives 4, a clear bit 2
	/// gives 2, a set bit 8 passes through as 8, and a set bit 4 becomes 0x10. For example, _Mode 0
	/// gives 6, _Mode 1 gives 2, _Mode 3 gives 0, and _Mode 12 gives 6|8|0x10 = 30.
	/// </summary>
	internal static int BuildOpenMode(int _Mode)
	{
		int result = 0;
		if ((_Mode & 1) == 0)
		{
			result = 4;
		}
		if ((_Mode & 2) == 0)
		{
			result |= 2;
		}
		if ((_Mode & 8) != 0)
		{
			result |= 8;
		}
		if ((_Mode & 4) != 0)
		{
			result |= 0x10;
		}
		return result;
	}

	internal static unsafe std.mb* ReturnAllocator(std.mb* self)
	{
		return self;
	}

	internal static unsafe std.ane* ReturnStreamRef(std.ane* _Val)
	{
		return _Val;
	}

	internal static unsafe void* AllocateAligned(uint _Bytes)
	{
		if ((uint)(_Bytes + 35) <= _Bytes)
		{
			mab();
		}
		uint raw = (uint)@new((uint)(_Bytes + 35));
		if (raw == 0)
		{
			_invoke_watson(null, null, null, 0u, 0u);
		}
		// Adds 35 and clears the low five bits, which gives an address at least 4 bytes past raw.
		// For example, raw 0x1004 gives (0x1027 & ~31) = 0x1020, and the raw pointer is stored at
		// 0x101C.
		void* result = (void*)((raw + 35) & 0xFFFFFFE0u);
		*(int*)((sbyte*)result - 4) = (int)raw;
		return result;
	}

	internal static unsafe void* AllocateRaw(uint _Bytes)
	{
		return @new(_Bytes);
	}

	/// <summary>
	/// A zero-byte request returns null without allocating. From 4096 bytes up, the aligned path is
	/// used, so those blocks carry the raw-pointer header just below the returned address.
	/// </summary>
	internal static unsafe void* AllocateOrNull(uint _Bytes)
	{
		if (_Bytes == 0)
		{
			return null;
		}
		if (_Bytes >= 4096)
		{
			return AllocateAligned(_Bytes);
		}
		return @new(_Bytes);
	}

	internal static uint NormalizeCount(uint _Count)
	{
		return _Count;
	}

	internal static unsafe sbyte* AllocateArray(std.mb* allocator, uint _Count)
	{
		void* result = ((_Count == 0) ? ((void*)0) : ((_Count < 4096) ? @new(_Count) : AllocateAligned(_Count)));
		return (sbyte*)result;
	}

	/// <summary>
	/// Reads the count through the pointer as a signed int and reinterprets it as unsigned, so a
	/// stored -1 becomes 0xFFFFFFFF and takes the aligned path.
	/// </summary>
	internal static unsafe sbyte* AllocateArrayFromRef(std.mb* _Al, uint* _Count)
	{
		return AllocateArray(_Al, (uint)(*(int*)_Count));
	}

	internal static bool CharsEqual(sbyte _Left, sbyte _Right)
	{
		return _Left == _Right;
	}

	/// <summary>
	/// Turns the end-of-stream value -1 into 0 and passes every other value through unchanged.
	/// </summary>
	internal static int ToZeroIfEof(int _Meta)
	{
		int result;
		if (_Meta != -1)
		{
			result = _Meta;
		}
		else
		{
			result = 0;
		}
		return result;
	}

	/// <summary>
	/// Steps the current pointer back one place, provided it is non-null and lies past the position
	/// ajeo reports. The step happens when _Meta is -1, when _Meta matches the preceding character,
	/// or when bit 2 of the int at offset 60 is clear. In that last case a different character
	/// overwrites the previous slot. Success returns _Meta, or 0 for -1; every other path returns
	/// -1.
	/// </summary>
	internal static unsafe int PutBackChar(std.ane* self, int _Meta)
	{
		sbyte* current = ajei((std.ang*)self);
		if (current != null && (ulong)current > (ulong)ajeo((std.ang*)self))
		{
			if (-1 == _Meta || (sbyte)_Meta == *(current - 1) || (*(int*)((sbyte*)self + 60u) & 2) == 0)
			{
				ajeh((std.ang*)self, -1);
				if (-1 != _Meta)
				{
					*ajei((std.ang*)self) = (sbyte)_Meta;
				}
				int result;
				if (_Meta != -1)
				{
					result = _Meta;
				}
				else
				{
					result = 0;
				}
				return result;
			}
		}
		return -1;
	}

	/// <summary>
	/// Compares the 32-bit values the two pointers refer to as unsigned numbers and returns the
	/// pointer to the larger one; on a tie _Left is returned.
	/// </summary>
	internal static unsafe sbyte** MaxPointer(sbyte** _Left, sbyte** _Right)
	{
		return ((uint)(*(int*)_Left) < (uint)(*(int*)_Right)) ? _Right : _Left;
	}

	internal static sbyte ToSbyte(int _Meta)
	{
		return (sbyte)_Meta;
	}

	internal static bool IntsEqual(int _Left, int _Right)
	{
		return _Left == _Right;
	}

	/// <summary>
	/// Casting through byte yields 0..255 with no sign extension, so a char of -1 gives 255 rather
	/// than -1.
	/// </summary>
	internal static int ToUnsignedInt(sbyte _Ch)
	{
		return (byte)_Ch;
	}

	internal static int EofValue()
	{
		return -1;
	}

	/// <summary>
	/// Adds the two 64-bit values at offsets 0 and 8; overflow wraps silently.
	/// </summary>
	internal static unsafe long SumOfRange(std.aoh* self)
	{
		return *(long*)((sbyte*)self + 8u) + *(long*)self;
	}

	internal static unsafe sbyte* ReturnCharPtr(sbyte* _Val)
	{
		return _Val;
	}

	internal static unsafe sbyte* ReturnCharBuffer(sbyte* _Val)
	{
		return _Val;
	}

	internal static unsafe void FreeBlock(void* theAddress)
	{
		aiop(theAddress);
	}

	/// <summary>
	/// Always runs ajer first. Memory is released only when bit 0 of deleteFlags is set: aiop is
	/// used when bit 4 is clear, and delete with 8 bytes when it is set. The returned pointer
	/// equals self even after the block has been freed.
	/// </summary>
	internal static unsafe void* DestroyExtendedString(TCollection_ExtendedString* self, uint deleteFlags)
	{
		ajer(self);
		if ((deleteFlags & 1) != 0)
		{
			if ((deleteFlags & 4) == 0)
			{
				aiop(self);
			}
			else
			{
				delete(self, 8u);
			}
		}
		return self;
	}

	/// <summary>
	/// Follows the same flag logic as DestroyExtendedString, but the teardown call is aiot.
	/// </summary>
	internal static unsafe void* DestroyAsciiString(TCollection_AsciiString* self, uint deleteFlags)
	{
		aiot(self);
		if ((deleteFlags & 1) != 0)
		{
			if ((deleteFlags & 4) == 0)
			{
				aiop(self);
			}
			else
			{
				delete(self, 8u);
			}
		}
		return self;
	}

	internal static unsafe void ReleaseBlock(void* theAddress)
	{
		aiop(theAddress);
	}

	/// <summary>
	/// Returns the negation of mbi for the range.
	/// </summary>
	internal static unsafe bool IsProgressActive(Message_ProgressRange* self)
	{
		return !mbi(self);
	}

	internal static unsafe TCollection_AsciiString* ReturnAsciiString(TCollection_AsciiString* _Arg)
	{
		return _Arg;
	}

	internal static unsafe TCollection_AsciiString* AssignAsciiString(TCollection_AsciiString* self, TCollection_AsciiString* theOther)
	{
		ajev(self, theOther);
		return self;
	}

	internal static unsafe void ReleaseMemory(void* theAddress)
	{
		aiop(theAddress);
	}

	internal static unsafe void* AllocateMemory(uint theSize)
	{
		return aipf(theSize);
	}

	/// <summary>
	/// Each of these five wrappers reads the messenger address from the 32-bit value ajex points to
	/// and forwards the message with a fixed gravity. The gravities are Trace, Info, Warning, Alarm
	/// and Fail, in the order the wrappers appear here.
	/// </summary>
	internal static unsafe void SendTrace(TCollection_AsciiString* theMessage)
	{
		ajfk((Message_Messenger*)(*(int*)ajex()), theMessage, Message_Gravity.Message_Trace);
	}

	internal static unsafe void SendDebug(TCollection_AsciiString* theMessage)
	{
		ajfk((Message_Messenger*)(*(int*)ajex()), theMessage, Message_Gravity.Message_Info);
	}

	internal static unsafe void SendInfo(TCollection_AsciiString* theMessage)
	{
		ajfk((Message_Messenger*)(*(int*)ajex()), theMessage, Message_Gravity.Message_Warning);
	}

	internal static unsafe void SendWarning(TCollection_AsciiString* theMessage)
	{
		ajfk((Message_Messenger*)(*(int*)ajex()), theMessage, Message_Gravity.Message_Alarm);
	}

	internal static unsafe void SendFail(TCollection_AsciiString* theMessage)
	{
		ajfk((Message_Messenger*)(*(int*)ajex()), theMessage, Message_Gravity.Message_Fail);
	}

	internal static unsafe Message_Messenger* GetMessenger(opencascade.ana* self)
	{
		return (Message_Messenger*)(*(int*)self);
	}

	/// <summary>
	/// The same path as the fixed-gravity wrappers, except the caller picks the gravity.
	/// </summary>
	internal static unsafe void SendMessage(TCollection_AsciiString* theMessage, Message_Gravity theGravity)
	{
		ajfk((Message_Messenger*)(*(int*)ajex()), theMessage, theGravity);
	}

	internal static unsafe void* AllocateBuffer(uint theSize)
	{
		return aipf(theSize);
	}

	internal static unsafe void ReleaseHandle(opencascade.NativeIntHandle* self)
	{
		mby(self);
	}

	/// <summary>
	/// The limit is stored as a raw int at offset 112 and read back by GetReportLimit; no range is
	/// enforced, so negative values are kept as given.
	/// </summary>
	internal static unsafe void SetReportLimit(Message_Report* self, int theLimit)
	{
		*(int*)((sbyte*)self + 112u) = theLimit;
	}

	internal static unsafe int GetReportLimit(Message_Report* self)
	{
		return *(int*)((sbyte*)self + 112u);
	}

	internal static unsafe void ReleaseMessenger(opencascade.ana* self)
	{
		mcf(self);
	}

	internal static unsafe void ReleaseBxty(std.anx._Bxty* self)
	{
	}

	internal static unsafe void ReleaseNode(std.anx* self)
	{
	}

	internal static unsafe void ReleaseAnm(std.anm* self)
	{
	}

	internal static unsafe void ReleaseContainerBase(std._Container_base0* self)
	{
	}

	internal static unsafe std.mb* AsBaseFromAnm(std.anm* self)
	{
		return (std.mb*)self;
	}

	internal static unsafe std.mb* AsBaseFromAnc(std.NativeBlock24* self)
	{
		return (std.mb*)self;
	}

	internal static unsafe void ReleasePointerRef(sbyte** _Obj)
	{
	}

	internal static unsafe void ReleaseBxtyNode(std.anx._Bxty* self)
	{
	}

	internal static unsafe void CopyChar(sbyte* _Left, sbyte* _Right)
	{
		*_Left = *_Right;
	}

	/// <summary>
	/// The size field at offset 20 decides the result: values above 15 give true. For example, 15
	/// gives false and 16 gives true.
	/// </summary>
	internal static unsafe bool IsLongString(std.anx* self)
	{
		return (uint)(*(int*)((sbyte*)self + 20u)) > 15u;
	}

	internal static unsafe sbyte* ReturnPointer(sbyte* _Ptr)
	{
		return _Ptr;
	}

	internal static unsafe sbyte* GetAnchorData(std.NativeBlock24* self)
	{
		return auji((std.anx*)self);
	}

	/// <summary>
	/// Same gravity mapping as SendTrace through SendFail, but the messenger is passed in directly.
	/// </summary>
	internal static unsafe void SendTraceTo(Message_Messenger* self, TCollection_AsciiString* theMessage)
	{
		ajfk(self, theMessage, Message_Gravity.Message_Trace);
	}

	internal static unsafe void SendDebugTo(Message_Messenger* self, TCollection_AsciiString* theMessage)
	{
		ajfk(self, theMessage, Message_Gravity.Message_Info);
	}

	internal static unsafe void SendInfoTo(Message_Messenger* self, TCollection_AsciiString* theMessage)
	{
		ajfk(self, theMessage, Message_Gravity.Message_Warning);
	}

	internal static unsafe void SendWarningTo(Message_Messenger* self, TCollection_AsciiString* theMessage)
	{
		ajfk(self, theMessage, Message_Gravity.Message_Alarm);
	}

	internal static unsafe void SendFailTo(Message_Messenger* self, TCollection_AsciiString* theMessage)
	{
		ajfk(self, theMessage, Message_Gravity.Message_Fail);
	}

	internal static unsafe void ReleaseAnb(opencascade.anb* self)
	{
		mde(self);
	}

	internal static unsafe void ReleaseAlc(opencascade.alc* self)
	{
		mdg(self);
	}

	/// <summary>
	/// Stores the gravity as its integer value at offset 8; GetPrinterTraceLevel casts that int
	/// back.
	/// </summary>
	internal static unsafe void SetPrinterTraceLevel(Message_Printer* self, Message_Gravity theTraceLevel)
	{
		*(int*)((sbyte*)self + 8u) = (int)theTraceLevel;
	}

	internal static unsafe Message_Gravity GetPrinterTraceLevel(Message_Printer* self)
	{
		return (Message_Gravity)(*(int*)((sbyte*)self + 8u));
	}

	internal static unsafe void ReleaseAni(opencascade.ani* self)
	{
		mdk(self);
	}

	/// <summary>
	/// Unlike most Delete methods here, there is no bit-4 branch: when bit 0 is set the block is
	/// always freed with delete and a size of 4.
	/// </summary>
	internal static unsafe void* DeleteAni(opencascade.ani* self, uint deleteFlags)
	{
		mdk(self);
		if ((deleteFlags & 1) != 0)
		{
			delete(self, 4u);
		}
		return self;
	}

	/// <summary>
	/// Advances the counter at offset 4 by one. IsAueEmpty compares this counter with the one at
	/// offset 12.
	/// </summary>
	internal static unsafe void IncrementCount(NativeAttributeArrayIterator* self)
	{
		*(int*)((sbyte*)self + 4u) = *(int*)((sbyte*)self + 4u) + 1;
	}

	/// <summary>
	/// Returns true while either pair differs, the ints at offsets 8 and 16 or those at 4 and 12,
	/// and false only when both pairs match.
	/// </summary>
	internal static unsafe bool IsAueEmpty(NativeAttributeArrayIterator* self)
	{
		return *(int*)((sbyte*)self + 8u) != *(int*)((sbyte*)self + 16u) || *(int*)((sbyte*)self + 4u) != *(int*)((sbyte*)self + 12u);
	}

	internal static unsafe void IncrementAvp(NativeTrackedPoseArray2* self)
	{
		*(int*)((sbyte*)self + 4u) = *(int*)((sbyte*)self + 4u) + 1;
	}

	/// <summary>
	/// The same two-pair comparison as IsAueEmpty, applied to the same offsets of this type.
	/// </summary>
	internal static unsafe bool IsAvpEmpty(NativeTrackedPoseArray2* self)
	{
		return *(int*)((sbyte*)self + 8u) != *(int*)((sbyte*)self + 16u) || *(int*)((sbyte*)self + 4u) != *(int*)((sbyte*)self + 12u);
	}

	internal static unsafe void* DeleteSkydome(Aspect_SkydomeBackground* self, uint deleteFlags)
	{
		ajfq(self);
		if ((deleteFlags & 1) != 0)
		{
			if ((deleteFlags & 4) == 0)
			{
				aiop(self);
			}
			else
			{
				delete(self, 40u);
			}
		}
		return self;
	}

	/// <summary>
	/// The teardown here is kee on the list handle embedded at offset 16; freeing then follows the
	/// usual bit-0 and bit-4 rule, with a size of 36.
	/// </summary>
	internal static unsafe void* DeleteGenId(Aspect_GenId* self, uint deleteFlags)
	{
		kee((NativeIntegerListHandle*)((sbyte*)self + 16u));
		if ((deleteFlags & 1) != 0)
		{
			if ((deleteFlags & 4) == 0)
			{
				aiop(self);
			}
			else
			{
				delete(self, 36u);
			}
		}
		return self;
	}

	internal static unsafe void* DeleteItemLocation(TopLoc_ItemLocation* self, uint deleteFlags)
	{
		mgl((opencascade.NativeObject*)self);
		if ((deleteFlags & 1) != 0)
		{
			if ((deleteFlags & 4) == 0)
			{
				aiop(self);
			}
			else
			{
				delete(self, 120u);
			}
		}
		return self;
	}

	/// <summary>
	/// Only bit 0 is checked, and the release is always delete with 40 bytes.
	/// </summary>
	internal static unsafe void* DeleteToleranceMap(SelectMgr_ToleranceMap* self, uint deleteFlags)
	{
		ajfp(self);
		if ((deleteFlags & 1) != 0)
		{
			delete(self, 40u);
		}
		return self;
	}

	internal static unsafe void* DeleteSortCriterion(SelectMgr_SortCriterion* self, uint deleteFlags)
	{
		mho((opencascade.axp*)self);
		if ((deleteFlags & 1) != 0)
		{
			if ((deleteFlags & 4) == 0)
			{
				aiop(self);
			}
			else
			{
				delete(self, 96u);
			}
		}
		return self;
	}

	internal static unsafe void* DeleteViewClipRange(SelectMgr_ViewClipRange* self, uint deleteFlags)
	{
		mgf((std.aws*)self);
		if ((deleteFlags & 1) != 0)
		{
			delete(self, 32u);
		}
		return self;
	}

	/// <summary>
	/// Only the embedded string at offset 156 is torn down before the optional free of 236 bytes;
	/// ClearMaterialName does the same teardown without freeing.
	/// </summary>
	internal static unsafe void* DeleteMaterialAspect(Graphic3d_MaterialAspect* self, uint deleteFlags)
	{
		aiot((TCollection_AsciiString*)((sbyte*)self + 156u));
		if ((deleteFlags & 1) != 0)
		{
			if ((deleteFlags & 4) == 0)
			{
				aiop(self);
			}
			else
			{
				delete(self, 236u);
			}
		}
		return self;
	}

	internal static unsafe void ReleaseGenId(Aspect_GenId* self)
	{
		kee((NativeIntegerListHandle*)((sbyte*)self + 16u));
	}

	/// <summary>
	/// Returns true while the int at offset 12 is non-zero.
	/// </summary>
	internal static unsafe bool HasMore(avg.Iterator* self)
	{
		return *(int*)((sbyte*)self + 12u) != 0;
	}

	internal static unsafe awb* IncrementAwb(awb* self)
	{
		*(int*)self = *(int*)self + 1;
		return self;
	}

	internal static unsafe bool AwbNotEqual(awb* self, awb* theOther)
	{
		// Two values are equal only when both the ints at offset 4 and at offset 0 match; AwbEqual
		// and the Awc variants are the exact negation or copy of this test.
		return *(int*)((sbyte*)self + 4u) != *(int*)((sbyte*)theOther + 4u) || *(int*)self != *(int*)theOther;
	}

	internal static unsafe awc* IncrementAwc(awc* self)
	{
		*(int*)self = *(int*)self + 1;
		return self;
	}

	internal static unsafe bool AwcNotEqual(awc* self, awc* theOther)
	{
		return *(int*)((sbyte*)self + 4u) != *(int*)((sbyte*)theOther + 4u) || *(int*)self != *(int*)theOther;
	}

	internal static unsafe bool AwbEqual(awb* self, awb* theOther)
	{
		return *(int*)((sbyte*)self + 4u) == *(int*)((sbyte*)theOther + 4u) && *(int*)self == *(int*)theOther;
	}

	internal static unsafe bool AwcEqual(awc* self, awc* theOther)
	{
		return *(int*)((sbyte*)self + 4u) == *(int*)((sbyte*)theOther + 4u) && *(int*)self == *(int*)theOther;
	}

	internal static unsafe void ReleaseAwh(opencascade.awh* self)
	{
		mfc(self);
	}

	internal static unsafe void FreeRaw(void* theAddress)
	{
		aiop(theAddress);
	}

	internal static unsafe void FreeChunk(void* theAddress)
	{
		aiop(theAddress);
	}

	internal static unsafe void ReleaseAwjPoint(awj* self, DoubleVector3* thePnt)
	{
	}

	internal static unsafe void ReleaseAwi(awi* self)
	{
	}

	/// <summary>
	/// The count is ignored, and the whole block is handed to aiop at once.
	/// </summary>
	internal static unsafe void DeleteAwjPoint(awj* self, DoubleVector3* thePnt, uint count)
	{
		aiop(thePnt);
	}

	internal static unsafe void FreeSlot(void* theAddress)
	{
		aiop(theAddress);
	}

	internal static unsafe void FreeBuffer(void* theAddress)
	{
		aiop(theAddress);
	}

	/// <summary>
	/// Tears down only the element passed in, by treating it as an extended string; the owner
	/// argument is not used.
	/// </summary>
	internal static unsafe void ReleaseAxisAspect(AxisAspectOwner* self, Graphic3d_GraduatedTrihedron.AxisAspect* thePnt)
	{
		ajer((TCollection_ExtendedString*)thePnt);
	}

	/// <summary>
	/// Reads the element count from offset 8 and the array base address from the int at offset 12,
	/// then calls ajer on each element in turn, stepping 52 bytes each time. For example, a count
	/// of 3 visits offsets 0, 52 and 104. A count of 0 skips the loop entirely.
	/// </summary>
	internal static unsafe void ReleaseAxisArray(awl* self)
	{
		uint index = 0u;
		if (0u < (uint)(*(int*)((sbyte*)self + 8u)))
		{
			awl* items = (awl*)((sbyte*)self + 12u);
			int offset = 0;
			Graphic3d_GraduatedTrihedron.AxisAspect* aspect;
			do
			{
				aspect = (Graphic3d_GraduatedTrihedron.AxisAspect*)(*(int*)items + offset);
				ajer((TCollection_ExtendedString*)aspect);
				index++;
				offset += 52;
			}
			while (index < (uint)(*(int*)((sbyte*)self + 8u)));
		}
	}

	internal static unsafe void DeleteAxisAspect(AxisAspectOwner* self, Graphic3d_GraduatedTrihedron.AxisAspect* thePnt, uint count)
	{
		aiop(thePnt);
	}

	internal static unsafe void ReleaseAwn(opencascade.awn* self)
	{
		mfs(self);
	}

	internal static unsafe void ReleaseAwo(opencascade.awo* self)
	{
		mfu(self);
	}

	internal static unsafe void ReleaseAwp(opencascade.awp* self)
	{
		mfw(self);
	}

	internal static unsafe void FreeTrace(void* theAddress)
	{
		aiop(theAddress);
	}

	internal static unsafe void ClearMaterialName(Graphic3d_MaterialAspect* self)
	{
		aiot((TCollection_AsciiString*)((sbyte*)self + 156u));
	}

	internal static unsafe std.awr* AsBaseAwq(std.awq* self)
	{
		return (std.awr*)self;
	}

	internal static unsafe std.awr* AsBaseAws(std.aws* self)
	{
		return (std.awr*)self;
	}

	/// <summary>
	/// Performs no per-element teardown; the range and allocator are left untouched.
	/// DestroyUintRange and DestroyDoubleRange behave the same way.
	/// </summary>
	internal static unsafe void DestroyBndRange(Bnd_Range* _First, Bnd_Range* _Last, std.awr* _Al)
	{
	}

	internal static unsafe void ReleaseAws(std.aws* self)
	{
		mgf(self);
	}

	internal static unsafe void ReleaseViewClipRange(SelectMgr_ViewClipRange* self)
	{
		mgf((std.aws*)self);
	}

	internal static unsafe void FreeArena(void* theAddress)
	{
		aiop(theAddress);
	}

	internal static unsafe void FreeCell(void* theAddress)
	{
		aiop(theAddress);
	}

	internal static unsafe void ReleaseSu(opencascade.NativeObject* self)
	{
		mgl(self);
	}

	internal static unsafe void ReleaseItemLocation(TopLoc_ItemLocation* self)
	{
		mgl((opencascade.NativeObject*)self);
	}

	internal static unsafe void FreeTable(void* theAddress)
	{
		aiop(theAddress);
	}

	internal static unsafe void FreeRecord(void* theAddress)
	{
		aiop(theAddress);
	}

	internal static unsafe void FreeSegment(void* theAddress)
	{
		aiop(theAddress);
	}

	internal static unsafe void FreeStorage(void* theAddress)
	{
		aiop(theAddress);
	}

	internal static unsafe void ClearAxisName(Graphic3d_GraduatedTrihedron.AxisAspect* self)
	{
		ajer((TCollection_ExtendedString*)self);
	}

	/// <summary>
	/// Only bit 0 is tested; when it is set, the element is freed with its 52-byte size, which
	/// matches the stride used in ReleaseAxisArray.
	/// </summary>
	internal static unsafe void* DeleteAxisName(Graphic3d_GraduatedTrihedron.AxisAspect* self, uint deleteFlags)
	{
		ajer((TCollection_ExtendedString*)self);
		if ((deleteFlags & 1) != 0)
		{
			delete(self, 52u);
		}
		return self;
	}

	internal static unsafe std.axg* AsBaseAxf(std.axf* self)
	{
		return (std.axg*)self;
	}

	internal static unsafe std.axg* AsBaseAxh(std.axh* self)
	{
		return (std.axg*)self;
	}

	internal static unsafe void DestroyUintRange(uint* _First, uint* _Last, std.axg* _Al)
	{
	}

	internal static unsafe void ReleaseAxh(std.axh* self)
	{
		mhd(self);
	}

	internal static unsafe std.axk* AsBaseAxj(std.axj* self)
	{
		return (std.axk*)self;
	}

	internal static unsafe std.axk* AsBaseAxl(std.axl* self)
	{
		return (std.axk*)self;
	}

	internal static unsafe void DestroyDoubleRange(double* _First, double* _Last, std.axk* _Al)
	{
	}

	internal static unsafe void ReleaseAxl(std.axl* self)
	{
		mhj(self);
	}

	internal static unsafe void FreeSpan(void* theAddress)
	{
		aiop(theAddress);
	}

	internal static unsafe void* DeleteFrameStats(Graphic3d_FrameStatsData* self, uint deleteFlags)
	{
		mhl(self);
		if ((deleteFlags & 1) != 0)
		{
			if ((deleteFlags & 4) == 0)
			{
				aiop(self);
			}
			else
			{
				delete(self, 80u);
			}
		}
		return self;
	}

	internal static unsafe void ReleaseAxp(opencascade.axp* self)
	{
		mho(self);
	}

	internal static unsafe void ReleaseSortCriterion(SelectMgr_SortCriterion* self)
	{
		mho((opencascade.axp*)self);
	}

	internal static unsafe void FreeSlab(void* theAddress)
	{
		aiop(theAddress);
	}

	internal static unsafe void FreeChunkList(void* theAddress)
	{
		aiop(theAddress);
	}

	internal static unsafe void FreeNodeA(void* theAddress)
	{
		aiop(theAddress);
	}

	internal static unsafe void FreeNodeB(void* theAddress)
	{
		aiop(theAddress);
	}

	internal static unsafe void FreeNodeC(void* theAddress)
	{
		aiop(theAddress);
	}

	internal static unsafe void FreeNodeD(void* theAddress)
	{
		aiop(theAddress);
	}

	internal static unsafe void FreeNodeE(void* theAddress)
	{
		aiop(theAddress);
	}

	internal static unsafe void FreeNodeF(void* theAddress)
	{
		aiop(theAddress);
	}

	internal static unsafe void FreeNodeG(void* theAddress)
	{
		aiop(theAddress);
	}

	internal static unsafe void FreeNodeH(void* theAddress)
	{
		aiop(theAddress);
	}

	/// <summary>
	/// Returns the int at offset 8 as a shape enum; no range check is made.
	/// </summary>
	internal static unsafe TopAbs_ShapeEnum GetFilterShapeType(StdSelect_ShapeTypeFilter* self)
	{
		return (TopAbs_ShapeEnum)(*(int*)((sbyte*)self + 8u));
	}

	internal static unsafe void ReleaseAvx(opencascade.avx* self)
	{
		mid(self);
	}

	internal static unsafe void* AllocateSlot(uint theSize)
	{
		return aipf(theSize);
	}

	internal static unsafe void ReleaseAyn(opencascade.ayn* self)
	{
		mih(self);
	}

	/// <summary>
	/// The mode lives at offset 36, and -1 is its "unset" value. ResetOwnerMode writes -1, and
	/// IsOwnerModeUnset tests for it.
	/// </summary>
	internal static unsafe int GetOwnerMode(StdSelect_BRepOwner* self)
	{
		return *(int*)((sbyte*)self + 36u);
	}

	internal static unsafe void ResetOwnerMode(StdSelect_BRepOwner* self)
	{
		*(int*)((sbyte*)self + 36u) = -1;
	}

	internal static unsafe void SetOwnerMode(StdSelect_BRepOwner* self, int theMode)
	{
		*(int*)((sbyte*)self + 36u) = theMode;
	}

	internal static unsafe bool IsOwnerModeUnset(StdSelect_BRepOwner* self)
	{
		return *(int*)((sbyte*)self + 36u) == -1;
	}

	/// <summary>
	/// Returns the address of the embedded shape at offset 20 rather than a copy; HasOwnerShape
	/// checks whether that shape's first 32-bit field is non-zero.
	/// </summary>
	internal static unsafe TopoDS_Shape* GetOwnerShape(StdSelect_BRepOwner* self)
	{
		return (TopoDS_Shape*)((sbyte*)self + 20u);
	}

	internal static unsafe bool HasOwnerShape(StdSelect_BRepOwner* self)
	{
		return *(int*)((sbyte*)self + 20u) != 0;
	}

	internal static unsafe void ReleaseAym(opencascade.aym* self)
	{
		mir(self);
	}

	/// <summary>
	/// Passes the embedded shape at offset 232 and the new shape to auhu; GetSelectShape returns
	/// that same embedded address.
	/// </summary>
	internal static unsafe void SetSelectShape(StdSelect_Shape* self, TopoDS_Shape* theShape)
	{
		auhu((TopoDS_Shape*)((sbyte*)self + 232u), theShape);
	}

	internal static unsafe TopoDS_Shape* GetSelectShape(StdSelect_Shape* self)
	{
		return (TopoDS_Shape*)((sbyte*)self + 232u);
	}

	internal static unsafe void ReleaseAvy(opencascade.avy* self)
	{
		mix(self);
	}

	internal static unsafe void ReleaseAwa(opencascade.awa* self)
	{
		miz(self);
	}

	/// <summary>
	/// Clears only the first 32-bit field and returns self so calls can be chained.
	/// </summary>
	internal static unsafe opencascade.avz* ZeroAvz(opencascade.avz* self)
	{
		*(int*)self = 0;
		return self;
	}

	internal static unsafe void ReleaseAvw(opencascade.avw* self)
	{
		mjb(self);
	}

	internal static unsafe void ReleaseAvz(opencascade.avz* self)
	{
		mjd(self);
	}

	internal static unsafe void* AllocateBlock(uint theSize)
	{
		return aipf(theSize);
	}

	/// <summary>
	/// These getters return addresses of fields rather than values, so callers can write through
	/// them.
	/// </summary>
	internal static unsafe double* GetTmpDouble72(Graphic3d_FrameStatsDataTmp* self)
	{
		return (double*)((sbyte*)self + 72u);
	}

	internal static unsafe double* GetTmpDouble64(Graphic3d_FrameStatsDataTmp* self)
	{
		return (double*)((sbyte*)self + 64u);
	}

	internal static unsafe double* GetTmpDouble56(Graphic3d_FrameStatsDataTmp* self)
	{
		return (double*)((sbyte*)self + 56u);
	}

	internal static unsafe double* GetTmpDouble48(Graphic3d_FrameStatsDataTmp* self)
	{
		return (double*)((sbyte*)self + 48u);
	}

	internal static unsafe uint* GetWvpUint12(Graphic3d_WorldViewProjState* self)
	{
		return (uint*)((sbyte*)self + 12u);
	}

	internal static unsafe uint* GetWvpUint8(Graphic3d_WorldViewProjState* self)
	{
		return (uint*)((sbyte*)self + 8u);
	}

	/// <summary>
	/// Computes the 2D cross product self.x*other.y - self.y*other.x; for example, (1,0) with (0,1)
	/// gives 1, and the reverse order gives -1.
	/// </summary>
	internal static unsafe double CrossXY(gp_XY* self, gp_XY* theOther)
	{
		return *(double*)((sbyte*)theOther + 8u) * *(double*)self - *(double*)((sbyte*)self + 8u) * *(double*)theOther;
	}

	/// <summary>
	/// The same formula as CrossXY applied to directions; for unit vectors the result is the sine
	/// of the signed angle from self to theRight.
	/// </summary>
	internal static unsafe double CrossDir2d(gp_Dir2d* self, gp_Dir2d* theRight)
	{
		return *(double*)((sbyte*)theRight + 8u) * *(double*)self - *(double*)((sbyte*)self + 8u) * *(double*)theRight;
	}

	internal static unsafe gp_Pnt2d* AsPnt2d(gp_Ax2d* self)
	{
		return (gp_Pnt2d*)self;
	}

	/// <summary>
	/// Writes (1, 0) and returns self.
	/// </summary>
	internal static unsafe gp_Dir2d* SetDir2dX(gp_Dir2d* self)
	{
		*(double*)self = 1.0;
		*(double*)((gp_Dir2d*)((sbyte*)self + 8u)) = 0.0;
		return self;
	}

	internal static unsafe gp_Dir2d* GetAx2dDirection(gp_Ax2d* self)
	{
		return (gp_Dir2d*)((sbyte*)self + 16u);
	}

	/// <summary>
	/// Both functions return the same constant and read no state.
	/// </summary>
	internal static double RealSmall()
	{
		return 2.2250738585072014E-308;
	}

	internal static double GetRealSmallCopy()
	{
		return 2.2250738585072014E-308;
	}

	internal static unsafe void ReleaseConstructionError(Standard_ConstructionError* self)
	{
		aion((Standard_Failure*)self);
	}

	/// <summary>
	/// The self argument is ignored; the result comes entirely from mjy.
	/// </summary>
	internal static unsafe opencascade.MemoryHandle* GetConstructionErrorHandle(Standard_ConstructionError* self)
	{
		return mjy();
	}

	internal static unsafe void SetX(gp_XY* self, double theX)
	{
		*(double*)self = theX;
	}

	internal static unsafe void SetY(gp_XY* self, double theY)
	{
		*(double*)((gp_XY*)((sbyte*)self + 8u)) = theY;
	}

	internal static unsafe double GetX(gp_XY* self)
	{
		return *(double*)self;
	}

	internal static unsafe double GetDirX(gp_Dir2d* self)
	{
		return *(double*)self;
	}

	internal static unsafe double GetY(gp_XY* self)
	{
		return *(double*)((gp_XY*)((sbyte*)self + 8u));
	}

	internal static unsafe double GetDirY(gp_Dir2d* self)
	{
		return *(double*)((gp_Dir2d*)((sbyte*)self + 8u));
	}

	internal static unsafe void ReverseDir2d(gp_Dir2d* self)
	{
		*(double*)self = 0.0 - *(double*)self;
		*(double*)((gp_Dir2d*)((sbyte*)self + 8u)) = 0.0 - *(double*)((sbyte*)self + 8u);
	}

	internal static unsafe void MultiplyXY(gp_XY* self, double theScalar)
	{
		*(double*)self = *(double*)self * theScalar;
		*(double*)((gp_XY*)((sbyte*)self + 8u)) = *(double*)((sbyte*)self + 8u) * theScalar;
	}

	/// <summary>
	/// Applies the transform in three steps: mkm receives the coordinate and the matrix at offset
	/// 16, then a non-unit scale from offset 0 is applied, then the translation at offset 48 is
	/// added. For example, with scale 2, a post-mkm value of (3,4) and translation (1,1), the
	/// result is (7,9). Skipping the multiplication when the scale is exactly 1.0 leaves the result
	/// unchanged.
	/// </summary>
	internal static unsafe void TransformXY(gp_Trsf2d* self, gp_XY* theCoord)
	{
		mkm(theCoord, (gp_Mat2d*)((sbyte*)self + 16u));
		double theScalar;
		double scale = *(double*)self;
		if (scale != 1.0)
		{
			theScalar = scale;
			*(double*)theCoord = *(double*)theCoord * theScalar;
			*(double*)((gp_XY*)((sbyte*)theCoord + 8u)) = *(double*)((sbyte*)theCoord + 8u) * theScalar;
		}
		*(double*)theCoord = *(double*)((gp_Trsf2d*)((sbyte*)self + 48u)) + *(double*)theCoord;
		*(double*)((gp_XY*)((sbyte*)theCoord + 8u)) = *(double*)((gp_XY*)((sbyte*)self + 48u + 8u)) + *(double*)((sbyte*)theCoord + 8u);
	}

	/// <summary>
	/// Zeroes all four matrix entries and returns self for chaining.
	/// </summary>
	internal static unsafe gp_Mat2d* SetMatZero(gp_Mat2d* self)
	{
		*(double*)((gp_Mat2d*)((sbyte*)self + 24u)) = 0.0;
		*(double*)((gp_Mat2d*)((sbyte*)self + 16u)) = 0.0;
		*(double*)((gp_Mat2d*)((sbyte*)self + 8u)) = 0.0;
		*(double*)self = 0.0;
		return self;
	}

	internal static unsafe gp_XY* SetXYZero(gp_XY* self)
	{
		*(double*)self = 0.0;
		*(double*)((gp_XY*)((sbyte*)self + 8u)) = 0.0;
		return self;
	}

	/// <summary>
	/// Offsets 0 and 24 hold the diagonal and offsets 8 and 16 the off-diagonal, so this writes [1
	/// 0; 0 1].
	/// </summary>
	internal static unsafe void SetMatIdentity(gp_Mat2d* self)
	{
		*(double*)((gp_Mat2d*)((sbyte*)self + 24u)) = 1.0;
		*(double*)self = 1.0;
		*(double*)((gp_Mat2d*)((sbyte*)self + 16u)) = 0.0;
		*(double*)((gp_Mat2d*)((sbyte*)self + 8u)) = 0.0;
	}

	internal static unsafe void SetXY(gp_XY* self, double theX, double theY)
	{
		*(double*)self = theX;
		*(double*)((gp_XY*)((sbyte*)self + 8u)) = theY;
	}

	/// <summary>
	/// Zeroes the matrix and translation, sets the int at offset 8 to 0 and the scale to 1.0, then
	/// overwrites the matrix with the identity. The translation is zeroed a second time, so the
	/// final state is identity whichever order the earlier writes ran in.
	/// </summary>
	internal static unsafe gp_Trsf2d* SetTrsfIdentity(gp_Trsf2d* self)
	{
		gp_Trsf2d* matrix = ((gp_Trsf2d*)((sbyte*)self + 16u));
		SetMatZero((gp_Mat2d*)matrix);
		gp_Trsf2d* translation = ((gp_Trsf2d*)((sbyte*)self + 48u));
		gp_XY* first = (gp_XY*)translation;
		*(double*)first = 0.0;
		*(double*)((gp_XY*)((sbyte*)first + 8u)) = 0.0;
		*(int*)((sbyte*)self + 8u) = 0;
		*(double*)self = 1.0;
		SetMatIdentity((gp_Mat2d*)matrix);
		gp_XY* second = (gp_XY*)translation;
		*(double*)second = 0.0;
		*(double*)((gp_XY*)((sbyte*)second + 8u)) = 0.0;
		return self;
	}

	internal static unsafe void ReverseXY(gp_XY* self)
	{
		*(double*)self = 0.0 - *(double*)self;
		*(double*)((gp_XY*)((sbyte*)self + 8u)) = 0.0 - *(double*)((sbyte*)self + 8u);
	}

	/// <summary>
	/// Writes cos at offsets 0 and 24, -sin at offset 8 and sin at offset 16. For example, an angle
	/// of pi/2 gives roughly [0 -1; 1 0].
	/// </summary>
	internal static unsafe void SetMatRotation(gp_Mat2d* self, double theAng)
	{
		double cosine;
		double sine = Math.Sin(theAng);
		double diagonal = (cosine = Math.Cos(theAng));
		*(double*)((gp_Mat2d*)((sbyte*)self + 24u)) = cosine;
		*(double*)self = diagonal;
		*(double*)((gp_Mat2d*)((sbyte*)self + 8u)) = 0.0 - sine;
		*(double*)((gp_Mat2d*)((sbyte*)self + 16u)) = sine;
	}

	/// <summary>
	/// Adds the other vector component by component in place.
	/// </summary>
	internal static unsafe void AddXY(gp_XY* self, gp_XY* theOther)
	{
		*(double*)self = *(double*)theOther + *(double*)self;
		*(double*)((gp_XY*)((sbyte*)self + 8u)) = *(double*)((sbyte*)theOther + 8u) + *(double*)((sbyte*)self + 8u);
	}

	internal static unsafe gp_XY* AsXY(gp_Pnt2d* self)
	{
		return (gp_XY*)self;
	}

	/// <summary>
	/// Same writes as SetXY, but returns self so the call can be chained.
	/// </summary>
	internal static unsafe gp_XY* SetXYCoords(gp_XY* self, double theX, double theY)
	{
		*(double*)self = theX;
		*(double*)((gp_XY*)((sbyte*)self + 8u)) = theY;
		return self;
	}

	internal static unsafe gp_Pnt2d* SetPnt2dCoords(gp_Pnt2d* self, double theXp, double theYp)
	{
		*(double*)self = theXp;
		*(double*)((gp_Pnt2d*)((sbyte*)self + 8u)) = theYp;
		return self;
	}
}
