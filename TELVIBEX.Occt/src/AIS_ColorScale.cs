/*
 * Wraps a native AIS_ColorScale pointer and exposes the scale's settings: value range, hue range,
 * colors, labels, title, format, layout and flags. Most getters and many setters read or write the
 * native object's memory directly at fixed byte offsets. The value range, interval count,
 * per-interval colors and labels, the strings and text measurement are handed to Module1 functions
 * instead. Setters that change only one end of the value range read the other end back, so all
 * three range setters reach the same Module1.ajtd call. Each instance method ends with
 * GC.KeepAlive, so the wrapper stays reachable until its native access has finished.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using TELVIBEX.Occt;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// This class is used for displayer of ColorScale
    /// </summary>
    public sealed unsafe partial class AIS_ColorScale : AIS_InteractiveObject
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe AIS_ColorScale(global::AIS_ColorScale* nativeInstance) : base((global::AIS_InteractiveObject*)nativeInstance)
        {
        }

        /// <summary>
        /// Reinterprets the base class's stored pointer as the native AIS_ColorScale type. Every
        /// byte offset used below is relative to this address, so the wrapper must have been built
        /// from a real AIS_ColorScale pointer.
        /// </summary>
        public new global::AIS_ColorScale* NativeInstance
        {
            get => (global::AIS_ColorScale*) _NativeInstance;
        }

        #region Methods

        /// <summary>
        /// Instance overload: passes this scale's pointer, the value and theColor's native pointer
        /// to Module1.ogn, and returns its result unchanged.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool FindColor(double theValue, Quantity_Color theColor)
        {
            var __arg1 = theColor.NativeInstance;
            bool __ret = Module1.ogn(NativeInstance, theValue, __arg1);
            // Keeps this wrapper reachable until after the native call, so the collector cannot
            // reclaim it while its native pointer is still in use.
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Static overload that needs no scale object. The value, range, color count and theColor's
        /// native pointer go straight to Module1.ogn, so no GC.KeepAlive call is needed.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool FindColor(double theValue, double theMin, double theMax, int theColorsCount, Quantity_Color theColor)
        {
            var __arg4 = theColor.NativeInstance;
            bool __ret = Module1.ogn(theValue, theMin, theMax, theColorsCount, __arg4);
            return __ret;
        }

        /// <summary>
        /// Variant that also takes the two HLS bounds. All three vector and color arguments are
        /// passed to Module1.ogn as native pointers.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool FindColor(double theValue, double theMin, double theMax, int theColorsCount, Graphic3d_Vec3d theColorHlsMin, Graphic3d_Vec3d theColorHlsMax, Quantity_Color theColor)
        {
            var __arg5 = theColorHlsMin.NativeInstance;
            var __arg6 = theColorHlsMax.NativeInstance;
            var __arg7 = theColor.NativeInstance;
            bool __ret = Module1.ogn(theValue, theMin, theMax, theColorsCount, __arg5, __arg6, __arg7);
            return __ret;
        }

        /// <summary>
        /// Folds an angle into the range 0 to 360 by adding or subtracting whole turns. For
        /// example, -30 becomes 330 after one addition and 370 becomes 10. 720 becomes 360, because
        /// the second loop stops once the value is no longer above 360. Exactly 0 and exactly 360
        /// are returned as given.
        /// </summary>
        public static double hueToValidRange(double theHue)
        {
            double __ret = theHue;
            // Negative input is raised first, so after this loop the value is at least 0 and the
            // second loop can only lower it. A NaN input fails both comparisons and is returned as
            // is.
            while (__ret < 0.0)
            {
                __ret += 360.0;
            }
            while (__ret > 360.0)
            {
                __ret -= 360.0;
            }
            return __ret;
        }

        /// <summary>
        /// The minimum of the value range is a double at byte offset 288 of the native object; the
        /// maximum follows directly at 296.
        /// </summary>
        public double GetMin()
        {
            double __ret = *(double*)((nint)NativeInstance + 288);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Changing one bound still goes through Module1.ajtd with both bounds: the new minimum
        /// plus the current maximum, read from offset 296 just before the call.
        /// </summary>
        public void SetMin(double theMin)
        {
            var __native = NativeInstance;
            Module1.ajtd(__native, theMin, *(double*)((nint)__native + 296));
            GC.KeepAlive(this);
        }

        public double GetMax()
        {
            double __ret = *(double*)((nint)NativeInstance + 296);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Mirror of SetMin: the current minimum is read from offset 288 and passed along with the
        /// new maximum.
        /// </summary>
        public void SetMax(double theMax)
        {
            var __native = NativeInstance;
            Module1.ajtd(__native, *(double*)((nint)__native + 288), theMax);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Sets both bounds in one Module1.ajtd call. SetMin and SetMax reach the same call, so
        /// whatever is done with the pair happens in one place.
        /// </summary>
        public void SetRange(double theMin, double theMax)
        {
            Module1.ajtd(NativeInstance, theMin, theMax);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The hue bounds are not adjacent: the minimum is at offset 304 and the maximum at 328.
        /// </summary>
        public double HueMin()
        {
            double __ret = *(double*)((nint)NativeInstance + 304);
            GC.KeepAlive(this);
            return __ret;
        }

        public double HueMax()
        {
            double __ret = *(double*)((nint)NativeInstance + 328);
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Writes both angles straight into native memory as given. There is no Module1 call, and
        /// the angles are not passed through hueToValidRange.
        /// </summary>
        public void SetHueRange(double theMinAngle, double theMaxAngle)
        {
            var __native = NativeInstance;
            *(double*)((nint)__native + 304) = theMinAngle;
            *(double*)((nint)__native + 328) = theMaxAngle;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Passes both colors' native pointers to Module1.ofz. SetColorRange takes the same
        /// arguments but calls a different function, Module1.ofy.
        /// </summary>
        public void ColorRange(Quantity_Color theMinColor, Quantity_Color theMaxColor)
        {
            var __arg0 = theMinColor.NativeInstance;
            var __arg1 = theMaxColor.NativeInstance;
            Module1.ofz(NativeInstance, __arg0, __arg1);
            GC.KeepAlive(this);
        }

        public void SetColorRange(Quantity_Color theMinColor, Quantity_Color theMaxColor)
        {
            var __arg0 = theMinColor.NativeInstance;
            var __arg1 = theMaxColor.NativeInstance;
            Module1.ofy(NativeInstance, __arg0, __arg1);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The enum is stored as a 32-bit int at offset 376 and cast back. A stored number that
        /// matches no enum member is returned as that raw value.
        /// </summary>
        public Aspect_TypeOfColorScaleData GetLabelType()
        {
            int __ret = *(int*)((nint)NativeInstance + 376);
            GC.KeepAlive(this);
            return (Aspect_TypeOfColorScaleData) __ret;
        }

        public void SetLabelType(Aspect_TypeOfColorScaleData theType)
        {
            *(int*)((nint)NativeInstance + 376) = (int)theType;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The color type is a separate 32-bit int at offset 372, next to the label type.
        /// </summary>
        public Aspect_TypeOfColorScaleData GetColorType()
        {
            int __ret = *(int*)((nint)NativeInstance + 372);
            GC.KeepAlive(this);
            return (Aspect_TypeOfColorScaleData) __ret;
        }

        public void SetColorType(Aspect_TypeOfColorScaleData theType)
        {
            *(int*)((nint)NativeInstance + 372) = (int)theType;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Reads the interval count directly from offset 368. SetNumberOfIntervals never stores to
        /// that offset and changes the count only through Module1.ajtb.
        /// </summary>
        public int GetNumberOfIntervals()
        {
            int __ret = *(int*)((nint)NativeInstance + 368);
            GC.KeepAlive(this);
            return __ret;
        }

        public void SetNumberOfIntervals(int theNum)
        {
            Module1.ajtb(NativeInstance, theNum);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Gives Module1.ajsy the address of the embedded title string field at offset 352,
        /// together with theTitle's native pointer.
        /// </summary>
        public void SetTitle(TCollection_ExtendedString theTitle)
        {
            var __arg0 = theTitle.NativeInstance;
            Module1.ajsy((global::TCollection_ExtendedString*)((nint)NativeInstance + 352), __arg0);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Same pattern for the format: the string field embedded at offset 360 and theFormat's
        /// native pointer go to Module1.AssignAsciiString.
        /// </summary>
        public void SetFormat(TCollection_AsciiString theFormat)
        {
            var __arg0 = theFormat.NativeInstance;
            Module1.AssignAsciiString((global::TCollection_AsciiString*)((nint)NativeInstance + 360), __arg0);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The index is passed on unchanged. Which indices are accepted is decided inside
        /// Module1.ajsu; SetLabel does the same with Module1.ajsp.
        /// </summary>
        public void SetIntervalColor(Quantity_Color theColor, int theIndex)
        {
            var __arg0 = theColor.NativeInstance;
            Module1.ajsu(NativeInstance, __arg0, theIndex);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Passes theLabels' native sequence to Module1.ajst together with this scale. GetColors
        /// follows the same pattern with Module1.oez.
        /// </summary>
        public void GetLabels(TColStd_SequenceOfExtendedString theLabels)
        {
            var __arg0 = theLabels.NativeInstance;
            Module1.ajst(NativeInstance, __arg0);
            GC.KeepAlive(this);
        }

        public void SetLabels(TColStd_SequenceOfExtendedString theSeq)
        {
            var __arg0 = theSeq.NativeInstance;
            Module1.ajss(NativeInstance, __arg0);
            GC.KeepAlive(this);
        }

        public void GetColors(Aspect_SequenceOfColor theColors)
        {
            var __arg0 = theColors.NativeInstance;
            Module1.oez(NativeInstance, __arg0);
            GC.KeepAlive(this);
        }

        public void SetColors(Aspect_SequenceOfColor theSeq)
        {
            var __arg0 = theSeq.NativeInstance;
            Module1.ajsr(NativeInstance, __arg0);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The label position and the title position are 32-bit ints at offsets 440 and 444.
        /// </summary>
        public Aspect_TypeOfColorScalePosition GetLabelPosition()
        {
            int __ret = *(int*)((nint)NativeInstance + 440);
            GC.KeepAlive(this);
            return (Aspect_TypeOfColorScalePosition) __ret;
        }

        public void SetLabelPosition(Aspect_TypeOfColorScalePosition thePos)
        {
            *(int*)((nint)NativeInstance + 440) = (int)thePos;
            GC.KeepAlive(this);
        }

        public Aspect_TypeOfColorScalePosition GetTitlePosition()
        {
            int __ret = *(int*)((nint)NativeInstance + 444);
            GC.KeepAlive(this);
            return (Aspect_TypeOfColorScalePosition) __ret;
        }

        public void SetTitlePosition(Aspect_TypeOfColorScalePosition thePos)
        {
            *(int*)((nint)NativeInstance + 444) = (int)thePos;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The four flags are single bytes at offsets 380 to 383: label-at-border at 380, reversed
        /// at 381, logarithmic at 382 and smooth transition at 383.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsReversed()
        {
            // Any nonzero byte reads as true, not only the value 1.
            bool __ret = *(byte*)((nint)NativeInstance + 381) != 0;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// The flag is written as a C# bool, which stores 0 or 1 in that one byte.
        /// </summary>
        public void SetReversed([MarshalAs(UnmanagedType.U1)] bool theReverse)
        {
            *(bool*)((nint)NativeInstance + 381) = theReverse;
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsSmoothTransition()
        {
            bool __ret = *(byte*)((nint)NativeInstance + 383) != 0;
            GC.KeepAlive(this);
            return __ret;
        }

        public void SetSmoothTransition([MarshalAs(UnmanagedType.U1)] bool theIsSmooth)
        {
            *(bool*)((nint)NativeInstance + 383) = theIsSmooth;
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsLabelAtBorder()
        {
            bool __ret = *(byte*)((nint)NativeInstance + 380) != 0;
            GC.KeepAlive(this);
            return __ret;
        }

        public void SetLabelAtBorder([MarshalAs(UnmanagedType.U1)] bool theOn)
        {
            *(bool*)((nint)NativeInstance + 380) = theOn;
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsLogarithmic()
        {
            bool __ret = *(byte*)((nint)NativeInstance + 382) != 0;
            GC.KeepAlive(this);
            return __ret;
        }

        public void SetLogarithmic([MarshalAs(UnmanagedType.U1)] bool isLogarithmic)
        {
            *(bool*)((nint)NativeInstance + 382) = isLogarithmic;
            GC.KeepAlive(this);
        }

        public void SetLabel(TCollection_ExtendedString theLabel, int theIndex)
        {
            var __arg0 = theLabel.NativeInstance;
            Module1.ajsp(NativeInstance, __arg0, theIndex);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The layout integers are X at 448, Y at 452, breadth at 456, height at 460 and text
        /// height at 468. SetSize writes breadth and height together and stores the values without
        /// any bounds.
        /// </summary>
        public void SetSize(int theBreadth, int theHeight)
        {
            var __native = NativeInstance;
            *(int*)((nint)__native + 456) = theBreadth;
            *(int*)((nint)__native + 460) = theHeight;
            GC.KeepAlive(this);
        }

        public int GetBreadth()
        {
            int __ret = *(int*)((nint)NativeInstance + 456);
            GC.KeepAlive(this);
            return __ret;
        }

        public void SetBreadth(int theBreadth)
        {
            *(int*)((nint)NativeInstance + 456) = theBreadth;
            GC.KeepAlive(this);
        }

        public int GetHeight()
        {
            int __ret = *(int*)((nint)NativeInstance + 460);
            GC.KeepAlive(this);
            return __ret;
        }

        public void SetHeight(int theHeight)
        {
            *(int*)((nint)NativeInstance + 460) = theHeight;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Writes both coordinates directly; SetXPosition and SetYPosition each touch only their
        /// own four bytes.
        /// </summary>
        public void SetPosition(int theX, int theY)
        {
            var __native = NativeInstance;
            *(int*)((nint)__native + 448) = theX;
            *(int*)((nint)__native + 452) = theY;
            GC.KeepAlive(this);
        }

        public int GetXPosition()
        {
            int __ret = *(int*)((nint)NativeInstance + 448);
            GC.KeepAlive(this);
            return __ret;
        }

        public void SetXPosition(int theX)
        {
            *(int*)((nint)NativeInstance + 448) = theX;
            GC.KeepAlive(this);
        }

        public int GetYPosition()
        {
            int __ret = *(int*)((nint)NativeInstance + 452);
            GC.KeepAlive(this);
            return __ret;
        }

        public void SetYPosition(int theY)
        {
            *(int*)((nint)NativeInstance + 452) = theY;
            GC.KeepAlive(this);
        }

        public int GetTextHeight()
        {
            int __ret = *(int*)((nint)NativeInstance + 468);
            GC.KeepAlive(this);
            return __ret;
        }

        public void SetTextHeight(int theHeight)
        {
            *(int*)((nint)NativeInstance + 468) = theHeight;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Text measurement is delegated to Module1: ajso returns the width and ajsn the height,
        /// each given this scale and the text's native pointer.
        /// </summary>
        public int TextWidth(TCollection_ExtendedString theText)
        {
            var __arg0 = theText.NativeInstance;
            int __ret = Module1.ajso(NativeInstance, __arg0);
            GC.KeepAlive(this);
            return __ret;
        }

        public int TextHeight(TCollection_ExtendedString theText)
        {
            var __arg0 = theText.NativeInstance;
            int __ret = Module1.ajsn(NativeInstance, __arg0);
            GC.KeepAlive(this);
            return __ret;
        }

        #endregion

        /// <summary>
        /// The class is sealed, so no subtype test is made and the pointer is wrapped as given.
        /// </summary>
        public static new AIS_ColorScale CreateDowncasted(global::AIS_ColorScale* instance)
        {
            return new AIS_ColorScale(instance);
        }
    }
}
