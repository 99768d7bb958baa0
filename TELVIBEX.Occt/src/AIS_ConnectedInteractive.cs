using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// This class allows you to define connected topologies. The AIS_ConnectedInteractive class uses the AIS_Connection class where necessary. A Connected Interactive is defined by a reference Interactive
    /// </summary>
    public sealed unsafe partial class AIS_ConnectedInteractive : AIS_InteractiveObject
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe AIS_ConnectedInteractive(global::AIS_ConnectedInteractive* nativeInstance) : base((global::AIS_InteractiveObject*)nativeInstance)
        {
        }

        public new global::AIS_ConnectedInteractive* NativeInstance
        {
            get => (global::AIS_ConnectedInteractive*) _NativeInstance;
        }

        #region Methods

        [return: MarshalAs(UnmanagedType.U1)]
        public bool HasConnection()
        {
            // Any nonzero 4-byte value at offset 288 counts as a connection.
            bool __ret = *(int*)((nint)NativeInstance + 288) != 0;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Disconnect goes through a native call. HasConnection reflects its effect only through
        /// the field at offset 288.
        /// </summary>
        public void Disconnect()
        {
            Module1.ajsi(NativeInstance);
            GC.KeepAlive(this);
        }

        #endregion

        public static new AIS_ConnectedInteractive CreateDowncasted(global::AIS_ConnectedInteractive* instance)
        {
            return new AIS_ConnectedInteractive(instance);
        }
    }
}
