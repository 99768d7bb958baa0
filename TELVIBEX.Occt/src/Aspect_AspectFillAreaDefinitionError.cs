/*
 * Managed exception wrapper: Raise passes an ANSI copy of the message to Module1.pie, and
 * CreateDowncasted wraps a native pointer; NativeInstance reinterprets the inherited pointer as
 * this type.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt {
  public sealed unsafe partial class Aspect_AspectFillAreaDefinitionError : Standard_OutOfRange {
    public global::Aspect_AspectFillAreaDefinitionError* NativeInstance {
      get {
        return (global::Aspect_AspectFillAreaDefinitionError*)this._NativeInstance;
      }
    }

    public static void Raise(string theMessage) {
      sbyte* message = (sbyte*)(void*)Marshal.StringToHGlobalAnsi(theMessage);
      try {
        Module1.pie(message);
      }
      finally {
        // Runs in finally, so the unmanaged copy is freed even when the native call throws.
        Marshal.FreeHGlobal((IntPtr)((void*)message));
      }
    }

    public static Aspect_AspectFillAreaDefinitionError CreateDowncasted(global::Aspect_AspectFillAreaDefinitionError* instance) {
      return new Aspect_AspectFillAreaDefinitionError(instance);
    }
  }
}
