/*
 * Exposes static entry points that set and read fields of native AISX_Axis, AISX_Circle, AISX_Grid
 * and AISX_BatchCloud objects by writing at fixed byte offsets from the object pointer, usually
 * followed by a call to gfc, and in some setters also gfb, on the same object. Grid setters that
 * go through an aspect or texture handle first test that handle and only then write through it.
 * The second half holds helpers for three raw element buffers: gradient segments of 72 bytes,
 * colours of 12 bytes and points of 24 bytes. These helpers allocate under a per-type count cap
 * that keeps the byte total inside 32 bits, copy with memmove and return one-past-the-end pointers
 * so copies can be chained. Small capture builders pack pointer arguments as 32-bit values into
 * consecutive 4-byte slots, in the order each builder fixes.
 */
using System;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using opencascade;
using std;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal partial class Module1
{
    /// <summary>
    /// Accepts modes 0, 1 and 2. Casting to unsigned turns a negative mode into a large value, so
    /// -1 becomes 4294967295 and fails the same single comparison.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool AxisAcceptDisplayMode(AISX_Axis* axis, int theMode)
    {
        return (uint)theMode <= 2u;
    }

    internal unsafe static int AxisSignature(AISX_Axis* axis)
    {
        return 2;
    }

    internal unsafe static AIS_KindOfInteractive AxisType(AISX_Axis* axis)
    {
        return AIS_KindOfInteractive.AIS_KOI_Datum;
    }

    internal unsafe static dl* AxisDynamicType(AISX_Axis* axis)
    {
        return cyq();
    }

    /// <summary>
    /// Keeps two copies of the width: a float at offset 220, narrowed from the double, and the full
    /// double handed to geg through the chain that starts at the field at offset 48.
    /// </summary>
    internal unsafe static void AxisSetWidth(AISX_Axis* axis, double theWidth)
    {
        *(float*)((nint)axis + 220L) = (float)theWidth;
        geg(gbx(gex(gez((dq*)((nint)axis + 48L)))), theWidth);
        // geh, gfb and gfc then run in this order on the same object.
        geh((PrsMgr_PresentableObject*)axis);
        gfb((SelectMgr_SelectableObject*)axis, -1);
        gfc((PrsMgr_PresentableObject*)axis);
    }

    /// <summary>
    /// Both values are stored unchecked as doubles at 336 and 344. Unlike the width setter, this
    /// one calls gfc before gfb.
    /// </summary>
    internal unsafe static void AxisSetArrowDimensions(AISX_Axis* axis, double theLength, double theThickness)
    {
        *(double*)((nint)axis + 336L) = theLength;
        *(double*)((nint)axis + 344L) = theThickness;
        gfc((PrsMgr_PresentableObject*)axis);
        gfb((SelectMgr_SelectableObject*)axis, -1);
    }

    /// <summary>
    /// The margin is stored as given, with no range check, and then the same gfc-then-gfb pair as
    /// the arrow setter runs.
    /// </summary>
    internal unsafe static void AxisSetMargin(AISX_Axis* axis, double theMargin)
    {
        *(double*)((nint)axis + 352L) = theMargin;
        gfc((PrsMgr_PresentableObject*)axis);
        gfb((SelectMgr_SelectableObject*)axis, -1);
    }

    /// <summary>
    /// Computes in double precision through Math.Pow and narrows the result to float, so powf(2,
    /// 0.5f) yields about 1.4142135f.
    /// </summary>
    internal static float powf(float _X, float _Y)
    {
        return (float)Math.Pow((double)_X, (double)_Y);
    }

    /// <summary>
    /// Only reinterprets the pointer; nothing is read or converted.
    /// </summary>
    internal unsafe static int* CastToIntPointer(iv* _Source)
    {
        return (int*)_Source;
    }

    /// <summary>
    /// Accepts any mode up to 1, negative modes included, because there is no unsigned cast as in
    /// the axis check.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool CircleAcceptDisplayMode(AISX_Circle* circle, int theMode)
    {
        return theMode <= 1;
    }

    internal unsafe static int CircleSignature(AISX_Circle* circle)
    {
        return 6;
    }

    internal unsafe static AIS_KindOfInteractive CircleType(AISX_Circle* circle)
    {
        return AIS_KindOfInteractive.AIS_KOI_Datum;
    }

    internal unsafe static dl* CircleDynamicType(AISX_Circle* circle)
    {
        return czw();
    }

    /// <summary>
    /// Stores both parameters first and swaps the stored pair only when start exceeds end, so the
    /// fields at 392 and 400 end up ordered: (3.0, 1.0) is kept as 392 = 1.0 and 400 = 3.0. Equal
    /// values stay as given.
    /// </summary>
    internal unsafe static void CircleSetRange(AISX_Circle* circle, double theStartParam, double theEndParam)
    {
        *(double*)((nint)circle + 392L) = theStartParam;
        *(double*)((nint)circle + 400L) = theEndParam;
        if (theStartParam > theEndParam)
        {
            double* endParam = (double*)((nint)circle + 400L);
            double* startParam = (double*)((nint)circle + 392L);
            double swap = *startParam;
            *startParam = *endParam;
            *endParam = swap;
        }
        // After a range change, gfb and gfc both run, whereas the display range setter below calls
        // only gfc.
        gfb((SelectMgr_SelectableObject*)circle, -1);
        gfc((PrsMgr_PresentableObject*)circle);
    }

    /// <summary>
    /// Same ordering rule as CircleSetRange, applied to the separate pair at 408 and 416. The range
    /// at 392/400 is left untouched.
    /// </summary>
    internal unsafe static void CircleSetDisplayRange(AISX_Circle* circle, double theStartParam, double theEndParam)
    {
        *(double*)((nint)circle + 408L) = theStartParam;
        *(double*)((nint)circle + 416L) = theEndParam;
        if (theStartParam > theEndParam)
        {
            double* endParam = (double*)((nint)circle + 416L);
            double* startParam = (double*)((nint)circle + 408L);
            double swap = *startParam;
            *startParam = *endParam;
            *endParam = swap;
        }
        gfc((PrsMgr_PresentableObject*)circle);
    }

    /// <summary>
    /// The marker parameter is stored without being checked against either stored range.
    /// </summary>
    internal unsafe static void CircleSetMarkerParameter(AISX_Circle* circle, double theParam)
    {
        *(double*)((nint)circle + 424L) = theParam;
        gfc((PrsMgr_PresentableObject*)circle);
    }

    /// <summary>
    /// Same steps and offsets (220 for the float copy, 48 for the chain) as AxisSetWidth.
    /// </summary>
    internal unsafe static void CircleSetWidth(AISX_Circle* circle, double theWidth)
    {
        *(float*)((nint)circle + 220L) = (float)theWidth;
        geg(gbx(gex(gez((dq*)((nint)circle + 48L)))), theWidth);
        geh((PrsMgr_PresentableObject*)circle);
        gfb((SelectMgr_SelectableObject*)circle, -1);
        gfc((PrsMgr_PresentableObject*)circle);
    }

    /// <summary>
    /// Plain exchange through a temporary; the circle range setters inline the same three steps.
    /// </summary>
    internal unsafe static void SwapDoubles(double* _Left, double* _Right)
    {
        double swap = *_Left;
        *_Left = *_Right;
        *_Right = swap;
    }

    /// <summary>
    /// Returns its argument unchanged. Several Forward, Move, Unwrap, Unfancy and Convert helpers
    /// below follow the same identity pattern.
    /// </summary>
    internal unsafe static double* ForwardDouble(double* _Arg)
    {
        return _Arg;
    }

    internal unsafe static dl* GridDynamicType(AISX_Grid* grid)
    {
        return dax();
    }

    /// <summary>
    /// The single linear step is passed twice to dbf, so both of those arguments get the same
    /// spacing. angularCount is passed through unchanged, and no gfc call follows here.
    /// </summary>
    internal unsafe static void GridSetStep(AISX_Grid* grid, double linearStep, int angularCount)
    {
        dbf(grid, linearStep, linearStep, angularCount);
    }

    /// <summary>
    /// The colour reaches the aspect only when gha reports false for the handle at offset 592. gfc
    /// runs in both cases, so a call made while that test is true still reaches gfc without
    /// changing any colour.
    /// </summary>
    internal unsafe static void GridSetFillColor(AISX_Grid* grid, Quantity_Color* color)
    {
        eb* aspect = (eb*)((nint)grid + 592L);
        if (!gha(aspect))
        {
            giu((Graphic3d_Aspects*)ger(aspect), color);
        }
        gfc((PrsMgr_PresentableObject*)grid);
    }

    /// <summary>
    /// The show flags occupy single bytes from offset 500 to 505, with the circular flag at 506 and
    /// the background-image flag at 507. Each setter writes its byte and calls gfc, even when the
    /// value is unchanged.
    /// </summary>
    internal unsafe static void GridSetShowMajorLines(AISX_Grid* grid, [MarshalAs(UnmanagedType.U1)] bool show)
    {
        *(bool*)((nint)grid + 500L) = show;
        gfc((PrsMgr_PresentableObject*)grid);
    }

    internal unsafe static void GridSetShowMinorLines(AISX_Grid* grid, [MarshalAs(UnmanagedType.U1)] bool show)
    {
        *(bool*)((nint)grid + 501L) = show;
        gfc((PrsMgr_PresentableObject*)grid);
    }

    internal unsafe static void GridSetShowAxes(AISX_Grid* grid, [MarshalAs(UnmanagedType.U1)] bool show)
    {
        *(bool*)((nint)grid + 502L) = show;
        gfc((PrsMgr_PresentableObject*)grid);
    }

    internal unsafe static void GridSetShowBorder(AISX_Grid* grid, [MarshalAs(UnmanagedType.U1)] bool show)
    {
        *(bool*)((nint)grid + 503L) = show;
        gfc((PrsMgr_PresentableObject*)grid);
    }

    internal unsafe static void GridSetShowLabels(AISX_Grid* grid, [MarshalAs(UnmanagedType.U1)] bool show)
    {
        *(bool*)((nint)grid + 504L) = show;
        gfc((PrsMgr_PresentableObject*)grid);
    }

    internal unsafe static void GridSetShowOrigin(AISX_Grid* grid, [MarshalAs(UnmanagedType.U1)] bool show)
    {
        *(bool*)((nint)grid + 505L) = show;
        gfc((PrsMgr_PresentableObject*)grid);
    }

    internal unsafe static void GridSetCircular(AISX_Grid* grid, [MarshalAs(UnmanagedType.U1)] bool circular)
    {
        *(bool*)((nint)grid + 506L) = circular;
        gfc((PrsMgr_PresentableObject*)grid);
    }

    /// <summary>
    /// Colour and width are applied together, and both only when ggy reports false for the handle
    /// at 584. gis is called once for each of the two writes on the same handle.
    /// </summary>
    internal unsafe static void GridSetAxisLineStyle(AISX_Grid* grid, Quantity_Color* color, double width)
    {
        dv* aspect = (dv*)((nint)grid + 584L);
        if (!ggy(aspect))
        {
            git((Graphic3d_Aspects*)gis(aspect), color);
            gir(gis(aspect), width);
        }
        gfc((PrsMgr_PresentableObject*)grid);
    }

    /// <summary>
    /// Same guarded pattern as the axis style, for the handle at 568. The minor-line setter below
    /// uses 572, so the two handles are separate fields.
    /// </summary>
    internal unsafe static void GridSetMajorLineColor(AISX_Grid* grid, Quantity_Color* color)
    {
        dv* aspect = (dv*)((nint)grid + 568L);
        if (!ggy(aspect))
        {
            git((Graphic3d_Aspects*)gis(aspect), color);
        }
        gfc((PrsMgr_PresentableObject*)grid);
    }

    internal unsafe static void GridSetMinorLineColor(AISX_Grid* grid, Quantity_Color* color)
    {
        dv* aspect = (dv*)((nint)grid + 572L);
        if (!ggy(aspect))
        {
            git((Graphic3d_Aspects*)gis(aspect), color);
        }
        gfc((PrsMgr_PresentableObject*)grid);
    }

    /// <summary>
    /// When ghb reports true for the pixmap, the texture handle at 552 is passed to ggw and the
    /// method returns. That branch calls no gfc and leaves the enable byte at 507 as it was, unlike
    /// GridClearBackgroundImage.
    /// </summary>
    internal unsafe static void GridSetBackgroundImage(AISX_Grid* grid, jk* thePixMap)
    {
        if (ghb(thePixMap))
        {
            ggw((jn*)((nint)grid + 552L));
        }
        else
        {
            // Raw storage of 104 bytes comes from gdu, and gio builds the texture in it from the
            // pixmap.
            Graphic3d_Texture2D* memory = (Graphic3d_Texture2D*)gdu(104U);
            bool constructed = false;
            Graphic3d_Texture2D* texture;
            // If gio throws, constructed stays false and the finally block hands the raw block to
            // gfh through ___CxxCallUnwindDelDtor before the exception continues. On success, or
            // when gdu returned null, nothing is released here.
            try
            {
                if (memory != null)
                {
                    texture = gio(memory, thePixMap);
                    constructed = true;
                }
                else
                {
                    texture = null;
                    constructed = true;
                }
            }
            finally
            {
                if (!constructed)
                {
                    ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&gfh), (void*)memory);
                }
            }
            jn* textureHandle = (jn*)((nint)grid + 552L);
            // ggu stores the new texture in the handle at 552, or null when gdu returned null.
            // Anisotropy is set to quality only if ggv then reports false for that handle.
            ggu(textureHandle, texture);
            if (!ggv(textureHandle))
            {
                gin((Graphic3d_TextureMap*)ggt(textureHandle), Graphic3d_LevelOfTextureAnisotropy.Graphic3d_LOTA_QUALITY);
            }
            gfc((PrsMgr_PresentableObject*)grid);
        }
    }

    /// <summary>
    /// Enabling only writes the byte at 507; it does not check whether a texture is present at 552.
    /// </summary>
    internal unsafe static void GridSetBackgroundImageEnabled(AISX_Grid* grid, [MarshalAs(UnmanagedType.U1)] bool enabled)
    {
        *(bool*)((nint)grid + 507L) = enabled;
        gfc((PrsMgr_PresentableObject*)grid);
    }

    /// <summary>
    /// Width and height are stored as given. A zero or negative size is not rejected here.
    /// </summary>
    internal unsafe static void GridSetImageSize(AISX_Grid* grid, double width, double height)
    {
        *(double*)((nint)grid + 512L) = width;
        *(double*)((nint)grid + 520L) = height;
        gfc((PrsMgr_PresentableObject*)grid);
    }

    internal unsafe static void GridSetImageOffset(AISX_Grid* grid, double offsetX, double offsetY)
    {
        *(double*)((nint)grid + 528L) = offsetX;
        *(double*)((nint)grid + 536L) = offsetY;
        gfc((PrsMgr_PresentableObject*)grid);
    }

    /// <summary>
    /// The angle is kept in degrees exactly as passed; no conversion or wrapping to 0..360 happens
    /// here.
    /// </summary>
    internal unsafe static void GridSetImageRotation(AISX_Grid* grid, double angleDeg)
    {
        *(double*)((nint)grid + 544L) = angleDeg;
        gfc((PrsMgr_PresentableObject*)grid);
    }

    /// <summary>
    /// Besides passing the handle at 552 to ggw, this clears the enable byte at 507 and calls gfc.
    /// The empty-pixmap path of GridSetBackgroundImage does neither of those two steps.
    /// </summary>
    internal unsafe static void GridClearBackgroundImage(AISX_Grid* grid)
    {
        ggw((jn*)((nint)grid + 552L));
        *(bool*)((nint)grid + 507L) = false;
        gfc((PrsMgr_PresentableObject*)grid);
    }

    /// <summary>
    /// Picks _Right only when its value is strictly smaller, so on a tie the _Left pointer is
    /// returned. The result is one of the two pointers, not a copy of the value.
    /// </summary>
    internal unsafe static long* MinLong(long* _Left, long* _Right)
    {
        long* result;
        if (*_Right < *_Left)
        {
            result = _Right;
        }
        else
        {
            result = _Left;
        }
        return result;
    }

    internal unsafe static void GridComputeSelection(AISX_Grid* grid, ds* theSelection, int theMode)
    {
    }

    /// <summary>
    /// Ties return _Left, because the test is &gt;=; with both at 4 the first pointer comes back.
    /// </summary>
    internal unsafe static int* MaxInt(int* _Left, int* _Right)
    {
        int* result;
        if (*_Left >= *_Right)
        {
            result = _Left;
        }
        else
        {
            result = _Right;
        }
        return result;
    }

    internal static double MaxDouble()
    {
        // This literal equals double.MaxValue.
        return 1.7976931348623157E+308;
    }

    internal static float MaxFloat()
    {
        return float.MaxValue;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool GridIsInfinite(AISX_Grid* grid)
    {
        // Any nonzero byte at offset 288 counts as true, not only 1.
        return *(sbyte*)((nint)grid + 288L) != 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool GridHasOwnPresentations(AISX_Grid* grid)
    {
        return *(sbyte*)((nint)grid + 289L) != 0;
    }

    internal unsafe static dl* DivideByZeroDynamicType(Standard_DivideByZero* error)
    {
        return dda();
    }

    internal unsafe static void DivideByZeroDispose(Standard_DivideByZero* error)
    {
        // The error is passed to goc as Standard_NumericError, the Open CASCADE base class of
        // Standard_DivideByZero.
        goc((Standard_NumericError*)error);
    }

    internal unsafe static dl* NullValueDynamicType(Standard_NullValue* error)
    {
        return ddg();
    }

    internal unsafe static void NullValueDispose(Standard_NullValue* error)
    {
        // The error is passed to goe as Standard_RangeError, the Open CASCADE base class of
        // Standard_NullValue.
        goe((Standard_RangeError*)error);
    }

    internal unsafe static int TangentialDeflectionNbPoints(GCPnts_TangentialDeflection* algo)
    {
        // The count is obtained from gla applied to the field at offset 84 of the algorithm
        // object.
        return gla((lc*)((nint)algo + 84L));
    }

    /// <summary>
    /// When the values are equal, right is returned, since left &gt;= right selects it. With 7 and
    /// 3 the result is 3; with 5 and 5 it is 5 either way.
    /// </summary>
    internal static uint MinUInt(uint left, uint right)
    {
        uint result;
        if (left >= right)
        {
            result = right;
        }
        else
        {
            result = left;
        }
        return result;
    }

    internal unsafe static dl* BatchCloudDynamicType(AISX_BatchCloud* cloud)
    {
        return ddp();
    }

    /// <summary>
    /// Line width is stored as a double at 440, marker size at 464 and marker type as an int at
    /// 484. Each setter calls gfc right after its write, with no validation.
    /// </summary>
    internal unsafe static void BatchCloudSetLineWidth(AISX_BatchCloud* cloud, double theWidth)
    {
        *(double*)((nint)cloud + 440L) = theWidth;
        gfc((PrsMgr_PresentableObject*)cloud);
    }

    internal unsafe static void BatchCloudSetMarkerSize(AISX_BatchCloud* cloud, double theSize)
    {
        *(double*)((nint)cloud + 464L) = theSize;
        gfc((PrsMgr_PresentableObject*)cloud);
    }

    internal unsafe static void BatchCloudSetMarkerType(AISX_BatchCloud* cloud, int theMarkerType)
    {
        *(int*)((nint)cloud + 484L) = theMarkerType;
        gfc((PrsMgr_PresentableObject*)cloud);
    }

    internal unsafe static void BatchCloudSetClippingEnabled(AISX_BatchCloud* cloud, [MarshalAs(UnmanagedType.U1)] bool theEnabled)
    {
        // The byte at 752 is reset to 0 only when the new flag differs from the one stored at 488.
        // Enabling twice therefore leaves 752 as it was after the first call. The flag is then
        // stored and gfc runs in every case.
        if (*(sbyte*)((nint)cloud + 488L) != (theEnabled ? 1 : 0))
        {
            *(sbyte*)((nint)cloud + 752L) = 0;
        }
        *(bool*)((nint)cloud + 488L) = theEnabled;
        gfc((PrsMgr_PresentableObject*)cloud);
    }

    /// <summary>
    /// The six bounds are stored as given, with no reordering. If a minimum exceeds its maximum,
    /// BatchCloudIsInsideBox can never return true.
    /// </summary>
    internal unsafe static void BatchCloudSetClippingBox(AISX_BatchCloud* cloud, double theMinX, double theMinY, double theMinZ, double theMaxX, double theMaxY, double theMaxZ)
    {
        *(double*)((nint)cloud + 496L) = theMinX;
        *(double*)((nint)cloud + 504L) = theMinY;
        *(double*)((nint)cloud + 512L) = theMinZ;
        *(double*)((nint)cloud + 520L) = theMaxX;
        *(double*)((nint)cloud + 528L) = theMaxY;
        *(double*)((nint)cloud + 536L) = theMaxZ;
        // gfc runs only while the clipping flag at 488 is set, so a box set with clipping off is
        // just stored for later use.
        if (*(sbyte*)((nint)cloud + 488L) != 0)
        {
            gfc((PrsMgr_PresentableObject*)cloud);
        }
    }

    /// <summary>
    /// Tests the bounds written by BatchCloudSetClippingBox inclusively, X then Y then Z, and stops
    /// at the first failure. With X bounds 0 to 10, a gjg value of exactly 10 passes, while 10.001
    /// returns false at once. The clipping flag at 488 is not read here.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool BatchCloudIsInsideBox(AISX_BatchCloud* cloud, gp_Pnt* pt)
    {
        double minX = *(double*)((nint)cloud + 496L);
        if (gjg(pt) >= minX)
        {
            double maxX = *(double*)((nint)cloud + 520L);
            if (gjg(pt) <= maxX)
            {
                double minY = *(double*)((nint)cloud + 504L);
                if (gjf(pt) >= minY)
                {
                    double maxY = *(double*)((nint)cloud + 528L);
                    if (gjf(pt) <= maxY)
                    {
                        double minZ = *(double*)((nint)cloud + 512L);
                        if (gje(pt) >= minZ)
                        {
                            double maxZ = *(double*)((nint)cloud + 536L);
                            if (gje(pt) <= maxZ)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
        }
        return false;
    }

    internal unsafe static void BatchCloudCompute(AISX_BatchCloud* cloud, dn* thePrsMgr, dp* thePrs, int theMode)
    {
        // dej runs first, and AISX_CommitComputedPresentation then receives the same manager,
        // presentation and mode, so the commit always follows dej.
        dej(cloud, thePrsMgr, thePrs, theMode);
        AISX_CommitComputedPresentation((PrsMgr_PresentableObject*)cloud, thePrsMgr, thePrs, theMode);
    }

    /// <summary>
    /// Packs thePrs into the first 4-byte slot and _This into the second. CreateCloudCapture below
    /// uses the opposite order, so each capture type has its own layout.
    /// </summary>
    internal unsafe static ce.__l24.kj* CreatePresentationCapture(ce.__l24.kj* capture, dp* thePrs, AISX_BatchCloud* _This)
    {
        *(int*)capture = (int)thePrs;
        *(int*)((nint)capture + 4L) = (int)_This;
        return capture;
    }

    internal unsafe static void CompoundDispose(TopoDS_Compound* shape)
    {
        gnx((TopoDS_Shape*)shape);
    }

    internal unsafe static void EdgeDispose(TopoDS_Edge* shape)
    {
        gnx((TopoDS_Shape*)shape);
    }

    internal unsafe static cc.__l2.kk* CreateCloudCapture(cc.__l2.kk* capture, AISX_BatchCloud* _This, dp* thePrs)
    {
        *(int*)capture = (int)_This;
        *(int*)((nint)capture + 4L) = (int)thePrs;
        return capture;
    }

    /// <summary>
    /// Stores the point and the three double pointers in order at offsets 0, 4, 8 and 12, as 32-bit
    /// values.
    /// </summary>
    internal unsafe static cd.__l2.km* CreatePointCapture(cd.__l2.km* capture, gp_Pnt* point, double* first, double* second, double* third)
    {
        *(int*)capture = (int)point;
        *(int*)((nint)capture + 4L) = (int)first;
        *(int*)((nint)capture + 8L) = (int)second;
        *(int*)((nint)capture + 12L) = (int)third;
        return capture;
    }

    /// <summary>
    /// _This goes into the first slot and the value pointer into the second.
    /// </summary>
    internal unsafe static cd.__l2.kn* CreateScaleCapture(cd.__l2.kn* capture, AISX_BatchCloud* _This, double* value)
    {
        *(int*)capture = (int)_This;
        *(int*)((nint)capture + 4L) = (int)value;
        return capture;
    }

    /// <summary>
    /// Interpolates each channel linearly as a + (b - a) * t, computing blue, green and red and
    /// passing them to gcm as RGB. t is not clamped: t = 0 gives cA, t = 1 gives cB, and red 0.2 in
    /// cA with 1.0 in cB and t = 0.25 yields 0.2 + 0.8 * 0.25 = 0.4. Values of t outside 0..1
    /// extrapolate past the ends.
    /// </summary>
    internal unsafe static Quantity_Color* InterpolateColor(cd.__l2.ko* capture, Quantity_Color* result, Quantity_Color* cA, Quantity_Color* cB, double t)
    {
        double blueDelta = (gen(cB) - gen(cA)) * t;
        double blue = gen(cA) + blueDelta;
        double greenB = gem(cB);
        double greenA = gem(cA);
        double greenDelta = (greenB - greenA) * t;
        double green = greenA + greenDelta;
        double redB = gel(cB);
        double redA = gel(cA);
        double redDelta = (redB - redA) * t;
        double red = redA + redDelta;
        gcm(result, red, green, blue, Quantity_TypeOfColor.Quantity_TOC_RGB);
        return result;
    }

    internal unsafe static AISX_BatchCloud.GradientSeg* UnwrapSegmentIteratorValue(kf* _It)
    {
        return glk(_It);
    }

    internal unsafe static kf* InitSegmentIterator(kf* iterator, AISX_BatchCloud.GradientSeg* segment, _Container_base0* container)
    {
        // glj receives the iterator viewed as kg*, and the same iterator pointer is returned so
        // the call can be chained.
        glj((kg*)iterator, segment, container);
        return iterator;
    }

    internal unsafe static void VerifySegmentIteratorRange(kf* _First, kf* _Last)
    {
    }

    /// <summary>
    /// Divides the byte distance by the 72-byte segment size, so pointers 216 bytes apart give 3.
    /// Integer division drops any remainder.
    /// </summary>
    internal unsafe static int SegmentDistance(AISX_BatchCloud.GradientSeg* _First, AISX_BatchCloud.GradientSeg* _Last)
    {
        return (int)(((nint)_Last - (nint)_First) / 72L);
    }

    internal unsafe static void DestroyColorRange(Quantity_Color* _First, Quantity_Color* _Last, le* _Al)
    {
    }

    internal unsafe static lf* InitColorAllocatorPair(lf* pair, _Zero_then_variadic_args_t tag)
    {
        glm((lo*)pair);
        return pair;
    }

    internal unsafe static lg* ForwardSegmentAllocatorPair(lg* _Val)
    {
        return _Val;
    }

    internal unsafe static void DestroySegmentRange(AISX_BatchCloud.GradientSeg* _First, AISX_BatchCloud.GradientSeg* _Last, lh* _Al)
    {
    }

    internal unsafe static AISX_BatchCloud.GradientSeg* UnfancySegment(AISX_BatchCloud.GradientSeg* _Arg)
    {
        return _Arg;
    }

    internal unsafe static li* InitSegmentAllocatorPair(li* pair, _Zero_then_variadic_args_t tag)
    {
        gll((lg*)pair);
        return pair;
    }

    internal unsafe static int* UnfancyInt(int* _Ptr)
    {
        return _Ptr;
    }

    internal unsafe static gp_Pnt* UnfancyPoint(gp_Pnt* _Ptr)
    {
        return _Ptr;
    }

    internal unsafe static void DestroyPointRange(gp_Pnt* _First, gp_Pnt* _Last, lj* _Al)
    {
    }

    internal unsafe static gp_Pnt* ReadPointIterator(gp_Pnt** _It)
    {
        return *_It;
    }

    internal unsafe static gp_Pnt* ForwardPoint(gp_Pnt* _Arg)
    {
        return _Arg;
    }

    internal unsafe static lk* InitPointAllocatorPair(lk* pair, _Zero_then_variadic_args_t tag)
    {
        gln((lq*)pair);
        return pair;
    }

    internal unsafe static AISX_BatchCloud.GradientSeg* AllocateSegments(lh* _Al, uint* _Count)
    {
        return AllocateSegmentStorage(_Al, *_Count);
    }

    internal unsafe static AISX_BatchCloud.GradientSeg** ForwardSegmentPointer(AISX_BatchCloud.GradientSeg** _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Copies _Count segments as raw bytes and returns the end of the copied range: 2 segments
    /// written at D return D + 144. Nothing is constructed element by element.
    /// </summary>
    internal unsafe static AISX_BatchCloud.GradientSeg* CopySegmentsCount(AISX_BatchCloud.GradientSeg* _First, uint _Count, AISX_BatchCloud.GradientSeg* _Dest, lh* _Al)
    {
        CopySegmentsMemory(_First, _Count, _Dest);
        return (AISX_BatchCloud.GradientSeg*)(_Count * 72u + (nint)_Dest);
    }

    internal unsafe static AISX_BatchCloud.GradientSeg* ReadSegmentIterator(AISX_BatchCloud.GradientSeg** _It)
    {
        return *_It;
    }

    /// <summary>
    /// The end pointer is the byte span rounded down to whole 72-byte segments, added to _Dest. For
    /// an aligned range this equals _Dest plus the span.
    /// </summary>
    internal unsafe static AISX_BatchCloud.GradientSeg* MoveSegmentsUninitialized(AISX_BatchCloud.GradientSeg* _First, AISX_BatchCloud.GradientSeg* _Last, AISX_BatchCloud.GradientSeg* _Dest, lh* _Al)
    {
        CopySegmentsRange(_First, _Last, _Dest);
        return (AISX_BatchCloud.GradientSeg*)(((nint)_Last - (nint)_First) / 72 * 72 + (nint)_Dest);
    }

    internal unsafe static AISX_BatchCloud.GradientSeg* UnwrapSegmentIterator(AISX_BatchCloud.GradientSeg** _It)
    {
        return *_It;
    }

    /// <summary>
    /// _Dest here marks the end of the target range, not its start (see CopySegmentsBackward).
    /// </summary>
    internal unsafe static AISX_BatchCloud.GradientSeg* MoveSegmentsBackward(AISX_BatchCloud.GradientSeg* _First, AISX_BatchCloud.GradientSeg* _Last, AISX_BatchCloud.GradientSeg* _Dest)
    {
        return CopySegmentsBackward(_First, _Last, _Dest);
    }

    internal unsafe static AISX_BatchCloud.GradientSeg* MoveSegments(AISX_BatchCloud.GradientSeg* _First, AISX_BatchCloud.GradientSeg* _Last, AISX_BatchCloud.GradientSeg* _Dest)
    {
        return CopySegmentsRange(_First, _Last, _Dest);
    }

    internal unsafe static Quantity_Color* AllocateColors(le* _Al, uint* _Count)
    {
        return AllocateColorStorage(_Al, *_Count);
    }

    internal unsafe static Quantity_Color* MoveColorsUninitialized(Quantity_Color* _First, Quantity_Color* _Last, Quantity_Color* _Dest, le* _Al)
    {
        CopyColorsRange(_First, _Last, _Dest);
        // Same end-pointer rule as for segments, using the 12-byte colour size: 5 colours span 60
        // bytes and the result is _Dest + 60.
        return (Quantity_Color*)(((nint)_Last - (nint)_First) / 12 * 12 + (nint)_Dest);
    }

    internal unsafe static Quantity_Color* ReadColorIterator(Quantity_Color** _It)
    {
        return *_It;
    }

    internal unsafe static Quantity_Color* ForwardColor(Quantity_Color* _Arg)
    {
        return _Arg;
    }

    internal unsafe static AISX_BatchCloud.GradientSeg* ForwardSegment(AISX_BatchCloud.GradientSeg* _Arg)
    {
        return _Arg;
    }

    internal unsafe static gp_Pnt* AllocatePoints(lj* _Al, uint* _Count)
    {
        return AllocatePointStorage(_Al, *_Count);
    }

    internal unsafe static gp_Pnt* MovePointsUninitialized(gp_Pnt* _First, gp_Pnt* _Last, gp_Pnt* _Dest, lj* _Al)
    {
        CopyPointsRange(_First, _Last, _Dest);
        // Same rule with the 24-byte point size: 3 points span 72 bytes and the result is _Dest +
        // 72.
        return (gp_Pnt*)(((nint)_Last - (nint)_First) / 24 * 24 + (nint)_Dest);
    }

    internal unsafe static void VerifyPointIteratorRange(gp_Pnt** _First, gp_Pnt** _Last)
    {
    }

    internal unsafe static gp_Pnt* MovePoint(gp_Pnt* _Arg)
    {
        return _Arg;
    }

    internal unsafe static AISX_BatchCloud.GradientSeg* ToSegmentAddress(AISX_BatchCloud.GradientSeg* _Ptr)
    {
        return _Ptr;
    }

    /// <summary>
    /// Copies whatever the second slot holds into the first and returns it, so afterwards both
    /// slots hold the same pointer.
    /// </summary>
    internal unsafe static gp_Pnt* ReleasePointGuard(lm* guard)
    {
        gp_Pnt* last = (gp_Pnt*)(*(int*)((nint)guard + 4L));
        *(int*)guard = (int)last;
        return last;
    }

    internal unsafe static void DisposePointGuard(lm* guard)
    {
    }

    /// <summary>
    /// The first two slots both start at _Dest, and the allocator pointer goes in the third.
    /// </summary>
    internal unsafe static lm* InitPointGuard(lm* guard, gp_Pnt* _Dest, lj* _Al_)
    {
        *(int*)guard = (int)_Dest;
        *(int*)((nint)guard + 4L) = (int)_Dest;
        *(int*)((nint)guard + 8L) = (int)_Al_;
        return guard;
    }

    internal unsafe static lh* GetSegmentAllocator(li* pair)
    {
        return (lh*)pair;
    }

    internal unsafe static uint MaxSegmentCount(lh* allocator)
    {
        // 59652323 is the largest count whose 72-byte total fits in 32 bits: 59652323 × 72 =
        // 4294967256, while one more would need 4294967328. AllocateSegmentStorage and
        // SegmentByteCount check the same cap.
        return 59652323U;
    }

    internal unsafe static le* GetColorAllocator(lf* pair)
    {
        return (le*)pair;
    }

    internal unsafe static uint MaxColorCount(le* allocator)
    {
        // AllocateColorStorage and ColorByteCount enforce this same colour cap.
        return 357913941U;
    }

    internal unsafe static le* ForwardColorAllocator(le* allocator)
    {
        return allocator;
    }

    internal unsafe static lj* GetPointAllocator(lk* pair)
    {
        return (lj*)pair;
    }

    internal unsafe static uint MaxPointCount(lj* allocator)
    {
        // 178956970 × 24 = 4294967280 still fits in 32 bits, while 178956971 would need
        // 4294967304. AllocatePointStorage checks the same cap.
        return 178956970U;
    }

    internal unsafe static lh* ForwardSegmentAllocator(lh* allocator)
    {
        return allocator;
    }

    internal unsafe static lj* ForwardPointAllocator(lj* allocator)
    {
        return allocator;
    }

    internal unsafe static AISX_BatchCloud.GradientSeg* UnwrapSegmentPointer(AISX_BatchCloud.GradientSeg* _Ptr)
    {
        return _Ptr;
    }

    internal unsafe static AISX_BatchCloud.GradientSeg* CopySegmentsMemory(AISX_BatchCloud.GradientSeg* _First, uint _Object_count, AISX_BatchCloud.GradientSeg* _Dest)
    {
        uint byteCount = _Object_count * 72u;
        // memmove keeps the copy correct even when source and destination overlap. The return
        // value points one past the last copied segment.
        memmove((void*)_Dest, (void*)_First, byteCount);
        return (AISX_BatchCloud.GradientSeg*)((nint)_Dest + (nint)byteCount);
    }

    internal unsafe static AISX_BatchCloud.GradientSeg* ReadSegmentPointer(AISX_BatchCloud.GradientSeg** _Val)
    {
        return *_Val;
    }

    internal unsafe static AISX_BatchCloud.GradientSeg* CopySegmentsRange(AISX_BatchCloud.GradientSeg* _First, AISX_BatchCloud.GradientSeg* _Last, AISX_BatchCloud.GradientSeg* _Dest)
    {
        uint byteCount = (uint)((nint)_Last - (nint)_First);
        memmove((void*)_Dest, (void*)_First, byteCount);
        return (AISX_BatchCloud.GradientSeg*)((nint)_Dest + (nint)byteCount);
    }

    internal unsafe static AISX_BatchCloud.GradientSeg* CopySegmentsBackward(AISX_BatchCloud.GradientSeg* _First, AISX_BatchCloud.GradientSeg* _Last, AISX_BatchCloud.GradientSeg* _Dest)
    {
        uint byteCount = (uint)((nint)_Last - (nint)_First);
        // Treats _Dest as the end of the target. With a 144-byte span and end D, the bytes go to D
        // - 144, and that start address is returned, because memmove returns its destination.
        // Overlapping ranges are still copied correctly.
        return (AISX_BatchCloud.GradientSeg*)memmove((void*)((nint)_Dest - (int)byteCount), (void*)_First, byteCount);
    }

    internal unsafe static Quantity_Color* MoveColor(Quantity_Color* _Arg)
    {
        return _Arg;
    }

    internal unsafe static Quantity_Color* UnwrapColorPointer(Quantity_Color* _Ptr)
    {
        return _Ptr;
    }

    internal unsafe static Quantity_Color* CopyColorsRange(Quantity_Color* _First, Quantity_Color* _Last, Quantity_Color* _Dest)
    {
        uint byteCount = (uint)((nint)_Last - (nint)_First);
        // Raw byte copy of the colour range; memmove tolerates overlap, and the returned pointer
        // is _Dest plus the span.
        memmove((void*)_Dest, (void*)_First, byteCount);
        return (Quantity_Color*)((nint)_Dest + (nint)byteCount);
    }

    internal unsafe static Quantity_Color* ReadColorPointer(Quantity_Color** _Val)
    {
        return *_Val;
    }

    internal unsafe static gp_Pnt* UnwrapPointPointer(gp_Pnt* _Ptr)
    {
        return _Ptr;
    }

    internal unsafe static gp_Pnt* CopyPointsRange(gp_Pnt* _First, gp_Pnt* _Last, gp_Pnt* _Dest)
    {
        uint byteCount = (uint)((nint)_Last - (nint)_First);
        // Raw byte copy of the point range, with the same overlap handling and end-pointer result
        // as the colour and segment copies.
        memmove((void*)_Dest, (void*)_First, byteCount);
        return (gp_Pnt*)((nint)_Dest + (nint)byteCount);
    }

    internal unsafe static gp_Pnt* ReadPointPointer(gp_Pnt** _Val)
    {
        return *_Val;
    }

    /// <summary>
    /// The colour guard uses the same three-slot layout as the point guard: current, end and
    /// allocator.
    /// </summary>
    internal unsafe static Quantity_Color* ReleaseColorGuard(lt* guard)
    {
        Quantity_Color* last = (Quantity_Color*)(*(int*)((nint)guard + 4L));
        *(int*)guard = (int)last;
        return last;
    }

    internal unsafe static void DisposeColorGuard(lt* guard)
    {
    }

    internal unsafe static lt* InitColorGuard(lt* guard, Quantity_Color* _Dest, le* _Al_)
    {
        *(int*)guard = (int)_Dest;
        *(int*)((nint)guard + 4L) = (int)_Dest;
        *(int*)((nint)guard + 8L) = (int)_Al_;
        return guard;
    }

    /// <summary>
    /// The segment guard's release copies the second slot into the first and returns it, the same
    /// as the point and colour guards.
    /// </summary>
    internal unsafe static AISX_BatchCloud.GradientSeg* ReleaseSegmentGuard(ls* guard)
    {
        AISX_BatchCloud.GradientSeg* last = (AISX_BatchCloud.GradientSeg*)(*(int*)((nint)guard + 4L));
        *(int*)guard = (int)last;
        return last;
    }

    internal unsafe static void DisposeSegmentGuard(ls* guard)
    {
    }

    internal unsafe static ls* InitSegmentGuard(ls* guard, AISX_BatchCloud.GradientSeg* _Dest, lh* _Al_)
    {
        *(int*)guard = (int)_Dest;
        *(int*)((nint)guard + 4L) = (int)_Dest;
        *(int*)((nint)guard + 8L) = (int)_Al_;
        return guard;
    }

    internal unsafe static lh* GetSegmentAllocatorConst(li* pair)
    {
        return (lh*)pair;
    }

    internal unsafe static le* GetColorAllocatorConst(lf* pair)
    {
        return (le*)pair;
    }

    internal unsafe static Quantity_Color* AllocateColorStorage(le* allocator, uint _Count)
    {
        // Capping the count before multiplying keeps the 32-bit byte count from wrapping:
        // 357913941 × 12 = 4294967292, just below 2^32. One more colour would need 4294967304
        // bytes, which does not fit in a uint. ThrowBadArrayNewLength is called for anything above the cap, before
        // the multiplication.
        if (_Count > 357913941U)
        {
            ThrowBadArrayNewLength();
        }
        uint byteCount = _Count * 12u;
        void* memory;
        // A zero byte count yields null with no allocation. From 4096 bytes up the request goes to
        // djt, below that to @new, so 341 colours (4092 bytes) use @new and 342 (4104 bytes) use
        // djt.
        if (byteCount == 0U)
        {
            memory = null;
        }
        else if (byteCount >= 4096U)
        {
            memory = djt(byteCount);
        }
        else
        {
            memory = @new(byteCount);
        }
        return (Quantity_Color*)memory;
    }

    internal unsafe static lj* GetPointAllocatorConst(lk* pair)
    {
        return (lj*)pair;
    }

    internal unsafe static AISX_BatchCloud.GradientSeg* AllocateSegmentStorage(lh* allocator, uint _Count)
    {
        // Same three-way allocation with 72-byte elements: 56 segments (4032 bytes) go to @new and
        // 57 (4104 bytes) to djt. Counts over the cap reach ThrowBadArrayNewLength before the
        // multiplication.
        if (_Count > 59652323U)
        {
            ThrowBadArrayNewLength();
        }
        uint byteCount = _Count * 72u;
        void* memory;
        if (byteCount == 0U)
        {
            memory = null;
        }
        else if (byteCount >= 4096U)
        {
            memory = djt(byteCount);
        }
        else
        {
            memory = @new(byteCount);
        }
        return (AISX_BatchCloud.GradientSeg*)memory;
    }

    internal unsafe static gp_Pnt* AllocatePointStorage(lj* allocator, uint _Count)
    {
        // With 24-byte points, 170 points (4080 bytes) use @new and 171 (4104 bytes) use djt. A
        // count of zero returns null.
        if (_Count > 178956970U)
        {
            ThrowBadArrayNewLength();
        }
        uint byteCount = _Count * 24u;
        void* memory;
        if (byteCount == 0U)
        {
            memory = null;
        }
        else if (byteCount >= 4096U)
        {
            memory = djt(byteCount);
        }
        else
        {
            memory = @new(byteCount);
        }
        return (gp_Pnt*)memory;
    }

    internal unsafe static AISX_BatchCloud.GradientSeg* CopySegmentBytes(sbyte* _First_ch, AISX_BatchCloud.GradientSeg* _Dest, uint _Byte_count, uint _Object_count)
    {
        // Copies exactly _Byte_count bytes, and the end pointer is derived from that byte count
        // alone.
        memmove((void*)_Dest, (void*)_First_ch, _Byte_count);
        return (AISX_BatchCloud.GradientSeg*)((nint)_Dest + (nint)_Byte_count);
    }

    internal unsafe static AISX_BatchCloud.GradientSeg* MoveSegment(AISX_BatchCloud.GradientSeg* _Arg)
    {
        return _Arg;
    }

    internal unsafe static Quantity_Color** ForwardColorPointer(Quantity_Color** _Arg)
    {
        return _Arg;
    }

    internal unsafe static Quantity_Color* CopyColorBytes(sbyte* _First_ch, Quantity_Color* _Dest, uint _Byte_count, uint _Object_count)
    {
        // Copies exactly _Byte_count bytes of colour data and returns _Dest advanced by that many
        // bytes.
        memmove((void*)_Dest, (void*)_First_ch, _Byte_count);
        return (Quantity_Color*)((nint)_Dest + (nint)_Byte_count);
    }

    internal unsafe static Quantity_Color* ToColorAddress(Quantity_Color* _Arg)
    {
        return _Arg;
    }

    internal unsafe static Quantity_Color* ConvertColorPointer(Quantity_Color* _Val)
    {
        return _Val;
    }

    internal unsafe static AISX_BatchCloud.GradientSeg* ConvertSegmentPointer(AISX_BatchCloud.GradientSeg* _Val)
    {
        return _Val;
    }

    internal unsafe static gp_Pnt** ForwardPointPointer(gp_Pnt** _Arg)
    {
        return _Arg;
    }

    internal unsafe static gp_Pnt* CopyPointBytes(sbyte* _First_ch, gp_Pnt* _Dest, uint _Byte_count, uint _Object_count)
    {
        // Copies exactly _Byte_count bytes of point data and returns _Dest advanced by that many
        // bytes.
        memmove((void*)_Dest, (void*)_First_ch, _Byte_count);
        return (gp_Pnt*)((nint)_Dest + (nint)_Byte_count);
    }

    internal unsafe static gp_Pnt* ConvertPointPointer(gp_Pnt* _Val)
    {
        return _Val;
    }

    internal static uint ColorByteCount(uint _Count)
    {
        // The cap is checked before multiplying, so the product cannot wrap; 3 colours give 36
        // bytes.
        if (_Count > 357913941U)
        {
            ThrowBadArrayNewLength();
        }
        return 12u * _Count;
    }

    internal static uint SegmentByteCount(uint _Count)
    {
        // Same pre-multiplication check with the segment cap from MaxSegmentCount; 3 segments give
        // 216 bytes.
        if (_Count > 59652323U)
        {
            ThrowBadArrayNewLength();
        }
        return 72u * _Count;
    }
}
