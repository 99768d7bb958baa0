namespace TELVIBEX.Occt;

/// <summary>
/// Provides methods to give access to Precision criteria
/// which are frequently used for comparisons in algorithms.
/// </summary>
public sealed class Precision : PrecisionHandleBase
{
  /// <summary>
  /// Creates a non-owning wrapper around an existing native object.<br />
  /// The object is found at the native address denoted by this pointer.<br />
  /// The .NET wrapper does not own the native object, so it will not
  /// delete the native object upon finalization.<br />
  /// The caller of this constructor is responsible for releasing the native object.<br />
  /// This constructor is used for returning null when the native function returns a null pointer.<br />
  /// You should not use this constructor directly, as the returned object is not managed by the .NET garbage collector.<br />
  /// </summary>
  internal unsafe Precision(global::Precision* nativeInstance)
  : base( nativeInstance, false )
 {
  // No code in constructor body.
 }

  /// <summary>
  /// Creates a wrapper around an existing native object.<br />
  /// The object is found at the native address denoted by this pointer.<br />
  /// If deleteOnFinalize is true, the .NET wrapper becomes an owner of the native object and deletes it upon finalization.<br />
  /// This constructor would be useful for adopting the native object whose lifetime is transferred.<br />
  /// You should not use this constructor directly at all, as the returned object is not managed by the .NET garbage collector.<br />
  /// </summary>
  internal unsafe Precision(global::Precision* nativeInstance, bool deleteOnFinalize)
  : base( nativeInstance, deleteOnFinalize )
 {
  // No code in constructor body.
 }

