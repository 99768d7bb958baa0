/*
 * Wraps a native ShapeFix_Root, reads its tolerance settings straight from native memory, and
 * picks the most specific managed wrapper for a native pointer. CreateDowncasted tests the
 * instance against a fixed list of type descriptors with ajbs and builds the wrapper for the first
 * match. If nothing matches, it falls back to ShapeFix_Root itself.
 */
using System;

namespace TELVIBEX.Occt
{
	#pragma warning disable CS1591
	
	public unsafe partial class ShapeFix_Root : Standard_Transient
	{
		/// <summary>
		/// Sets no native pointer; being protected, it is reachable only from derived classes.
		/// </summary>
		protected ShapeFix_Root() { }

		public ShapeFix_Root(ref global::ShapeFix_Root nativeInstance)
			: base((global::Standard_Transient *)System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance))
		{
		}
		public ShapeFix_Root(global::ShapeFix_Root * nativeInstance)
			: base((global::Standard_Transient *)nativeInstance)
		{
		}
		
		public global::ShapeFix_Root * NativeInstance {
			get { return (global::ShapeFix_Root *) _NativeInstance; }
		}
		
		public System.Double Precision()
		{
			// Precision, MinTolerance and MaxTolerance read doubles at byte offsets 32, 40 and 48
			// of the native object without calling into it.
			var __ret = *(System.Double*)((byte*)_NativeInstance + 32);
			GC.KeepAlive(this);
			return __ret;
		}
		
		public System.Double MinTolerance()
		{
			var __ret = *(System.Double*)((byte*)_NativeInstance + 40);
			GC.KeepAlive(this);
			return __ret;
		}
		
		public System.Double MaxTolerance()
		{
			var __ret = *(System.Double*)((byte*)_NativeInstance + 48);
			GC.KeepAlive(this);
			return __ret;
		}
		
		public System.Double LimitTolerance(System.Double toler)
		{
			var __maxTol = *(System.Double*)((byte*)_NativeInstance + 48);
			// Clamps toler to MaxTolerance: with a maximum of 1.0, toler 2.5 gives 1.0 and toler
			// 0.3 gives 0.3; a tie returns the maximum.
			var __ret = ((__maxTol <= toler) ? __maxTol : toler);
			GC.KeepAlive(this);
			return __ret;
		}
		
		public static ShapeFix_Root CreateDowncasted(global::ShapeFix_Root * instance)
		{
			// A null pointer yields null rather than an empty wrapper.
			if (instance == null) {
				return null;
			}
			// Checks run in this order and the first success wins, so where more than one
			// descriptor would match, the earlier one decides the wrapper type.
			if (Module1.ajbs((global::Standard_Transient * )instance, Module1.aqke())) {
				return new ShapeFix_ComposeShell((global::ShapeFix_ComposeShell * )instance);
			}
			if (Module1.ajbs((global::Standard_Transient * )instance, Module1.aqkd())) {
				return new ShapeFix_Wire((global::ShapeFix_Wire * )instance);
			}
			if (Module1.ajbs((global::Standard_Transient * )instance, Module1.aqkc())) {
				return new ShapeFix_Face((global::ShapeFix_Face * )instance);
			}
			if (Module1.ajbs((global::Standard_Transient * )instance, Module1.aqkb())) {
				return new ShapeFix_FixSmallFace((global::ShapeFix_FixSmallFace * )instance);
			}
			if (Module1.ajbs((global::Standard_Transient * )instance, Module1.aqka())) {
				return new ShapeFix_FixSmallSolid((global::ShapeFix_FixSmallSolid * )instance);
			}
			if (Module1.ajbs((global::Standard_Transient * )instance, Module1.aqjz())) {
				return new ShapeFix_Solid((global::ShapeFix_Solid * )instance);
			}
			if (Module1.ajbs((global::Standard_Transient * )instance, Module1.aqjy())) {
				return new ShapeFix_Shell((global::ShapeFix_Shell * )instance);
			}
			if (Module1.ajbs((global::Standard_Transient * )instance, Module1.aqjx())) {
				return new ShapeFix_Shape((global::ShapeFix_Shape * )instance);
			}
			if (Module1.ajbs((global::Standard_Transient * )instance, Module1.aqjw())) {
				return new ShapeFix_SplitCommonVertex((global::ShapeFix_SplitCommonVertex * )instance);
			}
			if (Module1.ajbs((global::Standard_Transient * )instance, Module1.aqjv())) {
				return new ShapeFix_Wireframe((global::ShapeFix_Wireframe * )instance);
			}
			// No descriptor matched, so a plain ShapeFix_Root wrapper is returned.
			return new ShapeFix_Root(instance);
		}
	}
	
	#pragma warning restore CS1591
}
