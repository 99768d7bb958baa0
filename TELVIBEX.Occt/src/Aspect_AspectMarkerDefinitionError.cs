/*
 * NativeInstance casts the inherited native pointer, Raise marshals the message to ANSI and calls
 * Module1.phe, and CreateDowncasted builds a new managed wrapper around a given pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt {
  public sealed unsafe partial class Aspect_AspectMarkerDefinitionError : Standard_OutOfRange {
    public global::Aspect_AspectMarkerDefinitionError* NativeInstance {
      get {
        return (global::Aspect_AspectMarkerDefinitionError*)this._NativeInstance;
      }
    }

    public static void Raise(string theMessage) {
      sbyte* message = (sbyte*)(void*)Marshal.StringToHGlobalAnsi(theMessage);
      try {
        Module1.phe(message);
      } finally {
        Marshal.FreeHGlobal((IntPtr)((void*)message));
      }
    }

    /// <summary>
    /// Each call makes a new wrapper, so two results for one pointer are distinct managed objects.
    /// </summary>
    public static Aspect_AspectMarkerDefinitionError CreateDowncasted(global::Aspect_AspectMarkerDefinitionError* instance) {
      return new Aspect_AspectMarkerDefinitionError(instance);
    }
  }
}
