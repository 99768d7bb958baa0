/*
 * Wraps native shape-analysis objects behind managed classes that hold only a native pointer.
 * ShapeAnalysis_Wire forwards each call, with its pointer, to a Module1 entry point and returns
 * the result unchanged, except for five accessors that read doubles directly from fixed byte
 * offsets of the native object. ShapeAnalysis_WireVertex forwards the same way but sits on
 * NativeObject12, which pairs the pointer with an ownership flag that decides whether Dispose or
 * the finalizer frees the native object. NativeWrapper4 repeats that ownership pattern for another
 * native pointer type. FreeBoundDataEnumerator walks an inclusive index range, fetching each
 * element through the list's Value method.
 */
namespace TELVIBEX.Occt;

/// <summary>
/// The pointer is stored by the Standard_Transient base, and each member casts it back to the
/// native wire-analysis type before the call, so the wrapper keeps no other managed state.
/// </summary>
public sealed unsafe class ShapeAnalysis_Wire(global::ShapeAnalysis_Wire* nativeInstance) : Standard_Transient((global::Standard_Transient*)nativeInstance)
{
    /// <summary>
    /// Reinterprets the pointer held by the base as the native wire-analysis type; no check is made
    /// that the native object really is of that type.
    /// </summary>
    public global::ShapeAnalysis_Wire* NativeInstance => (global::ShapeAnalysis_Wire*)_NativeInstance;

    #region Initialize
    
    /// <summary>
    /// Passes the wire, the face and the precision to the native side in one call; Load, SetFace
    /// and SetPrecision below pass each of the same values through their own entry point.
    /// </summary>
    public void Init(TopoDS_Wire wire, TopoDS_Face face, double precision)
    {
        Module1.apwl(
                          (global::ShapeAnalysis_Wire*)_NativeInstance,
                          wire.NativeInstance,
                          face.NativeInstance,
                          precision);
        // Keeps this wrapper reachable until the native call has returned, so the garbage
        // collector cannot treat it as dead while the native code is still using its pointer;
        // every forwarding method below ends the same way.
        GC.KeepAlive(this);
    }
    
    public void Load(TopoDS_Wire wire)
    {
        Module1.apwk(
                          (global::ShapeAnalysis_Wire*)_NativeInstance,
                          wire.NativeInstance);
        GC.KeepAlive(this);
    }
    
    public void SetFace(TopoDS_Face face)
    {
        Module1.apwj(
                          (global::ShapeAnalysis_Wire*)_NativeInstance,
                          face.NativeInstance);
        GC.KeepAlive(this);
    }
    
    public void SetPrecision(double precision)
    {
        Module1.apwh(
                          (global::ShapeAnalysis_Wire*)_NativeInstance,
                          precision);
        GC.KeepAlive(this);
    }
    
    /// <summary>
    /// Forwards only the pointer; no managed status is kept, so there is nothing to reset on this
    /// side.
    /// </summary>
    public void ClearStatuses()
    {
        Module1.apwg(
                          (global::ShapeAnalysis_Wire*)_NativeInstance);
        GC.KeepAlive(this);
    }
    
    #endregion
    
    #region Access methods, WARNING! Check before, if exists
    
    public bool IsLoaded()
    {
        // The native result is stored before KeepAlive so that the wrapper stays alive until after
        // the value has been obtained, and is then returned unchanged.
        var __ret =
             Module1.aajg(
                          (global::ShapeAnalysis_Wire*)_NativeInstance);
        GC.KeepAlive(this);
        return __ret;
    }
    
    public bool IsReady()
    {
        var __ret =
             Module1.IsWireClosedAndValid(
                          (global::ShapeAnalysis_Wire*)_NativeInstance);
        GC.KeepAlive(this);
        return __ret;
    }
    
    /// <summary>
    /// Reads the double at byte offset 32 of the native object straight from memory, without a
    /// native call, so this offset must match the native object's field layout.
    /// </summary>
    public double Precision()
    {
        var __ret =
             *(double*)((byte*)_NativeInstance + 32);
        GC.KeepAlive(this);
        return __ret;
    }
    
    public int NbEdges()
    {
        // The count comes from a native call, unlike Precision, which reads memory directly.
        var __ret =
             Module1.GetWireCountOrZero(
                          (global::ShapeAnalysis_Wire*)_NativeInstance);
        GC.KeepAlive(this);
        return __ret;
    }
    
