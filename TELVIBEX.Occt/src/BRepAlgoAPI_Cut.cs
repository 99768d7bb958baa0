/*
 * Gives code in this assembly the native pointer typed as a Boolean cut.
 */
namespace TELVIBEX.Occt
{
    public sealed partial class BRepAlgoAPI_Cut : TELVIBEX.Occt.BRepAlgoAPI_BooleanOperation
    {
        internal new unsafe global::BRepAlgoAPI_Cut* NativeInstance => (global::BRepAlgoAPI_Cut*)_NativeInstance;
    }
}
