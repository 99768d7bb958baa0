/*
 * Steps through an ITCollectionHExtendedStringList over indices lower to upper inclusive and
 * returns each TCollection_HExtendedString via the list's Value. The cursor is primed at lower -
 * 1; each MoveNext increments it until it matches upper, after which MoveNext keeps returning
 * false without moving. The generic and non-generic Current read the same element at the cursor.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;


    public class HExtendedStringEnumerator : System.Collections.Generic.IEnumerator<TELVIBEX.Occt.TCollection_HExtendedString>
    {
        private TELVIBEX.Occt.ITCollectionHExtendedStringList _Enumerable;

        private int _CurrentIndex;

        private int _UpperIndex;


        public HExtendedStringEnumerator(
                TELVIBEX.Occt.ITCollectionHExtendedStringList enumerable,
                int lower,
                int upper)
        {
            this._Enumerable = enumerable;
            this._CurrentIndex = (lower - 1);
            // Upper is inclusive: lower 3 and upper 5 give three elements, at 3, 4 and 5.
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
            // Rewinding is not supported.
            throw new System.NotSupportedException();
        }

        public virtual TELVIBEX.Occt.TCollection_HExtendedString Current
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
            // Dispose(true) is empty here and releases nothing; it is a hook for subclasses to
            // override.
            this.Dispose(true);
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }
    }
}
