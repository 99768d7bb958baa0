/*
 * Wraps a native textured shape. Setters go through exported native functions, while getters read
 * flags and doubles directly from fixed byte offsets of the native object. Each getter therefore
 * shows only what the native setters have stored there. The repeat, origin and scale setters each
 * come as three overloads that fill in omitted arguments with defaults before calling one native
 * function.
 */
namespace TELVIBEX.Occt
{
    public sealed unsafe partial class AIS_TexturedShape : AIS_Shape
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal unsafe AIS_TexturedShape(global::AIS_TexturedShape* nativeInstance) : base((global::AIS_Shape*)nativeInstance)
        {
        }

        internal global::AIS_TexturedShape* NativeInstance
        {
            get { return (global::AIS_TexturedShape*)_NativeInstance; }
        }

        public bool TextureMapState()
        {
            // The flag getters read single bytes at offsets 456 to 461: map state 456, modulate
            // 457, origin 458, repeat 459, scale 460, triangles 461. Nonzero means true.
            bool state = *(byte*)((nint)_NativeInstance + 456) != 0;
            System.GC.KeepAlive(this);
            return state;
        }

        /// <summary>
        /// The map on/off pair takes no arguments; TextureMapState reads the resulting flag at byte
        /// 456.
        /// </summary>
        public void SetTextureMapOn()
        {
            Module1.TexturedShape_SetTextureMapOn((global::AIS_TexturedShape*)_NativeInstance);
            System.GC.KeepAlive(this);
        }

        public void SetTextureMapOff()
        {
            Module1.TexturedShape_SetTextureMapOff((global::AIS_TexturedShape*)_NativeInstance);
            System.GC.KeepAlive(this);
        }

        public string TextureFile()
        {
            // Reads a pointer stored at offset 444 and treats it as a zero-terminated byte string.
            // new string copies those bytes, so the result stays valid after the native object
            // changes.
            sbyte* file = *(sbyte**)((nint)_NativeInstance + 444);
            var result = new string(file);
            System.GC.KeepAlive(this);
            return result;
        }

