/*
 * Exposes the native pointer of a Boolean common operation to this assembly only.
 */
namespace TELVIBEX.Occt
{
    public sealed partial class BRepAlgoAPI_Common : TELVIBEX.Occt.BRepAlgoAPI_BooleanOperation
    {
        internal new unsafe global::BRepAlgoAPI_Common* NativeInstance => (global::BRepAlgoAPI_Common*)_NativeInstance;
    }
}
