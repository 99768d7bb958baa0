/*
 * Reinterprets the inherited conic pointer as a native circle converter; with only the implicit
 * constructor, an instance starts with a null pointer.
 */
namespace TELVIBEX.Occt
{
    public sealed unsafe class Convert_CircleToBSplineCurve : Convert_ConicToBSplineCurve
    {
        public unsafe global::Convert_CircleToBSplineCurve* NativeInstance
        {
            get
            {
                return ((global::Convert_CircleToBSplineCurve*)(this._NativeInstance));
            }
        }
    }
}
