/*
 * Declares the Callback nested in the error handler wrapper. It holds a native callback pointer,
 * and its one-argument constructor passes false as the ownership flag to its base.
 */
namespace TELVIBEX.Occt;

using System;

public sealed unsafe partial class Standard_ErrorHandler : NativeErrorHandlerBase
{
    public class Callback : NativeCallbackBase
    {
        public unsafe Callback(global::Standard_ErrorHandler.Callback* nativeInstance) : base(nativeInstance, false)
        {
        }
        
        public unsafe Callback(global::Standard_ErrorHandler.Callback* nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
        {
        }
        
        public unsafe global::Standard_ErrorHandler.Callback* NativeInstance { get => _NativeInstance; }
        /// <summary>
        /// GC.KeepAlive keeps this callback reachable at least until this call. The same holds for
        /// UnregisterCallback.
        /// </summary>
        public void RegisterCallback() => GC.KeepAlive(this);
        public void UnregisterCallback() => GC.KeepAlive(this);
    }
}
