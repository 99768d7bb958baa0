/*
 * Wraps a native trihedron. Size, colors and arrow drawing go through exported native functions.
 * The datum display mode, the size/text-color/arrow-color flags and the per-part selection
 * priorities are read or written directly at fixed offsets in the native object. Per-part data is
 * found by indexing from a base offset with the Prs3d_DatumParts value.
 */
namespace TELVIBEX.Occt
{
    public sealed unsafe partial class AIS_Trihedron : AIS_InteractiveObject
    {
        /// <summary>
        /// Initializes a wrapper that owns the native instance
        /// </summary>
        public unsafe AIS_Trihedron(global::AIS_Trihedron* nativeInstance) : base((global::AIS_InteractiveObject*)nativeInstance)
        {
        }

        public global::AIS_Trihedron* NativeInstance
        {
            get { return (global::AIS_Trihedron*)_NativeInstance; }
        }

        public Prs3d_DatumMode DatumDisplayMode()
        {
            // Reads a 4-byte int at offset 292 and casts it to the managed enum without a range
            // check, so an unknown native value yields an unnamed enum value.
            int mode = *(int*)((nint)_NativeInstance + 292);
            System.GC.KeepAlive(this);
            return (Prs3d_DatumMode)mode;
        }

        /// <summary>
        /// Stores the enum's int value directly at offset 292. No native function runs, so only
        /// those four bytes change.
        /// </summary>
        public void SetDatumDisplayMode(Prs3d_DatumMode theMode)
        {
            *(int*)((nint)_NativeInstance + 292) = (int)theMode;
            System.GC.KeepAlive(this);
        }

        public bool HasOwnSize()
        {
            // The flags sit at consecutive bytes: own size 296, text color 297, arrow color 298.
            // Each is nonzero for true.
            bool hasSize = *(byte*)((nint)_NativeInstance + 296) != 0;
            System.GC.KeepAlive(this);
            return hasSize;
        }

        public double Size()
        {
            // Size, SetSize and UnsetSize go through native functions, while HasOwnSize reads byte
            // 296 directly.
            double size = Module1.Trihedron_Size((global::AIS_Trihedron*)_NativeInstance);
            System.GC.KeepAlive(this);
            return size;
        }

        public void SetSize(double theValue)
        {
            Module1.Trihedron_SetSize((global::AIS_Trihedron*)_NativeInstance, theValue);
            System.GC.KeepAlive(this);
        }

        public void UnsetSize()
        {
            Module1.Trihedron_UnsetSize((global::AIS_Trihedron*)_NativeInstance);
            System.GC.KeepAlive(this);
        }

        public bool HasTextColor()
        {
            bool hasColor = *(byte*)((nint)_NativeInstance + 297) != 0;
            System.GC.KeepAlive(this);
            return hasColor;
        }

        /// <summary>
        /// The two overloads reach two different imports: this one colors a single datum part,
        /// while the other passes only a color.
        /// </summary>
        public void SetTextColor(Prs3d_DatumParts thePart, Quantity_Color theColor)
        {
            Module1.Trihedron_SetTextColor((global::AIS_Trihedron*)_NativeInstance, (global::Prs3d_DatumParts)thePart, theColor.NativeInstance);
            System.GC.KeepAlive(this);
        }

        public void SetTextColor(Quantity_Color theColor)
        {
            Module1.Trihedron_SetTextColor((global::AIS_Trihedron*)_NativeInstance, theColor.NativeInstance);
            System.GC.KeepAlive(this);
        }

        public bool HasArrowColor()
        {
            bool hasColor = *(byte*)((nint)_NativeInstance + 298) != 0;
            System.GC.KeepAlive(this);
            return hasColor;
        }

        public void SetArrowColor(Prs3d_DatumParts thePart, Quantity_Color theColor)
        {
            Module1.Trihedron_SetArrowColor((global::AIS_Trihedron*)_NativeInstance, (global::Prs3d_DatumParts)thePart, theColor.NativeInstance);
            System.GC.KeepAlive(this);
        }

