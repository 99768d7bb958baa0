namespace TELVIBEX.Occt
{
    /// <summary>
    /// Base class that holds a native 'gp_Hypr' instance and releases it on dispose or finalization.
    /// </summary>
    unsafe public abstract class HyprBase : global::System.IDisposable
    {
        /// <summary>
        /// Tells how an instance is initialized.
        /// </summary>
        public enum InitMode : int
        {
            /// <summary>
            /// Selects the constructor that starts the wrapper unbound.
            /// </summary>
            Uninitialized = 0,
        }

        /// <summary>
        /// Null once released or never bound. Members other than IsDisposed, Equals and GetHashCode
        /// read through it and must not be called then.
        /// </summary>
        protected global::gp_Hypr* _NativeInstance;
        /// <summary>
        /// False means a borrowed pointer, which the caller must keep alive for longer than this
        /// wrapper.
        /// </summary>
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Binds to native instance of type 'gp_Hypr'
        /// </summary>
        /// <param name="instance">native instance to bind to this OO instance</param>
        /// <param name="deleteOnFinalize">flag telling if the native instance is deleted when this instance is released</param>
        public HyprBase(global::gp_Hypr* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Creates an instance that is not bound to any native instance.
        /// </summary>
        public HyprBase(InitMode init)
        {
            _NativeInstance = null;
            // Starts as owner, so a pointer stored later is deleted on release.
            _DeleteOnFinalize = true;
        }

        ~HyprBase()
        {
            // Runs on the finalizer thread; an owned native object is still deleted here.
            Dispose(false);
        }

        protected virtual void DeleteInstance()
        {
            global::gp_Hypr* instance = _NativeInstance;
            if (instance != null)
            {
                // The field is cleared after the call, so a second call finds null.
                Module1.aiop((void*)instance);
                _NativeInstance = null;
            }
        }

        private void ReleaseNativeInstance()
        {
            if (_NativeInstance != null)
            {
                // Borrowed objects are forgotten, never deleted.
                if (_DeleteOnFinalize)
                    DeleteInstance();
                // Cleared either way, so IsDisposed becomes true and repeated Dispose calls do
                // nothing.
                _NativeInstance = null;
            }
        }

        public bool IsDisposed()
        {
            return _NativeInstance == null;
        }

        public override bool Equals(object obj)
        {
            // Null never matches. Equality is pointer identity, independent of ownership.
            if (GetType().IsInstanceOfType(obj))
            {
                global::System.GC.KeepAlive(this);
                return _NativeInstance == ((HyprBase)obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // On 64-bit processes only the low 32 bits of the pointer are kept. A disposed wrapper
            // hashes to 0.
            return (int)(long)_NativeInstance;
        }

        protected virtual void Dispose(bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            global::System.GC.SuppressFinalize(this);
            global::System.GC.KeepAlive(this);
        }
    }

    /// <summary>
    /// Class that provides OO binding for native type 'gp_Hypr'.
    /// </summary>
    unsafe public sealed class gp_Hypr : HyprBase 
    {
        #region Constructor(s)

        /// <summary>
        /// Binds to native instance of type 'gp_Hypr' without taking ownership of it
        /// </summary>
        /// <param name="nativeInstance">native instance to bind to this OO instance</param>
        public gp_Hypr(global::gp_Hypr* nativeInstance) : base(nativeInstance, false)
        {
        }
        /// <summary>
        /// Binds to native instance of type 'gp_Hypr'
        /// </summary>
        /// <param name="nativeInstance">native instance to bind to this OO instance</param>
        /// <param name="deleteOnFinalize">flag telling if the native instance is deleted when this instance is released</param>
        public gp_Hypr(global::gp_Hypr* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
        {
        }
        #endregion
       

        #region Properties

        /// <summary>
        /// Gets native instance of this 'gp_Hypr'
        /// </summary>
        public global::gp_Hypr* NativeInstance 
        {
            // Null after Dispose. The pointer is valid only while its owner has not released it.
            get { return (global::gp_Hypr*) _NativeInstance; }
        }
        #endregion
        

        #region Methods

        /// <summary>
        /// modifies the major radius of the hyperbola. Raises if theMajorRadius is
        /// less than 0.0.
        /// </summary>
        public void SetMajorRadius(double theMajorRadius)
        {
            global::gp_Hypr* __local = (global::gp_Hypr*) _NativeInstance;
            // By its documentation only a negative value raises; unlike the ellipse, nothing ties
            // the major radius to the minor one.
            Module1.aoce(__local, theMajorRadius);
            // Keeps the wrapper reachable until the native call returns, so an owned object cannot
            // be finalized and deleted mid-call.
            global::System.GC.KeepAlive(this);
        }
        /// <summary>
        /// modifies the minor radius of the hyperbola. Raises if theMinorRadius is
        /// less than 0.0.
        /// </summary>
        public void SetMinorRadius(double theMinorRadius)
        {
            global::gp_Hypr* __local = (global::gp_Hypr*) _NativeInstance;
            Module1.aocd(__local, theMinorRadius);
            global::System.GC.KeepAlive(this);
        }
        /// <summary>
        /// Returns the eccentricity value e greater than 1.
        /// 
        /// if f is the distance between the center of the hyperbola and
        /// one of its focii : e = f / <see cref="MajorRadius"/> is the eccentricity of the
        /// hyperbola.
        /// </summary>
        public double Eccentricity()
        {
            double __result0;
            __result0 = Module1.aoca(_NativeInstance);
            global::System.GC.KeepAlive(this);
            return __result0;
        }
        /// <summary>
        /// returns the focal distance.
        /// </summary>
        public double Focal()
        {
            global::gp_Hypr* __local;
            __local = (global::gp_Hypr*) _NativeInstance;
            double __result0;
            double __x0;
            double __y0;
            __x0 = ((double*) __local)[13];
            __y0 = ((double*) __local)[12];
            // __x0 holds the minor radius and __y0 the major radius; the sum of squares is the
            // same in either order. Radii 4 and 3 give 2·√25 = 10, and any non-negative radii give
            // a number.
            __result0 = global::System.Math.Sqrt((__y0 * __y0 + __x0 * __x0)) * 2;
            global::System.GC.KeepAlive(this);
            return __result0;
        }
        /// <summary>
        /// Returns the major radius of the hyperbola.
        /// </summary>
        public double MajorRadius()
        {
            double __result0;
            __result0 = ((double*) _NativeInstance)[12];
            global::System.GC.KeepAlive(this);
            return __result0;
        }
        /// <summary>
        /// Returns the minor radius : the distance between the  Axis minor
        /// and the Location point of the Hyperbola.
        /// Returns the minor radius : the distance between the  Axis minor
        /// and the Location point of the Hyperbola.
        /// </summary>
        public double MinorRadius()
        {
            double __result0;
            __result0 = ((double*) _NativeInstance)[13];
            global::System.GC.KeepAlive(this);
            return __result0;
        }
        /// <summary>
        /// Computes the parameter equal to : <see cref="MinorRadius"/>*<see cref="MinorRadius"/>/ <see cref="MajorRadius"/>.
        /// Computes the parameter equal to : <see cref="MinorRadius"/>*<see cref="MinorRadius"/> / <see cref="MajorRadius"/>.
        /// </summary>
        public double Parameter()
        {
            double __result0;
            // Computed natively; this wrapper has no managed zero check like the one in the
            // ellipse.
            __result0 = Module1.aobz(_NativeInstance);
            global::System.GC.KeepAlive(this);
            return __result0;
        }
        #endregion
    }
}
