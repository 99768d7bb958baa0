using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System;
using System.Linq;

namespace TELVIBEX.Occt {
    /// <summary>
    /// Defines a Selector to sort out the information from the WorkSpace.
    /// </summary>
    public sealed unsafe class SelectMgr_ViewerSelector : Standard_Transient {
        /// <summary>
        /// Hands the pointer to Standard_Transient unchanged; this class adds no ownership of its
        /// own.
        /// </summary>
        public SelectMgr_ViewerSelector(global::SelectMgr_ViewerSelector* nativeInstance)
            : base((global::Standard_Transient*) nativeInstance)
        {
        }
        
        public new global::SelectMgr_ViewerSelector* NativeInstance
        {
            get
            {
                return (global::SelectMgr_ViewerSelector*)_NativeInstance;
            }
        }
        
        /// <summary>
        /// Returns custom pixel tolerance
        /// </summary>
        /// <returns>pixel tolerance</returns>
        public int CustomPixelTolerance()
        {
            // Reads raw memory at byte offset 384 of the native selector instead of calling native
            // code, so the offset must follow the native layout.
            int ret = *(int*)((byte*)_NativeInstance + 384);
            GC.KeepAlive(this);
            return ret;
        }
        
        /// <summary>
        /// Sets custom pixel tolerance for screen space selection.
        /// </summary>
        /// <param name="theTolerance">new pixel tolerance</param>
        public void SetPixelTolerance(int theTolerance)
        {
            // Set through a native call, not by writing the memory that CustomPixelTolerance
            // reads.
            Module1.apqt((global::SelectMgr_ViewerSelector*)_NativeInstance, theTolerance);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Returns sensitivity of picking ray in current view camera
        /// </summary>
        public double Sensitivity()
        {
            double ret = Module1.zyn((global::SelectMgr_ViewerSelector*)_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }
        
        /// <summary>
        /// Returns global selection tolerance.
        /// </summary>
        public int PixelTolerance()
        {
            int ret = Module1.zyl((global::SelectMgr_ViewerSelector*)_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }
        
        /// <summary>
        /// Gets the method to pick closest sensitive
        /// </summary>
        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public bool ToPickClosest()
        {
            bool ret = ((global::SelectMgr_ViewerSelector*)_NativeInstance)->myToPreferClosest;
            GC.KeepAlive(this);
            return ret;
        }
        
        /// <summary>
        /// Picking method amid multiple overlap sensitives
        ///  @param[in] theToPreferClosest flag indicating if closest sensitive should be returned by FlushBest()
        /// </summary>
        public void SetPickClosest([MarshalAs(UnmanagedType.U1)] bool theToPreferClosest)
        {
            ((global::SelectMgr_ViewerSelector*)_NativeInstance)->myToPreferClosest = theToPreferClosest;
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Returns the type of depth tolerance
        /// </summary>
        public SelectMgr_TypeOfDepthTolerance DepthToleranceType()
        {
            global::SelectMgr_TypeOfDepthTolerance ret = ((global::SelectMgr_ViewerSelector*)_NativeInstance)->myDepthToleranceType;
            GC.KeepAlive(this);
            // Converted by numeric value, so the managed and native enums must keep the same
            // numbering.
            return (SelectMgr_TypeOfDepthTolerance)(ret);
        }
        
        /// <summary>
        /// Returns the depth tolerance
        /// </summary>
        public double DepthTolerance()
        {
            double ret = ((global::SelectMgr_ViewerSelector*)_NativeInstance)->myDepthTolerance;
            GC.KeepAlive(this);
            return ret;
        }
        
        /// <summary>
        /// Sets the depth tolerance
        /// </summary>
        public void SetDepthTolerance(SelectMgr_TypeOfDepthTolerance theType, double theTolerance)
        {
            global::SelectMgr_ViewerSelector* __native = (global::SelectMgr_ViewerSelector*)(_NativeInstance);
            // Type and value are stored as given, with no range check; the enum is cast by number.
            __native->myDepthToleranceType = (global::SelectMgr_TypeOfDepthTolerance)(theType);
            __native->myDepthTolerance = theTolerance;
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Returns the number of selected OCC objects
        /// </summary>
        public int NbPicked()
        {
            int ret = Module1.SelectMgr_ViewerSelector_NbPicked((global::SelectMgr_ViewerSelector*)_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }
        
        /// <summary>
        /// Clears the list of selected owners, detected sensitives etc
        /// </summary>
        public void ClearPicked()
        {
            Module1.apqr((global::SelectMgr_ViewerSelector*)_NativeInstance);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Remove all selections. Clears all structures.
        /// </summary>
        public void Clear()
        {
            Module1.apqr((global::SelectMgr_ViewerSelector*)_NativeInstance);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Returns detected owners sorted from minimal to maximum depth.
        ///  If <see cref="ToPickClosest"/> is true, will return all overlapped owners from single sensitive detected.
        /// </summary>
        /// <param name="theOwners">(out) detected owners</param>
        public void ActiveOwners(AIS_NListOfEntityOwner theOwners)
        {
            // theOwners must not be null; native code fills the list passed in.
            Module1.apqj((global::SelectMgr_ViewerSelector*)_NativeInstance, (global::AIS_NListOfEntityOwner*)(theOwners.NativeInstance));
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Recomputes BVH of the selectable objects.
        /// </summary>
        public void RebuildObjectsTree()
        {
            // Same as RebuildObjectsTree(false).
            Module1.apqd((global::SelectMgr_ViewerSelector*)_NativeInstance, false);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Recomputes BVH of the selectable objects.
        /// </summary>
        /// <param name="theIsForce">forces the rebuild</param>
        public void RebuildObjectsTree([MarshalAs(UnmanagedType.U1)] bool theIsForce)
        {
            Module1.apqd((global::SelectMgr_ViewerSelector*)_NativeInstance, theIsForce);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Resets the selection activation status.
        /// </summary>
        public void ResetSelectionActivationStatus()
        {
            Module1.apqb((global::SelectMgr_ViewerSelector*)_NativeInstance);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Activates and deactivates the flag defining if the intersection of the viewing volume with the objects must be detected.
        /// </summary>
        /// <param name="theIsToAllow">new state for overlap flag</param>
        public void AllowOverlapDetection([MarshalAs(UnmanagedType.U1)] bool theIsToAllow)
        {
            Module1.apqa((global::SelectMgr_ViewerSelector*)_NativeInstance, theIsToAllow);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Sets to prebuild BVH BVH<br/> in a separate thread.<br/>
        ///  @param[in] theToPrebuild flag indicating if all BVHs should be prebuilt in a thread of myBuildBVHThreadPool thread pool
        /// </summary>
        public void SetToPrebuildBVH([MarshalAs(UnmanagedType.U1)] bool theToPrebuild)
        {
            // Passes -1 as theThreadsNum; otherwise identical to the two-argument overload.
            Module1.appu((global::SelectMgr_ViewerSelector*)_NativeInstance, theToPrebuild, -1);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Sets to prebuild BVH BVH<br/> in a separate thread.<br/>
        ///  @param[in] theToPrebuild flag indicating if all BVHs should be prebuilt in a thread of myBuildBVHThreadPool thread pool
        ///  @param[in] theThreadsNum number of threads to parallel BVH building
        /// </summary>
        public void SetToPrebuildBVH([MarshalAs(UnmanagedType.U1)] bool theToPrebuild, int theThreadsNum)
        {
            Module1.appu((global::SelectMgr_ViewerSelector*)_NativeInstance, theToPrebuild, theThreadsNum);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Waits util prebuild BVH BVH<br/> finishes a job.<br/>
        /// </summary>
        public void WaitForBVHBuild()
        {
            Module1.appt((global::SelectMgr_ViewerSelector*)_NativeInstance);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Returns true if all BVHs should be prebuilt in a separate thread
        /// </summary>
        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public bool ToPrebuildBVH()
        {
            // Reports the flag only; it does not tell whether a build has finished, which is what
            // WaitForBVHBuild is for.
            bool ret = ((global::SelectMgr_ViewerSelector*)_NativeInstance)->myToPrebuildBVH;
            GC.KeepAlive(this);
            return ret;
        }
        
        /// <summary>
        /// Always builds a new wrapper, even for a pointer that already has one.
        /// </summary>
        public static SelectMgr_ViewerSelector CreateDowncasted(global::SelectMgr_ViewerSelector* instance)
        {
            return new SelectMgr_ViewerSelector(instance);
        }
    }
}
