/*
 * Thin static helpers that let managed code work on native geometry-kernel objects through raw
 * pointers: feature splitting and gluing, 2D fillets, mass properties, curve-surface intersection,
 * edge fusing and validation, point clouds, local properties and evolved shapes. Most methods read
 * or write one field at a fixed byte offset, so each offset must match the native object layout
 * exactly; reading the wrong one yields garbage rather than an error. The destroy helpers take a
 * flags word: bit 0 asks that the storage be freed after cleanup, and where it is tested, bit 4
 * chooses between aiop and a sized delete. Handle slots are treated as 32-bit values that are
 * zeroed, moved or released in place, and the class keeps no managed state of its own.
 */
using System.Runtime.InteropServices;

internal unsafe partial class Module1
{
    /// <summary>
    /// Runs rkp on the solution element that starts 8 bytes into the node, then, only if bit 0 of
    /// flags is set, frees the node as a 96-byte block; with flags 0 the node is cleaned up but its
    /// storage stays valid. The same pointer is returned either way.
    /// </summary>
    internal static void* DestroyBsoNode(NativeSolutionElem.Node* node, uint flags)
    {
        rkp((BRepExtrema_SolutionElem*)((byte*)node + 8));
        if ((flags & 1) != 0u)
        {
            delete((void*)node, 96u);
        }
        return (void*)node;
    }

    /// <summary>
    /// Each of the four Add methods reads the 32-bit value stored at byte 140 of the split shape
    /// and hands it, with the two shapes, to akyi; they differ only in the shape types passed.
    /// </summary>
    internal static void AddEdgePairToSplitShape(BRepFeat_SplitShape* splitShape, TopoDS_Edge* E, TopoDS_Edge* EOn)
    {
        akyi(*(int*)((byte*)splitShape + 140), E, EOn);
        return;
    }

    internal static void AddCompoundFaceToSplitShape(BRepFeat_SplitShape* splitShape, TopoDS_Compound* Comp, TopoDS_Face* F)
    {
        akyi(*(int*)((byte*)splitShape + 140), Comp, F);
        return;
    }

    internal static void AddEdgeFaceToSplitShape(BRepFeat_SplitShape* splitShape, TopoDS_Edge* E, TopoDS_Face* F)
    {
        akyi(*(int*)((byte*)splitShape + 140), E, F);
        return;
    }

    internal static void AddWireFaceToSplitShape(BRepFeat_SplitShape* splitShape, TopoDS_Wire* W, TopoDS_Face* F)
    {
        akyi(*(int*)((byte*)splitShape + 140), W, F);
        return;
    }

    /// <summary>
    /// Writes the flag straight into byte 84 of the wires object; nothing else changes and no
    /// recomputation is triggered here.
    /// </summary>
    internal static void SetWiresCheckInterior(LocOpe_WiresOnShape* wires, [MarshalAs(UnmanagedType.U1)] bool ToCheckInterior)
    {
        *(bool*)((byte*)wires + 84) = ToCheckInterior;
        return;
    }

    /// <summary>
    /// Assigns S into the shape at the start of the spliter with auhu, then clears the byte at
    /// offset 12, so the spliter is left in that cleared state after each new shape.
    /// </summary>
    internal static void InitSpliterShape(LocOpe_Spliter* spliter, TopoDS_Shape* S)
    {
        auhu((TopoDS_Shape*)spliter, S);
        *(sbyte*)((byte*)spliter + 12) = 0;
        return;
    }

    /// <summary>
    /// Compares only the first four bytes of the handle slot with zero, so a slot emptied by
    /// ResetHandle or by a move reads as null.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsHandleNull(opencascade.buo* handle)
    {
        return *(int*)handle == 0;
    }

    /// <summary>
    /// Returns the stored target pointer as is; it is null when IsHandleNull reports true, so
    /// callers test that first.
    /// </summary>
    internal static LocOpe_WiresOnShape* GetHandleTarget(opencascade.buo* handle)
    {
        return *(LocOpe_WiresOnShape**)handle;
    }

    /// <summary>
    /// Uses the same value at byte 140 as the Add methods and returns whatever akyk reports for the
    /// given edge sequence.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool SplitShapeHasEdges(BRepFeat_SplitShape* splitShape, NativeShapeSequence* theEdges)
    {
        return akyk(*(int*)((byte*)splitShape + 140), theEdges);
    }