    #endregion
    
    #region Perform methods
    
    public bool Perform()
    {
        var __ret =
             Module1.apwe(
                          (global::ShapeAnalysis_Wire*)_NativeInstance);
        GC.KeepAlive(this);
        return __ret;
    }
    
    /// <summary>
    /// Shorthand for CheckOrder(sawo, true, true, false): the wire is taken as closed, with mode3D
    /// on and modeBoth off.
    /// </summary>
    public bool CheckOrder(ShapeAnalysis_WireOrder sawo)
    {
        var __ret =
             Module1.apvx(
                          (global::ShapeAnalysis_Wire*)_NativeInstance,
                          sawo.NativeInstance,
                          true,
                          true,
                          false);
        GC.KeepAlive(this);
        return __ret;
    }
    
    /// <summary>
    /// Same as the four-argument form with theMode3D true and theModeBoth false.
    /// </summary>
    public bool CheckOrder(ShapeAnalysis_WireOrder sawo, bool isClosed)
    {
        var __ret =
             Module1.apvx(
                          (global::ShapeAnalysis_Wire*)_NativeInstance,
                          sawo.NativeInstance,
                          isClosed,
                          true,
                          false);
        GC.KeepAlive(this);
        return __ret;
    }
    
    /// <summary>
    /// Same as the four-argument form with theModeBoth false.
    /// </summary>
    public bool CheckOrder(ShapeAnalysis_WireOrder sawo, bool isClosed, bool theMode3D)
    {
        var __ret =
             Module1.apvx(
                          (global::ShapeAnalysis_Wire*)_NativeInstance,
                          sawo.NativeInstance,
                          isClosed,
                          theMode3D,
                          false);
        GC.KeepAlive(this);
        return __ret;
    }
    
    public bool CheckOrder(ShapeAnalysis_WireOrder sawo, bool isClosed, bool theMode3D, bool theModeBoth)
    {
        var __ret =
             Module1.apvx(
                          (global::ShapeAnalysis_Wire*)_NativeInstance,
                          sawo.NativeInstance,
                          isClosed,
                          theMode3D,
                          theModeBoth);
        GC.KeepAlive(this);
        return __ret;
    }
    
    /// <summary>
    /// Calls a different native overload that takes no WireOrder argument, passing isClosed and
    /// mode3d both as true.
    /// </summary>
    public bool CheckOrder()
    {
        var __ret =
             Module1.apvx(
                          (global::ShapeAnalysis_Wire*)_NativeInstance,
                          true,
                          true);
        GC.KeepAlive(this);
        return __ret;
    }
    
    /// <summary>
    /// Same as CheckOrder(isClosed, true).
    /// </summary>
    public bool CheckOrder(bool isClosed)
    {
        var __ret =
             Module1.apvx(
                          (global::ShapeAnalysis_Wire*)_NativeInstance,
                          isClosed,
                          true);
        GC.KeepAlive(this);
        return __ret;
    }
    
    public bool CheckOrder(bool isClosed, bool mode3d)
    {
        var __ret =
             Module1.apvx(
                          (global::ShapeAnalysis_Wire*)_NativeInstance,
                          isClosed,
                          mode3d);
        GC.KeepAlive(this);
        return __ret;
    }
    
    /// <summary>
    /// Passes 0 as the precision, so CheckConnected(num) and CheckConnected(num, 0) make the same
    /// native call.
    /// </summary>
    public bool CheckConnected(int num)
    {
        var __ret =
             Module1.apvw(
                          (global::ShapeAnalysis_Wire*)_NativeInstance,
                          num,
                          0d);
        GC.KeepAlive(this);
        return __ret;
    }
    
    public bool CheckConnected(int num, double prec)
    {
        var __ret =
             Module1.apvw(
                          (global::ShapeAnalysis_Wire*)_NativeInstance,
                          num,
                          prec);
        GC.KeepAlive(this);
        return __ret;
    }
    
    /// <summary>
    /// Calls the native overload that takes no edge index, only a precision, which is 0 here.
    /// </summary>
    public bool CheckConnected()
    {
        var __ret =
             Module1.apvw(
                          (global::ShapeAnalysis_Wire*)_NativeInstance,
                          0d);
        GC.KeepAlive(this);
        return __ret;
    }
    
