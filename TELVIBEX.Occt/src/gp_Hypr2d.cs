namespace TELVIBEX.Occt
{
    /// <summary>
    /// Base class that holds a native 'gp_Hypr2d' instance and releases it on dispose or finalization.
    /// </summary>
    unsafe public abstract class Hypr2dBase : global::System.IDisposable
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
        /// must not be called then.
        /// </summary>
        protected global::gp_Hypr2d* _NativeInstance;
        /// <summary>
        /// False means the pointer is borrowed and must outlive this wrapper.
        /// </summary>
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Binds to native instance of type 'gp_Hypr2d'
        /// </summary>
        /// <param name="instance">native instance to bind to this OO instance</param>
        /// <param name="deleteOnFinalize">flag telling if the native instance is deleted when this instance is released</param>
        public Hypr2dBase(global::gp_Hypr2d* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Creates an instance that is not bound to any native instance.
        /// </summary>
        public Hypr2dBase(InitMode init)
        {
            _NativeInstance = null;
            // Starts as owner, so a pointer stored later is deleted on release.
            _DeleteOnFinalize = true;
        }

        ~Hypr2dBase()
        {
            // Runs on the finalizer thread and still deletes an owned native object.
            Dispose(false);
        }

        protected virtual void DeleteInstance()
        {
            global::gp_Hypr2d* instance = _NativeInstance;
            if (instance != null)
            {
                // The field is cleared afterwards, so a repeated call does nothing.
                Module1.aiop((void*)instance);
                _NativeInstance = null;
            }
        }

        private void ReleaseNativeInstance()
        {
            if (_NativeInstance != null)
            {
                // Borrowed objects are only forgotten.
                if (_DeleteOnFinalize)
                    DeleteInstance();
                // Cleared for borrowed objects too, so IsDisposed becomes true and a repeated
                // Dispose does nothing.
                _NativeInstance = null;
            }
        }

        public bool IsDisposed()
        {
            return _NativeInstance == null;
        }

        public override bool Equals(object obj)
        {
            // Null never matches. Wrappers over the same native pointer are equal whatever their
            // ownership.
            if (GetType().IsInstanceOfType(obj))
            {
                global::System.GC.KeepAlive(this);
                return _NativeInstance == ((Hypr2dBase)obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Keeps only the low 32 bits of the pointer on 64-bit processes. A disposed wrapper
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
            // The pointer is already null, so finalization is skipped.
            global::System.GC.SuppressFinalize(this);
            global::System.GC.KeepAlive(this);
        }
    }

    /// <summary>
    /// Class that provides OO binding for native type 'gp_Hypr2d'.
    /// </summary>
    unsafe public sealed class gp_Hypr2d : Hypr2dBase 
    {
        #region Constructor(s)

        /// <summary>
        /// Binds to native instance of type 'gp_Hypr2d' without taking ownership of it
        /// </summary>
        /// <param name="nativeInstance">native instance to bind to this OO instance</param>
        public gp_Hypr2d(global::gp_Hypr2d* nativeInstance) : base(nativeInstance, false)
        {
        }
        /// <summary>
        /// Binds to native instance of type 'gp_Hypr2d'
        /// </summary>
        /// <param name="nativeInstance">native instance to bind to this OO instance</param>
        /// <param name="deleteOnFinalize">flag telling if the native instance is deleted when this instance is released</param>
        public gp_Hypr2d(global::gp_Hypr2d* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
        {
        }
        #endregion
       

        #region Properties

        /// <summary>
        /// Gets native instance of this 'gp_Hypr2d'
        /// </summary>
        public global::gp_Hypr2d* NativeInstance 
        {
            // Null after Dispose. The pointer is valid only while its owner has not released it.
            get { return (global::gp_Hypr2d*) _NativeInstance; }
        }
        #endregion
        

        #region Methods

        /// <summary>
        /// modifies the major radius of the hyperbola. Raises if theMajorRadius is
        /// less than 0.0.
        /// </summary>
        public void SetMajorRadius(double theMajorRadius)
        {
            global::gp_Hypr2d* __local = (global::gp_Hypr2d*) _NativeInstance;
            // By its documentation only a negative radius raises, so the minor radius may exceed
            // the major one.
            Module1.aobw(__local, theMajorRadius);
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
            global::gp_Hypr2d* __local = (global::gp_Hypr2d*) _NativeInstance;
            Module1.aobv(__local, theMinorRadius);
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
            __result0 = Module1.aobr(_NativeInstance);
            global::System.GC.KeepAlive(this);
            return __result0;
        }
        /// <summary>
        /// returns the focal distance.
        /// </summary>
        public double Focal()
        {
            global::gp_Hypr2d* __local;
            __local = (global::gp_Hypr2d*) _NativeInstance;
            double __result0;
            double __x0;
            double __y0;
            __x0 = ((double*) __local)[7];
            __y0 = ((double*) __local)[6];
            // __x0 is the minor radius and __y0 the major radius; the order does not affect the
            // sum. Radii 12 and 5 give 2·√169 = 26.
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
            __result0 = ((double*) _NativeInstance)[6];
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
            __result0 = ((double*) _NativeInstance)[7];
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
            // Computed natively, with no managed check for a zero MajorRadius.
            __result0 = Module1.aobq(_NativeInstance);
            global::System.GC.KeepAlive(this);
            return __result0;
        }
        /// <summary>
        /// Reverses the orientation of this hyperbola.
        /// </summary>
        public void Reverse()
        {
            global::gp_Hypr2d* __local = (global::gp_Hypr2d*) _NativeInstance;
            // Changes the native object in place, so every wrapper bound to this pointer sees the
            // new orientation.
            Module1.upm(__local);
            global::System.GC.KeepAlive(this);
        }
        /// <summary>
        /// Returns True if the axis placement of this hyperbola is direct.
        /// </summary>
        public bool IsDirect()
        {
            bool __result0;
            __result0 = Module1.upk(_NativeInstance);
            global::System.GC.KeepAlive(this);
            return __result0;
        }
        #endregion
    }
}
