/*
 * Lets managed code read and change a native view controller's settings through its native
 * pointer. Each member casts the stored pointer to the controller struct and then does one of two
 * things: it reads or writes a field directly, or it calls a native method. It then calls
 * GC.KeepAlive. Flags are kept as single bytes, and enums cross over by numeric cast.
 * ChangeInputBuffer, ChangeMouseGestureMap and ChangeMouseSelectionSchemes allocate fresh native
 * memory, construct an object there and assign a controller field into it. If construction throws,
 * the memory is released in a finally block; otherwise the object goes back in a new wrapper.
 */
#pragma warning disable CS1591

using System;
using System.Runtime.InteropServices;
using static global::Module1;

namespace TELVIBEX.Occt
{
    public unsafe sealed partial class AIS_ViewController : Aspect_WindowInputListener
    {
        /// Pointer to the native class.
        /// This should never be used except by generated code.
        public global::AIS_ViewController* NativeInstance
        {
            // The cast adds no check of its own: it returns whatever untyped pointer the base
            // wrapper holds, and every member below dereferences that same pointer.
            get { return (global::AIS_ViewController*)_NativeInstance; }
        }

        // Natural methods

        public AIS_ViewInputBuffer ChangeInputBuffer(AIS_ViewInputBufferType theType)
        {
            // This reserves 264 bytes of native memory for a new AIS_ViewInputBuffer, so the
            // result wraps this allocation and not the controller's own myUI or myGL field.
            var ____result = new IntPtr(____Alloc(264));
            // This stays unassigned until the allocation test below sets it, either to the
            // constructed buffer or to null.
            global::AIS_ViewInputBuffer* __result0;
            // This records whether construction has finished, so the finally block can tell a
            // half-built allocation from a buffer that a wrapper now owns.
            var __finally0 = false;
            try
            {
                // The constructor runs on the raw bytes only when the allocator returned a nonzero
                // address. On zero, __result0 is simply set to null and no constructor is called.
                if (____result != IntPtr.Zero) __result0 = ____AIS_ViewInputBufferO(____result); else __result0 = null;
                // The flag is set only once construction has returned; from here the memory
                // belongs to the new buffer and the finally block leaves it alone.
                __finally0 = true;
                // Any buffer type other than AIS_ViewInputBufferType_UI selects myGL.
                var __source = theType == AIS_ViewInputBufferType.AIS_ViewInputBufferType_UI
                    ? &((global::AIS_ViewController*)_NativeInstance)->myUI
                    : &((global::AIS_ViewController*)_NativeInstance)->myGL;
                // This fills the new buffer from the chosen field of the controller.
                ____AIS_ViewInputBufferAssign(__result0, __source);
                // This comes after Assign because __source points inside the controller's own
                // memory, and the wrapper must stay reachable until that read has finished.
                GC.KeepAlive(this);
                // A null buffer pointer gives null instead of a wrapper.
                return __result0 is null ? null : new AIS_ViewInputBuffer(__result0);
            }
            finally
            {
                // The flag is still false only if construction threw, and then the raw bytes are
                // released with the same size of 264 they were taken with.
                if (!__finally0)
                {
                    ____Delete(____result, 264);
                }
            }
        }

        /// <summary>
        /// This forwards straight to the native method; no managed state is read or changed.
        /// </summary>
        public void AbortViewAnimation()
        {
            ((global::AIS_ViewController*)_NativeInstance)->AbortViewAnimation();
            // As in every member here, this keeps the wrapper reachable until the native call
            // returns.
            GC.KeepAlive(this);
        }

        /// <summary>
        /// U1 marshals the bool as a single byte, the same width as the native flags.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool ToPauseObjectsAnimation()
        {
            // The native flag is a byte, so any nonzero value reads as true, while the setters
            // here only ever write 0 or 1.
            var ____result = ((global::AIS_ViewController*)_NativeInstance)->myToPauseAnimation != 0;
            GC.KeepAlive(this);
            return ____result;
        }