    public bool CheckConnected(double prec)
    {
        var __ret =
             Module1.apvw(
                          (global::ShapeAnalysis_Wire*)_NativeInstance,
                          prec);
        GC.KeepAlive(this);
        return __ret;
    }
    
    /// <summary>
    /// Passes 0 as precsmall, matching CheckSmall(num, 0).
    /// </summary>
    public bool CheckSmall(int num)
    {
        var __ret =
             Module1.apvv(
                          (global::ShapeAnalysis_Wire*)_NativeInstance,
                          num,
                          0d);
        GC.KeepAlive(this);
        return __ret;
    }
    
    public bool CheckSmall(int num, double precsmall)
    {
        var __ret =
             Module1.apvv(
                          (global::ShapeAnalysis_Wire*)_NativeInstance,
                          num,
                          precsmall);
        GC.KeepAlive(this);
        return __ret;
    }
    
    /// <summary>
    /// Calls the overload with no edge index, passing 0 as precsmall, the same as CheckSmall(0).
    /// </summary>
    public bool CheckSmall()
    {
        var __ret =
             Module1.apvv(
                          (global::ShapeAnalysis_Wire*)_NativeInstance,
                          0d);
        GC.KeepAlive(this);
        return __ret;
    }
    
    public bool CheckSmall(double precsmall)
    {
        var __ret =
             Module1.apvv(
                          (global::ShapeAnalysis_Wire*)_NativeInstance,
                          precsmall);
        GC.KeepAlive(this);
        return __ret;
    }
    
    public bool CheckEdgeCurves()
    {
        var __ret =
             Module1.apwd(
                          (global::ShapeAnalysis_Wire*)_NativeInstance);
        GC.KeepAlive(this);
        return __ret;
    }
    
    /// <summary>
    /// Checks the edge at index num; the parameterless overload below calls a separate native entry
    /// point that takes no index.
    /// </summary>
    public bool CheckDegenerated(int num)
    {
        var __ret =
             Module1.apvt(
                          (global::ShapeAnalysis_Wire*)_NativeInstance,
                          num);
        GC.KeepAlive(this);
        return __ret;
    }
    
    public bool CheckDegenerated()
    {
        var __ret =
             Module1.apvt(
                          (global::ShapeAnalysis_Wire*)_NativeInstance);
        GC.KeepAlive(this);
        return __ret;
    }
    
    /// <summary>
    /// Passes 0 as the precision, matching CheckClosed(0).
    /// </summary>
    public bool CheckClosed()
    {
        var __ret =
             Module1.apwc(
                          (global::ShapeAnalysis_Wire*)_NativeInstance,
                          0d);
        GC.KeepAlive(this);
        return __ret;
    }
    
    public bool CheckClosed(double prec)
    {
        var __ret =
             Module1.apwc(
                          (global::ShapeAnalysis_Wire*)_NativeInstance,
                          prec);
        GC.KeepAlive(this);
        return __ret;
    }
    
    public bool CheckSelfIntersection()
    {
        var __ret =
             Module1.apwb(
                          (global::ShapeAnalysis_Wire*)_NativeInstance);
        GC.KeepAlive(this);
        return __ret;
    }
    
    /// <summary>
    /// Passes 0 as the tolerance, matching CheckLacking(num, 0).
    /// </summary>
    public bool CheckLacking(int num)
    {
        var __ret =
             Module1.apvn(
                          (global::ShapeAnalysis_Wire*)_NativeInstance,
                          num,
                          0d);
        GC.KeepAlive(this);
        return __ret;
    }
    
    public bool CheckLacking(int num, double Tolerance)
    {
        var __ret =
             Module1.apvn(
                          (global::ShapeAnalysis_Wire*)_NativeInstance,
                          num,
                          Tolerance);
        GC.KeepAlive(this);
        return __ret;
    }
    
    /// <summary>
    /// Calls a native overload that takes neither an index nor a tolerance.
    /// </summary>
    public bool CheckLacking()
    {
        var __ret =
             Module1.apvn(
                          (global::ShapeAnalysis_Wire*)_NativeInstance);
        GC.KeepAlive(this);
        return __ret;
    }
    
    public bool CheckGaps3d()
    {
        var __ret =
             Module1.apwa(
                          (global::ShapeAnalysis_Wire*)_NativeInstance);
        GC.KeepAlive(this);
        return __ret;
    }
    
