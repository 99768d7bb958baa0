/*
 * Sealed wrapper over a native SelectMgr pointer whose one-argument constructor makes it the
 * owner, so disposal frees the native object.
 */
namespace TELVIBEX.Occt;

using System;
using System.Diagnostics.CodeAnalysis;

public sealed unsafe class SelectMgr :
    NativeSelectMgrBase
{
    public SelectMgr(global::SelectMgr* nativeInstance, Boolean deleteOnFinalize) : base(nativeInstance, deleteOnFinalize) 
    {
    }   

    public SelectMgr(global::SelectMgr* nativeInstance) : base(nativeInstance, true)
    {
    }   

    public global::SelectMgr* NativeInstance 
    {
        get => (global::SelectMgr*)_NativeInstance;   
    }
}
