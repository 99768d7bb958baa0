/*
 * Gives code in this assembly the native pointer typed as a Boolean fuse.
 */
namespace TELVIBEX.Occt
{
    public sealed partial class BRepAlgoAPI_Fuse : TELVIBEX.Occt.BRepAlgoAPI_BooleanOperation
    {
        internal new unsafe global::BRepAlgoAPI_Fuse* NativeInstance => (global::BRepAlgoAPI_Fuse*)_NativeInstance;
    }
}
