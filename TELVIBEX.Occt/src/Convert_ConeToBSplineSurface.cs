/*
 * Reinterprets the inherited elementary-surface pointer as a native cone converter; with only the
 * implicit constructor, it starts with a null pointer.
 */
namespace TELVIBEX.Occt
{
    public sealed unsafe class Convert_ConeToBSplineSurface : Convert_ElementarySurfaceToBSplineSurface
    {
        public unsafe global::Convert_ConeToBSplineSurface* NativeInstance
        {
            get
            {
                return ((global::Convert_ConeToBSplineSurface*)(this._NativeInstance));
            }
        }
    }
}
