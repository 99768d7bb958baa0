using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Collections;
using System.Collections.Generic;

namespace TELVIBEX.Occt
{
    public sealed partial class StdFail_NotDone : Standard_Failure
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe StdFail_NotDone(global::StdFail_NotDone* nativeInstance) : base((global::Standard_Failure*)nativeInstance)
        {
        }

        /// <summary>
        /// Pointer to the native class instance.
        /// </summary>
        public unsafe new global::StdFail_NotDone* NativeInstance
        {
            get
            {
                return (global::StdFail_NotDone*) _NativeInstance;
            }
        }
        
        public static unsafe void Raise(string theMessage)
        {
            // The message is copied into an unmanaged ANSI buffer owned by this method. Characters
            // outside the system ANSI code page may not survive the conversion. A null message
            // yields a null pointer.
            sbyte* ptrFor__theMessage = (sbyte*) (void*) Marshal.StringToHGlobalAnsi(theMessage);
            try
            {
                Module1.abho(ptrFor__theMessage);
            }
            finally
            {
                // The buffer is freed once the native call returns or throws, so the native side must not keep
                // the pointer. FreeHGlobal accepts the null pointer produced for a null message.
                Marshal.FreeHGlobal((nint) (void*) ptrFor__theMessage);
            }
        }
        
