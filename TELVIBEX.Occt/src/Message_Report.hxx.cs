/*
 * Wraps a native Message_Report, forwarding Clear and SetActiveMetric to Module1 and reading or
 * writing the limit directly in the native object's memory at byte offset 112.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

unsafe public sealed class Message_Report : Standard_Transient
{

	#nullable enable
	public Message_Report (global::Message_Report * nativeInstance) : base ((global::Standard_Transient *)nativeInstance)
	{
	}
	#nullable restore

	#nullable enable
	public global::Message_Report * NativeInstance {
		get {
			return (global::Message_Report *)_NativeInstance;
		}
	}
	#nullable restore

	public void Clear (Message_Gravity theGravity)
	{
		Module1.ajfc ((global::Message_Report*)_NativeInstance, (global::Message_Gravity)theGravity);
		GC.KeepAlive (this);
	}

	public void Clear ()
	{
		// Calls ajfc with only the pointer, unlike the overload above, which also passes a
		// gravity.
		Module1.ajfc ((global::Message_Report*)_NativeInstance);
		GC.KeepAlive (this);
	}

	public void SetActiveMetric (Message_MetricType theMetricType, [MarshalAs (UnmanagedType.I1)] bool theActivate)
	{
		Module1.ajfb ((global::Message_Report*)_NativeInstance, (global::Message_MetricType)theMetricType, theActivate);
		GC.KeepAlive (this);
	}

	public int Limit ()
	{
		// Reads the int straight from native memory, so it returns whatever was last stored there,
		// by SetLimit or by native code.
		var __ret = *(int *)((nint)_NativeInstance + 112);
		GC.KeepAlive (this);
		return __ret;
	}

	/// <summary>
	/// Writes straight into native memory with no call and no check, so any int, zero or negative
	/// included, is stored as given and read back unchanged by Limit.
	/// </summary>
	public void SetLimit (int theLimit)
	{
		*(int*)((nint)_NativeInstance + 112) = theLimit;
		GC.KeepAlive (this);
	}

	public static Message_Report CreateDowncasted (global::Message_Report *instance)
	{
		return new Message_Report (instance);
	}

} // class Message_Report
