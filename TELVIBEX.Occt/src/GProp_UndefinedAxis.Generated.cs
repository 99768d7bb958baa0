using System;
using System.Runtime.InteropServices;
using static global::Module1;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Occurs when an operation depending on an axis is called when the inertia
    /// matrix has its three principal moments of inertia close
    /// It is raised for example when HasSymetryAxis) or
    /// HasSymetryPoint()) are called.
    /// </summary>
    /// <remarks>
    /// Binding for class [GProp_UndefinedAxis](https://dev.opencascade.org/doc/refman/html/class_g_prop___undefined_axis.html).
    /// </remarks>
    /// <remarks>
    /// Binding for class [Standard_DomainError](https://dev.opencascade.org/doc/refman/html/class_standard___domain_error.html)
    /// <p>
    /// This exception is raised when the argument of a function is
    /// not defined for this function. It is raised for example when the
    /// square root of a negative value is called.
    /// </remarks>
    public unsafe sealed partial class GProp_UndefinedAxis : Standard_DomainError
    {
        /// <summary>
        /// The cast assumes the native exception object is a GProp_UndefinedAxis.
        /// </summary>
        public global::GProp_UndefinedAxis* NativeInstance =>
            ((global::GProp_UndefinedAxis*)_NativeInstance);

        /// <summary>
        /// Instantiate the Standard_DomainError with a string describing the context of the exception.
        /// </summary>
        public static void Raise(string theMessage)
        {
            // Converts the message to a null-terminated ANSI buffer in unmanaged memory, which the
            // native side can read.
            sbyte* sbyte_theMessage = (sbyte*)Marshal.StringToHGlobalAnsi((string)theMessage);
            try
            {
                ffihost_Occt_GProp_UndefinedAxis_Raise_string_c(sbyte_theMessage);
            }
            finally
            {
                // Freed once the native call returns or throws.
                Marshal.FreeHGlobal((IntPtr)sbyte_theMessage);
            }
        }
    }
}

namespace TELVIBEX.Occt
{
    public unsafe sealed partial class GProp_UndefinedAxis
    {
        /// <summary>
        /// Instantiate a downcasted version of the exception.
        /// Required if declaring SEH handler for a class inherited from the Standard_Failure.
        /// Only for internal use.
        /// </summary>
        public static GProp_UndefinedAxis CreateDowncasted(global::GProp_UndefinedAxis* instance)
        {
            // Wraps the native exception pointer through the single-pointer constructor used
            // elsewhere for borrowed objects.
            return new GProp_UndefinedAxis(instance);
        }
    }
}
