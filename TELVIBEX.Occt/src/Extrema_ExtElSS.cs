using TELVIBEX.Occt;
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
namespace TELVIBEX.Occt{
  /// <summary>
  /// Wraps a native Extrema_ExtElSS. Each Perform overload runs the search for one pair of
  /// quadrics, and the query methods read the result of that run.
  /// </summary>
  public sealed class Extrema_ExtElSS : NativeElSsObject {
    /// <summary>
    /// Equivalent to the two-argument constructor with deleteOnFinalize set to false.
    /// </summary>
    public unsafe  Extrema_ExtElSS(global::Extrema_ExtElSS* nativeInstance) : base(nativeInstance, false) {}
    public unsafe  Extrema_ExtElSS(global::Extrema_ExtElSS* nativeInstance, [MarshalAs(UnmanagedType.U1)]bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize) {}
    public unsafe global::Extrema_ExtElSS* NativeInstance => _NativeInstance;
    /// <summary>
    ///Calculates the distance between two quadrics. </summary>
    public unsafe void Perform(gp_Sphere S1, gp_Torus S2) {
      Module1.amlx(_NativeInstance, S1.NativeInstance, S2.NativeInstance);
      // Keeps this wrapper reachable until the native call returns. Without it the collector could
      // reclaim the wrapper while only its raw pointer is still in use.
      GC.KeepAlive(this);
    }

    /// <summary>
    ///Calculates the distance between two quadrics. </summary>
    public unsafe void Perform(gp_Sphere S1, gp_Cone S2) {
      Module1.amlx(_NativeInstance, S1.NativeInstance, S2.NativeInstance);
      GC.KeepAlive(this);
    }

    /// <summary>
    ///Calculates the distance between two quadrics. </summary>
    public unsafe void Perform(gp_Sphere S1, gp_Cylinder S2) {
      Module1.amlx(_NativeInstance, S1.NativeInstance, S2.NativeInstance);
      GC.KeepAlive(this);
    }

    /// <summary>
    ///Calculates the distance between two quadrics. </summary>
    public unsafe void Perform(gp_Sphere S1, gp_Sphere S2) {
      Module1.amlx(_NativeInstance, S1.NativeInstance, S2.NativeInstance);
      GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDone() {
      bool ret = Module1.amlw(_NativeInstance);
      GC.KeepAlive(this);
      return ret;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsParallel() {
      bool ret = Module1.amlv(_NativeInstance);
      GC.KeepAlive(this);
      return ret;
    }

    public unsafe int NbExt() {
      int ret = Module1.amlu(_NativeInstance);
      GC.KeepAlive(this);
      return ret;
    }

    /// <summary>
    ///Returns the value of the first extremum square distance. </summary>
    public unsafe double SquareDistance() {
      // Passing 1 selects the first extremum, so indices start at 1. With NbExt() equal to 3, N
      // can be 1, 2 or 3.
      double ret = Module1.amlt(_NativeInstance, 1);
      GC.KeepAlive(this);
      return ret;
    }

    /// <summary>
    ///Returns the value of the Nth extremum square distance. </summary>
    public unsafe double SquareDistance(int N) {
      double ret = Module1.amlt(_NativeInstance, N);
      GC.KeepAlive(this);
      return ret;
    }

    /// <summary>
    ///Returns points of the Nth extremum square distance. </summary>
    public unsafe void Points(int N, Extrema_POnSurf P1, Extrema_POnSurf P2) {
      // Nothing is returned. The points come back through P1 and P2, whose native objects are
      // handed to the call.
      Module1.amls(_NativeInstance, N, P1.NativeInstance, P2.NativeInstance);
      GC.KeepAlive(this);
    }
  }
}
