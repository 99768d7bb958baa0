/*
 * Wraps a native sequence of doubles that is also a transient object, with 1-based access,
 * reordering through Reverse, Exchange and Split, and enumeration from Lower to Upper. The base
 * class stores the address 28 bytes into the native object, and each member subtracts 28 again
 * before use. The count is an int read straight from the sequence, and items are reached through
 * Module1 calls that return pointers. GC.KeepAlive(this) follows each native access so the
 * finalizer cannot release the object during the call.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.CodeDom.Compiler;
    using System.Diagnostics.CodeAnalysis;
    using System.Resources;

    public sealed unsafe class TColStd_HSequenceOfReal : Standard_Transient, IDoubleList
    {
        /// <summary>
        /// The base receives nativeInstance plus 28; for example, 2000 is kept as 2028, and
        /// NativeInstance returns 2000.
        /// </summary>
        public TColStd_HSequenceOfReal(global::TColStd_HSequenceOfReal* nativeInstance) : base((global::Standard_Transient*) ((byte*) nativeInstance + 28))
        {
        }
        
        public global::TColStd_HSequenceOfReal* NativeInstance
        {
            get
            {
                return (global::TColStd_HSequenceOfReal*) (_NativeInstance == null ? null : (byte*) _NativeInstance - 28);
            }
        }
        
        public double ChangeFirst
        {
            get
            {
                // Module1.aity yields a double pointer into native storage. Reading and assigning
                // this property both go through it, so a write updates the item held by the native
                // sequence.
                double __ret = (*Module1.aity((NativeSequenceOfReal*) ((global::TColStd_HSequenceOfReal*) (_NativeInstance == null ? null : (byte*) _NativeInstance - 28))));
                GC.KeepAlive(this);
                return __ret;
            }
            set
            {
                (*Module1.aity((NativeSequenceOfReal*) ((global::TColStd_HSequenceOfReal*) (_NativeInstance == null ? null : (byte*) _NativeInstance - 28)))) = value;
                GC.KeepAlive(this);
            }
        }
        
        public double ChangeLast
        {
            get
            {
                double __ret = (*Module1.aitx((NativeSequenceOfReal*) ((global::TColStd_HSequenceOfReal*) (_NativeInstance == null ? null : (byte*) _NativeInstance - 28))));
                GC.KeepAlive(this);
                return __ret;
            }
            set
            {
                (*Module1.aitx((NativeSequenceOfReal*) ((global::TColStd_HSequenceOfReal*) (_NativeInstance == null ? null : (byte*) _NativeInstance - 28)))) = value;
                GC.KeepAlive(this);
            }
        }
        
        public void Append(TColStd_SequenceOfReal theSequence)
        {
            // theSequence contributes only its native pointer; this wrapper stores nothing of it.
            Module1.aeuv((NativeSequenceOfReal*) ((global::TColStd_HSequenceOfReal*) (_NativeInstance == null ? null : (byte*) _NativeInstance - 28)), theSequence.NativeInstance);
            GC.KeepAlive(this);
        }
        
        public int Size()
        {
            // The item count sits 24 bytes into the native sequence. Size, Length and Upper read
            // the same int, so five items give 5 from each.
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
            // Items are numbered from 1, so this is constant; with no items, Upper returns 0 and
            // the range 1..0 is empty.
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
            // True exactly when the count read at offset 24 is zero.
            bool __ret = (((*(int*) ((_NativeInstance == null ? null : (byte*) _NativeInstance - 28) + 24)) == 0));
            GC.KeepAlive(this);
            return __ret;
        }
        
        public void Reverse()
        {
            // aivi and aivj take the untyped NCollection_BaseSequence, so the integer and
            // transient sequences call the same functions.
            Module1.aivi((NCollection_BaseSequence*) ((global::TColStd_HSequenceOfReal*) (_NativeInstance == null ? null : (byte*) _NativeInstance - 28)));
            GC.KeepAlive(this);
        }
        
        public void Exchange(int I, int J)
        {
            Module1.aivj((NCollection_BaseSequence*) ((global::TColStd_HSequenceOfReal*) (_NativeInstance == null ? null : (byte*) _NativeInstance - 28)), I, J);
            GC.KeepAlive(this);
        }
        
        public void Split(int theIndex, TColStd_HSequenceOfReal theSeq)
        {
            // The order is jpq first, with theSeq's sequence and the address 4 bytes into this
            // sequence, then aivn with this sequence, theIndex and theSeq. A null theSeq throws
            // NullReferenceException before any native call.
            Module1.jpq((NativeSequenceOfReal*) (theSeq._NativeInstance == null ? null : (byte*) theSeq._NativeInstance - 28), (opencascade.NativeSequenceHeader*) ((_NativeInstance == null ? null : (byte*) _NativeInstance - 28) + 4));
            Module1.aivn((NCollection_BaseSequence*) ((global::TColStd_HSequenceOfReal*) (_NativeInstance == null ? null : (byte*) _NativeInstance - 28)), theIndex, ((NCollection_BaseSequence*) (theSeq._NativeInstance == null ? null : (byte*) theSeq._NativeInstance - 28)));
            GC.KeepAlive(this);
        }
        
        public double First()
        {
            double __ret = (*Module1.arec((NativeSequenceOfReal*) ((global::TColStd_HSequenceOfReal*) (_NativeInstance == null ? null : (byte*) _NativeInstance - 28))));
            GC.KeepAlive(this);
            return __ret;
        }
        
        public double Last()
        {
            double __ret = (*Module1.areb((NativeSequenceOfReal*) ((global::TColStd_HSequenceOfReal*) (_NativeInstance == null ? null : (byte*) _NativeInstance - 28))));
            GC.KeepAlive(this);
            return __ret;
        }
        
        public double Value(int theIndex)
        {
            double __ret = (*Module1.akwz((NativeSequenceOfReal*) ((global::TColStd_HSequenceOfReal*) (_NativeInstance == null ? null : (byte*) _NativeInstance - 28)), theIndex));
            GC.KeepAlive(this);
            return __ret;
        }
        
        public double ChangeValue(int theIndex)
        {
            // The double is read through the pointer from Module1.ardz and returned by value, so
            // assigning to the result leaves the sequence unchanged.
            double __ret = (*Module1.ardz((NativeSequenceOfReal*) ((global::TColStd_HSequenceOfReal*) (_NativeInstance == null ? null : (byte*) _NativeInstance - 28)), theIndex));
            GC.KeepAlive(this);
            return __ret;
        }
        
        public static TColStd_HSequenceOfReal CreateDowncasted(global::TColStd_HSequenceOfReal* instance)
        {
            // Each call makes a new wrapper around the same pointer.
            return new TColStd_HSequenceOfReal(instance);
        }
        
        public System.Collections.Generic.IEnumerator<double> GetEnumerator()
        {
            // The enumerator gets 1 and the count current at this call, for example 1 and 2 for
            // two items; later appends do not change these bounds.
            return new DoubleEnumerator(this, Lower(), Upper());
        }
        
        public System.Collections.IEnumerator GetEnumerator2()
        {
            return new DoubleEnumerator(this, Lower(), Upper());
        }
        
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator2();
        }
        
        /// <summary>
        /// Wraps a native iterator over a real sequence. The one-argument constructor passes false
        /// as deleteOnFinalize to the base.
        /// </summary>
        public sealed unsafe class Iterator : NativeRealIteratorBase
        {
            public Iterator(NativeSequenceOfReal.Iterator* nativeInstance) : base(nativeInstance, false)
            {
            }
            
            public Iterator(NativeSequenceOfReal.Iterator* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
            {
            }

            public NativeSequenceOfReal.Iterator* NativeInstance
            {
                get
                {
                    return _NativeInstance;
                }
            }
            
            public bool More()
            {
                // A nonzero first int in the native iterator means there are more items.
                bool __ret = ((*(int*) _NativeInstance) != 0);
                GC.KeepAlive(this);
                return __ret;
            }
            
            public bool IsEqual(TColStd_HSequenceOfReal.Iterator theOther)
            {
                // Compares the first int of each iterator; theOther must not be null.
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
                     // Since this class is sealed, no other type derives from it, so only exact
                     // type matches reach the comparison below.
                     if (!superType.Equals(objType) && !objType.IsSubclassOf(superType)) { GC.KeepAlive(this); return false; }
                }
                NativeSequenceOfReal.Iterator* item = ((TColStd_HSequenceOfReal.Iterator)obj)._NativeInstance;
                // Equal when both native iterators hold the same first int, as in IsEqual.
                bool __ret = ((*(int*) _NativeInstance) == (*(int*) item));
                GC.KeepAlive(this);
                return __ret;
            }
        }
    }
}
