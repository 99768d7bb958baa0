/*
 * Wraps native Standard_RangeError objects under Standard_DomainError. A static Raise passes an
 * ANSI copy of the message to Module1.abuh and frees it afterwards. CreateDowncasted narrows a
 * native range error to one of four more specific wrappers before falling back to itself.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;

    public unsafe partial class Standard_RangeError
        : global::TELVIBEX.Occt.Standard_DomainError
    {
        public unsafe Standard_RangeError(global::Standard_RangeError* nativeInstance) : base((global::Standard_DomainError*)nativeInstance)
        {
        }

        public global::Standard_RangeError* NativeInstance
        {
            get
            {
                return (global::Standard_RangeError*)this._NativeInstance;
            }
        }

        public static void Raise(string theMessage)
        {
            sbyte* local_theMessage;
            // The unmanaged copy is released in the finally block even if abuh throws.
            local_theMessage = (sbyte*)Marshal.StringToHGlobalAnsi(theMessage);
            try
            {
                global::Module1.abuh(local_theMessage);
            }
            finally
            {
                Marshal.FreeHGlobal((IntPtr)local_theMessage);
            }
        }

        /// <summary>
        /// new hides the inherited CreateDowncasted, so a call made through Standard_RangeError
        /// reaches this version.
        /// </summary>
        public static new unsafe global::TELVIBEX.Occt.Standard_RangeError CreateDowncasted(
            global::Standard_RangeError* instance)
        {
            // A null pointer returns null without any native calls.
            if ((instance == null))
            {
                return null;
            }
            // The first matching test returns. Standard_OutOfRange and Prs3d_InvalidAngle go
            // through their own CreateDowncasted, while Standard_NegativeValue and
            // Standard_NullValue are constructed directly.
            if (global::Module1.ajbs((global::Standard_Transient*)instance, global::Module1.jrv()))
            {
                return global::TELVIBEX.Occt.Standard_OutOfRange.CreateDowncasted((global::Standard_OutOfRange*)instance);
            }
            if (global::Module1.ajbs((global::Standard_Transient*)instance, global::Module1.abua()))
            {
                return new global::TELVIBEX.Occt.Standard_NegativeValue((global::Standard_NegativeValue*)instance);
            }
            if (global::Module1.ajbs((global::Standard_Transient*)instance, global::Module1.abtx()))
            {
                return new global::TELVIBEX.Occt.Standard_NullValue((global::Standard_NullValue*)instance);
            }
            if (global::Module1.ajbs((global::Standard_Transient*)instance, global::Module1.ysc()))
            {
                return global::TELVIBEX.Occt.Prs3d_InvalidAngle.CreateDowncasted((global::Prs3d_InvalidAngle*)instance);
            }
            // Fallback when none of the four tests match.
            return new global::TELVIBEX.Occt.Standard_RangeError(instance);
        }
    }
}
