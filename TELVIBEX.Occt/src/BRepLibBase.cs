/*
 * Owns or borrows one native BRepLib pointer and implements the dispose pattern around it. A
 * constructor sets the pointer, and ReleaseNativeInstance clears it on Dispose or finalization.
 * The native object is freed through DeleteInstance only when _DeleteOnFinalize is true. Equals,
 * GetHashCode and IsDisposed all read the same field.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;
    
    public abstract class BRepLibBase : System.IDisposable
    {
        /// <summary>
        /// Null means the pointer was released or never set, and every member treats null as the
        /// released state.
        /// </summary>
        private protected unsafe global::BRepLib* _NativeInstance;
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// The field is cleared after freeing, so a second call finds null and does nothing, and
        /// the same pointer is never passed to Module1.aiop twice.
        /// </summary>
        protected virtual unsafe void DeleteInstance()
        {
            global::BRepLib* nullInstance = (global::BRepLib*)0;
            global::BRepLib* instance = this._NativeInstance;
            if ((instance != nullInstance))
            {
                global::BRepLib* toDelete = (global::BRepLib*)0;
                toDelete = instance;
                Module1.aiop(((void*)(toDelete)));
                this._NativeInstance = nullInstance;
            }
        }

        internal unsafe BRepLibBase(global::BRepLib* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            global::BRepLib* nullInstance = (global::BRepLib*)0;
            this._NativeInstance = nullInstance;
            // The first two assignments are overwritten at once, so the final state is the given
            // pointer and ownership flag.
            this._DeleteOnFinalize = true;
            this._NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Builds an empty wrapper whose pointer stays null, so IsDisposed returns true at once and
        /// Dispose has nothing to free.
        /// </summary>
        public unsafe BRepLibBase(InitMode init)
        {
            global::BRepLib* nullInstance = (global::BRepLib*)0;
            this._NativeInstance = nullInstance;
            this._DeleteOnFinalize = true;
        }

        private unsafe void ReleaseNativeInstance()
        {
            byte isReleased;
            // The this != null test always holds inside an instance method, so only the pointer
            // test decides the outcome.
            if (((this != null) && (this._NativeInstance != ((global::BRepLib*)0))))
            {
                isReleased = ((byte)(0));
            }
            else
            {
                isReleased = ((byte)(1));
            }
            if ((isReleased == 0))
            {
                if (this._DeleteOnFinalize)
                {
                    this.DeleteInstance();
                }
                // Non-owning wrappers also reach this point, so they drop the pointer without
                // freeing it.
                global::BRepLib* nullInstance = (global::BRepLib*)0;
                this._NativeInstance = nullInstance;
            }
        }

        public unsafe bool IsDisposed()
        {
            byte isReleased;
            if (((this != null) && (this._NativeInstance != ((global::BRepLib*)0))))
            {
                isReleased = ((byte)(0));
            }
            else
            {
                isReleased = ((byte)(1));
            }
            return (isReleased != 0);
        }

        public override unsafe bool Equals(object obj)
        {
            // Accepts obj only if it is an instance of this object's runtime type or a subtype;
            // null fails that test and gives false. Two accepted wrappers are equal when they hold
            // the same native pointer.
            if (base.GetType().IsInstanceOfType(obj))
            {
                System.GC.KeepAlive(this);
                return (this._NativeInstance == ((TELVIBEX.Occt.BRepLibBase)(obj))._NativeInstance);
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            global::BRepLib* instance = this._NativeInstance;
            // Casting the pointer to int keeps only its low 32 bits in a 64-bit process. Equal
            // pointers still give equal hashes, and a released wrapper hashes to 0, so the hash
            // changes across Dispose.
            return ((int)(instance));
        }

        /// <summary>
        /// The disposing flag is ignored, so Dispose and the finalizer release the pointer the same
        /// way.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            this.ReleaseNativeInstance();
        }

        public void Dispose()
        {
            this.Dispose(true);
            // SuppressFinalize stops the finalizer from releasing a second time after an explicit
            // Dispose. KeepAlive keeps this object reachable until the release has finished.
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }
        ~BRepLibBase()
        {
            this.Dispose(false);
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }
}
