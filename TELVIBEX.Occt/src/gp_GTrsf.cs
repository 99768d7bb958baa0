namespace TELVIBEX.Occt
{
    /// <summary>
    /// Base class that holds a native 'gp_GTrsf' instance and releases it on dispose or finalization.
    /// </summary>
    unsafe public abstract class GTrsfBase : global::System.IDisposable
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
        /// Null once released or never bound. Every other member reads through it, so it must not
        /// be used after Dispose.
        /// </summary>
        private protected global::gp_GTrsf* _NativeInstance;
        /// <summary>
        /// False means the pointer is borrowed, and the caller must keep it alive for longer than
        /// this wrapper.
        /// </summary>
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Binds to native instance of type 'gp_GTrsf'
        /// </summary>
        /// <param name="instance">native instance to bind to this OO instance</param>
        /// <param name="deleteOnFinalize">flag telling if the native instance is deleted when this instance is released</param>
        internal GTrsfBase(global::gp_GTrsf* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Creates an instance that is not bound to any native instance.
        /// </summary>
        public GTrsfBase(InitMode init)
        {
            // Starts as owner, so a pointer stored later is deleted on release.
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        ~GTrsfBase()
        {
            Dispose(false);
        }

        protected virtual void DeleteInstance()
        {
            global::gp_GTrsf* instance = _NativeInstance;
            if (instance != null)
            {
                // The field is cleared after the call, so a repeated call does nothing.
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
                // Cleared even when the object is borrowed, so IsDisposed becomes true and a
                // repeated Dispose does nothing.
                _NativeInstance = null;
            }
        }

        public bool IsDisposed()
        {
            return _NativeInstance == null;
        }

        public override bool Equals(object obj)
        {
            // Null never matches. Equal means same native pointer, whatever the ownership.
            if (GetType().IsInstanceOfType(obj))
            {
                global::System.GC.KeepAlive(this);
                return _NativeInstance == ((GTrsfBase)obj)._NativeInstance;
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
            // The pointer is already null, so the finalizer is skipped.
            global::System.GC.SuppressFinalize(this);
            global::System.GC.KeepAlive(this);
        }
    }

    /// <summary>
    /// Class that provides OO binding for native type 'gp_GTrsf'.
    /// </summary>
    unsafe public sealed partial class gp_GTrsf : GTrsfBase 
    {
        #region Constructor(s)

        /// <summary>
        /// Binds to native instance of type 'gp_GTrsf' without taking ownership of it
        /// </summary>
        /// <param name="nativeInstance">native instance to bind to this OO instance</param>
        internal gp_GTrsf(global::gp_GTrsf* nativeInstance) : base(nativeInstance, false)
        {
        }
        /// <summary>
        /// Binds to native instance of type 'gp_GTrsf'
        /// </summary>
        /// <param name="nativeInstance">native instance to bind to this OO instance</param>
        /// <param name="deleteOnFinalize">flag telling if the native instance is deleted when this instance is released</param>
        internal gp_GTrsf(global::gp_GTrsf* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
        {
        }
        #endregion
       

        #region Properties

        /// <summary>
        /// Gets native instance of this 'gp_GTrsf'
        /// </summary>
        internal global::gp_GTrsf* NativeInstance 
        {
            get { return (global::gp_GTrsf*) _NativeInstance; }
        }
        #endregion
        

        #region Methods

        /// <summary>
        /// Modifies or Queries a single value.
        /// </summary>
        public void SetValue(int theRow, int theCol, double theValue)
        {
            // The wrapper does not check theRow or theCol; they go straight to the native call.
            Module1.aocx(_NativeInstance, theRow, theCol, theValue);
            global::System.GC.KeepAlive(this);
        }
        /// <summary>
        /// Returns True if the determinant of the matrix is negative else returns False.
        /// </summary>
        public bool IsNegative()
        {
            int __result0;
            // The pointer is read as a gp_Mat, so the matrix is taken from the start of the native
            // object. A zero determinant counts as not negative.
            __result0 = (Module1.mpd((global::gp_Mat*) _NativeInstance) < 0 ? 1 : 0);
            global::System.GC.KeepAlive(this);
            return __result0 != 0;
        }
        /// <summary>
        /// Returns True if the matrix is singular else returns False .
        /// </summary>
        public bool IsSingular()
        {
            bool __result0;
            __result0 = Module1.mpc((global::gp_Mat*) _NativeInstance);
            global::System.GC.KeepAlive(this);
            return __result0;
        }
        /// <summary>
        /// Returns the shape of the transformation.
        /// </summary>
        public TrsfForm Form()
        {
            TrsfForm __result0;
            // Reads an int at byte offset 96 straight from native memory. An enum cast accepts any
            // int, so a value that is not a defined TrsfForm member passes through as is.
            __result0 = (TrsfForm) (*(int*) (((byte*) _NativeInstance) + 96));
            global::System.GC.KeepAlive(this);
            return __result0;
        }
        /// <summary>
        /// Set the matrix form of the transformation equal to
        /// the VectorialPart of the GTrsf.
        /// </summary>
        public void SetForm()
        {
            Module1.aocv(_NativeInstance);
            global::System.GC.KeepAlive(this);
        }
        /// <summary>
        /// Modifies or Queries a single value.
        /// </summary>
        public double Value(int theRow, int theCol)
        {
            double __result0;
            __result0 = Module1.aocu(_NativeInstance, theRow, theCol);
            global::System.GC.KeepAlive(this);
            return __result0;
        }
        /// <summary>
        /// Modifies the GTrsf so that its new value is its
        /// inverse.
        /// </summary>
        public void Invert()
        {
            // Changes the object in place for every wrapper sharing the pointer. A singular
            // matrix, as reported by IsSingular, has no inverse.
            Module1.aoct(_NativeInstance);
            global::System.GC.KeepAlive(this);
        }
        /// <summary>
        /// Modifies <c>this</c> so that <c>this</c>=<c>this</c> * theT.
        /// </summary>
        public void Multiply(gp_GTrsf theT)
        {
            // Reading theT._NativeInstance throws NullReferenceException when theT is null. Matrix
            // products do not commute, so Multiply and PreMultiply usually give different results.
            Module1.aocs(_NativeInstance, theT._NativeInstance);
            global::System.GC.KeepAlive(this);
        }
        /// <summary>
        /// Modifies <c>this</c> so that <c>this</c>= theT * <c>this</c>.
        /// </summary>
        public void PreMultiply(gp_GTrsf theT)
        {
            Module1.aocr(_NativeInstance, theT._NativeInstance);
            global::System.GC.KeepAlive(this);
        }
        /// <summary>
        /// Computes <c>this</c><sup>theN</sup>
        /// </summary>
        public void Power(int theN)
        {
            // theN = 2 leaves this equal to this * this.
            Module1.aocq(_NativeInstance, theN);
            global::System.GC.KeepAlive(this);
        }
        #endregion
    }
}
