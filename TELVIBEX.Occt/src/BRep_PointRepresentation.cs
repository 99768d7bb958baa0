/*
 * Wraps a native point representation whose parameter is read and written as a plain field. Its
 * location is set through Module1.aipz on the address of the embedded myLocation field.
 * CreateDowncasted chooses which managed wrapper class to build for a native pointer.
 */
using System;

namespace TELVIBEX.Occt
{
    public unsafe class BRep_PointRepresentation : Standard_Transient
    {
        public BRep_PointRepresentation(global::BRep_PointRepresentation* nativeInstance) : base((global::Standard_Transient*)nativeInstance)
        {
        }
        public global::BRep_PointRepresentation* NativeInstance { get => (global::BRep_PointRepresentation*)_NativeInstance; }
        
        public  void Location(TopLoc_Location L)
        {
            var native_L = L.NativeInstance;
            Module1.aipz((global::TopLoc_SListOfItemLocation*)&(*NativeInstance).myLocation, (global::TopLoc_SListOfItemLocation*)native_L);
            GC.KeepAlive(this);
        }
        
        public  void Parameter(double P)
        {
            (*NativeInstance).myParameter = P;
            GC.KeepAlive(this);
        }
        
        public  double Parameter()
        {
            double result = (*NativeInstance).myParameter;
            GC.KeepAlive(this);
            return result;
        }
        
        public static BRep_PointRepresentation CreateDowncasted(global::BRep_PointRepresentation* instance)
        {
            if (instance == null)
            {
                return null;
            }
            // Tests run in order: a true Module1.ajbs against Module1.akmh() gives a
            // BRep_PointOnCurve, and one against Module1.akmg() defers to
            // BRep_PointsOnSurface.CreateDowncasted. Anything else becomes a plain
            // BRep_PointRepresentation, and a null pointer returns null before any test.
            if (Module1.ajbs((global::Standard_Transient*)(instance), Module1.akmh()))
            {
                return new BRep_PointOnCurve((global::BRep_PointOnCurve*)(instance));
            }
            if (Module1.ajbs((global::Standard_Transient*)(instance), Module1.akmg()))
            {
                return BRep_PointsOnSurface.CreateDowncasted((global::BRep_PointsOnSurface*)(instance));
            }
            return new BRep_PointRepresentation(instance);
        }
    }
}
