/*
 * Wraps a native Message_Messenger and sends text to it at a given gravity. Every method ends in
 * Module1.ajfk with this object's pointer, a native string and a gravity value. The overloads
 * differ only in how the string reaches native code and in which gravity they fix. When no gravity
 * is given the value 2 is used, the same as SendWarning. Lifetime comes from Standard_Transient,
 * whose stored pointer is cast back to the messenger type on each use.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

unsafe public sealed class Message_Messenger : Standard_Transient
{

	#nullable enable
	/// <summary>
	/// The pointer is stored as its base type; NativeInstance and each method cast it back.
	/// </summary>
	public Message_Messenger (global::Message_Messenger * nativeInstance) : base ((global::Standard_Transient *)nativeInstance)
	{
	}
	#nullable restore

	#nullable enable
	public global::Message_Messenger * NativeInstance {
		get {
			return (global::Message_Messenger *)_NativeInstance;
		}
	}
	#nullable restore

	public void Send (TCollection_ExtendedString theString)
	{
		// Defaults to gravity 2, so this matches calling the two-argument overload with that
		// value.
		Module1.ajfk ((global::Message_Messenger*)_NativeInstance, theString.NativeInstance, (global::Message_Gravity)2);
		GC.KeepAlive (this);
	}

	public void Send (TCollection_ExtendedString theString, Message_Gravity theGravity)
	{
		Module1.ajfk ((global::Message_Messenger*)_NativeInstance, theString.NativeInstance, (global::Message_Gravity)theGravity);
		GC.KeepAlive (this);
	}

	public void Send (TCollection_AsciiString theString)
	{
		Module1.ajfk ((global::Message_Messenger*)_NativeInstance, theString.NativeInstance, (global::Message_Gravity)2);
		GC.KeepAlive (this);
	}

	public void Send (TCollection_AsciiString theString, Message_Gravity theGravity)
	{
		Module1.ajfk ((global::Message_Messenger*)_NativeInstance, theString.NativeInstance, (global::Message_Gravity)theGravity);
		GC.KeepAlive (this);
	}

	public void Send (string theString)
	{
		// Copies the managed text into unmanaged ANSI memory so native code gets a null-terminated
		// byte string; characters outside the ANSI code page are not kept exactly.
		sbyte* string2 = (sbyte*)Marshal.StringToHGlobalAnsi (theString);
		Module1.ajfk ((global::Message_Messenger*)_NativeInstance, string2, (global::Message_Gravity)2);
		// The buffer is freed right after the call, so native code must not keep this pointer past
		// ajfk.
		Marshal.FreeHGlobal ((nint)string2);
		GC.KeepAlive (this);
	}

	public void Send (string theString, Message_Gravity theGravity)
	{
		// Same marshalling as the overload above, with the caller's gravity passed through instead
		// of 2.
		sbyte* string2 = (sbyte*)Marshal.StringToHGlobalAnsi (theString);
		Module1.ajfk ((global::Message_Messenger*)_NativeInstance, string2, (global::Message_Gravity)theGravity);
		Marshal.FreeHGlobal ((nint)string2);
		GC.KeepAlive (this);
	}

	public void SendFail (TCollection_AsciiString theMessage)
	{
		global::TCollection_AsciiString * __local_theMessage = theMessage.NativeInstance;
		Module1.ajfk ((global::Message_Messenger*)_NativeInstance, __local_theMessage, (global::Message_Gravity)4);
		GC.KeepAlive (this);
	}

	public void SendAlarm (TCollection_AsciiString theMessage)
	{
		global::TCollection_AsciiString * __local_theMessage = theMessage.NativeInstance;
		Module1.ajfk ((global::Message_Messenger*)_NativeInstance, __local_theMessage, (global::Message_Gravity)3);
		GC.KeepAlive (this);
	}

	public void SendWarning (TCollection_AsciiString theMessage)
	{
		global::TCollection_AsciiString * __local_theMessage = theMessage.NativeInstance;
		Module1.ajfk ((global::Message_Messenger*)_NativeInstance, __local_theMessage, (global::Message_Gravity)2);
		GC.KeepAlive (this);
	}

	public void SendInfo (TCollection_AsciiString theMessage)
	{
		global::TCollection_AsciiString * __local_theMessage = theMessage.NativeInstance;
		Module1.ajfk ((global::Message_Messenger*)_NativeInstance, __local_theMessage, (global::Message_Gravity)1);
		GC.KeepAlive (this);
	}

	public void SendTrace (TCollection_AsciiString theMessage)
	{
		global::TCollection_AsciiString * __local_theMessage = theMessage.NativeInstance;
		Module1.ajfk ((global::Message_Messenger*)_NativeInstance, __local_theMessage, (global::Message_Gravity)0);
		GC.KeepAlive (this);
	}

	public static Message_Messenger CreateDowncasted (global::Message_Messenger *instance)
	{
		// Builds a fresh wrapper on each call, so two calls with one pointer give distinct objects
		// that still compare by their shared pointer wherever Standard_Transient does so.
		return new Message_Messenger (instance);
	}

} // class Message_Messenger
