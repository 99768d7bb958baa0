/*
 * Owns a native face classifier held in co-task memory and frees it on disposal. _OnDispose runs
 * the native cleanup call on the pointer, frees the block and clears the field, so repeated
 * Dispose calls do nothing.
 */
using System;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt.Helper {
public sealed partial class SurfaceFaceClassifier : IDisposable {
    unsafe BRepTopAdaptor_FClass2d* _classifier;
    void _Destructor() {
        _OnDispose();
    }
    unsafe void _OnDispose() {
        var classifier = _classifier;
        if (classifier != null) {
            BRepTopAdaptor_FClass2d_FClass2d(classifier);
            Marshal.FreeCoTaskMem((IntPtr)classifier);
        }
        _classifier = null;
    }
    protected void Dispose(bool nativeResourcesOnly) {
        _OnDispose();
    }
    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }
}
}
