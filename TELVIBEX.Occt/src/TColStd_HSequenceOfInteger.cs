/*
 * Wraps a native integer sequence that is also a transient object, with 1-based access, reordering
 * through Reverse, Exchange and Split, and enumeration from Lower to Upper. The managed base keeps
 * the address of the transient part, 28 bytes into the native object, so each member first
 * subtracts 28 to reach the sequence. The item count is read directly from that object, while item
 * access goes through Module1 calls. GC.KeepAlive(this) after each native access keeps the
 * wrapper, and so its finalizer, alive until the call has returned.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.CodeDom.Compiler;
    using System.Diagnostics.CodeAnalysis;
    using System.Resources;

    public sealed unsafe class TColStd_HSequenceOfInteger : Standard_Transient, IIntList
    {
        /// <summary>
        /// Example: a native object at address 1000 is stored in the base as 1028, and
        /// NativeInstance turns 1028 back into 1000.
        /// </summary>
        public TColStd_HSequenceOfInteger(global::TColStd_HSequenceOfInteger* nativeInstance) : base((global::Standard_Transient*) ((byte*) nativeInstance + 28))
        {
        }
        
        public global::TColStd_HSequenceOfInteger* NativeInstance
        {
            get
            {
                return (global::TColStd_HSequenceOfInteger*) (_NativeInstance == null ? null : (byte*) _NativeInstance - 28);
            }
        }
        
        public int ChangeFirst
        {
            get
            {
                // Module1.aiue returns an int pointer into the native sequence. The getter reads
                // through it and the setter below writes through it, so the value changes in
                // native storage itself.
                int __ret = (*Module1.aiue((IntegerSequenceNative*) ((global::TColStd_HSequenceOfInteger*) (_NativeInstance == null ? null : (byte*) _NativeInstance - 28))));
                GC.KeepAlive(this);
                return __ret;
            }
            set
            {
                (*Module1.aiue((IntegerSequenceNative*) ((global::TColStd_HSequenceOfInteger*) (_NativeInstance == null ? null : (byte*) _NativeInstance - 28)))) = value;
                GC.KeepAlive(this);
            }
        }
        
        public int ChangeLast
        {
            get
            {
                int __ret = (*Module1.aiud((IntegerSequenceNative*) ((global::TColStd_HSequenceOfInteger*) (_NativeInstance == null ? null : (byte*) _NativeInstance - 28))));
                GC.KeepAlive(this);
                return __ret;
            }
            set
            {
                (*Module1.aiud((IntegerSequenceNative*) ((global::TColStd_HSequenceOfInteger*) (_NativeInstance == null ? null : (byte*) _NativeInstance - 28)))) = value;
                GC.KeepAlive(this);
            }
        }
        
        public void Append(TColStd_SequenceOfInteger theSequence)
        {
            Module1.aevj((IntegerSequenceNative*) ((global::TColStd_HSequenceOfInteger*) (_NativeInstance == null ? null : (byte*) _NativeInstance - 28)), theSequence.NativeInstance);
            GC.KeepAlive(this);
        }
        
        public int Size()
        {
            // The count is the int 24 bytes into the native sequence. Size, Length and Upper all
            // return it, so for three items each gives 3.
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
            // Indexing is 1-based, so Lower is fixed at 1 and an empty sequence has Lower 1 and
            // Upper 0.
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
            // The sequence is cast to the untyped NCollection_BaseSequence, so this same aivi call
            // also serves the real and transient sequences.
            Module1.aivi((NCollection_BaseSequence*) ((global::TColStd_HSequenceOfInteger*) (_NativeInstance == null ? null : (byte*) _NativeInstance - 28)));
            GC.KeepAlive(this);
        }
        
        public void Exchange(int I, int J)
        {
            Module1.aivj((NCollection_BaseSequence*) ((global::TColStd_HSequenceOfInteger*) (_NativeInstance == null ? null : (byte*) _NativeInstance - 28)), I, J);
            GC.KeepAlive(this);
        }
        
        public void Split(int theIndex, TColStd_HSequenceOfInteger theSeq)
        {
            // Makes two native calls in this order. The first is joz, with theSeq's sequence and
            // the address 4 bytes into this one. The second is aivn, with this sequence, theIndex
            // and theSeq, both taken as NCollection_BaseSequence. A null theSeq throws
            // NullReferenceException before either call.
            Module1.joz((IntegerSequenceNative*) (theSeq._NativeInstance == null ? null : (byte*) theSeq._NativeInstance - 28), (opencascade.NativeSequenceHeader*) ((_NativeInstance == null ? null : (byte*) _NativeInstance - 28) + 4));
            Module1.aivn((NCollection_BaseSequence*) ((global::TColStd_HSequenceOfInteger*) (_NativeInstance == null ? null : (byte*) _NativeInstance - 28)), theIndex, ((NCollection_BaseSequence*) (theSeq._NativeInstance == null ? null : (byte*) theSeq._NativeInstance - 28)));
            GC.KeepAlive(this);
        }
        
        public int First()
        {
            int __ret = (*Module1.arhy((IntegerSequenceNative*) ((global::TColStd_HSequenceOfInteger*) (_NativeInstance == null ? null : (byte*) _NativeInstance - 28))));
            GC.KeepAlive(this);
            return __ret;
        }
        
        public int Last()
        {
            int __ret = (*Module1.arhx((IntegerSequenceNative*) ((global::TColStd_HSequenceOfInteger*) (_NativeInstance == null ? null : (byte*) _NativeInstance - 28))));
            GC.KeepAlive(this);
            return __ret;
        }
        
        public int Value(int theIndex)
        {
            int __ret = (*Module1.apbw((IntegerSequenceNative*) ((global::TColStd_HSequenceOfInteger*) (_NativeInstance == null ? null : (byte*) _NativeInstance - 28)), theIndex));
            GC.KeepAlive(this);
            return __ret;
        }
        
        public int ChangeValue(int theIndex)
        {
            // Reads the int through the pointer from Module1.arhw and returns a copy, so changing
            // the result does not touch the sequence.
            int __ret = (*Module1.arhw((IntegerSequenceNative*) ((global::TColStd_HSequenceOfInteger*) (_NativeInstance == null ? null : (byte*) _NativeInstance - 28)), theIndex));
            GC.KeepAlive(this);
            return __ret;
        }
        
        public static TColStd_HSequenceOfInteger CreateDowncasted(global::TColStd_HSequenceOfInteger* instance)
        {
            // Builds a new wrapper on each call; no existing wrapper for the same pointer is
            // looked up.
            return new TColStd_HSequenceOfInteger(instance);
        }
        
        public System.Collections.Generic.IEnumerator<int> GetEnumerator()
        {
            // Bounds are fixed when the enumerator is created: 1 and the count at that moment, for
            // example 1 and 4 for four items.
            return new IntEnumerator(this, Lower(), Upper());
        }
        
        public System.Collections.IEnumerator GetEnumerator2()
        {
            return new IntEnumerator(this, Lower(), Upper());
        }
        
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator2();
        }
        
        /// <summary>
        /// Wraps a native iterator over an integer sequence. The one-argument constructor passes
        /// false as deleteOnFinalize to the base.
        /// </summary>
        public sealed unsafe class Iterator : NativeIntegerIteratorBase
        {
            public Iterator(IntegerSequenceNative.Iterator* nativeInstance) : base(nativeInstance, false)
            {
            }
            
            public Iterator(IntegerSequenceNative.Iterator* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
            {
            }

            public IntegerSequenceNative.Iterator* NativeInstance
            {
                get
                {
                    return _NativeInstance;
                }
            }
            
            public bool More()
            {
                // Reads the first int of the native iterator and treats any nonzero value as more
                // items remaining.
                bool __ret = ((*(int*) _NativeInstance) != 0);
                GC.KeepAlive(this);
                return __ret;
            }
            
            public bool IsEqual(TColStd_HSequenceOfInteger.Iterator theOther)
            {
                // Compares only that first int of the two iterators; a null theOther throws
                // NullReferenceException.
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
                     // Types may differ only when obj's type derives from this one. Because this
                     // class is sealed, only exact type matches get past this test.
                     if (!superType.Equals(objType) && !objType.IsSubclassOf(superType)) { GC.KeepAlive(this); return false; }
                }
                IntegerSequenceNative.Iterator* item = ((TColStd_HSequenceOfInteger.Iterator)obj)._NativeInstance;
                // Same test as IsEqual: equal when the first ints of the two native iterators
                // match.
                bool __ret = ((*(int*) _NativeInstance) == (*(int*) item));
                GC.KeepAlive(this);
                return __ret;
            }
        }
    }
}
