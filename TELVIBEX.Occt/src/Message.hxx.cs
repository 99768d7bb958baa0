/*
 * Provides static entry points that send a TCollection_AsciiString to a shared native messenger at
 * a chosen gravity, plus a helper that turns a metric type into text. Each Send method asks
 * Module1.ajex for a location, reads a Message_Messenger pointer out of it, and passes that
 * pointer, the string's native pointer and a gravity to Module1.ajfk. The named variants fix the
 * gravity: Trace 0, Info 1, Warning 2, Alarm 3, Fail 4. MessageBase carries the usual
 * pointer-and-ownership disposal logic, but the static methods use no instance.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

unsafe public abstract class MessageBase : IDisposable
{
	protected unsafe global::Message *_NativeInstance;
	/// <summary>
	/// When set, disposal hands the pointer to Module1.aiop; otherwise it is only dropped.
	/// </summary>
	protected bool _DeleteOnFinalize;

	protected virtual void DeleteInstance ()
	{
		global::Message * ___ptrToDelete = _NativeInstance;
		if (___ptrToDelete is not null) {
			Module1.aiop ((void*)___ptrToDelete);
			_NativeInstance = null;
		}
	}

	#nullable enable
	public MessageBase (global::Message * instance, [MarshalAs (UnmanagedType.I1)] bool deleteOnFinalize)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
		this._NativeInstance = instance;
		this._DeleteOnFinalize = deleteOnFinalize;
	}

	~MessageBase ()
	{
		Dispose_OcctFinalizer ();
	}

	private void Dispose_OcctFinalizer ()
	{
		Dispose_OcctFinalizer_Actual ();
	}

	private unsafe void Dispose_OcctFinalizer_Actual ()
	{
		if ((this is not null && this._NativeInstance is not null) ? true : false) {
			if (_DeleteOnFinalize) {
				DeleteInstance ();
			}
			_NativeInstance = null;
		}
	}

	[return: MarshalAs (UnmanagedType.I1)]
	public unsafe bool IsDisposed ()
	{
		return (this is not null && this._NativeInstance is not null) ? false : true;
	}

	[return: MarshalAs (UnmanagedType.I1)]
	public override unsafe bool Equals(object obj)
	{
		if (base.GetType().IsInstanceOfType (obj)) {
				GC.KeepAlive (this);
			// Two Message wrappers are equal only when they hold the same native address.
			return ((nint)_NativeInstance == (nint)((MessageBase)obj)._NativeInstance) ? true : false;
		}
		return false;
	}

	public override unsafe int GetHashCode ()
	{
		return (int)(nint)_NativeInstance;
	}

	protected virtual void Dispose ([MarshalAs (UnmanagedType.I1)] bool disposing)
	{
		if (disposing) {
			Dispose_OcctFinalizer_Actual ();
		} else {
			Dispose_OcctFinalizer_Actual ();
		}
	}

	public void Dispose ()
	{
		Dispose (true);
		GC.SuppressFinalize (this);
		GC.KeepAlive (this);
	}

	#nullable enable
	public enum InitMode { Uninitialized };

	/// <summary>
	/// Starts with no native object and ownership on, so a pointer stored later is released on
	/// disposal.
	/// </summary>
	public unsafe MessageBase (InitMode init)
	{
		_NativeInstance = null;
		_DeleteOnFinalize = true;
	}
	#nullable restore

} // class MessageBase



#nullable enable
unsafe public sealed class Message : MessageBase
{
	/// <summary>
	/// Non-owning wrapper around an existing native pointer.
	/// </summary>
	public Message (global::Message * nativeInstance) : base (nativeInstance, false)
	{
	}
	public Message (global::Message * nativeInstance, [MarshalAs (UnmanagedType.I1)] bool deleteOnFinalize) : base (nativeInstance, deleteOnFinalize)
	{
	}
	public global::Message * NativeInstance {
		get {
			return _NativeInstance;
		}
	}

	public static void Send (TCollection_AsciiString theMessage, Message_Gravity theGravity)
	{
		global::TCollection_AsciiString * __local_theMessage = theMessage.NativeInstance;
		// The result of Module1.ajex is read as a pointer to a messenger pointer and dereferenced
		// once, so the text goes to whichever messenger is stored there at the moment of the call.
		Module1.ajfk (*(global::Message_Messenger **)Module1.ajex (), __local_theMessage, (global::Message_Gravity)theGravity);
		
	}

	public static void SendFail (TCollection_AsciiString theMessage)
	{
		global::TCollection_AsciiString * __local_theMessage = theMessage.NativeInstance;
		// Gravity 4 is the highest value used here; SendTrace, at 0, is the lowest.
		Module1.ajfk (*(global::Message_Messenger **)Module1.ajex (), __local_theMessage, (global::Message_Gravity)4);
		
	}

	public static void SendAlarm (TCollection_AsciiString theMessage)
	{
		global::TCollection_AsciiString * __local_theMessage = theMessage.NativeInstance;
		Module1.ajfk (*(global::Message_Messenger **)Module1.ajex (), __local_theMessage, (global::Message_Gravity)3);
		
	}

	public static void SendWarning (TCollection_AsciiString theMessage)
	{
		global::TCollection_AsciiString * __local_theMessage = theMessage.NativeInstance;
		Module1.ajfk (*(global::Message_Messenger **)Module1.ajex (), __local_theMessage, (global::Message_Gravity)2);
		
	}

	public static void SendInfo (TCollection_AsciiString theMessage)
	{
		global::TCollection_AsciiString * __local_theMessage = theMessage.NativeInstance;
		Module1.ajfk (*(global::Message_Messenger **)Module1.ajex (), __local_theMessage, (global::Message_Gravity)1);
		
	}

	public static void SendTrace (TCollection_AsciiString theMessage)
	{
		global::TCollection_AsciiString * __local_theMessage = theMessage.NativeInstance;
		Module1.ajfk (*(global::Message_Messenger **)Module1.ajex (), __local_theMessage, (global::Message_Gravity)0);
		
	}

	public static string MetricToString (Message_MetricType theType)
	{
		// Copies the native characters returned for theType into a new managed string, so the
		// result does not depend on that native buffer afterwards.
		return new string (Module1.ajes ((global::Message_MetricType)theType));
	}

} // class Message
#nullable restore
