namespace TELVIBEX.Occt
{
    using System.Runtime.CompilerServices;
    
    /// <summary>
    /// Provides functions for elementary mathematical projections:    - projection of 3D points on curves or surfaces,    - projection of 3D curves on surfaces.
    /// </summary>
    public sealed partial class ProjLib : ProjLibBase
    {
        /// <summary>
        /// Borrows the native object, which is never deleted here, so the referenced storage must
        /// outlive this wrapper.
        /// </summary>
        internal unsafe ProjLib(ref global::ProjLib nativeInstance) : 
                base(((global::ProjLib*)(Unsafe.AsPointer(ref nativeInstance))), false)
        {
        }

        /// <summary>
        /// Takes ownership; the native object is deleted on Dispose or finalization.
        /// </summary>
        internal unsafe ProjLib(global::ProjLib* nativeInstance) : 
                base(nativeInstance, true)
        {
        }
        
        internal unsafe global::ProjLib* NativeInstance
        {
            get
            {
                return this._NativeInstance;
            }
        }
    }
}
