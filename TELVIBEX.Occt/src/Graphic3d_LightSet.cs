/*
 * Exposes a native light collection as a 1-based list: Lower is fixed at 1, Upper, Extent and
 * IsEmpty all read the count at offset 28, and Value fetches one light through Module1. Per-type
 * counts come from int arrays at fixed offsets, and other counts and the revision come from single
 * fields. Enumeration passes the bounds to CLightEnumerator, while the nested Iterator wraps a
 * separate native iterator whose lifetime NativeObjectBase5 manages.
 */
namespace TELVIBEX.Occt
{
    public sealed partial class Graphic3d_LightSet : Standard_Transient, IGraphic3dCLightList
    {
        /// <summary>
        /// The item at theIndex, read through the native collection.
        /// </summary>
        public unsafe Graphic3d_CLight Value(int theIndex)
        {
            // theIndex goes to native code without any managed range check, and the returned
            // pointer is wrapped through Graphic3d_CLight.CreateDowncasted.
            var __item = Module1.Graphic3d_LightSet_Value(_NativeInstance, theIndex);
            GC.KeepAlive(this);
            return Graphic3d_CLight.CreateDowncasted(__item);
        }

        public unsafe Graphic3d_LightSet(ref global::Graphic3d_LightSet nativeInstance) : base((global::Standard_Transient*)global::System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance))
        {
        }

        public unsafe Graphic3d_LightSet(global::Graphic3d_LightSet* nativeInstance) : base((global::Standard_Transient*)nativeInstance)
        {
        }

        public unsafe global::Graphic3d_LightSet* NativeInstance
        {
            get
            {
                return (global::Graphic3d_LightSet*)_NativeInstance;
            }
        }

        /// <summary>
        /// Values combine as bit flags: ExcludeDisabledAndAmbient is 2 | 4 = 6, and
        /// ActiveShadowCasters is 2 | 4 | 8 = 14.
        /// </summary>
        public enum IterationFilter : int
        {
            None = 0,
            ExcludeAmbient = 2,
            ExcludeDisabled = 4,
            ExcludeNoShadow = 8,
            ExcludeDisabledAndAmbient = 6,
            ActiveShadowCasters = 14,
        }

        /// <summary>
        /// The lower bound is constant, so for an empty set Lower is 1 and Upper is 0.
        /// </summary>
        public int Lower()
        {
            System.GC.KeepAlive(this);
            return 1;
        }

        public unsafe int Upper()
        {
            int __ret = *(int*)((global::System.IntPtr)_NativeInstance + 28);
            System.GC.KeepAlive(this);
            return __ret;
        }

        [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool IsEmpty()
        {
            // Uses the same count field as Upper and Extent, so IsEmpty is true exactly when Upper
            // is 0.
            bool __ret = *(int*)((global::System.IntPtr)_NativeInstance + 28) == 0;
            System.GC.KeepAlive(this);
            return __ret;
        }

        public unsafe int Extent()
        {
            int __ret = *(int*)((global::System.IntPtr)_NativeInstance + 28);
            System.GC.KeepAlive(this);
            return __ret;
        }

        public unsafe int NbLightsOfType(Graphic3d_TypeOfLightSource theType)
        {
            // The enum value selects a 4-byte int in an array that starts at offset 72, so value 2
            // reads offset 80. theType's range is not checked in managed code.
            int __ret = *(int*)((int)theType * 4 + (global::System.IntPtr)_NativeInstance + 72);
            System.GC.KeepAlive(this);
            return __ret;
        }

        public unsafe ulong UpdateRevision()
        {
            ulong __ret = global::Module1.aoju((global::Graphic3d_LightSet*)_NativeInstance);
            System.GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// The stored 32-bit int is reinterpreted as unsigned before widening, so -1 would read as
        /// 4294967295. UpdateRevision returns the native routine's result instead.
        /// </summary>
        public unsafe ulong Revision()
        {
            ulong __ret = (uint)(*(int*)((global::System.IntPtr)_NativeInstance + 112));
            System.GC.KeepAlive(this);
            return __ret;
        }

        public unsafe int NbEnabled()
        {
            int __ret = *(int*)((global::System.IntPtr)_NativeInstance + 104);
            System.GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Indexed like NbLightsOfType but from offset 88, so value 1 reads offset 92.
        /// </summary>
        public unsafe int NbEnabledLightsOfType(Graphic3d_TypeOfLightSource theType)
        {
            int __ret = *(int*)((int)theType * 4 + (global::System.IntPtr)_NativeInstance + 88);
            System.GC.KeepAlive(this);
            return __ret;
        }

        public unsafe int NbCastShadows()
        {
            int __ret = *(int*)((global::System.IntPtr)_NativeInstance + 108);
            System.GC.KeepAlive(this);
            return __ret;
        }

        public static new unsafe Graphic3d_LightSet CreateDowncasted(global::Graphic3d_LightSet* instance)
        {
            return new Graphic3d_LightSet(instance);
        }

        /// <summary>
        /// Lower and Upper are read once here and passed to CLightEnumerator, so the count at this
        /// moment fixes the range it receives.
        /// </summary>
        public global::System.Collections.Generic.IEnumerator<Graphic3d_CLight> GetEnumerator()
        {
            System.GC.KeepAlive(this);
            return new CLightEnumerator(this, Lower(), Upper());
        }

        /// <summary>
        /// Builds the same enumerator typed as the non-generic interface, which the explicit
        /// IEnumerable implementation returns.
        /// </summary>
        public global::System.Collections.IEnumerator GetEnumerator2()
        {
            System.GC.KeepAlive(this);
            return new CLightEnumerator(this, Lower(), Upper());
        }

        global::System.Collections.IEnumerator global::System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator2();
        }

        /// <summary>
        /// The reference constructor passes false, so it does not own the native iterator; the
        /// pointer constructor passes true, so NativeObjectBase5 deletes the iterator on release.
        /// </summary>
        public sealed class Iterator : NativeObjectBase5
        {
            public unsafe Iterator(ref global::Graphic3d_LightSet.Iterator nativeInstance) : base((global::Graphic3d_LightSet.Iterator*)global::System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), false)
            {
            }

            public unsafe Iterator(global::Graphic3d_LightSet.Iterator* nativeInstance) : base(nativeInstance, true)
            {
            }

            public unsafe global::Graphic3d_LightSet.Iterator* NativeInstance
            {
                get
                {
                    return _NativeInstance;
                }
            }

            public unsafe void Next()
            {
                // The int at offset 4 is incremented before Module1.wnm runs, so that routine sees
                // the advanced value.
                global::Graphic3d_LightSet.Iterator* nativeIterator = _NativeInstance;
                *(int*)((global::System.IntPtr)nativeIterator + 4) = *(int*)((global::System.IntPtr)nativeIterator + 4) + 1;
                global::Module1.wnm(nativeIterator);
                System.GC.KeepAlive(this);
            }
        }
    }
}
