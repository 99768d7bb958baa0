// Members that wrapper files of this assembly call but that no file declares, written in the style
// of their neighbours.
namespace TELVIBEX.Occt
{
    public abstract unsafe partial class BRepLibCommandBase
    {
        /// <summary>
        /// Frees the native command and clears the pointer, so a later release finds null and skips
        /// this (as BRepLib_ToolTriangulatedShape does).
        /// </summary>
        protected virtual void DeleteInstance()
        {
            var native = _NativeInstance;
            if (native != null)
            {
                Module1.delete((void*)native, 1);
                _NativeInstance = null;
            }
        }
    }

    public unsafe partial class TopoDS_ListOfShape
    {
        /// <summary>
        /// Wraps a list handed over under its NativeInstance type (the same native list).
        /// </summary>
        internal TopoDS_ListOfShape(NativeShapeList2* nativeInstance) : this((global::TopoDS_ListOfShape*)nativeInstance)
        {
        }
    }

    /// <summary>
    /// Base for wrappers over Geom2dAPI_PointsToBSpline, the 2D counterpart of
    /// PointsToBSplineHandleBase: the native object is freed only when this wrapper owns it, after
    /// the curve handle it holds at byte offset 4.
    /// </summary>
    public abstract unsafe class PointsToBSplineHandle : System.IDisposable
    {
        private protected global::Geom2dAPI_PointsToBSpline* _NativeInstance;
        protected bool _DeleteOnFinalize;

        private protected PointsToBSplineHandle(global::Geom2dAPI_PointsToBSpline* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        ~PointsToBSplineHandle()
        {
            Dispose(false);
        }

        protected virtual void DeleteInstance()
        {
            var handle0 = _NativeInstance;
            if (handle0 != null)
            {
                NativeMethods.DestroyCurveHandle((opencascade.CurveHandleStorage*)((byte*)handle0 + 4));
                NativeMethods.OperatorDelete(handle0);
                _NativeInstance = null;
            }
        }

        public bool IsDisposed()
        {
            return _NativeInstance == null;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Two-dimensional array of reals (weights of B-spline surfaces), wrapping the native array.
    /// Owns the native array unless created as borrowed.
    /// </summary>
    public sealed unsafe partial class TColStd_Array2OfReal : System.IDisposable
    {
        private NativeArray2OfReal* _NativeInstance;
        private bool _DeleteOnFinalize;

        internal TColStd_Array2OfReal(NativeArray2OfReal* nativeInstance) : this(nativeInstance, true)
        {
        }

        internal TColStd_Array2OfReal(NativeArray2OfReal* nativeInstance, bool deleteOnFinalize)
        {
            _NativeInstance = nativeInstance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        internal NativeArray2OfReal* NativeInstance => _NativeInstance;

        ~TColStd_Array2OfReal()
        {
            Release();
        }

        private void Release()
        {
            var native = _NativeInstance;
            if (native != null)
            {
                if (_DeleteOnFinalize)
                {
                    Module1.delete((void*)native, 1);
                }
                _NativeInstance = null;
            }
        }

        public void Dispose()
        {
            Release();
            System.GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Base of the indexed data maps that keep only their iterator (BRepCheck_IndexedDataMapOfShapeResult):
    /// the map itself carries no native state on the managed side.
    /// </summary>
    public abstract class IndexedDataMapBase
    {
    }

    /// <summary>
    /// Base of the indexed data map iterators: owns or borrows the native iterator; an owned one is
    /// freed when the wrapper is disposed or finalized.
    /// </summary>
    public abstract unsafe class IteratorBase2 : System.IDisposable
    {
        protected NativeIndexedDataMap.Iterator* _NativeInstance;
        protected bool _DeleteOnFinalize;

        public IteratorBase2(NativeIndexedDataMap.Iterator* instance, bool deleteOnFinalize)
        {
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }

        ~IteratorBase2()
        {
            Dispose(false);
        }

        protected virtual void DeleteInstance()
        {
            Module1.delete((void*)_NativeInstance, 1);
        }

        public bool IsDisposed()
        {
            return _NativeInstance == null;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_NativeInstance != null)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                _NativeInstance = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Managed base of the section laws of sweeps (BRepFill_ShapeLaw): the derived classes
    /// reinterpret the stored pointer as their own native type.
    /// </summary>
    public unsafe partial class BRepFill_SectionLaw : Standard_Transient
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        internal BRepFill_SectionLaw(global::BRepFill_SectionLaw* nativeInstance) : base((global::Standard_Transient*)nativeInstance, true)
        {
        }
    }

    /// <summary>
    /// Marks the constructor a wrapper class offers without arguments (it creates its own native
    /// object).
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Constructor)]
    public sealed class DefaultConstructorAttribute : System.Attribute
    {
    }
}
