/*
 * Nests a typed wrapper for a native iterator over an owner-to-criterion indexed data map; it adds
 * no operations, only the constructor and a typed NativeInstance.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    // From file: "NCollection_IndexedDataMap.hxx"
    // From file: "SelectMgr_IndexedDataMapOfOwnerCriterion.hxx"
    public sealed partial class SelectMgr_IndexedDataMapOfOwnerCriterion : NativeIndexedMapBase
    {
        // From file: "NCollection_IndexedDataMap.hxx"
        // From file: "SelectMgr_IndexedDataMapOfOwnerCriterion.hxx"
        public sealed class Iterator : NativeIndexedMapIteratorBase
        {
            /// <summary>
            /// Passes false as the base's second argument, as ChangeRenderingParams does where its
            /// comment calls the pointer borrowed and never freed.
            /// </summary>
            public unsafe Iterator (global::OwnerCriterionMapNative.Iterator* nativeInstance):base(nativeInstance, false)
            {
            }
            
            public unsafe global::OwnerCriterionMapNative.Iterator* NativeInstance
            {
                get => (global::OwnerCriterionMapNative.Iterator*) _NativeInstance;
            }
        }
    }
}
