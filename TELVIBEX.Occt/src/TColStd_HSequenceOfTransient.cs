/*
 * Wraps a native sequence of transient handles that is itself a transient object. Value follows
 * each stored address and wraps the object it finds. The base class holds the address 28 bytes
 * into the native object, and each member subtracts 28 to reach the sequence, whose count is read
 * directly. Enumeration runs from 1 to the count, and GC.KeepAlive(this) after each native access
 * keeps the finalizer from running during the call.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.CodeDom.Compiler;
    using System.Diagnostics.CodeAnalysis;
    using System.Resources;

    public sealed unsafe class TColStd_HSequenceOfTransient : Standard_Transient, IStandardTransientList
    {
        /// <summary>
        /// Item theIndex (1-based), found by walking the sequence nodes from the first one. No
        /// range check is made.
        /// Items are handles: the 4-byte object address is read and wrapped; a null handle gives null.
        /// </summary>
        public unsafe Standard_Transient Value(int theIndex)
        {
            byte* __item = Module1.NCollection_Sequence_Value(NativeInstance, theIndex);
            var __object = (global::Standard_Transient*)*(uint*)__item;
            GC.KeepAlive(this);
            return Standard_Transient.CreateDowncasted(__object);
        }

        /// <summary>
        /// Example: a native object at 3000 is stored in the base as 3028, and NativeInstance maps
        /// it back to 3000.
        /// </summary>
        public TColStd_HSequenceOfTransient(global::TColStd_HSequenceOfTransient* nativeInstance) : base((global::Standard_Transient*) ((byte*) nativeInstance + 28))
        {
        }
        
        public global::TColStd_HSequenceOfTransient* NativeInstance
        {
            get
            {
                return (global::TColStd_HSequenceOfTransient*) (_NativeInstance == null ? null : (byte*) _NativeInstance - 28);
            }
        }
        
        public void Append(TColStd_SequenceOfTransient theSequence)
        {
            // Only theSequence's native pointer is passed; this wrapper keeps no reference to it.
            Module1.adxr((TransientSequenceNative*) ((global::TColStd_HSequenceOfTransient*) (_NativeInstance == null ? null : (byte*) _NativeInstance - 28)), theSequence.NativeInstance);
            GC.KeepAlive(this);
        }
        
        public int Size()
        {
            // The count is the int 24 bytes into the native sequence. Size, Length and Upper all
            // return it, and IsEmpty compares it with zero.
            int __ret = ((*(int*) ((_NativeInstance == null ? null : (byte*) _NativeInstance - 28) + 24)));
            GC.KeepAlive(this);
            return __ret;
        }
        
        public int Length()
        {
            int __ret = ((*(int*) ((_NativeInstance == null ? null : (byte*) _NativeInstance - 28) + 24)));
            GC.KeepAlive(this);
            return __ret;
        }
        
        public int Lower()
        {
            // Items are 1-based, so Lower is always 1; an empty sequence gives Lower 1 and Upper
            // 0.
            GC.KeepAlive(this);
            return 1;
        }
        
        public int Upper()
        {
            int __ret = ((*(int*) ((_NativeInstance == null ? null : (byte*) _NativeInstance - 28) + 24)));
            GC.KeepAlive(this);
            return __ret;
        }
        
        public bool IsEmpty()
        {
            bool __ret = (((*(int*) ((_NativeInstance == null ? null : (byte*) _NativeInstance - 28) + 24)) == 0));
            GC.KeepAlive(this);
            return __ret;
        }
        
        public void Reverse()
        {
            // These calls use the untyped NCollection_BaseSequence, the same aivi and aivj entry
            // points used by the integer and real sequences.
            Module1.aivi((NCollection_BaseSequence*) ((global::TColStd_HSequenceOfTransient*) (_NativeInstance == null ? null : (byte*) _NativeInstance - 28)));
            GC.KeepAlive(this);
        }
        
        public void Exchange(int I, int J)
        {
            Module1.aivj((NCollection_BaseSequence*) ((global::TColStd_HSequenceOfTransient*) (_NativeInstance == null ? null : (byte*) _NativeInstance - 28)), I, J);
            GC.KeepAlive(this);
        }
        
        public void Split(int theIndex, TColStd_HSequenceOfTransient theSeq)
        {
            // afgv runs first, with theSeq's sequence and the address 4 bytes into this one. aivn
            // then runs with this sequence, theIndex and theSeq. A null theSeq throws
            // NullReferenceException before either call.
            Module1.afgv((TransientSequenceNative*) (theSeq._NativeInstance == null ? null : (byte*) theSeq._NativeInstance - 28), (opencascade.NativeSequenceHeader*) ((_NativeInstance == null ? null : (byte*) _NativeInstance - 28) + 4));
            Module1.aivn((NCollection_BaseSequence*) ((global::TColStd_HSequenceOfTransient*) (_NativeInstance == null ? null : (byte*) _NativeInstance - 28)), theIndex, ((NCollection_BaseSequence*) (theSeq._NativeInstance == null ? null : (byte*) theSeq._NativeInstance - 28)));
            GC.KeepAlive(this);
        }
        
        public static TColStd_HSequenceOfTransient CreateDowncasted(global::TColStd_HSequenceOfTransient* instance)
        {
            // Wraps the pointer in a fresh object on each call.
            return new TColStd_HSequenceOfTransient(instance);
        }
        
        public System.Collections.Generic.IEnumerator<Standard_Transient> GetEnumerator()
        {
            // Bounds are taken now: 1 and the current count, for example 1 and 3 for three
            // handles.
            return new TransientEnumerator(this, Lower(), Upper());
        }
        
        public System.Collections.IEnumerator GetEnumerator2()
        {
            return new TransientEnumerator(this, Lower(), Upper());
        }
        
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator2();
        }
        
        /// <summary>
        /// Wraps a native iterator over a transient sequence. The one-argument constructor passes
        /// false as deleteOnFinalize to the base.
        /// </summary>
        public sealed unsafe class Iterator : NativeTransientIteratorBase
        {
            public Iterator(TransientSequenceNative.Iterator* nativeInstance) : base(nativeInstance, false)
            {
            }
            
            public Iterator(TransientSequenceNative.Iterator* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
            {
            }

            public TransientSequenceNative.Iterator* NativeInstance
            {
                get
                {
                    return _NativeInstance;
                }
            }
            
            public bool More()
            {
                // Any nonzero first int of the native iterator counts as more items remaining.
                bool __ret = ((*(int*) _NativeInstance) != 0);
                GC.KeepAlive(this);
                return __ret;
            }
            
            public bool IsEqual(TColStd_HSequenceOfTransient.Iterator theOther)
            {
                bool __ret = ((*(int*) _NativeInstance) == (*(int*) theOther._NativeInstance));
                GC.KeepAlive(this);
                return __ret;
            }
            
            public override bool Equals(Object obj)
            {
                if (ReferenceEquals(this, obj)) return true;
                if (ReferenceEquals(null, obj)) { GC.KeepAlive(this); return false; };
                if (GetType() != obj.GetType())
                {
                     Type superType;
                     Type objType;
                     superType = GetType();
                     objType = obj.GetType();
                     // This class is sealed, so a differing runtime type never derives from it,
                     // and only exact matches continue.
                     if (!superType.Equals(objType) && !objType.IsSubclassOf(superType)) { GC.KeepAlive(this); return false; }
                }
                TransientSequenceNative.Iterator* item = ((TColStd_HSequenceOfTransient.Iterator)obj)._NativeInstance;
                // Equal when the two native iterators share the same first int, matching IsEqual.
                bool __ret = ((*(int*) _NativeInstance) == (*(int*) item));
                GC.KeepAlive(this);
                return __ret;
            }
        }
    }
}
