/*
 * Enumerates the sbyte elements of an ISbyteList between indices lower and upper, both included.
 * Only _CurrentIndex changes after construction: it begins at lower - 1, MoveNext raises it by one
 * while it is below upper, and Current reads the list's Value at it.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;


    public class SByteEnumerator : System.Collections.Generic.IEnumerator<sbyte>
    {
        private TELVIBEX.Occt.ISbyteList _Enumerable;

        private int _CurrentIndex;

        private int _UpperIndex;


        public SByteEnumerator(
                TELVIBEX.Occt.ISbyteList enumerable,
                int lower,
                int upper)
        {
            this._Enumerable = enumerable;
            // With lower 1 and upper 2, MoveNext returns true twice, leaving the cursor at 1 then
            // 2, and false on the third call.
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
            throw new System.NotSupportedException();
        }

        public virtual sbyte Current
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
                // Boxes the sbyte for the non-generic interface.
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
            // The protected Dispose is empty and releases nothing; subclasses may override it.
            this.Dispose(true);
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }
    }
}
