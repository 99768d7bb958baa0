/*
 * Enumerates a float list over an inclusive index range. Current reads the list's Value on each
 * access rather than caching it. Reset is unsupported, so walking the range again needs a new
 * enumerator.
 */
namespace TELVIBEX.Occt
{
    /// <summary>
    /// Walks a list of short reals (TShort arrays and sequences) from lower to upper by index, reading
    /// each item through the list's Value.
    /// </summary>
    public class ShortRealSequenceEnumerator : global::System.Collections.Generic.IEnumerator<float>
    {
        private IFloatList _Enumerable;
        private int _CurrentIndex;
        private int _UpperIndex;

        public ShortRealSequenceEnumerator(IFloatList enumerable, int lower, int upper)
        {
            _Enumerable = enumerable;
            // Starting one below lower makes the first MoveNext land on lower. Example: lower 1,
            // upper 3 starts at 0, so MoveNext yields indices 1, 2 and 3, then returns false. If
            // upper is below lower, the first MoveNext returns false.
            _CurrentIndex = lower - 1;
            _UpperIndex = upper;
        }

        public virtual bool MoveNext()
        {
            if (_CurrentIndex < _UpperIndex)
            {
                _CurrentIndex++;
                return true;
            }
            return false;
        }

        public virtual void Reset()
        {
            throw new global::System.NotSupportedException();
        }

        public virtual float Current
        {
            get
            {
                // Read before the first MoveNext, this asks the list for index lower minus one.
                var result = _Enumerable.Value(_CurrentIndex);
                System.GC.KeepAlive(this);
                return result;
            }
        }

        object global::System.Collections.IEnumerator.Current
        {
            get
            {
                object result = _Enumerable.Value(_CurrentIndex);
                System.GC.KeepAlive(this);
                return result;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }
    }
}
