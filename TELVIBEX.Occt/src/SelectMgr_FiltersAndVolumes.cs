/*
 * Wraps native selection-manager objects in managed classes that hold a raw native pointer,
 * forward calls to Module1 functions and read some fields at fixed byte offsets. The wrapped
 * objects are filters, intersectors and frustums, a view clip range, a selecting-volume manager, a
 * BVH thread pool, selectable objects, sort criteria and a selectable-object set. A wrapper for a
 * native pointer of a general type comes from CreateDowncasted, which runs Module1.ajbs tests in
 * order and builds the first matching subclass wrapper, handing off to that subclass's own
 * CreateDowncasted where it branches further. Transient-derived wrappers keep their pointer in the
 * inherited _NativeInstance. The ViewClipRange, SortCriterion and SelectableObjectSet wrappers
 * derive from IDisposable bases that own the pointer and destroy it on release only when built
 * with deleteOnFinalize true.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Root filter wrapper; every filter subclass below ultimately derives from it and shares the
    /// single pointer held by the Standard_Transient base.
    /// </summary>
    public unsafe class SelectMgr_Filter : Standard_Transient
    {
        /// <summary>
        /// Internal, so only code in this assembly can wrap a pointer directly; the pointer goes up
        /// to the base cast to Standard_Transient* with no check.
        /// </summary>
        internal unsafe SelectMgr_Filter(global::SelectMgr_Filter* nativeInstance) : base((global::Standard_Transient*) nativeInstance)
        {
        }

        /// <summary>
        /// Hides the base accessor with the same stored pointer cast to the filter type; the cast
        /// is only meaningful when the native object really is a SelectMgr_Filter.
        /// </summary>
        internal new unsafe global::SelectMgr_Filter* NativeInstance
        {
            get { return (global::SelectMgr_Filter*) _NativeInstance; }
        }
        /// <summary>
        /// Runs nine Module1.ajbs tests in the listed order, each pairing the instance with a value
        /// from a different Module1 function, and the first that returns true hands the pointer to
        /// that subclass's CreateDowncasted, so reordering these lines can change which wrapper
        /// comes back. A null pointer gives null.
        /// </summary>
        internal static unsafe SelectMgr_Filter CreateDowncasted(global::SelectMgr_Filter* instance)
        {
            if (instance == null) return null;
            // A true result leads into SelectMgr_CompositionFilter.CreateDowncasted, which runs
            // three more tests; for example a pointer passing this test and then the aptb test
            // there comes back as a SelectMgr_OrFilter.
            if (Module1.ajbs((global::Standard_Transient*) instance, Module1.apto())) return SelectMgr_CompositionFilter.CreateDowncasted((global::SelectMgr_CompositionFilter*) instance);
            if (Module1.ajbs((global::Standard_Transient*) instance, Module1.aptn())) return StdSelect_EdgeFilter.CreateDowncasted((global::StdSelect_EdgeFilter*) instance);
            if (Module1.ajbs((global::Standard_Transient*) instance, Module1.aptm())) return StdSelect_FaceFilter.CreateDowncasted((global::StdSelect_FaceFilter*) instance);
            if (Module1.ajbs((global::Standard_Transient*) instance, Module1.aptl())) return StdSelect_ShapeTypeFilter.CreateDowncasted((global::StdSelect_ShapeTypeFilter*) instance);
            if (Module1.ajbs((global::Standard_Transient*) instance, Module1.aptk())) return AIS_AttributeFilter.CreateDowncasted((global::AIS_AttributeFilter*) instance);
            if (Module1.ajbs((global::Standard_Transient*) instance, Module1.aptj())) return AIS_BadEdgeFilter.CreateDowncasted((global::AIS_BadEdgeFilter*) instance);
            if (Module1.ajbs((global::Standard_Transient*) instance, Module1.apti())) return AIS_C0RegularityFilter.CreateDowncasted((global::AIS_C0RegularityFilter*) instance);
            if (Module1.ajbs((global::Standard_Transient*) instance, Module1.apth())) return AIS_ExclusionFilter.CreateDowncasted((global::AIS_ExclusionFilter*) instance);
            if (Module1.ajbs((global::Standard_Transient*) instance, Module1.aptg())) return AIS_TypeFilter.CreateDowncasted((global::AIS_TypeFilter*) instance);
            // Reached only after all nine tests return false; the result is a plain
            // SelectMgr_Filter wrapper.
            return new SelectMgr_Filter(instance);
        }

    }

    public unsafe partial class SelectMgr_CompositionFilter : SelectMgr_Filter
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe SelectMgr_CompositionFilter(global::SelectMgr_CompositionFilter* nativeInstance) : base((global::SelectMgr_Filter*)nativeInstance)
        {
        }

        /// <summary>
        /// Same pointer as the base holds, cast to SelectMgr_CompositionFilter*; unlike the
        /// SelectMgr_Filter accessor, this one is public.
        /// </summary>
        public new unsafe global::SelectMgr_CompositionFilter* NativeInstance
        {
            get { return (global::SelectMgr_CompositionFilter*) _NativeInstance; }
        }
        [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool IsEmpty()
        {
            // The bool comes straight from Module1.aptf, and no managed state is consulted.
            var __result0 = Module1.aptf((global::SelectMgr_CompositionFilter*) _NativeInstance);
            // Keeps this wrapper reachable until aptf has returned, so the collector cannot
            // finalize it while native code still uses its pointer; the other wrapper methods end
            // with the same call for the same reason.
            GC.KeepAlive(this);
            return __result0;
        }

        /// <summary>
        /// Forwards to Module1.ajxu; nothing is cached on the managed side, so IsEmpty afterwards
        /// reports whatever the native call left.
        /// </summary>
        public unsafe void Clear()
        {
            Module1.ajxu((global::SelectMgr_CompositionFilter*) _NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Second-level dispatcher: tests aptd, aptc and aptb in that order and wraps the first
        /// match with new, since the And, AndOr and Or filter classes are sealed and branch no
        /// further. A null pointer gives null, and no match gives a plain
        /// SelectMgr_CompositionFilter.
        /// </summary>
        public static unsafe SelectMgr_CompositionFilter CreateDowncasted(global::SelectMgr_CompositionFilter* instance)
        {
            if (instance == null) return null;
            if (Module1.ajbs((global::Standard_Transient*) instance, Module1.aptd())) return new SelectMgr_AndFilter((global::SelectMgr_AndFilter*) instance);
            if (Module1.ajbs((global::Standard_Transient*) instance, Module1.aptc())) return new SelectMgr_AndOrFilter((global::SelectMgr_AndOrFilter*) instance);
            if (Module1.ajbs((global::Standard_Transient*) instance, Module1.aptb())) return new SelectMgr_OrFilter((global::SelectMgr_OrFilter*) instance);
            return new SelectMgr_CompositionFilter(instance);
        }

    }

    public sealed unsafe partial class SelectMgr_AndFilter : SelectMgr_CompositionFilter
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal unsafe SelectMgr_AndFilter(global::SelectMgr_AndFilter* nativeInstance) : base((global::SelectMgr_CompositionFilter*)nativeInstance)
        {
        }

        /// <summary>
        /// Internal cast of the shared pointer, so outside code sees only the public
        /// CompositionFilter accessor.
        /// </summary>
        internal new unsafe global::SelectMgr_AndFilter* NativeInstance
        {
            get { return (global::SelectMgr_AndFilter*) _NativeInstance; }
        }

        /// <summary>
        /// Runs no tests; the caller has already chosen the type, so this only wraps the pointer.
        /// </summary>
        internal static unsafe SelectMgr_AndFilter CreateDowncasted(global::SelectMgr_AndFilter* instance)
        {
            return new SelectMgr_AndFilter(instance);
        }

    }

    public sealed unsafe partial class SelectMgr_AndOrFilter : SelectMgr_CompositionFilter
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe SelectMgr_AndOrFilter(global::SelectMgr_AndOrFilter* nativeInstance) : base((global::SelectMgr_CompositionFilter*)nativeInstance)
        {
        }

        public new unsafe global::SelectMgr_AndOrFilter* NativeInstance
        {
            get { return (global::SelectMgr_AndOrFilter*) _NativeInstance; }
        }
        /// <summary>
        /// Reads a 4-byte int at byte offset 32 of the native object, with no native call, and
        /// casts it to SelectMgr_FilterType. The offset must match the native layout, and the cast
        /// does no range check, so a stored number with no enum member comes back as an undefined
        /// enum value.
        /// </summary>
        public unsafe SelectMgr_FilterType FilterType()
        {
            var __result0 = *((int*) (((nint) _NativeInstance) + 32));
            GC.KeepAlive(this);
            return (SelectMgr_FilterType) __result0;
        }

        /// <summary>
        /// Writes the enum's integer value into the same 4 bytes at offset 32 that FilterType
        /// reads, so the value set here is what FilterType next returns unless native code changes
        /// it.
        /// </summary>
        public unsafe void SetFilterType(SelectMgr_FilterType theFilterType)
        {
            *((int*) (((nint) _NativeInstance) + 32)) = (int) theFilterType;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Wraps without tests, like the AndFilter version, but is public.
        /// </summary>
        public static unsafe SelectMgr_AndOrFilter CreateDowncasted(global::SelectMgr_AndOrFilter* instance)
        {
            return new SelectMgr_AndOrFilter(instance);
        }

    }

    /// <summary>
    /// Sealed wrapper, so its CreateDowncasted never branches.
    /// </summary>
    public sealed unsafe class SelectMgr_FrustumBuilder : Standard_Transient
    {
        public unsafe SelectMgr_FrustumBuilder(global::SelectMgr_FrustumBuilder* nativeInstance) : base((global::Standard_Transient*) nativeInstance)
        {
        }

        public new unsafe global::SelectMgr_FrustumBuilder* NativeInstance
        {
            get { return (global::SelectMgr_FrustumBuilder*) _NativeInstance; }
        }

        /// <summary>
        /// Width and height go to Module1.apsw unchanged; zero or negative sizes are not checked on
        /// this side.
        /// </summary>
        public unsafe void SetWindowSize(int theWidth, int theHeight)
        {
            Module1.apsw((global::SelectMgr_FrustumBuilder*) _NativeInstance, theWidth, theHeight);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Forwards the four doubles to apsv in the order x, y, width, height.
        /// </summary>
        public unsafe void SetViewport(double theX, double theY, double theWidth, double theHeight)
        {
            Module1.apsv((global::SelectMgr_FrustumBuilder*) _NativeInstance, theX, theY, theWidth, theHeight);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Argument-free call to apsu.
        /// </summary>
        public unsafe void InvalidateViewport()
        {
            Module1.apsu((global::SelectMgr_FrustumBuilder*) _NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Reads the native pointers of both SelectMgr_Vec3 arguments before the call, so a null
        /// argument throws NullReferenceException before any native code runs; the double from apss
        /// is returned unchanged.
        /// </summary>
        public unsafe double SignedPlanePntDist(SelectMgr_Vec3 theEq, SelectMgr_Vec3 thePnt)
        {
            var __result0 = Module1.apss((global::SelectMgr_FrustumBuilder*) _NativeInstance, theEq.NativeInstance, thePnt.NativeInstance);
            GC.KeepAlive(this);
            return __result0;
        }

        public static unsafe SelectMgr_FrustumBuilder CreateDowncasted(global::SelectMgr_FrustumBuilder* instance)
        {
            return new SelectMgr_FrustumBuilder(instance);
        }

    }

    /// <summary>
    /// Owns or borrows a native SelectMgr_ViewClipRange pointer. _DeleteOnFinalize decides whether
    /// release destroys the native object or only forgets the pointer.
    /// </summary>
    public unsafe abstract class NativeViewClipRangeBase : IDisposable
    {
        /// <summary>
        /// Null means either that the InitMode constructor was used or that the pointer has been
        /// released; IsDisposed and ReleaseNativeInstance treat both cases alike.
        /// </summary>
        protected global::SelectMgr_ViewClipRange* _NativeInstance;
        /// <summary>
        /// Read only in ReleaseNativeInstance; it is not consulted again after the pointer has been
        /// cleared.
        /// </summary>
        protected bool _DeleteOnFinalize;
        /// <summary>
        /// Calls Module1.mgf on the pointer viewed as global::std.aws*, then Module1.delete with
        /// size 32, then clears the field, so a repeated call finds null and does nothing.
        /// </summary>
        protected virtual void DeleteInstance()
        {
            global::SelectMgr_ViewClipRange* ptr0, ptr1 = _NativeInstance;
            if (ptr1 != null)
            {
                ptr0 = ptr1;
                Module1.mgf((global::std.aws*) ptr0);
                Module1.delete((void*) ptr0, 32u);
                _NativeInstance = null;
            }    
        }
        /// <summary>
        /// The first two assignments are overwritten at once, so the resulting state depends only
        /// on the two arguments.
        /// </summary>
        public unsafe NativeViewClipRangeBase(global::SelectMgr_ViewClipRange* instance, [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Finalizer path: Dispose(false) ends in ReleaseNativeInstance, so an owning wrapper that
        /// was never disposed still destroys its native object when collected.
        /// </summary>
        ~NativeViewClipRangeBase()
        {
            Dispose(false);
        }

        /// <summary>
        /// Returns early on a null pointer, deletes only when owning, and always clears the field
        /// afterwards, so a non-owning wrapper just drops its reference and a second release is a
        /// no-op.
        /// </summary>
        private unsafe void ReleaseNativeInstance()
        {
            if (this == null || _NativeInstance == null)
                return;
            if (_DeleteOnFinalize) DeleteInstance();
            _NativeInstance = null;
        }
        [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            // True after release, after the InitMode constructor, or when a null pointer was
            // passed in.
            return this == null || _NativeInstance == null;
        }

        [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            // Equality is by native pointer, not by wrapper: obj must be an instance of this
            // object's runtime type, and a null obj fails that test and gives false. Two wrappers
            // created separately for one native object compare equal.
            if (this.GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeViewClipRangeBase) obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            // Derived from the pointer value, so wrappers equal under Equals share a hash code; a
            // released wrapper hashes to 0.
            return ((int) _NativeInstance);
        }
        protected virtual void Dispose([global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
        {
            // The disposing flag is ignored; explicit Dispose and finalization go through the same
            // release.
            ReleaseNativeInstance();
        }

        public void Dispose()
        {
            Dispose(true);
            // Stops the finalizer from running a second release after an explicit Dispose.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        /// <summary>
        /// Builds a wrapper with no native object, so IsDisposed is true from the start; ownership
        /// defaults to true.
        /// </summary>
        public unsafe NativeViewClipRangeBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        public enum InitMode
        {
            /// <summary>
            /// Sole member; it only selects the uninitialized constructor.
            /// </summary>
            Uninitialized,
        }

    }

    public sealed unsafe class SelectMgr_ViewClipRange : NativeViewClipRangeBase
    {
        /// <summary>
        /// Passes deleteOnFinalize false, so Dispose and finalization never destroy the native clip
        /// range; the native object must stay alive as long as this wrapper is used.
        /// </summary>
        public unsafe SelectMgr_ViewClipRange(global::SelectMgr_ViewClipRange* nativeInstance) : base(nativeInstance, false)
        {
        }

        public unsafe global::SelectMgr_ViewClipRange* NativeInstance
        {
            // Returns the raw pointer, which is null once the wrapper is disposed.
            get { return _NativeInstance; }
        }
        [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool IsClipped(double theDepth)
        {
            // theDepth goes to aabl unchanged, and its bool is returned as is.
            var __result0 = Module1.aabl(_NativeInstance, theDepth);
            GC.KeepAlive(this);
            return __result0;
        }

        public unsafe void SetVoid()
        {
            // Argument-free call to aact on the native range.
            Module1.aact(_NativeInstance);
            GC.KeepAlive(this);
        }

        public unsafe void AddClipSubRange(Bnd_Range theRange)
        {
            // The Bnd_Range pointer is read first, so a null theRange throws before the native
            // call.
            var arg0 = theRange.NativeInstance;
            // Passes the clip range's own pointer viewed as global::std.aws*, the same view
            // DeleteInstance uses with mgf, together with the range pointer.
            Module1.InsertAtEndOrReallocate((global::std.aws*) _NativeInstance, arg0);
            GC.KeepAlive(this);
        }

    }

    public unsafe class SelectMgr_BaseIntersector : Standard_Transient
    {
        public unsafe SelectMgr_BaseIntersector(global::SelectMgr_BaseIntersector* nativeInstance) : base((global::Standard_Transient*) nativeInstance)
        {
        }

        public new unsafe global::SelectMgr_BaseIntersector* NativeInstance
        {
            get { return (global::SelectMgr_BaseIntersector*) _NativeInstance; }
        }
        public unsafe SelectMgr_SelectionType GetSelectionType()
        {
            // Reads a 4-byte int at byte offset 12, with no native call, and casts it to
            // SelectMgr_SelectionType without a range check; it is correct only while that offset
            // matches the native layout.
            var __result0 = *((int*) (((nint) _NativeInstance) + 12));
            GC.KeepAlive(this);
            return (SelectMgr_SelectionType) __result0;
        }

        /// <summary>
        /// Two tests in order: apso wraps directly as an axis intersector, and apsn hands off to
        /// SelectMgr_BaseFrustum.CreateDowncasted. For example, a pointer failing apso, passing
        /// apsn and then failing apsj but passing apsi becomes a SelectMgr_TriangularFrustum.
        /// </summary>
        public static unsafe SelectMgr_BaseIntersector CreateDowncasted(global::SelectMgr_BaseIntersector* instance)
        {
            if (instance == null) return null;
            if (Module1.ajbs((global::Standard_Transient*) instance, Module1.apso())) return new SelectMgr_AxisIntersector((global::SelectMgr_AxisIntersector*) instance);
            if (Module1.ajbs((global::Standard_Transient*) instance, Module1.apsn())) return SelectMgr_BaseFrustum.CreateDowncasted((global::SelectMgr_BaseFrustum*) instance);
            return new SelectMgr_BaseIntersector(instance);
        }

    }

    public sealed unsafe partial class SelectMgr_AxisIntersector : SelectMgr_BaseIntersector
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe SelectMgr_AxisIntersector(global::SelectMgr_AxisIntersector* nativeInstance) : base((global::SelectMgr_BaseIntersector*)nativeInstance)
        {
        }

        public new unsafe global::SelectMgr_AxisIntersector* NativeInstance
        {
            get { return (global::SelectMgr_AxisIntersector*) _NativeInstance; }
        }

        /// <summary>
        /// Sealed type, so it wraps without tests.
        /// </summary>
        public static unsafe SelectMgr_AxisIntersector CreateDowncasted(global::SelectMgr_AxisIntersector* instance)
        {
            return new SelectMgr_AxisIntersector(instance);
        }

    }

    public unsafe partial class SelectMgr_BaseFrustum : SelectMgr_BaseIntersector
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe SelectMgr_BaseFrustum(global::SelectMgr_BaseFrustum* nativeInstance) : base((global::SelectMgr_BaseIntersector*)nativeInstance)
        {
        }

        public new unsafe global::SelectMgr_BaseFrustum* NativeInstance
        {
            get { return (global::SelectMgr_BaseFrustum*) _NativeInstance; }
        }

        /// <summary>
        /// Tests apsj, then apsi, and the first true result decides; null gives null, and no match
        /// gives a plain SelectMgr_BaseFrustum.
        /// </summary>
        public static unsafe SelectMgr_BaseFrustum CreateDowncasted(global::SelectMgr_BaseFrustum* instance)
        {
            if (instance == null) return null;
            if (Module1.ajbs((global::Standard_Transient*) instance, Module1.apsj())) return new SelectMgr_RectangularFrustum((global::SelectMgr_RectangularFrustum*) instance);
            if (Module1.ajbs((global::Standard_Transient*) instance, Module1.apsi())) return new SelectMgr_TriangularFrustum((global::SelectMgr_TriangularFrustum*) instance);
            return new SelectMgr_BaseFrustum(instance);
        }

    }

    public sealed unsafe class SelectMgr_SelectingVolumeManager : SelectBasics_SelectingVolumeManager
    {
        /// <summary>
        /// Reuses the pointer held by SelectBasics_SelectingVolumeManager, cast to this type.
        /// </summary>
        public new unsafe global::SelectMgr_SelectingVolumeManager* NativeInstance
        {
            get { return (global::SelectMgr_SelectingVolumeManager*) _NativeInstance; }
        }

        /// <summary>
        /// The points array is dereferenced for its native pointer first, so a null array throws
        /// before apsf runs.
        /// </summary>
        public unsafe void InitPolylineSelectingVolume(TColgp_Array1OfPnt2d thePoints)
        {
            var arg0 = thePoints.NativeInstance;
            Module1.apsf((global::SelectMgr_SelectingVolumeManager*) _NativeInstance, arg0);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Both BuildSelectingVolume overloads call Module1.apru; this one passes the points array,
        /// and the parameterless one below passes nothing.
        /// </summary>
        public unsafe void BuildSelectingVolume(TColgp_Array1OfPnt2d thePoints)
        {
            var arg0 = thePoints.NativeInstance;
            Module1.apru((global::SelectMgr_SelectingVolumeManager*) _NativeInstance, arg0);
            GC.KeepAlive(this);
        }

        public unsafe void BuildSelectingVolume()
        {
            Module1.apru((global::SelectMgr_SelectingVolumeManager*) _NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Same argument order as FrustumBuilder.SetViewport, forwarded to apsa.
        /// </summary>
        public unsafe void SetViewport(double theX, double theY, double theWidth, double theHeight)
        {
            Module1.apsa((global::SelectMgr_SelectingVolumeManager*) _NativeInstance, theX, theY, theWidth, theHeight);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The int tolerance is passed to aprz without range checking.
        /// </summary>
        public unsafe void SetPixelTolerance(int theTolerance)
        {
            Module1.aprz((global::SelectMgr_SelectingVolumeManager*) _NativeInstance, theTolerance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Width and height go to aprx unchanged.
        /// </summary>
        public unsafe void SetWindowSize(int theWidth, int theHeight)
        {
            Module1.aprx((global::SelectMgr_SelectingVolumeManager*) _NativeInstance, theWidth, theHeight);
            GC.KeepAlive(this);
        }

        public unsafe void SetViewClipping(SelectMgr_SelectingVolumeManager theOther)
        {
            // Reads the other manager's protected field directly, which is allowed because both
            // objects are of this class; a null theOther throws before the native call.
            Module1.aprw((global::SelectMgr_SelectingVolumeManager*) _NativeInstance, (global::SelectMgr_SelectingVolumeManager*) theOther._NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// aprv returns a native point pointer; a non-null one is wrapped as a Pnt, and a null one
        /// yields default(Pnt).
        /// </summary>
        public unsafe Pnt GetVertices()
        {
            var __result0 = Module1.aprv((global::SelectMgr_SelectingVolumeManager*) _NativeInstance);
            Pnt ret = default;
            if (__result0 != null)
                ret = new Pnt(__result0);
            GC.KeepAlive(this);
            // When __result0 is null, ret is still default, so both branches return the same thing
            // as ret.
            return __result0 != null ? ret : default;
        }

    }

    /// <summary>
    /// Sealed wrapper whose two methods each forward to one argument-free Module1 call.
    /// </summary>
    public sealed unsafe class SelectMgr_BVHThreadPool : Standard_Transient
    {
        public unsafe SelectMgr_BVHThreadPool(global::SelectMgr_BVHThreadPool* nativeInstance) : base((global::Standard_Transient*) nativeInstance)
        {
        }

        public new unsafe global::SelectMgr_BVHThreadPool* NativeInstance
        {
            get { return (global::SelectMgr_BVHThreadPool*) _NativeInstance; }
        }

        public unsafe void StopThreads()
        {
            // Forwards to aprs; the wrapper adds no ordering rule between this and WaitThreads.
            Module1.aprs((global::SelectMgr_BVHThreadPool*) _NativeInstance);
            GC.KeepAlive(this);
        }

        public unsafe void WaitThreads()
        {
            // Forwards to aprr.
            Module1.aprr((global::SelectMgr_BVHThreadPool*) _NativeInstance);
            GC.KeepAlive(this);
        }

        public static unsafe SelectMgr_BVHThreadPool CreateDowncasted(global::SelectMgr_BVHThreadPool* instance)
        {
            return new SelectMgr_BVHThreadPool(instance);
        }

    }

    public unsafe partial class SelectMgr_SelectableObject : PrsMgr_PresentableObject
    {
        /// <summary>
        /// Protected parameterless constructor for subclasses; it passes no native pointer.
        /// </summary>
        protected SelectMgr_SelectableObject() { }

        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe SelectMgr_SelectableObject(global::SelectMgr_SelectableObject* nativeInstance) : base((global::PrsMgr_PresentableObject*)nativeInstance)
        {
        }

        public new unsafe global::SelectMgr_SelectableObject* NativeInstance
        {
            get { return (global::SelectMgr_SelectableObject*) _NativeInstance; }
        }

        /// <summary>
        /// Both RecomputePrimitives overloads call aprp; this one passes theMode, and the other
        /// passes no mode.
        /// </summary>
        public unsafe void RecomputePrimitives(int theMode)
        {
            Module1.aprp((global::SelectMgr_SelectableObject*) _NativeInstance, theMode);
            GC.KeepAlive(this);
        }

        public unsafe void RecomputePrimitives()
        {
            Module1.aprp((global::SelectMgr_SelectableObject*) _NativeInstance);
            GC.KeepAlive(this);
        }

        public unsafe void ClearSelections()
        {
            // default for bool is false, so this is the same as calling ClearSelections(false).
            Module1.aprn((global::SelectMgr_SelectableObject*) _NativeInstance, default);
            GC.KeepAlive(this);
        }

        public unsafe void ClearSelections([global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool update)
        {
            Module1.aprn((global::SelectMgr_SelectableObject*) _NativeInstance, update);
            GC.KeepAlive(this);
        }

        [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool HasSelection(int theMode)
        {
            // theMode goes to zzx unchanged.
            var __result0 = Module1.zzx((global::SelectMgr_SelectableObject*) _NativeInstance, theMode);
            GC.KeepAlive(this);
            return __result0;
        }

        public unsafe int GlobalSelectionMode()
        {
            // Reads an int at byte offset 268 of the native object with no native call; the value
            // is right only while that offset matches the native layout.
            var __result0 = *((int*) (((nint) _NativeInstance) + 268));
            GC.KeepAlive(this);
            return __result0;
        }

        /// <summary>
        /// A single test (apri): a match goes on to AIS_InteractiveObject.CreateDowncasted,
        /// otherwise a plain SelectMgr_SelectableObject; null gives null.
        /// </summary>
        public static unsafe SelectMgr_SelectableObject CreateDowncasted(global::SelectMgr_SelectableObject* instance)
        {
            if (instance == null) return null;
            if (Module1.ajbs((global::Standard_Transient*) instance, Module1.apri())) return AIS_InteractiveObject.CreateDowncasted((global::AIS_InteractiveObject*) instance);
            return new SelectMgr_SelectableObject(instance);
        }

    }

    /// <summary>
    /// Same ownership and release pattern as NativeViewClipRangeBase, for SelectMgr_SortCriterion
    /// pointers.
    /// </summary>
    public unsafe abstract class NativeSortCriterionBase : IDisposable
    {
        protected global::SelectMgr_SortCriterion* _NativeInstance;
        protected bool _DeleteOnFinalize;
        /// <summary>
        /// Calls Module1.mho on the pointer viewed as global::opencascade.axp*, then Module1.aiop,
        /// then clears the field so a repeated call does nothing.
        /// </summary>
        protected virtual void DeleteInstance()
        {
            global::SelectMgr_SortCriterion* ptr0, ptr1 = _NativeInstance;
            if (ptr1 != null)
            {
                ptr0 = ptr1;
                Module1.mho((global::opencascade.axp*) ptr0);
                Module1.aiop((void*) ptr0);
                _NativeInstance = null;
            }    
        }
        /// <summary>
        /// The first two assignments are overwritten, so only the arguments matter.
        /// </summary>
        public unsafe NativeSortCriterionBase(global::SelectMgr_SortCriterion* instance, [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        ~NativeSortCriterionBase()
        {
            Dispose(false);
        }

        /// <summary>
        /// Deletes only when owning, and always clears the pointer, so repeated releases are
        /// harmless.
        /// </summary>
        private unsafe void ReleaseNativeInstance()
        {
            if (this == null || _NativeInstance == null)
                return;
            if (_DeleteOnFinalize) DeleteInstance();
            _NativeInstance = null;
        }
        [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            return this == null || _NativeInstance == null;
        }

        [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            // Compares native pointers when obj is an instance of this object's runtime type;
            // anything else, including null, gives false.
            if (this.GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeSortCriterionBase) obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            // Hash from the pointer value; 0 once released.
            return ((int) _NativeInstance);
        }
        protected virtual void Dispose([global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        /// <summary>
        /// Releases, then suppresses finalization so release cannot run twice.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        /// <summary>
        /// Starts with no native object, so IsDisposed is true until a pointer exists.
        /// </summary>
        public unsafe NativeSortCriterionBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        public enum InitMode
        {
            Uninitialized,
        }

    }

    public sealed unsafe class SelectMgr_SortCriterion : NativeSortCriterionBase
    {
        /// <summary>
        /// Non-owning: the native criterion is never destroyed by this wrapper.
        /// </summary>
        public unsafe SelectMgr_SortCriterion(global::SelectMgr_SortCriterion* nativeInstance) : base(nativeInstance, false)
        {
        }

        /// <summary>
        /// Passing true makes Dispose or finalization destroy the native object through
        /// NativeSortCriterionBase.DeleteInstance.
        /// </summary>
        public unsafe SelectMgr_SortCriterion(global::SelectMgr_SortCriterion* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
        {
        }

        public unsafe global::SelectMgr_SortCriterion* NativeInstance
        {
            get { return _NativeInstance; }
        }

        /// <summary>
        /// Each property reads or writes native memory in place at a fixed offset, so changes are
        /// seen by native code at once. The doubles are 8 bytes each, for example Depth at 48–55
        /// and MinDist at 56–63.
        /// </summary>
        public unsafe double Depth
        {
            get { return *((double*) (((nint) _NativeInstance) + 48)); }
            set { *((double*) (((nint) _NativeInstance) + 48)) = value; }
        }

        /// <summary>
        /// Occupies bytes 56–63, right after Depth.
        /// </summary>
        public unsafe double MinDist
        {
            get { return *((double*) (((nint) _NativeInstance) + 56)); }
            set { *((double*) (((nint) _NativeInstance) + 56)) = value; }
        }

        /// <summary>
        /// Bytes 64–71, the last of the three doubles.
        /// </summary>
        public unsafe double Tolerance
        {
            get { return *((double*) (((nint) _NativeInstance) + 64)); }
            set { *((double*) (((nint) _NativeInstance) + 64)) = value; }
        }

        /// <summary>
        /// The ints start at 72 and take 4 bytes each: this one 72–75.
        /// </summary>
        public unsafe int SelectionPriority
        {
            get { return *((int*) (((nint) _NativeInstance) + 72)); }
            set { *((int*) (((nint) _NativeInstance) + 72)) = value; }
        }

        /// <summary>
        /// Bytes 76–79.
        /// </summary>
        public unsafe int DisplayPriority
        {
            get { return *((int*) (((nint) _NativeInstance) + 76)); }
            set { *((int*) (((nint) _NativeInstance) + 76)) = value; }
        }

        /// <summary>
        /// Bytes 80–83.
        /// </summary>
        public unsafe int ZLayerPosition
        {
            get { return *((int*) (((nint) _NativeInstance) + 80)); }
            set { *((int*) (((nint) _NativeInstance) + 80)) = value; }
        }

        /// <summary>
        /// Bytes 84–87, the last int before the flag byte at 88.
        /// </summary>
        public unsafe int NbOwnerMatches
        {
            get { return *((int*) (((nint) _NativeInstance) + 84)); }
            set { *((int*) (((nint) _NativeInstance) + 84)) = value; }
        }

        /// <summary>
        /// The getter treats any nonzero byte at offset 88 as true; the setter writes the managed
        /// bool into that same single byte.
        /// </summary>
        public unsafe bool IsPreferPriority
        {
            [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.U1)]
            get { return (*((byte*) (((nint) _NativeInstance) + 88))) != 0; }
            [param: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.U1)]
            set { *((bool*) (((nint) _NativeInstance) + 88)) = value; }
        }

        [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool IsCloserDepth(SelectMgr_SortCriterion theOther)
        {
            bool __result0;
            var arg0 = theOther._NativeInstance;
            // Passes both raw pointers to zzr; a null theOther throws when its field is read at
            // the line above.
            __result0 = Module1.zzr(_NativeInstance, arg0);
            GC.KeepAlive(this);
            return __result0;
        }

        [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool IsHigherPriority(SelectMgr_SortCriterion theOther)
        {
            bool __result0;
            var arg0 = theOther._NativeInstance;
            // Same pattern as IsCloserDepth, with zzq deciding the result.
            __result0 = Module1.zzq(_NativeInstance, arg0);
            GC.KeepAlive(this);
            return __result0;
        }

    }

    public sealed unsafe partial class SelectMgr_OrFilter : SelectMgr_CompositionFilter
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal unsafe SelectMgr_OrFilter(global::SelectMgr_OrFilter* nativeInstance) : base((global::SelectMgr_CompositionFilter*)nativeInstance)
        {
        }

        internal new unsafe global::SelectMgr_OrFilter* NativeInstance
        {
            // Internal cast of the shared pointer.
            get { return (global::SelectMgr_OrFilter*) _NativeInstance; }
        }

        /// <summary>
        /// Wraps directly; the type was already chosen by
        /// SelectMgr_CompositionFilter.CreateDowncasted.
        /// </summary>
        internal static unsafe SelectMgr_OrFilter CreateDowncasted(global::SelectMgr_OrFilter* instance)
        {
            return new SelectMgr_OrFilter(instance);
        }

    }

    public sealed unsafe partial class SelectMgr_RectangularFrustum : SelectMgr_BaseFrustum
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe SelectMgr_RectangularFrustum(global::SelectMgr_RectangularFrustum* nativeInstance) : base((global::SelectMgr_BaseFrustum*)nativeInstance)
        {
        }

        public new unsafe global::SelectMgr_RectangularFrustum* NativeInstance
        {
            get { return (global::SelectMgr_RectangularFrustum*) _NativeInstance; }
        }

        /// <summary>
        /// Wraps the address at byte offset 168 inside the native frustum as a Pnt, with no native
        /// call; that address is only meaningful while the offset matches the native layout.
        /// </summary>
        public unsafe Pnt GetVertices()
        {
            var __result0 = (gp_Pnt*) (((nint) _NativeInstance) + 168);
            Pnt ret = default;
            if (__result0 != null)
                ret = new Pnt(__result0);
            GC.KeepAlive(this);
            return __result0 != null ? ret : default;
        }

        public static unsafe SelectMgr_RectangularFrustum CreateDowncasted(global::SelectMgr_RectangularFrustum* instance)
        {
            return new SelectMgr_RectangularFrustum(instance);
        }

    }

    public unsafe abstract partial class NativeSelectableObjectSetBase : IDisposable
    {
        /// <summary>
        /// Same owned-pointer pattern as the other IDisposable bases, for
        /// SelectMgr_SelectableObjectSet.
        /// </summary>
        protected global::SelectMgr_SelectableObjectSet* _NativeInstance;
        protected bool _DeleteOnFinalize;
        /// <summary>
        /// The first two assignments are overwritten, so the state comes from the arguments alone.
        /// </summary>
        public unsafe NativeSelectableObjectSetBase(global::SelectMgr_SelectableObjectSet* instance, [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Finalizer path through Dispose(false) to ReleaseNativeInstance.
        /// </summary>
        ~NativeSelectableObjectSetBase()
        {
            Dispose(false);
        }

        /// <summary>
        /// Returns early on null, calls DeleteInstance only when owning, and always clears the
        /// pointer.
        /// </summary>
        private unsafe void ReleaseNativeInstance()
        {
            if (this == null || _NativeInstance == null)
                return;
            if (_DeleteOnFinalize) DeleteInstance();
            _NativeInstance = null;
        }
        [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            // True once released or when no pointer was ever stored.
            return this == null || _NativeInstance == null;
        }

        [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            // Pointer equality, given that obj is an instance of this object's runtime type;
            // otherwise false.
            if (this.GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeSelectableObjectSetBase) obj)._NativeInstance;
            }
            return false;
        }

        public override unsafe int GetHashCode()
        {
            // Hash from the pointer value, matching Equals.
            return ((int) _NativeInstance);
        }
        protected virtual void Dispose([global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }

        /// <summary>
        /// Explicit release; finalization is then suppressed, so release runs only once.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        /// <summary>
        /// Starts disposed, with ownership set to true.
        /// </summary>
        public unsafe NativeSelectableObjectSetBase(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;
        }

        public enum InitMode
        {
            Uninitialized,
        }

    }
}
