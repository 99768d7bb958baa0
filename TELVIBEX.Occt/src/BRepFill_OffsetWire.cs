using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Wrapper over a native offset wire builder (408 bytes), as handed out by the offset wire lists.
    /// </summary>
    public sealed unsafe class BRepFill_OffsetWire : IDisposable
    {
        private global::BRepFill_OffsetWire* _NativeInstance;
        private bool _DeleteOnFinalize;

        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal BRepFill_OffsetWire(global::BRepFill_OffsetWire* nativeInstance)
        {
            _NativeInstance = nativeInstance;
            _DeleteOnFinalize = true;
        }

        internal global::BRepFill_OffsetWire* NativeInstance => _NativeInstance;

        ~BRepFill_OffsetWire()
        {
            Dispose(false);
        }

        /// <summary>
        /// Frees the native wire when owned and clears the pointer, so a repeat call does nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            var ptr = _NativeInstance;
            if (ptr != null && _DeleteOnFinalize)
            {
                Module1.OffsetWireDelete(ptr);
            }
            _NativeInstance = null;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDisposed()
        {
            return _NativeInstance == null;
        }
    }
}
