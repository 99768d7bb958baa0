/*
 * Walks an IIntList over the inclusive index range lower..upper, returning the int stored at each
 * index. The cursor starts one below lower, MoveNext increments it while it is under upper, and
 * Current asks the list's Value for the cursor's element, so Current is meaningful only after
 * MoveNext has returned true.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;


    public class IntEnumerator : System.Collections.Generic.IEnumerator<int>
    {
        private TELVIBEX.Occt.IIntList _Enumerable;

        private int _CurrentIndex;

        private int _UpperIndex;


        public IntEnumerator(
                TELVIBEX.Occt.IIntList enumerable,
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
            var tmp_index = this._CurrentIndex;
            // Since the cursor never passes upper, the increment cannot overflow even when upper
            // is int.MaxValue.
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
            // Restarting is not supported; build a new enumerator instead.
            throw new System.NotSupportedException();
        }

        public virtual int Current
        {
            get
            {
                // Fetches from the list on every read.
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
