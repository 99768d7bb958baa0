/*
 * Wraps a native domain-error type: Raise hands the message to native code as a temporary ANSI
 * buffer, and CreateDowncasted wraps an existing native pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public sealed unsafe partial class BRepExtrema_UnCompatibleShape : Standard_DomainError
{
	public new global::BRepExtrema_UnCompatibleShape* NativeInstance => (global::BRepExtrema_UnCompatibleShape*)_NativeInstance;

	public static void Raise(string theMessage)
	{
		sbyte* ptr = (sbyte*)(void*)Marshal.StringToHGlobalAnsi(theMessage);
		try
		{
			Module1.rdk(ptr);
		}
		finally
		{
			// Runs even if the native call throws, so the buffer is released on every exit path.
			Marshal.FreeHGlobal((IntPtr)ptr);
		}
	}

	public static BRepExtrema_UnCompatibleShape CreateDowncasted(global::BRepExtrema_UnCompatibleShape* instance)
	{
		return new BRepExtrema_UnCompatibleShape(instance);
	}
}