    public bool CheckGaps2d()
    {
        var __ret =
             Module1.apvz(
                          (global::ShapeAnalysis_Wire*)_NativeInstance);
        GC.KeepAlive(this);
        return __ret;
    }
    
    public bool CheckCurveGaps()
    {
        var __ret =
             Module1.apvy(
                          (global::ShapeAnalysis_Wire*)_NativeInstance);
        GC.KeepAlive(this);
        return __ret;
    }
    
    public bool CheckSeam(int num)
    {
        var __ret =
             Module1.apvu(
                          (global::ShapeAnalysis_Wire*)_NativeInstance,
                          num);
        GC.KeepAlive(this);
        return __ret;
    }
    
    /// <summary>
    /// Passes 0 as the edge index, so CheckGap3d() and CheckGap3d(0) make the same native call;
    /// CheckGap2d() and CheckCurveGap() below follow the same pattern.
    /// </summary>
    public bool CheckGap3d()
    {
        var __ret =
             Module1.apvs(
                          (global::ShapeAnalysis_Wire*)_NativeInstance,
                          0);
        GC.KeepAlive(this);
        return __ret;
    }
    
    public bool CheckGap3d(int num)
    {
        var __ret =
             Module1.apvs(
                          (global::ShapeAnalysis_Wire*)_NativeInstance,
                          num);
        GC.KeepAlive(this);
        return __ret;
    }
    
    public bool CheckGap2d()
    {
        var __ret =
             Module1.apvr(
                          (global::ShapeAnalysis_Wire*)_NativeInstance,
                          0);
        GC.KeepAlive(this);
        return __ret;
    }
    
    public bool CheckGap2d(int num)
    {
        var __ret =
             Module1.apvr(
                          (global::ShapeAnalysis_Wire*)_NativeInstance,
                          num);
        GC.KeepAlive(this);
        return __ret;
    }
    
    public bool CheckCurveGap()
    {
        var __ret =
             Module1.apvq(
                          (global::ShapeAnalysis_Wire*)_NativeInstance,
                          0);
        GC.KeepAlive(this);
        return __ret;
    }
    
    public bool CheckCurveGap(int num)
    {
        var __ret =
             Module1.apvq(
                          (global::ShapeAnalysis_Wire*)_NativeInstance,
                          num);
        GC.KeepAlive(this);
        return __ret;
    }
    
    public bool CheckSelfIntersectingEdge(int num)
    {
        var __ret =
             Module1.apvp(
                          (global::ShapeAnalysis_Wire*)_NativeInstance,
                          num);
        GC.KeepAlive(this);
        return __ret;
    }
    
    /// <summary>
    /// Passes two edge indices; the single-index overload below calls a separate native entry
    /// point.
    /// </summary>
    public bool CheckIntersectingEdges(int num1, int num2)
    {
        var __ret =
             Module1.apvo(
                          (global::ShapeAnalysis_Wire*)_NativeInstance,
                          num1,
                          num2);
        GC.KeepAlive(this);
        return __ret;
    }
    
    public bool CheckIntersectingEdges(int num)
    {
        var __ret =
             Module1.apvo(
                          (global::ShapeAnalysis_Wire*)_NativeInstance,
                          num);
        GC.KeepAlive(this);
        return __ret;
    }
    
    /// <summary>
    /// Defaults APIMake to true, so CheckOuterBound() equals CheckOuterBound(true).
    /// </summary>
    public bool CheckOuterBound()
    {
        var __ret =
             Module1.apvm(
                          (global::ShapeAnalysis_Wire*)_NativeInstance,
                          true);
        GC.KeepAlive(this);
        return __ret;
    }
    
    public bool CheckOuterBound(bool APIMake)
    {
        var __ret =
             Module1.apvm(
                          (global::ShapeAnalysis_Wire*)_NativeInstance,
                          APIMake);
        GC.KeepAlive(this);
        return __ret;
    }
    
    /// <summary>
    /// Passes its own wire argument alongside the analyser's pointer rather than relying only on
    /// the analyser's state.
    /// </summary>
    public bool CheckSmallArea(TopoDS_Wire theWire)
    {
        var __ret =
             Module1.apvk(
                          (global::ShapeAnalysis_Wire*)_NativeInstance,
                          theWire.NativeInstance);
        GC.KeepAlive(this);
        return __ret;
    }
    
