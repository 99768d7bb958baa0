/*
 * Exposes the wrapped native object's pointer, typed as BRepAlgoAPI_Algo.
 */
namespace TELVIBEX.Occt
{
    public class BRepAlgoAPI_Algo : TELVIBEX.Occt.BRepBuilderAPI_MakeShape
    {
        public new unsafe global::BRepAlgoAPI_Algo* NativeInstance => (global::BRepAlgoAPI_Algo*)_NativeInstance;
    }
}
