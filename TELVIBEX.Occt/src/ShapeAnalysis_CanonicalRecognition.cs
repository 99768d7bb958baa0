/*
 * Wraps a native canonical-recognition object behind a managed handle. A shape is handed over
 * through SetShape, and each Is* query passes a tolerance and a native geometry object to a
 * Module1 call and returns its boolean. GetGap, GetStatus and ClearStatus make no native calls:
 * they read or write fields at fixed byte offsets of the native object, so they depend on its
 * memory layout. Every member calls GC.KeepAlive after touching the pointer, which keeps the
 * wrapper reachable until the native access is done.
 */
using System;
using System.Runtime.CompilerServices;


namespace TELVIBEX.Occt
{
public sealed unsafe class ShapeAnalysis_CanonicalRecognition : NativeRecognitionHandle
{
    /// <summary>
    /// Same as the two-argument constructor with isOwner false.
    /// </summary>
    public ShapeAnalysis_CanonicalRecognition(global::ShapeAnalysis_CanonicalRecognition* nativeInstance)
        : base(nativeInstance, false)
    {
    }

    public ShapeAnalysis_CanonicalRecognition(global::ShapeAnalysis_CanonicalRecognition* nativeInstance, bool isOwner)
        : base(nativeInstance, isOwner)
    {
    }

    public global::ShapeAnalysis_CanonicalRecognition* NativeInstance
    {
        get
        {
            return this._NativeInstance;
        }
    }

    public void SetShape(TopoDS_Shape theShape)
    {
        Module1.aqbu(this._NativeInstance, theShape.NativeInstance);
        GC.KeepAlive(this);
    }

    public double GetGap()
    {
        // Reads a double stored 16 bytes into the native object; no native function is called.
        double result = *(double*)((byte*)this._NativeInstance + 16);
        GC.KeepAlive(this);
        return result;
    }

    public int GetStatus()
    {
        int result = *(int*)((byte*)this._NativeInstance + 24);
        GC.KeepAlive(this);
        return result;
    }

    /// <summary>
    /// Writes 0 into the int at offset 24 that GetStatus reads, so GetStatus returns 0 right after
    /// this call.
    /// </summary>
    public void ClearStatus()
    {
        *(int*)((byte*)this._NativeInstance + 24) = 0;
        GC.KeepAlive(this);
    }

    public bool IsCylinder(double theTol, gp_Cylinder theCyl)
    {
        bool result = Module1.aqbs(this._NativeInstance, theTol, theCyl.NativeInstance);
        GC.KeepAlive(this);
        return result;
    }

    public bool IsCone(double theTol, gp_Cone theCone)
    {
        bool result = Module1.aqbr(this._NativeInstance, theTol, theCone.NativeInstance);
        GC.KeepAlive(this);
        return result;
    }

    public bool IsSphere(double theTol, gp_Sphere theSphere)
    {
        bool result = Module1.aqbq(this._NativeInstance, theTol, theSphere.NativeInstance);
        GC.KeepAlive(this);
        return result;
    }

    public bool IsLine(double theTol, gp_Lin theLin)
    {
        bool result = Module1.aqbp(this._NativeInstance, theTol, theLin.NativeInstance);
        GC.KeepAlive(this);
        return result;
    }

    public bool IsCircle(double theTol, gp_Circ theCirc)
    {
        bool result = Module1.aqbo(this._NativeInstance, theTol, theCirc.NativeInstance);
        GC.KeepAlive(this);
        return result;
    }

    public bool IsEllipse(double theTol, gp_Elips theElips)
    {
        bool result = Module1.aqbn(this._NativeInstance, theTol, theElips.NativeInstance);
        GC.KeepAlive(this);
        return result;
    }
}
}
