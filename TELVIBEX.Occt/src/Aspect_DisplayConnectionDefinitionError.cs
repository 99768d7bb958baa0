using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
  public sealed unsafe partial class Aspect_DisplayConnectionDefinitionError : Standard_OutOfRange
  {
    public new global::Aspect_DisplayConnectionDefinitionError* NativeInstance
    {
      get { return (global::Aspect_DisplayConnectionDefinitionError*)_NativeInstance; }
    }

    /// <summary>
    /// The message is marshalled to an unmanaged ANSI buffer for the native raiser and released
    /// once that call ends, whether it returns or throws.
    /// </summary>
    public static void Raise (string theMessage)
    {
      sbyte* theMessage_ptr = (sbyte*)Marshal.StringToHGlobalAnsi (theMessage);
      try
      {
        Module1.pgj(theMessage_ptr);
      }
      finally
      {
        Marshal.FreeHGlobal ((IntPtr)theMessage_ptr);
      }
    }

    public static Aspect_DisplayConnectionDefinitionError CreateDowncasted (global::Aspect_DisplayConnectionDefinitionError* instance)
    {
      return new Aspect_DisplayConnectionDefinitionError(instance);
    }
  }
}
