/*
 * Lets managed code raise a native group-definition error from a message string, and wrap an
 * existing native error object.
 */
namespace TELVIBEX.Occt
{
    public sealed partial class Graphic3d_GroupDefinitionError : Standard_OutOfRange
    {
        public unsafe global::Graphic3d_GroupDefinitionError* NativeInstance
        {
            get
            {
                return (global::Graphic3d_GroupDefinitionError*)_NativeInstance;
            }
        }

        /// <summary>
        /// The message is copied into unmanaged ANSI memory for Module1.wlu and freed in the
        /// finally block, so the buffer is released even if the native call throws. A null message
        /// is passed as a null pointer.
        /// </summary>
        public static unsafe void Raise(string theMessage)
        {
            sbyte* __marshal_theMessage = (sbyte*)(void*)global::System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(theMessage);
            try
            {
                global::Module1.wlu(__marshal_theMessage);
            }
            finally
            {
                global::System.Runtime.InteropServices.Marshal.FreeHGlobal((global::System.IntPtr)__marshal_theMessage);
            }
        }

        public static new unsafe Graphic3d_GroupDefinitionError CreateDowncasted(global::Graphic3d_GroupDefinitionError* instance)
        {
            return new Graphic3d_GroupDefinitionError(instance);
        }
    }
}
