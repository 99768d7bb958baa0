/*
 * Wraps a native plane trihedron pointer. The length accessors forward to exported native
 * functions. The two label setters assign into string members at fixed byte offsets inside the
 * native object through AsciiString_Assign.
 */
namespace TELVIBEX.Occt
{
    public sealed unsafe partial class AIS_PlaneTrihedron : AIS_InteractiveObject
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe AIS_PlaneTrihedron(global::AIS_PlaneTrihedron* nativeInstance) : base((global::AIS_InteractiveObject*)nativeInstance)
        {
        }

        public global::AIS_PlaneTrihedron* NativeInstance
        {
            get { return (global::AIS_PlaneTrihedron*)_NativeInstance; }
        }

        public void SetLength(double theLength)
        {
            Module1.PlaneTrihedron_SetLength((global::AIS_PlaneTrihedron*)_NativeInstance, theLength);
            // GC.KeepAlive keeps the wrapper reachable until the native call returns, so the
            // collector cannot treat it as dead while its pointer is still in use; every wrapper
            // method below ends the same way.
            System.GC.KeepAlive(this);
        }

        public double GetLength()
        {
            double length = Module1.PlaneTrihedron_GetLength((global::AIS_PlaneTrihedron*)_NativeInstance);
            System.GC.KeepAlive(this);
            return length;
        }

        public void SetXLabel(TCollection_AsciiString theLabel)
        {
            global::TCollection_AsciiString* label = theLabel.NativeInstance;
            // The destination is the string member 304 bytes into the native object. A null
            // theLabel throws on the NativeInstance access before any native call is made.
            Module1.AsciiString_Assign((global::TCollection_AsciiString*)((nint)_NativeInstance + 304), label);
            System.GC.KeepAlive(this);
        }

        public void SetYLabel(TCollection_AsciiString theLabel)
        {
            global::TCollection_AsciiString* label = theLabel.NativeInstance;
            // Same as SetXLabel, but the destination member sits at offset 312.
            Module1.AsciiString_Assign((global::TCollection_AsciiString*)((nint)_NativeInstance + 312), label);
            System.GC.KeepAlive(this);
        }

        public static AIS_PlaneTrihedron CreateDowncasted(global::AIS_PlaneTrihedron* instance)
        {
            return new AIS_PlaneTrihedron(instance);
        }
    }
}
