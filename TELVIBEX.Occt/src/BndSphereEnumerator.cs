using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Iterator class for <c>Bnd_Sphere</c>
    /// </summary>
    public class BndSphereEnumerator : System.Collections.Generic.IEnumerator<Bnd_Sphere>
    {
        private IBndSphereList _Enumerable;
        private int _CurrentIndex;
        private int _UpperIndex;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name = "enumerable">The enumerated object.</param>
        /// <param name = "lower">Lower index.</param>
        /// <param name = "upper">Upper index.</param>
        public BndSphereEnumerator(IBndSphereList enumerable, int lower, int upper)
        {
            _Enumerable = enumerable;
            // Start one below lower so the first MoveNext reaches lower. Lower 5 and upper 4 gives
            // an empty run.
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
            // Upper is inclusive. After the end the index stays at upper and false repeats.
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
            // Iteration cannot restart. Create a new enumerator instead.
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Current item.
        /// </summary>
        public virtual Bnd_Sphere Current
        {
            get
            {
                // Not cached. Each access calls Value with the current index, including lower-1
                // before the first MoveNext.
                Bnd_Sphere ret_val = _Enumerable.Value(_CurrentIndex);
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
                Bnd_Sphere ret_val = _Enumerable.Value(_CurrentIndex);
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
    } // class BndSphereEnumerator
} // namespace TELVIBEX.Occt