    /// <summary>
    /// Passes 0 as the precision, matching CheckShapeConnect(shape, 0).
    /// </summary>
    public bool CheckShapeConnect(TopoDS_Shape shape)
    {
        var __ret =
             Module1.apvj(
                          (global::ShapeAnalysis_Wire*)_NativeInstance,
                          shape.NativeInstance,
                          0d);
        GC.KeepAlive(this);
        return __ret;
    }
    
    public bool CheckShapeConnect(TopoDS_Shape shape, double prec)
    {
        var __ret =
             Module1.apvj(
                          (global::ShapeAnalysis_Wire*)_NativeInstance,
                          shape.NativeInstance,
                          prec);
        GC.KeepAlive(this);
        return __ret;
    }
    
    /// <summary>
    /// The four collection wrappers are passed as native pointers in this order: loop vertices,
    /// vertex-to-edges map, small edges, seam edges.
    /// </summary>
    public bool CheckLoop(TopTools_IndexedMapOfShape aMapLoopVertices, TopTools_DataMapOfShapeListOfShape aMapVertexEdges, TopTools_MapOfShape aMapSmallEdges, TopTools_MapOfShape aMapSeemEdges)
    {
        var __ret =
             Module1.apvi(
                          (global::ShapeAnalysis_Wire*)_NativeInstance,
                          aMapLoopVertices.NativeInstance,
                          aMapVertexEdges.NativeInstance,
                          aMapSmallEdges.NativeInstance,
                          aMapSeemEdges.NativeInstance);
        GC.KeepAlive(this);
        return __ret;
    }
    
    /// <summary>
    /// Passes the two input edges, the three limits and then the four further edge wrappers as
    /// native pointers, in declaration order.
    /// </summary>
    public bool CheckTail(TopoDS_Edge theEdge1, TopoDS_Edge theEdge2, double theMaxSine, double theMaxWidth, double theMaxTolerance, TopoDS_Edge theEdge11, TopoDS_Edge theEdge12, TopoDS_Edge theEdge21, TopoDS_Edge theEdge22)
    {
        var __ret =
             Module1.apvh(
                          (global::ShapeAnalysis_Wire*)_NativeInstance,
                          theEdge1.NativeInstance,
                          theEdge2.NativeInstance,
                          theMaxSine,
                          theMaxWidth,
                          theMaxTolerance,
                          theEdge11.NativeInstance,
                          theEdge12.NativeInstance,
                          theEdge21.NativeInstance,
                          theEdge22.NativeInstance);
        GC.KeepAlive(this);
        return __ret;
    }
    
    #endregion
    
    #region Get real distances
    
    /// <summary>
    /// The four distance accessors read consecutive 8-byte doubles after the precision field: 32
    /// plus 8 gives offset 40 here, then 48, 56 and 64 below. Like Precision, they depend on the
    /// native layout.
    /// </summary>
    public double MinDistance3d()
    {
        var __ret =
             *(double*)((byte*)_NativeInstance + 40);
        GC.KeepAlive(this);
        return __ret;
    }
    
    public double MinDistance2d()
    {
        var __ret =
             *(double*)((byte*)_NativeInstance + 48);
        GC.KeepAlive(this);
        return __ret;
    }
    
    public double MaxDistance3d()
    {
        var __ret =
             *(double*)((byte*)_NativeInstance + 56);
        GC.KeepAlive(this);
        return __ret;
    }
    
    public double MaxDistance2d()
    {
        var __ret =
             *(double*)((byte*)_NativeInstance + 64);
        GC.KeepAlive(this);
        return __ret;
    }
    
    #endregion
    
    /// <summary>
    /// Returns a new wrapper on each call, so two calls with the same pointer produce two distinct
    /// managed objects.
    /// </summary>
    public static unsafe ShapeAnalysis_Wire CreateDowncasted(global::ShapeAnalysis_Wire* instance)
    {
        return new ShapeAnalysis_Wire(instance);
    }
}

/// <summary>
/// Base for wrappers of the native wire-vertex analyser. It holds the pointer and decides, through
/// _DeleteOnFinalize, whether disposal frees the native object or only forgets it.
/// </summary>
public abstract unsafe class NativeObject12 : IDisposable
{
    /// <summary>
    /// Null means no native object; IsDisposed and __Dispose both rely on that.
    /// </summary>
    protected global::ShapeAnalysis_WireVertex* _NativeInstance;
    /// <summary>
    /// When true, __Dispose calls DeleteInstance; when false, the native object is left alive and
    /// only the pointer is cleared.
    /// </summary>
    protected bool _DeleteOnFinalize;

