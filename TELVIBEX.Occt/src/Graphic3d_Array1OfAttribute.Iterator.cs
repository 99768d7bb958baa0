/*
 * Wraps a native iterator pointer in a nested type and returns it through NativeInstance. A call
 * with one argument binds to the constructor that passes isNew as false, so the other
 * constructor's default of true applies only when the flag is passed explicitly.
 */
using System.Runtime.CompilerServices;


namespace TELVIBEX.Occt
{
    public sealed unsafe partial class Graphic3d_Array1OfAttribute : NativeHandleBase3, IGraphic3dAttributeList
    {
        public sealed unsafe class Iterator : NativeObjectBase3
        {
            public Iterator(global::NativeObject5* nativeInstance) : base (nativeInstance, false)
            {
            }

            public Iterator(global::NativeObject5* nativeInstance, bool isNew = true) : base (nativeInstance, isNew)
            {
            }

            public global::NativeObject5* NativeInstance
            {
                get
                {
                    return _NativeInstance;
                }
            }
        }
    }
}
