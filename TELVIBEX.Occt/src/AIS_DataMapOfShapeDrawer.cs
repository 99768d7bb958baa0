using System;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Map from sub-shapes to their custom drawers, as handed out by
    /// AIS_ColoredShape.ChangeCustomAspectsMap. The wrapper owns the 32-byte native map and
    /// destroys and frees it on Dispose or finalization.
    /// </summary>
    public sealed unsafe class AIS_DataMapOfShapeDrawer : IDisposable
    {
        private global::bhz* _NativeInstance;

        internal AIS_DataMapOfShapeDrawer(global::bhz* nativeInstance)
        {
            _NativeInstance = nativeInstance;
        }

        ~AIS_DataMapOfShapeDrawer()
        {
            Release();
        }

        public void Dispose()
        {
            Release();
            GC.SuppressFinalize(this);
        }

        private void Release()
        {
            if (_NativeInstance != null)
            {
                Module1.kgk(_NativeInstance);
                Module1.delete(_NativeInstance, 32);
                _NativeInstance = null;
            }
        }
    }
}
