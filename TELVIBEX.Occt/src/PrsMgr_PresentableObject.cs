/*
 * Exposes a native presentable object to managed code through a wrapper that holds its pointer.
 * Queries either read native fields through the pointer or call native routines, and setters
 * likewise either write fields or call native code, so the wrapper itself keeps no state besides
 * the pointer it inherits. Enum values cross the boundary by direct casts in both directions.
 * CreateDowncasted is the factory that chooses a derived wrapper type from the native object's
 * runtime type. Parent returns a fresh base wrapper each time.
 */
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Most getters and some setters touch native fields directly rather than calling native code,
    /// so the field layout must match. Each native call is followed by KeepAlive, so the wrapper
    /// stays reachable until the call returns.
    /// </summary>
    public unsafe partial class PrsMgr_PresentableObject : Standard_Transient
    {
        /// <summary>
        /// Derived wrappers can use this constructor, which passes no native pointer to the base.
        /// </summary>
        protected PrsMgr_PresentableObject() { }

        /// <summary>
        /// The pointer is upcast to Standard_Transient and stored by the base without a null check,
        /// so a null pointer gives a wrapper whose later calls dereference null.
        /// </summary>
        public PrsMgr_PresentableObject(global::PrsMgr_PresentableObject* nativeInstance) : base(((global::Standard_Transient*)(nativeInstance)))
        {
        }
        /// <summary>
        /// The stored base pointer is reinterpreted as this type, so the result is valid only while
        /// the wrapped object really is a PrsMgr_PresentableObject.
        /// </summary>
        public global::PrsMgr_PresentableObject* NativeInstance
        {
            get { return ((global::PrsMgr_PresentableObject*)_NativeInstance); }
        }
        /// <summary>
        /// The U1 attribute marks the result as a one-byte boolean, as on every bool member here.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsMutable()
        {
            // Reads the flag straight from native memory, so the value is current at the moment of
            // the call and not cached.
            bool __ret = ((global::PrsMgr_PresentableObject*)_NativeInstance)->myIsMutable;
            global::System.GC.KeepAlive(this);
            return __ret;
        }
        public void SetDisplayMode(int theMode)
        {
            // The mode is forwarded unchanged, and the wrapper does no range check.
            Module1.zhi(((global::PrsMgr_PresentableObject*)_NativeInstance), theMode);
            global::System.GC.KeepAlive(this);
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public bool HasHilightMode()
        {
            // Unlike the field-based getters, this answer comes from a native call.
            bool __ret = Module1.zhg(((global::PrsMgr_PresentableObject*)_NativeInstance));
            global::System.GC.KeepAlive(this);
            return __ret;
        }
        public int HilightMode()
        {
            int __ret = Module1.zhf(((global::PrsMgr_PresentableObject*)_NativeInstance));
            global::System.GC.KeepAlive(this);
            return __ret;
        }
        public void SetHilightMode(int theMode)
        {
            // The mode is passed through as given. UnsetHilightMode below is the separate call
            // that clears it.
            Module1.apls(((global::PrsMgr_PresentableObject*)_NativeInstance), theMode);
            global::System.GC.KeepAlive(this);
        }
        public void UnsetHilightMode()
        {
            Module1.zhe(((global::PrsMgr_PresentableObject*)_NativeInstance));
            global::System.GC.KeepAlive(this);
        }
        public void ToBeUpdated(TColStd_ListOfInteger ListOfMode)
        {
            // ListOfMode must not be null. Its native pointer is taken without a check, so null
            // throws NullReferenceException.
            Module1.apln(((global::PrsMgr_PresentableObject*)_NativeInstance), ListOfMode.NativeInstance);
            global::System.GC.KeepAlive(this);
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public bool ToBeUpdated()
        {
            // Equivalent to ToBeUpdated(false).
            bool __ret = Module1.apln(((global::PrsMgr_PresentableObject*)_NativeInstance), false);
            global::System.GC.KeepAlive(this);
            return __ret;
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public bool ToBeUpdated([MarshalAs(UnmanagedType.U1)] bool theToIncludeHidden)
        {
            // The flag is forwarded unchanged to the same native routine that the parameterless
            // overload calls with false.
            bool __ret = Module1.apln(((global::PrsMgr_PresentableObject*)_NativeInstance), theToIncludeHidden);
            global::System.GC.KeepAlive(this);
            return __ret;
        }
        public void SetToUpdate()
        {
            // Passes -1 as the mode to the same native call used by SetToUpdate(int).
            Module1.ode(((global::PrsMgr_PresentableObject*)_NativeInstance), -1);
            global::System.GC.KeepAlive(this);
        }
        public void SetToUpdate(int theMode)
        {
            // Any int is forwarded unchanged, including the -1 that SetToUpdate() sends.
            Module1.ode(((global::PrsMgr_PresentableObject*)_NativeInstance), theMode);
            global::System.GC.KeepAlive(this);
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsInfinite()
        {
            bool __ret = ((global::PrsMgr_PresentableObject*)_NativeInstance)->myIsInfinite;
            global::System.GC.KeepAlive(this);
            return __ret;
        }
        public void SetInfiniteState()
        {
            // Equivalent to SetInfiniteState(true).
            Module1.aplr(((global::PrsMgr_PresentableObject*)_NativeInstance), true);
            global::System.GC.KeepAlive(this);
        }
        public void SetInfiniteState([MarshalAs(UnmanagedType.U1)] bool theFlag)
        {
            Module1.aplr(((global::PrsMgr_PresentableObject*)_NativeInstance), theFlag);
            global::System.GC.KeepAlive(this);
        }
        public PrsMgr_TypeOfPresentation3d TypeOfPresentation3d()
        {
            // The native enum is cast straight to the managed one, so an underlying value with no
            // managed member passes through unchanged.
            global::PrsMgr_TypeOfPresentation3d __ret = ((global::PrsMgr_PresentableObject*)_NativeInstance)->myTypeOfPresentation3d;
            global::System.GC.KeepAlive(this);
            return ((PrsMgr_TypeOfPresentation3d)(__ret));
        }
        public void SetTypeOfPresentation(PrsMgr_TypeOfPresentation3d theType)
        {
            // The managed enum is cast to the native one and handed to native code rather than
            // written into the field here.
            Module1.aplq(((global::PrsMgr_PresentableObject*)_NativeInstance), ((global::PrsMgr_TypeOfPresentation3d)(theType)));
            global::System.GC.KeepAlive(this);
        }
        public PrsMgr_DisplayStatus DisplayStatus()
        {
            // A read of the field only, since the wrapper offers no setter for the display status.
            global::PrsMgr_DisplayStatus __ret = ((global::PrsMgr_PresentableObject*)_NativeInstance)->myDisplayStatus;
            global::System.GC.KeepAlive(this);
            return ((PrsMgr_DisplayStatus)(__ret));
        }
        public void SynchronizeAspects()
        {
            // Works entirely in native code and passes no arguments besides the object.
            Module1.ajmq(((global::PrsMgr_PresentableObject*)_NativeInstance));
            global::System.GC.KeepAlive(this);
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public bool HasTransformation()
        {
            // The answer comes from a native call, not from a field read.
            bool __ret = Module1.nsv(((global::PrsMgr_PresentableObject*)_NativeInstance));
            global::System.GC.KeepAlive(this);
            return __ret;
        }
        public PrsMgr_PresentableObject Parent()
        {
            // A null native parent yields null. Otherwise a new base-typed wrapper is created on
            // every call without downcasting, so a derived wrapper type is not recovered.
            global::PrsMgr_PresentableObject* __ret = ((global::PrsMgr_PresentableObject*)_NativeInstance)->myParent;
            global::System.GC.KeepAlive(this);
            PrsMgr_PresentableObject ___ret;
            // The null test lets a top-level object report no parent without creating a wrapper
            // around a null pointer.
            if (__ret == null)
            {
                ___ret = null;
            }
            else
            {
                ___ret = new PrsMgr_PresentableObject(((global::PrsMgr_PresentableObject*)(__ret)));
            }
            return ___ret;
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public bool HasOwnPresentations()
        {
            // Reads the field directly, with no native call.
            bool __ret = ((global::PrsMgr_PresentableObject*)_NativeInstance)->myHasOwnPresentations;
            global::System.GC.KeepAlive(this);
            return __ret;
        }
        public void SetIsoOnTriangulation([MarshalAs(UnmanagedType.U1)] bool theIsEnabled)
        {
            // The flag is written to the object's drawer, not to a field of the object itself.
            Module1.ajwk(((global::PrsMgr_PresentableObject*)_NativeInstance)->myDrawer, theIsEnabled);
            global::System.GC.KeepAlive(this);
        }
        public Aspect_TypeOfFacingModel CurrentFacingModel()
        {
            global::Aspect_TypeOfFacingModel __ret = ((global::PrsMgr_PresentableObject*)_NativeInstance)->myCurrentFacingModel;
            global::System.GC.KeepAlive(this);
            return ((Aspect_TypeOfFacingModel)(__ret));
        }
        /// <summary>
        /// Writes the enum's default, the member whose underlying value is 0, straight into the
        /// native field without any native call.
        /// </summary>
        public void SetCurrentFacingModel()
        {
            ((global::PrsMgr_PresentableObject*)_NativeInstance)->myCurrentFacingModel = default(global::Aspect_TypeOfFacingModel);
            global::System.GC.KeepAlive(this);
        }
        /// <summary>
        /// Stores the cast value straight into the field, so a managed value with no native
        /// counterpart is written as is.
        /// </summary>
        public void SetCurrentFacingModel(Aspect_TypeOfFacingModel theModel)
        {
            ((global::PrsMgr_PresentableObject*)_NativeInstance)->myCurrentFacingModel = ((global::Aspect_TypeOfFacingModel)(theModel));
            global::System.GC.KeepAlive(this);
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public bool HasColor()
        {
            // Reports only the flag, and the color itself is not exposed by this wrapper.
            bool __ret = ((global::PrsMgr_PresentableObject*)_NativeInstance)->myHasOwnColor;
            global::System.GC.KeepAlive(this);
            return __ret;
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public bool HasWidth()
        {
            int __ret;
            // A zero width means no own width is set. Any non-zero value, even a negative one,
            // counts as having a width.
            if (((global::PrsMgr_PresentableObject*)_NativeInstance)->myWidth != 0.0f)
            {
                // For example a width of 1.5f takes this branch and gives true. Because -0.0f
                // compares equal to 0.0f, a negative zero takes the else branch and gives false.
                __ret = 1;
            }
            else
            {
                __ret = 0;
            }
            global::System.GC.KeepAlive(this);
            // The int flag is narrowed to a byte and compared with zero, so 1 gives true and 0
            // gives false.
            return ((byte)(__ret)) != 0;
        }
        public double Width()
        {
            // The native width is a float, widened to double here, so no precision is gained.
            double __ret = ((global::PrsMgr_PresentableObject*)_NativeInstance)->myWidth;
            // Reads the raw field, so 0 is returned both when the width is zero and when no own
            // width is set.
            global::System.GC.KeepAlive(this);
            return __ret;
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public bool HasMaterial()
        {
            bool __ret = ((global::PrsMgr_PresentableObject*)_NativeInstance)->myHasOwnMaterial;
            global::System.GC.KeepAlive(this);
            return __ret;
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsTransparent()
        {
            // Transparency is computed in native code and not read from a stored flag.
            bool __ret = Module1.zgf(((global::PrsMgr_PresentableObject*)_NativeInstance));
            global::System.GC.KeepAlive(this);
            return __ret;
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public bool ToPropagateVisualState()
        {
            // Reads the field directly. SetPropagateVisualState below writes the same field.
            bool __ret = ((global::PrsMgr_PresentableObject*)_NativeInstance)->myToPropagateVisualState;
            global::System.GC.KeepAlive(this);
            return __ret;
        }
        /// <summary>
        /// Writes the field directly without a native call, so any native code that would react to
        /// the change does not run.
        /// </summary>
        public void SetPropagateVisualState([MarshalAs(UnmanagedType.U1)] bool theFlag)
        {
            ((global::PrsMgr_PresentableObject*)_NativeInstance)->myToPropagateVisualState = theFlag;
            global::System.GC.KeepAlive(this);
        }
        public static PrsMgr_PresentableObject CreateDowncasted(global::PrsMgr_PresentableObject* instance)
        {
            // A null native pointer yields null rather than a wrapper.
            if (instance == null)
            {
                return null;
            }
            // The type checks run in order and the first match decides the wrapper type. An object
            // matching neither gets the base wrapper.
            if (Module1.ajbs(((global::Standard_Transient*)(instance)), Module1.aplm()))
            {
                // The same pointer is reinterpreted as SelectMgr_SelectableObject, which is valid
                // only because the native type test just passed.
                return SelectMgr_SelectableObject.CreateDowncasted(((global::SelectMgr_SelectableObject*)(instance)));
            }
            if (Module1.ajbs(((global::Standard_Transient*)(instance)), Module1.apll()))
            {
                // Reached only when the first test fails. The pointer is then reinterpreted as
                // StdSelect_Shape and handed to that type's factory.
                return StdSelect_Shape.CreateDowncasted(((global::StdSelect_Shape*)(instance)));
            }
            // Both tests failed, so a plain wrapper is created, and each call creates a new one.
            return new PrsMgr_PresentableObject(((global::PrsMgr_PresentableObject*)(instance)));
        }
    }
}
