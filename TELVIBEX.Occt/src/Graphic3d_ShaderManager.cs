/*
 * Exposes a native shader manager's settings as direct reads and writes at fixed byte offsets.
 * These are the API version pair at 12 and 16, one byte per GLSL extension starting at 20, and
 * single-byte flags at 24, 25, 27 and 28. Only IsGapiGreaterEqual goes through a native routine.
 * Every other member touches the fields in place and then calls GC.KeepAlive so the wrapper stays
 * reachable during the access.
 */
namespace TELVIBEX.Occt
{
    public sealed class Graphic3d_ShaderManager : Standard_Transient
    {
        public unsafe Graphic3d_ShaderManager(ref global::Graphic3d_ShaderManager nativeInstance) : base((global::Standard_Transient*)global::System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance))
        {
        }

        public unsafe Graphic3d_ShaderManager(global::Graphic3d_ShaderManager* nativeInstance) : base((global::Standard_Transient*)nativeInstance)
        {
        }

        public unsafe global::Graphic3d_ShaderManager* NativeInstance
        {
            get
            {
                return (global::Graphic3d_ShaderManager*)_NativeInstance;
            }
        }

        /// <summary>
        /// The comparison is done natively by Module1.IsShaderVersionAtLeast, not in managed code
        /// from the getter values.
        /// </summary>
        [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool IsGapiGreaterEqual(int theVerMajor, int theVerMinor)
        {
            bool __ret = global::Module1.IsShaderVersionAtLeast((global::Graphic3d_ShaderManager*)_NativeInstance, theVerMajor, theVerMinor);
            System.GC.KeepAlive(this);
            return __ret;
        }

        public unsafe int GapiVersionMajor()
        {
            int __ret = *(int*)((global::System.IntPtr)_NativeInstance + 12);
            System.GC.KeepAlive(this);
            return __ret;
        }

        public unsafe int GapiVersionMinor()
        {
            int __ret = *(int*)((global::System.IntPtr)_NativeInstance + 16);
            System.GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Both ints are written through one pointer at offset 12, major first and minor 4 bytes
        /// later at offset 16, which is where GapiVersionMajor and GapiVersionMinor read them.
        /// Neither value is validated.
        /// </summary>
        public unsafe void SetGapiVersion(int theVerMajor, int theVerMinor)
        {
            GapiVersionFields* versionFields = (GapiVersionFields*)((global::System.IntPtr)_NativeInstance + 12);
            *(int*)versionFields = theVerMajor;
            *(int*)((global::System.IntPtr)versionFields + 4) = theVerMinor;
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Any nonzero byte at offset 27 is true; SetUseRedAlpha stores its bool into the same
        /// byte.
        /// </summary>
        [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool UseRedAlpha()
        {
            bool __ret = *(byte*)((global::System.IntPtr)_NativeInstance + 27) != 0;
            System.GC.KeepAlive(this);
            return __ret;
        }

        public unsafe void SetUseRedAlpha([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool theUseRedAlpha)
        {
            *(bool*)((global::System.IntPtr)_NativeInstance + 27) = theUseRedAlpha;
            System.GC.KeepAlive(this);
        }

        [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool HasFlatShading()
        {
            bool __ret = *(byte*)((global::System.IntPtr)_NativeInstance + 24) != 0;
            System.GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Reads offset 25, the byte that SetFlatShading fills from theToReverseSign.
        /// </summary>
        [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool ToReverseDFdxSign()
        {
            bool __ret = *(byte*)((global::System.IntPtr)_NativeInstance + 25) != 0;
            System.GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Writes both flags in one call, offset 24 from theToUse and offset 25 from
        /// theToReverseSign.
        /// </summary>
        public unsafe void SetFlatShading([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool theToUse, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool theToReverseSign)
        {
            global::Graphic3d_ShaderManager* nativeInstance = (global::Graphic3d_ShaderManager*)_NativeInstance;
            *(bool*)((global::System.IntPtr)nativeInstance + 24) = theToUse;
            *(bool*)((global::System.IntPtr)nativeInstance + 25) = theToReverseSign;
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Reads offset 28, the byte SetEmulateDepthClamp writes.
        /// </summary>
        [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool ToEmulateDepthClamp()
        {
            bool __ret = *(byte*)((global::System.IntPtr)_NativeInstance + 28) != 0;
            System.GC.KeepAlive(this);
            return __ret;
        }

        public unsafe void SetEmulateDepthClamp([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool theToEmulate)
        {
            *(bool*)((global::System.IntPtr)_NativeInstance + 28) = theToEmulate;
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// The enum value is a byte index added to offset 20, so value 0 reads offset 20 and value
        /// 3 reads offset 23. The value's range is not checked.
        /// </summary>
        [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool HasGlslExtension(Graphic3d_GlslExtension theExt)
        {
            bool __ret = *(byte*)((int)theExt + (global::System.IntPtr)_NativeInstance + 20) != 0;
            System.GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Always stores 1, the same byte the overload below writes when theToEnable is true.
        /// </summary>
        public unsafe void EnableGlslExtension(Graphic3d_GlslExtension theExt)
        {
            *(sbyte*)((int)theExt + (global::System.IntPtr)_NativeInstance + 20) = 1;
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Writes the byte HasGlslExtension tests, so passing false makes it report the extension
        /// as absent.
        /// </summary>
        public unsafe void EnableGlslExtension(Graphic3d_GlslExtension theExt, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool theToEnable)
        {
            *(bool*)((int)theExt + (global::System.IntPtr)_NativeInstance + 20) = theToEnable;
            System.GC.KeepAlive(this);
        }

        public static new unsafe Graphic3d_ShaderManager CreateDowncasted(global::Graphic3d_ShaderManager* instance)
        {
            return new Graphic3d_ShaderManager(instance);
        }
    }
}