    /// <summary>
    /// Copies the field into a local, hands that pointer to two native routines in the order shown,
    /// then nulls the field so that a second call finds null and does nothing.
    /// </summary>
    protected virtual void DeleteInstance()
    {
        global::ShapeAnalysis_WireVertex* current = _NativeInstance;
        if (current != null)
        {
            global::ShapeAnalysis_WireVertex* toDelete = current;
            Module1.aahi(
                              toDelete);
            Module1.aiop(
                              toDelete);
            _NativeInstance = null;
        }
    }

    /// <summary>
    /// Marker type that selects the constructor leaving the pointer unset.
    /// </summary>
    public enum InitMode
    {
        Uninitialized = 0
    }

    /// <summary>
    /// The field is first set to null and true, then overwritten with the arguments, so the final
    /// state is exactly instance and deleteOnFinalize.
    /// </summary>
    public NativeObject12(global::ShapeAnalysis_WireVertex* instance, bool deleteOnFinalize)
    {
        _NativeInstance = (global::ShapeAnalysis_WireVertex*)0;
        _DeleteOnFinalize = true;
        _NativeInstance = (global::ShapeAnalysis_WireVertex*)instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    /// <summary>
    /// Leaves the pointer null with ownership set to true, so IsDisposed reports true until a
    /// derived class assigns _NativeInstance.
    /// </summary>
    public NativeObject12(InitMode init)
    {
        _NativeInstance = (global::ShapeAnalysis_WireVertex*)0;
        _DeleteOnFinalize = true;
    }

    /// <summary>
    /// Runs __Dispose if Dispose was never called; Dispose suppresses this finalizer once it has
    /// run.
    /// </summary>
    ~NativeObject12()
    {
        __Dispose();
    }

    /// <summary>
    /// Does nothing when the pointer is already null, so repeated disposal is harmless. Deletion
    /// happens only when the wrapper owns the pointer, and the field is cleared in both cases.
    /// </summary>
    void __Dispose()
    {
        if (this != null && _NativeInstance != null)
        {
            if (_DeleteOnFinalize)
            {
                DeleteInstance();
            }
            _NativeInstance = (global::ShapeAnalysis_WireVertex*)0;
        }
    }

    /// <summary>
    /// True once the pointer is null, whether through disposal, the InitMode constructor or a null
    /// instance passed in.
    /// </summary>
    public bool IsDisposed()
    {
        return (this == null  || _NativeInstance == null);
    }

    /// <summary>
    /// Equal when obj is of this object's runtime type or a subtype and wraps the same native
    /// address; null or any other type gives false.
    /// </summary>
    public override bool Equals(object obj)
    {
        if (GetType().IsInstanceOfType(obj))
        {
            var result = _NativeInstance == ((NativeObject12)obj)._NativeInstance;
            GC.KeepAlive(this);
            return result;
        }
        return false;
    }

    /// <summary>
    /// Casting the pointer to int keeps only its low 32 bits, which still gives equal hashes for
    /// equal pointers, as Equals requires.
    /// </summary>
    public override int GetHashCode()
    {
        return (int)_NativeInstance;
    }

    /// <summary>
    /// Ignores the disposing flag: explicit disposal and finalization take the same path.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        __Dispose();
    }

    /// <summary>
    /// Disposes first and then suppresses finalization, so the finalizer does not run __Dispose
    /// again.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }
}

/// <summary>
/// Passes false for ownership, so this wrapper never frees its native object: disposal or
/// finalization only nulls the pointer, and freeing it is left to whoever created it.
/// </summary>
public sealed unsafe class ShapeAnalysis_WireVertex(global::ShapeAnalysis_WireVertex* nativeInstance) : NativeObject12(nativeInstance, false)
{
    public global::ShapeAnalysis_WireVertex* NativeInstance => _NativeInstance;

    #region Init
    
    /// <summary>
    /// Sends the wire and the precision together; Load and SetPrecision below send each value
    /// separately.
    /// </summary>
    public void Init(TopoDS_Wire wire, double preci)
    {
        Module1.apvg(
                          _NativeInstance,
                          wire.NativeInstance,
                          preci);
        GC.KeepAlive(this);
    }
    
