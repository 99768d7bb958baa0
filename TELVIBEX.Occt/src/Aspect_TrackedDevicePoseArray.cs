/*
 * Exposes a native array of tracked device poses whose bounds live in the native object. Offset 4
 * holds the lower bound, offset 8 the length, and offset 16 a byte flag read by IsDeletable. Upper
 * is derived from the first two, and both Update methods rewrite only the lower-bound word, so the
 * length never changes through them. Element access, assignment and resizing go through Module1
 * calls. Most members end with GC.KeepAlive(this) so the wrapper outlives the native access.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace TELVIBEX.Occt
{
    public sealed partial class Aspect_TrackedDevicePoseArray : NativeArrayBase, IAspectTrackedDevicePoseList
    {
        /// <summary>
        /// The item at theIndex, read through the native collection.
        /// </summary>
        public unsafe Aspect_TrackedDevicePose Value(int theIndex)
        {
            var __item = Module1.Aspect_TrackedDevicePoseArray_Value(_NativeInstance, theIndex);
            GC.KeepAlive(this);
            // A null native result gives null rather than a wrapper around a null pointer.
            return __item == null ? null : new Aspect_TrackedDevicePose(__item);
        }

        public unsafe Aspect_TrackedDevicePoseArray(NativeTrackedPoseArray* nativeInstance)
            : base(nativeInstance)
        {}

        public unsafe Aspect_TrackedDevicePoseArray(NativeTrackedPoseArray* nativeInstance, bool deleteOnFinalize)
            : base(nativeInstance, deleteOnFinalize)
        {}

        public unsafe NativeTrackedPoseArray* NativeInstance
        {
            get
            {
                return (NativeTrackedPoseArray*)_NativeInstance;
            }
        }

        public unsafe Int32 Size()
        {
            var ret = (Int32)(*(Int32*)((byte*)_NativeInstance + 8));
            GC.KeepAlive(this);
            return ret;
        }

        public unsafe Int32 Length()
        {
            var ret = (Int32)(*(Int32*)((byte*)_NativeInstance + 8));
            GC.KeepAlive(this);
            return ret;
        }

        public unsafe Boolean IsEmpty()
        {
            var ret = (bool)((*(Int32*)((byte*)_NativeInstance + 8)) == 0);
            GC.KeepAlive(this);
            return ret;
        }

        public unsafe Int32 Lower()
        {
            var ret = (Int32)(*(Int32*)((byte*)_NativeInstance + 4));
            GC.KeepAlive(this);
            return ret;
        }

        public unsafe Int32 Upper()
        {
            var nativeArray = (NativeTrackedPoseArray*)_NativeInstance;
            // Upper is lower + length - 1: lower 1 with length 5 gives 5, lower 0 with length 5
            // gives 4, and an empty array with lower 1 gives 0.
            var ret = (Int32)((*(Int32*)((byte*)nativeArray + 4)) + (*(Int32*)((byte*)nativeArray + 8)) - 1);
            GC.KeepAlive(this);
            return ret;
        }

        public unsafe void SetValue(Int32 theIndex, Aspect_TrackedDevicePose theItem)
        {
            Module1.akax((NativeTrackedPoseArray*)_NativeInstance, (Int32)theIndex, ((global::Aspect_TrackedDevicePose*)theItem.NativeInstance));
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Only the lower-bound word is overwritten. With length 5, setting lower from 1 to 0 moves
        /// Upper from 5 to 4 without any element being touched.
        /// </summary>
        public unsafe void UpdateLowerBound(Int32 theLower)
        {
            (*(Int32*)((byte*)_NativeInstance + 4)) = (Int32)theLower;
            GC.KeepAlive(this);
        }

        public unsafe void UpdateUpperBound(Int32 theUpper)
        {
            // The upper bound is reached by shifting the lower bound to theUpper - length + 1, so
            // length 5 with theUpper 9 sets lower to 5 and Upper to 9.
            var nativeArray = (NativeTrackedPoseArray*)_NativeInstance;
            (*(Int32*)((byte*)nativeArray + 4)) = (Int32)(theUpper - (*(Int32*)((byte*)nativeArray + 8)) + 1);
            GC.KeepAlive(this);
        }

        public unsafe void Resize(Int32 theLower, Int32 theUpper, Boolean theToCopyData)
        {
            Module1.akaw((NativeTrackedPoseArray*)_NativeInstance, (Int32)theLower, (Int32)theUpper, theToCopyData);
            GC.KeepAlive(this);
        }

        public unsafe Boolean IsDeletable()
        {
            var ret = (bool)((*(byte*)((byte*)_NativeInstance + 16)) != 0);
            GC.KeepAlive(this);
            return ret;
        }

        public unsafe IEnumerator<Aspect_TrackedDevicePose> GetEnumerator()
        {
            var lower = (Int32)(*(Int32*)((byte*)_NativeInstance + 4));
            GC.KeepAlive(this);
            // Lower is read directly and Upper through the method, so the enumerator covers the
            // bounds as they stand when it is created.
            return new TrackedDevicePoseEnumerator(this, lower, Upper());
        }

        public unsafe IEnumerator GetEnumerator2()
        {
            var lower = (Int32)(*(Int32*)((byte*)_NativeInstance + 4));
            GC.KeepAlive(this);
            return new TrackedDevicePoseEnumerator(this, lower, Upper());
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator2();
        }

    }
}
