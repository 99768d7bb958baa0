using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    // From file: "Graphic3d_CView.hxx"
    public partial class Graphic3d_CView : Graphic3d_DataStructureManager
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe Graphic3d_CView(global::Graphic3d_CView* nativeInstance) : base((global::Graphic3d_DataStructureManager*)nativeInstance)
        {
        }

        /// <summary>
        /// Many members here read or write native fields at fixed byte offsets (8, 16, 360 to 368,
        /// 520 to 536, 648, 720). These must match the native Graphic3d_CView layout of the loaded
        /// kernel.
        /// </summary>
        public unsafe global::Graphic3d_CView* NativeInstance
        {
            get => (global::Graphic3d_CView*) _NativeInstance;
        }

        // From file: "Graphic3d_CView.hxx"
        // From method:  Standard_Integer Identification()
        public unsafe int Identification()
        {
            // The identification is the int at offset 8.
            int __ret = (*(int*) ((nint) this._NativeInstance + 8));
            System.GC.KeepAlive(this);
            return __ret;
        }

        // From file: "Graphic3d_CView.hxx"
        // From method:  Standard_Boolean IsActive()
        [return: System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool IsActive()
        {
            // IsActive, IsRemoved and ComputedMode are single bytes at 521, 522 and 520. Any
            // nonzero byte reads as true.
            bool __ret = (*(byte*) ((nint) this._NativeInstance + 521)) != 0;
            System.GC.KeepAlive(this);
            return __ret;
        }

        // From file: "Graphic3d_CView.hxx"
        // From method:  Standard_Boolean IsRemoved()
        [return: System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool IsRemoved()
        {
            bool __ret = (*(byte*) ((nint) this._NativeInstance + 522)) != 0;
            System.GC.KeepAlive(this);
            return __ret;
        }

        // From file: "Graphic3d_CView.hxx"
        // From method:  Graphic3d_TypeOfShadingModel ShadingModel()
        public unsafe Graphic3d_TypeOfShadingModel ShadingModel()
        {
            // Read directly from offset 16, while SetShadingModel goes through native code. Any
            // extra work the native setter does therefore happens only on writes.
            var __ret = (*(Graphic3d_TypeOfShadingModel*) ((nint) this._NativeInstance + 16));
            System.GC.KeepAlive(this);
            return __ret;
        }

        // From file: "Graphic3d_CView.hxx"
        // From method:  void SetShadingModel(const Graphic3d_TypeOfShadingModel theModel)
        public unsafe void SetShadingModel(Graphic3d_TypeOfShadingModel theModel)
        {
            Module1.aolf((global::Graphic3d_CView*) _NativeInstance, (global::Graphic3d_TypeOfShadingModel) theModel);
            System.GC.KeepAlive(this);
        }

        // From file: "Graphic3d_CView.hxx"
        // From method:  Graphic3d_TypeOfBackfacingModel BackfacingModel()
        public unsafe Graphic3d_TypeOfBackfacingModel BackfacingModel()
        {
            // Reads the int at 524. SetBackfacingModel writes the same slot directly, with no
            // native call.
            var __ret = (*(Graphic3d_TypeOfBackfacingModel*) ((nint) this._NativeInstance + 524));
            System.GC.KeepAlive(this);
            return __ret;
        }

        // From file: "Graphic3d_CView.hxx"
        // From method:  void SetBackfacingModel(const Graphic3d_TypeOfBackfacingModel theModel)
        public unsafe void SetBackfacingModel(Graphic3d_TypeOfBackfacingModel theModel)
        {
            (*(int*) ((nint) this._NativeInstance + 524)) = (int) theModel;
            System.GC.KeepAlive(this);
        }

        // From file: "Graphic3d_CView.hxx"
        // From method:  Graphic3d_TypeOfVisualization VisualizationType()
        public unsafe Graphic3d_TypeOfVisualization VisualizationType()
        {
            // Shares offset 528 with SetVisualizationType, which writes it directly.
            var __ret = (*(Graphic3d_TypeOfVisualization*) ((nint) this._NativeInstance + 528));
            System.GC.KeepAlive(this);
            return __ret;
        }

        // From file: "Graphic3d_CView.hxx"
        // From method:  void SetVisualizationType(const Graphic3d_TypeOfVisualization theType)
        public unsafe void SetVisualizationType(Graphic3d_TypeOfVisualization theType)
        {
            (*(int*) ((nint) this._NativeInstance + 528)) = (int) theType;
            System.GC.KeepAlive(this);
        }

        // From file: "Graphic3d_CView.hxx"
        // From method:  Standard_Integer ZLayerTarget()
        public unsafe int ZLayerTarget()
        {
            // Shares offset 532 with SetZLayerTarget, which writes it directly.
            int __ret = (*(int*) ((nint) this._NativeInstance + 532));
            System.GC.KeepAlive(this);
            return __ret;
        }

        // From file: "Graphic3d_CView.hxx"
        // From method:  void SetZLayerTarget(const Standard_Integer theTarget)
        public unsafe void SetZLayerTarget(int theTarget)
        {
            (*(int*) ((nint) this._NativeInstance + 532)) = theTarget;
            System.GC.KeepAlive(this);
        }

        // From file: "Graphic3d_CView.hxx"
        // From method:  Standard_Boolean ZLayerRedrawMode()
        [return: System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool ZLayerRedrawMode()
        {
            // Shares the byte at 536 with SetZLayerRedrawMode, which writes it directly.
            bool __ret = (*(byte*) ((nint) this._NativeInstance + 536)) != 0;
            System.GC.KeepAlive(this);
            return __ret;
        }

        // From file: "Graphic3d_CView.hxx"
        // From method:  void SetZLayerRedrawMode(const Standard_Boolean theMode)
        public unsafe void SetZLayerRedrawMode([System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.U1)] bool theMode)
        {
            (*(bool*) ((nint) this._NativeInstance + 536)) = theMode;
            System.GC.KeepAlive(this);
        }

        // From file: "Graphic3d_CView.hxx"
        // From method:  void SetComputedMode(const Standard_Boolean theMode)
        public unsafe void SetComputedMode([System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.U1)] bool theMode)
        {
            // Unlike the flag setters that write memory directly, this goes through native code.
            // ComputedMode reads the result back from the byte at 520.
            Module1.aole((global::Graphic3d_CView*) _NativeInstance, theMode);
            System.GC.KeepAlive(this);
        }

        // From file: "Graphic3d_CView.hxx"
        // From method:  Standard_Boolean ComputedMode()
        [return: System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool ComputedMode()
        {
            bool __ret = (*(byte*) ((nint) this._NativeInstance + 520)) != 0;
            System.GC.KeepAlive(this);
            return __ret;
        }

        // From file: "Graphic3d_CView.hxx"
        // From method:  void Update()
        public unsafe void Update()
        {
            // Equivalent to calling Update(-1).
            Module1.aolc((global::Graphic3d_CView*) _NativeInstance, -1);
            System.GC.KeepAlive(this);
        }

        // From file: "Graphic3d_CView.hxx"
        // From method:  void Update(const Standard_Integer theLayerId)
        public unsafe void Update(int theLayerId)
        {
            Module1.aolc((global::Graphic3d_CView*) _NativeInstance, theLayerId);
            System.GC.KeepAlive(this);
        }

        // From file: "Graphic3d_CView.hxx"
        // From method:  void Compute()
        public unsafe void Compute()
        {
            Module1.aolb((global::Graphic3d_CView*) _NativeInstance);
            System.GC.KeepAlive(this);
        }

        // From file: "Graphic3d_CView.hxx"
        // From method:  void DisplayedStructures(Graphic3d_MapOfStructure & theStructures)
        public unsafe void DisplayedStructures(Graphic3d_MapOfStructure theStructures)
        {
            Module1.aola((global::Graphic3d_CView*) _NativeInstance, (global::Graphic3d_MapOfStructure*) theStructures.NativeInstance);
            System.GC.KeepAlive(this);
        }

        // From file: "Graphic3d_CView.hxx"
        // From method:  Standard_Real ConsiderZoomPersistenceObjects()
        public unsafe double ConsiderZoomPersistenceObjects()
        {
            double __ret = Module1.aokx((global::Graphic3d_CView*) _NativeInstance);
            System.GC.KeepAlive(this);
            return __ret;
        }

        // From file: "Graphic3d_CView.hxx"
        // From method:  Graphic3d_RenderingParams & ChangeRenderingParams()
        public unsafe Graphic3d_RenderingParams ChangeRenderingParams()
        {
            // The returned wrapper points at the view's own parameters, its field at offset 12
            // (ShadingModel reads their second int at 16), so changes through it reach the view.
            // It borrows them and never frees them.
            var __ret = new Graphic3d_RenderingParams((global::Graphic3d_RenderingParams*) ((nint) _NativeInstance + 12), false);
            System.GC.KeepAlive(this);
            return __ret;
        }

        // From file: "Graphic3d_CView.hxx"
        // From method:  Graphic3d_TypeOfBackground BackgroundType()
        public unsafe Graphic3d_TypeOfBackground BackgroundType()
        {
            // Reads the int at 648, which SetBackgroundType writes directly.
            var __ret = (*(Graphic3d_TypeOfBackground*) ((nint) this._NativeInstance + 648));
            System.GC.KeepAlive(this);
            return __ret;
        }

        // From file: "Graphic3d_CView.hxx"
        // From method:  void SetBackgroundType(const Graphic3d_TypeOfBackground theType)
        public unsafe void SetBackgroundType(Graphic3d_TypeOfBackground theType)
        {
            (*(int*) ((nint) this._NativeInstance + 648)) = (int) theType;
            System.GC.KeepAlive(this);
        }

        // From file: "Graphic3d_CView.hxx"
        // From method:  void SetBackgroundSkydome(const Aspect_SkydomeBackground & theAspect, const Standard_Boolean theToUpdatePBREnv = Standard_True)
        public unsafe void SetBackgroundSkydome(Aspect_SkydomeBackground theAspect, [MarshalAs (UnmanagedType.U1)] bool theToUpdatePBREnv)
        {
            Module1.aokw((global::Graphic3d_CView*) _NativeInstance, (global::Aspect_SkydomeBackground*) theAspect.NativeInstance, theToUpdatePBREnv);
            System.GC.KeepAlive(this);
        }

        // From file: "Graphic3d_CView.hxx"
        // From method:  void SetBackgroundSkydome(const Aspect_SkydomeBackground & theAspect)
        public unsafe void SetBackgroundSkydome(Aspect_SkydomeBackground theAspect)
        {
            // Same as passing theToUpdatePBREnv = true.
            Module1.aokw((global::Graphic3d_CView*) _NativeInstance, (global::Aspect_SkydomeBackground*) theAspect.NativeInstance, true);
            System.GC.KeepAlive(this);
        }

        // From file: "Graphic3d_CView.hxx"
        // From method:  Standard_Real UnitFactor()
        public unsafe double UnitFactor()
        {
            // Read directly at offset 720. SetUnitFactor goes through native code instead of
            // writing this field.
            double __ret = (*(double*) ((nint) this._NativeInstance + 720));
            System.GC.KeepAlive(this);
            return __ret;
        }

        // From file: "Graphic3d_CView.hxx"
        // From method:  void SetUnitFactor(const Standard_Real theFactor)
        public unsafe void SetUnitFactor(double theFactor)
        {
            Module1.aokv((global::Graphic3d_CView*) _NativeInstance, theFactor);
            System.GC.KeepAlive(this);
        }

        // From file: "Graphic3d_CView.hxx"
        // From method:  Standard_Boolean IsActiveXR()
        [return: System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool IsActiveXR()
        {
            bool __ret = Module1.aoku((global::Graphic3d_CView*) _NativeInstance);
            System.GC.KeepAlive(this);
            return __ret;
        }

        // From file: "Graphic3d_CView.hxx"
        // From method:  void SetupXRPosedCamera()
        public unsafe void SetupXRPosedCamera()
        {
            Module1.aokt((global::Graphic3d_CView*) _NativeInstance);
            System.GC.KeepAlive(this);
        }

        // From file: "Graphic3d_CView.hxx"
        // From method:  void UnsetXRPosedCamera()
        public unsafe void UnsetXRPosedCamera()
        {
            Module1.aoks((global::Graphic3d_CView*) _NativeInstance);
            System.GC.KeepAlive(this);
        }

        // From file: "Graphic3d_CView.hxx"
        // From method:  void SynchronizeXRBaseToPosedCamera()
        public unsafe void SynchronizeXRBaseToPosedCamera()
        {
            Module1.aoko((global::Graphic3d_CView*) _NativeInstance);
            System.GC.KeepAlive(this);
        }

        // From file: "Graphic3d_CView.hxx"
        // From method:  void SynchronizeXRPosedToBaseCamera()
        public unsafe void SynchronizeXRPosedToBaseCamera()
        {
            Module1.aokn((global::Graphic3d_CView*) _NativeInstance);
            System.GC.KeepAlive(this);
        }

        // From file: "Graphic3d_CView.hxx"
        // From method:  Standard_Boolean IsSubview()
        [return: System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool IsSubview()
        {
            // Reads the same slot at 360 that ParentView treats as the parent view pointer.
            bool __ret = (*(int*) ((nint) this._NativeInstance + 360)) != 0;
            System.GC.KeepAlive(this);
            return __ret;
        }

        // From file: "Graphic3d_CView.hxx"
        // From method:  Graphic3d_CView * ParentView()
        public unsafe Graphic3d_CView ParentView()
        {
            // Creates a new wrapper on every call, so two calls return distinct objects for the
            // same native view. Returns null when the pointer at 360 is null.
            var __ret = (*(global::Graphic3d_CView**) ((nint) this._NativeInstance + 360)) == null ? null : new Graphic3d_CView((*(global::Graphic3d_CView**) ((nint) this._NativeInstance + 360)));
            System.GC.KeepAlive(this);
            return __ret;
        }

        // From file: "Graphic3d_CView.hxx"
        // From method:  Standard_Boolean IsSubviewComposer()
        [return: System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool IsSubviewComposer()
        {
            // Reads the byte at 364, which SetSubviewComposer writes directly.
            bool __ret = (*(byte*) ((nint) this._NativeInstance + 364)) != 0;
            System.GC.KeepAlive(this);
            return __ret;
        }

        // From file: "Graphic3d_CView.hxx"
        // From method:  void SetSubviewComposer(const Standard_Boolean theIsComposer)
        public unsafe void SetSubviewComposer([System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.U1)] bool theIsComposer)
        {
            (*(bool*) ((nint) this._NativeInstance + 364)) = theIsComposer;
            System.GC.KeepAlive(this);
        }

        // From file: "Graphic3d_CView.hxx"
        // From method:  Standard_Boolean RemoveSubview(const Handle(Graphic3d_CView) & theView)
        [return: System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool RemoveSubview(Graphic3d_CView theView)
        {
            bool __ret;
            // A null theView throws NullReferenceException before native code runs.
            var __arg0 = (global::Graphic3d_CView*) theView._NativeInstance;
            __ret = Module1.aokh((global::Graphic3d_CView*) _NativeInstance, __arg0);
            System.GC.KeepAlive(this);
            return __ret;
        }

        // From file: "Graphic3d_CView.hxx"
        // From method:  Aspect_TypeOfTriedronPosition SubviewCorner()
        public unsafe Aspect_TypeOfTriedronPosition SubviewCorner()
        {
            // Reads the int at 368, which SetSubviewCorner writes directly.
            var __ret = (*(Aspect_TypeOfTriedronPosition*) ((nint) this._NativeInstance + 368));
            System.GC.KeepAlive(this);
            return __ret;
        }

        // From file: "Graphic3d_CView.hxx"
        // From method:  void SetSubviewCorner(const Aspect_TypeOfTriedronPosition thePos)
        public unsafe void SetSubviewCorner(Aspect_TypeOfTriedronPosition thePos)
        {
            (*(int*) ((nint) this._NativeInstance + 368)) = (int) thePos;
            System.GC.KeepAlive(this);
        }

        // From file: "Graphic3d_CView.hxx"
        // From method:  Standard_Boolean IsSubViewRelativeSize()
        [return: System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool IsSubViewRelativeSize()
        {
            bool __ret = Module1.wqm((global::Graphic3d_CView*) _NativeInstance);
            System.GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// Wraps the pointer as exactly Graphic3d_CView without checking the native dynamic type.
        /// </summary>
        public static unsafe new Graphic3d_CView CreateDowncasted(global::Graphic3d_CView* instance) => new Graphic3d_CView(instance);
    }
}
