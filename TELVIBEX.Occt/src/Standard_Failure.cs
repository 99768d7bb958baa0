/*
 * Wraps native Standard_Failure objects and routes failure operations to Module1. Reraise and Jump
 * act on this instance, Raise passes a message, and two static calls read and set a default stack
 * trace length. String arguments are copied into unmanaged ANSI memory and freed in a finally
 * block. CreateDowncasted maps a native failure to a more specific wrapper, testing eight
 * subclasses in a fixed order before falling back to a plain Standard_Failure.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;

    public unsafe class Standard_Failure
        : global::TELVIBEX.Occt.Standard_Transient
    {
        public Standard_Failure(global::Standard_Failure* nativeInstance)
            : base((global::Standard_Transient*)nativeInstance)
        {
        }

        public global::Standard_Failure* NativeInstance
        {
            get
            {
                return (global::Standard_Failure*)this._NativeInstance;
            }
        }

        public void Reraise(string aMessage)
        {
            sbyte* local_aMessage;
            // StringToHGlobalAnsi turns a null aMessage into a zero pointer, which is passed on
            // unchanged; freeing it afterwards is harmless.
            local_aMessage = (sbyte*)Marshal.StringToHGlobalAnsi(aMessage);
            try
            {
                global::Module1.akeg((global::Standard_Failure*)this._NativeInstance, local_aMessage);
            }
            finally
            {
                Marshal.FreeHGlobal((IntPtr)local_aMessage);
            }
            global::System.GC.KeepAlive(this);
        }

        public void Reraise()
        {
            // This overload calls akeg with only the instance pointer, a separate native overload
            // from the message form.
            global::Module1.akeg((global::Standard_Failure*)this._NativeInstance);
            global::System.GC.KeepAlive(this);
        }

        public static void Raise(string aMessage)
        {
            sbyte* local_aMessage;
            // Same ANSI copy and finally-based release as Reraise(string), but with no instance
            // pointer involved.
            local_aMessage = (sbyte*)Marshal.StringToHGlobalAnsi(aMessage);
            try
            {
                global::Module1.aqsb(local_aMessage);
            }
            finally
            {
                Marshal.FreeHGlobal((IntPtr)local_aMessage);
            }
        }

        public static int DefaultStackTraceLength()
        {
            // Returns Module1.aqrz's value unchanged.
            int ret = global::Module1.aqrz();
            return ret;
        }

        public static void SetDefaultStackTraceLength(int theNbStackTraces)
        {
            // The count is passed through as is; no range check is made here on values such as 0
            // or negative numbers.
            global::Module1.aqry(theNbStackTraces);
        }

        public void Jump()
        {
            // Passes this instance's native pointer to Module1.aqrx, followed by KeepAlive on the
            // wrapper.
            global::Module1.aqrx((global::Standard_Failure*)this._NativeInstance);
            global::System.GC.KeepAlive(this);
        }

        public static unsafe global::TELVIBEX.Occt.Standard_Failure CreateDowncasted(
            global::Standard_Failure* instance)
        {
            // Null stays null, so callers get null rather than a wrapper around nothing.
            if ((instance == null))
            {
                return null;
            }
            // Tests run top to bottom and the first match decides. Helpers such as
            // Standard_DomainError.CreateDowncasted can narrow the result further.
            if (global::Module1.ajbs((global::Standard_Transient*)instance, global::Module1.jsp()))
            {
                return global::TELVIBEX.Occt.Standard_DomainError.CreateDowncasted((global::Standard_DomainError*)instance);
            }
            if (global::Module1.ajbs((global::Standard_Transient*)instance, global::Module1.mtn()))
            {
                return global::TELVIBEX.Occt.Standard_ProgramError.CreateDowncasted((global::Standard_ProgramError*)instance);
            }
            if (global::Module1.ajbs((global::Standard_Transient*)instance, global::Module1.abvz()))
            {
                // Standard_AbortiveTransaction is constructed directly rather than through a
                // CreateDowncasted of its own.
                return new global::TELVIBEX.Occt.Standard_AbortiveTransaction((global::Standard_AbortiveTransaction*)instance);
            }
            if (global::Module1.ajbs((global::Standard_Transient*)instance, global::Module1.abvw()))
            {
                return global::TELVIBEX.Occt.Standard_NumericError.CreateDowncasted((global::Standard_NumericError*)instance);
            }
            if (global::Module1.ajbs((global::Standard_Transient*)instance, global::Module1.abvt()))
            {
                return global::TELVIBEX.Occt.Standard_LicenseError.CreateDowncasted((global::Standard_LicenseError*)instance);
            }
            if (global::Module1.ajbs((global::Standard_Transient*)instance, global::Module1.jrp()))
            {
                return global::TELVIBEX.Occt.StdFail_NotDone.CreateDowncasted((global::StdFail_NotDone*)instance);
            }
            if (global::Module1.ajbs((global::Standard_Transient*)instance, global::Module1.abhf()))
            {
                return global::TELVIBEX.Occt.StdFail_InfiniteSolutions.CreateDowncasted((global::StdFail_InfiniteSolutions*)instance);
            }
            if (global::Module1.ajbs((global::Standard_Transient*)instance, global::Module1.abgs()))
            {
                return global::TELVIBEX.Occt.StdFail_Undefined.CreateDowncasted((global::StdFail_Undefined*)instance);
            }
            // Reached only when none of the eight tests match.
            return new global::TELVIBEX.Occt.Standard_Failure(instance);
        }
    }
}
