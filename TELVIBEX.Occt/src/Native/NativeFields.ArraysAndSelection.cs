// Named fields of native structs that the wrappers read and write by name (->myLowerBound,
// ->myCurTolerance, ...). The structs are declared opaque in NativeTypes.cs; these partial
// declarations give them the fields, laid out as the wrappers' own offset code implies for the
// x86 build (NCollection_Array1: lower bound at 4, length at 8, data pointer at 12 kept as int,
// deletable flag at 16; NCollection_Array2 adds row lower, row count, column lower and column
// count at 20 to 32). Where a wrapper reads a struct at fixed offsets too, the named fields come
// after those offsets so they do not overlap.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

#pragma warning disable CS0169, CS0649

// NCollection_Array1 headers.
partial struct NativeByteArray
{
    private int _header;
    public int myLowerBound;
    public int myEnd;
    public int myData;
    public byte myDeletable;
}

partial struct CharacterArrayData
{
    private int _header;
    public int myLowerBound;
    public int myEnd;
    public int myData;
    public byte myDeletable;
}

partial struct ExtendedStringArrayData
{
    private int _header;
    public int myLowerBound;
    public int myEnd;
    public int myData;
    public byte myDeletable;
}

// NCollection_Array2 headers: the Array1 part, then the row and column bounds.
partial struct NativeArray2OfPnt2d
{
    private int _header;
    public int myLowerBound;
    public int mySize;
    public int myData;
    public byte myDeletable;
    public int myRowLower;
    public int myRowLength;
    public int myColLower;
    public int myColLength;
}

partial struct NativeArray2OfVec
{
    private int _header;
    public int myLowerBound;
    public int mySize;
    public int myData;
    public byte myDeletable;
    public int myRowLower;
    public int myRowLength;
    public int myColLower;
    public int myColLength;
}

partial struct NativeArray2OfVec2d
{
    private int _header;
    public int myLowerBound;
    public int mySize;
    public int myData;
    public byte myDeletable;
    public int myRowLower;
    public int myRowLength;
    public int myColLower;
    public int myColLength;
}

// Point coordinates, read by SelectBasics_PickResult.HasPickedPoint.
partial struct gp_Pnt
{
    private double _x;
    private double _y;
    private double _z;

    public double X() { return _x; }
}

// A plain struct (no transient header): depth, distance to the geometry centre, picked point.
partial struct SelectBasics_PickResult
{
    public double myDepth;
    public double myDistToGeomCenter;
    public gp_Pnt myPickPnt;
}

// The tolerance map: a data map of tolerance counts, then the default and the current tolerance.
unsafe partial struct SelectMgr_ToleranceMap
{
    private fixed byte _map[32];
    public int myDefTolerance;
    public int myCurTolerance;
}

// Transient: the reference-counted header comes first.
unsafe partial struct V3d_Trihedron
{
    private int _vtable;
    private int _refCount;
    public double myScale;
    public double mySizeRatio;
    public double myArrowsDia;
    public int myNbFacets;
    public byte myIsWireframe;
    public byte myIsSetWireframe;
}

unsafe partial struct V3d_View
{
    private int _vtable;
    private int _refCount;
    public V3d_View* myParentView;
    public double myAutoZFitScaleFactor;
    public int myIdxActiveLight;
    public int myMaxActiveLights;
    public int myActiveLightIter;
    public byte myAutoZFitIsOn;
    public byte myIsInvalidedImmediate;
}

// The wrapper reads the custom pixel tolerance at 384; the named fields follow it.
unsafe partial struct SelectMgr_ViewerSelector
{
    private fixed byte _head[392];
    public double myDepthTolerance;
    public SelectMgr_TypeOfDepthTolerance myDepthToleranceType;
    public int mypickedindex;
    public bool myToPreferClosest;
    public bool myToPrebuildBVH;
}

// NCollection_List of point sequences and its iterator (current node first).
unsafe partial struct NativeSequencePntIterator
{
    public void* myNode;
}

partial struct NativeSequencePntList
{
    private int _header;
    private int _allocator;
    private int _first;
    private int _last;
    public int mySize;
}

// ShapeFix tools: the ShapeFix_Root part comes first (the ShapeFix_Root wrapper reads it up to
// offset 56), then each tool's fix modes.
unsafe partial struct ShapeFix_Shape
{
    private fixed byte _root[56];
    public int FixSolidMode;
    public int FixFreeShellMode;
    public int FixFreeFaceMode;
    public int FixFreeWireMode;
    public int FixSameParameterMode;
    public int FixVertexPositionMode;
    public int FixVertexTolMode;
}

