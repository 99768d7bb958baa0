/*
 * Wraps native geometry objects in managed classes that hold a raw pointer, forward calls to
 * Module1 functions and use an ownership flag to decide whether the native object is released.
 * Each abstract base (NativeHandleBase6, NativeClass2dBase, ElCLibBase, ElSLibBase, GceRootBase,
 * GceMakeMirrorBase) repeats one lifecycle. A constructor stores the pointer and the flag. Dispose
 * or the finalizer then calls ReleaseNativeInstance, which hands an owned pointer to
 * DeleteInstance once and nulls it so later calls do nothing. The sealed wrappers add instance
 * methods that call Module1 and then GC.KeepAlive, or they only expose the pointer, sometimes cast
 * to a derived native type. The enumerator classes walk an indexed list from a lower to an upper
 * bound, inclusive, and read each item through the list's Value method.
 */
namespace TELVIBEX.Occt
{
    /// <summary>
    /// Exposes counts, degrees and a done flag of a native grid-to-poles object. Each query passes
    /// the stored pointer to one Module1 function and returns its value unchanged. Storing and
    /// releasing the pointer are left to GridPolynomialBase.
    /// </summary>
    public sealed class Convert_GridPolynomialToPoles : GridPolynomialBase
    {
        /// <summary>
        /// Wraps storage the caller owns. Unsafe.AsPointer takes the address without pinning, and
        /// the false flag means disposing this wrapper never releases it. The referenced storage
        /// must therefore stay in place and alive for as long as the wrapper is used.
        /// </summary>
        public unsafe Convert_GridPolynomialToPoles(ref global::Convert_GridPolynomialToPoles nativeInstance) : base((global::Convert_GridPolynomialToPoles*)System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), false)
        {
        }
        
        /// <summary>
        /// Takes ownership: the true flag makes the base release the native object on Dispose or
        /// finalization, so the caller must not release the same pointer elsewhere.
        /// </summary>
        public unsafe Convert_GridPolynomialToPoles(global::Convert_GridPolynomialToPoles* nativeInstance) : base(nativeInstance, true)
        {
        }
        
