namespace TELVIBEX.Occt
{
    /// <summary>
    /// Base class that holds a native 'gp_Elips2d' instance and releases it on dispose or finalization.
    /// </summary>
    unsafe public abstract class Elips2dBase : global::System.IDisposable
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
        /// Null means never bound or already released. Members other than IsDisposed, Equals and
        /// GetHashCode read through it, so they must not be called after Dispose.
        /// </summary>
        private protected global::gp_Elips2d* _NativeInstance;
        /// <summary>
        /// True when this wrapper owns the native object. A borrowed object must outlive the
        /// wrapper.
        /// </summary>
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Binds to native instance of type 'gp_Elips2d'
        /// </summary>
        /// <param name="instance">native instance to bind to this OO instance</param>
        /// <param name="deleteOnFinalize">flag telling if the native instance is deleted when this instance is released</param>
        internal Elips2dBase(global::gp_Elips2d* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Creates an instance that is not bound to any native instance.
        /// </summary>
        public Elips2dBase(InitMode init)
        {
            // Starts as owner, so a pointer stored here later is deleted on release.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~Elips2dBase()
        {
            // Runs on the finalizer thread and still deletes an owned native object.
            Dispose(false);
        }

        protected virtual void DeleteInstance()
        {
            global::gp_Elips2d* instance = _NativeInstance;
            if (instance != null)
            {
                // The field is cleared after the call, so calling again finds null and does
                // nothing.
                Module1.aiop((void*)instance);
                _NativeInstance = null;
            }
        }

        private void ReleaseNativeInstance()
        {
            if (_NativeInstance != null)
            {
                // Borrowed objects are only forgotten, never deleted.
                if (_DeleteOnFinalize)
                    DeleteInstance();
                // Cleared for borrowed objects as well, so IsDisposed becomes true and a second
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
            // Null never matches. Equality means the same native pointer, regardless of ownership,
            // so two disposed wrappers are equal.
            if (GetType().IsInstanceOfType(obj))
            {
                global::System.GC.KeepAlive(this);
                return _NativeInstance == ((Elips2dBase)obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Only the low 32 bits of the pointer survive on 64-bit processes. A disposed wrapper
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
            // The finalizer would find a null pointer anyway, so it is skipped.
            global::System.GC.SuppressFinalize(this);
            global::System.GC.KeepAlive(this);
        }
    }

    /// <summary>
    /// Class that provides OO binding for native type 'gp_Elips2d'.
    /// </summary>
    unsafe public sealed partial class gp_Elips2d : Elips2dBase 
    {
        #region Constructor(s)

        /// <summary>
        /// Binds to native instance of type 'gp_Elips2d' without taking ownership of it
        /// </summary>
        /// <param name="nativeInstance">native instance to bind to this OO instance</param>
        internal gp_Elips2d(global::gp_Elips2d* nativeInstance) : base(nativeInstance, false)
        {
        }
        /// <summary>
        /// Binds to native instance of type 'gp_Elips2d'
        /// </summary>
        /// <param name="nativeInstance">native instance to bind to this OO instance</param>
        /// <param name="deleteOnFinalize">flag telling if the native instance is deleted when this instance is released</param>
        internal gp_Elips2d(global::gp_Elips2d* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
        {
        }
        #endregion
       

        #region Properties

        /// <summary>
        /// Gets native instance of this 'gp_Elips2d'
        /// </summary>
        internal global::gp_Elips2d* NativeInstance 
        {
            // Null after Dispose. The pointer is valid only while its owner has not released it.
            get { return (global::gp_Elips2d*) _NativeInstance; }
        }
        #endregion
        

        #region Methods

        /// <summary>
        /// modifies <see cref="MajorRadius"/> to a value MajorRadius. The values MajorRadius and <see cref="MinorRadius"/> are always positive.
        /// if (MajorRadius &lt; <see cref="MinorRadius"/>) an exception is raised.
        /// </summary>
        public void SetMajorRadius(double theMajorRadius)
        {
            global::gp_Elips2d* __local = (global::gp_Elips2d*) _NativeInstance;
            Module1.aodf(__local, theMajorRadius);
            // Keeps the wrapper reachable until the native call returns, so an owned object cannot
            // be finalized and deleted mid-call.
            global::System.GC.KeepAlive(this);
        }
        /// <summary>
        /// modifies <see cref="MinorRadius"/> to a value MinorRadius. The values MinorRadius and <see cref="MajorRadius"/> are always positive.
        /// if (<see cref="MajorRadius"/> &lt; MinorRadius) an exception is raised.
        /// </summary>
        public void SetMinorRadius(double theMinorRadius)
        {
            global::gp_Elips2d* __local = (global::gp_Elips2d*) _NativeInstance;
            Module1.aode(__local, theMinorRadius);
            global::System.GC.KeepAlive(this);
        }
        /// <summary>
        /// Computes the area.
        /// </summary>
        public double Area()
        {
            global::gp_Elips2d* __local;
            __local = (global::gp_Elips2d*) _NativeInstance;
            double __result0;
            // Uses the MajorRadius and MinorRadius slots. Radii 4 and 2 give 4·π·2 ≈ 25.13.
            __result0 = ((double*) __local)[6] * 3.141592653589793 * ((double*) __local)[7];
            global::System.GC.KeepAlive(this);
            return __result0;
        }
        /// <summary>
        /// Returns the eccentricity value e between 0 and 1.
        /// if f is the distance between the center of the conic and
        /// one of its focii : e = f / <see cref="MajorRadius"/> is the eccentricity of
        /// the conic.
        /// </summary>
        public double Eccentricity()
        {
            double __result0;
            __result0 = Module1.usu(_NativeInstance);
            global::System.GC.KeepAlive(this);
            return __result0;
        }
        /// <summary>
        /// Computes the focal distance.
        /// </summary>
        public double Focal()
        {
            global::gp_Elips2d* __local;
            __local = (global::gp_Elips2d*) _NativeInstance;
            double __result0;
            double __x0;
            double __y0;
            __x0 = ((double*) __local)[6];
            __y0 = ((double*) __local)[7];
            // Radii 4 and 2 give 2·√12 ≈ 6.93. If MinorRadius were larger than MajorRadius,
            // Math.Sqrt would return NaN.
            __result0 = global::System.Math.Sqrt((__x0 * __x0 - __y0 * __y0)) * 2;
            global::System.GC.KeepAlive(this);
            return __result0;
        }
        /// <summary>
        /// Returns the major radius of the ellipse.
        /// </summary>
        public double MajorRadius()
        {
            double __result0;
            __result0 = ((double*) _NativeInstance)[6];
            global::System.GC.KeepAlive(this);
            return __result0;
        }
        /// <summary>
        /// Returns the minor radius if the ellipse.
        /// Returns the minor radius if the ellipse.
        /// </summary>
        public double MinorRadius()
        {
            double __result0;
            __result0 = ((double*) _NativeInstance)[7];
            global::System.GC.KeepAlive(this);
            return __result0;
        }
        /// <summary>
        /// The parameter corresponding to the "X direction" axis of the placement coordinate system.
        /// If <see cref="MajorRadius"/> is 0.0, <see cref="Parameter"/> returns 0.0, otherwise <see cref="Parameter"/>
        /// return <see cref="MinorRadius"/>*<see cref="MinorRadius"/>/<see cref="MajorRadius"/>.
        /// </summary>
        public double Parameter()
        {
            double __result0, __x0;
            global::gp_Elips2d* __local;
            __local = (global::gp_Elips2d*) _NativeInstance;
            __x0 = ((double*) __local)[6];
            // Avoids dividing by zero: a zero MajorRadius returns 0.
            if (__x0 == 0)
                __result0 = 0;
            else
            {
                double __y0;
                __y0 = ((double*) __local)[7];
                // Radii 4 and 2 give 4 / 4 = 1.
                __result0 = (__y0 * __y0) / __x0;
            }
            global::System.GC.KeepAlive(this);
            return __result0;
        }
        /// <summary>
        /// Reverses the orientation of this ellipse.
        /// </summary>
        public void Reverse()
        {
            global::gp_Elips2d* __local = (global::gp_Elips2d*) _NativeInstance;
            // Changes the native object in place, so every wrapper bound to the same pointer sees
            // the reversed orientation.
            Module1.usm(__local);
            global::System.GC.KeepAlive(this);
        }
        /// <summary>
        /// Returns True if the axis placement of this ellipse is direct.
        /// </summary>
        public bool IsDirect()
        {
            bool __result0;
            __result0 = Module1.usk(_NativeInstance);
            global::System.GC.KeepAlive(this);
            return __result0;
        }
        #endregion
    }
}
