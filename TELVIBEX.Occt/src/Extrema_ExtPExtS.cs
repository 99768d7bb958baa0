using TELVIBEX.Occt;
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
namespace TELVIBEX.Occt{
  /// <summary>
  /// Derives from Standard_Transient, which holds the pointer. This class adds no deletion logic of
  /// its own.
  /// </summary>
  public sealed class Extrema_ExtPExtS : Standard_Transient {
    public unsafe  Extrema_ExtPExtS(global::Extrema_ExtPExtS* nativeInstance) : base((global::Standard_Transient*)nativeInstance) {}
    /// <summary>
    /// The cast back is valid because the constructor only ever stores an Extrema_ExtPExtS pointer.
    /// </summary>
    public unsafe global::Extrema_ExtPExtS* NativeInstance => (global::Extrema_ExtPExtS*)_NativeInstance;
    /// <summary>
    ///Returns True if the computation was successfull, otherwise returns False. </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDone() {
      bool ret = Module1.amkp((global::Extrema_ExtPExtS*)_NativeInstance);
      GC.KeepAlive(this);
      return ret;
    }

    /// <summary>
    ///Returns the number of extremum distances. </summary>
    public unsafe int NbExt() {
      int ret = Module1.amko((global::Extrema_ExtPExtS*)_NativeInstance);
      GC.KeepAlive(this);
      return ret;
    }

    /// <summary>
    ///Returns the Nth extremum square distance. </summary>
    public unsafe double SquareDistance(int N) {
      double ret = Module1.amkn((global::Extrema_ExtPExtS*)_NativeInstance, N);
      GC.KeepAlive(this);
      return ret;
    }

    /// <summary>
    /// Wraps the pointer as given; no type check is made.
    /// </summary>
    public static unsafe Extrema_ExtPExtS CreateDowncasted(global::Extrema_ExtPExtS* instance) {
      return new Extrema_ExtPExtS(instance);
    }
  }
}
