/*
 * Enumerates an IXYZList over the inclusive index range lower..upper, handing back the XYZ that
 * the list's Value returns at the cursor. The constructor sets the cursor to lower - 1, MoveNext
 * increments it only while it is below upper, and the generic and non-generic Current share the
 * same read, so Current applies only after a successful MoveNext.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;


    public class XYZEnumerator : System.Collections.Generic.IEnumerator<XYZ>
    {
        private TELVIBEX.Occt.IXYZList _Enumerable;

        private int _CurrentIndex;

        private int _UpperIndex;


        public XYZEnumerator(
                TELVIBEX.Occt.IXYZList enumerable,
                int lower,
                int upper)
        {
            this._Enumerable = enumerable;
            this._CurrentIndex = (lower - 1);
            this._UpperIndex = upper;
        }


        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool MoveNext()
        {
            // The old cursor is tested, so the last successful call leaves it equal to upper; with
            // lower 1 and upper 1 there is exactly one element.
            var tmp_index = this._CurrentIndex;
            if ((tmp_index < this._UpperIndex))
            {
                this._CurrentIndex = tmp_index + 1;
                return true;
            }
            else
            {
                return false;
            }
        }

        public virtual void Reset()
        {
            // Not supported; enumerate again with a new instance.
            throw new System.NotSupportedException();
        }

        public virtual XYZ Current
        {
            get
            {
                var tmp_value = this._Enumerable.Value(this._CurrentIndex);
                System.GC.KeepAlive(this);
                return tmp_value;
            }
        }

        object System.Collections.IEnumerator.Current
        {
            get
            {
                var tmp_value = this._Enumerable.Value(this._CurrentIndex);
                System.GC.KeepAlive(this);
                return tmp_value;
            }
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
        }

        public void Dispose()
        {
            this.Dispose(true);
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }
    }
}
