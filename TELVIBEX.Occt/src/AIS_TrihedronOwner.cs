/*
 * Wraps a native trihedron owner pointer as a selection entity owner and exposes which datum part
 * it stands for.
 */
namespace TELVIBEX.Occt
{
    public sealed unsafe partial class AIS_TrihedronOwner : SelectMgr_EntityOwner
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe AIS_TrihedronOwner(global::AIS_TrihedronOwner* nativeInstance) : base((global::SelectMgr_EntityOwner*)nativeInstance)
        {
        }

        public global::AIS_TrihedronOwner* NativeInstance
        {
            get { return (global::AIS_TrihedronOwner*)_NativeInstance; }
        }

        public Prs3d_DatumParts DatumPart()
        {
            // Reads a 4-byte int at offset 20 and casts it to Prs3d_DatumParts without validation.
            int part = *(int*)((nint)_NativeInstance + 20);
            System.GC.KeepAlive(this);
            return (Prs3d_DatumParts)part;
        }

        public static AIS_TrihedronOwner CreateDowncasted(global::AIS_TrihedronOwner* instance)
        {
            return new AIS_TrihedronOwner(instance);
        }
    }
}
