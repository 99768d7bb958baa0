/*
 * Wraps a native AIS_ColoredDrawer pointer and exposes five per-part flags: hidden, own material,
 * own color, own transparency and own width. Each flag is one byte, at offsets 264 to 268 of the
 * native object. The flags can be reached through the myX properties, which hide base members of
 * the same name, or through paired query, set and unset methods. Both routes read and write the
 * same bytes, so a change made through one is seen by the other. All flag access works on memory
 * directly, with no Module1 call.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Extension of Prs3d_Drawer with per-entity color assignments.
    /// 
    /// It defines the display attributes of different parts of an
    /// AIS_Shape. This allows differentiating areas with different colors.
    /// </summary>
    public sealed unsafe partial class AIS_ColoredDrawer : Prs3d_Drawer
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe AIS_ColoredDrawer(global::AIS_ColoredDrawer* nativeInstance) : base((global::Prs3d_Drawer*)nativeInstance)
        {
        }

        /// <summary>
        /// Reinterprets the base class's stored pointer as the native AIS_ColoredDrawer type. The
        /// flag offsets below are relative to this address.
        /// </summary>
        public new global::AIS_ColoredDrawer* NativeInstance
        {
            get => (global::AIS_ColoredDrawer*) _NativeInstance;
        }

        #region Fields

        /// <summary>
        /// Native field access for myIsHidden.
        /// </summary>
        public new bool myIsHidden
        {
            // The getter treats any nonzero byte at offset 264 as true; the setter stores 0 or 1.
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                bool __ret = *(byte*)((nint)NativeInstance + 264) != 0;
                return __ret;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                *(bool*)((nint)NativeInstance + 264) = value;
            }
        }

        /// <summary>
        /// Native field access for myHasOwnMaterial.
        /// </summary>
        public new bool myHasOwnMaterial
        {
            // Maps to byte 265, the same byte that HasOwnMaterial, SetOwnMaterial and
            // UnsetOwnMaterial use.
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                bool __ret = *(byte*)((nint)NativeInstance + 265) != 0;
                return __ret;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                *(bool*)((nint)NativeInstance + 265) = value;
            }
        }

        /// <summary>
        /// Native field access for myHasOwnColor.
        /// </summary>
        public new bool myHasOwnColor
        {
            // Maps to byte 266, shared with HasOwnColor, SetOwnColor and UnsetOwnColor.
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                bool __ret = *(byte*)((nint)NativeInstance + 266) != 0;
                return __ret;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                *(bool*)((nint)NativeInstance + 266) = value;
            }
        }

        /// <summary>
        /// Native field access for myHasOwnTransp.
        /// </summary>
        public new bool myHasOwnTransp
        {
            // Maps to byte 267, shared with the transparency methods.
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                bool __ret = *(byte*)((nint)NativeInstance + 267) != 0;
                return __ret;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                *(bool*)((nint)NativeInstance + 267) = value;
            }
        }

        /// <summary>
        /// Native field access for myHasOwnWidth.
        /// </summary>
        public new bool myHasOwnWidth
        {
            // Maps to byte 268, shared with the width methods.
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                bool __ret = *(byte*)((nint)NativeInstance + 268) != 0;
                return __ret;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                *(bool*)((nint)NativeInstance + 268) = value;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Method form of myIsHidden. It reads the same byte and also treats any nonzero value as
        /// true.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsHidden()
        {
            bool __ret = *(byte*)((nint)NativeInstance + 264) != 0;
            GC.KeepAlive(this);
            return __ret;
        }

        public void SetHidden([MarshalAs(UnmanagedType.U1)] bool theToHide)
        {
            *(bool*)((nint)NativeInstance + 264) = theToHide;
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool HasOwnMaterial()
        {
            bool __ret = *(byte*)((nint)NativeInstance + 265) != 0;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// The Unset and Set methods write the literal byte values 0 and 1, which the Has methods
        /// and the properties then read.
        /// </summary>
        public void UnsetOwnMaterial()
        {
            *(byte*)((nint)NativeInstance + 265) = 0;
            GC.KeepAlive(this);
        }

        public void SetOwnMaterial()
        {
            *(byte*)((nint)NativeInstance + 265) = 1;
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool HasOwnColor()
        {
            bool __ret = *(byte*)((nint)NativeInstance + 266) != 0;
            GC.KeepAlive(this);
            return __ret;
        }

        public void UnsetOwnColor()
        {
            *(byte*)((nint)NativeInstance + 266) = 0;
            GC.KeepAlive(this);
        }

        public void SetOwnColor(Quantity_Color parameter1)
        {
            _ = parameter1.NativeInstance;
            *(byte*)((nint)NativeInstance + 266) = 1;
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool HasOwnTransparency()
        {
            bool __ret = *(byte*)((nint)NativeInstance + 267) != 0;
            GC.KeepAlive(this);
            return __ret;
        }

        public void UnsetOwnTransparency()
        {
            *(byte*)((nint)NativeInstance + 267) = 0;
            GC.KeepAlive(this);
        }

        public void SetOwnTransparency(double parameter1)
        {
            *(byte*)((nint)NativeInstance + 267) = 1;
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool HasOwnWidth()
        {
            bool __ret = *(byte*)((nint)NativeInstance + 268) != 0;
            GC.KeepAlive(this);
            return __ret;
        }

        public void UnsetOwnWidth()
        {
            *(byte*)((nint)NativeInstance + 268) = 0;
            GC.KeepAlive(this);
        }

        public void SetOwnWidth(double parameter1)
        {
            *(byte*)((nint)NativeInstance + 268) = 1;
            GC.KeepAlive(this);
        }

        #endregion

        /// <summary>
        /// The class is sealed, so no subtype test is made and the pointer is wrapped as given.
        /// </summary>
        public static new AIS_ColoredDrawer CreateDowncasted(global::AIS_ColoredDrawer* instance)
        {
            return new AIS_ColoredDrawer(instance);
        }
    }
}