    #endregion
    
    #region Accesses
    
    public void Load(TopoDS_Wire wire)
    {
        Module1.apvf(
                          _NativeInstance,
                          wire.NativeInstance);
        GC.KeepAlive(this);
    }
    
    public void SetPrecision(double preci)
    {
        Module1.apve(
                          _NativeInstance,
                          preci);
        GC.KeepAlive(this);
    }
    
    /// <summary>
    /// Takes no arguments and returns nothing; results are read afterward through IsDone, Status
    /// and the other accessors in this class.
    /// </summary>
    public void Analyze()
    {
        Module1.apvd(
                          _NativeInstance);
        GC.KeepAlive(this);
    }
    
    /// <summary>
    /// SetSameVertex, SetSameCoords, SetClose and SetDisjoined each pass only an index and call
    /// different native entry points.
    /// </summary>
    public void SetSameVertex(int num)
    {
        Module1.apvc(
                          _NativeInstance,
                          num);
        GC.KeepAlive(this);
    }
    
    public void SetSameCoords(int num)
    {
        Module1.apvb(
                          _NativeInstance,
                          num);
        GC.KeepAlive(this);
    }
    
    public void SetClose(int num)
    {
        Module1.apva(
                          _NativeInstance,
                          num);
        GC.KeepAlive(this);
    }
    
    public void SetDisjoined(int num)
    {
        Module1.apuw(
                          _NativeInstance,
                          num);
        GC.KeepAlive(this);
    }
    
    #endregion
    
    #region Gestion of Status
    
    /// <summary>
    /// Forwards the query to the native side; no completion flag is kept here.
    /// </summary>
    public bool IsDone()
    {
        var __ret =
             Module1.apuv(
                          _NativeInstance);
        GC.KeepAlive(this);
        return __ret;
    }
    
    /// <summary>
    /// Obtained through a native call, unlike ShapeAnalysis_Wire.Precision, which reads a fixed
    /// memory offset.
    /// </summary>
    public double Precision()
    {
        var __ret =
             Module1.apuu(
                          _NativeInstance);
        GC.KeepAlive(this);
        return __ret;
    }
    
    public int NbEdges()
    {
        var __ret =
             Module1.aput(
                          _NativeInstance);
        GC.KeepAlive(this);
        return __ret;
    }
    
    /// <summary>
    /// Returns the native int for index num as is; this wrapper gives it no meaning and does not
    /// range-check the index.
    /// </summary>
    public int Status(int num)
    {
        var __ret =
             Module1.apus(
                          _NativeInstance,
                          num);
        GC.KeepAlive(this);
        return __ret;
    }
    
    /// <summary>
    /// UPrevious and UFollowing each return the native double for index num, with no caching.
    /// </summary>
    public double UPrevious(int num)
    {
        var __ret =
             Module1.apuq(
                          _NativeInstance,
                          num);
        GC.KeepAlive(this);
        return __ret;
    }
    
    public double UFollowing(int num)
    {
        var __ret =
             Module1.apup(
                          _NativeInstance,
                          num);
        GC.KeepAlive(this);
        return __ret;
    }
    
    /// <summary>
    /// Passes 0 as num, matching NextStatus(stat, 0).
    /// </summary>
    public int NextStatus(int stat)
    {
        var __ret =
             Module1.apun(
                          _NativeInstance,
                          stat,
                          0);
        GC.KeepAlive(this);
        return __ret;
    }
    
    public int NextStatus(int stat, int num)
    {
        var __ret =
             Module1.apun(
                          _NativeInstance,
                          stat,
                          num);
        GC.KeepAlive(this);
        return __ret;
    }
    
    /// <summary>
    /// Passes 0 as num, matching NextCriter(crit, 0).
    /// </summary>
    public int NextCriter(int crit)
    {
        var __ret =
             Module1.apum(
                          _NativeInstance,
                          crit,
                          0);
        GC.KeepAlive(this);
        return __ret;
    }
    
    public int NextCriter(int crit, int num)
    {
        var __ret =
             Module1.apum(
                          _NativeInstance,
                          crit,
                          num);
        GC.KeepAlive(this);
        return __ret;
    }
    
    #endregion
}

