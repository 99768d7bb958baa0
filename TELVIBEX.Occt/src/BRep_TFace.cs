/*
 * Wraps a native face whose tolerance, natural-restriction flag and triangulation count are read
 * or written directly in the native struct's fields. The location is set through Module1.aipz on
 * the address of the embedded myLocation. None of the setters check their input, so any double,
 * including a negative or NaN one, is stored as given. CreateDowncasted always builds a
 * BRep_TFace, with no type test.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe partial class BRep_TFace : TopoDS_TFace
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe BRep_TFace(global::BRep_TFace* nativeInstance) : base((global::TopoDS_TFace*)nativeInstance)
        {
        }

        public global::BRep_TFace* NativeInstance { get => (global::BRep_TFace*)_NativeInstance; }
        
        public  void Location(TopLoc_Location theLocation)
        {
            var native_theLocation = theLocation.NativeInstance;
            Module1.aipz((global::TopLoc_SListOfItemLocation*)&(*NativeInstance).myLocation, (global::TopLoc_SListOfItemLocation*)native_theLocation);
            GC.KeepAlive(this);
        }
        
        public  void Tolerance(double theTolerance)
        {
            (*NativeInstance).myTolerance = theTolerance;
            GC.KeepAlive(this);
        }
        
        public  double Tolerance()
        {
            double result = (*NativeInstance).myTolerance;
            GC.KeepAlive(this);
            return result;
        }
        
        public  void NaturalRestriction([MarshalAs(UnmanagedType.U1)] bool theRestriction)
        {
            (*NativeInstance).myNaturalRestriction = (byte)(theRestriction ? 1 : 0);
            GC.KeepAlive(this);
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public  bool NaturalRestriction()
        {
            bool result = (*NativeInstance).myNaturalRestriction != 0;
            GC.KeepAlive(this);
            return result;
        }
        
        public  int NbTriangulations()
        {
            int result = (*NativeInstance).myTriangulations.mySize;
            GC.KeepAlive(this);
            return result;
        }
        
        public static BRep_TFace CreateDowncasted(global::BRep_TFace* instance)
        {
            return new BRep_TFace(instance);
        }
    }
}
