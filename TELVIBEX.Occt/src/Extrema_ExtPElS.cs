using TELVIBEX.Occt;
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
namespace TELVIBEX.Occt{
  /// <summary>
  /// Wraps a native Extrema_ExtPElS and offers only result queries. Lifetime rules come from
  /// NativeExtPElSBase.
  /// </summary>
  public sealed class Extrema_ExtPElS : NativeExtPElSBase {
    /// <summary>
    /// Borrowing form: deleteOnFinalize is false, so the native object outlives this wrapper's
    /// release.
    /// </summary>
    public unsafe  Extrema_ExtPElS(global::Extrema_ExtPElS* nativeInstance) : base(nativeInstance, false) {}
    public unsafe  Extrema_ExtPElS(global::Extrema_ExtPElS* nativeInstance, [MarshalAs(UnmanagedType.U1)]bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize) {}
    public unsafe global::Extrema_ExtPElS* NativeInstance => _NativeInstance;
    /// <summary>
    ///Returns True if the computation was successfull, otherwise returns False. </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDone() {
      bool ret = Module1.amlf(_NativeInstance);
      // Keeps the wrapper reachable until the native call has returned.
      GC.KeepAlive(this);
      return ret;
    }

    /// <summary>
    ///Returns the number of extremum distances. </summary>
    public unsafe int NbExt() {
      int ret = Module1.amle(_NativeInstance);
      GC.KeepAlive(this);
      return ret;
    }

    /// <summary>
    ///Returns the Nth extremum square distance. </summary>
    public unsafe double SquareDistance(int N) {
      double ret = Module1.amld(_NativeInstance, N);
      GC.KeepAlive(this);
      return ret;
    }
  }
}
