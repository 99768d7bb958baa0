/*
 * Forwards substitution calls to a native BRepTools_Substitution object. Clear, Substitute, Build
 * and IsCopied all act on the one native object this wrapper points to, so any state they depend
 * on is held there, not in the wrapper. Each call keeps the wrapper alive until the native call
 * returns.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Resources;


namespace TELVIBEX.Occt
{
    public sealed partial class BRepTools_Substitution : TELVIBEX.Occt.SubstitutionBase
    {
        #region Methods
        public unsafe void Clear()
        {
            NativeClear((global::BRepTools_Substitution*)this.NativeInstance);
            System.GC.KeepAlive(this);
        }

        public unsafe void Substitute(TELVIBEX.Occt.TopoDS_Shape OldShape, TELVIBEX.Occt.TopTools_ListOfShape NewShapes)
        {
            // The old shape and its list of new shapes are handed over as native pointers only.
            NativeSubstitute((global::BRepTools_Substitution*)this.NativeInstance, OldShape.NativeInstance, NewShapes.NativeInstance);
            System.GC.KeepAlive(this);
        }

        public unsafe void Build(TELVIBEX.Occt.TopoDS_Shape S)
        {
            NativeBuild((global::BRepTools_Substitution*)this.NativeInstance, S.NativeInstance);
            System.GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsCopied(TELVIBEX.Occt.TopoDS_Shape S)
        {
            var ret = NativeIsCopied((global::BRepTools_Substitution*)this.NativeInstance, S.NativeInstance);
            System.GC.KeepAlive(this);
            return ret;
        }
        #endregion
    }
}
