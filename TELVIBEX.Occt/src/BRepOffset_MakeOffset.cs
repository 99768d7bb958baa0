/*
 * Wraps a native offset-shape builder in a disposable .NET object and forwards each call to
 * Module1 with the held pointer. NativeObjectBase2 keeps the pointer and an ownership flag.
 * Dispose and the finalizer both go through ReleaseNative, which frees the native object only when
 * that flag is set and then nulls the pointer. BRepOffset_MakeOffset passes false for the flag, so
 * disposing it only detaches the pointer. Its Initialize overloads fill the trailing options with
 * fixed defaults before one shared native call, and Message_ListOfAlert reads its size straight
 * from native memory.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Base for wrappers around a native BRepOffset_MakeOffset pointer. Equality and hashing follow
    /// the pointer rather than the wrapper, and a null pointer means disposed.
    /// </summary>
    public unsafe abstract class NativeObjectBase2 : IDisposable
    {
        /// <summary>
        /// Raw native pointer. It is null before assignment and after release, which IsDisposed and
        /// ReleaseNative test.
        /// </summary>
        protected global::BRepOffset_MakeOffset* _NativeInstance;
        /// <summary>
        /// When false, release leaves the native object alone and only forgets the pointer. Both
        /// constructors set it to true before any argument is applied.
        /// </summary>
        protected bool _DeleteOnFinalize;

        /// <summary>
        /// Frees the native object by passing the same pointer first to Module1.ltg and then to
        /// Module1.aiop. It then nulls the field, so a second call finds null and does nothing.
        /// ReleaseNative calls it only when _DeleteOnFinalize is true.
        /// </summary>
        protected virtual unsafe void DeleteInstance()
        {
            global::BRepOffset_MakeOffset* native = _NativeInstance;
            if ((IntPtr)native != 0)
            {
                var instance = (global::BRepOffset_MakeOffset*)native;
                Module1.ltg(instance);
                Module1.aiop(instance);
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// Adopts an existing native pointer. The deleteOnFinalize argument decides whether release
        /// will free it, so pass false when another owner frees the object.
        /// </summary>
        public unsafe NativeObjectBase2(global::BRepOffset_MakeOffset* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;

            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        /// <summary>
        /// Leaves the pointer null and the flag true, so IsDisposed reports true and release does
        /// nothing until a pointer is stored in _NativeInstance.
        /// </summary>
        public unsafe NativeObjectBase2(InitMode init)
        {
            _NativeInstance = null;
            _DeleteOnFinalize = true;

        }

        /// <summary>
        /// Runs only if Dispose was not called, since Dispose suppresses finalization. The false it
        /// passes makes no difference, because Dispose(bool) ignores the flag.
        /// </summary>
        ~NativeObjectBase2()
        {
            Dispose(false);
        }

        /// <summary>
        /// Shared release path. With the flag set it runs DeleteInstance; otherwise it just nulls
        /// the pointer. Once the pointer is null, further calls do nothing.
        /// </summary>
        private unsafe void ReleaseNative()
        {
            if ((this != null) && (_NativeInstance != null))
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }

        /// <summary>
        /// True once the pointer is null, whether it was never set or has been released.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            return (this == null) || (_NativeInstance == null);
        }

        /// <summary>
        /// Equal only when obj is an instance of this object's runtime type or a type derived from
        /// it, and both wrap the same native pointer. A null or unrelated obj gives false, and two
        /// wrappers around one pointer compare equal.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            if (this.GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return _NativeInstance == ((NativeObjectBase2)obj)._NativeInstance;
            }
            return false;
        }

        /// <summary>
        /// The hash is the pointer value cast to int, which on 64-bit keeps only the low 32 bits.
        /// Wrappers that Equals treats as equal share a pointer and so share a hash.
        /// </summary>
        public override unsafe int GetHashCode()
        {
            return (int)(nint)_NativeInstance;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNative();
        }

        /// <summary>
        /// Releases through Dispose(true), then suppresses the finalizer so release does not run a
        /// second time. GC.KeepAlive holds the object until both steps are done.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Tag that selects the constructor which leaves the pointer null.
        /// </summary>
        public enum InitMode : int
        {
            Uninitialized
        }
    }

    /// <summary>
    /// Borrowing wrapper: its constructor passes deleteOnFinalize false, so Dispose and
    /// finalization never free the native builder and only drop the pointer. Every method hands
    /// _NativeInstance and the unwrapped arguments to one Module1 call, then calls
    /// GC.KeepAlive(this) so the wrapper stays reachable until the native call returns.
    /// </summary>
    public sealed unsafe class BRepOffset_MakeOffset : NativeObjectBase2
    {
        public  BRepOffset_MakeOffset(global::BRepOffset_MakeOffset* nativeInstance) : base(nativeInstance, false)
        {
        }


        public  global::BRepOffset_MakeOffset* NativeInstance => _NativeInstance;

        /// <summary>
        /// Shortest Initialize overload. Each longer overload replaces one more of these trailing
        /// defaults, in this order: Mode Skin, Intersection false, SelfInter false, Join Arc,
        /// Thickening false, RemoveIntEdges false. For example, Initialize(S, 2.0, 1e-7,
        /// BRepOffset_Mode.Skin, true) differs from this call only in Intersection.
        /// </summary>
        public void Initialize(TopoDS_Shape S, double Offset, double Tol)
        {
            // Managed enum values are cast straight to the native enum types by number, so each
            // managed enum must keep the same numeric values as its native counterpart.
            Module1.ajdf(_NativeInstance, S.NativeInstance, Offset, Tol, (global::BRepOffset_Mode)BRepOffset_Mode.Skin, false, false, (global::GeomAbs_JoinType)GeomAbs_JoinType.Arc, false, false);
            GC.KeepAlive(this);
        }

        public void Initialize(TopoDS_Shape S, double Offset, double Tol, BRepOffset_Mode Mode)
        {
            Module1.ajdf(_NativeInstance, S.NativeInstance, Offset, Tol, (global::BRepOffset_Mode)Mode, false, false, (global::GeomAbs_JoinType)GeomAbs_JoinType.Arc, false, false);
            GC.KeepAlive(this);
        }

        public void Initialize(TopoDS_Shape S, double Offset, double Tol, BRepOffset_Mode Mode, [MarshalAs(UnmanagedType.U1)] bool Intersection)
        {
            Module1.ajdf(_NativeInstance, S.NativeInstance, Offset, Tol, (global::BRepOffset_Mode)Mode, Intersection, false, (global::GeomAbs_JoinType)GeomAbs_JoinType.Arc, false, false);
            GC.KeepAlive(this);
        }

        public void Initialize(TopoDS_Shape S, double Offset, double Tol, BRepOffset_Mode Mode, [MarshalAs(UnmanagedType.U1)] bool Intersection, [MarshalAs(UnmanagedType.U1)] bool SelfInter)
        {
            Module1.ajdf(_NativeInstance, S.NativeInstance, Offset, Tol, (global::BRepOffset_Mode)Mode, Intersection, SelfInter, (global::GeomAbs_JoinType)GeomAbs_JoinType.Arc, false, false);
            GC.KeepAlive(this);
        }

        public void Initialize(TopoDS_Shape S, double Offset, double Tol, BRepOffset_Mode Mode,  [MarshalAs(UnmanagedType.U1)] bool Intersection,  [MarshalAs(UnmanagedType.U1)] bool SelfInter, GeomAbs_JoinType Join)
        {
            Module1.ajdf(_NativeInstance, S.NativeInstance, Offset, Tol, (global::BRepOffset_Mode)Mode, Intersection, SelfInter, (global::GeomAbs_JoinType)Join, false, false);
            GC.KeepAlive(this);
        }

        public void Initialize(TopoDS_Shape S, double Offset, double Tol, BRepOffset_Mode Mode,  [MarshalAs(UnmanagedType.U1)] bool Intersection,  [MarshalAs(UnmanagedType.U1)] bool SelfInter, GeomAbs_JoinType Join,  [MarshalAs(UnmanagedType.U1)] bool Thickening)
        {
            Module1.ajdf(_NativeInstance, S.NativeInstance, Offset, Tol, (global::BRepOffset_Mode)Mode, Intersection, SelfInter, (global::GeomAbs_JoinType)Join, Thickening, false);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Full overload: every option comes from the caller and reaches the native call unchanged,
        /// apart from the enum casts.
        /// </summary>
        public void Initialize(TopoDS_Shape S, double Offset, double Tol, BRepOffset_Mode Mode,  [MarshalAs(UnmanagedType.U1)] bool Intersection,  [MarshalAs(UnmanagedType.U1)] bool SelfInter, GeomAbs_JoinType Join,  [MarshalAs(UnmanagedType.U1)] bool Thickening,  [MarshalAs(UnmanagedType.U1)] bool RemoveIntEdges)
        {
            Module1.ajdf(_NativeInstance, S.NativeInstance, Offset, Tol, (global::BRepOffset_Mode)Mode, Intersection, SelfInter, (global::GeomAbs_JoinType)Join, Thickening, RemoveIntEdges);
            GC.KeepAlive(this);
        }

        public void Clear()
        {
            Module1.ajde(_NativeInstance);
            GC.KeepAlive(this);
        }

        public void AllowLinearization([MarshalAs(UnmanagedType.U1)] bool theIsAllowed)
        {
            Module1.ajdd(_NativeInstance, theIsAllowed);
            GC.KeepAlive(this);
        }

        public void AddFace(TopoDS_Face F)
        {
            Module1.ajdc(_NativeInstance, F.NativeInstance);
            GC.KeepAlive(this);
        }

        public void SetOffsetOnFace(TopoDS_Face F, double Off)
        {
            Module1.ajdb(_NativeInstance, F.NativeInstance, Off);
            GC.KeepAlive(this);
        }

        public void MakeOffsetShape(Message_ProgressRange theRange)
        {
            Module1.ajda(_NativeInstance, theRange.NativeInstance);
            GC.KeepAlive(this);
        }

        public void MakeThickSolid(Message_ProgressRange theRange)
        {
            Module1.ajcz(_NativeInstance, theRange.NativeInstance);
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDone()
        {
            bool ret = Module1.ajcy(_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// The native error code is cast by number to the managed BRepOffset_Error.
        /// </summary>
        public BRepOffset_Error Error()
        {
            var ret = Module1.ajcw(_NativeInstance);
            GC.KeepAlive(this);
            return (BRepOffset_Error)ret;
        }

        /// <summary>
        /// The native join type is cast by number to the managed GeomAbs_JoinType, the same mapping
        /// Initialize uses in the other direction.
        /// </summary>
        public GeomAbs_JoinType GetJoinType()
        {
            var ret = Module1.ajcv(_NativeInstance);
            GC.KeepAlive(this);
            return (GeomAbs_JoinType)ret;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool CheckInputData(Message_ProgressRange theRange)
        {
            bool ret = Module1.ajct(_NativeInstance, theRange.NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDeleted( TopoDS_Shape S)
        {
            bool ret = Module1.ajcp(_NativeInstance, S.NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

    }

    /// <summary>
    /// List wrapper whose NativeInstance hides the base property and reinterprets the same stored
    /// pointer as ame*.
    /// </summary>
    public sealed unsafe class Message_ListOfAlert : NCollection_BaseList
    {

        public new ame* NativeInstance => (ame*)_NativeInstance;

        /// <summary>
        /// Reads a 32-bit int directly at byte offset 16 of the native object instead of calling
        /// Module1, so the result depends on that native layout staying fixed.
        /// </summary>
        public int Size()
        {
            int ret = *(int*)((nint)_NativeInstance + 16);
            GC.KeepAlive(this);
            return ret;
        }


        public void Reverse()
        {
            Module1.aivh(_NativeInstance);
            GC.KeepAlive(this);
        }
    }
}
