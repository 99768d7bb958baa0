/*
 * Wraps a native draft builder whose setters fill omitted arguments with fixed values before
 * calling Module1. All SetOptions overloads go to alox and both SetDraft overloads go to alow.
 * Perform takes either a stop shape or a maximum length and goes to alov. Every call reinterprets
 * the base class's pointer as the draft type.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    
    public sealed unsafe class BRepOffsetAPI_MakeDraft : global::TELVIBEX.Occt.BRepBuilderAPI_MakeShape
    {
        public new global::BRepOffsetAPI_MakeDraft* NativeInstance
        {
            get
            {
                return ((global::BRepOffsetAPI_MakeDraft*)(_NativeInstance));
            }
        }
        
        public void SetOptions()
        {
            // With no arguments this sends BRepBuilderAPI_RightCorner, 0.01 and 3. Longer
            // overloads replace these from the left, so SetOptions(style) still sends 0.01 and 3.
            global::Module1.alox(((global::BRepOffsetAPI_MakeDraft*)(_NativeInstance)), global::BRepBuilderAPI_TransitionMode.BRepBuilderAPI_RightCorner, 0.01, 3);
            GC.KeepAlive(this);
        }
        
        public void SetOptions(global::TELVIBEX.Occt.BRepBuilderAPI_TransitionMode Style)
        {
            // The managed enum is cast to the native enum by numeric value, so both must give
            // their members the same numbers.
            global::Module1.alox(((global::BRepOffsetAPI_MakeDraft*)(_NativeInstance)), ((global::BRepBuilderAPI_TransitionMode)(Style)), 0.01, 3);
            GC.KeepAlive(this);
        }
        
        public void SetOptions(global::TELVIBEX.Occt.BRepBuilderAPI_TransitionMode Style, double AngleMin)
        {
            global::Module1.alox(((global::BRepOffsetAPI_MakeDraft*)(_NativeInstance)), ((global::BRepBuilderAPI_TransitionMode)(Style)), AngleMin, 3);
            GC.KeepAlive(this);
        }
        
        public void SetOptions(global::TELVIBEX.Occt.BRepBuilderAPI_TransitionMode Style, double AngleMin, double AngleMax)
        {
            global::Module1.alox(((global::BRepOffsetAPI_MakeDraft*)(_NativeInstance)), ((global::BRepBuilderAPI_TransitionMode)(Style)), AngleMin, AngleMax);
            GC.KeepAlive(this);
        }
        
        public void SetDraft()
        {
            // Omitting IsInternal sends false.
            global::Module1.alow(((global::BRepOffsetAPI_MakeDraft*)(_NativeInstance)), false);
            GC.KeepAlive(this);
        }
        
        public void SetDraft([MarshalAs(UnmanagedType.U1)] bool IsInternal)
        {
            global::Module1.alow(((global::BRepOffsetAPI_MakeDraft*)(_NativeInstance)), IsInternal);
            GC.KeepAlive(this);
        }
        
        public void Perform(global::TELVIBEX.Occt.TopoDS_Shape StopShape)
        {
            // Omitting KeepOutSide sends true, so this form equals Perform(StopShape, true).
            global::Module1.alov(((global::BRepOffsetAPI_MakeDraft*)(_NativeInstance)), StopShape.NativeInstance, true);
            GC.KeepAlive(this);
        }
        
        public void Perform(global::TELVIBEX.Occt.TopoDS_Shape StopShape, [MarshalAs(UnmanagedType.U1)] bool KeepOutSide)
        {
            global::Module1.alov(((global::BRepOffsetAPI_MakeDraft*)(_NativeInstance)), StopShape.NativeInstance, KeepOutSide);
            GC.KeepAlive(this);
        }
        
        public void Perform(double LengthMax)
        {
            // Shares the name alov with the stop-shape forms but passes only a length, so argument
            // types select the native overload.
            global::Module1.alov(((global::BRepOffsetAPI_MakeDraft*)(_NativeInstance)), LengthMax);
            GC.KeepAlive(this);
        }
    }
}