    /// <summary>
    /// Passes the address to aiop; every ReleaseBlock variant has this same body and differs only
    /// in name.
    /// </summary>
    internal static void ReleaseBlock01(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    /// <summary>
    /// Zeroes the slot without passing its old value to any release call, so a target still
    /// referenced there is not let go by this method; use ReleaseHandle for that.
    /// </summary>
    internal static opencascade.buo* ResetHandle(opencascade.buo* handle)
    {
        *(int*)handle = 0;
        return handle;
    }

    /// <summary>
    /// Hands the slot to rln, unlike the Reset helpers, which only clear it.
    /// </summary>
    internal static void ReleaseHandle(opencascade.buo* handle)
    {
        rln(handle);
        return;
    }

    internal static void ReleaseBlock02(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    /// <summary>
    /// Returns aipf(theSize) unchanged; every AllocateBlock variant has this body, and blocks from
    /// them pair with the ReleaseBlock helpers, which pass addresses to aiop.
    /// </summary>
    internal static void* AllocateBlock01(uint theSize)
    {
        return aipf(theSize);
    }

    internal static void ReleaseBlock03(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void ReleaseBlock04(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void* AllocateBlock02(uint theSize)
    {
        return aipf(theSize);
    }

    internal static void ReleaseBlock05(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void ReleaseBlock06(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void* AllocateBlock03(uint theSize)
    {
        return aipf(theSize);
    }

    internal static void ReleaseBlock07(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void ReleaseBlock08(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void* AllocateBlock04(uint theSize)
    {
        return aipf(theSize);
    }

    internal static void ReleaseBlock09(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void ReleaseBlock10(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void* AllocateBlock05(uint theSize)
    {
        return aipf(theSize);
    }

    internal static void ReleaseBlock11(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void ReleaseBlock12(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void ReleaseBlock13(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    /// <summary>
    /// Same zeroing as ResetHandle, for a slot of a different type; the returned pointer is the one
    /// passed in.
    /// </summary>
    internal static opencascade.amn* ResetAmnHandle(opencascade.amn* handle)
    {
        *(int*)handle = 0;
        return handle;
    }

    internal static void ReleaseBlock14(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void* AllocateBlock06(uint theSize)
    {
        return aipf(theSize);
    }

    internal static void ReleaseBlock15(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void ReleaseBlock16(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void ReleaseBlock17(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    /// <summary>
    /// Runs llp on the part 8 bytes into the node without freeing the node itself, the non-freeing
    /// counterpart of DestroyBupNode.
    /// </summary>
    internal static void DisposeBupNodeChildren(bup.Node* node)
    {
        llp((opencascade.tu*)((byte*)node + 8));
        return;
    }

    /// <summary>
    /// Same cleanup as DisposeBupNodeChildren, followed by a 12-byte sized delete when bit 0 of
    /// flags is set.
    /// </summary>
    internal static void* DestroyBupNode(bup.Node* node, uint flags)
    {
        llp((opencascade.tu*)((byte*)node + 8));
        if ((flags & 1) != 0u)
        {
            delete((void*)node, 12u);
        }
        return (void*)node;
    }

    internal static opencascade.tu* ResetTuHandle(opencascade.tu* handle)
    {
        *(int*)handle = 0;
        return handle;
    }

    internal static void ReleaseBlock18(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void* AllocateBlock07(uint theSize)
    {
        return aipf(theSize);
    }

    /// <summary>
    /// Reinterprets the 32-bit integer at byte 524 as a status value with no range check, so an
    /// unlisted number passes through as an undefined enum value.
    /// </summary>
    internal static BRepFeat_Status GetCylindricalHoleStatus(BRepFeat_MakeCylindricalHole* hole)
    {
        return (BRepFeat_Status)(*(int*)((byte*)hole + 524));
    }

    internal static void ReleaseBlock19(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasNoResult(BRepFeat_Builder* builder)
    {
        return false;
    }

    internal static void ReleaseBlock20(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void* AllocateBlock08(uint theSize)
    {
        return aipf(theSize);
    }

    /// <summary>
    /// Returns a pointer into the gluer rather than a copy, so writes through it change the gluer's
    /// shape at byte 16.
    /// </summary>
    internal static TopoDS_Shape* GetGluerShapeA(LocOpe_Gluer* gluer)
    {
        return (TopoDS_Shape*)((byte*)gluer + 16);
    }

    /// <summary>
    /// The feature gluer embeds a LocOpe gluer at byte 40 (see the Bind methods), so 40 + 16 = 56
    /// reaches the same shape as GetGluerShapeA would on that embedded gluer.
    /// </summary>
    internal static TopoDS_Shape* GetFeatGluerShape(BRepFeat_Gluer* gluer)
    {
        return (TopoDS_Shape*)((byte*)gluer + 56);
    }

    /// <summary>
    /// Like GetGluerShapeA, but for the shape at byte 4 of the LocOpe gluer.
    /// </summary>
    internal static TopoDS_Shape* GetGluerShapeB(LocOpe_Gluer* gluer)
    {
        return (TopoDS_Shape*)((byte*)gluer + 4);
    }

    /// <summary>
    /// 40 + 4 = 44: the same shape GetGluerShapeB returns for the embedded gluer.
    /// </summary>
    internal static TopoDS_Shape* GetFeatGluerShapeB(BRepFeat_Gluer* gluer)
    {
        return (TopoDS_Shape*)((byte*)gluer + 44);
    }

    /// <summary>
    /// Edge and face bindings both go to alah on the embedded gluer at byte 40, new shape first and
    /// base shape second.
    /// </summary>
    internal static void BindGluerEdges(BRepFeat_Gluer* gluer, TopoDS_Edge* Enew, TopoDS_Edge* Ebase)
    {
        alah((LocOpe_Gluer*)((byte*)gluer + 40), Enew, Ebase);
        return;
    }

    internal static void BindGluerFaces(BRepFeat_Gluer* gluer, TopoDS_Face* Fnew, TopoDS_Face* Fbase)
    {
        alah((LocOpe_Gluer*)((byte*)gluer + 40), Fnew, Fbase);
        return;
    }

    /// <summary>
    /// Unlike the edge and face bindings, this one calls alai and passes Sbase before Snew, so the
    /// argument order differs from the method's own parameter order.
    /// </summary>
    internal static void BindGluerShapes(BRepFeat_Gluer* gluer, TopoDS_Shape* Snew, TopoDS_Shape* Sbase)
    {
        alai((LocOpe_Gluer*)((byte*)gluer + 40), Sbase, Snew);
        return;
    }

    internal static void ReleaseBlock21(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void ReleaseBlock22(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void* AllocateBlock09(uint theSize)
    {
        return aipf(theSize);
    }

    /// <summary>
    /// The seven SetFormFlag methods each set one byte in the range 240 to 246 to 1; none of the
    /// methods here clears those bytes again.
    /// </summary>
    internal static void SetFormFlag01(BRepFeat_Form* form)
    {
        *(sbyte*)((byte*)form + 246) = 1;
        return;
    }

    internal static void SetFormFlag02(BRepFeat_Form* form)
    {
        *(sbyte*)((byte*)form + 241) = 1;
        return;
    }

    internal static void SetFormFlag03(BRepFeat_Form* form)
    {
        *(sbyte*)((byte*)form + 245) = 1;
        return;
    }

    internal static void SetFormFlag04(BRepFeat_Form* form)
    {
        *(sbyte*)((byte*)form + 244) = 1;
        return;
    }

    internal static void SetFormFlag05(BRepFeat_Form* form)
    {
        *(sbyte*)((byte*)form + 243) = 1;
        return;
    }

    internal static void SetFormFlag06(BRepFeat_Form* form)
    {
        *(sbyte*)((byte*)form + 242) = 1;
        return;
    }

    internal static void SetFormFlag07(BRepFeat_Form* form)
    {
        *(sbyte*)((byte*)form + 240) = 1;
        return;
    }

    internal static void ReleaseBlock23(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void* AllocateBlock10(uint theSize)
    {
        return aipf(theSize);
    }

    internal static void* AllocateBlock11(uint theSize)
    {
        return aipf(theSize);
    }

    /// <summary>
    /// Looks E up through the linkage at byte 84 of the builder with albj and converts the found
    /// item to an edge with auyr; the MakeFillet2d version uses byte 124.
    /// </summary>
    internal static TopoDS_Edge* GetChFi2dFilletEdge(ChFi2d_Builder* builder, TopoDS_Edge* E)
    {
        var item = albj((AncestorsLinkage*)((byte*)builder + 84), (TopoDS_Shape*)E);
        return auyr(item);
    }

    internal static TopoDS_Edge* GetMakeFillet2dEdge(BRepFilletAPI_MakeFillet2d* fillet, TopoDS_Edge* E)
    {
        var item = albj((AncestorsLinkage*)((byte*)fillet + 124), (TopoDS_Shape*)E);
        return auyr(item);
    }

    /// <summary>
    /// The MakeFillet2d accessors read the same fields as the ChFi2d ones 40 bytes further in: 80
    /// becomes 120, 84 becomes 124, 52 becomes 92, 56 becomes 96 and 28 becomes 68.
    /// </summary>
    internal static int GetChFi2dFlagA(ChFi2d_Builder* builder)
    {
        return *(int*)((byte*)builder + 80);
    }

    internal static int GetMakeFillet2dFlagA(BRepFilletAPI_MakeFillet2d* fillet)
    {
        return *(int*)((byte*)fillet + 120);
    }

    /// <summary>
    /// Returns the address of the sequence embedded in the builder, not a copy; its element count
    /// can be read with GetListCount.
    /// </summary>
    internal static NativeShapeSequence* GetChFi2dListA(ChFi2d_Builder* builder)
    {
        return (NativeShapeSequence*)((byte*)builder + 56);
    }

    internal static NativeShapeSequence* GetMakeFillet2dListA(BRepFilletAPI_MakeFillet2d* fillet)
    {
        return (NativeShapeSequence*)((byte*)fillet + 96);
    }

    /// <summary>
    /// Reads the 32-bit count at byte 24 of the sequence without walking its elements.
    /// </summary>
    internal static int GetListCount(NativeShapeSequence* sequence)
    {
        return *(int*)((byte*)sequence + 24);
    }

    internal static int GetChFi2dFlagB(ChFi2d_Builder* builder)
    {
        return *(int*)((byte*)builder + 52);
    }

    internal static int GetMakeFillet2dFlagB(BRepFilletAPI_MakeFillet2d* fillet)
    {
        return *(int*)((byte*)fillet + 92);
    }

    internal static NativeShapeSequence* GetChFi2dListB(ChFi2d_Builder* builder)
    {
        return (NativeShapeSequence*)((byte*)builder + 28);
    }

    internal static NativeShapeSequence* GetMakeFillet2dListB(BRepFilletAPI_MakeFillet2d* fillet)
    {
        return (NativeShapeSequence*)((byte*)fillet + 68);
    }

    internal static void ReleaseBlock24(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void* AllocateBlock12(uint theSize)
    {
        return aipf(theSize);
    }

    internal static void ReleaseBlock25(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void* AllocateBlock13(uint theSize)
    {
        return aipf(theSize);
    }

    internal static void ReleaseBlock26(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void* AllocateBlock14(uint theSize)
    {
        return aipf(theSize);
    }

    /// <summary>
    /// Despite the name, returns a pointer: the stored 32-bit address stepped back 20 bytes, so a
    /// stored 1020 gives 1000. A stored zero stays zero instead of wrapping to 4294967276.
    /// </summary>
    internal static TColgp_HArray1OfPnt* GetPntArrayLength(opencascade.amp* array)
    {
        uint raw = (uint)(*(int*)array);
        uint result;
        if (raw != 0u)
        {
            result = raw - 20u;
        }
        else
        {
            result = 0u;
        }
        return (TColgp_HArray1OfPnt*)result;
    }

    /// <summary>
    /// Same 20-byte adjustment and zero handling as GetPntArrayLength, producing a real-array
    /// pointer.
    /// </summary>
    internal static TColStd_HArray1OfReal* GetRealArrayLength(opencascade.jw* array)
    {
        uint raw = (uint)(*(int*)array);
        uint result;
        if (raw != 0u)
        {
            result = raw - 20u;
        }
        else
        {
            result = 0u;
        }
        return (TColStd_HArray1OfReal*)result;
    }

    /// <summary>
    /// Cleans the domain through aleu, treating it as an explorer, then frees it only when bit 0 is
    /// set: flags 1 goes to aiop, flags 5 to a 36-byte sized delete, and flags 0 or 4 frees
    /// nothing.
    /// </summary>
    internal static void* DestroyGPropDomain(BRepGProp_Domain* domain, uint flags)
    {
        aleu((TopExp_Explorer*)domain);
        if ((flags & 1) != 0 && (flags & 4) == 0)
        {
            aiop((void*)domain);
        }
        else if ((flags & 1) != 0)
        {
            delete((void*)domain, 36u);
        }
        return (void*)domain;
    }

    /// <summary>
    /// The non-freeing counterpart of DestroyGPropDomain: the same aleu cleanup and nothing else.
    /// </summary>
    internal static void ResetGPropDomain(BRepGProp_Domain* domain)
    {
        aleu((TopExp_Explorer*)domain);
        return;
    }

    internal static void ReleaseBlock27(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void ReleaseBlock28(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void ReleaseBlock29(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void ReleaseBlock30(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void ReleaseBlock31(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void ReleaseBlock32(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    /// <summary>
    /// Reads the double at byte 128, the same field ResetVinertGK sets to 0.0.
    /// </summary>
    internal static double GetVinertGKValue(BRepGProp_VinertGK* props)
    {
        return *(double*)((byte*)props + 128);
    }

    /// <summary>
    /// Runs aldk on the base properties part first, then zeroes the doubles at bytes 128 and 136,
    /// so GetVinertGKValue reads 0.0 directly afterwards.
    /// </summary>
    internal static BRepGProp_VinertGK* ResetVinertGK(BRepGProp_VinertGK* props)
    {
        aldk((GProp_GProps*)props);
        *(double*)((byte*)props + 128) = 0.0;
        *(double*)((byte*)props + 136) = 0.0;
        return props;
    }

    internal static void ReleaseBlock33(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void* AllocateBlock15(uint theSize)
    {
        return aipf(theSize);
    }

    internal static void ReleaseBlock34(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void* AllocateBlock16(uint theSize)
    {
        return aipf(theSize);
    }

    internal static void ReleaseBlock35(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void* AllocateBlock17(uint theSize)
    {
        return aipf(theSize);
    }

    /// <summary>
    /// Reinterprets the integer at byte 128 as the mesh object type, without a range check.
    /// </summary>
    internal static BRepGProp_MeshProps.BRepGProp_MeshObjType GetMeshObjType(BRepGProp_MeshProps* props)
    {
        return (BRepGProp_MeshProps.BRepGProp_MeshObjType)(*(int*)((byte*)props + 128));
    }

    /// <summary>
    /// Runs aldk on the base properties first and only then stores the type at byte 128, so the
    /// type survives that call and GetMeshObjType returns it.
    /// </summary>
    internal static BRepGProp_MeshProps* SetMeshObjType(BRepGProp_MeshProps* props, BRepGProp_MeshProps.BRepGProp_MeshObjType theType)
    {
        aldk((GProp_GProps*)props);
        *(int*)((byte*)props + 128) = (int)theType;
        return props;
    }

    internal static void ReleaseBlock36(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void* AllocateBlock18(uint theSize)
    {
        return aipf(theSize);
    }

    internal static void ReleaseBlock37(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void* AllocateBlock19(uint theSize)
    {
        return aipf(theSize);
    }

    /// <summary>
    /// Passes the face to akmy as a surface adaptor and returns that result.
    /// </summary>
    internal static TopoDS_Face* GetFaceSurfaceFace(BRepGProp_Face* face)
    {
        return akmy((BRepAdaptor_Surface*)face);
    }

    /// <summary>
    /// Feeds the face obtained as in GetFaceSurfaceFace to akme and returns its answer.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsFaceDegenerate(BRepGProp_Face* face)
    {
        return akme(akmy((BRepAdaptor_Surface*)face));
    }

    internal static void ReleaseBlock38(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void* AllocateBlock20(uint theSize)
    {
        return aipf(theSize);
    }

    internal static void* AllocateBlock21(uint theSize)
    {
        return aipf(theSize);
    }

    /// <summary>
    /// The domain helpers all treat the domain as the explorer it starts with: aleq yields the
    /// current item and auyr turns it into an edge.
    /// </summary>
    internal static TopoDS_Edge* GetDomainEdge(BRepGProp_Domain* domain)
    {
        var item = aleq((TopExp_Explorer*)domain);
        return auyr(item);
    }

    internal static void AdvanceDomain(BRepGProp_Domain* domain)
    {
        aler((TopExp_Explorer*)domain);
        return;
    }

    /// <summary>
    /// The end flag is the byte at offset 32 of the explorer; any nonzero value counts as true.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsExplorerAtEnd(TopExp_Explorer* explorer)
    {
        return *(byte*)((byte*)explorer + 32) != 0;
    }

    /// <summary>
    /// Reads the same byte 32 as IsExplorerAtEnd, since the domain begins with its explorer.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsDomainAtEnd(BRepGProp_Domain* domain)
    {
        return *(byte*)((byte*)domain + 32) != 0;
    }

    /// <summary>
    /// Overwrites only the orientation integer at byte 8; the rest of the shape is untouched.
    /// </summary>
    internal static void SetShapeOrientation(TopoDS_Shape* shape, TopAbs_Orientation theOrient)
    {
        *(int*)((byte*)shape + 8) = (int)theOrient;
        return;
    }

    /// <summary>
    /// Copies the 32-bit value into target and zeroes the source, so ownership moves rather than
    /// being shared. Whatever target held before is overwritten without release, and if both
    /// pointers name the same slot it ends up zero.
    /// </summary>
    internal static opencascade.me* MoveHandle(opencascade.me* target, opencascade.me* theHandle)
    {
        *(int*)target = *(int*)theHandle;
        *(int*)theHandle = 0;
        return target;
    }

    /// <summary>
    /// Calls alet on the embedded explorer and returns the same domain pointer so the call can be
    /// chained.
    /// </summary>
    internal static BRepGProp_Domain* RewindDomain(BRepGProp_Domain* domain)
    {
        alet((TopExp_Explorer*)domain);
        return domain;
    }

    internal static void ReleaseBlock39(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void* AllocateBlock22(uint theSize)
    {
        return aipf(theSize);
    }

    internal static void ReleaseBlock40(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void* AllocateBlock23(uint theSize)
    {
        return aipf(theSize);
    }

    internal static void* AllocateBlock24(uint theSize)
    {
        return aipf(theSize);
    }

    /// <summary>
    /// Runs rrw to clean the intersector, then uses the same flag rules as DestroyGPropDomain, with
    /// a 208-byte sized delete on the bit-4 path.
    /// </summary>
    internal static void* DestroyIntersector(BRepIntCurveSurface_Inter* inter, uint flags)
    {
        rrw(inter);
        if ((flags & 1) != 0 && (flags & 4) == 0)
        {
            aiop((void*)inter);
        }
        else if ((flags & 1) != 0)
        {
            delete((void*)inter, 208u);
        }
        return (void*)inter;
    }

    /// <summary>
    /// Delegates clearing to rrz; ResetBvhHandle does the same through rsj.
    /// </summary>
    internal static void ResetBveHandle(opencascade.bve* handle)
    {
        rrz(handle);
        return;
    }

    internal static void ResetBvhHandle(opencascade.bvh* handle)
    {
        rsj(handle);
        return;
    }

    internal static void ReleaseBlock41(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void* AllocateBlock25(uint theSize)
    {
        return aipf(theSize);
    }

    /// <summary>
    /// Same move rule as MoveHandle: target gets the value, the source slot becomes zero;
    /// MoveBfzHandle repeats it for another slot type.
    /// </summary>
    internal static OwnedInt32* MoveTxHandle(OwnedInt32* target, OwnedInt32* theHandle)
    {
        *(int*)target = *(int*)theHandle;
        *(int*)theHandle = 0;
        return target;
    }

    internal static NativeSlot* MoveBfzHandle(NativeSlot* target, NativeSlot* theHandle)
    {
        *(int*)target = *(int*)theHandle;
        *(int*)theHandle = 0;
        return target;
    }

    /// <summary>
    /// Cleanup through rst, then the same bit 0 and bit 4 choice, with 216 bytes for the sized
    /// delete.
    /// </summary>
    internal static void* DestroyFuseEdges(BRepLib_FuseEdges* fuse, uint flags)
    {
        rst(fuse);
        if ((flags & 1) != 0 && (flags & 4) == 0)
        {
            aiop((void*)fuse);
        }
        else if ((flags & 1) != 0)
        {
            delete((void*)fuse, 216u);
        }
        return (void*)fuse;
    }

    internal static void ReleaseBlock42(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    /// <summary>
    /// Runs lsk on the list 4 bytes into the node and keeps the node's storage.
    /// </summary>
    internal static void ResetDataMapNodeA(NativeIntListMapStruct.DataMapNode* node)
    {
        lsk((NativeShapeList2*)((byte*)node + 4));
        return;
    }

    /// <summary>
    /// Same cleanup as ResetDataMapNodeA, then a 28-byte delete when bit 0 of flags is set.
    /// </summary>
    internal static void* DestroyDataMapNodeA(NativeIntListMapStruct.DataMapNode* node, uint flags)
    {
        lsk((NativeShapeList2*)((byte*)node + 4));
        if ((flags & 1) != 0u)
        {
            delete((void*)node, 28u);
        }
        return (void*)node;
    }

    /// <summary>
    /// Unlike the A variant, the cleanup call kfh gets the node's own address rather than an inner
    /// offset.
    /// </summary>
    internal static void ResetDataMapNodeB(NativeIntShapeMapStruct.DataMapNode* node)
    {
        kfh((st*)node);
        return;
    }

    /// <summary>
    /// Runs kfh, then frees 20 bytes when bit 0 is set.
    /// </summary>
    internal static void* DestroyDataMapNodeB(NativeIntShapeMapStruct.DataMapNode* node, uint flags)
    {
        kfh((st*)node);
        if ((flags & 1) != 0u)
        {
            delete((void*)node, 20u);
        }
        return (void*)node;
    }

    /// <summary>
    /// The validator keeps three flag bytes at 33, 34 and 35; only 34 and 35 have setters among
    /// these methods.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetValidateEdgeFlagA(BRepLib_ValidateEdge* validator)
    {
        return *(byte*)((byte*)validator + 33) != 0;
    }

    /// <summary>
    /// Stores the count at byte 12 as given; no lower or upper bound is applied.
    /// </summary>
    internal static void SetControlPointsNumber(BRepLib_ValidateEdge* validator, int theControlPointsNumber)
    {
        *(int*)((byte*)validator + 12) = theControlPointsNumber;
        return;
    }

    /// <summary>
    /// Reads byte 35, the same byte SetValidateEdgeMultiThread writes.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetValidateEdgeFlagB(BRepLib_ValidateEdge* validator)
    {
        return *(byte*)((byte*)validator + 35) != 0;
    }

    internal static void SetValidateEdgeMultiThread(BRepLib_ValidateEdge* validator, [MarshalAs(UnmanagedType.U1)] bool theIsMultiThread)
    {
        *(bool*)((byte*)validator + 35) = theIsMultiThread;
        return;
    }

    /// <summary>
    /// Reads byte 34, the same byte SetValidateEdgeExact writes.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetValidateEdgeFlagC(BRepLib_ValidateEdge* validator)
    {
        return *(byte*)((byte*)validator + 34) != 0;
    }

    internal static void SetValidateEdgeExact(BRepLib_ValidateEdge* validator, [MarshalAs(UnmanagedType.U1)] bool theIsExact)
    {
        *(bool*)((byte*)validator + 34) = theIsExact;
        return;
    }

    /// <summary>
    /// Returns the given address without allocating anything; size and tag are ignored, so the
    /// caller must supply storage large enough for the object built there.
    /// </summary>
    internal static void* PlacementNew(uint size, void* _Where, cb.__clr_placement_new_t tag)
    {
        return _Where;
    }

    /// <summary>
    /// Distance at byte 24 and tolerance at byte 32 are plain doubles with no validation on set.
    /// </summary>
    internal static void SetPointCloudDist(BRepLib_PointCloudShape* cloud, double theDist)
    {
        *(double*)((byte*)cloud + 24) = theDist;
        return;
    }

    internal static double GetPointCloudDist(BRepLib_PointCloudShape* cloud)
    {
        return *(double*)((byte*)cloud + 24);
    }

    internal static void SetPointCloudTol(BRepLib_PointCloudShape* cloud, double theTol)
    {
        *(double*)((byte*)cloud + 32) = theTol;
        return;
    }

    internal static double GetPointCloudTol(BRepLib_PointCloudShape* cloud)
    {
        return *(double*)((byte*)cloud + 32);
    }

    /// <summary>
    /// Assigns the shape into byte 8 of the cloud through auhu rather than a raw copy.
    /// </summary>
    internal static void SetPointCloudShape(BRepLib_PointCloudShape* cloud, TopoDS_Shape* theShape)
    {
        auhu((TopoDS_Shape*)((byte*)cloud + 8), theShape);
        return;
    }

    /// <summary>
    /// Returns a pointer into the cloud, so the shape seen reflects later calls to
    /// SetPointCloudShape.
    /// </summary>
    internal static TopoDS_Shape* GetPointCloudShape(BRepLib_PointCloudShape* cloud)
    {
        return (TopoDS_Shape*)((byte*)cloud + 8);
    }

    internal static void ReleaseBlock43(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void* AllocateBlock26(uint theSize)
    {
        return aipf(theSize);
    }

    internal static void ReleaseBlock44(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void* AllocateBlock27(uint theSize)
    {
        return aipf(theSize);
    }

    internal static void ReleaseBlock45(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void* AllocateBlock28(uint theSize)
    {
        return aipf(theSize);
    }

    internal static void ReleaseBlock46(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void* AllocateBlock29(uint theSize)
    {
        return aipf(theSize);
    }

    internal static void ReleaseBlock47(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void* AllocateBlock30(uint theSize)
    {
        return aipf(theSize);
    }

    internal static void ReleaseBlock48(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void* AllocateBlock31(uint theSize)
    {
        return aipf(theSize);
    }

    internal static void ReleaseBlock49(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void* AllocateBlock32(uint theSize)
    {
        return aipf(theSize);
    }

    internal static void ReleaseBlock50(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void* AllocateBlock33(uint theSize)
    {
        return aipf(theSize);
    }

    internal static void ReleaseBlock51(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void* AllocateBlock34(uint theSize)
    {
        return aipf(theSize);
    }

    internal static void ReleaseBlock52(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void* AllocateBlock35(uint theSize)
    {
        return aipf(theSize);
    }

    /// <summary>
    /// Both checker types keep doubles at bytes 16 and 8 and a status integer at byte 4, so the
    /// Geom and BRep accessors read the same offsets.
    /// </summary>
    internal static double GetGeomCheckMaxDistA(GeomLib_CheckCurveOnSurface* checker)
    {
        return *(double*)((byte*)checker + 16);
    }

    internal static double GetBRepCheckMaxDistA(BRepLib_CheckCurveOnSurface* checker)
    {
        return *(double*)((byte*)checker + 16);
    }

    internal static double GetGeomCheckMaxDistB(GeomLib_CheckCurveOnSurface* checker)
    {
        return *(double*)((byte*)checker + 8);
    }

    internal static double GetBRepCheckMaxDistB(BRepLib_CheckCurveOnSurface* checker)
    {
        return *(double*)((byte*)checker + 8);
    }

    /// <summary>
    /// Status zero is the value IsBRepCheckStatusOk treats as success.
    /// </summary>
    internal static int GetBRepCheckStatus(BRepLib_CheckCurveOnSurface* checker)
    {
        return *(int*)((byte*)checker + 4);
    }

    /// <summary>
    /// Byte 48 holds the parallel flag; any nonzero value reads as true.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetBRepCheckIsParallel(BRepLib_CheckCurveOnSurface* checker)
    {
        return *(byte*)((byte*)checker + 48) != 0;
    }

    internal static void SetBRepCheckIsParallel(BRepLib_CheckCurveOnSurface* checker, [MarshalAs(UnmanagedType.U1)] bool theIsParallel)
    {
        *(bool*)((byte*)checker + 48) = theIsParallel;
        return;
    }

    internal static int GetGeomCheckStatus(GeomLib_CheckCurveOnSurface* checker)
    {
        return *(int*)((byte*)checker + 4);
    }

    /// <summary>
    /// True only when the status integer at byte 4 is exactly 0.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsBRepCheckStatusOk(BRepLib_CheckCurveOnSurface* checker)
    {
        return *(int*)((byte*)checker + 4) == 0;
    }

    /// <summary>
    /// Passes the checker to mzd as a slot, working on its leading field.
    /// </summary>
    internal static void ClearGeomCheck(GeomLib_CheckCurveOnSurface* checker)
    {
        mzd((NativeSlot*)checker);
        return;
    }

    /// <summary>
    /// Zeroes the slot without release, the same rule as ResetHandle.
    /// </summary>
    internal static OwnedInt32* ResetTxHandle(OwnedInt32* handle)
    {
        *(int*)handle = 0;
        return handle;
    }

    internal static void ReleaseBlock53(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void* AllocateBlock36(uint theSize)
    {
        return aipf(theSize);
    }

    internal static void* AllocateBlock37(uint theSize)
    {
        return aipf(theSize);
    }

    /// <summary>
    /// Cleans the surface adaptor part with rfq, then applies the usual bit 0 and bit 4 choice,
    /// with 520 bytes for the sized delete.
    /// </summary>
    internal static void* DestroySLProps(BRepLProp_SLProps* props, uint flags)
    {
        rfq((BRepAdaptor_Surface*)props);
        if ((flags & 1) != 0 && (flags & 4) == 0)
        {
            aiop((void*)props);
        }
        else if ((flags & 1) != 0)
        {
            delete((void*)props, 520u);
        }
        return (void*)props;
    }

    /// <summary>
    /// Curve version: cleanup through qig, 352 bytes on the sized-delete path.
    /// </summary>
    internal static void* DestroyCLProps(BRepLProp_CLProps* props, uint flags)
    {
        qig((BRepAdaptor_Curve*)props);
        if ((flags & 1) != 0 && (flags & 4) == 0)
        {
            aiop((void*)props);
        }
        else if ((flags & 1) != 0)
        {
            delete((void*)props, 352u);
        }
        return (void*)props;
    }

    /// <summary>
    /// Runs only the adaptor cleanup, leaving the storage owned by the caller; ResetCLProps does
    /// the same with qig.
    /// </summary>
    internal static void ResetSLProps(BRepLProp_SLProps* props)
    {
        rfq((BRepAdaptor_Surface*)props);
        return;
    }

    internal static void ResetCLProps(BRepLProp_CLProps* props)
    {
        qig((BRepAdaptor_Curve*)props);
        return;
    }

    internal static void ReleaseBlock54(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void ReleaseBlock55(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void ReleaseBlock56(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void ReleaseBlock57(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void* AllocateBlock38(uint theSize)
    {
        return aipf(theSize);
    }

    internal static void* AllocateBlock39(uint theSize)
    {
        return aipf(theSize);
    }

    internal static void ReleaseBlock58(void* theAddress)
    {
        aiop(theAddress);
        return;
    }

    internal static void* AllocateBlock40(uint theSize)
    {
        return aipf(theSize);
    }

    internal static void* AllocateBlock41(uint theSize)
    {
        return aipf(theSize);
    }

    internal static void* AllocateBlock42(uint theSize)
    {
        return aipf(theSize);
    }

    /// <summary>
    /// Copies field by field: shapes at 0, 12, 24, 76 and 88 through jun, the two bytes at 36 and
    /// 37 and the integer at 40 directly, and the map at 44 through kcf.
    /// </summary>
    internal static BRepFill_Evolved* CopyEvolved(BRepFill_Evolved* target, BRepFill_Evolved* source)
    {
        jun((TopoDS_Shape*)target, (TopoDS_Shape*)source);
        jun((TopoDS_Shape*)((byte*)target + 12), (TopoDS_Shape*)((byte*)source + 12));
        jun((TopoDS_Shape*)((byte*)target + 24), (TopoDS_Shape*)((byte*)source + 24));
        *((byte*)target + 36) = *((byte*)source + 36);
        *((byte*)target + 37) = *((byte*)source + 37);
        *(int*)((byte*)target + 40) = *(int*)((byte*)source + 40);
        NativeShapeListMap* sourceMap = (NativeShapeListMap*)((byte*)source + 44);
        var dst = (NativeShapeListMap*)((byte*)target + 44);
        // Copying a map onto itself is skipped, so self-assignment leaves the map intact, while
        // the other fields are still copied over themselves.
        if (sourceMap != dst)
        {
            kcf((NCollection_BaseMap*)dst, (NCollection_BaseMap*)sourceMap);
        }
        jun((TopoDS_Shape*)((byte*)target + 76), (TopoDS_Shape*)((byte*)source + 76));
        jun((TopoDS_Shape*)((byte*)target + 88), (TopoDS_Shape*)((byte*)source + 88));
        return target;
    }

    /// <summary>
    /// Delegates the whole assignment to kpv, treating both objects as linkages, and returns target
    /// for chaining.
    /// </summary>
    internal static BRepOffset_MakeLoops* AssignLoops(BRepOffset_MakeLoops* target, BRepOffset_MakeLoops* source)
    {
        kpv((AncestorsLinkage*)target, (AncestorsLinkage*)source);
        return target;
    }
}
