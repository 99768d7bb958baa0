using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Iterator class for <c>Bnd_Box2d</c>
    /// </summary>
    public class BndBox2dEnumerator : System.Collections.Generic.IEnumerator<Bnd_Box2d>
    {
        private IBndBox2dList _Enumerable;
        private int _CurrentIndex;
        private int _UpperIndex;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name = "enumerable">The enumerated object.</param>
        /// <param name = "lower">Lower index.</param>
        /// <param name = "upper">Upper index.</param>
        public BndBox2dEnumerator(IBndBox2dList enumerable, int lower, int upper)
        {
            _Enumerable = enumerable;
            // The first MoveNext moves to lower, so lower 0 and upper 2 visit 0, 1, 2. When lower
            // is int.MinValue, the subtraction wraps to int.MaxValue in an unchecked context and
            // nothing is visited.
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
            // Inclusive upper bound. Once false, every later call stays false.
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
            // Reset is unsupported, so a second pass needs a new enumerator.
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Current item.
        /// </summary>
        public virtual Bnd_Box2d Current
        {
            get
            {
                // Fetched from the list each time, so changes made to the list during iteration
                // are visible.
                Bnd_Box2d ret_val = _Enumerable.Value(_CurrentIndex);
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
                Bnd_Box2d ret_val = _Enumerable.Value(_CurrentIndex);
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
    } // class BndBox2dEnumerator
} // namespace TELVIBEX.Occt