/// <summary>
/// Enumerates the indices lower through upper inclusive, fetching each element from the list on
/// demand instead of holding copies.
/// </summary>
public unsafe class FreeBoundDataEnumerator : System.Collections.Generic.IEnumerator<ShapeAnalysis_FreeBoundData>
{
    private IShapeAnalysisFreeBoundDataList _Enumerable;
    private int _CurrentIndex;
    private int _UpperIndex;

    /// <summary>
    /// Starts one before lower so that the first MoveNext lands on lower; Current is only
    /// meaningful after MoveNext has returned true.
    /// </summary>
    public FreeBoundDataEnumerator(IShapeAnalysisFreeBoundDataList enumerable, int lower, int upper)
    {
        _Enumerable = enumerable;
        _CurrentIndex = lower - 1;
        _UpperIndex = upper;
    }

    /// <summary>
    /// Advances while the index is below upper. For lower 1 and upper 3, the index goes from 0 to
    /// 1, 2 and 3, giving three true results, then false. When upper is below lower, the first call
    /// already returns false.
    /// </summary>
    public virtual bool MoveNext()
    {
        int i;
        if ((i = _CurrentIndex) < _UpperIndex)
        {
            _CurrentIndex = i + 1;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Throws NotSupportedException, so to enumerate again a caller must create a new enumerator.
    /// </summary>
    public virtual void Reset()
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Calls Value with the current index on every read, so repeated reads query the list again;
    /// the non-generic Current below does the same.
    /// </summary>
    public virtual ShapeAnalysis_FreeBoundData Current { get { var __ret = _Enumerable.Value(_CurrentIndex); GC.KeepAlive(this); return __ret; } }
    object System.Collections.IEnumerator.Current { get { var result1 = _Enumerable.Value(_CurrentIndex); GC.KeepAlive(this); return result1; } }

    /// <summary>
    /// Holds nothing to release: the list is only referenced, never owned.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }
}

public abstract unsafe partial class NativeWrapper4 : IDisposable
{
    /// <summary>
    /// Null means no native object; __Dispose and IsDisposed test for that.
    /// </summary>
    protected NativeWireSegmentSequence* _NativeInstance;
    protected bool _DeleteOnFinalize;

    /// <summary>
    /// Same pattern as NativeObject12: returns at once on a null pointer, deletes only when owning,
    /// and always clears the field.
    /// </summary>
    void __Dispose()
    {
        if (this != null && _NativeInstance != null)
        {
            if (_DeleteOnFinalize)
            {
                DeleteInstance();
            }
            _NativeInstance = (NativeWireSegmentSequence*)0;
        }
    }

    public bool IsDisposed()
    {
        return (this == null  || _NativeInstance == null);
    }

    /// <summary>
    /// Same rule as NativeObject12.Equals: same type or a subtype, and the same native address.
    /// </summary>
    public override bool Equals(object obj)
    {
        if (GetType().IsInstanceOfType(obj))
        {
            var result = _NativeInstance == ((NativeWrapper4)obj)._NativeInstance;
            GC.KeepAlive(this);
            return result;
        }
        return false;
    }

    /// <summary>
    /// Uses the low 32 bits of the address, so equal pointers hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        return (int)_NativeInstance;
    }

    protected virtual void Dispose(bool disposing)
    {
        __Dispose();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    public enum InitMode
    {
        Uninitialized = 0
    }

    /// <summary>
    /// Overwrites the preset defaults with the arguments, so the wrapper ends up holding instance
    /// with the given ownership.
    /// </summary>
    public NativeWrapper4(NativeWireSegmentSequence* instance, bool deleteOnFinalize)
    {
        _NativeInstance = (NativeWireSegmentSequence*)0;
        _DeleteOnFinalize = true;
        _NativeInstance = (NativeWireSegmentSequence*)instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    /// <summary>
    /// Leaves the pointer null and ownership true; IsDisposed stays true until a pointer is
    /// assigned.
    /// </summary>
    public NativeWrapper4(InitMode init)
    {
        _NativeInstance = (NativeWireSegmentSequence*)0;
        _DeleteOnFinalize = true;
    }

    /// <summary>
    /// Frees an owned native object only if Dispose was never called, since Dispose suppresses this
    /// finalizer.
    /// </summary>
    ~NativeWrapper4()
    {
        __Dispose();
    }
}
