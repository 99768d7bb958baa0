/*
 * Owns a native display-mesh snapshot result and releases it on disposal. _OnDispose runs the
 * native cleanup call on the pointer, deletes the block and clears the field, so a second Dispose
 * finds nothing to release.
 */
using System;

namespace TELVIBEX.Occt.Helper;

/// <summary>Managed wrapper around a native display-mesh snapshot.</summary>
public partial class DisplayMeshSnapshot : IDisposable {
    unsafe DisplayMeshSnapshot_Result* _Meshes;
    void _Destructor() => _OnDispose();
    unsafe void _OnDispose() {
        var meshes = _Meshes;
        if (meshes != null) {
            DisplayMeshSnapshot_Result_DisplayMeshSnapshot_Result(meshes);
            delete(meshes);
        }
        _Meshes = null;
    }
    protected virtual void Dispose(bool nativeResourcesOnly) {
        _OnDispose();
    }
    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }
}
