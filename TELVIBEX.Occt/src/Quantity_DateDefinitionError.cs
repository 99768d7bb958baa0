/*
 * Wraps a native date-definition error as a Standard_DomainError, reusing the base class's
 * pointer, and offers Raise, which hands an ANSI copy of a message to Module1.zkv.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
  /// <summary>Raised with Date.</summary>
  public sealed partial class Quantity_DateDefinitionError : Standard_DomainError
  {
      /// <summary>
      /// The pointer is stored through the base, and NativeInstance casts it back unchanged.
      /// </summary>
      public unsafe Quantity_DateDefinitionError(global::Quantity_DateDefinitionError* nativeInstance) : base((global::Standard_DomainError*)nativeInstance)
      {
      }

    public unsafe global::Quantity_DateDefinitionError* NativeInstance
    {
      get => (global::Quantity_DateDefinitionError*) this._NativeInstance;
    }

    public static unsafe void Raise(string theMessage)
    {
      // The message is copied to ANSI memory, which is freed once the native call returns or throws.
      sbyte* ptr = (sbyte*) (void*) Marshal.StringToHGlobalAnsi(theMessage);
      try
      {
        Module1.zkv(ptr);
      }
      finally
      {
        Marshal.FreeHGlobal((IntPtr) (void*) ptr);
      }
    }

    /// <summary>
    /// Wraps the pointer without checking its type.
    /// </summary>
    public static unsafe Quantity_DateDefinitionError CreateDowncasted(global::Quantity_DateDefinitionError* instance)
    {
      return new Quantity_DateDefinitionError(instance);
    }
  }
}
