// Native (C++) classes of the OpenCascade kernel and of the wrapper's own native half, seen from
// managed code only through pointers: declared opaque the way the wrappers' own native blocks are
// (std.NativeBlock24), each large enough for the highest offset the wrappers read or write.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal partial struct AISX_BatchCloud
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct GradientSeg
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct AIS
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct AISX_Axis
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct AISX_Circle
{
}
[StructLayout(LayoutKind.Sequential, Size = 304)]
[NativeCppClass]
public partial struct AISX_Grid
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct AISX_InstanceFilter
{
}
// Named fields at the offsets of the OpenCascade 64-bit class layout (wrappers read them by name).
[StructLayout(LayoutKind.Explicit, Size = 136)]
[NativeCppClass]
public partial struct AIS_Animation
{
    /// <summary>
    /// A double at bytes 88–95 of the native object, which is why the next field starts at 96.
    /// Reading it through an AIS_Animation pointer reads native memory directly; a copied
    /// AIS_Animation value is a snapshot that later native changes do not reach.
    /// </summary>
    [FieldOffset(88)]
    public double myPtsStart;
    /// <summary>
    /// A plain int at 96–99 with no enum type, so the code that compares it decides what each
    /// number means. Bytes 100–103 are left unnamed, which keeps the following double on the 8-byte
    /// boundary at 104.
    /// </summary>
    [FieldOffset(96)]
    public int myState;
    /// <summary>
    /// Double at 104–111. A write goes straight into the native object with no range check here, so
    /// a zero, negative or NaN duration is stored as given.
    /// </summary>
    [FieldOffset(104)]
    public double myDuration;
    /// <summary>
    /// Last named field, at bytes 112–119. With the declared size of 136, bytes 120–135 stay inside
    /// the struct unnamed, so sizeof and any stack copy include them too.
    /// </summary>
    [FieldOffset(112)]
    public double myParentDuration;
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct AIS_AnimationAxisRotation
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct AIS_AnimationCamera
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct AIS_AnimationObject
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct AIS_AnimationProgress
{
}
// Named fields at the offsets of the OpenCascade 64-bit class layout (wrappers read them by name).
[StructLayout(LayoutKind.Explicit, Size = 40)]
[NativeCppClass]
public partial struct AIS_AttributeFilter
{
    /// <summary>
    /// Typed with the Quantity_NameOfColor of the TELVIBEX.Occt namespace and spelled out from
    /// global:: so that it cannot bind to the internal global enum of the same name declared
    /// further down in this file. The field starts at 16, and the next named field begins at 24.
    /// </summary>
    [FieldOffset(16)]
    public global::TELVIBEX.Occt.Quantity_NameOfColor myColor;
    /// <summary>
    /// Double at 24–31, placed directly after the bytes given to myColor.
    /// </summary>
    [FieldOffset(24)]
    public double myWidth;
    /// <summary>
    /// Byte at 32 rather than a bool, so it reads back exactly the number stored there, 0 to 255.
    /// Any test of the flag has to decide for itself how nonzero values other than 1 count.
    /// </summary>
    [FieldOffset(32)]
    public byte myColorToBeUsed;
    /// <summary>
    /// Byte at 33, right after the colour flag. Bytes 34–39 stay unnamed up to the declared size of
    /// 40.
    /// </summary>
    [FieldOffset(33)]
    public byte myWidthToBeUsed;
}
// Named fields at the offsets of the OpenCascade 64-bit class layout (wrappers read them by name).
[StructLayout(LayoutKind.Explicit, Size = 544)]
[NativeCppClass]
public partial struct AIS_Axis
{
    /// <summary>
    /// Plain int at 536–539 rather than an enum, so callers compare it against integer constants of
    /// their own. The struct is declared 544 bytes so that it reaches past this field and the flag
    /// after it.
    /// </summary>
    [FieldOffset(536)]
    public int myTypeOfAxis;
    /// <summary>
    /// One byte at 540, holding the raw stored value. Bytes 541–543 fill the struct out to its
    /// declared size of 544.
    /// </summary>
    [FieldOffset(540)]
    public byte isXYZAxis;
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct AIS_BadEdgeFilter
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct AIS_BaseAnimationObject
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct AIS_C0RegularityFilter
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct AIS_CameraFrustum
{
}
// Named fields at the offsets of the OpenCascade 64-bit class layout (wrappers read them by name).
[StructLayout(LayoutKind.Explicit, Size = 504)]
[NativeCppClass]
public partial struct AIS_Circle
{
    /// <summary>
    /// Double at 480–487, paired with myULast. Nothing in this struct checks that myUFirst stays
    /// below myULast, so any writer that needs that order must keep it itself.
    /// </summary>
    [FieldOffset(480)]
    public double myUFirst;
    /// <summary>
    /// Double at 488–495, ending where the two one-byte flags begin.
    /// </summary>
    [FieldOffset(488)]
    public double myULast;
    /// <summary>
    /// Byte at 496. As a byte it keeps the raw stored value, so a reader decides how anything other
    /// than 0 and 1 counts.
    /// </summary>
    [FieldOffset(496)]
    public byte myIsUVSet;
    /// <summary>
    /// Byte at 497, next to myIsUVSet. Bytes 498–503 are unnamed, and the struct ends at its
    /// declared size of 504.
    /// </summary>
    [FieldOffset(497)]
    public byte myIsFilledCircleSens;
}
[StructLayout(LayoutKind.Sequential, Size = 480)]
[NativeCppClass]
public partial struct AIS_ColorScale
{
}
[StructLayout(LayoutKind.Sequential, Size = 280)]
[NativeCppClass]
public partial struct AIS_ColoredDrawer
{
}
[StructLayout(LayoutKind.Sequential, Size = 440)]
[NativeCppClass]
internal partial struct AIS_ColoredShape
{
}
[StructLayout(LayoutKind.Sequential, Size = 296)]
[NativeCppClass]
public partial struct AIS_ConnectedInteractive
{
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public partial struct AIS_ExclusionFilter
{
}
// Named fields at the offsets of the OpenCascade 64-bit class layout (wrappers read them by name).
[StructLayout(LayoutKind.Explicit, Size = 72)]
[NativeCppClass]
public partial struct AIS_GlobalStatus
{
    /// <summary>
    /// Int at 16–19. Bytes 20–55 between it and status have no name and can only be reached as raw
    /// memory through a byte pointer.
    /// </summary>
    [FieldOffset(16)]
    public int myDM;
    /// <summary>
    /// Byte at 56, read and written as a raw number with no enum type attached.
    /// </summary>
    [FieldOffset(56)]
    public byte status;
    /// <summary>
    /// Byte at 57, next to status. The 14 bytes from 58 to 71 complete the declared size of 72.
    /// </summary>
    [FieldOffset(57)]
    public byte subintensity;
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct AIS_GraphicTool
{
}
// Named fields at the offsets of the OpenCascade 64-bit class layout (wrappers read them by name).
[StructLayout(LayoutKind.Explicit, Size = 256)]
[NativeCppClass]
internal unsafe partial struct AIS_InteractiveContext
{
    /// <summary>
    /// Untyped pointer at 64, eight bytes wide in a 64-bit process. Callers have to cast it to the
    /// type they expect before use, and must test for null before dereferencing.
    /// </summary>
    [FieldOffset(64)]
    public void* mgrSelector;
    /// <summary>
    /// Byte flag at 104, stored as a raw number rather than a bool.
    /// </summary>
    [FieldOffset(104)]
    public byte hasHlrOnBeforeRemoveAll;
    /// <summary>
    /// Untyped pointer at 128. Like mgrSelector it carries no type, so the cast at the point of use
    /// decides how the target is read.
    /// </summary>
    [FieldOffset(128)]
    public void* myDefaultDrawer;
    /// <summary>
    /// An NCollection_BaseSequence embedded by value in bytes 192–239, its full 48-byte explicit
    /// size. Its own mySize at offset 40 therefore sits at absolute offset 232 of the context, and
    /// taking this field's address yields a pointer into the native sequence rather than a copy.
    /// </summary>
    [FieldOffset(192)]
    public global::NCollection_BaseSequence myDetectedSeq;
    /// <summary>
    /// Int at 240–243, directly after the 48 bytes of myDetectedSeq (192 + 48 = 240). Bytes 244–247
    /// stay unnamed before pickingStrategy.
    /// </summary>
    [FieldOffset(240)]
    public int myDetectedSeqIter;
    /// <summary>
    /// Enum field at 248. SelectMgr_PickingStrategy has the default int underlying type, so it
    /// takes bytes 248–251, and the two flag bytes follow at 252.
    /// </summary>
    [FieldOffset(248)]
    public global::SelectMgr_PickingStrategy pickingStrategy;
    /// <summary>
    /// Byte at 252, stored as a raw number.
    /// </summary>
    [FieldOffset(252)]
    public byte automaticHilight;
    /// <summary>
    /// Byte at 253. Bytes 254 and 255 close out the declared size of 256.
    /// </summary>
    [FieldOffset(253)]
    public byte myToActivateStandardModes;
}
// Named fields at the offsets of the OpenCascade 64-bit class layout (wrappers read them by name).
[StructLayout(LayoutKind.Explicit, Size = 464)]
[NativeCppClass]
internal unsafe partial struct AIS_InteractiveObject
{
    /// <summary>
    /// Typed pointer at 448–455, so code can follow it straight to context fields such as
    /// myDetectedSeq without a cast. A null value has to be tested before it is dereferenced,
    /// because dereferencing null faults.
    /// </summary>
    [FieldOffset(448)]
    public global::AIS_InteractiveContext* myAISContext;
    /// <summary>
    /// Untyped pointer at 456–463, ending exactly at the declared size of 464.
    /// </summary>
    [FieldOffset(456)]
    public void* myOwner;
}
/// <summary>
/// Int-backed enum with seven values, 0 to 6. Each value has two names, a long
/// AIS_KindOfInteractive_ form and a short AIS_KOI_ alias, so there are fourteen names in all.
/// </summary>
internal enum AIS_KindOfInteractive
{
    /// <summary>
    /// Value 0, the default of a zero-filled field of this type.
    /// </summary>
    AIS_KindOfInteractive_None,
    /// <summary>
    /// Value 1, second in declaration order.
    /// </summary>
    AIS_KindOfInteractive_Datum,
    /// <summary>
    /// Value 2.
    /// </summary>
    AIS_KindOfInteractive_Shape,
    /// <summary>
    /// Value 3.
    /// </summary>
    AIS_KindOfInteractive_Object,
    /// <summary>
    /// Value 4.
    /// </summary>
    AIS_KindOfInteractive_Relation,
    /// <summary>
    /// Value 5.
    /// </summary>
    AIS_KindOfInteractive_Dimension,
    /// <summary>
    /// Value 6, the last implicitly numbered member. Inserting a member above it would renumber it
    /// along with every member after the insertion point.
    /// </summary>
    AIS_KindOfInteractive_LightSource,
    /// <summary>
    /// Alias of value 0. Each short name is defined from a long member rather than from a number,
    /// so the two names of a pair stay equal even if the long list is renumbered.
    /// </summary>
    AIS_KOI_None = AIS_KindOfInteractive_None,
    /// <summary>
    /// Alias of value 1.
    /// </summary>
    AIS_KOI_Datum = AIS_KindOfInteractive_Datum,
    /// <summary>
    /// Alias of value 2. Enum.ToString on 2 may return either this name or the long one, so code
    /// should compare values rather than names.
    /// </summary>
    AIS_KOI_Shape = AIS_KindOfInteractive_Shape,
    /// <summary>
    /// Alias of value 3.
    /// </summary>
    AIS_KOI_Object = AIS_KindOfInteractive_Object,
    /// <summary>
    /// Alias of value 4.
    /// </summary>
    AIS_KOI_Relation = AIS_KindOfInteractive_Relation,
    /// <summary>
    /// Alias of value 5.
    /// </summary>
    AIS_KOI_Dimension = AIS_KindOfInteractive_Dimension,
    /// <summary>
    /// Alias of value 6, the highest value of the type.
    /// </summary>
    AIS_KOI_LightSource = AIS_KindOfInteractive_LightSource,
}
[StructLayout(LayoutKind.Sequential, Size = 480)]
[NativeCppClass]
public partial struct AIS_LightSource
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct AIS_LightSourceOwner
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct AIS_Line
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct AIS_ManipulatorObjectSequence
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct AIS_ManipulatorOwner
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct AIS_MediaPlayer
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct AIS_MultipleConnectedInteractive
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct AIS_NListOfEntityOwner
{
}
/// <summary>
/// Three int values, 0 to 2, numbered in declaration order. AIS_ViewController keeps one of them in
/// its myNavMode field, which takes four bytes.
/// </summary>
public enum AIS_NavigationMode
{
    /// <summary>
    /// Value 0, so a zero-filled controller starts in this mode.
    /// </summary>
    AIS_NavigationMode_Orbit,
    /// <summary>
    /// Value 1.
    /// </summary>
    AIS_NavigationMode_FirstPersonFlight,
    /// <summary>
    /// Value 2, the highest defined. A larger integer cast to this type names no member, and
    /// Enum.IsDefined returns false for it.
    /// </summary>
    AIS_NavigationMode_FirstPersonWalk,
}
[StructLayout(LayoutKind.Sequential, Size = 392)]
[NativeCppClass]
public partial struct AIS_Plane
{
}
[StructLayout(LayoutKind.Sequential, Size = 320)]
[NativeCppClass]
public partial struct AIS_PlaneTrihedron
{
}
[StructLayout(LayoutKind.Sequential, Size = 304)]
[NativeCppClass]
internal partial struct AIS_Point
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct AIS_PointCloud
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct AIS_PointCloudOwner
{
}
/// <summary>
/// Five int values, 0 to 4, numbered in declaration order. AIS_ViewController holds one of them in
/// myRotationMode.
/// </summary>
public enum AIS_RotationMode
{
    /// <summary>
    /// Value 0, the mode a zero-filled myRotationMode field reads as.
    /// </summary>
    AIS_RotationMode_BndBoxActive,
    /// <summary>
    /// Value 1.
    /// </summary>
    AIS_RotationMode_PickLast,
    /// <summary>
    /// Value 2.
    /// </summary>
    AIS_RotationMode_PickCenter,
    /// <summary>
    /// Value 3.
    /// </summary>
    AIS_RotationMode_CameraAt,
    /// <summary>
    /// Value 4, the last member. Inserting a member earlier would shift it.
    /// </summary>
    AIS_RotationMode_BndBoxScene,
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct AIS_RubberBand
{
}
// Named fields at the offsets of the OpenCascade 64-bit class layout (wrappers read them by name).
[StructLayout(LayoutKind.Explicit, Size = 80)]
[NativeCppClass]
public unsafe partial struct AIS_Selection
{
    /// <summary>
    /// Untyped pointer at 56–63. It has to be cast before use and tested for null.
    /// </summary>
    [FieldOffset(56)]
    public void* myFirst;
    /// <summary>
    /// Untyped pointer at 64–71, directly after myFirst.
    /// </summary>
    [FieldOffset(64)]
    public void* myCurrent;
    /// <summary>
    /// Int at 72–75. Bytes 76–79 round the struct up to its declared size of 80.
    /// </summary>
    [FieldOffset(72)]
    public int myExtent;
}
/// <summary>
/// Int enum whose first member is set explicitly to -1, with Replace reset to 0 so the remaining
/// members count up from there: Add 1, Remove 2, XOR 3, Clear 4, ReplaceExtra 5.
/// </summary>
public enum AIS_SelectionScheme
{
    /// <summary>
    /// -1, the only negative value. A zero-filled field of this type reads as Replace, not as this
    /// member.
    /// </summary>
    AIS_SelectionScheme_UNKNOWN = -1,
    /// <summary>
    /// Explicitly 0. Without the initializer it would still follow UNKNOWN as -1 + 1 = 0, but the
    /// explicit value keeps every later number fixed if UNKNOWN is changed.
    /// </summary>
    AIS_SelectionScheme_Replace = 0,
    /// <summary>
    /// Value 1.
    /// </summary>
    AIS_SelectionScheme_Add,
    /// <summary>
    /// Value 2.
    /// </summary>
    AIS_SelectionScheme_Remove,
    /// <summary>
    /// Value 3.
    /// </summary>
    AIS_SelectionScheme_XOR,
    /// <summary>
    /// Value 4.
    /// </summary>
    AIS_SelectionScheme_Clear,
    /// <summary>
    /// Value 5, the last member.
    /// </summary>
    AIS_SelectionScheme_ReplaceExtra,
}
[StructLayout(LayoutKind.Sequential, Size = 56)]
[NativeCppClass]
internal partial struct AIS_Shape
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct AIS_SignatureFilter
{
}
[StructLayout(LayoutKind.Sequential, Size = 416)]
[NativeCppClass]
public partial struct AIS_TextLabel
{
}
[StructLayout(LayoutKind.Sequential, Size = 472)]
[NativeCppClass]
internal partial struct AIS_TexturedShape
{
}
// Named fields at the offsets of the OpenCascade 64-bit class layout (wrappers read them by name).
[StructLayout(LayoutKind.Explicit, Size = 496)]
[NativeCppClass]
public partial struct AIS_Triangulation
{
    /// <summary>
    /// Int at 480–483, held as a raw number. Bytes 484–495 are unnamed up to the declared size of
    /// 496.
    /// </summary>
    [FieldOffset(480)]
    public int myFlagColor;
}
[StructLayout(LayoutKind.Sequential, Size = 400)]
[NativeCppClass]
public partial struct AIS_Trihedron
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct AIS_TrihedronOwner
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct AIS_TypeFilter
{
}
/// <summary>
/// Three int values, 0 to 2. AIS_TOI_Both is a value of its own, 2, and not IsoU | IsoV (0 | 1 =
/// 1), so the members cannot be combined as bit flags.
/// </summary>
public enum AIS_TypeOfIso
{
    /// <summary>
    /// Value 0, the default of a zero-filled field.
    /// </summary>
    AIS_TOI_IsoU,
    /// <summary>
    /// Value 1.
    /// </summary>
    AIS_TOI_IsoV,
    /// <summary>
    /// Value 2. Test for it with equality, not with a bit mask.
    /// </summary>
    AIS_TOI_Both,
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct AIS_ViewController
{
}
[StructLayout(LayoutKind.Sequential, Size = 472)]
[NativeCppClass]
public partial struct AIS_ViewCube
{
}
// Named fields at the offsets of the OpenCascade 64-bit class layout (wrappers read them by name).
[StructLayout(LayoutKind.Explicit, Size = 48)]
[NativeCppClass]
public partial struct AIS_ViewCubeOwner
{
    /// <summary>
    /// Int at 40–43, stored as a raw number. Bytes 44–47 finish the declared size of 48.
    /// </summary>
    [FieldOffset(40)]
    public int myOrientation;
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct AIS_ViewInputBuffer
{
}
// Named fields at the offsets of the OpenCascade 64-bit class layout (wrappers read them by name).
[StructLayout(LayoutKind.Explicit, Size = 152)]
[NativeCppClass]
public partial struct AIS_WalkDelta
{
    /// <summary>
    /// Byte at 144, the first of four one-byte flags packed at 144–147. The 144 bytes before them
    /// are not named.
    /// </summary>
    [FieldOffset(144)]
    public byte _IsDefined;
    /// <summary>
    /// Byte at 145.
    /// </summary>
    [FieldOffset(145)]
    public byte _IsJumping;
    /// <summary>
    /// Byte at 146.
    /// </summary>
    [FieldOffset(146)]
    public byte _IsCrouching;
    /// <summary>
    /// Byte at 147. Bytes 148–151 are unnamed up to the declared size of 152.
    /// </summary>
    [FieldOffset(147)]
    public byte _IsRunning;
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct AIS_WalkPart
{
}
// Named fields at the offsets of the OpenCascade 64-bit class layout (wrappers read them by name).
[StructLayout(LayoutKind.Explicit, Size = 496)]
[NativeCppClass]
public partial struct AIS_XRTrackedDevice
{
    /// <summary>
    /// A Quantity_Color value embedded at 464. It is internal because Quantity_Color is internal,
    /// and C# rejects a public field whose type is less accessible. Quantity_Color is declared here
    /// with size 8, so this field covers 464–471, and bytes 472–479 before myLength stay unnamed.
    /// </summary>
    [FieldOffset(464)]
    internal global::Quantity_Color myLaserColor;
    /// <summary>
    /// Float at 480–483, four bytes rather than a double.
    /// </summary>
    [FieldOffset(480)]
    public float myLength;
    /// <summary>
    /// Float at 484–487, directly after myLength.
    /// </summary>
    [FieldOffset(484)]
    public float myUnitFactor;
    /// <summary>
    /// Enum at 488. Aspect_XRTrackedDeviceRole is int-backed, so it fills 488–491, and bytes
    /// 492–495 close the declared size of 496.
    /// </summary>
    [FieldOffset(488)]
    public global::Aspect_XRTrackedDeviceRole myRole;

