/*
 * Typed managed face for a native NCollection_CellFilter_InspectorXY. Lifetime and equality come
 * from CellFilterXYHandle, and the constructor chosen fixes ownership: the one-argument form
 * borrows, while the form with an ignored bool owns the object and deletes it on release.
 */
namespace TELVIBEX.Occt
{
    public sealed unsafe class NCollection_CellFilter_InspectorXY : global::TELVIBEX.Occt.CellFilterXYHandle
    {
        public NCollection_CellFilter_InspectorXY(global::NCollection_CellFilter_InspectorXY* nativeInstance):base((global::NCollection_CellFilter_InspectorXY*)nativeInstance, false)
        {
        }
        
        public NCollection_CellFilter_InspectorXY(global::NCollection_CellFilter_InspectorXY* nativeInstance, bool ignored):base((global::NCollection_CellFilter_InspectorXY*)nativeInstance, true)
        {
        }
        public  global::NCollection_CellFilter_InspectorXY* NativeInstance
        {
            get
            {
                return (global::NCollection_CellFilter_InspectorXY*)_NativeInstance;
            }
        }
        
    }
}
