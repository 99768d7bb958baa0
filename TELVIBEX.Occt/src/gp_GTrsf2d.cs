namespace TELVIBEX.Occt
{
    /// <summary>
    /// Base class that holds a native 'gp_GTrsf2d' instance and releases it on dispose or finalization.
    /// </summary>
    unsafe public abstract class GTrsf2dBase : global::System.IDisposable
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
        private protected global::gp_GTrsf2d* _NativeInstance;
        /// <summary>
        /// False means the pointer is borrowed and must outlive this wrapper.
        /// </summary>
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Binds to native instance of type 'gp_GTrsf2d'
        /// </summary>
        /// <param name="instance">native instance to bind to this OO instance</param>
        /// <param name="deleteOnFinalize">flag telling if the native instance is deleted when this instance is released</param>
        internal GTrsf2dBase(global::gp_GTrsf2d* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Creates an instance that is not bound to any native instance.
        /// </summary>
        public GTrsf2dBase(InitMode init)
        {
            _NativeInstance = null;
            // Starts as owner, so a pointer stored later is deleted on release.
            _DeleteOnFinalize = true;
        }

        ~GTrsf2dBase()
        {
            Dispose(false);
        }

        protected virtual void DeleteInstance()
        {
            global::gp_GTrsf2d* instance = _NativeInstance;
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
                if (_DeleteOnFinalize)
                    DeleteInstance();
                // Cleared for borrowed objects too, so IsDisposed becomes true and a second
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
            // Null never matches. Wrappers over the same native pointer are equal regardless of
            // ownership.
            if (GetType().IsInstanceOfType(obj))
            {
                global::System.GC.KeepAlive(this);
                return _NativeInstance == ((GTrsf2dBase)obj)._NativeInstance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Only the low 32 bits of the pointer remain on 64-bit processes. A disposed wrapper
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
    /// Class that provides OO binding for native type 'gp_GTrsf2d'.
    /// </summary>
    unsafe public sealed partial class gp_GTrsf2d : GTrsf2dBase 
    {
        #region Constructor(s)

        /// <summary>
        /// Binds to native instance of type 'gp_GTrsf2d' without taking ownership of it
        /// </summary>
        /// <param name="nativeInstance">native instance to bind to this OO instance</param>
        internal gp_GTrsf2d(global::gp_GTrsf2d* nativeInstance) : base(nativeInstance, false)
        {
        }
        /// <summary>
        /// Binds to native instance of type 'gp_GTrsf2d'
        /// </summary>
        /// <param name="nativeInstance">native instance to bind to this OO instance</param>
        /// <param name="deleteOnFinalize">flag telling if the native instance is deleted when this instance is released</param>
        internal gp_GTrsf2d(global::gp_GTrsf2d* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
        {
        }
        #endregion
       

        #region Properties

        /// <summary>
        /// Gets native instance of this 'gp_GTrsf2d'
        /// </summary>
        internal global::gp_GTrsf2d* NativeInstance 
        {
            // Null after Dispose. The pointer is valid only while its owner has not released it.
            get { return (global::gp_GTrsf2d*) _NativeInstance; }
        }
        #endregion
        

        #region Methods

        /// <summary>
        /// Modifies or Queries a single value.
        /// </summary>
        public void SetValue(int theRow, int theCol, double theValue)
        {
            // The indices are not checked here; they go to the native call unchanged.
            Module1.aocm(_NativeInstance, theRow, theCol, theValue);
            global::System.GC.KeepAlive(this);
        }
        /// <summary>
        /// Returns True if the determinant of the matrix is negative else returns False.
        /// </summary>
        public bool IsNegative()
        {
            int __result0;
            // Reads the start of the native object as a gp_Mat2d. A zero determinant gives false.
            __result0 = (Module1.mlo((global::gp_Mat2d*) _NativeInstance) < 0 ? 1 : 0);
            global::System.GC.KeepAlive(this);
            return __result0 != 0;
        }
        /// <summary>
        /// Returns True if the matrix is singular else returns False .
        /// </summary>
        public bool IsSingular()
        {
            bool __result0;
            __result0 = Module1.mln((global::gp_Mat2d*) _NativeInstance);
            global::System.GC.KeepAlive(this);
            return __result0;
        }
        /// <summary>
        /// Returns the shape of the transformation.
        /// </summary>
        public TrsfForm Form()
        {
            TrsfForm __result0;
            // Reads an int at byte offset 48 directly. The enum cast keeps any int, including
            // values that are not defined in TrsfForm.
            __result0 = (TrsfForm) (*(int*) (((byte*) _NativeInstance) + 48));
            global::System.GC.KeepAlive(this);
            return __result0;
        }
        /// <summary>
        /// Modifies or Queries a single value.
        /// </summary>
        public double Value(int theRow, int theCol)
        {
            double __result0;
            __result0 = Module1.aock(_NativeInstance, theRow, theCol);
            global::System.GC.KeepAlive(this);
            return __result0;
        }
        /// <summary>
        /// Modifies the GTrsf so that its new value is its
        /// inverse.
        /// </summary>
        public void Invert()
        {
            Module1.aocj(_NativeInstance);
            global::System.GC.KeepAlive(this);
        }
        /// <summary>
        /// Modifies <c>this</c> so that <c>this</c>=<c>this</c> * theT.
        /// </summary>
        public void Multiply(gp_GTrsf2d theT)
        {
            // Throws NullReferenceException when theT is null. Multiply and PreMultiply differ
            // because matrix products do not commute.
            Module1.aoci(_NativeInstance, theT._NativeInstance);
            global::System.GC.KeepAlive(this);
        }
        /// <summary>
        /// Modifies <c>this</c> so that <c>this</c>= theT * <c>this</c>.
        /// </summary>
        public void PreMultiply(gp_GTrsf2d theT)
        {
            Module1.aoch(_NativeInstance, theT._NativeInstance);
            global::System.GC.KeepAlive(this);
        }
        /// <summary>
        /// Computes <c>this</c><sup>theN</sup>
        /// </summary>
        public void Power(int theN)
        {
            // theN = 3 leaves this equal to this * this * this.
            Module1.aocg(_NativeInstance, theN);
            global::System.GC.KeepAlive(this);
        }
        #endregion
    }
}
