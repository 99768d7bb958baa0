/*
 * Wraps native pointers in two managed types. The map's Iterator stores a
 * NativeOrientedShapeDataMap.Iterator pointer through NativeIteratorBase15, with an ownership flag
 * that defaults to false. BRepFill_DraftLaw upcasts its pointer to BRepFill_Edge3DLaw* for its
 * base and downcasts it again when read. CleanLaw forwards its tolerance straight to the native
 * Module1 routine, and CreateDowncasted builds a fresh wrapper around a pointer the caller already
 * holds.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using static global::Module1;

namespace TELVIBEX.Occt
{
    public sealed unsafe partial class BRepFill_IndexedDataMapOfOrientedShapeListOfShape : NativeHandleBase16
    {
        public sealed class Iterator : NativeIteratorBase15
        {
            public Iterator(NativeOrientedShapeDataMap.Iterator *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeOrientedShapeDataMap.Iterator *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeOrientedShapeDataMap.Iterator *NativeInstance
            {
                get
                {
                    return (NativeOrientedShapeDataMap.Iterator*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class BRepFill_DraftLaw : BRepFill_Edge3DLaw
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe BRepFill_DraftLaw(global::BRepFill_DraftLaw* nativeInstance) : base((global::BRepFill_Edge3DLaw*)nativeInstance)
        {
        }

        /// <summary>
        /// The base holds the pointer typed as BRepFill_Edge3DLaw*; casting it back is valid only
        /// because the constructor accepted a BRepFill_DraftLaw* and upcast it.
        /// </summary>
        public global::BRepFill_DraftLaw *NativeInstance
        {
            get
            {
                return (global::BRepFill_DraftLaw *)_NativeInstance;
            }
        }

        public void CleanLaw(double TolAngular)
        {
            Module1.xxBRepFill_DraftLaw_CleanLaw((global::BRepFill_DraftLaw*)_NativeInstance, TolAngular);
            // Keeps this wrapper reachable until the native call returns, so the collector cannot
            // reclaim it, and run any finalization it has, while _NativeInstance is still being
            // used.
            GC.KeepAlive(this);
        }

        public static BRepFill_DraftLaw CreateDowncasted(global::BRepFill_DraftLaw* instance)
        {
            // Each call creates a new wrapper, so two calls with the same pointer give two
            // distinct managed objects over one native instance.
            return new global::TELVIBEX.Occt.BRepFill_DraftLaw(instance);
        }
    }
}
