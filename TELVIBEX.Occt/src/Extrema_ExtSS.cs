/*
 * Wraps a native extrema computation between two surfaces. Initialize loads surface S2 with its
 * parameter bounds and tolerance, Perform runs the computation against S1, and the query methods
 * read the result held by the same native object. Each method passes the wrapped pointer straight
 * to a Module1 routine and then calls GC.KeepAlive, so the wrapper, and any native object it owns,
 * cannot be finalized while that call is running.
 */
using TELVIBEX.Occt;
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
namespace TELVIBEX.Occt{
  public sealed class Extrema_ExtSS : NativeExtSSBase {
    /// <summary>
    /// Borrows the pointer: the ownership flag is false, so neither disposal nor finalization ever
    /// deletes the native object.
    /// </summary>
    public unsafe  Extrema_ExtSS(global::Extrema_ExtSS* nativeInstance) : base(nativeInstance, false) {}
    /// <summary>
    /// With deleteOnFinalize true the wrapper owns the object, and releasing the wrapper deletes
    /// the native side.
    /// </summary>
    public unsafe  Extrema_ExtSS(global::Extrema_ExtSS* nativeInstance, [MarshalAs(UnmanagedType.U1)]bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize) {}
    public unsafe global::Extrema_ExtSS* NativeInstance => _NativeInstance;
    /// <summary>
    ///Initializes the fields of the algorithm with the surface S2. </summary>
    public unsafe void Initialize(Adaptor3d_Surface S2, double Uinf2, double Usup2, double Vinf2, double Vsup2, double TolS1) {
      Module1.amjx(_NativeInstance, S2.NativeInstance, Uinf2, Usup2, Vinf2, Vsup2, TolS1);
      GC.KeepAlive(this);
    }

    /// <summary>
    ///Calculates the distance between the surface loaded by the function Initialize and the surface S1. </summary>
    public unsafe void Perform(Adaptor3d_Surface S1, double Uinf1, double Usup1, double Vinf1, double Vsup1, double TolS1) {
      Module1.amjw(_NativeInstance, S1.NativeInstance, Uinf1, Usup1, Vinf1, Vsup1, TolS1);
      GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDone() {
      bool ret = Module1.akwt(_NativeInstance);
      GC.KeepAlive(this);
      return ret;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsParallel() {
      bool ret = Module1.akws(_NativeInstance);
      GC.KeepAlive(this);
      return ret;
    }

    public unsafe int NbExt() {
      int ret = Module1.amjv(_NativeInstance);
      GC.KeepAlive(this);
      return ret;
    }

    public unsafe double SquareDistance(int N) {
      double ret = Module1.amju(_NativeInstance, N);
      GC.KeepAlive(this);
      return ret;
    }

    /// <summary>
    ///Returns point of Nth extremum value. </summary>
    public unsafe void Points(int N, Extrema_POnSurf P1, Extrema_POnSurf P2) {
      // P1 and P2 are caller-created wrappers whose native objects receive the two points of
      // extremum N.
      Module1.amjt(_NativeInstance, N, P1.NativeInstance, P2.NativeInstance);
      GC.KeepAlive(this);
    }
  }
}
