using TELVIBEX.Occt;
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
namespace TELVIBEX.Occt{
  /// <summary>
  /// Wraps a native Extrema_GenExtPS. Lifetime rules come from NativeGenExtPSBase.
  /// </summary>
  public sealed class Extrema_GenExtPS : NativeGenExtPSBase {
    /// <summary>
    /// Borrowing form: the native object is not deleted when this wrapper is released.
    /// </summary>
    public unsafe  Extrema_GenExtPS(global::Extrema_GenExtPS* nativeInstance) : base(nativeInstance, false) {}
    public unsafe  Extrema_GenExtPS(global::Extrema_GenExtPS* nativeInstance, [MarshalAs(UnmanagedType.U1)]bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize) {}
    public unsafe global::Extrema_GenExtPS* NativeInstance => _NativeInstance;
    /// <summary>
    ///Initializes the fields of the algorithm. </summary>
    public unsafe void Initialize(Adaptor3d_Surface S, int NbU, int NbV, double Umin, double Usup, double Vmin, double Vsup, double TolU, double TolV) {
      // Takes explicit parameter bounds Umin to Usup and Vmin to Vsup. The shorter overload passes
      // none.
      Module1.amla(_NativeInstance, S.NativeInstance, NbU, NbV, Umin, Usup, Vmin, Vsup, TolU, TolV);
      GC.KeepAlive(this);
    }

    /// <summary>
    ///Initializes the fields of the algorithm. </summary>
    public unsafe void Initialize(Adaptor3d_Surface S, int NbU, int NbV, double TolU, double TolV) {
      Module1.amla(_NativeInstance, S.NativeInstance, NbU, NbV, TolU, TolV);
      GC.KeepAlive(this);
    }

    /// <summary>
    ///Set the Flag used in the decision to stop the extrema search. </summary>
    public unsafe void SetFlag(Extrema_ExtFlag F) {
      // The enum is converted by numeric value, so Extrema_ExtFlag and its native counterpart must
      // keep matching member numbers.
      Module1.amky(_NativeInstance, (global::Extrema_ExtFlag)F);
      GC.KeepAlive(this);
    }

    /// <summary>
    ///Set the kind of algorithm to use to search extrema ponctuel-surface. </summary>
    public unsafe void SetAlgo(Extrema_ExtAlgo A) {
      // Uses the same numeric conversion as SetFlag, here for Extrema_ExtAlgo.
      Module1.amkx(_NativeInstance, (global::Extrema_ExtAlgo)A);
      GC.KeepAlive(this);
    }

    /// <summary>
    ///Returns True if the computation was successfull, otherwise returns False. </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDone() {
      bool ret = Module1.amkw(_NativeInstance);
      GC.KeepAlive(this);
      return ret;
    }

    /// <summary>
    ///Returns the number of extremum distances. </summary>
    public unsafe int NbExt() {
      int ret = Module1.amkv(_NativeInstance);
      GC.KeepAlive(this);
      return ret;
    }

    /// <summary>
    ///Returns the Nth extremum square distance. </summary>
    public unsafe double SquareDistance(int N) {
      double ret = Module1.amku(_NativeInstance, N);
      GC.KeepAlive(this);
      return ret;
    }
  }
}
