/*
 * Reinterprets the inherited conic pointer as a native ellipse converter; with only the implicit
 * constructor, an instance starts with a null pointer.
 */
namespace TELVIBEX.Occt
{
    public sealed unsafe class Convert_EllipseToBSplineCurve : Convert_ConicToBSplineCurve
    {
        public unsafe global::Convert_EllipseToBSplineCurve* NativeInstance
        {
            get
            {
                return ((global::Convert_EllipseToBSplineCurve*)(this._NativeInstance));
            }
        }
    }
}
