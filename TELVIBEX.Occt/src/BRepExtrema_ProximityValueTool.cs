/*
 * Wraps a native BRepExtrema_ProximityValueTool. LoadShapeLists and SetNbSamplePoints forward
 * their inputs to Module1, while IsDone, MarkDirty and Distance touch fields of the native object
 * directly at fixed byte offsets. IsDone and MarkDirty share one byte: MarkDirty zeroes it, so
 * IsDone reports false afterwards until native code sets that byte again.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

namespace TELVIBEX.Occt
{
    public unsafe sealed class BRepExtrema_ProximityValueTool : NativeProximityToolBase
    {
        public BRepExtrema_ProximityValueTool(ref global::BRepExtrema_ProximityValueTool nativeInstance) : base((global::BRepExtrema_ProximityValueTool*)Unsafe.AsPointer(ref nativeInstance), false)
        {
            return;
        }

        public BRepExtrema_ProximityValueTool(global::BRepExtrema_ProximityValueTool* nativeInstance) : base(nativeInstance, true)
        {
            return;
        }

        public global::BRepExtrema_ProximityValueTool* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }

        public void LoadShapeLists(BRepExtrema_ShapeList theShapeList1, BRepExtrema_ShapeList theShapeList2)
        {
            Module1.akvz(_NativeInstance, theShapeList1.NativeInstance, theShapeList2.NativeInstance);
            GC.KeepAlive((Object)this);
            return;
        }

        public void SetNbSamplePoints()
        {
            // Omitted counts are passed as 0, so SetNbSamplePoints() equals SetNbSamplePoints(0,
            // 0) and SetNbSamplePoints(5) equals SetNbSamplePoints(5, 0).
            Module1.akvy(_NativeInstance, 0, 0);
            GC.KeepAlive((Object)this);
            return;
        }

        public void SetNbSamplePoints(Int32 theSamples1)
        {
            Module1.akvy(_NativeInstance, theSamples1, 0);
            GC.KeepAlive((Object)this);
            return;
        }

        public void SetNbSamplePoints(Int32 theSamples1, Int32 theSamples2)
        {
            Module1.akvy(_NativeInstance, theSamples1, theSamples2);
            GC.KeepAlive((Object)this);
            return;
        }

        public Boolean IsDone()
        {
            Boolean result;
            // Any nonzero byte counts as true.
            result = *(Byte*)((IntPtr)_NativeInstance + 344) != 0;
            GC.KeepAlive((Object)this);
            return result;
        }

        public void MarkDirty()
        {
            *(SByte*)((IntPtr)_NativeInstance + 344) = 0;
            GC.KeepAlive((Object)this);
            return;
        }

        public Double Distance()
        {
            Double result;
            // Read as stored, without checking IsDone, so after MarkDirty this still returns
            // whatever value was last in that field.
            result = *(Double*)((IntPtr)_NativeInstance + 336);
            GC.KeepAlive((Object)this);
            return result;
        }
    }
}
