/*
 * Wraps native two-dimensional, sequence and handle-based one-dimensional containers of
 * single-precision floats so managed code can query and change them through raw native pointers.
 * Each wrapper keeps one native pointer in a base class together with an ownership flag, and
 * disposal or finalization deletes the native object only when that flag is set. Most accessors
 * read bounds and counts straight from fixed byte offsets in the native layout, and the rest hand
 * the pointer to `Module1` routines. Every accessor ends with `GC.KeepAlive(this)` so the
 * finalizer cannot free the native memory while a read or write through the pointer is still
 * running.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Runtime = System.Runtime;
using Collections = System.Collections.Generic;

namespace TELVIBEX.Occt {
  public abstract partial class NativeArray2Base2 : IDisposable {
    /// <summary>
    /// Native object this wrapper stands for; null once released or when built through the
    /// `InitMode` constructor, which is what `IsDisposed` tests.
    /// </summary>
    protected unsafe NativeArray2* _NativeInstance;
    /// <summary>
    /// True when this wrapper owns the native object and must delete it on release; false for
    /// wrappers over memory that someone else keeps alive.
    /// </summary>
    protected bool _DeleteOnFinalize;
    public enum InitMode : int {
      Uninitialized,
    }
    /// <summary>
    /// Both fields are first reset to their defaults and then overwritten, so the final state is
    /// exactly the caller's pointer and ownership flag.
    /// </summary>
    public unsafe NativeArray2Base2(NativeArray2* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) {
      _NativeInstance = null;
      _DeleteOnFinalize = true;
      _NativeInstance = instance;
      _DeleteOnFinalize = deleteOnFinalize;
    }
    /// <summary>
    /// Deletes the native object only if this wrapper owns it, then clears the pointer in every
    /// case so a second call (explicit `Dispose` followed by the finalizer, say) finds null and
    /// does nothing.
    /// </summary>
    unsafe private void ReleaseNative() {
      if (this != null && _NativeInstance != null) {
        if (_DeleteOnFinalize) {
          DeleteInstance();
        }
        _NativeInstance = null;
      }
    }
    /// <summary>
    /// True before a pointer was ever set or after release; the accessors below do not check this
    /// and would dereference a null pointer.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDisposed() {
      return this == null || _NativeInstance == null;
    }
    /// <summary>
    /// Two wrappers are equal when they point at the same native object, regardless of ownership.
    /// `IsInstanceOfType` is false for a null argument, so `Equals(null)` returns false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public override unsafe bool Equals(object obj) {
      if (GetType().IsInstanceOfType(obj)) {
        GC.KeepAlive(this);
        return _NativeInstance == ((NativeArray2Base2)obj)._NativeInstance;
      }
      return false;
    }
    /// <summary>
    /// Casting the pointer to `int` keeps only its low 32 bits on a 64-bit process; wrappers that
    /// are `Equals` share a pointer and so still hash alike.
    /// </summary>
    public override unsafe int GetHashCode() {
      return (int)_NativeInstance;
    }
    /// <summary>
    /// Both branches release in the same way, so the native object is freed whether disposal comes
    /// from user code or from the finalizer.
    /// </summary>
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) {
      if (disposing) {
        ReleaseNative();
      }
      else {
        ReleaseNative();
      }
    }
    public void Dispose() {
      Dispose(disposing: true);
      // After an explicit dispose the pointer is already null, so the finalizer would have nothing
      // to do and is skipped.
      GC.SuppressFinalize(this);
      GC.KeepAlive(this);
    }
    ~NativeArray2Base2() {
      Dispose(disposing: false);
    }
    /// <summary>
    /// Leaves the wrapper empty with ownership on, so `IsDisposed` is true until a pointer is
    /// assigned by other code.
    /// </summary>
    public unsafe NativeArray2Base2(NativeArray2Base2.InitMode init) {
      _NativeInstance = null;
      _DeleteOnFinalize = true;
    }
  }
  public sealed partial class TShort_Array2OfShortReal : NativeArray2Base2 {
    /// <summary>
    /// Wraps native storage passed by reference without taking ownership: disposing this wrapper
    /// never deletes it, and the storage must outlive the wrapper.
    /// </summary>
    public unsafe TShort_Array2OfShortReal(ref NativeArray2 nativeInstance) : base((NativeArray2*)System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), deleteOnFinalize: false) { }
    /// <summary>
    /// Takes ownership of a native object, so disposal or finalization deletes it.
    /// </summary>
    public unsafe TShort_Array2OfShortReal(NativeArray2* nativeInstance) : base(nativeInstance, deleteOnFinalize: true) { }
    public unsafe NativeArray2* NativeInstance { get { return _NativeInstance; } }
    /// <summary>
    /// Pure arithmetic from the bounds with no native access. Example with rows 1..3 and columns
    /// 1..4: the row width is 4, so the result is 4 * 1 + 1 = 5. `theRowUpper` is not used.
    /// </summary>
    public static int BeginPosition(int theRowLower, int theRowUpper, int theColLower, int theColUpper) {
      return (theColUpper - theColLower + 1) * theRowLower + theColLower;
    }
    /// <summary>
    /// Example with rows 1..3 and columns 1..4: 1 + 4 * (3 + 1) - 1 = 16. `theRowLower` is not
    /// used.
    /// </summary>
    public static int LastPosition(int theRowLower, int theRowUpper, int theColLower, int theColUpper) {
      return theColLower + (theColUpper - theColLower + 1) * (theRowUpper + 1) - 1;
    }
    /// <summary>
    /// Product of the column count at offset 32 and the row count at offset 24, for example 4
    /// columns by 3 rows give 12. `Length` computes the same value.
    /// </summary>
    public unsafe int Size() {
      {
        NativeArray2* r = _NativeInstance;
        int result = *(int*)((byte*)r + 32) * *(int*)((byte*)r + 24);
        GC.KeepAlive(this);
        return result;
      }
    }
    public unsafe int Length() {
      {
        NativeArray2* r = _NativeInstance;
        int result = *(int*)((byte*)r + 32) * *(int*)((byte*)r + 24);
        GC.KeepAlive(this);
        return result;
      }
    }
    /// <summary>
    /// The row count sits at offset 24 and the column count at offset 32; `ColLength` and
    /// `RowLength` read the same two fields.
    /// </summary>
    public unsafe int NbRows() {
      {
        int result = *(int*)((byte*)_NativeInstance + 24);
        GC.KeepAlive(this);
        return result;
      }
    }
    public unsafe int NbColumns() {
      {
        int result = *(int*)((byte*)_NativeInstance + 32);
        GC.KeepAlive(this);
        return result;
      }
    }
    public unsafe int RowLength() {
      {
        int result = *(int*)((byte*)_NativeInstance + 32);
        GC.KeepAlive(this);
        return result;
      }
    }
    public unsafe int ColLength() {
      {
        int result = *(int*)((byte*)_NativeInstance + 24);
        GC.KeepAlive(this);
        return result;
      }
    }
    /// <summary>
    /// The lower row is stored at offset 20 and the lower column at offset 28. Upper bounds are not
    /// stored but derived from lower bound plus count.
    /// </summary>
    public unsafe int LowerRow() {
      {
        int result = *(int*)((byte*)_NativeInstance + 20);
        GC.KeepAlive(this);
        return result;
      }
    }
    /// <summary>
    /// Example: lower row 1 with 3 rows gives 1 + 3 - 1 = 3; with 0 rows the result is one below
    /// the lower row.
    /// </summary>
    public unsafe int UpperRow() {
      {
        NativeArray2* r = _NativeInstance;
        int result = *(int*)((byte*)r + 20) + *(int*)((byte*)r + 24) - 1;
        GC.KeepAlive(this);
        return result;
      }
    }
    public unsafe int LowerCol() {
      {
        int result = *(int*)((byte*)_NativeInstance + 28);
        GC.KeepAlive(this);
        return result;
      }
    }
    public unsafe int UpperCol() {
      {
        NativeArray2* r = _NativeInstance;
        int result = *(int*)((byte*)r + 28) + *(int*)((byte*)r + 32) - 1;
        GC.KeepAlive(this);
        return result;
      }
    }
    /// <summary>
    /// Allocates 36 bytes of native memory and constructs a new native object in it; if
    /// construction throws, the finally block hands the memory to the unwind deleter so it is not
    /// leaked. A null allocation makes the method return null.
    /// </summary>
    public unsafe TShort_Array2OfShortReal Assign(TShort_Array2OfShortReal theOther) {
      NativeArray2* result;
      {
        NativeArray2* memory = (NativeArray2*)Module1.aipf(36u);
        bool constructed = false;
        try {
          result = memory != null ? Module1.agsj(memory) : null;
          constructed = true;
        }
        finally {
          if (!constructed) {
            Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>) &Module1.agvn, memory);
          }
        }
        // `arrr` is called with this object and the other only when they are different native
        // objects, so assigning an array to itself skips that call.
        NativeArray2* r = theOther._NativeInstance;
        NativeArray2* obj = _NativeInstance;
        if (r != obj) {
          Module1.arrr((NativeArray2Const*)obj, (NativeArray2Const*)r);
        }
        // A second `arrr` call goes from this object into the freshly built one, and the returned
        // wrapper owns that new object, not this one.
        if (obj != result) {
          Module1.arrr((NativeArray2Const*)result, (NativeArray2Const*)obj);
        }
        GC.KeepAlive(this);
        return result == null ? null : new TShort_Array2OfShortReal(result);
      }
    }
    /// <summary>
    /// Builds and guards a fresh native object exactly as `Assign` does, then passes this object
    /// and the other to `auyc` and, when the pointer it returns differs from the new object,
    /// applies `arrr` from it into the new one.
    /// </summary>
    public unsafe TShort_Array2OfShortReal Move(TShort_Array2OfShortReal theOther) {
      NativeArray2* result;
      {
        NativeArray2* memory = (NativeArray2*)Module1.aipf(36u);
        bool constructed = false;
        try {
          result = memory != null ? Module1.agsj(memory) : null;
          constructed = true;
        }
        finally {
          if (!constructed) {
            Module1.___CxxCallUnwindDelDtor((delegate*<void*, void>) &Module1.agvn, memory);
          }
        }
        NativeArray2* r = _NativeInstance;
        NativeArray2* q;
        NativeArray2* obj = theOther._NativeInstance;
        q = Module1.auyc(r, obj);
        if (q != result) {
          Module1.arrr((NativeArray2Const*)result, (NativeArray2Const*)q);
        }
        GC.KeepAlive(this);
        return result == null ? null : new TShort_Array2OfShortReal(result);
      }
    }
    /// <summary>
    /// Turns row and column into a zero-based flat offset: (row - lowerRow) * columnCount -
    /// lowerCol + col. Example with lower row 1, lower column 1 and 4 columns, cell (2, 3) gives 1
    /// * 4 - 1 + 3 = 6.
    /// </summary>
    public unsafe float Value(int theRow, int theCol) {
      {
        NativeArray2* r = _NativeInstance;
        // A row or column below its lower bound makes the sum negative, and the `uint` cast turns
        // it into a very large offset.
        uint q = (uint)((theRow - *(int*)((byte*)r + 20)) * *(int*)((byte*)r + 32) - *(int*)((byte*)r + 28) + theCol);
        float result = *Module1.auzq((NativeArray2Const*)r, q);
        GC.KeepAlive(this);
        return result;
      }
    }
    /// <summary>
    /// Uses the same offset formula as `Value` but reads through `arrs` instead of `auzq`; the
    /// float is returned by value, so changing the result does not write into the array.
    /// </summary>
    public unsafe float ChangeValue(int theRow, int theCol) {
      {
        NativeArray2* r = _NativeInstance;
        uint q = (uint)((theRow - *(int*)((byte*)r + 20)) * *(int*)((byte*)r + 32) - *(int*)((byte*)r + 28) + theCol);
        float result = *Module1.arrs((NativeArray2Const*)r, q);
        GC.KeepAlive(this);
        return result;
      }
    }
    /// <summary>
    /// The new row and column bounds and the copy flag are passed unchanged to the native routine;
    /// no bounds checks happen on this side.
    /// </summary>
    public unsafe void Resize(int theRowLower, int theRowUpper, int theColLower, int theColUpper, [MarshalAs(UnmanagedType.U1)] bool theToCopyData) {
      Module1.arrm(_NativeInstance, theRowLower, theRowUpper, theColLower, theColUpper, theToCopyData);
      GC.KeepAlive(this);
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsEmpty() {
      {
        // Emptiness is judged from the int at offset 8, the element count of the array's
        // one-dimensional view, not from the row or column counts.
        bool result = *(int*)((byte*)_NativeInstance + 8) == 0;
        GC.KeepAlive(this);
        return result;
      }
    }
    /// <summary>
    /// The flat view's lower bound sits at offset 4 and its count at offset 8; `Upper` is lower +
    /// count - 1, so for 12 elements from 1 it is 12.
    /// </summary>
    public unsafe int Lower() {
      {
        int result = *(int*)((byte*)_NativeInstance + 4);
        GC.KeepAlive(this);
        return result;
      }
    }
    public unsafe int Upper() {
      {
        NativeArray2Const* r = (NativeArray2Const*)_NativeInstance;
        int result = *(int*)((byte*)r + 4) + *(int*)((byte*)r + 8) - 1;
        GC.KeepAlive(this);
        return result;
      }
    }
    /// <summary>
    /// Overwrites only the stored lower bound; the count stays, so the upper bound moves with it.
    /// </summary>
    public unsafe void UpdateLowerBound(int theLower) {
      *(int*)((byte*)_NativeInstance + 4) = theLower;
      GC.KeepAlive(this);
    }
    /// <summary>
    /// Keeps the count and shifts the lower bound so that `Upper` equals `theUpper`. Example: count
    /// 5 and `theUpper` 10 store a lower bound of 10 - 5 + 1 = 6.
    /// </summary>
    public unsafe void UpdateUpperBound(int theUpper) {
      {
        NativeArray2Const* r = (NativeArray2Const*)_NativeInstance;
        *(int*)((byte*)r + 4) = theUpper - *(int*)((byte*)r + 8) + 1;
        GC.KeepAlive(this);
      }
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDeletable() {
      // Reads a single byte at offset 16 as a flag; any non-zero value counts as true.
      bool result = *((byte*)_NativeInstance + 16) != 0;
      GC.KeepAlive(this);
      return result;
    }
  }
  public abstract partial class NativeSequenceBase10 : IDisposable {
    /// <summary>
    /// Native sequence this wrapper stands for; cleared by release just as in the array base class.
    /// </summary>
    protected unsafe NativeSequence8* _NativeInstance;
    protected bool _DeleteOnFinalize;
    public enum InitMode : int {
      Uninitialized,
    }
    public unsafe NativeSequenceBase10(NativeSequence8* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) {
      _NativeInstance = null;
      _DeleteOnFinalize = true;
      _NativeInstance = instance;
      _DeleteOnFinalize = deleteOnFinalize;
    }
    unsafe private void ReleaseNative() {
      if (this != null && _NativeInstance != null) {
        if (_DeleteOnFinalize) {
          // `DeleteInstance` is called only for owned sequences; borrowed ones are merely
          // detached.
          DeleteInstance();
        }
        _NativeInstance = null;
      }
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDisposed() {
      return this == null || _NativeInstance == null;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public override unsafe bool Equals(object obj) {
      if (GetType().IsInstanceOfType(obj)) {
        GC.KeepAlive(this);
        return _NativeInstance == ((NativeSequenceBase10)obj)._NativeInstance;
      }
      return false;
    }
    public override unsafe int GetHashCode() {
      return (int)_NativeInstance;
    }
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) {
      if (disposing) {
        ReleaseNative();
      }
      else {
        ReleaseNative();
      }
    }
    public void Dispose() {
      Dispose(disposing: true);
      GC.SuppressFinalize(this);
      GC.KeepAlive(this);
    }
    ~NativeSequenceBase10() {
      Dispose(disposing: false);
    }
    /// <summary>
    /// Leaves the wrapper empty, so `IsDisposed` reports true until a pointer is assigned.
    /// </summary>
    public unsafe NativeSequenceBase10(NativeSequenceBase10.InitMode init) {
      _NativeInstance = null;
      _DeleteOnFinalize = true;
    }
  }
  /// <summary>
  /// Same ownership, equality and disposal scheme as the other base classes, but for native
  /// sequence iterators, and it supplies its own `DeleteInstance`.
  /// </summary>
  public abstract class NativeIteratorBase13 : IDisposable {
    protected unsafe NativeSequence8.Iterator* _NativeInstance;
    protected bool _DeleteOnFinalize;
    public enum InitMode : int {
      Uninitialized,
    }
    /// <summary>
    /// Frees the iterator with `Module1.delete` and clears the pointer so the release step cannot
    /// free it twice.
    /// </summary>
    protected virtual unsafe void DeleteInstance() {
      NativeSequence8.Iterator* obj = _NativeInstance;
      if (obj != null) {
        Module1.delete(obj, 8u);
        _NativeInstance = null;
      }
    }
    public unsafe NativeIteratorBase13(NativeSequence8.Iterator* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize) {
      _NativeInstance = null;
      _DeleteOnFinalize = true;
      _NativeInstance = instance;
      _DeleteOnFinalize = deleteOnFinalize;
    }
    unsafe private void ReleaseNative() {
      if (this != null && _NativeInstance != null) {
        if (_DeleteOnFinalize) {
          DeleteInstance();
        }
        _NativeInstance = null;
      }
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDisposed() {
      return this == null || _NativeInstance == null;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public override unsafe bool Equals(object obj) {
      if (GetType().IsInstanceOfType(obj)) {
        GC.KeepAlive(this);
        return _NativeInstance == ((NativeIteratorBase13)obj)._NativeInstance;
      }
      return false;
    }
    public override unsafe int GetHashCode() {
      return (int)_NativeInstance;
    }
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) {
      if (disposing) {
        ReleaseNative();
      }
      else {
        ReleaseNative();
      }
    }
    public void Dispose() {
      Dispose(disposing: true);
      GC.SuppressFinalize(this);
      GC.KeepAlive(this);
    }
    ~NativeIteratorBase13() {
      Dispose(disposing: false);
    }
    public unsafe NativeIteratorBase13(NativeIteratorBase13.InitMode init) {
      _NativeInstance = null;
      _DeleteOnFinalize = true;
    }
  }
  public sealed class TShort_SequenceOfShortReal : NativeSequenceBase10, IFloatList {
    /// <summary>
    /// Borrowing constructor: the sequence is not deleted when this wrapper is disposed.
    /// </summary>
    public unsafe TShort_SequenceOfShortReal(ref NativeSequence8 nativeInstance) : base((NativeSequence8*)System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), deleteOnFinalize: false) { }
    public unsafe TShort_SequenceOfShortReal(NativeSequence8* nativeInstance) : base(nativeInstance, deleteOnFinalize: true) { }
    public unsafe NativeSequence8* NativeInstance { get { return _NativeInstance; } }
    /// <summary>
    /// The getter returns a copy of the first element; the setter writes through the pointer `aqps`
    /// returns, so assignment changes the native sequence in place.
    /// </summary>
    public unsafe float ChangeFirst {
      get {
        float result = *Module1.aqps(_NativeInstance);
        GC.KeepAlive(this);
        return result;
      }
      set {
        *Module1.aqps(_NativeInstance) = value;
        GC.KeepAlive(this);
      }
    }
    /// <summary>
    /// Same pattern as `ChangeFirst` for the last element, through `aqpr`.
    /// </summary>
    public unsafe float ChangeLast {
      get {
        float result = *Module1.aqpr(_NativeInstance);
        GC.KeepAlive(this);
        return result;
      }
      set {
        *Module1.aqpr(_NativeInstance) = value;
        GC.KeepAlive(this);
      }
    }
    /// <summary>
    /// The element count is stored at offset 24; `Length`, `Upper`, `IsEmpty` and the enumerators
    /// all read that same field.
    /// </summary>
    public unsafe int Size() {
      {
        int result = *(int*)((byte*)_NativeInstance + 24);
        GC.KeepAlive(this);
        return result;
      }
    }
    public unsafe int Length() {
      {
        int result = *(int*)((byte*)_NativeInstance + 24);
        GC.KeepAlive(this);
        return result;
      }
    }
    /// <summary>
    /// Sequences are indexed from 1 here, so `Upper` equals the count, and an empty sequence has
    /// `Upper` 0, one below `Lower`.
    /// </summary>
    public int Lower() {
      GC.KeepAlive(this);
      return 1;
    }
    public unsafe int Upper() {
      {
        int result = *(int*)((byte*)_NativeInstance + 24);
        GC.KeepAlive(this);
        return result;
      }
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsEmpty() {
      {
        bool result = *(int*)((byte*)_NativeInstance + 24) == 0;
        GC.KeepAlive(this);
        return result;
      }
    }
    public unsafe void Reverse() {
      Module1.aivi((NCollection_BaseSequence*)_NativeInstance);
      GC.KeepAlive(this);
    }
    public unsafe void Exchange(int I, int J) {
      Module1.aivj((NCollection_BaseSequence*)_NativeInstance, I, J);
      GC.KeepAlive(this);
    }
    /// <summary>
    /// First calls `agvb` with the target sequence and the header located 4 bytes into this
    /// sequence, then `aivn` with this sequence, the index and the target.
    /// </summary>
    public unsafe void Split(int theIndex, TShort_SequenceOfShortReal theSeq) {
      NativeSequence8* r;
      NativeSequence8* obj = theSeq._NativeInstance;
      r = _NativeInstance;
      Module1.agvb(obj, (opencascade.NativeSequenceHeader*)((byte*)r + 4));
      Module1.aivn((NCollection_BaseSequence*)r, theIndex, (NCollection_BaseSequence*)obj);
      GC.KeepAlive(this);
    }
    public unsafe float First() {
      float result = *Module1.arrl(_NativeInstance);
      GC.KeepAlive(this);
      return result;
    }
    public unsafe float Last() {
      float result = *Module1.arrk(_NativeInstance);
      GC.KeepAlive(this);
      return result;
    }
    /// <summary>
    /// `Value` reads through `arrj` and `ChangeValue` through `arri`; both return a copy of the
    /// float, so neither result writes back into the sequence.
    /// </summary>
    public unsafe float Value(int theIndex) {
      float result = *Module1.arrj(_NativeInstance, theIndex);
      GC.KeepAlive(this);
      return result;
    }
    public unsafe float ChangeValue(int theIndex) {
      float result = *Module1.arri(_NativeInstance, theIndex);
      GC.KeepAlive(this);
      return result;
    }
    /// <summary>
    /// The count is read before the enumerator is created, so the range passed is fixed at 1 to the
    /// count at that moment. An empty sequence gives the range 1 to 0.
    /// </summary>
    public unsafe Collections.IEnumerator<float> GetEnumerator() {
      int r = *(int*)((byte*)_NativeInstance + 24);
      GC.KeepAlive(this);
      GC.KeepAlive(this);
      return new ShortRealSequenceEnumerator(this, 1, r);
    }
    public unsafe IEnumerator GetEnumerator2() {
      int r = *(int*)((byte*)_NativeInstance + 24);
      GC.KeepAlive(this);
      GC.KeepAlive(this);
      return new ShortRealSequenceEnumerator(this, 1, r);
    }
    /// <summary>
    /// The non-generic `IEnumerable` entry point is routed through `GetEnumerator2`, which builds
    /// the same enumerator over 1 to the count.
    /// </summary>
    IEnumerator System.Collections.IEnumerable.GetEnumerator() {
      return GetEnumerator2();
    }
    public sealed class Iterator : NativeIteratorBase13 {
      /// <summary>
      /// Wraps an iterator held elsewhere without ownership; the pointer constructor below takes
      /// ownership and frees it with `Module1.delete` on release.
      /// </summary>
      public unsafe Iterator(ref NativeSequence8.Iterator nativeInstance) : base((NativeSequence8.Iterator*)System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), deleteOnFinalize: false) { }
      public unsafe Iterator(NativeSequence8.Iterator* nativeInstance) : base(nativeInstance, deleteOnFinalize: true) { }
      public unsafe NativeSequence8.Iterator* NativeInstance { get { return _NativeInstance; } }
      [return: MarshalAs(UnmanagedType.U1)]
      public unsafe bool More() {
        {
          // The first int of the native iterator decides whether more elements remain: non-zero
          // means more.
          bool result = *((int*)_NativeInstance) != 0;
          GC.KeepAlive(this);
          return result;
        }
      }
      [return: MarshalAs(UnmanagedType.U1)]
      public unsafe bool IsEqual(TShort_SequenceOfShortReal.Iterator theOther) {
        {
          // Two iterators count as equal when their first ints match, even if they come from
          // different wrapper objects.
          bool result = *((int*)_NativeInstance) == *(int*)theOther._NativeInstance;
          GC.KeepAlive(this);
          return result;
        }
      }
      /// <summary>
      /// Same instance is true and null is false; otherwise the other object must be of this type,
      /// and since the class is sealed the subclass test never adds a match. Equality then uses the
      /// same first-int comparison as `IsEqual`.
      /// </summary>
      [return: MarshalAs(UnmanagedType.U1)]
      public sealed unsafe override bool Equals(object obj) {
        if (object.ReferenceEquals(this, obj)) {
          return true;
        }
        if (object.ReferenceEquals(null, obj)) {
          GC.KeepAlive(this);
          return false;
        }
        Type one = GetType();
        Type tc = obj.GetType();
        if (!one.Equals(tc) && !tc.IsSubclassOf(one)) {
          GC.KeepAlive(this);
          return false;
        }
        TShort_SequenceOfShortReal.Iterator other = (TShort_SequenceOfShortReal.Iterator)obj;
        bool result = *((int*)_NativeInstance) == *(int*)other._NativeInstance;
        GC.KeepAlive(this);
        return result;
      }
    }
  }
  public sealed partial class TShort_HArray1OfShortReal : Standard_Transient, IFloatList {
    /// <summary>
    /// The base class keeps a pointer to the transient part, which starts 20 bytes into the native
    /// array object, so the constructor adds 20 before storing it.
    /// </summary>
    public unsafe TShort_HArray1OfShortReal(global::TShort_HArray1OfShortReal* nativeInstance) : base((global::Standard_Transient*)((byte*)nativeInstance + 20)) { }
    /// <summary>
    /// Subtracts the same 20 bytes to recover the full native array pointer; a null stored pointer
    /// stays null instead of becoming an invalid address.
    /// </summary>
    public unsafe global::TShort_HArray1OfShortReal* NativeInstance {
      get {
        {
          global::Standard_Transient* r = _NativeInstance;
          return (global::TShort_HArray1OfShortReal*)(r != null ? (byte*)r - 20 : null);
        }
      }
    }
    /// <summary>
    /// The element count is read from offset 8 of the full object; `Length` and `IsEmpty` use the
    /// same field.
    /// </summary>
    public unsafe int Size() {
      {
        global::TShort_HArray1OfShortReal* r = NativeInstance;
        int result = *(int*)((byte*)r + 8);
        GC.KeepAlive(this);
        return result;
      }
    }
    public unsafe int Length() {
      {
        global::TShort_HArray1OfShortReal* r = NativeInstance;
        int result = *(int*)((byte*)r + 8);
        GC.KeepAlive(this);
        return result;
      }
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsEmpty() {
      {
        global::TShort_HArray1OfShortReal* r = NativeInstance;
        bool result = *(int*)((byte*)r + 8) == 0;
        GC.KeepAlive(this);
        return result;
      }
    }
    /// <summary>
    /// The lower bound sits at offset 4. `Upper` is lower + count - 1, for example lower 1 with 5
    /// elements gives 5, and an empty array gives one below the lower bound.
    /// </summary>
    public unsafe int Lower() {
      {
        global::TShort_HArray1OfShortReal* r = NativeInstance;
        int result = *(int*)((byte*)r + 4);
        GC.KeepAlive(this);
        return result;
      }
    }
    public unsafe int Upper() {
      {
        global::TShort_HArray1OfShortReal* r = NativeInstance;
        int result = *(int*)((byte*)r + 4) + *(int*)((byte*)r + 8) - 1;
        GC.KeepAlive(this);
        return result;
      }
    }
    /// <summary>
    /// The index is passed unchanged to `arrq` (for `Value`) or `arrp` (for `ChangeValue`); no
    /// bounds check is made here, and both return the float by value.
    /// </summary>
    public unsafe float Value(int theIndex) {
      {
        global::TShort_HArray1OfShortReal* r = NativeInstance;
        float result = *Module1.arrq((NativeArray2Const*)r, theIndex);
        GC.KeepAlive(this);
        return result;
      }
    }
    public unsafe float ChangeValue(int theIndex) {
      {
        global::TShort_HArray1OfShortReal* r = NativeInstance;
        float result = *Module1.arrp((NativeArray2Const*)r, theIndex);
        GC.KeepAlive(this);
        return result;
      }
    }
    public unsafe void UpdateLowerBound(int theLower) {
      {
        global::TShort_HArray1OfShortReal* r = NativeInstance;
        *(int*)((byte*)r + 4) = theLower;
        GC.KeepAlive(this);
      }
    }
    /// <summary>
    /// Keeps the count and stores theUpper - count + 1 as the new lower bound, for example count 5
    /// and upper 10 give lower 6.
    /// </summary>
    public unsafe void UpdateUpperBound(int theUpper) {
      {
        global::TShort_HArray1OfShortReal* r = NativeInstance;
        *(int*)((byte*)r + 4) = theUpper - *(int*)((byte*)r + 8) + 1;
        GC.KeepAlive(this);
      }
    }
    /// <summary>
    /// Forwards the new bounds and the copy flag to the native resize routine for this array.
    /// </summary>
    public unsafe void Resize(int theLower, int theUpper, [MarshalAs(UnmanagedType.U1)] bool theToCopyData) {
      {
        global::TShort_HArray1OfShortReal* r = NativeInstance;
        Module1.arrn((NativeArray2Const*)r, theLower, theUpper, theToCopyData);
        GC.KeepAlive(this);
      }
    }
    /// <summary>
    /// Same single-byte flag at offset 16 as in the two-dimensional wrapper.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDeletable() {
      {
        global::TShort_HArray1OfShortReal* r = NativeInstance;
        bool result = *((byte*)r + 16) != 0;
        GC.KeepAlive(this);
        return result;
      }
    }
    /// <summary>
    /// Simply builds a wrapper around the given pointer with the same 20-byte adjustment as the
    /// constructor.
    /// </summary>
    public static unsafe TShort_HArray1OfShortReal CreateDowncasted(global::TShort_HArray1OfShortReal* instance) {
      return new TShort_HArray1OfShortReal(instance);
    }
    /// <summary>
    /// Unlike the sequence, this array enumerates from its own lower bound to its upper bound,
    /// reading both when the enumerator is created.
    /// </summary>
    public Collections.IEnumerator<float> GetEnumerator() {
      return new ShortRealSequenceEnumerator(this, Lower(), Upper());
    }
    public IEnumerator GetEnumerator2() {
      return new ShortRealSequenceEnumerator(this, Lower(), Upper());
    }
    IEnumerator System.Collections.IEnumerable.GetEnumerator() {
      return GetEnumerator2();
    }
  }
}
