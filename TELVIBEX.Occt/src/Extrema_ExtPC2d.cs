using TELVIBEX.Occt;
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
namespace TELVIBEX.Occt{
  /// <summary>
  /// Wraps a native Extrema_ExtPC2d for extrema between a point and a 2D curve. Lifetime rules come
  /// from NativeExtPC2dBase.
  /// </summary>
  public sealed class Extrema_ExtPC2d : NativeExtPC2dBase {
    /// <summary>
    /// Non-owning form: deleteOnFinalize is false, so the native object survives this wrapper's
    /// release.
    /// </summary>
    public unsafe  Extrema_ExtPC2d(global::Extrema_ExtPC2d* nativeInstance) : base(nativeInstance, false) {}
    public unsafe  Extrema_ExtPC2d(global::Extrema_ExtPC2d* nativeInstance, [MarshalAs(UnmanagedType.U1)]bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize) {}
    public unsafe global::Extrema_ExtPC2d* NativeInstance => _NativeInstance;
    /// <summary>
    ///Initializes the fields of the algorithm. </summary>
    public unsafe void Initialize(Adaptor2d_Curve2d C, double Uinf, double Usup) {
      // Uses a tolerance of 1e-10 when TolF is not given. The two overloads differ only in that.
      Module1.amlp(_NativeInstance, C.NativeInstance, Uinf, Usup, 1e-10);
      GC.KeepAlive(this);
    }

    /// <summary>
    ///Initializes the fields of the algorithm with the tolerance TolF. </summary>
    public unsafe void Initialize(Adaptor2d_Curve2d C, double Uinf, double Usup, double TolF) {
      Module1.amlp(_NativeInstance, C.NativeInstance, Uinf, Usup, TolF);
      GC.KeepAlive(this);
    }

    /// <summary>
    ///Returns true if the distances are found. </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDone() {
      // Passes _NativeInstance unchecked, and it becomes null once the wrapper is disposed.
      bool ret = Module1.amln(_NativeInstance);
      GC.KeepAlive(this);
      return ret;
    }

    /// <summary>
    ///Returns the value of the Nth extremum square distance. </summary>
    public unsafe double SquareDistance(int N) {
      double ret = Module1.amlm(_NativeInstance, N);
      GC.KeepAlive(this);
      return ret;
    }

    /// <summary>
    ///Returns the number of extremum distances. </summary>
    public unsafe int NbExt() {
      int ret = Module1.amll(_NativeInstance);
      GC.KeepAlive(this);
      return ret;
    }

    /// <summary>
    ///Returns true if the Nth extremum distance is a minimum. </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsMin(int N) {
      bool ret = Module1.amlk(_NativeInstance, N);
      GC.KeepAlive(this);
      return ret;
    }
  }
}