        /// <summary>
        /// Writes 1 for true and 0 for false, the two values ToPauseObjectsAnimation reads back.
        /// </summary>
        public void SetPauseObjectsAnimation([MarshalAs(UnmanagedType.U1)] bool theToPause)
        {
            ((global::AIS_ViewController*)_NativeInstance)->myToPauseAnimation = (byte)(theToPause ? 1 : 0);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// U1 returns the flag as one byte, matching the byte-sized native field.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsContinuousRedraw()
        {
            // Any nonzero byte counts as true, so a stored 2 would also return true.
            var ____result = ((global::AIS_ViewController*)_NativeInstance)->myIsContinuousRedraw != 0;
            GC.KeepAlive(this);
            return ____result;
        }

        /// <summary>
        /// The same 0/1 encoding is used as in SetPauseObjectsAnimation.
        /// </summary>
        public void SetContinuousRedraw([MarshalAs(UnmanagedType.U1)] bool theToEnable)
        {
            ((global::AIS_ViewController*)_NativeInstance)->myIsContinuousRedraw = (byte)(theToEnable ? 1 : 0);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// This reads myRotationMode directly instead of calling a native getter.
        /// </summary>
        public AIS_RotationMode RotationMode()
        {
            // The cast relies on AIS_RotationMode having the same numeric values on both sides.
            var ____result = ((global::AIS_ViewController*)_NativeInstance)->myRotationMode;
            GC.KeepAlive(this);
            // The cast is applied only after KeepAlive; the value is already in a local, so no
            // native memory is touched here.
            return (AIS_RotationMode)____result;
        }

        /// <summary>
        /// The managed value is cast with no range check, so a number outside the defined enum
        /// members is stored as given.
        /// </summary>
        public void SetRotationMode(AIS_RotationMode theMode)
        {
            ((global::AIS_ViewController*)_NativeInstance)->myRotationMode = (global::AIS_RotationMode)theMode;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// This reads myNavMode directly, while the matching setter goes through a native method.
        /// </summary>
        public AIS_NavigationMode NavigationMode()
        {
            var ____result = ((global::AIS_ViewController*)_NativeInstance)->myNavMode;
            GC.KeepAlive(this);
            return (AIS_NavigationMode)____result;
        }

        /// <summary>
        /// Unlike the other setters here, this calls the native SetNavigationMode instead of
        /// writing myNavMode. Whatever that method does besides storing the mode therefore runs as
        /// well.
        /// </summary>
        public void SetNavigationMode(AIS_NavigationMode theMode)
        {
            ((global::AIS_ViewController*)_NativeInstance)->SetNavigationMode((global::AIS_NavigationMode)theMode);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns the raw float stored by SetMouseAcceleration.
        /// </summary>
        public float MouseAcceleration()
        {
            var ____result = ((global::AIS_ViewController*)_NativeInstance)->myMouseAcceleration;
            GC.KeepAlive(this);
            return ____result;
        }

        /// <summary>
        /// The ratio is stored unchanged with no range or sign check, and the other float and
        /// double setters behave the same way.
        /// </summary>
        public void SetMouseAcceleration(float theRatio)
        {
            ((global::AIS_ViewController*)_NativeInstance)->myMouseAcceleration = theRatio;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// This is a separate ratio from MouseAcceleration and is stored in myOrbitAcceleration.
        /// </summary>
        public float OrbitAcceleration()
        {
            var ____result = ((global::AIS_ViewController*)_NativeInstance)->myOrbitAcceleration;
            GC.KeepAlive(this);
            return ____result;
        }

        /// <summary>
        /// The ratio is stored as given, like SetMouseAcceleration.
        /// </summary>
        public void SetOrbitAcceleration(float theRatio)
        {
            ((global::AIS_ViewController*)_NativeInstance)->myOrbitAcceleration = theRatio;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// This reads myToShowPanAnchorPt, a byte flag, and turns it into a bool.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool ToShowPanAnchorPoint()
        {
            var ____result = ((global::AIS_ViewController*)_NativeInstance)->myToShowPanAnchorPt != 0;
            GC.KeepAlive(this);
            return ____result;
        }

        public void SetShowPanAnchorPoint([MarshalAs(UnmanagedType.U1)] bool theToShow)
        {
            ((global::AIS_ViewController*)_NativeInstance)->myToShowPanAnchorPt = (byte)(theToShow ? 1 : 0);
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool ToShowRotateCenter()
        {
            var ____result = ((global::AIS_ViewController*)_NativeInstance)->myToShowRotCenter != 0;
            GC.KeepAlive(this);
            return ____result;
        }

        public void SetShowRotateCenter([MarshalAs(UnmanagedType.U1)] bool theToShow)
        {
            ((global::AIS_ViewController*)_NativeInstance)->myToShowRotCenter = (byte)(theToShow ? 1 : 0);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// This reads myIsLockOrbitZUp; nonzero means locked.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool ToLockOrbitZUp()
        {
            var ____result = ((global::AIS_ViewController*)_NativeInstance)->myIsLockOrbitZUp != 0;
            GC.KeepAlive(this);
            return ____result;
        }

        /// <summary>
        /// The parameter is named theToForceUp, but it drives the same myIsLockOrbitZUp byte that
        /// ToLockOrbitZUp reads.
        /// </summary>
        public void SetLockOrbitZUp([MarshalAs(UnmanagedType.U1)] bool theToForceUp)
        {
            ((global::AIS_ViewController*)_NativeInstance)->myIsLockOrbitZUp = (byte)(theToForceUp ? 1 : 0);
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool ToAllowTouchZRotation()
        {
            var ____result = ((global::AIS_ViewController*)_NativeInstance)->myToAllowTouchZRotation != 0;
            GC.KeepAlive(this);
            return ____result;
        }

        public void SetAllowTouchZRotation([MarshalAs(UnmanagedType.U1)] bool theToEnable)
        {
            ((global::AIS_ViewController*)_NativeInstance)->myToAllowTouchZRotation = (byte)(theToEnable ? 1 : 0);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Rotation, panning, zooming, Z focus, highlight and dragging each have their own byte
        /// flag. Each getter and setter pair here touches only its own field.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool ToAllowRotation()
        {
            var ____result = ((global::AIS_ViewController*)_NativeInstance)->myToAllowRotation != 0;
            GC.KeepAlive(this);
            return ____result;
        }

        public void SetAllowRotation([MarshalAs(UnmanagedType.U1)] bool theToEnable)
        {
            ((global::AIS_ViewController*)_NativeInstance)->myToAllowRotation = (byte)(theToEnable ? 1 : 0);
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool ToAllowPanning()
        {
            var ____result = ((global::AIS_ViewController*)_NativeInstance)->myToAllowPanning != 0;
            GC.KeepAlive(this);
            return ____result;
        }

        public void SetAllowPanning([MarshalAs(UnmanagedType.U1)] bool theToEnable)
        {
            ((global::AIS_ViewController*)_NativeInstance)->myToAllowPanning = (byte)(theToEnable ? 1 : 0);
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool ToAllowZooming()
        {
            var ____result = ((global::AIS_ViewController*)_NativeInstance)->myToAllowZooming != 0;
            GC.KeepAlive(this);
            return ____result;
        }

        public void SetAllowZooming([MarshalAs(UnmanagedType.U1)] bool theToEnable)
        {
            ((global::AIS_ViewController*)_NativeInstance)->myToAllowZooming = (byte)(theToEnable ? 1 : 0);
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool ToAllowZFocus()
        {
            var ____result = ((global::AIS_ViewController*)_NativeInstance)->myToAllowZFocus != 0;
            GC.KeepAlive(this);
            return ____result;
        }

        public void SetAllowZFocus([MarshalAs(UnmanagedType.U1)] bool theToEnable)
        {
            ((global::AIS_ViewController*)_NativeInstance)->myToAllowZFocus = (byte)(theToEnable ? 1 : 0);
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool ToAllowHighlight()
        {
            var ____result = ((global::AIS_ViewController*)_NativeInstance)->myToAllowHighlight != 0;
            GC.KeepAlive(this);
            return ____result;
        }

        public void SetAllowHighlight([MarshalAs(UnmanagedType.U1)] bool theToEnable)
        {
            ((global::AIS_ViewController*)_NativeInstance)->myToAllowHighlight = (byte)(theToEnable ? 1 : 0);
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool ToAllowDragging()
        {
            var ____result = ((global::AIS_ViewController*)_NativeInstance)->myToAllowDragging != 0;
            GC.KeepAlive(this);
            return ____result;
        }

        public void SetAllowDragging([MarshalAs(UnmanagedType.U1)] bool theToEnable)
        {
            ((global::AIS_ViewController*)_NativeInstance)->myToAllowDragging = (byte)(theToEnable ? 1 : 0);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The two stick-to-ray flags are separate fields, one for zoom and one for rotation, and
        /// can be set independently.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool ToStickToRayOnZoom()
        {
            var ____result = ((global::AIS_ViewController*)_NativeInstance)->myToStickToRayOnZoom != 0;
            GC.KeepAlive(this);
            return ____result;
        }

        public void SetStickToRayOnZoom([MarshalAs(UnmanagedType.U1)] bool theToEnable)
        {
            ((global::AIS_ViewController*)_NativeInstance)->myToStickToRayOnZoom = (byte)(theToEnable ? 1 : 0);
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool ToStickToRayOnRotation()
        {
            var ____result = ((global::AIS_ViewController*)_NativeInstance)->myToStickToRayOnRotation != 0;
            GC.KeepAlive(this);
            return ____result;
        }

        public void SetStickToRayOnRotation([MarshalAs(UnmanagedType.U1)] bool theToEnable)
        {
            ((global::AIS_ViewController*)_NativeInstance)->myToStickToRayOnRotation = (byte)(theToEnable ? 1 : 0);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// This reads myIsInversedPitch, so the public name and the field name differ.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool ToInvertPitch()
        {
            var ____result = ((global::AIS_ViewController*)_NativeInstance)->myIsInversedPitch != 0;
            GC.KeepAlive(this);
            return ____result;
        }

        public void SetInvertPitch([MarshalAs(UnmanagedType.U1)] bool theToInvert)
        {
            ((global::AIS_ViewController*)_NativeInstance)->myIsInversedPitch = (byte)(theToInvert ? 1 : 0);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The absolute walk speed is kept in myWalkSpeedAbs, apart from the relative factor in
        /// myWalkSpeedRel.
        /// </summary>
        public float WalkSpeedAbsolute()
        {
            var ____result = ((global::AIS_ViewController*)_NativeInstance)->myWalkSpeedAbs;
            GC.KeepAlive(this);
            return ____result;
        }

        public void SetWalkSpeedAbsolute(float theSpeed)
        {
            ((global::AIS_ViewController*)_NativeInstance)->myWalkSpeedAbs = theSpeed;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// This returns myWalkSpeedRel unchanged; the setter stores any float, including zero or
        /// negative.
        /// </summary>
        public float WalkSpeedRelative()
        {
            var ____result = ((global::AIS_ViewController*)_NativeInstance)->myWalkSpeedRel;
            GC.KeepAlive(this);
            return ____result;
        }

        public void SetWalkSpeedRelative(float theFactor)
        {
            ((global::AIS_ViewController*)_NativeInstance)->myWalkSpeedRel = theFactor;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Reads myThrustSpeed directly as a float.
        /// </summary>
        public float ThrustSpeed()
        {
            var ____result = ((global::AIS_ViewController*)_NativeInstance)->myThrustSpeed;
            GC.KeepAlive(this);
            return ____result;
        }

        public void SetThrustSpeed(float theSpeed)
        {
            ((global::AIS_ViewController*)_NativeInstance)->myThrustSpeed = theSpeed;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The aux-device and hand display options are two independent byte flags.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool ToDisplayXRAuxDevices()
        {
            var ____result = ((global::AIS_ViewController*)_NativeInstance)->myToDisplayXRAuxDevices != 0;
            GC.KeepAlive(this);
            return ____result;
        }

        public void SetDisplayXRAuxDevices([MarshalAs(UnmanagedType.U1)] bool theToDisplay)
        {
            ((global::AIS_ViewController*)_NativeInstance)->myToDisplayXRAuxDevices = (byte)(theToDisplay ? 1 : 0);
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool ToDisplayXRHands()
        {
            var ____result = ((global::AIS_ViewController*)_NativeInstance)->myToDisplayXRHands != 0;
            GC.KeepAlive(this);
            return ____result;
        }

        public void SetDisplayXRHands([MarshalAs(UnmanagedType.U1)] bool theToDisplay)
        {
            ((global::AIS_ViewController*)_NativeInstance)->myToDisplayXRHands = (byte)(theToDisplay ? 1 : 0);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// This returns a new wrapper around a fresh native map filled from myMouseGestureMap. It
        /// follows the same try/finally ownership pattern as ChangeInputBuffer.
        /// </summary>
        public AIS_MouseGestureMap ChangeMouseGestureMap()
        {
            // This takes 32 bytes from the standard allocator, not the sized allocator used by
            // ChangeInputBuffer, so the failure path must free through ____StandardFree to match.
            var ____result = new IntPtr(____StandardAllocate(32));
            // Typed as NativeMouseGestureMap, the native counterpart passed to the constructor and
            // assign helpers.
            global::NativeMouseGestureMap* __result0;
            var __finally0 = false;
            try
            {
                if (____result != IntPtr.Zero) __result0 = ____AIS_MouseGestureMapO(____result); else __result0 = null;
                // Once this is set, the memory belongs to the constructed map, so the finally
                // block no longer frees it.
                __finally0 = true;
                // The controller field is reinterpreted as a NativeMouseGestureMap so it can serve
                // as the source of the assignment into the new map.
                ____AIS_MouseGestureMapAssign(__result0, (global::NativeMouseGestureMap*)&((global::AIS_ViewController*)_NativeInstance)->myMouseGestureMap);
                GC.KeepAlive(this);
                // A null map pointer gives null; otherwise the new wrapper takes the constructed
                // map.
                return __result0 is null ? null : new AIS_MouseGestureMap(__result0);
            }
            finally
            {
                if (!__finally0)
                {
                    // This runs only if construction threw, and it hands the raw 32 bytes to the
                    // unwind helper with ____StandardFree.
                    ____CxxCallUnwindDelDtor(____StandardFree, ____result);
                }
            }
        }

        public AIS_MouseSelectionSchemeMap ChangeMouseSelectionSchemes()
        {
            // This uses the same allocation and ownership steps as ChangeMouseGestureMap, applied
            // to the selection scheme map.
            var ____result = new IntPtr(____StandardAllocate(32));
            global::NativeMouseSelectionSchemeMap* __result0;
            var __finally0 = false;
            try
            {
                if (____result != IntPtr.Zero) __result0 = ____AIS_MouseSelectionSchemeMapO(____result); else __result0 = null;
                __finally0 = true;
                // The myMouseSelectionSchemes field is reinterpreted as
                // NativeMouseSelectionSchemeMap so it can serve as the assignment source.
                ____AIS_MouseSelectionSchemeMapAssign(__result0, (global::NativeMouseSelectionSchemeMap*)&((global::AIS_ViewController*)_NativeInstance)->myMouseSelectionSchemes);
                GC.KeepAlive(this);
                return __result0 is null ? null : new AIS_MouseSelectionSchemeMap(__result0);
            }
            finally
            {
                if (!__finally0)
                {
                    // This is reached only if construction threw, and it frees through
                    // ____StandardFree to match the ____StandardAllocate call above.
                    ____CxxCallUnwindDelDtor(____StandardFree, ____result);
                }
            }
        }

        /// <summary>
        /// The interval is stored in myMouseClickInterval as a double, in the unit its setter
        /// names.
        /// </summary>
        public double MouseDoubleClickInterval()
        {
            var ____result = ((global::AIS_ViewController*)_NativeInstance)->myMouseClickInterval;
            GC.KeepAlive(this);
            return ____result;
        }

        /// <summary>
        /// The parameter name gives the unit as seconds, and the value is stored as given.
        /// </summary>
        public void SetMouseDoubleClickInterval(double theSeconds)
        {
            ((global::AIS_ViewController*)_NativeInstance)->myMouseClickInterval = theSeconds;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// This returns myTouchToleranceScale exactly as stored.
        /// </summary>
        public float TouchToleranceScale()
        {
            var ____result = ((global::AIS_ViewController*)_NativeInstance)->myTouchToleranceScale;
            GC.KeepAlive(this);
            return ____result;
        }

        public void SetTouchToleranceScale(float theTolerance)
        {
            ((global::AIS_ViewController*)_NativeInstance)->myTouchToleranceScale = theTolerance;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The lowercase name reads the same myToAskNextFrame byte that both setAskNextFrame
        /// overloads write.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool toAskNextFrame()
        {
            var ____result = ((global::AIS_ViewController*)_NativeInstance)->myToAskNextFrame != 0;
            GC.KeepAlive(this);
            return ____result;
        }

        /// <summary>
        /// This has the same effect as setAskNextFrame(true).
        /// </summary>
        public void setAskNextFrame()
        {
            ((global::AIS_ViewController*)_NativeInstance)->myToAskNextFrame = 1;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Unlike the parameterless overload, this one can also clear the request by writing 0 when
        /// theToDraw is false.
        /// </summary>
        public void setAskNextFrame([MarshalAs(UnmanagedType.U1)] bool theToDraw)
        {
            ((global::AIS_ViewController*)_NativeInstance)->myToAskNextFrame = (byte)(theToDraw ? 1 : 0);
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool hasPanningAnchorPoint()
        {
            // The result is computed by the native method rather than read from a field.
            var ____result = ((global::AIS_ViewController*)_NativeInstance)->HasPanningAnchorPoint();
            GC.KeepAlive(this);
            // The native bool is returned as is, with no byte comparison as in the field-backed
            // getters.
            return ____result;
        }

        /// <summary>
        /// This reads myMinZoomDistance directly as a double.
        /// </summary>
        public double MinZoomDistance()
        {
            var ____result = ((global::AIS_ViewController*)_NativeInstance)->myMinZoomDistance;
            GC.KeepAlive(this);
            return ____result;
        }

        /// <summary>
        /// The distance is stored with no check, so zero or a negative value is accepted as given.
        /// </summary>
        public void SetMinZoomDistance(double theDist)
        {
            ((global::AIS_ViewController*)_NativeInstance)->myMinZoomDistance = theDist;
            GC.KeepAlive(this);
        }
    }
}
