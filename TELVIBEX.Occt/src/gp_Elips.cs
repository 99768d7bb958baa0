namespace TELVIBEX.Occt
{
    /// <summary>
    /// Base class that holds a native 'gp_Elips' instance and releases it on dispose or finalization.
    /// </summary>
    unsafe public abstract class ElipsBase : global::System.IDisposable
    {
        /// <summary>
        /// Tells how an instance is initialized.
        /// </summary>
        public enum InitMode : int
        {
            Uninitialized = 0,
        }

        /// <summary>
        /// Null means never bound or already released. Every member except IsDisposed, Equals and
        /// GetHashCode reads through this pointer, so those members must not be called once it is
        /// null.
        /// </summary>
        private protected global::gp_Elips* _NativeInstance;
        /// <summary>
        /// True when this wrapper owns the native object. With false, the caller must keep the
        /// native object alive for longer than this wrapper.
        /// </summary>
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Binds to native instance of type 'gp_Elips'
        /// </summary>
        /// <param name="instance">native instance to bind to this OO instance</param>
        /// <param name="deleteOnFinalize">flag telling if the native instance is deleted when this instance is released</param>
        internal ElipsBase(global::gp_Elips* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Creates an instance that is not bound to any native instance.
        /// </summary>
        public ElipsBase(InitMode init)
        {
            // Starts as owner, so a pointer stored later in _NativeInstance is deleted on release.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~ElipsBase()
        {
            // Runs on the finalizer thread. An owned native object is still deleted from here.
            Dispose(false);
        }

        protected virtual void DeleteInstance()
        {
            global::gp_Elips* instance = _NativeInstance;
            if (instance != null)
            {
                // The pointer is copied to a local and the field is cleared afterwards, so a
                // second call finds null and does nothing.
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
                // Cleared for borrowed objects too, so IsDisposed turns true either way and
                // repeated Dispose calls do nothing.
                _NativeInstance = null;
            }
        }

        public bool IsDisposed()
        {
            return _NativeInstance == null;
        }

        public override bool Equals(object obj)
        {
            // IsInstanceOfType returns false for null. Wrappers compare equal when they point at
            // the same native object, whatever their ownership, so two disposed wrappers are
            // equal.
            if (GetType().IsInstanceOfType(obj))
            {
                global::System.GC.KeepAlive(this);
                return _NativeInstance == ((ElipsBase)obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // On 64-bit processes the cast keeps only the low 32 bits of the pointer. Equal
            // pointers still hash alike, and a disposed wrapper hashes to 0.
            return (int)(long)_NativeInstance;
        }

        protected virtual void Dispose(bool disposing)
        {
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            // The pointer is already cleared, so the finalizer would have nothing left to do.
            global::System.GC.SuppressFinalize(this);
            global::System.GC.KeepAlive(this);
        }
    }

    /// <summary>
    /// Class that provides OO binding for native type 'gp_Elips'.
    /// </summary>
    unsafe public sealed partial class gp_Elips : ElipsBase 
    {
        #region Constructor(s)

        /// <summary>
        /// Binds to native instance of type 'gp_Elips' without taking ownership of it
        /// </summary>
        /// <param name="nativeInstance">native instance to bind to this OO instance</param>
        internal gp_Elips(global::gp_Elips* nativeInstance) : base(nativeInstance, false)
        {
        }
        /// <summary>
        /// Binds to native instance of type 'gp_Elips'
        /// </summary>
        /// <param name="nativeInstance">native instance to bind to this OO instance</param>
        /// <param name="deleteOnFinalize">flag telling if the native instance is deleted when this instance is released</param>
        internal gp_Elips(global::gp_Elips* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
        {
        }
        #endregion
       

        #region Properties

        /// <summary>
        /// Gets native instance of this 'gp_Elips'
        /// </summary>
        internal global::gp_Elips* NativeInstance 
        {
            // Returns null after Dispose. The pointer stays valid only while its owner has not
            // released it.
            get { return (global::gp_Elips*) _NativeInstance; }
        }
        #endregion
        

        #region Methods

        /// <summary>
        /// modifies <see cref="MajorRadius"/> to a value MajorRadius. The values MajorRadius and <see cref="MinorRadius"/> are always positive.
        /// if (MajorRadius &lt; <see cref="MinorRadius"/>) an exception is raised.
        /// </summary>
        public void SetMajorRadius(double theMajorRadius)
        {
            global::gp_Elips* __local = (global::gp_Elips*) _NativeInstance;
            Module1.aodl(__local, theMajorRadius);
            // Keeps this wrapper reachable until the native call returns, so the finalizer cannot
            // delete an owned object while the call is still using it.
            global::System.GC.KeepAlive(this);
        }
        /// <summary>
        /// modifies <see cref="MinorRadius"/> to a value MinorRadius. The values MinorRadius and <see cref="MajorRadius"/> are always positive.
        /// if (<see cref="MajorRadius"/> &lt; MinorRadius) an exception is raised.
        /// </summary>
        public void SetMinorRadius(double theMinorRadius)
        {
            global::gp_Elips* __local = (global::gp_Elips*) _NativeInstance;
            Module1.aodk(__local, theMinorRadius);
            global::System.GC.KeepAlive(this);
        }
        /// <summary>
        /// Computes the area.
        /// </summary>
        public double Area()
        {
            global::gp_Elips* __local;
            __local = (global::gp_Elips*) _NativeInstance;
            double __result0;
            // Reads the same slots as MajorRadius and MinorRadius. Radii 5 and 3 give 5·π·3 ≈
            // 47.12.
            __result0 = ((double*) __local)[12] * 3.141592653589793 * ((double*) __local)[13];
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
            __result0 = Module1.utq(_NativeInstance);
            global::System.GC.KeepAlive(this);
            return __result0;
        }
        /// <summary>
        /// Computes the focal distance.
        /// </summary>
        public double Focal()
        {
            global::gp_Elips* __local;
            __local = (global::gp_Elips*) _NativeInstance;
            double __result0;
            double __x0;
            double __y0;
            __x0 = ((double*) __local)[12];
            __y0 = ((double*) __local)[13];
            // Computes 2·√(a²−b²). Radii 5 and 3 give 2·√16 = 8. If MinorRadius exceeded
            // MajorRadius, Math.Sqrt would return NaN.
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
            __result0 = ((double*) _NativeInstance)[12];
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
            __result0 = ((double*) _NativeInstance)[13];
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
            global::gp_Elips* __local;
            __local = (global::gp_Elips*) _NativeInstance;
            __x0 = ((double*) __local)[12];
            // Guards the division: a zero MajorRadius gives 0 instead of infinity or NaN.
            if (__x0 == 0)
                __result0 = 0;
            else
            {
                double __y0;
                __y0 = ((double*) __local)[13];
                // Radii 5 and 3 give 9 / 5 = 1.8.
                __result0 = (__y0 * __y0) / __x0;
            }
            global::System.GC.KeepAlive(this);
            return __result0;
        }
        #endregion
    }
}
