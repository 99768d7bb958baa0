/*
 * Forwards gluing setup calls to a native gluer held inside the native BRepFeat_Gluer object. Each
 * method takes the address 40 bytes past the wrapper's native pointer, treats it as a LocOpe_Gluer
 * and passes the shapes to a native call, then keeps the wrapper alive until that call returns.
 */
using System;
using System.Runtime.CompilerServices;
using System.Resources;


namespace TELVIBEX.Occt
{
    public sealed partial class BRepFeat_Gluer : TELVIBEX.Occt.BRepBuilderAPI_MakeShape
    {
        /// <summary>
        /// Return native instance.
        /// This function is mostly used internally by the toolkit and can be ignored by the user.
        /// </summary>
        public unsafe global::BRepFeat_Gluer* NativeInstance
        {
            get
            {
                return (global::BRepFeat_Gluer*)this._NativeInstance;
            }
        }
        #region Methods
        public unsafe void Init(TELVIBEX.Occt.TopoDS_Shape Snew, TELVIBEX.Occt.TopoDS_Shape Sbase)
        {
            var opResult = (global::TopoDS_Shape*)(IntPtr)((IntPtr)this._NativeInstance + 40);
            // Sbase is passed before Snew, the reverse of this method's parameter order.
            NativeInit1((global::LocOpe_Gluer*)opResult, Sbase.NativeInstance, Snew.NativeInstance);
            System.GC.KeepAlive(this);
        }

        public unsafe void Bind(TELVIBEX.Occt.TopoDS_Edge Enew, TELVIBEX.Occt.TopoDS_Edge Ebase)
        {
            var opResult = (global::TopoDS_Edge*)(IntPtr)((IntPtr)this._NativeInstance + 40);
            // Edges and faces go through the same native bind entry point at the same offset; only
            // the pointer types differ.
            NativeBind3((global::LocOpe_Gluer*)opResult, Enew.NativeInstance, Ebase.NativeInstance);
            System.GC.KeepAlive(this);
        }

        public unsafe void Bind(TELVIBEX.Occt.TopoDS_Face Fnew, TELVIBEX.Occt.TopoDS_Face Fbase)
        {
            var opResult = (global::TopoDS_Face*)(IntPtr)((IntPtr)this._NativeInstance + 40);
            NativeBind3((global::LocOpe_Gluer*)opResult, Fnew.NativeInstance, Fbase.NativeInstance);
            System.GC.KeepAlive(this);
        }
        #endregion
    }
}
