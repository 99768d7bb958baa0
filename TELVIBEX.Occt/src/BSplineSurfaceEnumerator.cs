/*
 * Walks an inclusive index range of an IGeomBSplineSurfaceList and yields one Geom_BSplineSurface
 * for each index. MoveNext only moves a counter forward. The surface is fetched through Value only
 * when Current is read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace TELVIBEX.Occt
{

    public class BSplineSurfaceEnumerator : IEnumerator<Geom_BSplineSurface>
    {
        private IGeomBSplineSurfaceList _Enumerable;

        private int _CurrentIndex;

        private int _UpperIndex;

        internal BSplineSurfaceEnumerator(IGeomBSplineSurfaceList enumerable, int lower, int upper)
        {
            _Enumerable = enumerable;
            // The index starts one below lower so that the first MoveNext lands on lower. Example:
            // with lower 1 and upper 3 it yields indices 1, 2 and 3, then returns false and the
            // index stays at 3. With upper below lower, nothing is yielded.
            _CurrentIndex = lower - 1;
            _UpperIndex = upper;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool MoveNext()
        {
            var current = _CurrentIndex;
            if (current < _UpperIndex)
            {
                _CurrentIndex = current + 1;
                return true;
            }
            return false;
        }

        public virtual void Reset()
        {
            // The enumerator cannot be rewound; to enumerate again, create a new enumerator.
            throw new NotSupportedException();
        }

        public virtual Geom_BSplineSurface Current
        {
            get
            {
                // Each read calls Value again, because nothing is cached.
                var retVal = this._Enumerable.Value(_CurrentIndex);
                GC.KeepAlive(this);
                return retVal;
            }
        }

        object System.Collections.IEnumerator.Current
        {
            get
            {
                var retVal = this._Enumerable.Value(_CurrentIndex);
                GC.KeepAlive(this);
                return retVal;
            }
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
