/*
 * Exposes the base sweep pointer as a native pipe builder and adds ErrorOnSurface, which returns
 * what alns reports.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.CompilerServices;
    
    public sealed unsafe class BRepOffsetAPI_MakePipe : global::TELVIBEX.Occt.BRepPrimAPI_MakeSweep
    {
        public new global::BRepOffsetAPI_MakePipe* NativeInstance
        {
            get
            {
                return ((global::BRepOffsetAPI_MakePipe*)(_NativeInstance));
            }
        }
        
        public double ErrorOnSurface()
        {
            // Nothing is cached; each call asks alns again.
            double _retval = global::Module1.alns(((global::BRepOffsetAPI_MakePipe*)(_NativeInstance)));
            GC.KeepAlive(this);
            return _retval;
        }
    }
}
