// Named fields of native (C++) classes that the wrappers read and write by name. The structs stay
// opaque elsewhere (NativeTypes.cs); these partial declarations give them the fields the wrappers
// use, laid out in the order the wrappers name them and clear of the offsets they read by number
// (32-bit layout: pointers held as int). A derived class starts with its base class, so fields of
// the base and of the derived class never share memory.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// Bases of native classes that NativeTypes.cs does not declare: the shape-check results and the
// section laws of sweeps.
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepCheck_Result
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepFill_SectionLaw
{
}

unsafe partial struct AIS_ViewController
{
    // +0 vtable.
    private fixed int _head[1];
    public global::AIS_ViewInputBuffer myUI;
    public global::AIS_ViewInputBuffer myGL;
    public byte myToPauseAnimation;
    public byte myIsContinuousRedraw;
    public global::AIS_RotationMode myRotationMode;
    public global::AIS_NavigationMode myNavMode;
    public float myMouseAcceleration;
    public float myOrbitAcceleration;
    public byte myToShowPanAnchorPt;
    public byte myToShowRotCenter;
    public byte myIsLockOrbitZUp;
    public byte myToAllowTouchZRotation;
    public byte myToAllowRotation;
    public byte myToAllowPanning;
    public byte myToAllowZooming;
    public byte myToAllowZFocus;
    public byte myToAllowHighlight;
    public byte myToAllowDragging;
    public byte myToStickToRayOnZoom;
    public byte myToStickToRayOnRotation;
    public byte myIsInversedPitch;
    public byte myToDisplayXRAuxDevices;
    public byte myToDisplayXRHands;
    public byte myToAskNextFrame;
    public float myWalkSpeedAbs;
    public float myWalkSpeedRel;
    public float myThrustSpeed;
    public float myTouchToleranceScale;
    public global::NativeMouseGestureMap myMouseGestureMap;
    public global::NativeMouseSelectionSchemeMap myMouseSelectionSchemes;
    public double myMouseClickInterval;
    public double myMinZoomDistance;
}

unsafe partial struct Graphic3d_ShaderProgram
{
    // +0 vtable, +4 reference count (Standard_Transient).
    private fixed int _head[2];
    public global::TCollection_AsciiString myId;
    public global::TCollection_AsciiString myHeader;
    public int myNbLightsMax;
    public int myNbShadowMaps;
    public int myNbClipPlanesMax;
    public int myNbFragmentOutputs;
    public int myTextureSetBits;
    public global::Graphic3d_RenderTransparentMethod myOitOutput;
    public bool hasAlphaTest;
    public bool hasDefaultSampler;
    public bool myIsPBR;
}

unsafe partial struct Graphic3d_TextureParams
{
    // +0 vtable, +4 reference count (Standard_Transient).
    private fixed int _head[2];
    public global::Graphic3d_TextureUnit myTextureUnit;
    public global::Graphic3d_TypeOfTextureFilter myFilter;
    public global::Graphic3d_LevelOfTextureAnisotropy myAnisoFilter;
    public global::Graphic3d_TypeOfTextureMode myGenMode;
    public float myRotAngle;
    public int myBaseLevel;
    public int myMaxLevel;
    public uint mySamplerRevision;
    public bool myToModulate;
    public bool myToRepeat;
}

unsafe partial struct Graphic3d_TextureRoot
{
    // +0 vtable, +4 reference count (Standard_Transient).
    private fixed int _head[2];
    public global::Graphic3d_TypeOfTexture myType;
    public uint myRevision;
    public bool myIsColorMap;
    public bool myHasMipmaps;
    public bool myIsTopDown;
}

unsafe partial struct TextureSetRange
{
    public int myFirstIndex;
    public int myLength;
}

unsafe partial struct Graphic3d_TextureSet
{
    // +0 vtable, +4 reference count (Standard_Transient).
    private fixed int _head[2];
    public global::TextureSetRange myDefTextures;
}

unsafe partial struct BOPAlgo_Options
{
    // +12 is read by number (the report handle).
    private fixed byte _head[16];
    public double myFuzzyValue;
    public bool myRunParallel;
    public bool myUseOBB;
}

unsafe partial struct BOPAlgo_BuilderShape
{
    public global::BOPAlgo_Options _base;
    public bool myFillHistory;
}

unsafe partial struct BOPAlgo_Builder
{
    public global::BOPAlgo_BuilderShape _base;
    public global::BOPAlgo_GlueEnum myGlue;
    public bool myNonDestructive;
    public bool myCheckInverted;
}

unsafe partial struct BRep_ListOfCurveRepresentation
{
    private fixed int _head[3];
    public int mySize;
}

unsafe partial struct BRep_ListOfPointRepresentation
{
    private fixed int _head[3];
    public int mySize;
}

unsafe partial struct BRep_ListIteratorOfListOfCurveRepresentation
{
    public void* myNode;
}

unsafe partial struct BRep_ListIteratorOfListOfPointRepresentation
{
    public void* myNode;
}

unsafe partial struct BRep_TVertex
{
    private fixed int _head[4];
    public double myTolerance;
}

unsafe partial struct BRep_TFace
{
    /// <summary>
    /// The face's list of triangulations; the wrapper reads only its stored size.
    /// </summary>
    public struct ListOfTriangulation
    {
        private fixed int _head[3];
        public int mySize;
    }

    private fixed int _head[4];
    internal global::TopLoc_Location myLocation;
    public double myTolerance;
    public ListOfTriangulation myTriangulations;
    public byte myNaturalRestriction;
}

unsafe partial struct BRep_PointRepresentation
{
    private fixed int _head[4];
    internal global::TopLoc_Location myLocation;
    public double myParameter;
}

unsafe partial struct BinTools_IStream
{
    /// <summary>
    /// The stream's read buffer; the wrapper reads only its start position.
    /// </summary>
    public struct Buffer
    {
        public long myStart;
    }

    public global::TELVIBEX.Occt.BinTools_ObjectType MyLastType;
    public Buffer myBuf;
}

unsafe partial struct Bnd_HArray1OfBox
{
    // The array part comes first; the Standard_Transient part starts at +20.
    public int Lower;
    public int Length;
    public byte DeleteFlag;
}

unsafe partial struct NativeSequence2d
{
    // +4 holds the sequence header (read by number).
    private fixed int _head[5];
    public int myNbElements;
}

unsafe partial struct NativeDoubleArray
{
    // +4 holds the sequence header (read by number).
    private fixed int _head[5];
    public int myNbElements;
}

unsafe partial struct NativeOnSurfParamsList
{
    public int myLowerBound;
    public int myLength;
    public int myData;
    public byte myDeletable;
}

/// <summary>
/// The two-dimensional array starts as the flat list it is also read as (NativeOnSurfParamsList).
/// </summary>
unsafe partial struct NativePointOnSurfArray2Handle
{
    public int myLowerBound;
    public int myLength;
    public int myData;
    public byte myDeletable;
    public int myRowLower;
    public int myRowLength;
    public int myColLower;
    public int myColLength;
}