unsafe partial struct ShapeFix_Face
{
    private fixed byte _root[56];
    public int FixWireMode;
    public int FixOrientationMode;
    public int FixAddNaturalBoundMode;
    public int FixMissingSeamMode;
    public int FixSmallAreaWireMode;
    public int RemoveSmallAreaFaceMode;
    public int FixIntersectingWiresMode;
    public int FixLoopWiresMode;
    public int FixSplitFaceMode;
    public int AutoCorrectPrecisionMode;
    public int FixPeriodicDegeneratedMode;
}

unsafe partial struct ShapeFix_Shell
{
    private fixed byte _root[56];
    public int FixFaceMode;
    public int FixOrientationMode;
}

unsafe partial struct ShapeFix_Solid
{
    private fixed byte _root[56];
    public int FixShellMode;
    public int FixShellOrientationMode;
    public bool CreateOpenSolidMode;
}

// Native lists the wrappers name that NativeTypes.cs lacks (NCollection_List: header, allocator,
// first and last node, length). Internal: the wrappers of the same name are the public ones.
[StructLayout(LayoutKind.Sequential, Size = 20)]
[NativeCppClass]
internal partial struct TopoDS_ListOfShape
{
}

[StructLayout(LayoutKind.Sequential, Size = 20)]
[NativeCppClass]
internal partial struct TColStd_ListOfReal
{
}

// Default construction of the indexed data maps' native blocks: the block comes zeroed from the
// kernel stand-in's allocator, which is an empty map, so construction hands the block back.
namespace TELVIBEX.Occt
{
    partial class TopTools_IndexedDataMapOfShapeReal
    {
        unsafe partial struct __Internal
        {
            internal static __Internal* __CreateInstance(__Internal* native) { return native; }
        }
    }

    partial class TopTools_IndexedDataMapOfShapeAddress
    {
        unsafe partial struct __Internal
        {
            internal static __Internal* __CreateInstance(__Internal* native) { return native; }
        }
    }

    partial class TopTools_IndexedDataMapOfShapeListOfShape
    {
        unsafe partial struct __Internal
        {
            internal static __Internal* __CreateInstance(__Internal* native) { return native; }
        }
    }
}

// The indexed map of sensitive entities and its iterator (the map's address, then the current index).
partial struct avf
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}

// Rendering parameters: the Graphic3d_RenderingParams wrapper reads the frustum culling state at
// offset 116.
unsafe partial struct Graphic3d_RenderingParams
{
    private fixed byte _head[116];
    public FrustumCulling FrustumCullingState;
}

// The selectable object set keeps one object map per BVH subset (3d, 3d persistent, 2d persistent,
// 2d on-top); SelectMgr_SelectableObjectSet.IsEmpty reads the item count of one of them.
unsafe partial struct SelectMgr_SelectableObjectSet
{
    private BVHSet _sets0;
    private BVHSet _sets1;
    private BVHSet _sets2;
    private BVHSet _sets3;

    public BVHSet* myBVHSets => (BVHSet*)Unsafe.AsPointer(ref _sets0);

    public struct BVHSet
    {
        public ObjectMap myObjects;
    }

    // NCollection_BaseMap: header, allocator, two bucket arrays, bucket count, then the item count.
    public struct ObjectMap
    {
        private int _header;
        private int _allocator;
        private int _data1;
        private int _data2;
        private int _nbBuckets;
        public int myNbItems;
        private int _isDouble;
    }
}

// Sequence of B-spline surface handles: Geom_SequenceOfBSplineSurface calls NCollection_Sequence's
// members on the native struct itself; they go to the sequence entries of the native half.
unsafe partial struct NativeBSplineSequence
{
    private NativeBSplineSequence* Self => (NativeBSplineSequence*)Unsafe.AsPointer(ref this);

    public int Size() { return Module1.GetSequenceSize(Self); }

    public int Length() { return Module1.GetSequenceLength(Self); }

    public int Upper() { return Module1.GetSequenceLength(Self); }

    public bool IsEmpty() { return Module1.GetSequenceLength(Self) == 0; }

    public void Reverse() { Module1.ReverseSequence((NCollection_BaseSequence*)Self); }

    public void Exchange(int I, int J) { Module1.ExchangeSequence((NCollection_BaseSequence*)Self, I, J); }

    // Clears the sequence and hands it the given allocator (Split passes the source's).
    public void Clear(NativeSequenceNode* theAllocator)
    {
        Module1.ClearBaseSequence((NCollection_BaseSequence*)Self);
        Module1.SetSequenceAllocator(Self, (opencascade.NativeSequenceNode*)theAllocator);
    }

    public void Split(int theIndex, NCollection_BaseSequence* theSeq) { Module1.SplitSequence((NCollection_BaseSequence*)Self, theIndex, theSeq); }
}