        /// <summary>
        /// Downcast
        /// </summary>
        public static unsafe StdFail_NotDone CreateDowncasted(global::StdFail_NotDone* instance)
        {
            return new StdFail_NotDone(instance);
        }
    }
    
    public sealed partial class StdFail_InfiniteSolutions : Standard_Failure
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe StdFail_InfiniteSolutions(global::StdFail_InfiniteSolutions* nativeInstance) : base((global::Standard_Failure*)nativeInstance)
        {
        }

        /// <summary>
        /// Pointer to the native class instance.
        /// </summary>
        public unsafe new global::StdFail_InfiniteSolutions* NativeInstance
        {
            get
            {
                return (global::StdFail_InfiniteSolutions*) _NativeInstance;
            }
        }
        
        public static unsafe void Raise(string theMessage)
        {
            // This uses the same marshalling as StdFail_NotDone.Raise. The buffer lives only for
            // the duration of the native call.
            sbyte* ptrFor__theMessage = (sbyte*) (void*) Marshal.StringToHGlobalAnsi(theMessage);
            try
            {
                Module1.abhb(ptrFor__theMessage);
            }
            finally
            {
                Marshal.FreeHGlobal((nint) (void*) ptrFor__theMessage);
            }
        }
        
        /// <summary>
        /// Downcast
        /// </summary>
        public static unsafe StdFail_InfiniteSolutions CreateDowncasted(global::StdFail_InfiniteSolutions* instance)
        {
            return new StdFail_InfiniteSolutions(instance);
        }
    }
    
    /// <summary>
    /// Operation undefined
    /// </summary>
    public sealed partial class StdFail_Undefined : Standard_Failure
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe StdFail_Undefined(global::StdFail_Undefined* nativeInstance) : base((global::Standard_Failure*)nativeInstance)
        {
        }

        /// <summary>
        /// Pointer to the native class instance.
        /// </summary>
        public unsafe new global::StdFail_Undefined* NativeInstance
        {
            get
            {
                return (global::StdFail_Undefined*) _NativeInstance;
            }
        }
        
        public static unsafe void Raise(string theMessage)
        {
            // The marshalling and buffer lifetime are the same as in the other Raise methods.
            sbyte* ptrFor__theMessage = (sbyte*) (void*) Marshal.StringToHGlobalAnsi(theMessage);
            try
            {
                Module1.abgo(ptrFor__theMessage);
            }
            finally
            {
                Marshal.FreeHGlobal((nint) (void*) ptrFor__theMessage);
            }
        }
        
        /// <summary>
        /// Downcast
        /// </summary>
        public static unsafe StdFail_Undefined CreateDowncasted(global::StdFail_Undefined* instance)
        {
            return new StdFail_Undefined(instance);
        }
    }
    
    /// <summary>
    /// undefined mathematical result
    /// </summary>
    public sealed partial class StdFail_UndefinedDerivative : Standard_DomainError
    {
        public unsafe StdFail_UndefinedDerivative(global::StdFail_UndefinedDerivative* nativeInstance) : base((global::Standard_DomainError*)nativeInstance)
        {
        }

        /// <summary>
        /// Pointer to the native class instance.
        /// </summary>
        public unsafe new global::StdFail_UndefinedDerivative* NativeInstance
        {
            get
            {
                return (global::StdFail_UndefinedDerivative*) _NativeInstance;
            }
        }
        
        public static unsafe void Raise(string theMessage)
        {
            // The marshalling and buffer lifetime are the same as in the other Raise methods.
            sbyte* ptrFor__theMessage = (sbyte*) (void*) Marshal.StringToHGlobalAnsi(theMessage);
            try
            {
                Module1.abgb(ptrFor__theMessage);
            }
            finally
            {
                Marshal.FreeHGlobal((nint) (void*) ptrFor__theMessage);
            }
        }
        
        /// <summary>
        /// Downcast
        /// </summary>
        public static unsafe StdFail_UndefinedDerivative CreateDowncasted(global::StdFail_UndefinedDerivative* instance)
        {
            return new StdFail_UndefinedDerivative(instance);
        }
    }
    
    /// <summary>
    /// undefined mathematical result
    /// </summary>
    public sealed partial class StdFail_UndefinedValue : Standard_DomainError
    {
        public unsafe StdFail_UndefinedValue(global::StdFail_UndefinedValue* nativeInstance) : base((global::Standard_DomainError*)nativeInstance)
        {
        }

        /// <summary>
        /// Pointer to the native class instance.
        /// </summary>
        public unsafe new global::StdFail_UndefinedValue* NativeInstance
        {
            get
            {
                return (global::StdFail_UndefinedValue*) _NativeInstance;
            }
        }
        
        public static unsafe void Raise(string theMessage)
        {
            // The marshalling and buffer lifetime are the same as in the other Raise methods.
            sbyte* ptrFor__theMessage = (sbyte*) (void*) Marshal.StringToHGlobalAnsi(theMessage);
            try
            {
                Module1.abfo(ptrFor__theMessage);
            }
            finally
            {
                Marshal.FreeHGlobal((nint) (void*) ptrFor__theMessage);
            }
        }
        
        /// <summary>
        /// Downcast
        /// </summary>
        public static unsafe StdFail_UndefinedValue CreateDowncasted(global::StdFail_UndefinedValue* instance)
        {
            return new StdFail_UndefinedValue(instance);
        }
    }
    
    public abstract partial class NativeArrayHandle : IDisposable
    {
        /// <summary>
        /// Pointer to native instance of TShort_Array1OfShortReal
        /// </summary>
        protected unsafe NativeArrayBase* _NativeInstance;
        /// <summary>
        /// True means the wrapper owns the native array and deletes it on release. False means the
        /// memory belongs to someone else and is only detached.
        /// </summary>
        protected bool _DeleteOnFinalize;
        /// <summary>
        /// Creates a managed wrapper for the give native instance of TShort_Array1OfShortReal
        /// </summary>
        public unsafe NativeArrayHandle(NativeArrayBase* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = (null);
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }
        private unsafe void IDisposable_Dispose()
        {
            ReleaseNativeInstance();
        }
        private unsafe void ReleaseNativeInstance()
        {
            int __local1;
            if (this != null && _NativeInstance != null)
            {
                __local1 = 0;
            }
            else
            {
                __local1 = 1;
            }
            
            // Release happens only while a pointer is held. The pointer is cleared afterwards
            // whether or not it was deleted, so a second call does nothing.
            if ((byte)__local1 == 0)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                
                _NativeInstance = (null);
            }
            
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            int __local1;
            if (this != null && _NativeInstance != null)
            {
                __local1 = 0;
            }
            else
            {
                __local1 = 1;
            }
            
            return (byte)__local1 != 0;
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                // Equality means the same native array, not the same contents. Two distinct arrays
                // holding identical values compare unequal.
                return (byte)(_NativeInstance == ((NativeArrayHandle) obj)._NativeInstance ? 1 : 0) != 0;
            }
            
            return false;
        }
        
        public override unsafe int GetHashCode()
        {
            // This truncates the pointer to 32 bits, so on 64-bit processes different arrays may
            // collide. Equal wrappers still hash alike.
            return (int) _NativeInstance;
        }
        
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }
        
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~NativeArrayHandle()
        {
            Dispose(false);
        }
        
        /// <summary>
        /// Init mode.
        /// </summary>
        public enum InitMode
        {
            Uninitialized,
        }
        
        /// <summary>
        /// The pointer starts null, so IsDisposed is true until an instance is assigned.
        /// </summary>
        public unsafe NativeArrayHandle(NativeArrayHandle.InitMode init)
        {
            _NativeInstance = (null);
            _DeleteOnFinalize = true;
        }
    }
    
    public abstract partial class NativeSharedHandle : IDisposable
    {
        /// <summary>
        /// Pointer to the native instance of TShort_Array1OfShortReal
        /// </summary>
        protected unsafe NativeOpaqueHandle* _NativeInstance;
        protected bool _DeleteOnFinalize;
        /// <summary>
        /// Creates a managed wrapper for the give native instance of TShort_Array1OfShortReal
        /// </summary>
        public unsafe NativeSharedHandle(NativeOpaqueHandle* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        {
            _NativeInstance = (null);
            _DeleteOnFinalize = true;
            _NativeInstance = instance;
            _DeleteOnFinalize = deleteOnFinalize;
        }
        private unsafe void IDisposable_Dispose()
        {
            ReleaseNativeInstance();
        }
        /// <summary>
        /// This follows the same rules as NativeArrayHandle. The native object is deleted only when
        /// owned, and the pointer is always cleared, so repeated calls do nothing.
        /// </summary>
        private unsafe void ReleaseNativeInstance()
        {
            int __local1;
            if (this != null && _NativeInstance != null)
            {
                __local1 = 0;
            }
            else
            {
                __local1 = 1;
            }
            
            if ((byte)__local1 == 0)
            {
                if (_DeleteOnFinalize)
                {
                    DeleteInstance();
                }
                
                _NativeInstance = (null);
            }
            
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDisposed()
        {
            int __local1;
            if (this != null && _NativeInstance != null)
            {
                __local1 = 0;
            }
            else
            {
                __local1 = 1;
            }
            
            return (byte)__local1 != 0;
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public override unsafe bool Equals(object obj)
        {
            if (GetType().IsInstanceOfType(obj))
            {
                GC.KeepAlive(this);
                return (byte)(_NativeInstance == ((NativeSharedHandle) obj)._NativeInstance ? 1 : 0) != 0;
            }
            
            return false;
        }
        
        public override unsafe int GetHashCode()
        {
            return (int) _NativeInstance;
        }
        
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            ReleaseNativeInstance();
        }
        
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~NativeSharedHandle()
        {
            Dispose(false);
        }
        
        /// <summary>
        /// Init mode.
        /// </summary>
        protected enum InitMode
        {
            Uninitialized,
        }
    }
    
    /// <summary>
    /// The array stores only a lower bound (offset 4) and an element count (offset 8), and the
    /// upper bound is always derived from them. The ref constructor borrows the caller's memory,
    /// while the pointer constructor takes ownership.
    /// </summary>
    public sealed partial class TShort_Array1OfShortReal : NativeArrayHandle, IFloatList
    {
        /// <summary>
        /// Creates a managed wrapper referring to the given native instance of TShort_Array1OfShortReal
        /// </summary>
        public unsafe TShort_Array1OfShortReal(ref NativeArrayBase nativeInstance)
                : base((NativeArrayBase*) Unsafe.AsPointer(ref nativeInstance), false)
        {
        }
        
        /// <summary>
        /// Creates a managed wrapper for the given native instance of TShort_Array1OfShortReal
        /// </summary>
        public unsafe TShort_Array1OfShortReal(NativeArrayBase* nativeInstance)
                : base(nativeInstance, true)
        {
        }
        
        /// <summary>
        /// Pointer to native instance of TShort_Array1OfShortReal
        /// </summary>
        public unsafe NativeArrayBase* NativeInstance
        {
            get
            {
                return _NativeInstance;
            }
        }
        
        /// <summary>
        /// Returns the number of elements in the array.
        /// </summary>
        public unsafe int Size()
        {
            // Size and Length read the same count field and always agree.
            int __ret = *(int*) ((nint) (_NativeInstance) + 8);
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// Returns the number of elements in the array.
        /// </summary>
        public unsafe int Length()
        {
            int __ret = *(int*) ((nint) (_NativeInstance) + 8);
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// Size test
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsEmpty()
        {
            // Emptiness depends only on the count, whatever the bounds. An empty array still has a
            // Lower value.
            bool __ret = *(int*) ((nint) (_NativeInstance) + 8) == (int) 0;
            GC.KeepAlive(this);
            return (byte)(__ret ? 1 : 0) != 0;
        }
        
        /// <summary>
        /// Returns the lower bound of the array.
        /// </summary>
        public unsafe int Lower()
        {
            int __ret = *(int*) ((nint) (_NativeInstance) + 4);
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// Returns the upper bound of the array.
        /// </summary>
        public unsafe int Upper()
        {
            NativeArrayBase* __local1 = _NativeInstance;
            // The upper bound is Lower + count - 1. For example, Lower 1 with 5 elements gives 5.
            // An empty array starting at 1 gives 0, one below Lower.
            int __ret =  *(int*) ((nint) (__local1) + 4) + *(int*) ((nint) (__local1) + 8)  - 1;
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// Value access
        /// </summary>
        public unsafe float Value(int theIndex)
        {
            float __ret = *Module1.arrq(_NativeInstance, theIndex);
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// Value access
        /// </summary>
        public unsafe float ChangeValue(int theIndex)
        {
            float __ret = *Module1.arrp(_NativeInstance, theIndex);
            GC.KeepAlive(this);
            return __ret;
        }
        
        /// <summary>
        /// Modifies the lower bound of the array.  
        ///          The upper bound is recomputed to keep the same number of elements.
        /// </summary>
        public unsafe void UpdateLowerBound(int theLower)
        {
            *(int*) ((nint) (_NativeInstance) + 4) = theLower;
            // Only the lower bound is stored, so moving it shifts Upper by the same amount. For
            // example, 5 elements with a new lower bound of 0 span 0..4.
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Modifies the upper bound of the array.  
        ///          The lower bound is recomputed to keep the same number of elements.
        /// </summary>
        public unsafe void UpdateUpperBound(int theUpper)
        {
            NativeArrayBase* __local1 = _NativeInstance;
            *(int*) ((nint) (__local1) + 4) = theUpper - *(int*) ((nint) (__local1) + 8) + 1;
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Resizes in-place the current array with new bounds between theLower/theUpper and taking old values  
        ///          into account
        /// </summary>
        public unsafe void Resize(int theLower, int theUpper, [MarshalAs(UnmanagedType.U1)] bool theToCopyData)
        {
            Module1.arrn(_NativeInstance, theLower, theUpper, theToCopyData);
            GC.KeepAlive(this);
        }
        
        /// <summary>
        /// Returns whether storage owned by this container could be deleted.  
        ///          This should be normally TRUE unless this instance was overlaid onto memory not-owned by it using Initialize().
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsDeletable()
        {
            // The flag is a single byte at offset 16, and any non-zero value counts as true.
            bool __ret = *(byte*) ((nint) (_NativeInstance) + 16) != (byte) 0;
            GC.KeepAlive(this);
            return __ret;
        }
        
        public unsafe IEnumerator<float> GetEnumerator()
        {
            // The enumerator receives the current Lower and Upper. On an empty array these are
            // Lower and Lower - 1, an empty range.
            int __local1 = *(int*) ((nint) (_NativeInstance) + 4);
            GC.KeepAlive(this);
            return new ShortRealSequenceEnumerator(this, __local1, Upper());
        }
        
        public unsafe IEnumerator GetEnumerator2()
        {
            int __local1 = *(int*) ((nint) (_NativeInstance) + 4);
            GC.KeepAlive(this);
            return new ShortRealSequenceEnumerator(this, __local1, Upper());
        }
        
        /// <summary>
        /// Non-generic enumeration goes through GetEnumerator2 and uses the same bounds as the
        /// generic enumerator.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator2();
        }
    }
}