        public void SetArrowColor(Quantity_Color theColor)
        {
            Module1.Trihedron_SetArrowColor((global::AIS_Trihedron*)_NativeInstance, theColor.NativeInstance);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// This per-part color setter is separate from the text and arrow ones and reaches its own
        /// import.
        /// </summary>
        public void SetDatumPartColor(Prs3d_DatumParts thePart, Quantity_Color theColor)
        {
            Module1.Trihedron_SetDatumPartColor((global::AIS_Trihedron*)_NativeInstance, (global::Prs3d_DatumParts)thePart, theColor.NativeInstance);
            System.GC.KeepAlive(this);
        }

        public void SetOriginColor(Quantity_Color theColor)
        {
            Module1.Trihedron_SetOriginColor((global::AIS_Trihedron*)_NativeInstance, theColor.NativeInstance);
            System.GC.KeepAlive(this);
        }

        public void SetXAxisColor(Quantity_Color theColor)
        {
            Module1.Trihedron_SetXAxisColor((global::AIS_Trihedron*)_NativeInstance, theColor.NativeInstance);
            System.GC.KeepAlive(this);
        }

        public void SetYAxisColor(Quantity_Color theColor)
        {
            Module1.Trihedron_SetYAxisColor((global::AIS_Trihedron*)_NativeInstance, theColor.NativeInstance);
            System.GC.KeepAlive(this);
        }

        public void SetAxisColor(Quantity_Color theColor)
        {
            Module1.Trihedron_SetAxisColor((global::AIS_Trihedron*)_NativeInstance, theColor.NativeInstance);
            System.GC.KeepAlive(this);
        }

        public bool ToDrawArrows()
        {
            // Unlike the flag getters above, arrow drawing state comes from a native call rather
            // than a field read.
            bool toDraw = Module1.Trihedron_ToDrawArrows((global::AIS_Trihedron*)_NativeInstance);
            System.GC.KeepAlive(this);
            return toDraw;
        }

        public void SetDrawArrows(bool theToDraw)
        {
            Module1.Trihedron_SetDrawArrows((global::AIS_Trihedron*)_NativeInstance, theToDraw);
            System.GC.KeepAlive(this);
        }

        /// <summary>
        /// Priorities form an int array at offset 388, indexed by the part value as given. For
        /// example, part value 2 reads 388 + 2 × 4 = 396.
        /// </summary>
        public int SelectionPriority(Prs3d_DatumParts thePart)
        {
            int priority = *(int*)((int)thePart * 4 + (nint)_NativeInstance + 388);
            System.GC.KeepAlive(this);
            return priority;
        }

        /// <summary>
        /// Writes the same slot that SelectionPriority reads, using the same offset arithmetic.
        /// </summary>
        public void SetSelectionPriority(Prs3d_DatumParts thePart, int thePriority)
        {
            *(int*)((int)thePart * 4 + (nint)_NativeInstance + 388) = thePriority;
            System.GC.KeepAlive(this);
        }

        public void SetLabel(Prs3d_DatumParts thePart, TCollection_ExtendedString theName)
        {
            global::TCollection_ExtendedString* name = theName.NativeInstance;
            // Labels are 8-byte slots starting at offset 300, indexed by the part value; part
            // value 1 targets 300 + 8 = 308. That slot is the destination, and the caller's string
            // pointer is passed as the source to ExtendedString_Assign.
            Module1.ExtendedString_Assign((global::TCollection_ExtendedString*)((int)thePart * 8 + (nint)_NativeInstance + 300), name);
            System.GC.KeepAlive(this);
        }

        public static AIS_Trihedron CreateDowncasted(global::AIS_Trihedron* instance)
        {
            return new AIS_Trihedron(instance);
        }
    }
}
