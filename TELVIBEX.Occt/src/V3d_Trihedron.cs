/*
 * Wraps a native V3d_Trihedron whose display settings are read straight from fields of the native
 * struct, while most settings are changed through Module1 calls. The exception is SetWireframe,
 * which writes the native fields itself and records through myIsSetWireframe that the mode was
 * set. Because getters and setters take different routes, a getter shows a new value only as far
 * as the matching Module1 setter stores it in the field the getter reads. Every instance method
 * ends with GC.KeepAlive(this) so the wrapper stays reachable until the native access is done.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe class V3d_Trihedron : Standard_Transient
    {
        public V3d_Trihedron(global::V3d_Trihedron* nativeInstance) : base((global::Standard_Transient*)nativeInstance)
        {
        }
        public global::V3d_Trihedron* NativeInstance { get => (global::V3d_Trihedron*)_NativeInstance; }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsWireframe()
        {
            // Any non-zero byte in myIsWireframe counts as true.
            bool result = (*NativeInstance).myIsWireframe != 0;
            GC.KeepAlive(this);
            return result;
        }
        
        public void SetWireframe([MarshalAs(UnmanagedType.U1)] bool theAsWireframe)
        {
            var __this = NativeInstance;
            // Writes only on a change: with myIsWireframe at 0, SetWireframe(true) stores 1 in
            // both fields. SetWireframe(false) in that state leaves both fields as they are, so
            // myIsSetWireframe stays 0 until a real change.
            if ((*__this).myIsWireframe != (theAsWireframe ? 1 : 0))
            {
                (*__this).myIsSetWireframe = 1;
                (*__this).myIsWireframe = (byte)(theAsWireframe ? 1 : 0);
            }
            GC.KeepAlive(this);
        }
        
        public  void SetPosition(Aspect_TypeOfTriedronPosition thePosition)
        {
            Module1.arss(this.NativeInstance, (global::Aspect_TypeOfTriedronPosition)(thePosition));
            GC.KeepAlive(this);
        }
        
        public  double Scale()
        {
            double result = (*NativeInstance).myScale;
            GC.KeepAlive(this);
            return result;
        }
        
        /// <summary>
        /// Scale() reads myScale directly, so it reflects this call only if Module1.arsr writes
        /// that field.
        /// </summary>
        public void SetScale(double theScale)
        {
            global::Module1.arsr(this.NativeInstance, theScale);
            GC.KeepAlive(this);
        }
        
        public  double SizeRatio()
        {
            double result = (*NativeInstance).mySizeRatio;
            GC.KeepAlive(this);
            return result;
        }
        
        public  void SetSizeRatio(double theRatio)
        {
            global::Module1.arsq(this.NativeInstance, theRatio);
            GC.KeepAlive(this);
        }
        
        public  double ArrowDiameter()
        {
            double result = (*NativeInstance).myArrowsDia;
            GC.KeepAlive(this);
            return result;
        }
        
        public  void SetArrowDiameter(double theDiam)
        {
            global::Module1.arsp(this.NativeInstance, theDiam);
            GC.KeepAlive(this);
        }
        
        public  int NbFacets()
        {
            int result = (*NativeInstance).myNbFacets;
            GC.KeepAlive(this);
            return result;
        }
        
        public  void SetNbFacets(int theNbFacets)
        {
            // No range check is made on theNbFacets here; zero or negative counts reach
            // Module1.arso unchanged.
            global::Module1.arso(this.NativeInstance, theNbFacets);
            GC.KeepAlive(this);
        }
        
        public  void SetLabelsColor(Quantity_Color theColor)
        {
            global::Module1.arsn(this.NativeInstance, theColor.NativeInstance);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// The one-color overload and this per-axis overload both go to Module1.arsn, chosen by
        /// argument count.
        /// </summary>
        public  void SetLabelsColor(Quantity_Color theXColor, Quantity_Color theYColor, Quantity_Color theZColor)
        {
            global::Module1.arsn(this.NativeInstance, theXColor.NativeInstance, theYColor.NativeInstance, theZColor.NativeInstance);
            GC.KeepAlive(this);
        }
        
        public  void SetArrowsColor(Quantity_Color theXColor, Quantity_Color theYColor, Quantity_Color theZColor)
        {
            global::Module1.arsm(this.NativeInstance, theXColor.NativeInstance, theYColor.NativeInstance, theZColor.NativeInstance);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Each label string is passed as its native TCollection_AsciiString pointer; no managed
        /// string conversion happens here.
        /// </summary>
        public  void SetLabels(TCollection_AsciiString theX, TCollection_AsciiString theY, TCollection_AsciiString theZ)
        {
            global::Module1.arsl(this.NativeInstance, theX.NativeInstance, theY.NativeInstance, theZ.NativeInstance);
            GC.KeepAlive(this);
        }
        
        public  void Erase()
        {
            global::Module1.arsk(this.NativeInstance);
            GC.KeepAlive(this);
        }
        
        public static V3d_Trihedron CreateDowncasted(global::V3d_Trihedron* instance)
        {
            return new V3d_Trihedron(instance);
        }
    }
}
