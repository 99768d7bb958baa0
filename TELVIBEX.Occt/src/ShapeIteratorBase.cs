/*
 * Adapts the More/Next/Value protocol of native shape iterators to IEnumerator<TopoDS_Shape>, so
 * foreach can walk a native list. Derived classes implement the three abstract members over the
 * native iterator that NativeIteratorHandle5 holds.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace TELVIBEX.Occt
{
    public abstract unsafe class ShapeIteratorBase : NativeIteratorHandle5, IEnumerator<TopoDS_Shape>
    {
        public abstract TopoDS_Shape Value();

        public abstract bool More();

        public abstract void Next();
        /// <summary>
        /// False until the first MoveNext, so that call reports the starting position instead of
        /// skipping past it.
        /// </summary>
        bool _Started;

        /// <summary>
        /// Initialize native instance
        /// </summary>
        public ShapeIteratorBase(NativeListIterator2* nativeInstance, bool deleteOnFinalize) :
                base(nativeInstance, deleteOnFinalize)
        {
            // If the assignment in the try block fails, the finally block disposes the base
            // handle.
            bool __dummy = false;
            try
            {
                _Started = false;
                __dummy = true;
            }
            finally
            {
                if (!__dummy)
                {
                    base.Dispose(true);
                }
            }
            
        }
        
        /// <summary>
        /// Example over two items: the first call only checks More (true, item 1); the second calls
        /// Next and then More (true, item 2); the third calls Next and then More (false).
        /// </summary>
        public virtual bool MoveNext()
        {
            if (_Started)
            {
                Next();
            }
            _Started = true;
            return More();
        }
        
        public virtual void Reset()
        {
            throw new NotImplementedException();
        }
        
        public virtual TopoDS_Shape Current
        {
            // Each read calls Value again, so a derived Value that builds a new wrapper returns a
            // new object on every read.
            get { return Value(); }
        }

        object IEnumerator.Current
        {
            get { return Value(); }
        }
    }
}
