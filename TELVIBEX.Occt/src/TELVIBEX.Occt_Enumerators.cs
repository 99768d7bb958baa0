/*
 * Eight enumerator classes follow one pattern. Each walks an inclusive index range of a list
 * interface. It fetches the item for the current index through that list's Value method on every
 * read of Current, so nothing is copied or cached up front. The constructor parks the index one
 * below lower, MoveNext advances it until it equals upper, and both Current properties read at
 * whatever index MoveNext left. Reset throws, so each enumerator makes a single pass and a fresh
 * pass needs a new instance. Dispose releases nothing of its own and never touches the list.
 */
namespace TELVIBEX.Occt
{
    using System.Collections;
    using System.Collections.Generic;


    /// <summary>
    /// Yields the gp_Circ2d items of an IGpCirc2dList from lower through upper, both bounds
    /// included.
    /// </summary>
    public class Circ2dEnumerator : global::System.Collections.Generic.IEnumerator<gp_Circ2d>
    {
        private IGpCirc2dList _Enumerable;
        private int _CurrentIndex;
        private int _UpperIndex;

        /// <summary>
        /// Storing lower - 1 makes the first MoveNext land on lower itself; with lower 1 and upper
        /// 3 the index starts at 0.
        /// </summary>
        public Circ2dEnumerator(IGpCirc2dList enumerable, int lower, int upper)
        {
            _Enumerable = enumerable;
            _CurrentIndex = lower - 1;
            _UpperIndex = upper;
        }

        /// <summary>
        /// Increments only while the index is below upper. With lower 1 and upper 3 it returns true
        /// three times (index 1, 2, 3) and then false, leaving the index at 3. When upper is below
        /// lower, e.g. lower 1 and upper 0, the index 0 is not below 0 and the first call already
        /// returns false.
        /// </summary>
        public virtual bool MoveNext()
        {
            if (_CurrentIndex < _UpperIndex)
            {
                _CurrentIndex++;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Repositioning is refused with NotSupportedException instead of rewinding the index to
        /// lower - 1.
        /// </summary>
        public virtual void Reset()
        {
            throw new global::System.NotSupportedException();
        }

        /// <summary>
        /// Each read calls Value again at the current index. Read before the first MoveNext it asks
        /// for index lower - 1, and after MoveNext has returned false it keeps returning the item
        /// at upper.
        /// </summary>
        public virtual gp_Circ2d Current
        {
            get
            {
                var result = _Enumerable.Value(_CurrentIndex);
                // Keeps the enumerator reachable until the item has been fetched from the list.
                System.GC.KeepAlive(this);
                return result;
            }
        }

        /// <summary>
        /// Serves non-generic callers from the same index and the same fetch as the typed Current.
        /// </summary>
        object global::System.Collections.IEnumerator.Current
        {
            get
            {
                object result = _Enumerable.Value(_CurrentIndex);
                System.GC.KeepAlive(this);
                return result;
            }
        }

        /// <summary>
        /// Empty hook that a subclass can override to release its own resources when Dispose runs.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// Runs the overridable hook with disposing set to true, then suppresses finalization of
        /// this instance; the list it reads from is left as it was.
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }
    }

    /// <summary>
    /// Same walk over an IDirList, yielding the Dir at every index from lower to upper.
    /// </summary>
    public class DirEnumerator : global::System.Collections.Generic.IEnumerator<Dir>
    {
        private IDirList _Enumerable;
        private int _CurrentIndex;
        private int _UpperIndex;

        public DirEnumerator(IDirList enumerable, int lower, int upper)
        {
            _Enumerable = enumerable;
            // As in the other enumerators, the start sits one below lower so that MoveNext can
            // pre-increment.
            _CurrentIndex = lower - 1;
            _UpperIndex = upper;
        }

        /// <summary>
        /// Returns false without moving once the index has reached upper, so further calls after
        /// the end keep returning false.
        /// </summary>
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

