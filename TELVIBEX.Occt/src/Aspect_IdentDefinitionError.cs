/*
 * Wraps a native identifier-definition error. Raise passes an ANSI copy of the message to pfc and
 * frees it afterwards.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
  public sealed unsafe partial class Aspect_IdentDefinitionError : Standard_OutOfRange
  {
    public new global::Aspect_IdentDefinitionError* NativeInstance
    {
      get { return (global::Aspect_IdentDefinitionError*)_NativeInstance; }
    }

    public static void Raise (string theMessage)
    {
      sbyte* theMessage_ptr = (sbyte*)Marshal.StringToHGlobalAnsi (theMessage);
      try
      {
        Module1.pfc(theMessage_ptr);
      }
      finally
      {
        Marshal.FreeHGlobal ((IntPtr)theMessage_ptr);
      }
    }

    public static Aspect_IdentDefinitionError CreateDowncasted (global::Aspect_IdentDefinitionError* instance)
    {
      // No type test is made; the pointer is always wrapped as this exact class.
      return new Aspect_IdentDefinitionError(instance);
    }
  }
}
