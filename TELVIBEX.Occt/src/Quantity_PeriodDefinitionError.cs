/*
 * Wraps a native period-definition error as a Standard_DomainError, sharing the base's pointer,
 * and offers Raise, which passes an ANSI copy of a message to Module1.zjs.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
  public sealed partial class Quantity_PeriodDefinitionError : Standard_DomainError
  {
      public unsafe Quantity_PeriodDefinitionError(global::Quantity_PeriodDefinitionError* nativeInstance) : base((global::Standard_DomainError*)nativeInstance)
      {
      }

    /// <summary>
    /// Casts the base's stored pointer back to the native error type; no offset is applied.
    /// </summary>
    public unsafe global::Quantity_PeriodDefinitionError* NativeInstance
    {
      get => (global::Quantity_PeriodDefinitionError*) this._NativeInstance;
    }

    public static unsafe void Raise(string theMessage)
    {
      // The message is copied to ANSI memory, released once the native call returns or throws.
      sbyte* ptr = (sbyte*) (void*) Marshal.StringToHGlobalAnsi(theMessage);
      try
      {
        Module1.zjs(ptr);
      }
      finally
      {
        Marshal.FreeHGlobal((IntPtr) (void*) ptr);
      }
    }

    /// <summary>
    /// Wraps the pointer as given, without a type check.
    /// </summary>
    public static unsafe Quantity_PeriodDefinitionError CreateDowncasted(global::Quantity_PeriodDefinitionError* instance)
    {
      return new Quantity_PeriodDefinitionError(instance);
    }
  }
}
