/*
 * Exposes a native one-dimensional colour array to managed code by reading its header directly.
 * The wrapper passes the Standard_Transient base a pointer 20 bytes into the native block, and
 * each accessor steps back 20 bytes to reach the header, where the lower bound sits at offset 4,
 * the length at 8 and a flag byte at 16. Reads and bound updates touch those fields in place,
 * while SetValue and Resize go through native calls. Enumeration walks Lower to Upper with
 * ColorEnumerator.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
  public sealed partial class Quantity_HArray1OfColor : Standard_Transient, IQuantityColorList
  {
      /// <summary>
      /// Item theIndex of the data block whose address the header keeps at 12 (items follow one
      /// another from the lower bound at 4). No range check is made.
      /// The item is copied into a new native block of its own, so the wrapper does not point into
      /// this collection.
      /// </summary>
      public unsafe Quantity_Color Value(int theIndex)
      {
          byte* __header = (byte*)NativeInstance;
          // For example, with lower bound 1 and theIndex 3 the item starts 24 bytes past the data
          // address.
          byte* __item = (byte*)*(uint*)(__header + 12) + 12 * (theIndex - *(int*)(__header + 4));
          var __copy = (global::Quantity_Color*)Module1.@new(12u);
          Buffer.MemoryCopy(__item, __copy, 12, 12);
          GC.KeepAlive(this);
          return new Quantity_Color(__copy);
      }

    /// <summary>
    /// The base stores the address of the transient part inside the block, 20 bytes in;
    /// NativeInstance and the accessors undo this shift.
    /// </summary>
    public unsafe Quantity_HArray1OfColor(global::Quantity_HArray1OfColor* nativeInstance)
      : base((global::Standard_Transient*) ((byte*) nativeInstance + 20))
    {
    }

    public unsafe global::Quantity_HArray1OfColor* NativeInstance
    {
      get
      {
        global::Standard_Transient* nativeInstance = this._NativeInstance;
        // A null base pointer stays null rather than turning into an address 20 bytes below zero.
        return nativeInstance != null ? (global::Quantity_HArray1OfColor*) ((byte*) nativeInstance - 20) : null;
      }
    }

    public unsafe int Size()
    {
      global::Standard_Transient* nativeInstance = this._NativeInstance;
      byte* array = nativeInstance != null ? (byte*) nativeInstance - 20 : null;
      int size = *(int*) (array + 8);
      System.GC.KeepAlive(this);
      return size;
    }

    public unsafe int Length()
    {
      global::Standard_Transient* nativeInstance = this._NativeInstance;
      byte* array = nativeInstance != null ? (byte*) nativeInstance - 20 : null;
      // Same field as Size, so Size and Length always return the same number.
      int length = *(int*) (array + 8);
      System.GC.KeepAlive(this);
      return length;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsEmpty()
    {
      global::Standard_Transient* nativeInstance = this._NativeInstance;
      byte* array = nativeInstance != null ? (byte*) nativeInstance - 20 : null;
      int length = *(int*) (array + 8);
      System.GC.KeepAlive(this);
      return length == 0;
    }

    public unsafe int Lower()
    {
      global::Standard_Transient* nativeInstance = this._NativeInstance;
      byte* array = nativeInstance != null ? (byte*) nativeInstance - 20 : null;
      int lower = *(int*) (array + 4);
      System.GC.KeepAlive(this);
      return lower;
    }

    public unsafe int Upper()
    {
      global::Standard_Transient* nativeInstance = this._NativeInstance;
      byte* array = nativeInstance != null ? (byte*) nativeInstance - 20 : null;
      // Upper is lower plus length minus one: lower 1 and length 5 give 5, and an empty array with
      // lower 1 gives 0, one below Lower.
      int upper = *(int*) (array + 4) + *(int*) (array + 8) - 1;
      System.GC.KeepAlive(this);
      return upper;
    }

    public unsafe void SetValue(int theIndex, Quantity_Color theItem)
    {
      global::Standard_Transient* nativeInstance = this._NativeInstance;
      ArrayBlock* thisPtr = nativeInstance != null ? (ArrayBlock*) ((byte*) nativeInstance - 20) : null;
      global::Quantity_Color* nativeInstance1 = theItem.NativeInstance;
      Module1.aplu(thisPtr, theIndex, nativeInstance1);
      System.GC.KeepAlive(this);
    }

    public unsafe void UpdateLowerBound(int theLower)
    {
      global::Standard_Transient* nativeInstance = this._NativeInstance;
      byte* array = nativeInstance != null ? (byte*) nativeInstance - 20 : null;
      *(int*) (array + 4) = theLower;
      System.GC.KeepAlive(this);
    }

    public unsafe void UpdateUpperBound(int theUpper)
    {
      global::Standard_Transient* nativeInstance = this._NativeInstance;
      byte* array = nativeInstance != null ? (byte*) nativeInstance - 20 : null;
      *(int*) (array + 4) = theUpper - *(int*) (array + 8) + 1;
      System.GC.KeepAlive(this);
    }

    public unsafe void Resize(int theLower, int theUpper, [MarshalAs(UnmanagedType.U1)] bool theToCopyData)
    {
      global::Standard_Transient* nativeInstance = this._NativeInstance;
      ArrayBlock* thisPtr = nativeInstance != null ? (ArrayBlock*) ((byte*) nativeInstance - 20) : null;
      // Unlike the bound updates, resizing goes to Module1.aplt with the header pointer and the
      // copy flag.
      Module1.aplt(thisPtr, theLower, theUpper, theToCopyData);
      System.GC.KeepAlive(this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDeletable()
    {
      global::Standard_Transient* nativeInstance = this._NativeInstance;
      byte* array = nativeInstance != null ? (byte*) nativeInstance - 20 : null;
      // The byte at offset 16 is the deletable isDeletable, and any nonzero value reads as true.
      bool isDeletable = *(array + 16) > (byte) 0;
      System.GC.KeepAlive(this);
      return isDeletable;
    }

    public static unsafe Quantity_HArray1OfColor CreateDowncasted(global::Quantity_HArray1OfColor* instance)
    {
      return new Quantity_HArray1OfColor(instance);
    }

    public IEnumerator<Quantity_Color> GetEnumerator()
    {
      // Lower and Upper are read once, when the enumerator is made.
      return new ColorEnumerator(this, this.Lower(), this.Upper());
    }

    public IEnumerator GetEnumerator2()
    {
      return new ColorEnumerator(this, this.Lower(), this.Upper());
    }

    /// <summary>
    /// The non-generic path builds the same enumerator through GetEnumerator2.
    /// </summary>
    IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator2();
  }
}
