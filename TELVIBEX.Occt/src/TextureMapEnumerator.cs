/*
 * Enumerates Graphic3d_TextureMap items of an IGraphic3dTextureMapList over an inclusive index
 * range. It holds only the list and two indexes, and fetches each item through Value as Current is
 * read.
 */
#pragma warning disable CS1591

namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;

    public class TextureMapEnumerator : global::System.Collections.Generic.IEnumerator<Graphic3d_TextureMap>
    {
        private IGraphic3dTextureMapList _Enumerable;
        int _CurrentIndex;
        int _UpperIndex;

        public TextureMapEnumerator(IGraphic3dTextureMapList enumerable, int lower, int upper) {
            this._Enumerable = enumerable;
            // Current begins one before lower, so the first successful MoveNext selects lower.
            // With lower 1 and upper 1, it yields one item and then returns false.
            this._CurrentIndex = (lower - 0x00000001);
            this._UpperIndex = upper;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool MoveNext() {
            if (_CurrentIndex < _UpperIndex) {
                _CurrentIndex++;
                return true;
            }
            return false;
        }

        public virtual void Reset() {
            throw new NotSupportedException();
        }

        public virtual Graphic3d_TextureMap Current {
            get {
                // Both Current properties call Value with the same index, so typed and untyped
                // reads look up the same position.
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