    /// <summary>
    /// Copies a colour into myLaserColor. Because this is a method on a struct, it writes into
    /// whatever instance it is called on: through a pointer to the native device it changes native
    /// memory, but on a local copy it changes only that copy. The ref parameter avoids copying the
    /// argument on the way in.
    /// </summary>
    internal void SetLaserColor(ref global::Quantity_Color theColor)
    {
        // Plain struct assignment: the whole Quantity_Color value, as this assembly declares it,
        // is copied to offset 464. The colour is not validated here.
        myLaserColor = theColor;
    }

    /// <summary>
    /// Sets myLength under the same struct rule as SetLaserColor. Call it through a pointer or a
    /// ref to the native object, because on a copied value the change is lost.
    /// </summary>
    public void SetLaserLength(float theLength)
    {
        // Stores the float unchanged. A zero, negative or NaN length is not rejected here.
        myLength = theLength;
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Adaptor2d_Curve2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Adaptor2d_Line2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Adaptor2d_OffsetCurve
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct Adaptor3d_Curve
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Adaptor3d_CurveOnSurface
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Adaptor3d_HSurfaceTool
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Adaptor3d_HVertex
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Adaptor3d_IsoCurve
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Adaptor3d_Surface
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Adaptor3d_TopolTool
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct AncestorsLinkage
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct ArrayBlock
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct AsciiStringIteratorHandle
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct AsciiStringListHandle
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Aspect_AspectFillAreaDefinitionError
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Aspect_AspectLineDefinitionError
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Aspect_AspectMarkerDefinitionError
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Aspect_Background
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Aspect_CircularGrid
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Aspect_DisplayConnectionDefinitionError
{
}
/// <summary>
/// Four int values, 0 to 3, numbered in declaration order.
/// </summary>
public enum Aspect_FillMethod
{
    /// <summary>
    /// Value 0, so a zero-filled field reads as this method.
    /// </summary>
    Aspect_FM_NONE,
    /// <summary>
    /// Value 1.
    /// </summary>
    Aspect_FM_CENTERED,
    /// <summary>
    /// Value 2.
    /// </summary>
    Aspect_FM_TILED,
    /// <summary>
    /// Value 3, the last member.
    /// </summary>
    Aspect_FM_STRETCH,
}
[StructLayout(LayoutKind.Sequential, Size = 40)]
[NativeCppClass]
public partial struct Aspect_GenId
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Aspect_GradientBackground
{
}
/// <summary>
/// Ten int values, 0 to 9, assigned in declaration order with no explicit initializers.
/// </summary>
public enum Aspect_GradientFillMethod
{
    /// <summary>
    /// Value 0, the default of a zero-filled field.
    /// </summary>
    Aspect_GradientFillMethod_None,
    /// <summary>
    /// Value 1.
    /// </summary>
    Aspect_GradientFillMethod_Horizontal,
    /// <summary>
    /// Value 2.
    /// </summary>
    Aspect_GradientFillMethod_Vertical,
    /// <summary>
    /// Value 3.
    /// </summary>
    Aspect_GradientFillMethod_Diagonal1,
    /// <summary>
    /// Value 4.
    /// </summary>
    Aspect_GradientFillMethod_Diagonal2,
    /// <summary>
    /// Value 5.
    /// </summary>
    Aspect_GradientFillMethod_Corner1,
    /// <summary>
    /// Value 6.
    /// </summary>
    Aspect_GradientFillMethod_Corner2,
    /// <summary>
    /// Value 7.
    /// </summary>
    Aspect_GradientFillMethod_Corner3,
    /// <summary>
    /// Value 8.
    /// </summary>
    Aspect_GradientFillMethod_Corner4,
    /// <summary>
    /// Value 9, the last. Inserting a member earlier would shift it.
    /// </summary>
    Aspect_GradientFillMethod_Elliptical,
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Aspect_GraphicDeviceDefinitionError
{
}
[StructLayout(LayoutKind.Sequential, Size = 72)]
[NativeCppClass]
public partial struct Aspect_Grid
{
}
/// <summary>
/// Three int values, 0 to 2. None is 2 here, so a zero-filled field reads as Lines, not as None.
/// </summary>
public enum Aspect_GridDrawMode
{
    /// <summary>
    /// Value 0, the default.
    /// </summary>
    Aspect_GDM_Lines,
    /// <summary>
    /// Value 1.
    /// </summary>
    Aspect_GDM_Points,
    /// <summary>
    /// Value 2. The "none" choice is not the zero default, so a cleared field does not select it.
    /// </summary>
    Aspect_GDM_None,
}
/// <summary>
/// Two int values, 0 and 1.
/// </summary>
public enum Aspect_GridType
{
    /// <summary>
    /// Value 0, the default of a zero-filled field.
    /// </summary>
    Aspect_GT_Rectangular,
    /// <summary>
    /// Value 1.
    /// </summary>
    Aspect_GT_Circular,
}
/// <summary>
/// Fourteen int values, 0 to 13, in declaration order.
/// </summary>
public enum Aspect_HatchStyle
{
    /// <summary>
    /// Value 0, so a zero-filled field reads as this style.
    /// </summary>
    Aspect_HS_SOLID,
    /// <summary>
    /// Value 1.
    /// </summary>
    Aspect_HS_HORIZONTAL,
    /// <summary>
    /// Value 2.
    /// </summary>
    Aspect_HS_HORIZONTAL_WIDE,
    /// <summary>
    /// Value 3.
    /// </summary>
    Aspect_HS_VERTICAL,
    /// <summary>
    /// Value 4.
    /// </summary>
    Aspect_HS_VERTICAL_WIDE,
    /// <summary>
    /// Value 5.
    /// </summary>
    Aspect_HS_DIAGONAL_45,
    /// <summary>
    /// Value 6.
    /// </summary>
    Aspect_HS_DIAGONAL_45_WIDE,
    /// <summary>
    /// Value 7.
    /// </summary>
    Aspect_HS_DIAGONAL_135,
    /// <summary>
    /// Value 8.
    /// </summary>
    Aspect_HS_DIAGONAL_135_WIDE,
    /// <summary>
    /// Value 9.
    /// </summary>
    Aspect_HS_GRID,
    /// <summary>
    /// Value 10.
    /// </summary>
    Aspect_HS_GRID_WIDE,
    /// <summary>
    /// Value 11.
    /// </summary>
    Aspect_HS_GRID_DIAGONAL,
    /// <summary>
    /// Value 12, the last style before the count.
    /// </summary>
    Aspect_HS_GRID_DIAGONAL_WIDE,
    /// <summary>
    /// Value 13, equal to the number of styles declared before it (0 to 12). A loop over i &lt;
    /// (int)Aspect_HS_NB visits each style once.
    /// </summary>
    Aspect_HS_NB,
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Aspect_IdentDefinitionError
{
}
/// <summary>
/// Starts at -1 and resets to 0 at SOLID. The rest follow as HATCH 1, HIDDENLINE 2 and POINT 3.
/// </summary>
public enum Aspect_InteriorStyle
{
    /// <summary>
    /// -1. A zero-filled field of this type reads as SOLID, not as this member.
    /// </summary>
    Aspect_IS_EMPTY = -1,
    /// <summary>
    /// Explicitly 0, the default value.
    /// </summary>
    Aspect_IS_SOLID = 0,
    /// <summary>
    /// Value 1.
    /// </summary>
    Aspect_IS_HATCH,
    /// <summary>
    /// Value 2.
    /// </summary>
    Aspect_IS_HIDDENLINE,
    /// <summary>
    /// Value 3, the last member.
    /// </summary>
    Aspect_IS_POINT,
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Aspect_OpenVRSession
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Aspect_RectangularGrid
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct Aspect_ScrollDelta
{
}
[StructLayout(LayoutKind.Sequential, Size = 48)]
[NativeCppClass]
public partial struct Aspect_SkydomeBackground
{
}
[StructLayout(LayoutKind.Sequential, Size = 40)]
[NativeCppClass]
public partial struct Aspect_Touch
{
}
[StructLayout(LayoutKind.Sequential, Size = 176)]
[NativeCppClass]
public partial struct Aspect_TrackedDevicePose
{
}
/// <summary>
/// Two int values, 0 and 1.
/// </summary>
public enum Aspect_TypeOfDeflection
{
    /// <summary>
    /// Value 0, the default.
    /// </summary>
    Aspect_TOD_RELATIVE,
    /// <summary>
    /// Value 1.
    /// </summary>
    Aspect_TOD_ABSOLUTE,
}
/// <summary>
/// Six int values, 0 to 5, in declaration order.
/// </summary>
public enum Aspect_TypeOfDisplayText
{
    /// <summary>
    /// Value 0, the default.
    /// </summary>
    Aspect_TODT_NORMAL,
    /// <summary>
    /// Value 1.
    /// </summary>
    Aspect_TODT_SUBTITLE,
    /// <summary>
    /// Value 2.
    /// </summary>
    Aspect_TODT_DEKALE,
    /// <summary>
    /// Value 3.
    /// </summary>
    Aspect_TODT_BLEND,
    /// <summary>
    /// Value 4.
    /// </summary>
    Aspect_TODT_DIMENSION,
    /// <summary>
    /// Value 5, the last member.
    /// </summary>
    Aspect_TODT_SHADOW,
}
/// <summary>
/// Three int values, 0 to 2. PrsMgr_PresentableObject stores one at offset 320 as
/// myCurrentFacingModel, four bytes wide, so the float at 324 follows it directly.
/// </summary>
public enum Aspect_TypeOfFacingModel
{
    /// <summary>
    /// Value 0, read from a zero-filled myCurrentFacingModel.
    /// </summary>
    Aspect_TOFM_BOTH_SIDE,
    /// <summary>
    /// Value 1.
    /// </summary>
    Aspect_TOFM_BACK_SIDE,
    /// <summary>
    /// Value 2.
    /// </summary>
    Aspect_TOFM_FRONT_SIDE,
}
/// <summary>
/// Starts at -1, resets to 0 at SOLID, and adds two short aliases, Solid for 0 and Dash for 1.
/// </summary>
internal enum Aspect_TypeOfLine
{
    /// <summary>
    /// -1. A zero-filled field reads as SOLID instead of this member.
    /// </summary>
    Aspect_TOL_EMPTY = -1,
    /// <summary>
    /// Explicitly 0.
    /// </summary>
    Aspect_TOL_SOLID = 0,
    /// <summary>
    /// Value 1.
    /// </summary>
    Aspect_TOL_DASH,
    /// <summary>
    /// Value 2.
    /// </summary>
    Aspect_TOL_DOT,
    /// <summary>
    /// Value 3.
    /// </summary>
    Aspect_TOL_DOTDASH,
    /// <summary>
    /// Value 4, the last numbered member.
    /// </summary>
    Aspect_TOL_USERDEFINED,
    /// <summary>
    /// Alias of 0, defined from the long name so it follows any renumbering. Enum.ToString on 0 may
    /// yield either name.
    /// </summary>
    Solid = Aspect_TOL_SOLID,
    /// <summary>
    /// Alias of 1, tied to Aspect_TOL_DASH in the same way.
    /// </summary>
    Dash = Aspect_TOL_DASH,
}
/// <summary>
/// Starts at -1, resets to 0 at POINT, numbers the rest 1 to 13, and adds the aliases O (4) and
/// OPlus (6).
/// </summary>
internal enum Aspect_TypeOfMarker
{
    /// <summary>
    /// -1. A zero-filled field reads as POINT, not as this member.
    /// </summary>
    Aspect_TOM_EMPTY = -1,
    /// <summary>
    /// Explicitly 0, the default.
    /// </summary>
    Aspect_TOM_POINT = 0,
    /// <summary>
    /// Value 1.
    /// </summary>
    Aspect_TOM_PLUS,
    /// <summary>
    /// Value 2.
    /// </summary>
    Aspect_TOM_STAR,
    /// <summary>
    /// Value 3.
    /// </summary>
    Aspect_TOM_X,
    /// <summary>
    /// Value 4, also named O below.
    /// </summary>
    Aspect_TOM_O,
    /// <summary>
    /// Value 5.
    /// </summary>
    Aspect_TOM_O_POINT,
    /// <summary>
    /// Value 6, also named OPlus below.
    /// </summary>
    Aspect_TOM_O_PLUS,
    /// <summary>
    /// Value 7.
    /// </summary>
    Aspect_TOM_O_STAR,
    /// <summary>
    /// Value 8.
    /// </summary>
    Aspect_TOM_O_X,
    /// <summary>
    /// Value 9.
    /// </summary>
    Aspect_TOM_RING1,
    /// <summary>
    /// Value 10.
    /// </summary>
    Aspect_TOM_RING2,
    /// <summary>
    /// Value 11.
    /// </summary>
    Aspect_TOM_RING3,
    /// <summary>
    /// Value 12.
    /// </summary>
    Aspect_TOM_BALL,
    /// <summary>
    /// Value 13, the highest value.
    /// </summary>
    Aspect_TOM_USERDEFINED,
    /// <summary>
    /// Alias of Aspect_TOM_O, value 4. ToString on 4 may give either name.
    /// </summary>
    O = Aspect_TOM_O,
    /// <summary>
    /// Alias of Aspect_TOM_O_PLUS, value 6.
    /// </summary>
    OPlus = Aspect_TOM_O_PLUS,
}
/// <summary>
/// Two int values, 0 and 1.
/// </summary>
public enum Aspect_TypeOfStyleText
{
    /// <summary>
    /// Value 0, the default.
    /// </summary>
    Aspect_TOST_NORMAL,
    /// <summary>
    /// Value 1.
    /// </summary>
    Aspect_TOST_ANNOTATION,
}
/// <summary>
/// Explicit hex values. TOP, BOTTOM, LEFT and RIGHT each take their own bit (1, 2, 4, 8), and each
/// corner is the OR of one vertical and one horizontal bit. There is no [Flags] attribute, so
/// ToString on an unnamed combination such as 3 prints the number.
/// </summary>
public enum Aspect_TypeOfTriedronPosition
{
    /// <summary>
    /// 0, with no bit set. It is also the default of a zero-filled field.
    /// </summary>
    Aspect_TOTP_CENTER = 0x0000,
    /// <summary>
    /// Bit 0, value 1.
    /// </summary>
    Aspect_TOTP_TOP = 0x0001,
    /// <summary>
    /// Bit 1, value 2.
    /// </summary>
    Aspect_TOTP_BOTTOM = 0x0002,
    /// <summary>
    /// Bit 2, value 4.
    /// </summary>
    Aspect_TOTP_LEFT = 0x0004,
    /// <summary>
    /// Bit 3, value 8.
    /// </summary>
    Aspect_TOTP_RIGHT = 0x0008,
    /// <summary>
    /// 6 = LEFT (4) | BOTTOM (2).
    /// </summary>
    Aspect_TOTP_LEFT_LOWER = 0x0006,
    /// <summary>
    /// 5 = LEFT (4) | TOP (1).
    /// </summary>
    Aspect_TOTP_LEFT_UPPER = 0x0005,
    /// <summary>
    /// 0x0A = 10 = RIGHT (8) | BOTTOM (2).
    /// </summary>
    Aspect_TOTP_RIGHT_LOWER = 0x000A,
    /// <summary>
    /// 9 = RIGHT (8) | TOP (1). Testing (value &amp; Aspect_TOTP_TOP) != 0 is true for TOP,
    /// LEFT_UPPER and RIGHT_UPPER alike.
    /// </summary>
    Aspect_TOTP_RIGHT_UPPER = 0x0009,
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Aspect_Window
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Aspect_WindowDefinitionError
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Aspect_WindowError
{
}
[StructLayout(LayoutKind.Sequential, Size = 248)]
[NativeCppClass]
public partial struct Aspect_WindowInputListener
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct Aspect_XRAction
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct Aspect_XRActionSet
{
}
[StructLayout(LayoutKind.Sequential, Size = 48)]
[NativeCppClass]
public partial struct Aspect_XRAnalogActionData
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct Aspect_XRDigitalActionData
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct Aspect_XRHapticActionData
{
}
[StructLayout(LayoutKind.Sequential, Size = 184)]
[NativeCppClass]
public partial struct Aspect_XRPoseActionData
{
}
[StructLayout(LayoutKind.Sequential, Size = 368)]
[NativeCppClass]
public partial struct Aspect_XRSession
{
}
/// <summary>
/// Four int values, 0 to 3. AIS_XRTrackedDevice.myRole at offset 488 holds one of them in four
/// bytes.
/// </summary>
public enum Aspect_XRTrackedDeviceRole
{
    /// <summary>
    /// Value 0, read from a zero-filled myRole.
    /// </summary>
    Aspect_XRTrackedDeviceRole_Head,
    /// <summary>
    /// Value 1.
    /// </summary>
    Aspect_XRTrackedDeviceRole_LeftHand,
    /// <summary>
    /// Value 2.
    /// </summary>
    Aspect_XRTrackedDeviceRole_RightHand,
    /// <summary>
    /// Value 3, the last member.
    /// </summary>
    Aspect_XRTrackedDeviceRole_Other,
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct AttributeCollection
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct AttributeHolder
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct AxisAspectOwner
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BOPAlgo_Algo
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BOPAlgo_BOP
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BOPAlgo_Builder
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BOPAlgo_BuilderShape
{
}
/// <summary>
/// Three int values, 0 to 2. BOPAlgo_Builder stores one as myGlue.
/// </summary>
public enum BOPAlgo_GlueEnum
{
    /// <summary>
    /// Value 0, read from a zero-filled myGlue.
    /// </summary>
    BOPAlgo_GlueOff,
    /// <summary>
    /// Value 1.
    /// </summary>
    BOPAlgo_GlueShift,
    /// <summary>
    /// Value 2.
    /// </summary>
    BOPAlgo_GlueFull,
}
/// <summary>
/// Six int values, 0 to 5, with UNKNOWN last at 5 rather than at 0 or -1.
/// </summary>
public enum BOPAlgo_Operation
{
    /// <summary>
    /// Value 0, so a zero-filled field reads as this operation, not as UNKNOWN.
    /// </summary>
    BOPAlgo_COMMON,
    /// <summary>
    /// Value 1.
    /// </summary>
    BOPAlgo_FUSE,
    /// <summary>
    /// Value 2.
    /// </summary>
    BOPAlgo_CUT,
    /// <summary>
    /// Value 3.
    /// </summary>
    BOPAlgo_CUT21,
    /// <summary>
    /// Value 4.
    /// </summary>
    BOPAlgo_SECTION,
    /// <summary>
    /// Value 5. Inserting a member above would move it.
    /// </summary>
    BOPAlgo_UNKNOWN,
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct BOPAlgo_Options
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BOPAlgo_Splitter
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BOPAlgo_Tools
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BOPAlgo_ToolsProvider
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct BRepAdaptor_CompCurve
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct BRepAdaptor_Curve
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepAdaptor_Curve2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct BRepAdaptor_HArray1OfCurve
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct BRepAdaptor_Surface
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepAlgoAPI_Algo
{
}
[StructLayout(LayoutKind.Sequential, Size = 160)]
[NativeCppClass]
public partial struct BRepAlgoAPI_BooleanOperation
{
}
[StructLayout(LayoutKind.Sequential, Size = 128)]
[NativeCppClass]
public partial struct BRepAlgoAPI_BuilderAlgo
{
}
[StructLayout(LayoutKind.Sequential, Size = 88)]
[NativeCppClass]
public partial struct BRepAlgoAPI_Check
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct BRepAlgoAPI_Common
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct BRepAlgoAPI_Cut
{
}
[StructLayout(LayoutKind.Sequential, Size = 120)]
[NativeCppClass]
public partial struct BRepAlgoAPI_Defeaturing
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct BRepAlgoAPI_Fuse
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct BRepAlgoAPI_Section
{
}
[StructLayout(LayoutKind.Sequential, Size = 136)]
[NativeCppClass]
public partial struct BRepAlgoAPI_Splitter
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct BRepBndLib
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepBuilderAPI
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepBuilderAPI_MakeShapeOnMesh
{
}
/// <summary>
/// Four int values, 0 to 3.
/// </summary>
public enum BRepBuilderAPI_PipeError
{
    /// <summary>
    /// Value 0, the default of a zero-filled field.
    /// </summary>
    BRepBuilderAPI_PipeDone,
    /// <summary>
    /// Value 1.
    /// </summary>
    BRepBuilderAPI_PipeNotDone,
    /// <summary>
    /// Value 2.
    /// </summary>
    BRepBuilderAPI_PlaneNotIntersectGuide,
    /// <summary>
    /// Value 3, the last member.
    /// </summary>
    BRepBuilderAPI_ImpossibleContact,
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct BRepBuilderAPI_Transform
{
}
/// <summary>
/// Three int values, 0 to 2.
/// </summary>
public enum BRepBuilderAPI_TransitionMode
{
    /// <summary>
    /// Value 0, the default.
    /// </summary>
    BRepBuilderAPI_Transformed,
    /// <summary>
    /// Value 1.
    /// </summary>
    BRepBuilderAPI_RightCorner,
    /// <summary>
    /// Value 2.
    /// </summary>
    BRepBuilderAPI_RoundCorner,
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepBuilderAPI_VertexInspector
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct BRepCheck_Shell
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepCheck_Solid
{
}
/// <summary>
/// Thirty-seven int values, 0 to 36, in declaration order. Comparing a status against a member
/// compares these integers.
/// </summary>
internal enum BRepCheck_Status
{
    /// <summary>
    /// Value 0, so a zero-filled status reads as no error.
    /// </summary>
    BRepCheck_NoError,
    /// <summary>
    /// Value 1.
    /// </summary>
    BRepCheck_InvalidPointOnCurve,
    /// <summary>
    /// Value 2.
    /// </summary>
    BRepCheck_InvalidPointOnCurveOnSurface,
    /// <summary>
    /// Value 3.
    /// </summary>
    BRepCheck_InvalidPointOnSurface,
    /// <summary>
    /// Value 4.
    /// </summary>
    BRepCheck_No3DCurve,
    /// <summary>
    /// Value 5.
    /// </summary>
    BRepCheck_Multiple3DCurve,
    /// <summary>
    /// Value 6.
    /// </summary>
    BRepCheck_Invalid3DCurve,
    /// <summary>
    /// Value 7.
    /// </summary>
    BRepCheck_NoCurveOnSurface,
    /// <summary>
    /// Value 8.
    /// </summary>
    BRepCheck_InvalidCurveOnSurface,
    /// <summary>
    /// Value 9.
    /// </summary>
    BRepCheck_InvalidCurveOnClosedSurface,
    /// <summary>
    /// Value 10.
    /// </summary>
    BRepCheck_InvalidSameRangeFlag,
    /// <summary>
    /// Value 11.
    /// </summary>
    BRepCheck_InvalidSameParameterFlag,
    /// <summary>
    /// Value 12.
    /// </summary>
    BRepCheck_InvalidDegeneratedFlag,
    /// <summary>
    /// Value 13.
    /// </summary>
    BRepCheck_FreeEdge,
    /// <summary>
    /// Value 14.
    /// </summary>
    BRepCheck_InvalidMultiConnexity,
    /// <summary>
    /// Value 15.
    /// </summary>
    BRepCheck_InvalidRange,
    /// <summary>
    /// Value 16.
    /// </summary>
    BRepCheck_EmptyWire,
    /// <summary>
    /// Value 17.
    /// </summary>
    BRepCheck_RedundantEdge,
    /// <summary>
    /// Value 18.
    /// </summary>
    BRepCheck_SelfIntersectingWire,
    /// <summary>
    /// Value 19.
    /// </summary>
    BRepCheck_NoSurface,
    /// <summary>
    /// Value 20.
    /// </summary>
    BRepCheck_InvalidWire,
    /// <summary>
    /// Value 21.
    /// </summary>
    BRepCheck_RedundantWire,
    /// <summary>
    /// Value 22.
    /// </summary>
    BRepCheck_IntersectingWires,
    /// <summary>
    /// Value 23.
    /// </summary>
    BRepCheck_InvalidImbricationOfWires,
    /// <summary>
    /// Value 24.
    /// </summary>
    BRepCheck_EmptyShell,
    /// <summary>
    /// Value 25.
    /// </summary>
    BRepCheck_RedundantFace,
    /// <summary>
    /// Value 26.
    /// </summary>
    BRepCheck_InvalidImbricationOfShells,
    /// <summary>
    /// Value 27.
    /// </summary>
    BRepCheck_UnorientableShape,
    /// <summary>
    /// Value 28.
    /// </summary>
    BRepCheck_NotClosed,
    /// <summary>
    /// Value 29.
    /// </summary>
    BRepCheck_NotConnected,
    /// <summary>
    /// Value 30.
    /// </summary>
    BRepCheck_SubshapeNotInShape,
    /// <summary>
    /// Value 31.
    /// </summary>
    BRepCheck_BadOrientation,
    /// <summary>
    /// Value 32.
    /// </summary>
    BRepCheck_BadOrientationOfSubshape,
    /// <summary>
    /// Value 33.
    /// </summary>
    BRepCheck_InvalidPolygonOnTriangulation,
    /// <summary>
    /// Value 34.
    /// </summary>
    BRepCheck_InvalidToleranceValue,
    /// <summary>
    /// Value 35.
    /// </summary>
    BRepCheck_EnclosedRegion,
    /// <summary>
    /// Value 36, the last. Any insertion above would renumber it.
    /// </summary>
    BRepCheck_CheckFail,
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepCheck_Vertex
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepCheck_Wire
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepClass3d
{
}
[StructLayout(LayoutKind.Sequential, Size = 64)]
[NativeCppClass]
public partial struct BRepClass3d_Intersector3d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepClass3d_SClassifier
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepClass3d_SolidClassifier
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepClass3d_SolidExplorer
{
}
[StructLayout(LayoutKind.Sequential, Size = 96)]
[NativeCppClass]
public partial struct BRepClass3d_SolidPassiveClassifier
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct BRepExtrema_DistShapeShape
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepExtrema_DistanceSS
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepExtrema_ElementFilter
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepExtrema_ExtCC
{
}
[StructLayout(LayoutKind.Sequential, Size = 248)]
[NativeCppClass]
public partial struct BRepExtrema_ExtCF
{
}
[StructLayout(LayoutKind.Sequential, Size = 232)]
[NativeCppClass]
public partial struct BRepExtrema_ExtFF
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepExtrema_ExtPC
{
}
[StructLayout(LayoutKind.Sequential, Size = 968)]
[NativeCppClass]
public partial struct BRepExtrema_ExtPF
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepExtrema_Poly
{
}
[StructLayout(LayoutKind.Sequential, Size = 352)]
[NativeCppClass]
public partial struct BRepExtrema_ProximityValueTool
{
}
[StructLayout(LayoutKind.Sequential, Size = 152)]
[NativeCppClass]
public partial struct BRepExtrema_SelfIntersection
{
}
[StructLayout(LayoutKind.Sequential, Size = 88)]
[NativeCppClass]
public partial struct BRepExtrema_ShapeProximity
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepExtrema_SolutionElem
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepExtrema_UnCompatibleShape
{
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public partial struct BRepExtrema_VertexInspector
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepFeat
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepFeat_Builder
{
}
[StructLayout(LayoutKind.Sequential, Size = 256)]
[NativeCppClass]
public partial struct BRepFeat_Form
{
}
[StructLayout(LayoutKind.Sequential, Size = 64)]
[NativeCppClass]
public partial struct BRepFeat_Gluer
{
}
[StructLayout(LayoutKind.Sequential, Size = 536)]
[NativeCppClass]
public partial struct BRepFeat_MakeCylindricalHole
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepFeat_MakeDPrism
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepFeat_MakeLinearForm
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepFeat_MakePipe
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepFeat_MakePrism
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepFeat_MakeRevol
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepFeat_MakeRevolutionForm
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepFeat_RibSlot
{
}
[StructLayout(LayoutKind.Sequential, Size = 152)]
[NativeCppClass]
public partial struct BRepFeat_SplitShape
{
}
/// <summary>
/// Global enum with no members. It shares its name with an enum in the TELVIBEX.Occt namespace, and
/// inside that namespace the unqualified name binds there, so this one has to be written
/// global::BRepFeat_Status.
/// </summary>
public enum BRepFeat_Status
{
}
/// <summary>
/// No members. Enum.IsDefined returns false for every value of this type, including 0.
/// </summary>
public enum BRepFeat_StatusError
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepFill
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepFill_ACRLaw
{
}
[StructLayout(LayoutKind.Sequential, Size = 88)]
[NativeCppClass]
public partial struct BRepFill_AdvancedEvolved
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepFill_ApproxSeewing
{
}
[StructLayout(LayoutKind.Sequential, Size = 80)]
[NativeCppClass]
public partial struct BRepFill_CompatibleWires
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepFill_ComputeCLine
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepFill_Draft
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepFill_DraftLaw
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepFill_Edge3DLaw
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct BRepFill_EdgeFaceAndOrder
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepFill_EdgeOnSurfLaw
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepFill_Evolved
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct BRepFill_FaceAndOrder
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepFill_Filling
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepFill_LocationLaw
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepFill_OffsetWire
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepFill_Pipe
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepFill_PipeShell
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepFill_Section
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepFill_SectionPlacement
{
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public partial struct BRepFill_SequenceOfSection
{
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepFill_ShapeLaw
{
}
/// <summary>
/// Three int values, 0 to 2.
/// </summary>
public enum BRepFill_TransitionStyle
{
    /// <summary>
    /// Value 0, the default.
    /// </summary>
    BRepFill_Modified,
    /// <summary>
    /// Value 1.
    /// </summary>
    BRepFill_Right,
    /// <summary>
    /// Value 2.
    /// </summary>
    BRepFill_Round,
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepFill_TrimShellCorner
{
}
[StructLayout(LayoutKind.Sequential, Size = 48)]
[NativeCppClass]
public partial struct BRepFill_TrimSurfaceTool
{
}
/// <summary>
/// Three int values, 0 to 2.
/// </summary>
public enum BRepFill_TypeOfContact
{
    /// <summary>
    /// Value 0, the default of a zero-filled field.
    /// </summary>
    BRepFill_NoContact,
    /// <summary>
    /// Value 1.
    /// </summary>
    BRepFill_Contact,
    /// <summary>
    /// Value 2.
    /// </summary>
    BRepFill_ContactOnBorder,
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepFilletAPI_LocalOperation
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepFilletAPI_MakeChamfer
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepFilletAPI_MakeFillet
{
}
[StructLayout(LayoutKind.Sequential, Size = 136)]
[NativeCppClass]
public partial struct BRepFilletAPI_MakeFillet2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct BRepGProp
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepGProp_Cinert
{
}
[StructLayout(LayoutKind.Sequential, Size = 40)]
[NativeCppClass]
public partial struct BRepGProp_Domain
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepGProp_EdgeTool
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepGProp_Face
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepGProp_Gauss
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepGProp_MeshCinert
{
}
[StructLayout(LayoutKind.Sequential, Size = 136)]
[NativeCppClass]
public partial struct BRepGProp_MeshProps
{
    /// <summary>
    /// Nested in BRepGProp_MeshProps, so outside the struct it is named
    /// BRepGProp_MeshProps.BRepGProp_MeshObjType. It declares no members.
    /// </summary>
    public enum BRepGProp_MeshObjType
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepGProp_Sinert
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepGProp_Vinert
{
}
[StructLayout(LayoutKind.Sequential, Size = 136)]
[NativeCppClass]
public partial struct BRepGProp_VinertGK
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepIntCurveSurface_Inter
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepLProp
{
}
[StructLayout(LayoutKind.Sequential, Size = 144)]
[NativeCppClass]
public partial struct BRepLProp_CLProps
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepLProp_CurveTool
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepLProp_SLProps
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepLProp_SurfaceTool
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct BRepLib
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct BRepLib_CheckCurveOnSurface
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepLib_Command
{
}
/// <summary>
/// No members, so values exist only as cast integers such as (BRepLib_EdgeError)1.
/// </summary>
public enum BRepLib_EdgeError
{
}
/// <summary>
/// No members. The default 0 has no name, and ToString prints "0".
/// </summary>
public enum BRepLib_FaceError
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepLib_FindSurface
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepLib_FuseEdges
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepLib_MakeEdge
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepLib_MakeEdge2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepLib_MakeFace
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepLib_MakePolygon
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepLib_MakeShape
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepLib_MakeShell
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepLib_MakeSolid
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepLib_MakeVertex
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepLib_MakeWire
{
}
[StructLayout(LayoutKind.Sequential, Size = 40)]
[NativeCppClass]
public partial struct BRepLib_PointCloudShape
{
}
/// <summary>
/// No members. A switch over this type can only use cast integer constants as case labels.
/// </summary>
public enum BRepLib_ShellError
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepLib_ToolTriangulatedShape
{
}
[StructLayout(LayoutKind.Sequential, Size = 48)]
[NativeCppClass]
public partial struct BRepLib_ValidateEdge
{
}
/// <summary>
/// No members. The underlying type is int, so a field of this type takes four bytes.
/// </summary>
public enum BRepLib_WireError
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepOffsetAPI_DraftAngle
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepOffsetAPI_FindContigousEdges
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepOffsetAPI_MakeDraft
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepOffsetAPI_MakeEvolved
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepOffsetAPI_MakeFilling
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepOffsetAPI_MakeOffset
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepOffsetAPI_MakeOffsetShape
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepOffsetAPI_MakePipe
{
}
[StructLayout(LayoutKind.Sequential, Size = 48)]
[NativeCppClass]
public partial struct BRepOffsetAPI_MakePipeShell
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct BRepOffsetAPI_MakeThickSolid
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepOffsetAPI_MiddlePath
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepOffsetAPI_NormalProjection
{
}
[StructLayout(LayoutKind.Sequential, Size = 280)]
[NativeCppClass]
internal partial struct BRepOffsetAPI_ThruSections
{
}
[StructLayout(LayoutKind.Sequential, Size = 96)]
[NativeCppClass]
public partial struct BRepOffset_MakeLoops
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct BRepOffset_MakeOffset
{
}
/// <summary>
/// No members. Every value, including 0, is an unnamed integer.
/// </summary>
public enum BRepOffset_Mode
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct BRepPrimAPI_MakeBox
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct BRepPrimAPI_MakeCone
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct BRepPrimAPI_MakeCylinder
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepPrimAPI_MakeHalfSpace
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepPrimAPI_MakeOneAxis
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepPrimAPI_MakePrism
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepPrimAPI_MakeRevol
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepPrimAPI_MakeRevolution
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct BRepPrimAPI_MakeSphere
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepPrimAPI_MakeSweep
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepPrimAPI_MakeTorus
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepPrimAPI_MakeWedge
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct BRepTools
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepTools_CopyModification
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepTools_GTrsfModification
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepTools_History
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepTools_Modification
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepTools_Modifier
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepTools_NurbsConvertModification
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepTools_PurgeLocations
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepTools_Quilt
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepTools_ReShape
{
}
[StructLayout(LayoutKind.Sequential, Size = 312)]
[NativeCppClass]
public partial struct BRepTools_ShapeSet
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepTools_Substitution
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepTools_TrsfModification
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct BRepTools_WireExplorer
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRepTopAdaptor_FClass2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct BRep_Builder
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRep_Curve3D
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRep_CurveOn2Surfaces
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRep_CurveOnClosedSurface
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRep_CurveOnSurface
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct BRep_CurveRepresentation
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRep_GCurve
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRep_ListIteratorOfListOfCurveRepresentation
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRep_ListIteratorOfListOfPointRepresentation
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRep_ListOfCurveRepresentation
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRep_ListOfPointRepresentation
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRep_PointOnCurve
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRep_PointOnCurveOnSurface
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRep_PointOnSurface
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRep_PointRepresentation
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRep_PointsOnSurface
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRep_Polygon3D
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRep_PolygonOnClosedSurface
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRep_PolygonOnClosedTriangulation
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRep_PolygonOnSurface
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRep_PolygonOnTriangulation
{
}
[StructLayout(LayoutKind.Sequential, Size = 40)]
[NativeCppClass]
public partial struct BRep_TEdge
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRep_TFace
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BRep_TVertex
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct BRep_Tool
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BSplCLib
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BSplCLib_Cache
{
}
[StructLayout(LayoutKind.Sequential, Size = 56)]
[NativeCppClass]
public partial struct BSplCLib_CacheParams
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BSplCLib_EvaluatorFunction
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BSplSLib
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BSplSLib_Cache
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BSplSLib_EvaluatorFunction
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BinTools
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BinTools_Curve2dSet
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct BinTools_CurveSet
{
}
/// <summary>
/// No members, so a format version is carried as a cast integer.
/// </summary>
public enum BinTools_FormatVersion
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BinTools_IStream
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BinTools_LocationSet
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BinTools_OStream
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BinTools_ShapeReader
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BinTools_ShapeSet
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BinTools_ShapeSetBase
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BinTools_SurfaceSet
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BndBox2dArrayHandleNative
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BndBox2dArrayNative
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BndBox2dArrayWrapperNative
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BndBoxArrayHandleNative
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BndBoxArrayNative
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct BndBoxArrayWrapperNative
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct BndBoxTreeNative
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BndLib
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct BndLib_Add2dCurve
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BndLib_Add3dCurve
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct BndLib_AddSurface
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Bnd_B2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Bnd_B2f
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Bnd_B3d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Bnd_B3f
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct Bnd_BoundSortBox
{
}
[StructLayout(LayoutKind.Sequential, Size = 64)]
[NativeCppClass]
internal partial struct Bnd_Box
{
}
[StructLayout(LayoutKind.Sequential, Size = 48)]
[NativeCppClass]
internal partial struct Bnd_Box2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
internal partial struct Bnd_HArray1OfBox
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct Bnd_HArray1OfBox2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct Bnd_HArray1OfSphere
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct Bnd_OBB
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Bnd_Range
{
}
[StructLayout(LayoutKind.Sequential, Size = 48)]
[NativeCppClass]
public partial struct Bnd_Sphere
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Bnd_Tools
{
}
[StructLayout(LayoutKind.Sequential, Size = 40)]
[NativeCppClass]
public partial struct BsyIndexBounds
{
}
[StructLayout(LayoutKind.Sequential, Size = 40)]
[NativeCppClass]
public partial struct BszIndexBounds
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct CSLib
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct CSLib_Class2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 96)]
[NativeCppClass]
public partial struct ChFi2d_Builder
{
}
/// <summary>
/// No members. Enum.IsDefined returns false for all values.
/// </summary>
public enum ChFi3d_FilletShape
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct CharacterArrayData
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct Circ2dArrayData
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Circ2dData
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct CollectionListHandle
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Convert_CircleToBSplineCurve
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Convert_CompBezierCurves2dToBSplineCurve2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Convert_CompBezierCurvesToBSplineCurve
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Convert_CompPolynomialToPoles
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Convert_ConeToBSplineSurface
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Convert_ConicToBSplineCurve
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Convert_CylinderToBSplineSurface
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Convert_ElementarySurfaceToBSplineSurface
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Convert_EllipseToBSplineCurve
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Convert_GridPolynomialToPoles
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Convert_HyperbolaToBSplineCurve
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Convert_ParabolaToBSplineCurve
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Convert_SphereToBSplineSurface
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Convert_TorusToBSplineSurface
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct Curv2dPointArrayData
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Curv2dPointArrayHandle
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct CurvPointArrayData
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct CurvPointArrayHandle
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct CurveSplitter
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct DE_ConfigurationNode
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct Dir2dArrayData
{
}
[StructLayout(LayoutKind.Sequential, Size = 40)]
[NativeCppClass]
public partial struct Dir2dArrayNative
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Dir2dData
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct DirArrayData
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct DirData
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct DisplayMeshSnapshot_Result
{
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public partial struct DoubleArrayRef
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct DoubleVector3
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct ElCLib
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct ElSLib
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ExactBoundsStatistics
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ExtendedStringArrayData
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Extrema_Curve2dTool
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Extrema_CurveTool
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Extrema_ECC
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Extrema_ECC2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Extrema_ELPCOfLocateExtPC
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Extrema_ELPCOfLocateExtPC2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Extrema_EPCOfELPCOfLocateExtPC
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Extrema_EPCOfELPCOfLocateExtPC2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 48)]
[NativeCppClass]
public partial struct Extrema_EPCOfExtPC
{
}
[StructLayout(LayoutKind.Sequential, Size = 48)]
[NativeCppClass]
public partial struct Extrema_EPCOfExtPC2d
{
}
/// <summary>
/// No members. Values reach this type only by casting integers.
/// </summary>
public enum Extrema_ElementType
{
}
/// <summary>
/// Two int values, 0 and 1.
/// </summary>
public enum Extrema_ExtAlgo
{
    /// <summary>
    /// Value 0, the default.
    /// </summary>
    Extrema_ExtAlgo_Grad,
    /// <summary>
    /// Value 1.
    /// </summary>
    Extrema_ExtAlgo_Tree,
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Extrema_ExtCC
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Extrema_ExtCC2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Extrema_ExtCS
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Extrema_ExtElC
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Extrema_ExtElC2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Extrema_ExtElCS
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Extrema_ExtElSS
{
}
/// <summary>
/// Three int values, 0 to 2.
/// </summary>
public enum Extrema_ExtFlag
{
    /// <summary>
    /// Value 0, the default.
    /// </summary>
    Extrema_ExtFlag_MIN,
    /// <summary>
    /// Value 1.
    /// </summary>
    Extrema_ExtFlag_MAX,
    /// <summary>
    /// Value 2, a value of its own and not MIN | MAX (0 | 1 = 1).
    /// </summary>
    Extrema_ExtFlag_MINMAX,
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct Extrema_ExtPC
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Extrema_ExtPC2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Extrema_ExtPElC
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Extrema_ExtPElC2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Extrema_ExtPElS
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Extrema_ExtPExtS
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Extrema_ExtPRevS
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Extrema_ExtPS
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Extrema_ExtSS
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Extrema_GenExtCS
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Extrema_GenExtPS
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Extrema_GenExtSS
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Extrema_GenLocateExtCS
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Extrema_GenLocateExtPS
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Extrema_GenLocateExtSS
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct Extrema_HArray1OfPOnCurv
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct Extrema_HArray1OfPOnCurv2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct Extrema_HArray1OfPOnSurf
{
}
[StructLayout(LayoutKind.Sequential, Size = 48)]
[NativeCppClass]
public partial struct Extrema_HArray2OfPOnCurv
{
}
[StructLayout(LayoutKind.Sequential, Size = 48)]
[NativeCppClass]
public partial struct Extrema_HArray2OfPOnCurv2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 48)]
[NativeCppClass]
public partial struct Extrema_HArray2OfPOnSurf
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Extrema_LocECC
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Extrema_LocECC2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 40)]
[NativeCppClass]
public partial struct Extrema_LocEPCOfLocateExtPC
{
}
[StructLayout(LayoutKind.Sequential, Size = 40)]
[NativeCppClass]
public partial struct Extrema_LocEPCOfLocateExtPC2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Extrema_LocateExtCC
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Extrema_LocateExtCC2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Extrema_LocateExtPC
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Extrema_LocateExtPC2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Extrema_PCFOfEPCOfELPCOfLocateExtPC
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Extrema_PCFOfEPCOfELPCOfLocateExtPC2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Extrema_PCFOfEPCOfExtPC
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Extrema_PCFOfEPCOfExtPC2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Extrema_PCLocFOfLocEPCOfLocateExtPC
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Extrema_PCLocFOfLocEPCOfLocateExtPC2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Extrema_POnCurv
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Extrema_POnCurv2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Extrema_POnSurf
{
}
[StructLayout(LayoutKind.Sequential, Size = 64)]
[NativeCppClass]
public partial struct Extrema_POnSurfParams
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct FloatVector4
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct FrameStatsContainer
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct GCPnts_TangentialDeflection
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct GProp
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct GProp_CelGProps
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct GProp_GProps
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct GProp_PEquation
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct GProp_PGProps
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct GProp_PrincipalProps
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct GProp_SelGProps
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct GProp_UndefinedAxis
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct GProp_VelGProps
{
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public partial struct GapiVersionFields
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct Geom2dAPI_PointsToBSpline
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct Geom2dAPI_ProjectPointOnCurve
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Geom2dAdaptor
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Geom2dAdaptor_Curve
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Geom2dConvert
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Geom2dConvert_ApproxArcsSegments
{
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public partial struct Geom2dConvert_ApproxCurve
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Geom2dConvert_BSplineCurveKnotSplitting
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct Geom2dConvert_BSplineCurveToBezierCurve
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct Geom2dConvert_CompCurveToBSplineCurve
{
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public partial struct Geom2dConvert_PPoint
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Geom2d_AxisPlacement
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct Geom2d_BSplineCurve
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct Geom2d_BezierCurve
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct Geom2d_BoundedCurve
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Geom2d_CartesianPoint
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct Geom2d_Circle
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Geom2d_Conic
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct Geom2d_Curve
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Geom2d_Direction
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct Geom2d_Ellipse
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Geom2d_Geometry
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Geom2d_Hyperbola
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct Geom2d_Line
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Geom2d_OffsetCurve
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Geom2d_Parabola
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Geom2d_Point
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Geom2d_Transformation
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct Geom2d_TrimmedCurve
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Geom2d_UndefinedDerivative
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Geom2d_UndefinedValue
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Geom2d_Vector
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Geom2d_VectorWithMagnitude
{
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
internal partial struct GeomAPI
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct GeomAPI_ExtremaCurveCurve
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct GeomAPI_ExtremaCurveSurface
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct GeomAPI_ExtremaSurfaceSurface
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct GeomAPI_IntCS
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct GeomAPI_IntSS
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct GeomAPI_Interpolate
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct GeomAPI_PointsToBSpline
{
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public partial struct GeomAPI_PointsToBSplineSurface
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct GeomAPI_ProjectPointOnCurve
{
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
internal partial struct GeomAPI_ProjectPointOnSurf
{
}
/// <summary>
/// Four int values, 0 to 3.
/// </summary>
public enum GeomAbs_BSplKnotDistribution
{
    /// <summary>
    /// Value 0, the default.
    /// </summary>
    GeomAbs_NonUniform,
    /// <summary>
    /// Value 1.
    /// </summary>
    GeomAbs_Uniform,
    /// <summary>
    /// Value 2.
    /// </summary>
    GeomAbs_QuasiUniform,
    /// <summary>
    /// Value 3.
    /// </summary>
    GeomAbs_PiecewiseBezier,
}
/// <summary>
/// Internal enum with no members, so every value is a cast integer.
/// </summary>
internal enum GeomAbs_CurveType
{
}
/// <summary>
/// Public enum with no members. The default 0 prints as "0".
/// </summary>
public enum GeomAbs_IsoType
{
}
/// <summary>
/// Three int values, 0 to 2.
/// </summary>
public enum GeomAbs_JoinType
{
    /// <summary>
    /// Value 0, the default.
    /// </summary>
    GeomAbs_Arc,
    /// <summary>
    /// Value 1.
    /// </summary>
    GeomAbs_Tangent,
    /// <summary>
    /// Value 2.
    /// </summary>
    GeomAbs_Intersection,
}
/// <summary>
/// Seven int values in the order C0, G1, C1, G2, C2, C3, CN (0 to 6). A test such as shape &gt;=
/// GeomAbs_C1 admits C1, G2, C2, C3 and CN (2 to 6) but not G1 (1).
/// </summary>
internal enum GeomAbs_Shape
{
    /// <summary>
    /// Value 0, the lowest and the default.
    /// </summary>
    GeomAbs_C0,
    /// <summary>
    /// Value 1, placed between C0 and C1 in the ordering.
    /// </summary>
    GeomAbs_G1,
    /// <summary>
    /// Value 2.
    /// </summary>
    GeomAbs_C1,
    /// <summary>
    /// Value 3.
    /// </summary>
    GeomAbs_G2,
    /// <summary>
    /// Value 4.
    /// </summary>
    GeomAbs_C2,
    /// <summary>
    /// Value 5.
    /// </summary>
    GeomAbs_C3,
    /// <summary>
    /// Value 6, the highest.
    /// </summary>
    GeomAbs_CN,
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct GeomAdaptor
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct GeomAdaptor_Curve
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct GeomAdaptor_Surface
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct GeomAdaptor_SurfaceOfLinearExtrusion
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct GeomAdaptor_SurfaceOfRevolution
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct GeomConvert
{
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public partial struct GeomConvert_ApproxCurve
{
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public partial struct GeomConvert_ApproxSurface
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct GeomConvert_BSplineCurveKnotSplitting
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct GeomConvert_BSplineCurveToBezierCurve
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct GeomConvert_BSplineSurfaceKnotSplitting
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct GeomConvert_BSplineSurfaceToBezierSurface
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct GeomConvert_CompBezierSurfacesToBSplineSurface
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct GeomConvert_CompCurveToBSplineCurve
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct GeomConvert_CurveToAnaCurve
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct GeomConvert_SurfToAnaSurf
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct GeomConvert_Units
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct GeomInt_IntSS
{
}
[StructLayout(LayoutKind.Sequential, Size = 56)]
[NativeCppClass]
public partial struct GeomLib_CheckCurveOnSurface
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct GeomPlate_BuildAveragePlane
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct GeomProjLib
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Geom_Axis1Placement
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Geom_Axis2Placement
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Geom_AxisPlacement
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct Geom_BSplineCurve
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct Geom_BSplineSurface
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct Geom_BezierCurve
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct Geom_BezierSurface
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Geom_BoundedCurve
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Geom_BoundedSurface
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct Geom_CartesianPoint
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct Geom_Circle
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Geom_Conic
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct Geom_ConicalSurface
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct Geom_Curve
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct Geom_CylindricalSurface
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Geom_Direction
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Geom_ElementarySurface
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct Geom_Ellipse
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Geom_Geometry
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Geom_HSequenceOfBSplineSurface
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Geom_Hyperbola
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct Geom_Line
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Geom_OffsetCurve
{
}
[StructLayout(LayoutKind.Sequential, Size = 40)]
[NativeCppClass]
public partial struct Geom_OffsetSurface
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Geom_OsculatingSurface
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Geom_Parabola
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct Geom_Plane
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Geom_Point
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Geom_RectangularTrimmedSurface
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct Geom_SphericalSurface
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct Geom_Surface
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Geom_SurfaceOfLinearExtrusion
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Geom_SurfaceOfRevolution
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Geom_SweptSurface
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct Geom_ToroidalSurface
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct Geom_Transformation
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct Geom_TrimmedCurve
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Geom_UndefinedDerivative
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Geom_UndefinedValue
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Geom_Vector
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Geom_VectorWithMagnitude
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_ArrayOfPoints
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_ArrayOfPolygons
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_ArrayOfPolylines
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_ArrayOfPrimitives
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_ArrayOfQuadrangleStrips
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_ArrayOfQuadrangles
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_ArrayOfSegments
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_ArrayOfTriangleFans
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_ArrayOfTriangleStrips
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_ArrayOfTriangles
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_AspectFillArea3d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_AspectLine3d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_AspectMarker3d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_AspectText3d
{
}
[StructLayout(LayoutKind.Sequential, Size = 632)]
[NativeCppClass]
public partial struct Graphic3d_Aspects
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_Attribute
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_BSDF
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_BoundBuffer
{
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public partial struct Graphic3d_BufferRange
{
}
[StructLayout(LayoutKind.Sequential, Size = 128)]
[NativeCppClass]
public partial struct Graphic3d_CLight
{
}
[StructLayout(LayoutKind.Sequential, Size = 152)]
[NativeCppClass]
public partial struct Graphic3d_CStructure
{
}
[StructLayout(LayoutKind.Sequential, Size = 728)]
[NativeCppClass]
public partial struct Graphic3d_CView
{
}
[StructLayout(LayoutKind.Sequential, Size = 1760)]
[NativeCppClass]
internal partial struct Graphic3d_Camera
{
    /// <summary>
    /// Declared public, but it is nested in the internal Graphic3d_Camera, so it cannot be reached
    /// outside this assembly. It has no members.
    /// </summary>
    public enum FocusType
    {
    }
    /// <summary>
    /// Nested in Graphic3d_Camera like FocusType, with the same accessibility limit and no members.
    /// </summary>
    public enum IODType
    {
    }
    /// <summary>
    /// Nested in Graphic3d_Camera, with no members, so values are cast integers.
    /// </summary>
    public enum Projection
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct Graphic3d_CameraTile
{
}
[StructLayout(LayoutKind.Sequential, Size = 136)]
[NativeCppClass]
public partial struct Graphic3d_ClipPlane
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_CubeMap
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_CubeMapOrder
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_CubeMapPacked
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_CubeMapSeparate
{
}
/// <summary>
/// No members. Values are cast integers.
/// </summary>
public enum Graphic3d_CubeMapSide
{
}
[StructLayout(LayoutKind.Sequential, Size = 736)]
[NativeCppClass]
public partial struct Graphic3d_CullingTool
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_DataStructureManager
{
}
/// <summary>
/// No members. A field of this type is four bytes.
/// </summary>
public enum Graphic3d_DisplayPriority
{
}
[StructLayout(LayoutKind.Sequential, Size = 320)]
[NativeCppClass]
public partial struct Graphic3d_FrameStats
{
}
/// <summary>
/// No members. Enum.IsDefined is false for every value.
/// </summary>
public enum Graphic3d_FrameStatsCounter
{
}
[StructLayout(LayoutKind.Sequential, Size = 80)]
[NativeCppClass]
public partial struct Graphic3d_FrameStatsData
{
}
[StructLayout(LayoutKind.Sequential, Size = 80)]
[NativeCppClass]
public partial struct Graphic3d_FrameStatsDataTmp
{
}
/// <summary>
/// No members. The default 0 has no name.
/// </summary>
public enum Graphic3d_FrameStatsTimer
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_Fresnel
{
}
/// <summary>
/// Four int values, 0 to 3.
/// </summary>
public enum Graphic3d_GlslExtension
{
    /// <summary>
    /// Value 0, the default.
    /// </summary>
    Graphic3d_GlslExtension_GL_OES_standard_derivatives,
    /// <summary>
    /// Value 1.
    /// </summary>
    Graphic3d_GlslExtension_GL_EXT_shader_texture_lod,
    /// <summary>
    /// Value 2.
    /// </summary>
    Graphic3d_GlslExtension_GL_EXT_frag_depth,
    /// <summary>
    /// Value 3.
    /// </summary>
    Graphic3d_GlslExtension_GL_EXT_gpu_shader4,
}
[StructLayout(LayoutKind.Sequential, Size = 64)]
[NativeCppClass]
public partial struct Graphic3d_GraduatedTrihedron
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct AxisAspect
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_GraphicDriver
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_GraphicDriverFactory
{
}
[StructLayout(LayoutKind.Sequential, Size = 176)]
[NativeCppClass]
public partial struct Graphic3d_Group
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_GroupDefinitionError
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct Graphic3d_HatchStyle
{
}
/// <summary>
/// No members. Values are cast integers.
/// </summary>
public enum Graphic3d_HorizontalTextAlignment
{
}
[StructLayout(LayoutKind.Sequential, Size = 456)]
[NativeCppClass]
public partial struct Graphic3d_Layer
{
}
/// <summary>
/// Four int values, 0 to 3. Graphic3d_TextureParams stores one as myAnisoFilter.
/// </summary>
public enum Graphic3d_LevelOfTextureAnisotropy
{
    /// <summary>
    /// Value 0, read from a zero-filled myAnisoFilter.
    /// </summary>
    Graphic3d_LOTA_OFF,
    /// <summary>
    /// Value 1.
    /// </summary>
    Graphic3d_LOTA_FAST,
    /// <summary>
    /// Value 2.
    /// </summary>
    Graphic3d_LOTA_MIDDLE,
    /// <summary>
    /// Value 3.
    /// </summary>
    Graphic3d_LOTA_QUALITY,
}
[StructLayout(LayoutKind.Sequential, Size = 120)]
[NativeCppClass]
public partial struct Graphic3d_LightSet
{
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_MapOfStructure
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct Graphic3d_MarkerImage
{
}
[StructLayout(LayoutKind.Sequential, Size = 240)]
[NativeCppClass]
public partial struct Graphic3d_MaterialAspect
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_MaterialDefinitionError
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_MediaTexture
{
}
/// <summary>
/// No members. Values are cast integers.
/// </summary>
public enum Graphic3d_NameOfMaterial
{
}
/// <summary>
/// No members.
/// </summary>
public enum Graphic3d_NameOfTexture1D
{
}
/// <summary>
/// No members.
/// </summary>
public enum Graphic3d_NameOfTexture2D
{
}
/// <summary>
/// No members.
/// </summary>
public enum Graphic3d_NameOfTextureEnv
{
}
/// <summary>
/// No members.
/// </summary>
public enum Graphic3d_NameOfTexturePlane
{
}
[StructLayout(LayoutKind.Sequential, Size = 48)]
[NativeCppClass]
public partial struct Graphic3d_PBRMaterial
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_PolygonOffset
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct Graphic3d_PresentationAttributes
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_PriorityDefinitionError
{
}
/// <summary>
/// No members. It types Graphic3d_ShaderProgram.myOitOutput, so that field takes four bytes.
/// </summary>
public enum Graphic3d_RenderTransparentMethod
{
}
[StructLayout(LayoutKind.Sequential, Size = 328)]
[NativeCppClass]
public partial struct Graphic3d_RenderingParams
{
    /// <summary>
    /// Nested in Graphic3d_RenderingParams, with three int values 0 to 2.
    /// </summary>
    public enum FrustumCulling
    {
        /// <summary>
        /// Value 0, the default of a zero-filled field.
        /// </summary>
        Graphic3d_RenderingParams_FrustumCulling_Off,
        /// <summary>
        /// Value 1.
        /// </summary>
        Graphic3d_RenderingParams_FrustumCulling_On,
        /// <summary>
        /// Value 2.
        /// </summary>
        Graphic3d_RenderingParams_FrustumCulling_NoUpdate,
    }
}
[StructLayout(LayoutKind.Sequential, Size = 48)]
[NativeCppClass]
public partial struct Graphic3d_SequenceOfHClipPlane
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct Graphic3d_ShaderAttribute
{
}
[StructLayout(LayoutKind.Sequential, Size = 40)]
[NativeCppClass]
public partial struct Graphic3d_ShaderManager
{
}
[StructLayout(LayoutKind.Sequential, Size = 96)]
[NativeCppClass]
public partial struct Graphic3d_ShaderObject
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_ShaderProgram
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_ShaderVariable
{
}
[StructLayout(LayoutKind.Sequential, Size = 88)]
[NativeCppClass]
internal partial struct Graphic3d_Structure
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_StructureDefinitionError
{
}
[StructLayout(LayoutKind.Sequential, Size = 184)]
[NativeCppClass]
internal partial struct Graphic3d_StructureManager
{
}
[StructLayout(LayoutKind.Sequential, Size = 144)]
[NativeCppClass]
public partial struct Graphic3d_Text
{
}
/// <summary>
/// No members. Values are cast integers.
/// </summary>
public enum Graphic3d_TextPath
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_Texture1D
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_Texture1Dmanual
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_Texture1Dsegment
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_Texture2D
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_Texture2Dplane
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_Texture3D
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_TextureEnv
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_TextureMap
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_TextureParams
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_TextureRoot
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_TextureSet
{
}
/// <summary>
/// No members. It types Graphic3d_TextureParams.myTextureUnit, a four-byte field.
/// </summary>
public enum Graphic3d_TextureUnit
{
}
/// <summary>
/// Internal, with no members.
/// </summary>
internal enum Graphic3d_TransModeFlags
{
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
internal partial struct Graphic3d_TransformPers
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_TransformPersScaledAbove
{
}
/// <summary>
/// Internal, with no members. Values are cast integers.
/// </summary>
internal enum Graphic3d_TypeOfBackfacingModel
{
}
/// <summary>
/// No members.
/// </summary>
public enum Graphic3d_TypeOfConnection
{
}
/// <summary>
/// No members.
/// </summary>
public enum Graphic3d_TypeOfMaterial
{
}
/// <summary>
/// No members.
/// </summary>
public enum Graphic3d_TypeOfReflection
{
}
/// <summary>
/// Starts at -1 and resets to 0 at Unlit, numbering the long names -1 to 5. A second set of
/// Graphic3d_TOSM_ names aliases each of them.
/// </summary>
public enum Graphic3d_TypeOfShadingModel
{
    /// <summary>
    /// -1. A zero-filled field reads as Unlit, not as this default member.
    /// </summary>
    Graphic3d_TypeOfShadingModel_DEFAULT = -1,
    /// <summary>
    /// Explicitly 0.
    /// </summary>
    Graphic3d_TypeOfShadingModel_Unlit = 0,
    /// <summary>
    /// Value 1.
    /// </summary>
    Graphic3d_TypeOfShadingModel_PhongFacet,
    /// <summary>
    /// Value 2.
    /// </summary>
    Graphic3d_TypeOfShadingModel_Gouraud,
    /// <summary>
    /// Value 3.
    /// </summary>
    Graphic3d_TypeOfShadingModel_Phong,
    /// <summary>
    /// Value 4.
    /// </summary>
    Graphic3d_TypeOfShadingModel_Pbr,
    /// <summary>
    /// Value 5, the last long name.
    /// </summary>
    Graphic3d_TypeOfShadingModel_PbrFacet,
    /// <summary>
    /// Alias of -1, defined from the long name so it follows any renumbering. ToString on -1 may
    /// return either name.
    /// </summary>
    Graphic3d_TOSM_DEFAULT = Graphic3d_TypeOfShadingModel_DEFAULT,
    /// <summary>
    /// Alias of 0.
    /// </summary>
    Graphic3d_TOSM_UNLIT = Graphic3d_TypeOfShadingModel_Unlit,
    /// <summary>
    /// Alias of 1.
    /// </summary>
    Graphic3d_TOSM_FACET = Graphic3d_TypeOfShadingModel_PhongFacet,
    /// <summary>
    /// Alias of 2.
    /// </summary>
    Graphic3d_TOSM_VERTEX = Graphic3d_TypeOfShadingModel_Gouraud,
    /// <summary>
    /// Alias of 3.
    /// </summary>
    Graphic3d_TOSM_FRAGMENT = Graphic3d_TypeOfShadingModel_Phong,
    /// <summary>
    /// Alias of 4.
    /// </summary>
    Graphic3d_TOSM_PBR = Graphic3d_TypeOfShadingModel_Pbr,
    /// <summary>
    /// Alias of 5.
    /// </summary>
    Graphic3d_TOSM_PBR_FACET = Graphic3d_TypeOfShadingModel_PbrFacet,
}
/// <summary>
/// No members. It types Graphic3d_TextureRoot.myType.
/// </summary>
public enum Graphic3d_TypeOfTexture
{
}
/// <summary>
/// No members. It types Graphic3d_TextureParams.myFilter.
/// </summary>
public enum Graphic3d_TypeOfTextureFilter
{
}
/// <summary>
/// No members. It types Graphic3d_TextureParams.myGenMode.
/// </summary>
public enum Graphic3d_TypeOfTextureMode
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_ValidatedCubeMapOrder
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_ValueInterface
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_Vec2i
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_Vertex
{
}
/// <summary>
/// No members. Values are cast integers.
/// </summary>
public enum Graphic3d_VerticalTextAlignment
{
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public partial struct Graphic3d_ViewAffinity
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct Graphic3d_WorldViewProjState
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Graphic3d_ZLayerSettings
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct HandleContainer
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct HandleHasher
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct HandleListNode
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct HandleMapNative
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Handle_Standard_Type
{
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public partial struct Image_ColorBGR
{
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public partial struct Image_ColorBGR32
{
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public partial struct Image_ColorBGRA
{
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public partial struct Image_ColorBGRF
{
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public partial struct Image_ColorRGB
{
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public partial struct Image_ColorRGB32
{
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public partial struct Image_ColorRGBA
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct Image_ColorRGBAF
{
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public partial struct Image_ColorRGBF
{
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public partial struct Image_ColorRGF
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Image_Diff
{
}
/// <summary>
/// Twenty int values, 0 to 19, in declaration order.
/// </summary>
public enum Image_Format
{
    /// <summary>
    /// Value 0, so a zero-filled format reads as unknown.
    /// </summary>
    Image_Format_UNKNOWN,
    /// <summary>
    /// Value 1.
    /// </summary>
    Image_Format_Gray,
    /// <summary>
    /// Value 2.
    /// </summary>
    Image_Format_Alpha,
    /// <summary>
    /// Value 3.
    /// </summary>
    Image_Format_RGB,
    /// <summary>
    /// Value 4.
    /// </summary>
    Image_Format_BGR,
    /// <summary>
    /// Value 5.
    /// </summary>
    Image_Format_RGB32,
    /// <summary>
    /// Value 6.
    /// </summary>
    Image_Format_BGR32,
    /// <summary>
    /// Value 7.
    /// </summary>
    Image_Format_RGBA,
    /// <summary>
    /// Value 8.
    /// </summary>
    Image_Format_BGRA,
    /// <summary>
    /// Value 9.
    /// </summary>
    Image_Format_GrayF,
    /// <summary>
    /// Value 10.
    /// </summary>
    Image_Format_AlphaF,
    /// <summary>
    /// Value 11.
    /// </summary>
    Image_Format_RGF,
    /// <summary>
    /// Value 12.
    /// </summary>
    Image_Format_RGBF,
    /// <summary>
    /// Value 13.
    /// </summary>
    Image_Format_BGRF,
    /// <summary>
    /// Value 14.
    /// </summary>
    Image_Format_RGBAF,
    /// <summary>
    /// Value 15.
    /// </summary>
    Image_Format_BGRAF,
    /// <summary>
    /// Value 16.
    /// </summary>
    Image_Format_GrayF_half,
    /// <summary>
    /// Value 17.
    /// </summary>
    Image_Format_RGF_half,
    /// <summary>
    /// Value 18.
    /// </summary>
    Image_Format_RGBAF_half,
    /// <summary>
    /// Value 19, the last member.
    /// </summary>
    Image_Format_Gray16,
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct Image_PixMap
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Image_PixMapData
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Image_Texture
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Image_VideoRecorder
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct IntAna2d_AnaIntersection
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct IntAna2d_Conic
{
}
[StructLayout(LayoutKind.Sequential, Size = 48)]
[NativeCppClass]
public partial struct IntAna2d_IntPoint
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct IntAna_Curve
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct IntAna_Int3Pln
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct IntAna_IntConicQuad
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct IntAna_IntLinTorus
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct IntAna_IntQuadQuad
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct IntAna_ListNodeOfListOfCurve
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct IntAna_ListOfCurve
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct IntAna_QuadQuadGeo
{
}
[StructLayout(LayoutKind.Sequential, Size = 88)]
[NativeCppClass]
public partial struct IntAna_Quadric
{
}
/// <summary>
/// No members. Values are cast integers.
/// </summary>
public enum IntAna_ResultType
{
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public partial struct IntArrayRef
{
}
[StructLayout(LayoutKind.Sequential, Size = 120)]
[NativeCppClass]
internal partial struct IntCurvesFace_Intersector
{
}
[StructLayout(LayoutKind.Sequential, Size = 112)]
[NativeCppClass]
internal partial struct IntCurvesFace_ShapeIntersector
{
}
[StructLayout(LayoutKind.Sequential, Size = 40)]
[NativeCppClass]
public partial struct IntMatrixBounds
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct IntVector3
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct IntVector4
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct IntegerArrayData
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct IntegerListArrayData
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct IntegerSequenceNative
{
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct IteratorStack
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct KnotSplitData
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct Lin2dArrayData
{
}
[StructLayout(LayoutKind.Sequential, Size = 40)]
[NativeCppClass]
public partial struct Lin2dArrayNative
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Lin2dData
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct LocOpe_Gluer
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct LocOpe_Spliter
{
}
[StructLayout(LayoutKind.Sequential, Size = 96)]
[NativeCppClass]
public partial struct LocOpe_WiresOnShape
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct MapOfInterNative
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct MemoryHandle
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Message
{
}
/// <summary>
/// Five int values, 0 to 4. A test such as gravity &gt;= Message_Warning selects Warning, Alarm and
/// Fail (2 to 4).
/// </summary>
public enum Message_Gravity
{
    /// <summary>
    /// Value 0, the lowest and the default.
    /// </summary>
    Message_Trace,
    /// <summary>
    /// Value 1.
    /// </summary>
    Message_Info,
    /// <summary>
    /// Value 2.
    /// </summary>
    Message_Warning,
    /// <summary>
    /// Value 3.
    /// </summary>
    Message_Alarm,
    /// <summary>
    /// Value 4, the highest.
    /// </summary>
    Message_Fail,
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Message_Messenger
{
}
/// <summary>
/// No members. Values are cast integers.
/// </summary>
public enum Message_MetricType
{
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public partial struct Message_Printer
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Message_ProgressRange
{
}
[StructLayout(LayoutKind.Sequential, Size = 120)]
[NativeCppClass]
public partial struct Message_Report
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NCollection_AccAllocator
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NCollection_AlignedAllocator
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NCollection_BaseAllocator
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct NCollection_BaseList
{
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NCollection_BaseMap
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public partial struct NCollection_BasePointerVector
{
}
// Named fields at the offsets of the OpenCascade 64-bit class layout (wrappers read them by name).
[StructLayout(LayoutKind.Explicit, Size = 48)]
[NativeCppClass]
public partial struct NCollection_BaseSequence
{
    /// <summary>
    /// Int at 40–43, and bytes 44–47 finish the declared size of 48. Where the sequence is embedded
    /// in AIS_InteractiveContext at 192, this field lands at 232.
    /// </summary>
    [FieldOffset(40)]
    public int mySize;
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct NCollection_Buffer
{
}
/// <summary>
/// No members. Values are cast integers.
/// </summary>
public enum NCollection_CellFilter_Action
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NCollection_CellFilter_InspectorXY
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NCollection_CellFilter_InspectorXYZ
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NCollection_HeapAllocator
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NCollection_IncAllocator
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NCollection_ListNode
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NCollection_WinHeapAllocator
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeArray
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeArray1Layout
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeArray1OfCurve
{
}
[StructLayout(LayoutKind.Sequential, Size = 40)]
[NativeCppClass]
public partial struct NativeArray1Struct
{
}
[StructLayout(LayoutKind.Sequential, Size = 40)]
[NativeCppClass]
public partial struct NativeArray2
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeArray2BoolLayout
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeArray2CharLayout
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeArray2Const
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeArray2OfPnt2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeArray2OfReal
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeArray2OfTransient
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeArray2OfVec
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeArray2OfVec2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 40)]
[NativeCppClass]
public partial struct NativeArray2OfXY
{
}
[StructLayout(LayoutKind.Sequential, Size = 40)]
[NativeCppClass]
public partial struct NativeArray2OfXYZ
{
}
[StructLayout(LayoutKind.Sequential, Size = 40)]
[NativeCppClass]
public partial struct NativeArray2Struct
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeArrayBase
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeArrayBaseXY
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeArrayBaseXYZ
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct NativeAsciiSequence
{
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeAsciiStringArray
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeAsciiStringArray2
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct NativeAttributeArray
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeAttributeArrayIterator
{
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public partial struct NativeBSplineSequence
{
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Node
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeBase
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeBaseMap
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct NativeBaseObject
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeBoolArrayData
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeBooleanArray
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeBoxArrayData
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeBoxMapHandle
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeBuffer
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeByteArray
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeByteArray2
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeCString
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeCameraLerp
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeCharacterArray
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeCirc2dHArray2
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeCleanupState
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct NativeCollection
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeCollection2
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeCollectionStorage
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeColorArrayIterator
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct NativeColorSequence
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct NativeContainer
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct NativeConvertSequence
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeCurveArray
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct NativeDataMap
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeDataMap3
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeDataMap4
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeDataMap5
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct NativeDataMap6
{
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeDir2dSequence
{
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeDirHArray2
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeDirSequence
{
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeDoubleArray
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeDoublePtr
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeDriverFactoryIterator
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct NativeDriverFactoryList
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeEntityOwnerArray
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeEntityOwnerList
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeEntityOwnerListIterator
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeExtStringSequence
{
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeExtendedStringArray
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct NativeGroupSequence
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeHExtSequence
{
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 56)]
[NativeCppClass]
public partial struct NativeHandle
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeHandle4
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeHandleCollection
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeHandleData
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct NativeHandleOfVec2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeHandleStruct
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeHandleStruct2
{
    [StructLayout(LayoutKind.Sequential, Size = 32)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeIndexedDataMap
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct NativeIndexedMap
{
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct NativeIndexedMapOfHSensitive
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeIntArray
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeIntArrayHandle
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeIntListMapStruct
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct DataMapNode
    {
    }
    [StructLayout(LayoutKind.Sequential, Size = 32)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeIntShapeMapStruct
{
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    [NativeCppClass]
    public partial struct DataMapNode
    {
    }
    [StructLayout(LayoutKind.Sequential, Size = 32)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeIntegerArray
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeIntegerListHandle
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeIntegerListMap
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct NativeIntegerMap
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeIntegerMap2
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct NativeIntegerOpaqueMap
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeIntegerRealMap
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeIntegerTransientMap
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeInteractiveList
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeIntersectionPoints
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeItemStruct
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeLightIterator
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct NativeLightList
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct NativeListArray
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeListArrayHandle
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeListHandle
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeListIterator
{
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public partial struct NativeListIterator2
{
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public partial struct NativeListIterator3
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeListNodeHandle
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeListOfIntegerArray
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct NativeListOfLists
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeListOfReal
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct NativeMap
{
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeMapHandle
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct NativeMapOfLocation
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct NativeMapOfOrientedShape
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct NativeMapReal
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeMapTransient
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeMat4
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeMouseGestureMap
{
    [StructLayout(LayoutKind.Sequential, Size = 32)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeMouseSelectionSchemeMap
{
    [StructLayout(LayoutKind.Sequential, Size = 32)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct NativeNodeMap
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct NativeNodeSet
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct NativeObject
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeObject2
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeObject5
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct NativeOffsetWireList
{
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public partial struct NativeOffsetWireListIterator
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeOnCurv2dArray
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeOnCurvArray
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeOnSurfArray
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeOnSurfParamsArray
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeOnSurfParamsList
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeOpaqueHandle
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct NativeOrientedShapeDataMap
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct NativePPointSequence
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativePnt2dArray
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativePnt2dSequence
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct NativePntSequence
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct NativePointOnSurfArray1
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativePointOnSurfArray2Handle
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativePointStruct
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativePoleArray
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativePresentableObjectIterator
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct NativePresentableObjectList
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativePresentationIterator
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct NativePresentationList
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct NativePresentationListHandle
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeQuadricData
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeRealArray
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeRealArray2
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeRealArrayHandle
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeRefTarget
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct NativeSequence
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct NativeSequence2
{
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeSequence2d
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct NativeSequence3
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct NativeSequence4
{
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public partial struct NativeSequence5
{
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeSequence6
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct NativeSequence7
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeSequence8
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeSequenceAddress
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeSequenceBase9
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeSequenceHandle2
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeSequenceHeader
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeSequenceMapHandle
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeSequenceNode
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeSequenceOfArray1OfPnt2d
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeSequenceOfAx1
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct NativeSequenceOfDir
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeSequenceOfReal
{
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeSequenceOfXYZ
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeSequencePntIterator
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeSequencePntList
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeSetIterator
{
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct NativeShaderAttributeList
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct NativeShaderObjectList
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct NativeShaderVariableList
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeShapeArray
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct NativeShapeArrayMap
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct NativeShapeBox2dMap
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 440)]
[NativeCppClass]
public partial struct NativeShapeList
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct NativeShapeList2
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct NativeShapeListDataMap
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct NativeShapeListMap
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct NativeShapeMap
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct NativeShapeRealMap
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct NativeShapeSequence
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct NativeShapeSequenceMap
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeSlot
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeSolutionElem
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Node
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct NativeStatusHList
{
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public partial struct NativeStatusIterator
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct NativeStatusList
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeTable
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct NativeTrackedPoseArray
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeTrackedPoseArray2
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeTransientArray
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeTransientArrayHandle
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct NativeTransientMap
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeValueStruct
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeVec2bData
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct NativeVec2dSequence
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeVec2uData
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeVec2ubData
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeVec3fData
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeVec4d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeVec4ub
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct NativeVecSequence
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public partial struct NativeVector2
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeViewIndexedMap
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeViewIterator
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct NativeViewList
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeWireSegmentSequence
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeWrapperData
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeXYArray
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct NativeXYSequence
{
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeXYZArray
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeXYZSequence
{
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct NativeXyzArrayData
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct OSD_Chronometer
{
}
[StructLayout(LayoutKind.Sequential, Size = 72)]
[NativeCppClass]
public partial struct OSD_Timer
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct OpenGl_Context
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct OpenGl_Element
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct OrientedShapeShapeMapNative
{
    [StructLayout(LayoutKind.Sequential, Size = 32)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct OwnedInt32
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct OwnerCriterionMapNative
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct Pnt2dArrayNative
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct PntArrayNative
{
}
[StructLayout(LayoutKind.Sequential, Size = 40)]
[NativeCppClass]
public partial struct PntArrayNative2
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Poly_Triangle
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct Precision
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct ProjLib
{
}
[StructLayout(LayoutKind.Sequential, Size = 80)]
[NativeCppClass]
public partial struct ProjLib_CompProjectedCurve
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ProjLib_ComputeApprox
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ProjLib_ComputeApproxOnPolarSurface
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ProjLib_Cone
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ProjLib_Cylinder
{
}
[StructLayout(LayoutKind.Sequential, Size = 40)]
[NativeCppClass]
public partial struct ProjLib_HSequenceOfHSequenceOfPnt
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ProjLib_Plane
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ProjLib_PrjResolve
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ProjLib_ProjectOnPlane
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct ProjLib_ProjectOnSurface
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ProjLib_ProjectedCurve
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ProjLib_Projector
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ProjLib_Sphere
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ProjLib_Torus
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Prs3d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Prs3d_Arrow
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Prs3d_BndBox
{
}
/// <summary>
/// No members. Values are cast integers.
/// </summary>
public enum Prs3d_DatumParts
{
}
[StructLayout(LayoutKind.Sequential, Size = 272)]
[NativeCppClass]
internal partial struct Prs3d_Drawer
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Prs3d_InvalidAngle
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct Prs3d_IsoAspect
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Prs3d_PresentationShadow
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Prs3d_Root
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Prs3d_Text
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Prs3d_ToolCylinder
{
}
[StructLayout(LayoutKind.Sequential, Size = 48)]
[NativeCppClass]
public partial struct Prs3d_ToolDisk
{
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public partial struct Prs3d_ToolQuadric
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Prs3d_ToolSector
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Prs3d_ToolSphere
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Prs3d_ToolTorus
{
}
/// <summary>
/// No members.
/// </summary>
public enum Prs3d_TypeOfHLR
{
}
/// <summary>
/// No members.
/// </summary>
public enum Prs3d_VertexDrawMode
{
}
/// <summary>
/// No members. It types myDisplayStatus at offset 316, four bytes wide.
/// </summary>
public enum PrsMgr_DisplayStatus
{
}
// Named fields at the offsets of the OpenCascade 64-bit class layout (wrappers read them by name).
[StructLayout(LayoutKind.Explicit, Size = 360)]
[NativeCppClass]
public unsafe partial struct PrsMgr_PresentableObject
{
    /// <summary>
    /// Pointer at 16, typed to this same struct, so a chain of parents can be followed field by
    /// field. A null value marks a place where following stops, and it has to be tested before
    /// dereferencing.
    /// </summary>
    [FieldOffset(16)]
    public global::PrsMgr_PresentableObject* myParent;
    /// <summary>
    /// Untyped pointer at 88. It needs a cast and a null test before use.
    /// </summary>
    [FieldOffset(88)]
    public void* myDrawer;
    /// <summary>
    /// Enum at 312–315.
    /// </summary>
    [FieldOffset(312)]
    public global::PrsMgr_TypeOfPresentation3d myTypeOfPresentation3d;
    /// <summary>
    /// Enum at 316–319.
    /// </summary>
    [FieldOffset(316)]
    public global::PrsMgr_DisplayStatus myDisplayStatus;
    /// <summary>
    /// Enum at 320–323.
    /// </summary>
    [FieldOffset(320)]
    public global::Aspect_TypeOfFacingModel myCurrentFacingModel;
    /// <summary>
    /// Float at 324–327. Bytes 328–339 are unnamed.
    /// </summary>
    [FieldOffset(324)]
    public float myWidth;
    /// <summary>
    /// Bool at 340. In this explicit layout each bool occupies one byte, so the six flags sit in
    /// consecutive bytes 340 to 345.
    /// </summary>
    [FieldOffset(340)]
    public bool myIsInfinite;
    /// <summary>
    /// Bool at 341.
    /// </summary>
    [FieldOffset(341)]
    public bool myIsMutable;
    /// <summary>
    /// Bool at 342.
    /// </summary>
    [FieldOffset(342)]
    public bool myHasOwnPresentations;
    /// <summary>
    /// Bool at 343.
    /// </summary>
    [FieldOffset(343)]
    public bool myToPropagateVisualState;
    /// <summary>
    /// Bool at 344.
    /// </summary>
    [FieldOffset(344)]
    public bool myHasOwnColor;
    /// <summary>
    /// Bool at 345. Bytes 346–359 are unnamed up to the declared size of 360.
    /// </summary>
    [FieldOffset(345)]
    public bool myHasOwnMaterial;
}
[StructLayout(LayoutKind.Sequential, Size = 120)]
[NativeCppClass]
internal partial struct PrsMgr_Presentation
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal partial struct PrsMgr_PresentationManager
{
}
/// <summary>
/// No members. It types myTypeOfPresentation3d at 312.
/// </summary>
public enum PrsMgr_TypeOfPresentation3d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct Quantity_Color
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct Quantity_ColorRGBA
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Quantity_Date
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Quantity_DateDefinitionError
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Quantity_HArray1OfColor
{
}
/// <summary>
/// Internal enum with no members, separate from the TELVIBEX.Occt Quantity_NameOfColor that
/// AIS_AttributeFilter uses.
/// </summary>
internal enum Quantity_NameOfColor
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Quantity_Period
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Quantity_PeriodDefinitionError
{
}
/// <summary>
/// Internal, with five int values 0 to 4.
/// </summary>
internal enum Quantity_TypeOfColor
{
    /// <summary>
    /// Value 0, the default.
    /// </summary>
    Quantity_TOC_RGB,
    /// <summary>
    /// Value 1.
    /// </summary>
    Quantity_TOC_sRGB,
    /// <summary>
    /// Value 2.
    /// </summary>
    Quantity_TOC_HLS,
    /// <summary>
    /// Value 3.
    /// </summary>
    Quantity_TOC_CIELab,
    /// <summary>
    /// Value 4.
    /// </summary>
    Quantity_TOC_CIELch,
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct RealIteratorHandle
{
}
/// <summary>
/// No members. Values are cast integers.
/// </summary>
public enum SOLROVIA_NativeFontCapability
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct SOLROVIA_NativeTrihedronLabels
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct STEPControl_Reader
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct STEPControl_Writer
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Select3D_SensitiveGroup
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct SelectBasics
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct SelectBasics_PickResult
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct SelectBasics_SelectingVolumeManager
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct SelectMgr
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct SelectMgr_AndFilter
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct SelectMgr_AndOrFilter
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct SelectMgr_AxisIntersector
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct SelectMgr_BVHThreadPool
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct SelectMgr_BaseFrustum
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct SelectMgr_BaseIntersector
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct SelectMgr_CompositionFilter
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
internal partial struct SelectMgr_EntityOwner
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct SelectMgr_Filter
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct SelectMgr_FrustumBuilder
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct SelectMgr_OrFilter
{
}
/// <summary>
/// No members. It types pickingStrategy at 248.
/// </summary>
public enum SelectMgr_PickingStrategy
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct SelectMgr_RectangularFrustum
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct SelectMgr_SelectableObject
{
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public partial struct SelectMgr_SelectableObjectSet
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct SelectMgr_SelectingVolumeManager
{
}
[StructLayout(LayoutKind.Sequential, Size = 64)]
[NativeCppClass]
public partial struct SelectMgr_Selection
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct SelectMgr_SelectionManager
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct SelectMgr_SensitiveEntity
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct SelectMgr_SortCriterion
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct SelectMgr_ToleranceMap
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct SelectMgr_TriangularFrustum
{
}
/// <summary>
/// No members.
/// </summary>
public enum SelectMgr_TypeOfDepthTolerance
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct SelectMgr_ViewClipRange
{
}
[StructLayout(LayoutKind.Sequential, Size = 392)]
[NativeCppClass]
public partial struct SelectMgr_ViewerSelector
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct SequenceNative
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeAnalysis
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct ShapeAnalysis_CanonicalRecognition
{
}
[StructLayout(LayoutKind.Sequential, Size = 56)]
[NativeCppClass]
public partial struct ShapeAnalysis_CheckSmallFace
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeAnalysis_Curve
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeAnalysis_Edge
{
}
[StructLayout(LayoutKind.Sequential, Size = 56)]
[NativeCppClass]
public partial struct ShapeAnalysis_FreeBoundData
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeAnalysis_FreeBounds
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct ShapeAnalysis_FreeBoundsProperties
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeAnalysis_Geom
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct ShapeAnalysis_HSequenceOfFreeBounds
{
}
[StructLayout(LayoutKind.Sequential, Size = 152)]
[NativeCppClass]
public partial struct ShapeAnalysis_ShapeContents
{
}
[StructLayout(LayoutKind.Sequential, Size = 1608)]
[NativeCppClass]
public partial struct ShapeAnalysis_ShapeTolerance
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeAnalysis_Shell
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeAnalysis_Surface
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeAnalysis_TransferParameters
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeAnalysis_TransferParametersProj
{
}
[StructLayout(LayoutKind.Sequential, Size = 72)]
[NativeCppClass]
public partial struct ShapeAnalysis_Wire
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeAnalysis_WireOrder
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeAnalysis_WireVertex
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeBuild
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeBuild_Edge
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeBuild_ReShape
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeBuild_Vertex
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct ShapeConstruct
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeConstruct_Curve
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeConstruct_MakeTriangulation
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeConstruct_ProjectCurveOnSurface
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeFix
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeFix_ComposeShell
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct ShapeFix_Edge
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeFix_EdgeConnect
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeFix_EdgeProjAux
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct ShapeFix_Face
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeFix_FaceConnect
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeFix_FixSmallFace
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeFix_FixSmallSolid
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeFix_FreeBounds
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeFix_IntersectionTool
{
}
[StructLayout(LayoutKind.Sequential, Size = 56)]
[NativeCppClass]
public partial struct ShapeFix_Root
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeFix_SequenceOfWireSegment
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeFix_Shape
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeFix_ShapeTolerance
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeFix_Shell
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeFix_Solid
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeFix_SplitCommonVertex
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeFix_SplitTool
{
}
[StructLayout(LayoutKind.Sequential, Size = 224)]
[NativeCppClass]
internal partial struct ShapeFix_Wire
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeFix_WireSegment
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeFix_WireVertex
{
}
[StructLayout(LayoutKind.Sequential, Size = 80)]
[NativeCppClass]
public partial struct ShapeFix_Wireframe
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeIntegerMapNative
{
    [StructLayout(LayoutKind.Sequential, Size = 32)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeUpgrade
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeUpgrade_ClosedEdgeDivide
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeUpgrade_ClosedFaceDivide
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeUpgrade_ConvertCurve2dToBezier
{
}
[StructLayout(LayoutKind.Sequential, Size = 48)]
[NativeCppClass]
public partial struct ShapeUpgrade_ConvertCurve3dToBezier
{
}
[StructLayout(LayoutKind.Sequential, Size = 80)]
[NativeCppClass]
public partial struct ShapeUpgrade_ConvertSurfaceToBezierBasis
{
}
[StructLayout(LayoutKind.Sequential, Size = 64)]
[NativeCppClass]
public partial struct ShapeUpgrade_EdgeDivide
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeUpgrade_FaceDivide
{
}
[StructLayout(LayoutKind.Sequential, Size = 112)]
[NativeCppClass]
public partial struct ShapeUpgrade_FaceDivideArea
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeUpgrade_FixSmallBezierCurves
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeUpgrade_FixSmallCurves
{
}
[StructLayout(LayoutKind.Sequential, Size = 88)]
[NativeCppClass]
public partial struct ShapeUpgrade_RemoveInternalWires
{
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public partial struct ShapeUpgrade_RemoveLocations
{
}
[StructLayout(LayoutKind.Sequential, Size = 104)]
[NativeCppClass]
public partial struct ShapeUpgrade_ShapeConvertToBezier
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeUpgrade_ShapeDivide
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeUpgrade_ShapeDivideAngle
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeUpgrade_ShapeDivideArea
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeUpgrade_ShapeDivideClosed
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeUpgrade_ShapeDivideClosedEdges
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeUpgrade_ShapeDivideContinuity
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeUpgrade_ShellSewing
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeUpgrade_SplitCurve
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeUpgrade_SplitCurve2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeUpgrade_SplitCurve2dContinuity
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeUpgrade_SplitCurve3d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeUpgrade_SplitCurve3dContinuity
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeUpgrade_SplitSurface
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeUpgrade_SplitSurfaceAngle
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeUpgrade_SplitSurfaceArea
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeUpgrade_SplitSurfaceContinuity
{
}
[StructLayout(LayoutKind.Sequential, Size = 40)]
[NativeCppClass]
public partial struct ShapeUpgrade_Tool
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeUpgrade_UnifySameDomain
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ShapeUpgrade_WireDivide
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct SolveImpl
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct Solver
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct SpatialPoint
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Standard
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Standard_AbortiveTransaction
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Standard_CStringHasher
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Standard_Condition
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Standard_ConstructionError
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Standard_DimensionError
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Standard_DimensionMismatch
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Standard_DivideByZero
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Standard_DomainError
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Standard_Dump
{
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public partial struct Standard_DumpValue
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Standard_ErrorHandler
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Callback
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Standard_Failure
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Standard_GUID
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Standard_ImmutableObject
{
}
/// <summary>
/// No members.
/// </summary>
public enum Standard_JsonKey
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Standard_LicenseError
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Standard_LicenseNotFound
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Standard_MMgrRoot
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Standard_MultiplyDefined
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Standard_NegativeValue
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Standard_NoMoreObject
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Standard_NoSuchObject
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Standard_NotImplemented
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Standard_NullObject
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Standard_NullValue
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Standard_NumericError
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Standard_OutOfMemory
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Standard_OutOfRange
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Standard_Overflow
{
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public partial struct Standard_Persistent
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Standard_ProgramError
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Standard_RangeError
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Standard_ReadBuffer
{
}
[StructLayout(LayoutKind.Sequential, Size = 40)]
[NativeCppClass]
public partial struct Standard_ReadLineBuffer
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct Standard_Transient
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Standard_Transient_
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Standard_TypeMismatch
{
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public partial struct Standard_UUID
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct Standard_Underflow
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct StdFail_InfiniteSolutions
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct StdFail_NotDone
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct StdFail_Undefined
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct StdFail_UndefinedDerivative
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct StdFail_UndefinedValue
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct StdSelect
{
}
// Named fields at the offsets of the OpenCascade 64-bit class layout (wrappers read them by name).
[StructLayout(LayoutKind.Explicit, Size = 80)]
[NativeCppClass]
public partial struct StdSelect_BRepOwner
{
    /// <summary>
    /// Int at 72–75. Bytes 76–79 finish the declared size of 80.
    /// </summary>
    [FieldOffset(72)]
    public int myHilightMode;
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct StdSelect_BRepSelectionTool
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct StdSelect_EdgeFilter
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct StdSelect_FaceFilter
{
}
[StructLayout(LayoutKind.Sequential, Size = 240)]
[NativeCppClass]
public partial struct StdSelect_Shape
{
}
// Named fields at the offsets of the OpenCascade 64-bit class layout (wrappers read them by name).
[StructLayout(LayoutKind.Explicit, Size = 24)]
[NativeCppClass]
internal partial struct StdSelect_ShapeTypeFilter
{
    /// <summary>
    /// Raw int at 16–19 rather than TopAbs_ShapeEnum, so comparing it with that enum needs a cast.
    /// Bytes 20–23 finish the declared size of 24.
    /// </summary>
    [FieldOffset(16)]
    public int myType;
}
/// <summary>
/// No members.
/// </summary>
public enum StdSelect_TypeOfEdge
{
}
/// <summary>
/// No members.
/// </summary>
public enum StdSelect_TypeOfFace
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct StepTransferPreparation
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct StructureHasher
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct StructureListHead
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct SurfPointArrayHandle
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct SurfaceSetNative
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TColStd_HArray1OfAsciiString
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TColStd_HArray1OfBoolean
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct TColStd_HArray1OfByte
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct TColStd_HArray1OfCharacter
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct TColStd_HArray1OfExtendedString
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct TColStd_HArray1OfInteger
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct TColStd_HArray1OfListOfInteger
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct TColStd_HArray1OfReal
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct TColStd_HArray1OfTransient
{
}
[StructLayout(LayoutKind.Sequential, Size = 48)]
[NativeCppClass]
public partial struct TColStd_HArray2OfBoolean
{
}
[StructLayout(LayoutKind.Sequential, Size = 48)]
[NativeCppClass]
public partial struct TColStd_HArray2OfCharacter
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TColStd_HArray2OfInteger
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TColStd_HArray2OfReal
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TColStd_HArray2OfTransient
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TColStd_HPackedMapOfInteger
{
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public partial struct TColStd_HSequenceOfAsciiString
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct TColStd_HSequenceOfExtendedString
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct TColStd_HSequenceOfHAsciiString
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct TColStd_HSequenceOfHExtendedString
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TColStd_HSequenceOfInteger
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TColStd_HSequenceOfReal
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TColStd_HSequenceOfTransient
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal partial struct TColStd_ListOfInteger
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TColStd_PackedMapOfInteger
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TColgp_HArray1OfCirc2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TColgp_HArray1OfDir
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TColgp_HArray1OfDir2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TColgp_HArray1OfLin2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TColgp_HArray1OfPnt
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct TColgp_HArray1OfPnt2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TColgp_HArray1OfVec
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct TColgp_HArray1OfVec2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct TColgp_HArray1OfXY
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct TColgp_HArray1OfXYZ
{
}
[StructLayout(LayoutKind.Sequential, Size = 48)]
[NativeCppClass]
public partial struct TColgp_HArray2OfCirc2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 48)]
[NativeCppClass]
public partial struct TColgp_HArray2OfDir
{
}
[StructLayout(LayoutKind.Sequential, Size = 48)]
[NativeCppClass]
public partial struct TColgp_HArray2OfDir2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 48)]
[NativeCppClass]
public partial struct TColgp_HArray2OfLin2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 48)]
[NativeCppClass]
public partial struct TColgp_HArray2OfPnt
{
}
[StructLayout(LayoutKind.Sequential, Size = 48)]
[NativeCppClass]
public partial struct TColgp_HArray2OfPnt2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 48)]
[NativeCppClass]
public partial struct TColgp_HArray2OfVec
{
}
[StructLayout(LayoutKind.Sequential, Size = 48)]
[NativeCppClass]
public partial struct TColgp_HArray2OfVec2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 48)]
[NativeCppClass]
public partial struct TColgp_HArray2OfXY
{
}
[StructLayout(LayoutKind.Sequential, Size = 48)]
[NativeCppClass]
public partial struct TColgp_HArray2OfXYZ
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TColgp_HSequenceOfDir
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TColgp_HSequenceOfDir2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TColgp_HSequenceOfPnt
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TColgp_HSequenceOfPnt2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TColgp_HSequenceOfVec
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TColgp_HSequenceOfVec2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TColgp_HSequenceOfXY
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TColgp_HSequenceOfXYZ
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TCollection
{
}
// Named fields at the offsets of the OpenCascade 64-bit class layout (wrappers read them by name).
[StructLayout(LayoutKind.Explicit, Size = 16)]
[NativeCppClass]
public unsafe partial struct TCollection_AsciiString
{
    /// <summary>
    /// Pointer to the characters at 0–7. Use it together with mylength rather than relying on a
    /// terminating zero.
    /// </summary>
    [FieldOffset(0)]
    public sbyte* mystring;
    /// <summary>
    /// Int at 8–11 giving the count of characters to read from mystring. Bytes 12–15 finish the
    /// declared size of 16.
    /// </summary>
    [FieldOffset(8)]
    public int mylength;
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct TCollection_HAsciiString
{
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public partial struct TCollection_HExtendedString
{
}
[StructLayout(LayoutKind.Sequential, Size = 40)]
[NativeCppClass]
public partial struct TShort_HArray1OfShortReal
{
}
[StructLayout(LayoutKind.Sequential, Size = 48)]
[NativeCppClass]
public partial struct TShort_HArray2OfShortReal
{
}
[StructLayout(LayoutKind.Sequential, Size = 40)]
[NativeCppClass]
public partial struct TShort_HSequenceOfShortReal
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TextureSetRange
{
}
[StructLayout(LayoutKind.Sequential, Size = 40)]
[NativeCppClass]
public partial struct TopAbs
{
}
/// <summary>
/// Four int values, 0 to 3.
/// </summary>
internal enum TopAbs_Orientation
{
    /// <summary>
    /// Value 0, the default.
    /// </summary>
    TopAbs_FORWARD,
    /// <summary>
    /// Value 1.
    /// </summary>
    TopAbs_REVERSED,
    /// <summary>
    /// Value 2.
    /// </summary>
    TopAbs_INTERNAL,
    /// <summary>
    /// Value 3.
    /// </summary>
    TopAbs_EXTERNAL,
}
/// <summary>
/// Nine int values, 0 to 8, from COMPOUND down to VERTEX and then SHAPE. A test such as type &gt;
/// TopAbs_FACE picks WIRE, EDGE, VERTEX and SHAPE (5 to 8).
/// </summary>
internal enum TopAbs_ShapeEnum
{
    /// <summary>
    /// Value 0, the default.
    /// </summary>
    TopAbs_COMPOUND,
    /// <summary>
    /// Value 1.
    /// </summary>
    TopAbs_COMPSOLID,
    /// <summary>
    /// Value 2.
    /// </summary>
    TopAbs_SOLID,
    /// <summary>
    /// Value 3.
    /// </summary>
    TopAbs_SHELL,
    /// <summary>
    /// Value 4.
    /// </summary>
    TopAbs_FACE,
    /// <summary>
    /// Value 5.
    /// </summary>
    TopAbs_WIRE,
    /// <summary>
    /// Value 6.
    /// </summary>
    TopAbs_EDGE,
    /// <summary>
    /// Value 7.
    /// </summary>
    TopAbs_VERTEX,
    /// <summary>
    /// Value 8, the last member.
    /// </summary>
    TopAbs_SHAPE,
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct TopExp
{
}
[StructLayout(LayoutKind.Sequential, Size = 40)]
[NativeCppClass]
internal partial struct TopExp_Explorer
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal partial struct TopLoc_Datum3D
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TopLoc_ItemLocation
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct TopLoc_Location
{
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public partial struct TopLoc_SListNodeOfItemLocation
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TopLoc_SListOfItemLocation
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TopTools
{
}
/// <summary>
/// Explicit values 1 to 3 with no member at 0, so default(TopTools_FormatVersion) names no version.
/// </summary>
public enum TopTools_FormatVersion
{
    /// <summary>
    /// Explicitly 1.
    /// </summary>
    TopTools_FormatVersion_VERSION_1 = 1,
    /// <summary>
    /// Explicitly 2.
    /// </summary>
    TopTools_FormatVersion_VERSION_2 = 2,
    /// <summary>
    /// Explicitly 3.
    /// </summary>
    TopTools_FormatVersion_VERSION_3 = 3,
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TopTools_HArray1OfListOfShape
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TopTools_HArray1OfShape
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TopTools_HArray2OfShape
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TopTools_HSequenceOfShape
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TopTools_IndexedDataMapOfShapeListOfShape
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct TopTools_IndexedMapOfShape
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TopTools_LocationSet
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TopTools_MapOfShape
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TopTools_MutexForShapeProvider
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TopTools_SequenceOfShape
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TopTools_ShapeMapHasher
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TopTools_ShapeSet
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct TopoDS_Builder
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TopoDS_CompSolid
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct TopoDS_Compound
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct TopoDS_Edge
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct TopoDS_Face
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TopoDS_FrozenShape
{
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public partial struct TopoDS_HShape
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal partial struct TopoDS_Iterator
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TopoDS_LockedShape
{
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
internal partial struct TopoDS_Shape
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct TopoDS_Shell
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct TopoDS_Solid
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TopoDS_TCompSolid
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TopoDS_TCompound
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TopoDS_TEdge
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TopoDS_TFace
{
}
[StructLayout(LayoutKind.Sequential, Size = 40)]
[NativeCppClass]
public partial struct TopoDS_TShape
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TopoDS_TShell
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TopoDS_TSolid
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TopoDS_TVertex
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TopoDS_TWire
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TopoDS_UnCompatibleShapes
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal partial struct TopoDS_Vertex
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct TopoDS_Wire
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TransientHasher
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TransientIteratorHandle
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TransientListHandle
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TransientListNode
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TransientSequenceNative
{
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TreeNative
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct TrsfNLerpNative
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct UnmanagedObjectMap
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct V3d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct V3d_AmbientLight
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct V3d_BadValue
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct V3d_CircularGrid
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct V3d_DirectionalLight
{
}
[StructLayout(LayoutKind.Sequential, Size = 40)]
[NativeCppClass]
public partial struct V3d_ImageDumpOptions
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct V3d_Plane
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct V3d_PositionLight
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct V3d_PositionalLight
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct V3d_RectangularGrid
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct V3d_SpotLight
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct V3d_Trihedron
{
}
/// <summary>
/// No members.
/// </summary>
public enum V3d_TypeOfAxe
{
}
/// <summary>
/// Internal, with no members.
/// </summary>
internal enum V3d_TypeOfOrientation
{
}
/// <summary>
/// No members.
/// </summary>
public enum V3d_TypeOfVisualization
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct V3d_UnMapped
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct V3d_View
{
}
[StructLayout(LayoutKind.Sequential, Size = 720)]
[NativeCppClass]
public partial struct V3d_Viewer
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct VecArrayNative
{
}
[StructLayout(LayoutKind.Sequential, Size = 40)]
[NativeCppClass]
public partial struct Vector4fPair
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ViewHasher
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ViewListHead
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct WNT_WClass
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct WNT_Window
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct _Container_base0
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct _GUID
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct _RTL_RUN_ONCE
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct _RTL_SRWLOCK
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct _SelectMgr_MapOfObjectSensitives
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
public partial struct _SelectMgr_SequenceOfOwner
{
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct _Zero_then_variadic_args_t
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct abt
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct DataMapNode
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct abv
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct DataMapNode
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct abw
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ag
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct __clr_placement_new_t
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct al
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct __clr_placement_new_t
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ame
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct arc
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct avf
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct avg
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct avh
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct avi
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct awb
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct awc
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct awi
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct awj
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct awl
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct awo
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Node
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct be
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct __clr_placement_new_t
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct bhz
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct bic
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Iterator
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct bj
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct __clr_placement_new_t
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct bo
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct __clr_placement_new_t
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct bs
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct DisplayCarrierOwner
    {
    }
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct DisplayCarrierShape
    {
    }
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct bt
    {
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        [NativeCppClass]
        public partial struct __l2
        {
            [StructLayout(LayoutKind.Sequential, Size = 8)]
            [NativeCppClass]
            public partial struct Visit
            {
            }
        }
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct bu
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct __clr_placement_new_t
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct bup
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct Node
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct cb
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct __clr_placement_new_t
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct cc
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct __l2
    {
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        [NativeCppClass]
        public partial struct kk
        {
        }
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct cd
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct __l2
    {
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        [NativeCppClass]
        public partial struct km
        {
        }
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        [NativeCppClass]
        public partial struct kn
        {
        }
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        [NativeCppClass]
        public partial struct ko
        {
        }
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ce
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct __l24
    {
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        [NativeCppClass]
        public partial struct kj
        {
        }
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct circle
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct constraint
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct dependencyType
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct dl
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct dn
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct dp
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct dq
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ds
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct dv
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct eb
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ellipse
{
}
/// <summary>
/// No members.
/// </summary>
public enum gce_ErrorType
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct gce_MakeCirc
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct gce_MakeCirc2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct gce_MakeCone
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct gce_MakeCylinder
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct gce_MakeDir
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct gce_MakeDir2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct gce_MakeElips
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct gce_MakeElips2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct gce_MakeHypr
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct gce_MakeHypr2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct gce_MakeLin
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct gce_MakeLin2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct gce_MakeMirror
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct gce_MakeMirror2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct gce_MakeParab
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct gce_MakeParab2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct gce_MakePln
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct gce_MakeRotation
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct gce_MakeRotation2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct gce_MakeScale
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct gce_MakeScale2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct gce_MakeTranslation
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct gce_MakeTranslation2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct gce_Root
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct gp_Ax2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct gp_Ax3
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct gp_Circ
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct gp_Circ2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct gp_Cone
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct gp_Cylinder
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct gp_Dir
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct gp_Dir2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct gp_Elips
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct gp_Elips2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct gp_GTrsf
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal partial struct gp_GTrsf2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct gp_Hypr
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct gp_Hypr2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass]
internal partial struct gp_Lin
{
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
public partial struct gp_Lin2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct gp_Mat
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct gp_Mat2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 104)]
[NativeCppClass]
public partial struct gp_Parab
{
}
[StructLayout(LayoutKind.Sequential, Size = 56)]
[NativeCppClass]
public partial struct gp_Parab2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 80)]
[NativeCppClass]
public partial struct gp_Pnt
{
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass]
public partial struct gp_Pnt2d
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct gp_QuaternionNLerp
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct gp_QuaternionSLerp
{
}
[StructLayout(LayoutKind.Sequential, Size = 104)]
[NativeCppClass]
internal partial struct gp_Sphere
{
}
[StructLayout(LayoutKind.Sequential, Size = 112)]
[NativeCppClass]
public partial struct gp_Torus
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct gp_Trsf
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct gp_Trsf2d
{
}
/// <summary>
/// No members. Values are cast integers.
/// </summary>
public enum gp_TrsfForm
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct gp_VectorWithNullMagnitude
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct gp_XY
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct iv
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct jk
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct jn
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct kf
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct kg
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct lc
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct le
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct lf
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct lg
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct lh
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct li
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct line
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct lj
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct lk
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct lm
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct lo
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct lq
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct ls
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct lt
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct mm
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct nz
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct oa
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct oc
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct point
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct r
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    public partial struct __clr_placement_new_t
    {
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct st
{
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
public partial struct varLocation
{
}