        public void UpdateAttributes()
        {
            // No setter in this class calls this itself; it runs only when a caller invokes it.
            Module1.TexturedShape_UpdateAttributes((global::AIS_TexturedShape*)_NativeInstance);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// For the modulate enable/disable pair, TextureModulate reads byte 457.
        /// </summary>
        public void EnableTextureModulate()
        {
            Module1.TexturedShape_EnableTextureModulate((global::AIS_TexturedShape*)_NativeInstance);
            System.GC.KeepAlive(this);
        }

        public void DisableTextureModulate()
        {
            Module1.TexturedShape_DisableTextureModulate((global::AIS_TexturedShape*)_NativeInstance);
            System.GC.KeepAlive(this);
        }

        public bool TextureRepeat()
        {
            bool repeat = *(byte*)((nint)_NativeInstance + 459) != 0;
            System.GC.KeepAlive(this);
            return repeat;
        }

        public double URepeat()
        {
            // The doubles form pairs 8 bytes apart: U and V origin at 368 and 376, U and V repeat
            // at 384 and 392, U and V scale at 400 and 408.
            double value = *(double*)((nint)_NativeInstance + 384);
            System.GC.KeepAlive(this);
            return value;
        }

        public double VRepeat()
        {
            double value = *(double*)((nint)_NativeInstance + 392);
            System.GC.KeepAlive(this);
            return value;
        }

        public void SetTextureRepeat(bool theToRepeat)
        {
            // Omitted repeat counts default to 1 in both directions. For example,
            // SetTextureRepeat(true, 3) sends true, 3 and 1.
            Module1.TexturedShape_SetTextureRepeat((global::AIS_TexturedShape*)_NativeInstance, theToRepeat, 1d, 1d);
            System.GC.KeepAlive(this);
        }

        public void SetTextureRepeat(bool theToRepeat, double theURepeat)
        {
            Module1.TexturedShape_SetTextureRepeat((global::AIS_TexturedShape*)_NativeInstance, theToRepeat, theURepeat, 1d);
            System.GC.KeepAlive(this);
        }

        public void SetTextureRepeat(bool theToRepeat, double theURepeat, double theVRepeat)
        {
            Module1.TexturedShape_SetTextureRepeat((global::AIS_TexturedShape*)_NativeInstance, theToRepeat, theURepeat, theVRepeat);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Reports only the flag; the U and V origin getters read their doubles whatever this flag
        /// holds.
        /// </summary>
        public bool TextureOrigin()
        {
            bool origin = *(byte*)((nint)_NativeInstance + 458) != 0;
            System.GC.KeepAlive(this);
            return origin;
        }

        public double TextureUOrigin()
        {
            double value = *(double*)((nint)_NativeInstance + 368);
            System.GC.KeepAlive(this);
            return value;
        }

        public double TextureVOrigin()
        {
            double value = *(double*)((nint)_NativeInstance + 376);
            System.GC.KeepAlive(this);
            return value;
        }

        public void SetTextureOrigin(bool theToSetTextureOrigin)
        {
            // Omitted origins default to 0, unlike the repeat and scale overloads, whose defaults
            // are 1. For example, SetTextureOrigin(true, 0.5) sends true, 0.5 and 0.
            Module1.TexturedShape_SetTextureOrigin((global::AIS_TexturedShape*)_NativeInstance, theToSetTextureOrigin, 0d, 0d);
            System.GC.KeepAlive(this);
        }

        public void SetTextureOrigin(bool theToSetTextureOrigin, double theUOrigin)
        {
            Module1.TexturedShape_SetTextureOrigin((global::AIS_TexturedShape*)_NativeInstance, theToSetTextureOrigin, theUOrigin, 0d);
            System.GC.KeepAlive(this);
        }

        public void SetTextureOrigin(bool theToSetTextureOrigin, double theUOrigin, double theVOrigin)
        {
            Module1.TexturedShape_SetTextureOrigin((global::AIS_TexturedShape*)_NativeInstance, theToSetTextureOrigin, theUOrigin, theVOrigin);
            System.GC.KeepAlive(this);
        }

        public bool TextureScale()
        {
            bool scale = *(byte*)((nint)_NativeInstance + 460) != 0;
            System.GC.KeepAlive(this);
            return scale;
        }

        public double TextureScaleU()
        {
            double value = *(double*)((nint)_NativeInstance + 400);
            System.GC.KeepAlive(this);
            return value;
        }

        public double TextureScaleV()
        {
            double value = *(double*)((nint)_NativeInstance + 408);
            System.GC.KeepAlive(this);
            return value;
        }

        public void SetTextureScale(bool theToSetTextureScale)
        {
            // Omitted scale factors default to 1, the same as the repeat overloads.
            Module1.TexturedShape_SetTextureScale((global::AIS_TexturedShape*)_NativeInstance, theToSetTextureScale, 1d, 1d);
            System.GC.KeepAlive(this);
        }

        public void SetTextureScale(bool theToSetTextureScale, double theScaleU)
        {
            Module1.TexturedShape_SetTextureScale((global::AIS_TexturedShape*)_NativeInstance, theToSetTextureScale, theScaleU, 1d);
            System.GC.KeepAlive(this);
        }

        public void SetTextureScale(bool theToSetTextureScale, double theScaleU, double theScaleV)
        {
            Module1.TexturedShape_SetTextureScale((global::AIS_TexturedShape*)_NativeInstance, theToSetTextureScale, theScaleU, theScaleV);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// This setter is overloaded by arity with the getter below: with an argument it calls the
        /// native setter, without one it reads byte 461 directly.
        /// </summary>
        public void ShowTriangles(bool theToShowTriangles)
        {
            Module1.TexturedShape_ShowTriangles((global::AIS_TexturedShape*)_NativeInstance, theToShowTriangles);
            System.GC.KeepAlive(this);
        }

        public bool ShowTriangles()
        {
            bool show = *(byte*)((nint)_NativeInstance + 461) != 0;
            System.GC.KeepAlive(this);
            return show;
        }

        public bool TextureModulate()
        {
            bool modulate = *(byte*)((nint)_NativeInstance + 457) != 0;
            System.GC.KeepAlive(this);
            return modulate;
        }

        internal static AIS_TexturedShape CreateDowncasted(global::AIS_TexturedShape* instance)
        {
            return new AIS_TexturedShape(instance);
        }
    }
}
