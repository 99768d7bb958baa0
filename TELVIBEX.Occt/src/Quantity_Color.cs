using System;
using System.Linq;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt
{
    public abstract unsafe partial class NativeColorBase : IDisposable
    {
        /// <summary>
        /// Null once disposed, or when the wrapper was built uninitialized.
        /// </summary>
        private protected unsafe global::Quantity_Color* _NativeInstance;

        protected bool _DeleteOnFinalize;

        protected virtual void DeleteInstance()
        {
            global::Quantity_Color* instance = _NativeInstance;
            // The pointer is cleared after freeing, so a second call finds null and does nothing.
            if (instance != null)
            {
                DeleteNative((void*)instance);
                _NativeInstance = null;
            }
        }

        internal NativeColorBase(global::Quantity_Color* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        ~NativeColorBase()
        {
            Dispose(false);
        }

        public bool IsDisposed()
        {
            return this == null || _NativeInstance == (void*)IntPtr.Zero;
        }

        public override bool Equals(Object obj)
        {
            // Base equality compares native addresses. Quantity_Color overrides it with a
            // tolerance comparison.
            if (GetType().IsInstanceOfType(obj))
                return _NativeInstance == ((NativeColorBase)obj)._NativeInstance;
            return false;
        }

        public override int GetHashCode()
        {
            // Truncates the address to 32 bits, as in the other native bases.
            return (int)(long)_NativeInstance;
        }

        protected virtual void Dispose(bool disposing)
        {
            DisposeInternal();
        }

        void DisposeInternal()
        {
            // Disposing twice does nothing because the pointer is cleared.
            if (this != null && _NativeInstance != (void*)IntPtr.Zero)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public enum InitMode
        {
            Uninitialized = 0
        }

        public NativeColorBase(InitMode init)
        {
            _NativeInstance = null;
            // Marked as owner so a native color attached later is freed on dispose.
            _DeleteOnFinalize = true;
        }
    }

    /// <summary>
    /// this class defines a 3D precise triplet (Red, Green, Blue).
    /// </summary>
    public sealed unsafe partial class Quantity_Color : TELVIBEX.Occt.NativeColorBase
    {
        /// <summary>
        /// Borrowing constructor. The referenced native color is not freed here and must keep its
        /// address while the wrapper is in use.
        /// </summary>
        internal Quantity_Color(ref global::Quantity_Color nativeInstance) : base((global::Quantity_Color*)System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), false)
        {
        }

        /// <summary>
        /// Owning constructor. The native color is freed on dispose or finalization.
        /// </summary>
        internal Quantity_Color(global::Quantity_Color* nativeInstance) : base(nativeInstance, true)
        {
        }

        internal global::Quantity_Color* NativeInstance
        {
            get { return (global::Quantity_Color*)_NativeInstance; }
        }

        /// <summary>
        /// this Method return the name of the color
        /// </summary>
        public TELVIBEX.Occt.Quantity_NameOfColor Name()
        {
            var ret = Quantity_Color_Name(NativeInstance);
            GC.KeepAlive(this);
            return (TELVIBEX.Occt.Quantity_NameOfColor)ret;
        }

        /// <summary>
        /// Modifies this color by changing the reference system.
        /// </summary>
        public void SetValues(double theC1, double theC2, double theC3, TELVIBEX.Occt.Quantity_TypeOfColor theType)
        {
            Quantity_Color_SetValues(NativeInstance, theC1, theC2, theC3, (global::Quantity_TypeOfColor)theType);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns the red component.
        /// </summary>
        public double Red()
        {
            // The native color stores its components as three consecutive floats: red, green,
            // blue. Each float is widened to double, so 0.1f returns 0.100000001490116.
            var ret = ((float*)_NativeInstance)[0];
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Returns the green component.
        /// </summary>
        public double Green()
        {
            var ret = ((float*)_NativeInstance)[1];
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Returns the blue component.
        /// </summary>
        public double Blue()
        {
            var ret = ((float*)_NativeInstance)[2];
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Returns the hue of this color.
        /// </summary>
        public double Hue()
        {
            var ret = Quantity_Color_Hue(NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Modifies the color by adding or subtracting a delta value to the intensity parameters RGB
        /// or XYZ.
        /// </summary>
        public void ChangeIntensity(double theDelta)
        {
            Quantity_Color_ChangeIntensity(NativeInstance, theDelta);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns the saturation of this color.
        /// </summary>
        public double Saturation()
        {
            var ret = Quantity_Color_Saturation(NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Adds or subtracts a delta to the contrast coefficient.
        /// </summary>
        public void ChangeContrast(double theDelta)
        {
            Quantity_Color_ChangeContrast(NativeInstance, theDelta);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Checks whether <paramref name="theOther"/> is different from <c>self</c> within color
        /// epsilon.
        /// </summary>
        public bool IsDifferent(TELVIBEX.Occt.Quantity_Color theOther)
        {
            // Compares the squared distance with the squared epsilon to avoid a square root; with
            // epsilon 0.0001 the limit is 1e-8. IsDifferent is the exact complement of IsEqual, so
            // a distance equal to epsilon counts as equal.
            double aColorEpsSquare, aSquareDist, aColorEps;
            // The epsilon is global and read on each call, so SetEpsilon changes IsEqual,
            // IsDifferent and Equals for every color at once.
            aColorEps = Quantity_Color_Epsilon();
            aColorEpsSquare = aColorEps * aColorEps;
            // A null theOther throws NullReferenceException before the native call.
            aSquareDist = Quantity_Color_SquareDistance(NativeInstance, theOther.NativeInstance);
            var ret = aSquareDist > aColorEpsSquare;
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Checks whether <paramref name="theOther"/> is equal to <c>self</c> within color epsilon.
        /// </summary>
        public bool IsEqual(TELVIBEX.Occt.Quantity_Color theOther)
        {
            double aColorEpsSquare, aSquareDist, aColorEps;
            aColorEps = Quantity_Color_Epsilon();
            aColorEpsSquare = aColorEps * aColorEps;
            aSquareDist = Quantity_Color_SquareDistance(NativeInstance, theOther.NativeInstance);
            var ret = aSquareDist <= aColorEpsSquare;
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Returns the distance between two colors.
        /// </summary>
        public double Distance(TELVIBEX.Occt.Quantity_Color theColor)
        {
            double ret;
            ret = Quantity_Color_Distance(NativeInstance, theColor.NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Returns the square of the distance between two colors.
        /// </summary>
        public double SquareDistance(TELVIBEX.Occt.Quantity_Color theColor)
        {
            double ret;
            ret = Quantity_Color_SquareDistance(NativeInstance, theColor.NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Returns the perceptual color distance deltaE-00 between instance and theOther color with
        /// Lab components.
        /// </summary>
        public double DeltaE2000(TELVIBEX.Occt.Quantity_Color theOther)
        {
            double ret;
            ret = Quantity_Color_DeltaE2000(NativeInstance, theOther.NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Returns the standard name of color theColor as string.
        /// </summary>
        public static string StringName(TELVIBEX.Occt.Quantity_NameOfColor theColor)
        {
            // The native name is copied into a managed string up to its terminating zero byte.
            return new string(Quantity_Color_StringName((global::Quantity_NameOfColor)theColor));
        }

        /// <summary>
        /// Initializes <paramref name="theColor"/> according to the color defined in the string
        /// <paramref name="theHexColorString"/>. String format must be HEX: "#FFFFFF" - where
        /// FF=Red, FF=Green, FF=Blue.
        /// </summary>
        /// <returns>
        /// false if string can't be parse
        /// </returns>
        public static bool ColorFromHex(string theHexColorString, TELVIBEX.Occt.Quantity_Color theColor)
        {
            // The string is copied to unmanaged ANSI memory only for this call and freed straight
            // after, so the native side may not keep the pointer.
            var aHexColorStringP = (sbyte*)Marshal.StringToHGlobalAnsi(theHexColorString);
            var ret = Quantity_Color_ColorFromHex(aHexColorStringP, theColor.NativeInstance);
            Marshal.FreeHGlobal((IntPtr)aHexColorStringP);
            return ret;
        }

        /// <summary>
        /// Initializes <paramref name="theColor"/> according to the color defined by ARGB value
        /// <paramref name="theARGB"/>.
        /// </summary>
        public static void Argb2color(int theARGB, TELVIBEX.Occt.Quantity_Color theColor)
        {
            Quantity_Color_Argb2color(theARGB, theColor.NativeInstance);
        }

        /// <summary>
        /// Converts linear RGB color channel to non-linear sRGB color space.
        /// </summary>
        public static float Convert_LinearRGB_To_sRGB(float theLinearValue)
        {
            // The float overload uses the native routine, while the double overload computes the
            // curve in managed code.
            var ret = Quantity_Color_Convert_LinearRGB_To_sRGB(theLinearValue);
            return ret;
        }

        /// <summary>
        /// Converts linear RGB color channel to non-linear sRGB color space.
        /// </summary>
        public static double Convert_LinearRGB_To_sRGB(double theLinearValue)
        {
            double ret;
            // Piecewise sRGB transfer: linear below 0.0031308, otherwise 1.055 * x^(1/2.4) -
            // 0.055, where 0.4166666666666667 is 1/2.4. Both branches give about 0.0404 at the
            // threshold, and 0.5 maps to about 0.735.
            if (theLinearValue <= 0.0031308)
            {
                ret = theLinearValue * 12.92;
            }
            else ret = System.Math.Pow(theLinearValue, 0.4166666666666667) * 1.055 - 0.055;
            return ret;
        }

        /// <summary>
        /// Converts non-linear sRGB color channel into linear RGB color space.
        /// </summary>
        public static float Convert_sRGB_To_LinearRGB(float thesRGBValue)
        {
            var ret = Quantity_Color_Convert_sRGB_To_LinearRGB(thesRGBValue);
            return ret;
        }

        /// <summary>
        /// Converts non-linear sRGB color channel into linear RGB color space.
        /// </summary>
        public static double Convert_sRGB_To_LinearRGB(double thesRGBValue)
        {
            var ret = Quantity_Color_Convert_sRGB_To_LinearRGB(thesRGBValue);
            return ret;
        }

        /// <summary>
        /// Converts linear RGB color channel with approximate 2.2 power function instead of
        /// specification's curve.
        /// </summary>
        public static float Convert_LinearRGB_To_sRGB_approx22(float theLinearValue)
        {
            return (float)System.Math.Pow(theLinearValue, 1.0f / 2.2f);
        }

        /// <summary>
        /// Converts non-linear sRGB color channel with approximate 2.2 power function instead of
        /// specification's curve.
        /// </summary>
        public static float Convert_sRGB_To_LinearRGB_approx22(float thesRGBValue)
        {
            return (float)System.Math.Pow(thesRGBValue, 2.2f);
        }

        /// <returns>
        /// the epsilon value for determining if colors are equal.
        /// </returns>
        public static double Epsilon()
        {
            var ret = Quantity_Color_Epsilon();
            return ret;
        }

        /// <summary>
        /// Set epsilon for compare colors.
        /// </summary>
        public static void SetEpsilon(double theEpsilon)
        {
            Quantity_Color_SetEpsilon(theEpsilon);
        }

        /// <summary>
        /// Checks whether <paramref name="obj"/> is a color equal to this one within color epsilon.
        /// </summary>
        public sealed override bool Equals(object obj)
        {
            // The same wrapper equals itself without a native call.
            if (Object.ReferenceEquals(this, obj))
                return true;
            if (Object.ReferenceEquals(null, obj))
            {
            GC.KeepAlive(this);
                return false;
            }

            // Only another Quantity_Color qualifies. The class is sealed, so the subclass test
            // never adds a case.
            if (!GetType().Equals(obj.GetType()) && !obj.GetType().IsSubclassOf(GetType()))
            {
            GC.KeepAlive(this);
                return false;
            }

            // Tolerance equality is not transitive: a can equal b and b can equal c while a
            // differs from c.
            double aColorEpsSquare, aSquareDist, aColorEps;
            aColorEps = Quantity_Color_Epsilon();
            aColorEpsSquare = aColorEps * aColorEps;
            aSquareDist = Quantity_Color_SquareDistance(NativeInstance, ((TELVIBEX.Occt.Quantity_Color)obj).NativeInstance);
            var ret = aSquareDist <= aColorEpsSquare;
            GC.KeepAlive(this);
            return ret;
        }
    }
}
