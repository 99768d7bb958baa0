/*
 * Enumerates an ITCollectionExtendedStringList across the inclusive index range lower..upper,
 * returning each TCollection_ExtendedString through the list's Value. The constructor sets the
 * cursor one before lower, MoveNext advances it one step per call until it equals upper, and both
 * Current getters read at the cursor, so Current is to be read only after MoveNext returned true.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;


    public class ExtendedStringEnumerator : System.Collections.Generic.IEnumerator<TELVIBEX.Occt.TCollection_ExtendedString>
    {
        private TELVIBEX.Occt.ITCollectionExtendedStringList _Enumerable;

        private int _CurrentIndex;

        private int _UpperIndex;


        public ExtendedStringEnumerator(
                TELVIBEX.Occt.ITCollectionExtendedStringList enumerable,
                int lower,
                int upper)
        {
            this._Enumerable = enumerable;
            // For lower 1 and upper 2 the cursor goes 0, 1, 2, and the third MoveNext returns
            // false.
            this._CurrentIndex = (lower - 1);
            this._UpperIndex = upper;
        }


        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool MoveNext()
        {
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
            // Rewinding is not supported; a fresh enumerator is needed.
            throw new System.NotSupportedException();
        }

        public virtual TELVIBEX.Occt.TCollection_ExtendedString Current
        {
            get
            {
                // Queries the list on each read; nothing is cached.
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
