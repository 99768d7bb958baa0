using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Iterator class for <c>Bnd_Box</c>
    /// </summary>
    public class BndBoxEnumerator : System.Collections.Generic.IEnumerator<Bnd_Box>
    {
        private IBndBoxList _Enumerable;
        private int _CurrentIndex;
        private int _UpperIndex;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name = "enumerable">The enumerated object.</param>
        /// <param name = "lower">Lower index.</param>
        /// <param name = "upper">Upper index.</param>
        public BndBoxEnumerator(IBndBoxList enumerable, int lower, int upper)
        {
            _Enumerable = enumerable;
            // Start one before lower so that the first MoveNext lands on lower. With lower 1 and
            // upper 3 the indices are 1, 2, 3, and the fourth MoveNext returns false.
            _CurrentIndex = lower-1;
            _UpperIndex = upper;
        }

        /// <summary>
        /// MoveNext.
        /// </summary>
        /// <returns>If can move to next element.</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool MoveNext()
        {
            int i = _CurrentIndex;
            // When upper is below lower the enumeration is empty. Past the end it stays false, and
            // the index never moves beyond upper.
            if (i < _UpperIndex)
            {
                _CurrentIndex = i + 1;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reset.
        /// </summary>
        public virtual void Reset()
        {
            // Not supported, so a fresh enumerator is needed to iterate again.
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Current item.
        /// </summary>
        public virtual Bnd_Box Current
        {
            get
            {
                // Reads through Value on each access with no caching. Before the first MoveNext it
                // asks for index lower-1.
                Bnd_Box ret_val = _Enumerable.Value(_CurrentIndex);
                System.GC.KeepAlive(this);
                return ret_val;
            }
        }

        /// <summary>
        /// Gets the current element in the collection.
        /// </summary>
        System.Object System.Collections.IEnumerator.Current
        {
            get
            {
                Bnd_Box ret_val = _Enumerable.Value(_CurrentIndex);
                System.GC.KeepAlive(this);
                return ret_val;
            }
        }

        /// <summary />
        /// <param name="disposing" />
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
        }

        /// <summary>
        /// Explicitly disposes the managed instance and deletes the underlying native instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }
    } // class BndBoxEnumerator
} // namespace TELVIBEX.Occt
