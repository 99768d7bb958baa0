using TELVIBEX.Occt;
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
namespace TELVIBEX.Occt{
  /// <summary>
  /// Wraps a native Extrema_ExtPS for point-surface extrema. Lifetime rules come from
  /// NativeExtPSBase.
  /// </summary>
  public sealed class Extrema_ExtPS : NativeExtPSBase {
    /// <summary>
    /// Non-owning form: deleteOnFinalize is false, so the native object stays alive after release.
    /// </summary>
    public unsafe  Extrema_ExtPS(global::Extrema_ExtPS* nativeInstance) : base(nativeInstance, false) {}
    public unsafe  Extrema_ExtPS(global::Extrema_ExtPS* nativeInstance, [MarshalAs(UnmanagedType.U1)]bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize) {}
    public unsafe global::Extrema_ExtPS* NativeInstance => _NativeInstance;
    /// <summary>
    ///Initializes the fields of the algorithm. </summary>
    public unsafe void Initialize(Adaptor3d_Surface S, double Uinf, double Usup, double Vinf, double Vsup, double TolU, double TolV) {
      // Each direction gets its own bounds and tolerance: Uinf to Usup with TolU, and Vinf to Vsup
      // with TolV.
      Module1.amkd(_NativeInstance, S.NativeInstance, Uinf, Usup, Vinf, Vsup, TolU, TolV);
      GC.KeepAlive(this);
    }

    /// <summary>
    ///Returns True if the computation was successfull, otherwise returns False. </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDone() {
      bool ret = Module1.akwf(_NativeInstance);
      GC.KeepAlive(this);
      return ret;
    }

    /// <summary>
    ///Returns the number of extremum distances. </summary>
    public unsafe int NbExt() {
      int ret = Module1.amkb(_NativeInstance);
      GC.KeepAlive(this);
      return ret;
    }

    /// <summary>
    ///Returns the Nth extremum square distance. </summary>
    public unsafe double SquareDistance(int N) {
      double ret = Module1.amka(_NativeInstance, N);
      GC.KeepAlive(this);
      return ret;
    }

    /// <summary>
    ///Set the Flag used in the decision to stop the extrema search. </summary>
    public unsafe void SetFlag(Extrema_ExtFlag F) {
      // The enum is converted by numeric value, so the managed and native members must keep the
      // same numbers.
      Module1.akwe(_NativeInstance, (global::Extrema_ExtFlag)F);
      GC.KeepAlive(this);
    }

    /// <summary>
    ///Set the kind of algorithm to use to search extrema ponctuel-surface. </summary>
    public unsafe void SetAlgo(Extrema_ExtAlgo A) {
      Module1.akwd(_NativeInstance, (global::Extrema_ExtAlgo)A);
      GC.KeepAlive(this);
    }
  }
}
