/*
 * Enumerates Graphic3d_Attribute items of an IGraphic3dAttributeList by index, from lower to upper
 * inclusive, asking the list for each item through Value whenever Current is read. Nothing is
 * cached, so reading Current twice calls Value twice.
 */
#pragma warning disable CS1591

namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;

    public class Graphic3dAttributeEnumerator : global::System.Collections.Generic.IEnumerator<Graphic3d_Attribute>
    {
        private IGraphic3dAttributeList _Enumerable;
        int _CurrentIndex;
        int _UpperIndex;

        public Graphic3dAttributeEnumerator(IGraphic3dAttributeList enumerable, int lower, int upper) {
            this._Enumerable = enumerable;
            this._CurrentIndex = (lower - 0x00000001);
            this._UpperIndex = upper;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool MoveNext() {
            // Advances only while the index is below upper. With lower 0 and upper 2, MoveNext
            // yields indexes 0, 1 and 2, then returns false and stays false.
            if (_CurrentIndex < _UpperIndex) {
                _CurrentIndex++;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reset is not supported, so a new enumerator is needed to restart.
        /// </summary>
        public virtual void Reset() {
            throw new NotSupportedException();
        }

        public virtual Graphic3d_Attribute Current {
            get {
                var ret_val = _Enumerable.Value(_CurrentIndex);
                GC.KeepAlive(this);
                return ret_val;
            }
        }

        object global::System.Collections.IEnumerator.Current {
            get {
                var ret_val = _Enumerable.Value(_CurrentIndex);
                GC.KeepAlive(this);
                return ret_val;
            }
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) {
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
