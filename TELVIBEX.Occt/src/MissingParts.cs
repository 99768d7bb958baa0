/*
 * Supplies forward-only enumerators over three kinds of indexed list. Each holds the list
 * interface and an inclusive index range, advances one index per MoveNext, and fetches Current by
 * calling the list's Value with the current index. The three classes differ only in their element
 * and list types. Reset throws, so an enumerator cannot be restarted, and Dispose holds no
 * resources.
 */
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt
{
    /// <summary>
    /// Walks indices lower through upper inclusive. No copy of the list is made, so Current returns
    /// whatever Value gives for that index at the moment it is read.
    /// </summary>
    public class EdgeFaceAndOrderEnumerator : System.Collections.Generic.IEnumerator<BRepFill_EdgeFaceAndOrder>
    {
        private IBRepFillEdgeFaceAndOrderList _Enumerable;
        /// <summary>
        /// Starts at lower - 1, one before the first element; the first MoveNext raises it to
        /// lower.
        /// </summary>
        private int _CurrentIndex;
        /// <summary>
        /// Inclusive last index: MoveNext stops advancing once _CurrentIndex reaches it.
        /// </summary>
        private int _UpperIndex;

        /// <summary>
        /// Example: lower 1 and upper 3 yield indices 1, 2 and 3, and a fourth MoveNext returns
        /// false. Lower 1 and upper 0 give an empty walk, because the first test, 0 &lt; 0, fails.
        /// </summary>
        public EdgeFaceAndOrderEnumerator(IBRepFillEdgeFaceAndOrderList enumerable, int lower, int upper)
        {
            _Enumerable = enumerable;
            _CurrentIndex = lower - 1;
            _UpperIndex = upper;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool MoveNext()
        {
            // Compares before incrementing, so _CurrentIndex never passes _UpperIndex, and a false
            // result leaves it on the last index.
            int currentIndex = _CurrentIndex;
            if (currentIndex < _UpperIndex)
            {
                _CurrentIndex = currentIndex + 1;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reset always throws NotSupportedException, so restarting needs a new enumerator.
        /// </summary>
        public virtual void Reset()
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Calls Value each time it is read, so reading before the first MoveNext asks the list for
        /// index lower - 1.
        /// </summary>
        public virtual BRepFill_EdgeFaceAndOrder Current
        {
            get
            {
                var __ret = _Enumerable.Value(_CurrentIndex);
                System.GC.KeepAlive(this);
                return __ret;
            }
        }

        /// <summary>
        /// Non-generic form that returns the same Value result typed as object.
        /// </summary>
        object System.Collections.IEnumerator.Current
        {
            get
            {
                var __ret = _Enumerable.Value(_CurrentIndex);
                System.GC.KeepAlive(this);
                return __ret;
            }
        }
        /// <summary>
        /// Nothing to release; the method exists because IEnumerator&lt;T&gt; extends IDisposable.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }
    }

    /// <summary>
    /// Same index walk and limits as EdgeFaceAndOrderEnumerator, yielding face-and-order items.
    /// </summary>
    public class FaceAndOrderEnumerator : System.Collections.Generic.IEnumerator<BRepFill_FaceAndOrder>
    {
        private IBRepFillFaceAndOrderList _Enumerable;
        private int _CurrentIndex;
        private int _UpperIndex;

        public FaceAndOrderEnumerator(IBRepFillFaceAndOrderList enumerable, int lower, int upper)
        {
            _Enumerable = enumerable;
            _CurrentIndex = lower - 1;
            _UpperIndex = upper;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool MoveNext()
        {
            int currentIndex = _CurrentIndex;
            if (currentIndex < _UpperIndex)
            {
                _CurrentIndex = currentIndex + 1;
                return true;
            }
            return false;
        }

        public virtual void Reset()
        {
            throw new System.NotSupportedException();
        }

        public virtual BRepFill_FaceAndOrder Current
        {
            get
            {
                var __ret = _Enumerable.Value(_CurrentIndex);
                System.GC.KeepAlive(this);
                return __ret;
            }
        }

        object System.Collections.IEnumerator.Current
        {
            get
            {
                var __ret = _Enumerable.Value(_CurrentIndex);
                System.GC.KeepAlive(this);
                return __ret;
            }
        }
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }
    }

    /// <summary>
    /// Same index walk and limits as EdgeFaceAndOrderEnumerator, yielding sections.
    /// </summary>
    public class SectionEnumerator : System.Collections.Generic.IEnumerator<BRepFill_Section>
    {
        private IBRepFillSectionList _Enumerable;
        private int _CurrentIndex;
        private int _UpperIndex;

        public SectionEnumerator(IBRepFillSectionList enumerable, int lower, int upper)
        {
            _Enumerable = enumerable;
            _CurrentIndex = lower - 1;
            _UpperIndex = upper;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool MoveNext()
        {
            int currentIndex = _CurrentIndex;
            if (currentIndex < _UpperIndex)
            {
                _CurrentIndex = currentIndex + 1;
                return true;
            }
            return false;
        }

        public virtual void Reset()
        {
            throw new System.NotSupportedException();
        }

        public virtual BRepFill_Section Current
        {
            get
            {
                var __ret = _Enumerable.Value(_CurrentIndex);
                System.GC.KeepAlive(this);
                return __ret;
            }
        }

        object System.Collections.IEnumerator.Current
        {
            get
            {
                var __ret = _Enumerable.Value(_CurrentIndex);
                System.GC.KeepAlive(this);
                return __ret;
            }
        }
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }
    }
}
