using TELVIBEX.Occt;
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
namespace TELVIBEX.Occt{
  /// <summary>
  /// Derives from Standard_Transient, which holds the pointer. This class adds no deletion logic of
  /// its own.
  /// </summary>
  public sealed class Extrema_ExtPRevS : Standard_Transient {
    public unsafe  Extrema_ExtPRevS(global::Extrema_ExtPRevS* nativeInstance) : base((global::Standard_Transient*)nativeInstance) {}
    /// <summary>
    /// The cast back holds because the constructor only stores an Extrema_ExtPRevS pointer.
    /// </summary>
    public unsafe global::Extrema_ExtPRevS* NativeInstance => (global::Extrema_ExtPRevS*)_NativeInstance;
    /// <summary>
    ///Returns True if the computation was successfull, otherwise returns False. </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDone() {
      bool ret = Module1.amki((global::Extrema_ExtPRevS*)_NativeInstance);
      GC.KeepAlive(this);
      return ret;
    }

    /// <summary>
    ///Returns the number of extremum distances. </summary>
    public unsafe int NbExt() {
      int ret = Module1.amkh((global::Extrema_ExtPRevS*)_NativeInstance);
      GC.KeepAlive(this);
      return ret;
    }

    /// <summary>
    ///Returns the Nth extremum square distance. </summary>
    public unsafe double SquareDistance(int N) {
      double ret = Module1.amkg((global::Extrema_ExtPRevS*)_NativeInstance, N);
      GC.KeepAlive(this);
      return ret;
    }

    /// <summary>
    /// Wraps the pointer as given, without checking its type.
    /// </summary>
    public static unsafe Extrema_ExtPRevS CreateDowncasted(global::Extrema_ExtPRevS* instance) {
      return new Extrema_ExtPRevS(instance);
    }
  }
}
