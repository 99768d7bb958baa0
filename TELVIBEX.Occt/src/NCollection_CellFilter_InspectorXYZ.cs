/*
 * Typed managed face for a native NCollection_CellFilter_InspectorXYZ. Lifetime and equality come
 * from CellFilterXYZHandle, and the constructor chosen fixes ownership: the one-argument form
 * borrows, while the form with an ignored bool owns the native object and deletes it on release.
 */
namespace TELVIBEX.Occt
{
    public sealed unsafe class NCollection_CellFilter_InspectorXYZ : global::TELVIBEX.Occt.CellFilterXYZHandle
    {
        public NCollection_CellFilter_InspectorXYZ(global::NCollection_CellFilter_InspectorXYZ* nativeInstance):base((global::NCollection_CellFilter_InspectorXYZ*)nativeInstance, false)
        {
        }
        
        public NCollection_CellFilter_InspectorXYZ(global::NCollection_CellFilter_InspectorXYZ* nativeInstance, bool ignored):base((global::NCollection_CellFilter_InspectorXYZ*)nativeInstance, true)
        {
        }
        public  global::NCollection_CellFilter_InspectorXYZ* NativeInstance
        {
            get
            {
                return (global::NCollection_CellFilter_InspectorXYZ*)_NativeInstance;
            }
        }
        
    }
}
