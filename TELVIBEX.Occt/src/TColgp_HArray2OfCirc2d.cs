/*
 * Exposes a native two-dimensional grid of Circ2d items by reading its header in place: row lower
 * bound at offset 20, row count at 24, column lower bound at 28, column count at 32, plus the flat
 * lower bound at 4, flat count at 8 and a deletable flag byte at 16. The base class holds an
 * address 36 bytes into the native object, and NativeInstance steps back by 36 before each read.
 * Row, column and total sizes are derived from these counts, Resize is handed to Module1, and
 * ChangeArray2 wraps the same native memory as a TColgp_Array2OfCirc2d.
 */
using System;

namespace TELVIBEX.Occt;

public sealed unsafe partial class TColgp_HArray2OfCirc2d : Standard_Transient
{
    /// <summary>
    /// The shift here is 36, not 20 as for the one-dimensional arrays, and it must match the 36
    /// subtracted in NativeInstance.
    /// </summary>
    public TColgp_HArray2OfCirc2d(global::TColgp_HArray2OfCirc2d* nativeInstance)
        : base((global::Standard_Transient*) ((byte*) nativeInstance + 36))
    {
    }
    
    public global::TColgp_HArray2OfCirc2d* NativeInstance
        => _NativeInstance != null ? (global::TColgp_HArray2OfCirc2d*) ((byte*) _NativeInstance - 36) : null;

    /// <summary>
    /// Returns a view of this grid's own native array, not a copy; the wrapper borrows it.
    /// </summary>
    public TColgp_Array2OfCirc2d ChangeArray2()
    {
        // The pointer to the whole native object is reinterpreted as the array type, so the
        // returned wrapper refers to this object's memory.
        var __result0 = (NativeCirc2dHArray2*) NativeInstance;
        TColgp_Array2OfCirc2d __result2;
        if (__result0!=default(NativeCirc2dHArray2*))
        {
            __result2 = new TColgp_Array2OfCirc2d(ref *__result0);
        }
        else
        {
            // When there is no native pointer, the default value is returned in place of a
            // wrapper.
            __result2 = default(TColgp_Array2OfCirc2d);
        }
        var __result3 = __result2;
        GC.KeepAlive(this);
        return __result3;
    }

    public static int BeginPosition(int theRowLower, int theRowUpper, int theColLower, int theColUpper)
    {
        // Flat position of the first cell, width times first row plus first column: rows 1..3 and
        // columns 1..4 give width 4 and 4*1+1 = 5.
        return (theColUpper+-theColLower+1)*theRowLower+theColLower;
    }

    public static int LastPosition(int theRowLower, int theRowUpper, int theColLower, int theColUpper)
    {
        // Flat position of the last cell: with rows 1..3 and columns 1..4 it is 1+4*(3+1)-1 = 16,
        // so positions 5..16 cover all 12 cells.
        return theColLower+(theColUpper+-theColLower+1)*(theRowUpper+1)+-1;
    }

    public int Size()
    {
        // Total is columns times rows: 4 columns and 3 rows give 12.
        var __result0 = *(int*) ((byte*) NativeInstance + 32)**(int*) ((byte*) NativeInstance + 24);
        GC.KeepAlive(this);
        return __result0;
    }

    public int Length()
    {
        var __result0 = *(int*) ((byte*) NativeInstance + 32)**(int*) ((byte*) NativeInstance + 24);
        GC.KeepAlive(this);
        return __result0;
    }

    public int NbRows()
    {
        var __result0 = *(int*) ((byte*) NativeInstance + 24);
        GC.KeepAlive(this);
        return __result0;
    }

    public int NbColumns()
    {
        var __result0 = *(int*) ((byte*) NativeInstance + 32);
        GC.KeepAlive(this);
        return __result0;
    }

    public int RowLength()
    {
        var __result0 = *(int*) ((byte*) NativeInstance + 32);
        GC.KeepAlive(this);
        return __result0;
    }

    public int ColLength()
    {
        var __result0 = *(int*) ((byte*) NativeInstance + 24);
        GC.KeepAlive(this);
        return __result0;
    }

    public int LowerRow()
    {
        var __result0 = *(int*) ((byte*) NativeInstance + 20);
        GC.KeepAlive(this);
        return __result0;
    }

    public int UpperRow()
    {
        // The last row is derived: row lower 1 with 3 rows gives 1+3-1 = 3.
        var __result0 = *(int*) ((byte*) NativeInstance + 20)+*(int*) ((byte*) NativeInstance + 24)-1;
        GC.KeepAlive(this);
        return __result0;
    }

    public int LowerCol()
    {
        var __result0 = *(int*) ((byte*) NativeInstance + 28);
        GC.KeepAlive(this);
        return __result0;
    }

    public int UpperCol()
    {
        // The last column likewise: column lower 1 with 4 columns gives 4.
        var __result0 = *(int*) ((byte*) NativeInstance + 28)+*(int*) ((byte*) NativeInstance + 32)-1;
        GC.KeepAlive(this);
        return __result0;
    }

    public void Resize(int theRowLower, int theRowUpper, int theColLower, int theColUpper, bool theToCopyData)
    {
        Module1.ResizeHArray2OfCirc2d((NativeCirc2dHArray2*) NativeInstance, theRowLower, theRowUpper, theColLower, theColUpper, theToCopyData);
        GC.KeepAlive(this);
    }

    public bool IsEmpty()
    {
        // IsEmpty, Lower and Upper read the flat fields at 4 and 8, not the row and column counts
        // at 24 and 32.
        var __result0 = *(int*) ((byte*) NativeInstance + 8)==0;
        GC.KeepAlive(this);
        return __result0;
    }

    public int Lower()
    {
        var __result0 = *(int*) ((byte*) NativeInstance + 4);
        GC.KeepAlive(this);
        return __result0;
    }

    public int Upper()
    {
        var __result0 = *(int*) ((byte*) NativeInstance + 4)+*(int*) ((byte*) NativeInstance + 8)-1;
        GC.KeepAlive(this);
        return __result0;
    }

    public void UpdateLowerBound(int theLower)
    {
        *(int*) ((byte*) NativeInstance + 4)=theLower;
        GC.KeepAlive(this);
    }

    public void UpdateUpperBound(int theUpper)
    {
        *(int*) ((byte*) NativeInstance + 4)=theUpper+-*(int*) ((byte*) NativeInstance + 8)+1;
        GC.KeepAlive(this);
    }

    public bool IsDeletable()
    {
        var __result0 = *((byte*) NativeInstance + 16)!=0;
        GC.KeepAlive(this);
        return __result0;
    }

    public static TColgp_HArray2OfCirc2d CreateDowncasted(global::TColgp_HArray2OfCirc2d* instance)
    {
        return new TColgp_HArray2OfCirc2d(instance);
    }
}