  /// <summary>
  /// Returns the address of native instance that this .NET wrapper denotes.
  /// This value may by IntPtr.Zero if and only if
  /// this .NET object was not successfully constructed.
  /// </summary>
  internal unsafe global::Precision* NativeInstance
  {
    get
    {
      return _NativeInstance;
    }
  } // end property NativeInstance

/// <summary>
  /// angular precision
  /// </summary>
  public static  double Angular()
  {
    return 1e-12;
  } // end method 'Angular'
  /// <summary>
  /// confusion
  /// </summary>
  public static  double Confusion()
  {
    return 1e-07;
  } // end method 'Confusion'
  /// <summary>
  /// squareconfusion (eariler squarecouf)
  /// </summary>
  public static  double SquareConfusion()
  {
    // Equals Confusion() squared as computed in double: 1e-07 * 1e-07 gives 9.999999999999998e-15,
    // not exactly 1e-14. Keep it equal to that product so squared comparisons agree with
    // Confusion.
    return 9.999999999999998e-15;
  } // end method 'SquareConfusion'
  /// <summary>
  /// intersection Parametric precision
  /// </summary>
  public static  double Intersection()
  {
    return 1e-09;
  } // end method 'Intersection'
  /// <summary>
  /// approximation
  /// </summary>
  public static  double Approximation()
  {
    return 1e-06;
  } // end method 'Approximation'
  /// <summary>
  /// parametric coordinate
  /// value: P * 0.01
  /// </summary>
  public static  double Parametric(
    double P)
  {
    // Applied to Confusion() this gives 1e-07 * 0.01 = 1e-09, the value PConfusion() returns.
    return P * 0.01;
  } // end method 'Parametric'
  /// <summary>
  /// parametric coordinate
  /// value: P / T
  /// where T is a characteristic
  /// size of the domain ( "uv" coordinates ) measured in meters
  /// More exact is to pass maximal derivative value
  /// ( when determine length of vector ( dU, dV ) )
  /// </summary>
  public static  double Parametric(
    double P,
    double T)
  {
    // T is not checked. T = 0 gives positive or negative infinity, or NaN when P is also 0, and no
    // exception is thrown.
    return P / T;
  } // end method 'Parametric'
  /// <summary>
  /// parametric coordinate
  /// default value: Confusion/100
  /// confusion = 1.0000000000-07
  /// gets PConfusion
  /// </summary>
  public static  double PConfusion()
  {
    // Confusion / 100: 1e-07 / 100 = 1e-09, the same as Parametric(Confusion()).
    return 1e-09;
  } // end method 'PConfusion'
  /// <summary>
  /// parametric coordinate
  /// value: Confusion / T
  /// Confusion = 1.000000000-07
  /// where T is a characteristic size of the domain ( "uv" coordinates ) measured in meters
  /// PConfusion with T parameter
  /// </summary>
  public static  double PConfusion(
    double T)
  {
    // Same as Parametric(Confusion(), T). T = 100 gives the default 1e-09, and T = 0 gives
    // infinity.
    return 1e-07 / T;
  } // end method 'PConfusion'
  /// <summary>
  /// parametric coordinate
  /// </summary>
  public static  double SquarePConfusion()
  {
    return Module1.ylr();
  } // end method 'SquarePConfusion'
  /// <summary>
  /// intersection Parametric precision
  /// gets PIntersection precition
  /// </summary>
  public static  double PIntersection()
  {
    // Intersection / 100: 1e-09 / 100 = 1e-11.
    return 1.0000000000000001e-11;
  } // end method 'PIntersection'
  /// <summary>
  /// intersection Parametric precision
  /// value: Intersection / T
  /// where T is a characteristic size of the domain ( "uv" coordinates ) measured in meters
  /// </summary>
  public static  double PIntersection(
    double T)
  {
    // T = 100 gives back PIntersection(): 1e-09 / 100 = 1e-11.
    return 1e-09 / T;
  } // end method 'PIntersection'
  /// <summary>
  /// Approximation / 100: 1e-06 / 100 = 1e-08. This is the same rule PConfusion and PIntersection
  /// follow.
  /// </summary>
  public static  double PApproximation()
  {
    return 1e-08;
  } // end method 'PApproximation'
  /// <summary>
  /// Approximation / T. T = 100 gives the default 1e-08, and T = 0 gives infinity.
  /// </summary>
  public static  double PApproximation(
    double T)
  {
    return 1e-06 / T;
  } // end method 'PApproximation'
  /// <summary>
  /// returns true if <R> seems to be near RealLast()
  /// </summary>
  [return: global::System.Runtime.InteropServices.MarshalAsAttribute( global::System.Runtime.InteropServices.UnmanagedType.U1 )]
  public static  bool IsInfinite(
    double R)
  {
    // The 1e+100 threshold is half of Infinite(), so Infinite() and -Infinite() both count as
    // infinite, as do the double infinities. NaN fails every comparison and returns false.
    return global::System.Math.Abs( R) >= 1e+100;
  } // end method 'IsInfinite'
  /// <summary>
  /// returns true if <R> seems to be near RealLast()
  /// </summary>
  [return: global::System.Runtime.InteropServices.MarshalAsAttribute( global::System.Runtime.InteropServices.UnmanagedType.U1 )]
  public static  bool IsPositiveInfinite(
    double R)
  {
    // Unlike IsInfinite, a negative value never qualifies here, however large its magnitude.
    return R >= 1e+100;
  } // end method 'IsPositiveInfinite'
  /// <summary>
  /// returns true if <R> seems to be near - RealLast()
  /// </summary>
  [return: global::System.Runtime.InteropServices.MarshalAsAttribute( global::System.Runtime.InteropServices.UnmanagedType.U1 )]
  public static  bool IsNegativeInfinite(
    double R)
  {
    return R <= -1e+100;
  } // end method 'IsNegativeInfinite'
  /// <summary>
  /// return default value for infinite values
  /// </summary>
  public static  double Infinite()
  {
    // This is twice the 1e+100 threshold used by the IsInfinite checks, so the value returned here
    // is always classified as infinite.
    return 2e+100;
  } // end method 'Infinite'
} // end class Precision
