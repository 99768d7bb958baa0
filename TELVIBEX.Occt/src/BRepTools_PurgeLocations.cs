/*
 * Runs a location purge on a shape through the native BRepTools_PurgeLocations object and reports
 * whether it succeeded.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Resources;


namespace TELVIBEX.Occt
{
    public sealed partial class BRepTools_PurgeLocations : TELVIBEX.Occt.PurgeLocationsBase
    {
        #region Methods
        /// <summary>
        /// Recompute locations of shape components
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool Perform(TELVIBEX.Occt.TopoDS_Shape theShape)
        {
            var ret = NativePerform((global::BRepTools_PurgeLocations*)this.NativeInstance, theShape.NativeInstance);
            // Keeps the wrapper reachable until the native call returns, so the finalizer cannot
            // free the native object mid-call.
            System.GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Returns True if computation was successful
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDone()
        {
            // Both Perform's returned value and this result come from the same native object.
            var ret = NativeIsDone((global::BRepTools_PurgeLocations*)this.NativeInstance);
            System.GC.KeepAlive(this);
            return ret;
        }
        #endregion
    }
}
