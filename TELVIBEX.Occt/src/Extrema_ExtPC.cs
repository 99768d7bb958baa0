using TELVIBEX.Occt;
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
namespace TELVIBEX.Occt{
  /// <summary>
  /// Wraps a native Extrema_ExtPC for point-curve extrema. Its lifetime rules come from
  /// NativeExtPCBase2.
  /// </summary>
  public sealed partial class Extrema_ExtPC : NativeExtPCBase2 {
    /// <summary>
    /// Borrowing form: deleteOnFinalize is false, so releasing this wrapper leaves the native
    /// object alive.
    /// </summary>
    internal unsafe  Extrema_ExtPC(global::Extrema_ExtPC* nativeInstance) : base(nativeInstance, false) {}
    internal unsafe  Extrema_ExtPC(global::Extrema_ExtPC* nativeInstance, [MarshalAs(UnmanagedType.U1)]bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize) {}
    internal unsafe global::Extrema_ExtPC* NativeInstance => _NativeInstance;
    /// <summary>
    ///Initializes the fields of the algorithm. </summary>
    public unsafe void Initialize(Adaptor3d_Curve C, double Uinf, double Usup) {
      // When TolF is omitted, a tolerance of 1e-10 is used; otherwise this matches the
      // four-argument overload.
      Module1.amlr(_NativeInstance, C.NativeInstance, Uinf, Usup, 1e-10);
      GC.KeepAlive(this);
    }

    /// <summary>
    ///Initializes the fields of the algorithm with the tolerance TolF. </summary>
    public unsafe void Initialize(Adaptor3d_Curve C, double Uinf, double Usup, double TolF) {
      Module1.amlr(_NativeInstance, C.NativeInstance, Uinf, Usup, TolF);
      GC.KeepAlive(this);
    }

    /// <summary>
    ///Returns true if the distances are found. </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDone() {
      // Like every call here, this passes _NativeInstance as it stands, and that is null after
      // Dispose.
      bool ret = Module1.akwp(_NativeInstance);
      GC.KeepAlive(this);
      return ret;
    }

    /// <summary>
    ///Returns the value of the Nth extremum square distance. </summary>
    public unsafe double SquareDistance(int N) {
      double ret = Module1.akwm(_NativeInstance, N);
      GC.KeepAlive(this);
      return ret;
    }

    /// <summary>
    ///Returns the number of extremum distances. </summary>
    public unsafe int NbExt() {
      int ret = Module1.akwo(_NativeInstance);
      GC.KeepAlive(this);
      return ret;
    }

    /// <summary>
    ///Returns true if the Nth extremum distance is a minimum. </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsMin(int N) {
      bool ret = Module1.akwn(_NativeInstance, N);
      GC.KeepAlive(this);
      return ret;
    }
  }
}