        /// <summary>
        /// Hands out the raw pointer without transferring ownership; it must not be used after this
        /// wrapper has released its native object.
        /// </summary>
        public unsafe global::Convert_GridPolynomialToPoles* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }
        
        /// <summary>
        /// GC.KeepAlive after the native call keeps the wrapper reachable, so its finalizer cannot
        /// run and release the native object before alzw returns. Every instance query below
        /// repeats this call-then-KeepAlive pattern.
        /// </summary>
        public unsafe int NbUPoles()
        {
            int ret = Module1.alzw(_NativeInstance);
            System.GC.KeepAlive(this);
            return ret;
        }
        
        public unsafe int NbVPoles()
        {
            int ret = Module1.alzv(_NativeInstance);
            System.GC.KeepAlive(this);
            return ret;
        }
        
        public unsafe int UDegree()
        {
            int ret = Module1.alzt(_NativeInstance);
            System.GC.KeepAlive(this);
            return ret;
        }
        
        public unsafe int VDegree()
        {
            int ret = Module1.alzs(_NativeInstance);
            System.GC.KeepAlive(this);
            return ret;
        }
        
        /// <summary>
        /// Knot counts come back from Module1 as they are; no range or done check is made on the
        /// managed side.
        /// </summary>
        public unsafe int NbUKnots()
        {
            int ret = Module1.alzr(_NativeInstance);
            System.GC.KeepAlive(this);
            return ret;
        }
        
        public unsafe int NbVKnots()
        {
            int ret = Module1.alzq(_NativeInstance);
            System.GC.KeepAlive(this);
            return ret;
        }
        
        /// <summary>
        /// Returns the bool from Module1.alzl directly. None of the count and degree queries above
        /// consult it, so a caller who needs a finished conversion has to test it separately.
        /// </summary>
        public unsafe bool IsDone()
        {
            bool ret = Module1.alzl(_NativeInstance);
            System.GC.KeepAlive(this);
            return ret;
        }
    }
    /// <summary>
    /// Adds only a typed view of the pointer inherited from Convert_ConicToBSplineCurve. The cast
    /// checks nothing, so the result is meaningful only when the wrapper was built over a native
    /// hyperbola converter.
    /// </summary>
    public sealed class Convert_HyperbolaToBSplineCurve : Convert_ConicToBSplineCurve
    {
        public unsafe global::Convert_HyperbolaToBSplineCurve* NativeInstance
        {
            get
            {
                return (global::Convert_HyperbolaToBSplineCurve*)_NativeInstance;
            }
        }
    }
    /// <summary>
    /// Same unchecked typed view as the hyperbola wrapper, for the parabola native type.
    /// </summary>
    public sealed class Convert_ParabolaToBSplineCurve : Convert_ConicToBSplineCurve
    {
        public unsafe global::Convert_ParabolaToBSplineCurve* NativeInstance
        {
            get
            {
                return (global::Convert_ParabolaToBSplineCurve*)_NativeInstance;
            }
        }
    }
    /// <summary>
    /// Reinterprets the pointer inherited from Convert_ElementarySurfaceToBSplineSurface as the
    /// sphere native type, again without any check.
    /// </summary>
    public sealed class Convert_SphereToBSplineSurface : Convert_ElementarySurfaceToBSplineSurface
    {
        public unsafe global::Convert_SphereToBSplineSurface* NativeInstance
        {
            get
            {
                return (global::Convert_SphereToBSplineSurface*)_NativeInstance;
            }
        }
    }
    /// <summary>
    /// Same unchecked reinterpretation for the torus native type.
    /// </summary>
    public sealed class Convert_TorusToBSplineSurface : Convert_ElementarySurfaceToBSplineSurface
    {
        public unsafe global::Convert_TorusToBSplineSurface* NativeInstance
        {
            get
            {
                return (global::Convert_TorusToBSplineSurface*)_NativeInstance;
            }
        }
    }
    /// <summary>
    /// Forward-only enumerator over an indexed list whose bounds are fixed at construction; it
    /// visits lower through upper inclusive. Example: lower 1 and upper 3 start the index at 0, and
    /// MoveNext yields 1, 2, 3 and then false. With upper below lower, such as 1 and 0, the first
    /// MoveNext already returns false.
    /// </summary>
    public class HArray1OfPnt2dEnumerator : System.Collections.Generic.IEnumerator<TColgp_HArray1OfPnt2d>
    {
        /// <summary>
        /// Source list; each item is fetched from it when Current is read, not copied ahead.
        /// </summary>
        private global::TELVIBEX.Occt.ITColgpHArray1OfPnt2dList _Enumerable;
        
        /// <summary>
        /// Index of the current item. It starts one below the lower bound so that the first
        /// MoveNext lands exactly on lower.
        /// </summary>
        private int _CurrentIndex;
        
        /// <summary>
        /// Inclusive last index to visit.
        /// </summary>
        private int _UpperIndex;
        
        /// <summary>
        /// Only this assembly can create it. The list reference is stored without a null check, and
        /// lower is not checked against upper.
        /// </summary>
        internal HArray1OfPnt2dEnumerator(global::TELVIBEX.Occt.ITColgpHArray1OfPnt2dList enumerable, int lower, int upper)
        {
            _Enumerable = enumerable;
            _CurrentIndex = lower - 1;
            _UpperIndex = upper;
        }
        
        /// <summary>
        /// Advances only while the index is below the upper bound. Once it reaches upper the index
        /// stays there and every later call returns false.
        /// </summary>
        public virtual bool MoveNext()
        {
            int @value = _CurrentIndex;
            if ((@value < _UpperIndex))
            {
                _CurrentIndex = (@value + 1);
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Restarting is not supported; a fresh enumerator is needed to walk the list again.
        /// </summary>
        public virtual void Reset()
        {
            throw new System.NotSupportedException();
        }
        
        /// <summary>
        /// Reads the item at the current index on every access. Before the first MoveNext that
        /// index is lower minus one, which lies outside the range MoveNext visits. KeepAlive holds
        /// the enumerator reachable until Value returns.
        /// </summary>
        public virtual TColgp_HArray1OfPnt2d Current
        {
            get
            {
                TColgp_HArray1OfPnt2d ret = _Enumerable.Value(_CurrentIndex);
                System.GC.KeepAlive(this);
                return ret;
            }
        }
        
        /// <summary>
        /// Same lookup as the typed Current, returned as object for the non-generic interface.
        /// </summary>
        object System.Collections.IEnumerator.Current
        {
            get
            {
                TColgp_HArray1OfPnt2d ret = _Enumerable.Value(_CurrentIndex);
                System.GC.KeepAlive(this);
                return ret;
            }
        }
        
        /// <summary>
        /// The enumerator holds no resources of its own; this override point is left empty for
        /// subclasses.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }
        
        /// <summary>
        /// Disposing neither moves the index nor detaches the list, so reading Current afterwards
        /// still goes to the list.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }
    }
    /// <summary>
    /// Same inclusive walk as HArray1OfPnt2dEnumerator, over TColgp_HArray1OfPnt items; unlike that
    /// class, its constructor is public.
    /// </summary>
    public class HArray1OfPntEnumerator : System.Collections.Generic.IEnumerator<TColgp_HArray1OfPnt>
    {
        private global::TELVIBEX.Occt.ITColgpHArray1OfPntList _Enumerable;
        
        private int _CurrentIndex;
        
        private int _UpperIndex;
        
        public HArray1OfPntEnumerator(global::TELVIBEX.Occt.ITColgpHArray1OfPntList enumerable, int lower, int upper)
        {
            _Enumerable = enumerable;
            _CurrentIndex = lower - 1;
            _UpperIndex = upper;
        }
        
        /// <summary>
        /// For lower 0 and upper 0, the index starts at -1, the first call moves it to 0 and
        /// returns true, and the second returns false.
        /// </summary>
        public virtual bool MoveNext()
        {
            int @value = _CurrentIndex;
            if ((@value < _UpperIndex))
            {
                _CurrentIndex = (@value + 1);
                return true;
            }
            return false;
        }
        
        public virtual void Reset()
        {
            throw new System.NotSupportedException();
        }
        
        /// <summary>
        /// Fetches through the list's Value at the current index each time, so two reads without
        /// MoveNext ask the list twice for the same index.
        /// </summary>
        public virtual TColgp_HArray1OfPnt Current
        {
            get
            {
                TColgp_HArray1OfPnt ret = _Enumerable.Value(_CurrentIndex);
                System.GC.KeepAlive(this);
                return ret;
            }
        }
        
        object System.Collections.IEnumerator.Current
        {
            get
            {
                TColgp_HArray1OfPnt ret = _Enumerable.Value(_CurrentIndex);
                System.GC.KeepAlive(this);
                return ret;
            }
        }
        
        protected virtual void Dispose(bool disposing)
        {
        }
        
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }
    }
    /// <summary>
    /// Lifecycle base for a wrapper over a native CSLib pointer. The pointer and ownership flag are
    /// set at construction, and Dispose or the finalizer releases an owned pointer at most once.
    /// </summary>
    public abstract class NativeHandleBase6 : System.IDisposable
    {
        /// <summary>
        /// Raw native pointer. Null means there is no object, either because none was ever set or
        /// because it has already been released.
        /// </summary>
        protected unsafe global::CSLib* _NativeInstance;
        
        /// <summary>
        /// True when this wrapper owns the native object and must release it; false for wrappers
        /// made over caller-owned storage.
        /// </summary>
        protected bool _DeleteOnFinalize;
        
        /// <summary>
        /// Passes the pointer to Module1.aiop and nulls the field, so a repeated call does nothing.
        /// The method is virtual so a subclass can release the pointer differently.
        /// </summary>
        protected virtual unsafe void DeleteInstance()
        {
            global::CSLib* instance = _NativeInstance;
            if ((instance != null))
            {
                Module1.aiop(instance);
                _NativeInstance = null;
            }
        }
        
        /// <summary>
        /// Defaults are written first and then overwritten by the arguments, so the final state is
        /// exactly the pointer and flag passed in.
        /// </summary>
        public unsafe NativeHandleBase6(global::CSLib* instance, bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            this._NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }
        
        /// <summary>
        /// Leaves the pointer null, so IsDisposed reports true and release does nothing until a
        /// subclass assigns a pointer. The init argument itself is never read.
        /// </summary>
        public unsafe NativeHandleBase6(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
        
        /// <summary>
        /// Deletes only when the wrapper owns the object, but nulls the pointer either way. A
        /// non-owning wrapper simply forgets its pointer, and a second call finds null and returns
        /// at once.
        /// </summary>
        private unsafe void ReleaseNativeInstance()
        {
            if (((this != null) 
                        && (this._NativeInstance != null)))
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                this._NativeInstance = null;
            }
        }
        
        /// <summary>
        /// True once the pointer is null. This holds after release and also for a wrapper built
        /// through the InitMode constructor.
        /// </summary>
        public unsafe bool IsDisposed()
        {
            return ((((this != null) 
                        && (this._NativeInstance != null)) 
                        == false));
        }
        
        /// <summary>
        /// Two wrappers are equal when obj is an instance of this object's runtime type, subtypes
        /// included, and holds the same pointer. Two wrappers over one native object therefore
        /// compare equal, while null or an unrelated type gives false.
        /// </summary>
        public override unsafe bool Equals(object obj)
        {
            if (this.GetType().IsInstanceOfType(obj))
            {
                System.GC.KeepAlive(this);
                return ((_NativeInstance == ((NativeHandleBase6)obj)._NativeInstance) 
                            == true);
            }
            return false;
        }
        
        /// <summary>
        /// The hash is the pointer value cast to int, which keeps it consistent with Equals: equal
        /// pointers give equal hashes, though distinct pointers may share one.
        /// </summary>
        public override unsafe int GetHashCode()
        {
            return ((int)(_NativeInstance));
        }
        
        /// <summary>
        /// The explicit and finalizer paths release in the same way; the disposing flag is not
        /// consulted.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            ReleaseNativeInstance();
        }
        
        /// <summary>
        /// SuppressFinalize after the release stops the finalizer from running the release a second
        /// time.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Runs only for wrappers that were never disposed, so an owned native object is still
        /// released when the wrapper is collected.
        /// </summary>
        ~NativeHandleBase6()
        {
            Dispose(false);
        }
        
        /// <summary>
        /// Marker type whose only job is to select the constructor that creates an empty wrapper.
        /// </summary>
        public enum InitMode
        {
            
            Uninitialized = 0,
        }
    }
    /// <summary>
    /// Concrete CSLib wrapper with the usual pair of constructors. Built from a reference it does
    /// not own the object and never releases it; built from a pointer it owns the object and
    /// releases it on disposal.
    /// </summary>
    public sealed class CSLib : NativeHandleBase6
    {
        public unsafe CSLib(ref global::CSLib nativeInstance) : base((global::CSLib*)System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), false)
        {
        }
        
        public unsafe CSLib(global::CSLib* nativeInstance) : base(nativeInstance, true)
        {
        }
        
        public unsafe global::CSLib* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }
    }
    /// <summary>
    /// Same lifecycle as NativeHandleBase6 over a CSLib_Class2d pointer, except that release goes
    /// through Module1.snl with a second argument of 1 instead of Module1.aiop.
    /// </summary>
    public abstract class NativeClass2dBase : System.IDisposable
    {
        protected unsafe global::CSLib_Class2d* _NativeInstance;
        
        protected bool _DeleteOnFinalize;
        
        protected virtual unsafe void DeleteInstance()
        {
            global::CSLib_Class2d* instance = _NativeInstance;
            if ((instance != null))
            {
                Module1.snl(instance, 1);
                _NativeInstance = null;
            }
        }
        
        public unsafe NativeClass2dBase(global::CSLib_Class2d* instance, bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            this._NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }
        
        public unsafe NativeClass2dBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
        
        /// <summary>
        /// Same once-only rule as the other bases: after the first call the pointer is null and the
        /// body is skipped.
        /// </summary>
        private unsafe void ReleaseNativeInstance()
        {
            if (((this != null) 
                        && (this._NativeInstance != null)))
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                this._NativeInstance = null;
            }
        }
        
        public unsafe bool IsDisposed()
        {
            return ((((this != null) 
                        && (this._NativeInstance != null)) 
                        == false));
        }
        
        /// <summary>
        /// Compares pointers only; the state of the native objects plays no part.
        /// </summary>
        public override unsafe bool Equals(object obj)
        {
            if (this.GetType().IsInstanceOfType(obj))
            {
                System.GC.KeepAlive(this);
                return ((_NativeInstance == ((NativeClass2dBase)obj)._NativeInstance) 
                            == true);
            }
            return false;
        }
        
        public override unsafe int GetHashCode()
        {
            return ((int)(_NativeInstance));
        }
        
        protected virtual void Dispose(bool disposing)
        {
            ReleaseNativeInstance();
        }
        
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }

        ~NativeClass2dBase()
        {
            Dispose(false);
        }
        
        public enum InitMode
        {
            
            Uninitialized = 0,
        }
    }
    /// <summary>
    /// Adds two point queries. Each passes the pointer and the coordinates X and Y to a Module1
    /// function and returns its integer result unchanged.
    /// </summary>
    public sealed class CSLib_Class2d : NativeClass2dBase
    {
        public unsafe CSLib_Class2d(ref global::CSLib_Class2d nativeInstance) : base((global::CSLib_Class2d*)System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), false)
        {
        }
        
        public unsafe CSLib_Class2d(global::CSLib_Class2d* nativeInstance) : base(nativeInstance, true)
        {
        }
        
        public unsafe global::CSLib_Class2d* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }
        
        /// <summary>
        /// The int from ambz is passed through without interpretation. KeepAlive prevents
        /// finalization from releasing the native object while the call runs.
        /// </summary>
        public unsafe int InternalSiDans(double X, double Y)
        {
            int ret = Module1.ambz(_NativeInstance, X, Y);
            System.GC.KeepAlive(this);
            return ret;
        }
        
        /// <summary>
        /// Same pass-through as InternalSiDans, using amby; the two differ only in which Module1
        /// function they call.
        /// </summary>
        public unsafe int InternalSiDansOuOn(double X, double Y)
        {
            int ret = Module1.amby(_NativeInstance, X, Y);
            System.GC.KeepAlive(this);
            return ret;
        }
    }
    /// <summary>
    /// Same lifecycle as NativeHandleBase6 over an ElCLib pointer. The pointer field is private
    /// protected and the pointer constructor is internal, so only derived classes in this assembly
    /// can read the pointer or wrap one.
    /// </summary>
    public abstract class ElCLibBase : System.IDisposable
    {
        private protected unsafe global::ElCLib* _NativeInstance;
        
        protected bool _DeleteOnFinalize;
        
        protected virtual unsafe void DeleteInstance()
        {
            global::ElCLib* instance = _NativeInstance;
            if ((instance != null))
            {
                Module1.aiop(instance);
                _NativeInstance = null;
            }
        }
        
        internal unsafe ElCLibBase(global::ElCLib* instance, bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            this._NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }
        
        public unsafe ElCLibBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
        
        private unsafe void ReleaseNativeInstance()
        {
            if (((this != null) 
                        && (this._NativeInstance != null)))
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                this._NativeInstance = null;
            }
        }
        
        public unsafe bool IsDisposed()
        {
            return ((((this != null) 
                        && (this._NativeInstance != null)) 
                        == false));
        }
        
        public override unsafe bool Equals(object obj)
        {
            if (this.GetType().IsInstanceOfType(obj))
            {
                System.GC.KeepAlive(this);
                return ((_NativeInstance == ((ElCLibBase)obj)._NativeInstance) 
                            == true);
            }
            return false;
        }
        
        public override unsafe int GetHashCode()
        {
            return ((int)(_NativeInstance));
        }
        
        protected virtual void Dispose(bool disposing)
        {
            ReleaseNativeInstance();
        }
        
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }

        ~ElCLibBase()
        {
            Dispose(false);
        }
        
        public enum InitMode
        {
            
            Uninitialized = 0,
        }
    }
    public sealed partial class ElCLib : ElCLibBase
    {
        /// <summary>
        /// Internal constructor over caller-owned storage; this wrapper never releases it.
        /// </summary>
        internal unsafe ElCLib(ref global::ElCLib nativeInstance) : base((global::ElCLib*)System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), false)
        {
        }
        
        /// <summary>
        /// Internal and owning: the native object passed in is released when this wrapper is
        /// disposed or finalized.
        /// </summary>
        internal unsafe ElCLib(global::ElCLib* nativeInstance) : base(nativeInstance, true)
        {
        }
        
        internal unsafe global::ElCLib* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }
        
        /// <summary>
        /// Static method that forwards the three values to Module1.amdj and returns its result. No
        /// native instance is involved, so it can be called without constructing an ElCLib.
        /// </summary>
        public static double InPeriod(double U, double UFirst, double ULast)
        {
            return Module1.amdj(U, UFirst, ULast);
        }
    }
    /// <summary>
    /// Same lifecycle over an ElSLib pointer, with the same private protected field and internal
    /// pointer constructor as ElCLibBase.
    /// </summary>
    public abstract class ElSLibBase : System.IDisposable
    {
        private protected unsafe global::ElSLib* _NativeInstance;
        
        protected bool _DeleteOnFinalize;
        
        protected virtual unsafe void DeleteInstance()
        {
            global::ElSLib* instance = _NativeInstance;
            if ((instance != null))
            {
                Module1.aiop(instance);
                _NativeInstance = null;
            }
        }
        
        internal unsafe ElSLibBase(global::ElSLib* instance, bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            this._NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }
        
        public unsafe ElSLibBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
        
        private unsafe void ReleaseNativeInstance()
        {
            if (((this != null) 
                        && (this._NativeInstance != null)))
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                this._NativeInstance = null;
            }
        }
        
        public unsafe bool IsDisposed()
        {
            return ((((this != null) 
                        && (this._NativeInstance != null)) 
                        == false));
        }
        
        public override unsafe bool Equals(object obj)
        {
            if (this.GetType().IsInstanceOfType(obj))
            {
                System.GC.KeepAlive(this);
                return ((_NativeInstance == ((ElSLibBase)obj)._NativeInstance) 
                            == true);
            }
            return false;
        }
        
        public override unsafe int GetHashCode()
        {
            return ((int)(_NativeInstance));
        }
        
        protected virtual void Dispose(bool disposing)
        {
            ReleaseNativeInstance();
        }
        
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }

        ~ElSLibBase()
        {
            Dispose(false);
        }
        
        public enum InitMode
        {
            
            Uninitialized = 0,
        }
    }
    public sealed partial class ElSLib : ElSLibBase
    {
        /// <summary>
        /// As with ElCLib, both constructors are internal, so ElSLib wrappers can only be created
        /// inside this assembly.
        /// </summary>
        internal unsafe ElSLib(ref global::ElSLib nativeInstance) : base((global::ElSLib*)System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), false)
        {
        }
        
        internal unsafe ElSLib(global::ElSLib* nativeInstance) : base(nativeInstance, true)
        {
        }
        
        internal unsafe global::ElSLib* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }
    }
    /// <summary>
    /// Same inclusive lower-to-upper walk as the point-array enumerators, reading Extrema_POnCurv
    /// items on each Current access; Reset throws.
    /// </summary>
    public class ExtremaPOnCurvEnumerator : System.Collections.Generic.IEnumerator<Extrema_POnCurv>
    {
        private global::TELVIBEX.Occt.IExtremaPOnCurvList _Enumerable;
        
        private int _CurrentIndex;
        
        private int _UpperIndex;
        
        public ExtremaPOnCurvEnumerator(global::TELVIBEX.Occt.IExtremaPOnCurvList enumerable, int lower, int upper)
        {
            _Enumerable = enumerable;
            _CurrentIndex = lower - 1;
            _UpperIndex = upper;
        }
        
        public virtual bool MoveNext()
        {
            int @value = _CurrentIndex;
            if ((@value < _UpperIndex))
            {
                _CurrentIndex = (@value + 1);
                return true;
            }
            return false;
        }
        
        public virtual void Reset()
        {
            throw new System.NotSupportedException();
        }
        
        public virtual Extrema_POnCurv Current
        {
            get
            {
                Extrema_POnCurv ret = _Enumerable.Value(_CurrentIndex);
                System.GC.KeepAlive(this);
                return ret;
            }
        }
        
        object System.Collections.IEnumerator.Current
        {
            get
            {
                Extrema_POnCurv ret = _Enumerable.Value(_CurrentIndex);
                System.GC.KeepAlive(this);
                return ret;
            }
        }
        
        protected virtual void Dispose(bool disposing)
        {
        }
        
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }
    }
    /// <summary>
    /// Same walk for Extrema_POnCurv2d items, with the same starting index of lower minus one.
    /// </summary>
    public class ExtremaPOnCurv2dEnumerator : System.Collections.Generic.IEnumerator<Extrema_POnCurv2d>
    {
        private global::TELVIBEX.Occt.IExtremaPOnCurv2dList _Enumerable;
        
        private int _CurrentIndex;
        
        private int _UpperIndex;
        
        public ExtremaPOnCurv2dEnumerator(global::TELVIBEX.Occt.IExtremaPOnCurv2dList enumerable, int lower, int upper)
        {
            _Enumerable = enumerable;
            _CurrentIndex = lower - 1;
            _UpperIndex = upper;
        }
        
        public virtual bool MoveNext()
        {
            int @value = _CurrentIndex;
            if ((@value < _UpperIndex))
            {
                _CurrentIndex = (@value + 1);
                return true;
            }
            return false;
        }
        
        public virtual void Reset()
        {
            throw new System.NotSupportedException();
        }
        
        public virtual Extrema_POnCurv2d Current
        {
            get
            {
                Extrema_POnCurv2d ret = _Enumerable.Value(_CurrentIndex);
                System.GC.KeepAlive(this);
                return ret;
            }
        }
        
        object System.Collections.IEnumerator.Current
        {
            get
            {
                Extrema_POnCurv2d ret = _Enumerable.Value(_CurrentIndex);
                System.GC.KeepAlive(this);
                return ret;
            }
        }
        
        protected virtual void Dispose(bool disposing)
        {
        }
        
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }
    }
    /// <summary>
    /// Same walk for Extrema_POnSurf items; an upper bound below lower yields no items.
    /// </summary>
    public class ExtremaPOnSurfEnumerator : System.Collections.Generic.IEnumerator<Extrema_POnSurf>
    {
        private global::TELVIBEX.Occt.IExtremaPOnSurfList _Enumerable;
        
        private int _CurrentIndex;
        
        private int _UpperIndex;
        
        public ExtremaPOnSurfEnumerator(global::TELVIBEX.Occt.IExtremaPOnSurfList enumerable, int lower, int upper)
        {
            _Enumerable = enumerable;
            _CurrentIndex = lower - 1;
            _UpperIndex = upper;
        }
        
        public virtual bool MoveNext()
        {
            int @value = _CurrentIndex;
            if ((@value < _UpperIndex))
            {
                _CurrentIndex = (@value + 1);
                return true;
            }
            return false;
        }
        
        public virtual void Reset()
        {
            throw new System.NotSupportedException();
        }
        
        public virtual Extrema_POnSurf Current
        {
            get
            {
                Extrema_POnSurf ret = _Enumerable.Value(_CurrentIndex);
                System.GC.KeepAlive(this);
                return ret;
            }
        }
        
        object System.Collections.IEnumerator.Current
        {
            get
            {
                Extrema_POnSurf ret = _Enumerable.Value(_CurrentIndex);
                System.GC.KeepAlive(this);
                return ret;
            }
        }
        
        protected virtual void Dispose(bool disposing)
        {
        }
        
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }
    }
    /// <summary>
    /// Lifecycle base for the gce wrappers. Besides the usual constructors it has a protected
    /// parameterless one, which lets subclasses be created with no native object.
    /// </summary>
    public abstract class GceRootBase : System.IDisposable
    {
        /// <summary>
        /// Chains to the InitMode constructor, so the pointer starts null and IsDisposed reports
        /// true.
        /// </summary>
        protected GceRootBase() : this(InitMode.Uninitialized) { }

        /// <summary>
        /// Typed as the root native type; subclasses cast it to their own native type when they
        /// expose it.
        /// </summary>
        protected unsafe global::gce_Root* _NativeInstance;
        
        protected bool _DeleteOnFinalize;
        
        protected virtual unsafe void DeleteInstance()
        {
            global::gce_Root* instance = _NativeInstance;
            if ((instance != null))
            {
                Module1.aiop(instance);
                _NativeInstance = null;
            }
        }
        
        public unsafe GceRootBase(global::gce_Root* instance, bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            this._NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }
        
        public unsafe GceRootBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
        
        private unsafe void ReleaseNativeInstance()
        {
            if (((this != null) 
                        && (this._NativeInstance != null)))
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                this._NativeInstance = null;
            }
        }
        
        public unsafe bool IsDisposed()
        {
            return ((((this != null) 
                        && (this._NativeInstance != null)) 
                        == false));
        }
        
        public override unsafe bool Equals(object obj)
        {
            if (this.GetType().IsInstanceOfType(obj))
            {
                System.GC.KeepAlive(this);
                return ((_NativeInstance == ((GceRootBase)obj)._NativeInstance) 
                            == true);
            }
            return false;
        }
        
        public override unsafe int GetHashCode()
        {
            return ((int)(_NativeInstance));
        }
        
        protected virtual void Dispose(bool disposing)
        {
            ReleaseNativeInstance();
        }
        
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }

        ~GceRootBase()
        {
            Dispose(false);
        }
        
        public enum InitMode
        {
            
            Uninitialized = 0,
        }
    }
    /// <summary>
    /// Reads its status straight from native memory instead of calling a Module1 function.
    /// </summary>
    public class gce_Root : GceRootBase
    {
        /// <summary>
        /// A subclass constructed without a pointer argument reaches this constructor and starts
        /// with a null pointer.
        /// </summary>
        protected gce_Root() { }

        public unsafe gce_Root(ref global::gce_Root nativeInstance) : base((global::gce_Root*)System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), false)
        {
        }
        
        public unsafe gce_Root(global::gce_Root* nativeInstance) : base(nativeInstance, true)
        {
        }
        
        public unsafe global::gce_Root* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }
        
        /// <summary>
        /// Reads the first 32-bit integer of the native object and reports done only when it is 0.
        /// Status reads the same integer, so IsDone() is true exactly when Status() has the value
        /// 0. Both depend on that integer sitting at offset zero of the native layout, and both
        /// dereference the pointer, so it must not be null.
        /// </summary>
        public unsafe bool IsDone()
        {
            int ret = *((System.Int32*)(_NativeInstance));
            System.GC.KeepAlive(this);
            return ret== 0;
        }
        
        /// <summary>
        /// Casts the raw integer to gce_ErrorType without checking it against the defined members,
        /// so a value with no matching member comes through as an unnamed enum value.
        /// </summary>
        public unsafe global::TELVIBEX.Occt.gce_ErrorType Status()
        {
            int ret = *((System.Int32*)(_NativeInstance));
            System.GC.KeepAlive(this);
            return ((global::TELVIBEX.Occt.gce_ErrorType)(ret));
        }
    }
    /// <summary>
    /// Adds only a typed view of the inherited gce_Root pointer. Because it declares no
    /// constructor, a new instance starts with a null pointer.
    /// </summary>
    public sealed class gce_MakeCirc : gce_Root
    {
        public unsafe global::gce_MakeCirc* NativeInstance
        {
            get
            {
                return (global::gce_MakeCirc*)_NativeInstance;
            }
        }
    }
    public sealed partial class gce_MakeCirc2d : gce_Root
    {
        /// <summary>
        /// Internal, so only this assembly sees the typed pointer; the cast is unchecked like the
        /// others.
        /// </summary>
        internal unsafe global::gce_MakeCirc2d* NativeInstance
        {
            get
            {
                return (global::gce_MakeCirc2d*)_NativeInstance;
            }
        }
    }
    /// <summary>
    /// Same unchecked typed view as gce_MakeCirc, for the cone native type.
    /// </summary>
    public sealed class gce_MakeCone : gce_Root
    {
        public unsafe global::gce_MakeCone* NativeInstance
        {
            get
            {
                return (global::gce_MakeCone*)_NativeInstance;
            }
        }
    }
    public sealed class gce_MakeCylinder : gce_Root
    {
        public unsafe global::gce_MakeCylinder* NativeInstance
        {
            get
            {
                return (global::gce_MakeCylinder*)_NativeInstance;
            }
        }
    }
    public sealed class gce_MakeDir : gce_Root
    {
        public unsafe global::gce_MakeDir* NativeInstance
        {
            get
            {
                return (global::gce_MakeDir*)_NativeInstance;
            }
        }
    }
    /// <summary>
    /// Same pattern as gce_MakeDir, for the two-dimensional native type.
    /// </summary>
    public sealed class gce_MakeDir2d : gce_Root
    {
        public unsafe global::gce_MakeDir2d* NativeInstance
        {
            get
            {
                return (global::gce_MakeDir2d*)_NativeInstance;
            }
        }
    }
    public sealed class gce_MakeElips : gce_Root
    {
        public unsafe global::gce_MakeElips* NativeInstance
        {
            get
            {
                return (global::gce_MakeElips*)_NativeInstance;
            }
        }
    }
    public sealed class gce_MakeElips2d : gce_Root
    {
        public unsafe global::gce_MakeElips2d* NativeInstance
        {
            get
            {
                return (global::gce_MakeElips2d*)_NativeInstance;
            }
        }
    }
    public sealed class gce_MakeHypr : gce_Root
    {
        public unsafe global::gce_MakeHypr* NativeInstance
        {
            get
            {
                return (global::gce_MakeHypr*)_NativeInstance;
            }
        }
    }
    public sealed class gce_MakeHypr2d : gce_Root
    {
        public unsafe global::gce_MakeHypr2d* NativeInstance
        {
            get
            {
                return (global::gce_MakeHypr2d*)_NativeInstance;
            }
        }
    }
    /// <summary>
    /// Typed view for the line native type; IsDone and Status come from gce_Root and read the same
    /// leading integer.
    /// </summary>
    public sealed class gce_MakeLin : gce_Root
    {
        public unsafe global::gce_MakeLin* NativeInstance
        {
            get
            {
                return (global::gce_MakeLin*)_NativeInstance;
            }
        }
    }
    public sealed class gce_MakeLin2d : gce_Root
    {
        public unsafe global::gce_MakeLin2d* NativeInstance
        {
            get
            {
                return (global::gce_MakeLin2d*)_NativeInstance;
            }
        }
    }
    /// <summary>
    /// Same lifecycle over a gce_MakeMirror pointer. It is independent of GceRootBase, so
    /// gce_MakeMirror has no IsDone or Status.
    /// </summary>
    public abstract class GceMakeMirrorBase : System.IDisposable
    {
        protected unsafe global::gce_MakeMirror* _NativeInstance;
        
        protected bool _DeleteOnFinalize;
        
        protected virtual unsafe void DeleteInstance()
        {
            global::gce_MakeMirror* instance = _NativeInstance;
            if ((instance != null))
            {
                Module1.aiop(instance);
                _NativeInstance = null;
            }
        }
        
        public unsafe GceMakeMirrorBase(global::gce_MakeMirror* instance, bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            this._NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }
        
        public unsafe GceMakeMirrorBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }
        
        private unsafe void ReleaseNativeInstance()
        {
            if (((this != null) 
                        && (this._NativeInstance != null)))
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                this._NativeInstance = null;
            }
        }
        
        public unsafe bool IsDisposed()
        {
            return ((((this != null) 
                        && (this._NativeInstance != null)) 
                        == false));
        }
        
        public override unsafe bool Equals(object obj)
        {
            if (this.GetType().IsInstanceOfType(obj))
            {
                System.GC.KeepAlive(this);
                return ((_NativeInstance == ((GceMakeMirrorBase)obj)._NativeInstance) 
                            == true);
            }
            return false;
        }
        
        public override unsafe int GetHashCode()
        {
            return ((int)(_NativeInstance));
        }
        
        protected virtual void Dispose(bool disposing)
        {
            ReleaseNativeInstance();
        }
        
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }

        ~GceMakeMirrorBase()
        {
            Dispose(false);
        }
        
        public enum InitMode
        {
            
            Uninitialized = 0,
        }
    }
    /// <summary>
    /// Concrete mirror wrapper with the usual owned and unowned constructors; it exposes only the
    /// pointer.
    /// </summary>
    public sealed class gce_MakeMirror : GceMakeMirrorBase
    {
        public unsafe gce_MakeMirror(ref global::gce_MakeMirror nativeInstance) : base((global::gce_MakeMirror*)System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), false)
        {
        }
        
        public unsafe gce_MakeMirror(global::gce_MakeMirror* nativeInstance) : base(nativeInstance, true)
        {
        }
        
        public unsafe global::gce_MakeMirror* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }
    }
}
