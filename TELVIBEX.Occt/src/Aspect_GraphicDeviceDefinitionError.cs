/*
 * Managed face of a native error type. Raise hands a message to native code, and CreateDowncasted
 * wraps a pointer without any type check.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
  public sealed unsafe partial class Aspect_GraphicDeviceDefinitionError : Standard_OutOfRange
  {
    public new global::Aspect_GraphicDeviceDefinitionError* NativeInstance
    {
      get { return (global::Aspect_GraphicDeviceDefinitionError*)_NativeInstance; }
    }

    public static void Raise (string theMessage)
    {
      // A null message yields a null pointer, and other text is converted with the system ANSI
      // code page.
      sbyte* theMessage_ptr = (sbyte*)Marshal.StringToHGlobalAnsi (theMessage);
      try
      {
        Module1.pfp(theMessage_ptr);
      }
      finally
      {
        // Runs whether pfp returns or throws, so the buffer is released on both paths.
        Marshal.FreeHGlobal ((IntPtr)theMessage_ptr);
      }
    }

    public static Aspect_GraphicDeviceDefinitionError CreateDowncasted (global::Aspect_GraphicDeviceDefinitionError* instance)
    {
      return new Aspect_GraphicDeviceDefinitionError(instance);
    }
  }
}
