/*
 * Reads a native two-dimensional grid in place through fixed header offsets: flat lower bound at
 * 4, flat count at 8, a flag byte at 16, lower row at 20, row count at 24, lower column at 28 and
 * column count at 32. The managed side keeps only the base pointer, so every accessor recomputes
 * NativeInstance and reads live memory, and each ends with GC.KeepAlive so the wrapper stays
 * reachable through the native access. Resizing is handed to Module1, and later reads see its
 * result because nothing is cached here.
 */
using System;

namespace TELVIBEX.Occt;

public sealed unsafe partial class TColgp_HArray2OfDir : Standard_Transient
{
    /// <summary>
    /// This grid's transient base begins 36 bytes into the native object; NativeInstance steps back
    /// by the same amount.
    /// </summary>
    public TColgp_HArray2OfDir(global::TColgp_HArray2OfDir* nativeInstance)
        : base((global::Standard_Transient*) ((byte*) nativeInstance + 36))
    {
    }
    
    /// <summary>
    /// Null when the base holds no pointer, otherwise the base address moved back 36 bytes; the
    /// accessors below dereference it with no null check.
    /// </summary>
    public global::TColgp_HArray2OfDir* NativeInstance
        => _NativeInstance != null ? (global::TColgp_HArray2OfDir*) ((byte*) _NativeInstance - 36) : null;

    /// <summary>
    /// Wraps this grid's own native array without owning it, so edits to the result land in this
    /// grid.
    /// </summary>
    public TColgp_Array2OfDir ChangeArray2()
    {
        var __result0 = (NativeDirHArray2*) NativeInstance;
        TColgp_Array2OfDir __result2;
        // A null native pointer yields the default wrapper instead of being dereferenced.
        if (__result0!=default(NativeDirHArray2*))
        {
            __result2 = new TColgp_Array2OfDir(ref *__result0);
        }
        else
        {
            __result2 = default(TColgp_Array2OfDir);
        }
        var __result3 = __result2;
        // Keeps this wrapper reachable until the borrowed view has been built over its memory.
        GC.KeepAlive(this);
        return __result3;
    }

    /// <summary>
    /// Rows 0..1 and cols 0..4 give row length 5 and begin 5*0+0 = 0.
    /// </summary>
    public static int BeginPosition(int theRowLower, int theRowUpper, int theColLower, int theColUpper)
    {
        return (theColUpper+-theColLower+1)*theRowLower+theColLower;
    }

    /// <summary>
    /// The same bounds give 0+5*2-1 = 9, so the grid spans flat indices 0..9.
    /// </summary>
    public static int LastPosition(int theRowLower, int theRowUpper, int theColLower, int theColUpper)
    {
        return theColLower+(theColUpper+-theColLower+1)*(theRowUpper+1)+-1;
    }

    public int Size()
    {
        // Row length times column length: 2 rows of 5 give 10.
        var __result0 = *(int*) ((byte*) NativeInstance + 32)**(int*) ((byte*) NativeInstance + 24);
        GC.KeepAlive(this);
        return __result0;
    }

    public int Length()
    {
        // Reads the same two fields as Size, so both always agree.
        var __result0 = *(int*) ((byte*) NativeInstance + 32)**(int*) ((byte*) NativeInstance + 24);
        GC.KeepAlive(this);
        return __result0;
    }

    public int NbRows()
    {
        // NbRows and ColLength read the same field at 24, while NbColumns and RowLength both read
        // 32.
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
        // Lower row 0 with 2 rows gives upper row 1; zero rows give the lower row minus one.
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
        // Lower column 0 with 5 columns gives upper column 4.
        var __result0 = *(int*) ((byte*) NativeInstance + 28)+*(int*) ((byte*) NativeInstance + 32)-1;
        GC.KeepAlive(this);
        return __result0;
    }

    public void Resize(int theRowLower, int theRowUpper, int theColLower, int theColUpper, bool theToCopyData)
    {
        // Row, column and flat fields are all read back fresh on the next call, so no wrapper
        // state needs updating after this.
        Module1.ResizeHArray2OfDir((NativeDirHArray2*) NativeInstance, theRowLower, theRowUpper, theColLower, theColUpper, theToCopyData);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Checks the flat element count, which Lower and Upper also use.
    /// </summary>
    public bool IsEmpty()
    {
        var __result0 = *(int*) ((byte*) NativeInstance + 8)==0;
        GC.KeepAlive(this);
        return __result0;
    }

    public int Lower()
    {
        // The flat bounds at 4 and 8 are separate from the row and column fields: flat lower 0
        // with count 10 gives Upper 9.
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

    /// <summary>
    /// Writes only the flat lower bound; the row and column fields at 20 and 28 keep their values.
    /// </summary>
    public void UpdateLowerBound(int theLower)
    {
        *(int*) ((byte*) NativeInstance + 4)=theLower;
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Keeps the flat count and solves lower from it: count 10 and upper 12 set lower to 3.
    /// </summary>
    public void UpdateUpperBound(int theUpper)
    {
        *(int*) ((byte*) NativeInstance + 4)=theUpper+-*(int*) ((byte*) NativeInstance + 8)+1;
        GC.KeepAlive(this);
    }

    public bool IsDeletable()
    {
        // Any nonzero byte at offset 16 reads as true.
        var __result0 = *((byte*) NativeInstance + 16)!=0;
        GC.KeepAlive(this);
        return __result0;
    }

    public static TColgp_HArray2OfDir CreateDowncasted(global::TColgp_HArray2OfDir* instance)
    {
        // Each call builds a new wrapper, so two calls on one pointer give two distinct objects
        // over the same native grid.
        return new TColgp_HArray2OfDir(instance);
    }
}