        /// <summary>
        /// The Dir is fetched from the IDirList on every read rather than kept in the enumerator.
        /// </summary>
        public virtual Dir Current
        {
            get
            {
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

    /// <summary>
    /// Walks an IDir2dList over the inclusive range lower to upper, yielding Dir2d items.
    /// </summary>
    public class Dir2dEnumerator : global::System.Collections.Generic.IEnumerator<Dir2d>
    {
        private IDir2dList _Enumerable;
        private int _CurrentIndex;
        private int _UpperIndex;

        public Dir2dEnumerator(IDir2dList enumerable, int lower, int upper)
        {
            _Enumerable = enumerable;
            _CurrentIndex = lower - 1;
            _UpperIndex = upper;
        }

        /// <summary>
        /// With lower equal to upper exactly one true comes back: lower 5 and upper 5 move the
        /// index from 4 to 5 once.
        /// </summary>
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
            // A second pass over the same IDir2dList needs a new Dir2dEnumerator, since this one
            // cannot rewind.
            throw new global::System.NotSupportedException();
        }

        public virtual Dir2d Current
        {
            get
            {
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

    /// <summary>
    /// Walks an IGpLin2dList from lower through upper, yielding gp_Lin2d items.
    /// </summary>
    public class Lin2dEnumerator : global::System.Collections.Generic.IEnumerator<gp_Lin2d>
    {
        private IGpLin2dList _Enumerable;
        private int _CurrentIndex;
        private int _UpperIndex;

        public Lin2dEnumerator(IGpLin2dList enumerable, int lower, int upper)
        {
            _Enumerable = enumerable;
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

        /// <summary>
        /// Several reads without a MoveNext in between each call Value with the same index.
        /// </summary>
        public virtual gp_Lin2d Current
        {
            get
            {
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

    /// <summary>
    /// Walks an IPntList from lower through upper, yielding Pnt items.
    /// </summary>
    public class PntEnumerator : global::System.Collections.Generic.IEnumerator<Pnt>
    {
        private IPntList _Enumerable;
        private int _CurrentIndex;
        private int _UpperIndex;

        /// <summary>
        /// lower and upper are stored as given; no check against the size of the list is made here.
        /// </summary>
        public PntEnumerator(IPntList enumerable, int lower, int upper)
        {
            _Enumerable = enumerable;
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

        public virtual Pnt Current
        {
            get
            {
                // Whatever Value returns for the index, including any failure it raises, reaches
                // the caller unchanged.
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

    /// <summary>
    /// Walks an IPnt2dList from lower through upper, yielding Pnt2d items.
    /// </summary>
    public class Pnt2dEnumerator : global::System.Collections.Generic.IEnumerator<Pnt2d>
    {
        private IPnt2dList _Enumerable;
        private int _CurrentIndex;
        private int _UpperIndex;

        public Pnt2dEnumerator(IPnt2dList enumerable, int lower, int upper)
        {
            _Enumerable = enumerable;
            _CurrentIndex = lower - 1;
            _UpperIndex = upper;
        }

        /// <summary>
        /// Every true result corresponds to exactly one index in the range, so a caller sees upper
        /// - lower + 1 items.
        /// </summary>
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

        public virtual Pnt2d Current
        {
            get
            {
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

    /// <summary>
    /// Walks an IVecList from lower through upper, yielding Vec items.
    /// </summary>
    public class VecEnumerator : global::System.Collections.Generic.IEnumerator<Vec>
    {
        private IVecList _Enumerable;
        private int _CurrentIndex;
        private int _UpperIndex;

        public VecEnumerator(IVecList enumerable, int lower, int upper)
        {
            _Enumerable = enumerable;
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

        public virtual Vec Current
        {
            get
            {
                // The read index is the one left by the last successful MoveNext.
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

    /// <summary>
    /// Walks an IVec2dList from lower through upper, yielding Vec2d items.
    /// </summary>
    public class Vec2dEnumerator : global::System.Collections.Generic.IEnumerator<Vec2d>
    {
        private IVec2dList _Enumerable;
        private int _CurrentIndex;
        private int _UpperIndex;

        public Vec2dEnumerator(IVec2dList enumerable, int lower, int upper)
        {
            _Enumerable = enumerable;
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

        public virtual Vec2d Current
        {
            get
            {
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

        /// <summary>
        /// Disposal leaves the IVec2dList untouched; only the overridable hook runs and
        /// finalization is suppressed.
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }
    }

}
