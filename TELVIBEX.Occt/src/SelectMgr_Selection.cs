/*
 * Wraps a native SelectMgr_Selection through Standard_Transient. Most accessors read or write
 * Int32 fields at fixed byte offsets: 32 for the emptiness test, 36 for the mode, 40 for the
 * update status, 44 for the selection state, 48 for the BVH update status and 52 for the
 * sensitivity. Destroy, Clear and SetSensitivity call into Module1 instead.
 */
namespace TELVIBEX.Occt;

using System;
using System.Diagnostics.CodeAnalysis;

public sealed unsafe class SelectMgr_Selection :
    Standard_Transient
{
    public SelectMgr_Selection(global::SelectMgr_Selection* nativeInstance) : base((global::Standard_Transient*)nativeInstance) 
    {
    }   

    public global::SelectMgr_Selection* NativeInstance 
    {
        get => (global::SelectMgr_Selection*)_NativeInstance;   
    }

    public void Destroy()
    {
        Module1.apua ((global::SelectMgr_Selection*)_NativeInstance);
        GC.KeepAlive(this);
    }
    
    public void Clear()
    {
        Module1.aptz ((global::SelectMgr_Selection*)_NativeInstance);
        GC.KeepAlive(this);
    }

    public System.Boolean IsEmpty()
    {
        // Reports empty when the Int32 at offset 32 is zero; any other value, including a negative
        // one, counts as non-empty.
        var __ret = (*(System.Int32*) ((System.Byte*) _NativeInstance + 32)) == 0;
        GC.KeepAlive(this);
        return __ret;
    }

    public System.Int32 Mode()
    {
        System.Int32 __ret = (*(System.Int32*) ((System.Byte*) _NativeInstance + 36));
        GC.KeepAlive(this);
        return __ret;
    }

    public void UpdateStatus(SelectMgr_TypeOfUpdate theStatus)
    {
        (*(System.Int32*) ((System.Byte*) _NativeInstance + 40)) = (System.Int32)theStatus;
        GC.KeepAlive(this);
    }

    public SelectMgr_TypeOfUpdate UpdateStatus()
    {
        SelectMgr_TypeOfUpdate __ret = (SelectMgr_TypeOfUpdate)(*(System.Int32*) ((System.Byte*) _NativeInstance + 40));
        GC.KeepAlive(this);
        return __ret;
    }

    public void UpdateBVHStatus(SelectMgr_TypeOfBVHUpdate theStatus)
    {
        (*(System.Int32*) ((System.Byte*) _NativeInstance + 48)) = (System.Int32)theStatus;
        GC.KeepAlive(this);
    }

    public SelectMgr_TypeOfBVHUpdate BVHUpdateStatus()
    {
        SelectMgr_TypeOfBVHUpdate __ret = (SelectMgr_TypeOfBVHUpdate)(*(System.Int32*) ((System.Byte*) _NativeInstance + 48));
        GC.KeepAlive(this);
        return __ret;
    }

    public SelectMgr_StateOfSelection GetSelectionState()
    {
        SelectMgr_StateOfSelection __ret = (SelectMgr_StateOfSelection)(*(System.Int32*) ((System.Byte*) _NativeInstance + 44));
        GC.KeepAlive(this);
        return __ret;
    }

    public void SetSelectionState(SelectMgr_StateOfSelection theState)
    {
        (*(System.Int32*) ((System.Byte*) _NativeInstance + 44)) = (System.Int32)theState;
        GC.KeepAlive(this);
    }

    public System.Int32 Sensitivity()
    {
        System.Int32 __ret = (*(System.Int32*) ((System.Byte*) _NativeInstance + 52));
        GC.KeepAlive(this);
        return __ret;
    }

    public void SetSensitivity(System.Int32 theNewSens)
    {
        // Unlike the other setters, this does not write offset 52 directly but calls Module1.apty.
        Module1.apty ((global::SelectMgr_Selection*)_NativeInstance, theNewSens);
        GC.KeepAlive(this);
    }

    public static SelectMgr_Selection CreateDowncasted(global::SelectMgr_Selection* instance)
    {
        // No type tests are made; every call returns a new SelectMgr_Selection wrapper.
        return new SelectMgr_Selection(instance);
    }
}
