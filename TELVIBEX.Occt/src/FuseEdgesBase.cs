/*
 * Holds a native BRepLib_FuseEdges pointer under the same ownership and dispose pattern. Its
 * DeleteInstance frees the object in two calls, Module1.rst and then Module1.aiop. A wrapper built
 * with deleteOnFinalize false, or through the InitMode constructor, never reaches those calls with
 * a live pointer.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;
    
    public abstract class FuseEdgesBase : System.IDisposable
    {
        /// <summary>
        /// Protected, so derived classes can read and replace the pointer directly.
        /// </summary>
        protected unsafe global::BRepLib_FuseEdges* _NativeInstance;
        protected bool _DeleteOnFinalize;

        protected virtual unsafe void DeleteInstance()
        {
            global::BRepLib_FuseEdges* nullInstance = (global::BRepLib_FuseEdges*)0;
            global::BRepLib_FuseEdges* instance = this._NativeInstance;
            if ((instance != nullInstance))
            {
                // Copies the pointer to a local, calls Module1.rst and then Module1.aiop, the same
                // release call BRepLibBase uses, and only after both calls clears the field.
                global::BRepLib_FuseEdges* toDelete = (global::BRepLib_FuseEdges*)0;
                toDelete = instance;
                Module1.rst(toDelete);
                Module1.aiop(((void*)(toDelete)));
                this._NativeInstance = nullInstance;
            }
        }

        /// <summary>
        /// Public constructor; the first two assignments are overwritten by the arguments.
        /// </summary>
        public unsafe FuseEdgesBase(global::BRepLib_FuseEdges* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            global::BRepLib_FuseEdges* nullInstance = (global::BRepLib_FuseEdges*)0;
            this._NativeInstance = nullInstance;
            this._DeleteOnFinalize = true;
            this._NativeInstance = instance;
            this._DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Builds an empty wrapper: the pointer stays null, IsDisposed is true at once, and
        /// disposing it calls neither rst nor aiop.
        /// </summary>
        public unsafe FuseEdgesBase(InitMode init)
        {
            global::BRepLib_FuseEdges* nullInstance = (global::BRepLib_FuseEdges*)0;
            this._NativeInstance = nullInstance;
            this._DeleteOnFinalize = true;
        }

        private unsafe void ReleaseNativeInstance()
        {
            byte isReleased;
            if (((this != null) && (this._NativeInstance != ((global::BRepLib_FuseEdges*)0))))
            {
                isReleased = ((byte)(0));
            }
            else
            {
                isReleased = ((byte)(1));
            }
            if ((isReleased == 0))
            {
                // Ownership only decides whether the two-step delete runs; the field is nulled in
                // either case.
                if (this._DeleteOnFinalize)
                {
                    this.DeleteInstance();
                }
                global::BRepLib_FuseEdges* nullInstance = (global::BRepLib_FuseEdges*)0;
                this._NativeInstance = nullInstance;
            }
        }

        public unsafe bool IsDisposed()
        {
            byte isReleased;
            if (((this != null) && (this._NativeInstance != ((global::BRepLib_FuseEdges*)0))))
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
            // null gives false.
            if (base.GetType().IsInstanceOfType(obj))
            {
                System.GC.KeepAlive(this);
                return (this._NativeInstance == ((TELVIBEX.Occt.FuseEdgesBase)(obj))._NativeInstance);
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            global::BRepLib_FuseEdges* instance = this._NativeInstance;
            // Keeps the low 32 bits of the pointer in a 64-bit process, and gives 0 after release.
            return ((int)(instance));
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            this.ReleaseNativeInstance();
        }

        public void Dispose()
        {
            // The explicit release path, after which the finalizer is suppressed so the two-step
            // delete cannot run twice.
            this.Dispose(true);
            System.GC.SuppressFinalize(this);
            System.GC.KeepAlive(this);
        }
        /// <summary>
        /// Runs only for wrappers that were never disposed, and frees owned objects through the
        /// same two calls.
        /// </summary>
        ~FuseEdgesBase()
        {
            this.Dispose(false);
        }

        public enum InitMode
        {
            Uninitialized = 0,
        }
    }
}
