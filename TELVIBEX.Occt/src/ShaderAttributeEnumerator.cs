/*
 * Steps through Graphic3d_ShaderAttribute items of an IGraphic3dShaderAttributeList over an
 * inclusive index range, looking each one up through the list's Value method when Current is read.
 */
#pragma warning disable CS1591

namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;

    public class ShaderAttributeEnumerator : global::System.Collections.Generic.IEnumerator<Graphic3d_ShaderAttribute>
    {
        private IGraphic3dShaderAttributeList _Enumerable;
        int _CurrentIndex;
        int _UpperIndex;

        public ShaderAttributeEnumerator(IGraphic3dShaderAttributeList enumerable, int lower, int upper) {
            this._Enumerable = enumerable;
            // Starting below lower means Current only names an item after a MoveNext that returned
            // true. With lower 2 and upper 4, the steps are 2, 3 and 4.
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

        public virtual Graphic3d_ShaderAttribute Current {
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

        /// <summary>
        /// The enumerator holds no native resources, so Dispose only suppresses finalization, and
        /// the list stays with its caller.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
