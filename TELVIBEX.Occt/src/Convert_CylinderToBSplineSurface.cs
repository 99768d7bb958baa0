/*
 * Reinterprets the inherited elementary-surface pointer as a native cylinder converter; with only
 * the implicit constructor, it starts with a null pointer.
 */
namespace TELVIBEX.Occt
{
    public sealed unsafe class Convert_CylinderToBSplineSurface : Convert_ElementarySurfaceToBSplineSurface
    {
        public unsafe global::Convert_CylinderToBSplineSurface* NativeInstance
        {
            get
            {
                return ((global::Convert_CylinderToBSplineSurface*)(this._NativeInstance));
            }
        }
    }
}
