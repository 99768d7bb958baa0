namespace TELVIBEX.Occt;
/// <summary>
/// Forward-only enumerator over the indices lower..upper inclusive. It fetches each item through
/// Value on the list it was given. The bounds are fixed at construction, so items appended later
/// are not visited.
/// </summary>
public class SequenceOfPntEnumerator : global::System.Collections.Generic.IEnumerator<TColgp_HSequenceOfPnt>
{
  private ITColgpHSequenceOfPntList _Enumerable;
  private int _CurrentIndex;
  private int _UpperIndex;
  public SequenceOfPntEnumerator(ITColgpHSequenceOfPntList enumerable, int lower, int upper)
  {
    _Enumerable = enumerable;
    // Starts one below lower so that the first MoveNext lands on lower. With upper below lower,
    // e.g. lower 1 and upper 0 for an empty list, MoveNext returns false at once.
    _CurrentIndex = lower - 1;
    _UpperIndex = upper;
  }
  [return: global::System.Runtime.InteropServices.MarshalAsAttribute( global::System.Runtime.InteropServices.UnmanagedType.U1 )]
  public virtual bool MoveNext()
  {
    // The index stops at upper and never passes it. Once MoveNext returns false, the index stays
    // where it was and Current keeps reading that same index.
    int current = _CurrentIndex;
    if( current < _UpperIndex )
    {
      _CurrentIndex = current + 1;
      return true;
    }
    return false;
  }
  public virtual void Reset()
  {
    // foreach still works. Anything that rewinds the enumerator for a second pass gets
    // NotSupportedException and has to ask the list for a new one.
    throw new global::System.NotSupportedException();
  }
  public virtual TColgp_HSequenceOfPnt Current
  {
    get
    {
      // The index is not checked here. Before the first MoveNext it is lower - 1, and that value
      // is passed to Value unchanged.
      TColgp_HSequenceOfPnt result = _Enumerable.Value( _CurrentIndex );
      // Keeps the enumerator, and through it the list, reachable until Value has returned.
      global::System.GC.KeepAlive(this);
      return result;
    }
  }

  object global::System.Collections.IEnumerator.Current
  {
    get
    {
      TColgp_HSequenceOfPnt result = _Enumerable.Value( _CurrentIndex );
      global::System.GC.KeepAlive(this);
      return result;
    }
  }

  /// <summary>
  /// Nothing to release. The enumerator holds only a managed reference, and disposing it leaves the
  /// list untouched.
  /// </summary>
  protected virtual void Dispose(bool disposing)
  {
  }
  public void Dispose()
  {
    Dispose( true);
    global::System.GC.SuppressFinalize(this);
    global::System.GC.KeepAlive(this);
  }
}
/// <summary>
/// Same index walk as SequenceOfPntEnumerator, over a selection list. The same bounds, end-of-range
/// and Reset rules apply.
/// </summary>
public class SelectionEnumerator : global::System.Collections.Generic.IEnumerator<SelectMgr_Selection>
{
  private ISelectMgrSelectionList _Enumerable;
  private int _CurrentIndex;
  private int _UpperIndex;
  public SelectionEnumerator(ISelectMgrSelectionList enumerable, int lower, int upper)
  {
    _Enumerable = enumerable;
    _CurrentIndex = lower - 1;
    _UpperIndex = upper;
  }
  [return: global::System.Runtime.InteropServices.MarshalAsAttribute( global::System.Runtime.InteropServices.UnmanagedType.U1 )]
  public virtual bool MoveNext()
  {
    int current = _CurrentIndex;
    if( current < _UpperIndex )
    {
      _CurrentIndex = current + 1;
      return true;
    }
    return false;
  }
  public virtual void Reset()
  {
    throw new global::System.NotSupportedException();
  }
  public virtual SelectMgr_Selection Current
  {
    get
    {
      SelectMgr_Selection result = _Enumerable.Value( _CurrentIndex );
      global::System.GC.KeepAlive(this);
      return result;
    }
  }

  object global::System.Collections.IEnumerator.Current
  {
    get
    {
      SelectMgr_Selection result = _Enumerable.Value( _CurrentIndex );
      global::System.GC.KeepAlive(this);
      return result;
    }
  }

  protected virtual void Dispose(bool disposing)
  {
  }
  public void Dispose()
  {
    Dispose( true);
    global::System.GC.SuppressFinalize(this);
    global::System.GC.KeepAlive(this);
  }
}
/// <summary>
/// Wrapper over a native box tree. Ownership follows the deleteOnFinalize flag given to the base
/// class.
/// </summary>
public sealed class ShapeAnalysis_BoxBndTree : NativeObjectHandle
{
  /// <summary>
  /// Creates a non-owning wrapper around an existing native object.<br />
  /// The object is found at the native address denoted by this pointer.<br />
  /// The .NET wrapper does not own the native object, so it will not
  /// delete the native object upon finalization.<br />
  /// The caller of this constructor is responsible for releasing the native object.<br />
  /// This constructor is used for returning null when the native function returns a null pointer.<br />
  /// You should not use this constructor directly, as the returned object is not managed by the .NET garbage collector.<br />
  /// </summary>
  public unsafe ShapeAnalysis_BoxBndTree(BndBoxTreeNative* nativeInstance)
  : base( nativeInstance, false )
 {
  // No code in constructor body.
 }

  /// <summary>
  /// Creates a wrapper around an existing native object.<br />
  /// The object is found at the native address denoted by this pointer.<br />
  /// If deleteOnFinalize is true, the .NET wrapper becomes an owner of the native object and deletes it upon finalization.<br />
  /// This constructor would be useful for adopting the native object whose lifetime is transferred.<br />
  /// You should not use this constructor directly at all, as the returned object is not managed by the .NET garbage collector.<br />
  /// </summary>
  public unsafe ShapeAnalysis_BoxBndTree(BndBoxTreeNative* nativeInstance, bool deleteOnFinalize)
  : base( nativeInstance, deleteOnFinalize )
 {
  // No code in constructor body.
 }

  /// <summary>
  /// Returns the address of native instance that this .NET wrapper denotes.
  /// This value may by IntPtr.Zero if and only if
  /// this .NET object was not successfully constructed.
  /// </summary>
  public unsafe BndBoxTreeNative* NativeInstance
  {
    get
    {
      return _NativeInstance;
    }
  } // end property NativeInstance

  /// <summary>
  /// Returns True if object is empty.
  /// </summary>
  /// <exception cref="global::System.NullReferenceException">Thrown when the '_NativeInstance' parameter is null.</exception>
  /// <exception cref="global::System.AccessViolationException">Thrown when the runtime is unable to read from or write to the specified '_NativeInstance' parameter.</exception>
  [return: global::System.Runtime.InteropServices.MarshalAsAttribute( global::System.Runtime.InteropServices.UnmanagedType.U1 )]
  public unsafe bool IsEmpty()
  {
    // Reads an int straight from native memory at a fixed offset instead of calling native code,
    // so it has to match the native layout. A null or disposed wrapper faults on this read.
    bool result = *(int*)((nint)_NativeInstance + 4) == 0;
    // Placed after the read so the wrapper cannot be finalized, and an owned native object freed,
    // while the raw pointer is still being dereferenced. Without it the GC may collect this as
    // soon as the field has been loaded.
    global::System.GC.KeepAlive(this);
    return (byte)(result ? 1 : 0) != 0;
  } // end method 'IsEmpty'
} // end class ShapeAnalysis_BoxBndTree
public abstract partial class NativeHandle8 : global::System.IDisposable
{
  /// <summary>
  /// Holds the native map pointer and whether this wrapper owns it. Derived classes add the typed
  /// API on top.
  /// </summary>
  protected unsafe NativeDataMap5* _NativeInstance;
  /// <summary>
  /// Indicates whether the underlying native object
  /// shall be released when the .NET wrapper gets garbage collected.
  /// </summary>
  protected bool _DeleteOnFinalize;
  public unsafe NativeHandle8(NativeDataMap5* instance, [global::System.Runtime.InteropServices.MarshalAsAttribute( global::System.Runtime.InteropServices.UnmanagedType.U1 )] bool deleteOnFinalize)
  {
    // Sets the uninitialized state first, as the InitMode constructor does, and then takes the
    // arguments. A null instance leaves the wrapper already reported as disposed.
    _NativeInstance = null;
    _DeleteOnFinalize = true;
    _NativeInstance = instance;
    _DeleteOnFinalize = deleteOnFinalize;
  }
  /// <summary>
  /// Indicates the initialization mode of the .NET wrapper.
  /// </summary>
  public enum InitMode : int
  {
    Uninitialized,
  }
  public unsafe NativeHandle8(InitMode init)
  {
    // No native object is attached. Owning is the default, so a pointer a derived class sets later
    // is freed unless _DeleteOnFinalize is cleared.
    _NativeInstance = null;
    _DeleteOnFinalize = true;
  }
  /// <summary>
  /// Performs the same release as Dispose, on the finalizer thread, for wrappers that were never
  /// disposed explicitly.
  /// </summary>
  ~NativeHandle8()
  {
    Dispose( false);
  }
  private unsafe void ReleaseNativeInstance()
  {
    // Null means never attached or already released, so a second Dispose, or the finalizer after
    // Dispose, does nothing.
    if (_NativeInstance != null)
    {
      if (_DeleteOnFinalize)
      {
        DeleteInstance();
      }
      // Cleared for non-owning wrappers too, so the wrapper stops pointing at memory it does not
      // control and IsDisposed turns true.
      _NativeInstance = null;
    }
  }
  /// <summary>
  /// Determines whether the wrapped native pointer is null.
  /// </summary>
  /// <returns><c>true</c> if the wrapped native pointer is null; otherwise, <c>false</c>.</returns>
  [return: global::System.Runtime.InteropServices.MarshalAsAttribute( global::System.Runtime.InteropServices.UnmanagedType.U1 )]
  public unsafe bool IsDisposed()
  {
    // Also true for a wrapper built on a null pointer or through InitMode, not only after Dispose.
    return _NativeInstance == null;
  }
  [return: global::System.Runtime.InteropServices.MarshalAsAttribute( global::System.Runtime.InteropServices.UnmanagedType.U1 )]
  public override unsafe bool Equals(object obj)
  {
    // IsInstanceOfType is false for null, so null compares unequal. Two disposed wrappers of the
    // same type compare equal because both hold null.
    if (this.GetType().IsInstanceOfType(obj) )
    {
      global::System.GC.KeepAlive(this);
      return (byte)((nint)_NativeInstance == (nint)((NativeHandle8)obj)._NativeInstance ? 1 : 0) != 0;
    }
    return false;
  }
  /// <summary>
  /// Gets the hash code for this object instance. Hash code is based on address of unmanaged object
  /// and not on its content, since two different .NET wrapper instances may link to same unmanaged instance.
  /// Hash codes are intended for efficient insertion and lookup in collections that are based on
  /// hash tables and not for cryptographic use.
  /// </summary>
  /// <returns>
  /// A hash code for the current object.
  /// </returns>
  public override unsafe int GetHashCode()
  {
    // Keeps only the low 32 bits of a 64-bit address, e.g. 0x1_0000_0010 becomes 0x10, so unequal
    // wrappers may share a hash. Dispose turns the hash into 0, so do not dispose a wrapper while
    // it is a key in a hash set.
    return (int)(nint)_NativeInstance;
  }
  /// <summary>
  /// disposing is ignored. Explicit Dispose and finalization release in exactly the same way.
  /// </summary>
  protected virtual void Dispose(bool disposing)
  {
    ReleaseNativeInstance();
  }
  /// <summary>
  /// Releases the resources associated to this .NET wrapper instance,
  /// and if such action is requested, also the native unmanaged instance.
  /// </summary>
  public void Dispose()
  {
    Dispose( true);
    // Comes after the release, so the finalizer never runs again on a wrapper that has already
    // been released.
    global::System.GC.SuppressFinalize(this);
    // Keeps this reachable until SuppressFinalize has completed.
    global::System.GC.KeepAlive(this);
  }
} // end class NativeHandle8
public abstract class NativeIteratorHandle4 : global::System.IDisposable
{
  /// <summary>
  /// Same ownership and release pattern as NativeHandle8, for iterators over the native map.
  /// </summary>
  protected unsafe NativeDataMap5.Iterator* _NativeInstance;
  /// <summary>
  /// Indicates whether the underlying native object
  /// shall be released when the .NET wrapper gets garbage collected.
  /// </summary>
  protected bool _DeleteOnFinalize;
  protected virtual unsafe void DeleteInstance()
  {
    // Clears the pointer itself, so a repeated call frees nothing. ReleaseNativeInstance also
    // clears it afterwards, so the pointer is null on either path.
    NativeDataMap5.Iterator* nativeInstance = _NativeInstance;
    if (nativeInstance != null)
    {
      Module1.delete((void*)nativeInstance, 16u);
      _NativeInstance = null;
    }
  }

  /// <summary>
  /// Indicates the initialization mode of the .NET wrapper.
  /// </summary>
  public enum InitMode : int
  {
    Uninitialized,
  }
  public unsafe NativeIteratorHandle4(NativeDataMap5.Iterator* instance, [global::System.Runtime.InteropServices.MarshalAsAttribute( global::System.Runtime.InteropServices.UnmanagedType.U1 )] bool deleteOnFinalize)
  {
    _NativeInstance = null;
    _DeleteOnFinalize = true;
    _NativeInstance = instance;
    _DeleteOnFinalize = deleteOnFinalize;
  }
  public unsafe NativeIteratorHandle4(InitMode init)
  {
    _NativeInstance = null;
    _DeleteOnFinalize = true;
  }
  ~NativeIteratorHandle4()
  {
    Dispose( false);
  }
  private unsafe void ReleaseNativeInstance()
  {
    if (_NativeInstance != null)
    {
      if (_DeleteOnFinalize)
      {
        DeleteInstance();
      }
      _NativeInstance = null;
    }
  }
  /// <summary>
  /// Determines whether the wrapped native pointer is null.
  /// </summary>
  /// <returns><c>true</c> if the wrapped native pointer is null; otherwise, <c>false</c>.</returns>
  [return: global::System.Runtime.InteropServices.MarshalAsAttribute( global::System.Runtime.InteropServices.UnmanagedType.U1 )]
  public unsafe bool IsDisposed()
  {
    return _NativeInstance == null;
  }
  [return: global::System.Runtime.InteropServices.MarshalAsAttribute( global::System.Runtime.InteropServices.UnmanagedType.U1 )]
  public override unsafe bool Equals(object obj)
  {
    if (this.GetType().IsInstanceOfType(obj) )
    {
      global::System.GC.KeepAlive(this);
      return (byte)((nint)_NativeInstance == (nint)((NativeIteratorHandle4)obj)._NativeInstance ? 1 : 0) != 0;
    }
    return false;
  }
  /// <summary>
  /// Gets the hash code for this object instance. Hash code is based on address of unmanaged object
  /// and not on its content, since two different .NET wrapper instances may link to same unmanaged instance.
  /// Hash codes are intended for efficient insertion and lookup in collections that are based on
  /// hash tables and not for cryptographic use.
  /// </summary>
  /// <returns>
  /// A hash code for the current object.
  /// </returns>
  public override unsafe int GetHashCode()
  {
    return (int)(nint)_NativeInstance;
  }
  protected virtual void Dispose(bool disposing)
  {
    ReleaseNativeInstance();
  }
  /// <summary>
  /// Releases the resources associated to this .NET wrapper instance,
  /// and if such action is requested, also the native unmanaged instance.
  /// </summary>
  public void Dispose()
  {
    Dispose( true);
    global::System.GC.SuppressFinalize(this);
    global::System.GC.KeepAlive(this);
  }
} // end class NativeIteratorHandle4
public sealed class ShapeAnalysis_DataMapOfShapeListOfReal : NativeHandle8
{
  /// <summary>
  /// Creates a non-owning wrapper around an existing native object.<br />
  /// The object is found at the native address denoted by this pointer.<br />
  /// The .NET wrapper does not own the native object, so it will not
  /// delete the native object upon finalization.<br />
  /// The caller of this constructor is responsible for releasing the native object.<br />
  /// This constructor is used for returning null when the native function returns a null pointer.<br />
  /// You should not use this constructor directly, as the returned object is not managed by the .NET garbage collector.<br />
  /// </summary>
  public unsafe ShapeAnalysis_DataMapOfShapeListOfReal(NativeDataMap5* nativeInstance)
  : base( nativeInstance, false )
 {
  // No code in constructor body.
 }

  /// <summary>
  /// Creates a wrapper around an existing native object.<br />
  /// The object is found at the native address denoted by this pointer.<br />
  /// If deleteOnFinalize is true, the .NET wrapper becomes an owner of the native object and deletes it upon finalization.<br />
  /// This constructor would be useful for adopting the native object whose lifetime is transferred.<br />
  /// You should not use this constructor directly at all, as the returned object is not managed by the .NET garbage collector.<br />
  /// </summary>
  public unsafe ShapeAnalysis_DataMapOfShapeListOfReal(NativeDataMap5* nativeInstance, bool deleteOnFinalize)
  : base( nativeInstance, deleteOnFinalize )
 {
  // No code in constructor body.
 }

  /// <summary>
  /// Returns the address of native instance that this .NET wrapper denotes.
  /// This value may by IntPtr.Zero if and only if
  /// this .NET object was not successfully constructed.
  /// </summary>
  public unsafe NativeDataMap5* NativeInstance
  {
    get
    {
      // Null after Dispose, because the release clears the field. Methods such as Bind read it
      // without a null check.
      return _NativeInstance;
    }
  } // end property NativeInstance

/// <summary>
  /// Exchange the content of two maps without re-allocations. Notice that allocators will be swapped as well!
  /// <para>Parameters:</para><para><paramref name="theOther"/> : ShapeAnalysis_DataMapOfShapeListOfReal - </para>
  /// </summary>
  /// <exception cref="global::System.NullReferenceException">Thrown when the '_NativeInstance' or 'theOther' field is null.</exception>
  /// <exception cref="global::System.AccessViolationException">Thrown when the runtime is unable to read from or write to the specified '_NativeInstance' or 'theOther' field.</exception>
  public unsafe void Exchange(ShapeAnalysis_DataMapOfShapeListOfReal theOther)
  {
    // Reading theOther's field throws NullReferenceException for a null argument before any native
    // call is made.
    Module1.kcf((NCollection_BaseMap*)_NativeInstance, (NCollection_BaseMap*)theOther._NativeInstance);
    global::System.GC.KeepAlive(this);
  } // end method 'Exchange'
  /// <summary>
  /// Clears this map and copies all the mappings from theOther map into this map.
  /// NOTICE: current content will be replaced by copy of theOther all content!
  /// Use Exchange() for faster assignment.
  /// <para>Parameters:</para><para><paramref name="theOther"/> : ShapeAnalysis_DataMapOfShapeListOfReal - theOther map to assign from</para>
  /// <para>Return value: ShapeAnalysis_DataMapOfShapeListOfReal - a new map holding a copy of this map after the assignment</para>
  /// </summary>
  /// <exception cref="global::System.NullReferenceException">Thrown when the '_NativeInstance' or 'theOther' field is null.</exception>
  /// <exception cref="global::System.AccessViolationException">Thrown when the runtime is unable to read from or write to the specified '_NativeInstance' or 'theOther' field.</exception>
  public unsafe ShapeAnalysis_DataMapOfShapeListOfReal Assign(ShapeAnalysis_DataMapOfShapeListOfReal theOther)
  {
    NativeDataMap5* copy = null;
    // Storage for the copy is allocated first. If construction into it throws, the finally block
    // frees it and the exception propagates.
    NativeDataMap5* memory = (NativeDataMap5*)Module1.aipf(32u);
    bool constructed = false;
    try
    {
      // A null allocation skips construction and leaves copy null.
      if (memory != null)
      {
        copy = Module1.aagp(memory);
      }
      // Set only after construction has succeeded, so the finally block frees the storage exactly
      // when it would otherwise leak.
      constructed = true;
    }
    finally
    {
      if (!constructed)
      {
        Module1.kgk((void*)memory);
      }
    }
    NativeDataMap5* nativeInstance = theOther._NativeInstance;
    NativeDataMap5* assigned = Module1.aagn(_NativeInstance, nativeInstance);
    // Takes the result of the previous call, so it must stay after it. The new map receives this
    // map's content after the assignment.
    Module1.aagn(copy, assigned);
    global::System.GC.KeepAlive(this);
    // The returned wrapper owns its copy and frees it on Dispose or finalization. This map and
    // theOther keep their own storage.
    return (copy != null) ? new ShapeAnalysis_DataMapOfShapeListOfReal(copy, true) : null;
  } // end method 'Assign'
  /// <summary>
  /// ReSize
  /// <para>Parameters:</para><para><paramref name="N"/> : int - </para>
  /// Return value: void
  /// </summary>
  /// <exception cref="global::System.NullReferenceException">Thrown when the '_NativeInstance' field is null.</exception>
  /// <exception cref="global::System.AccessViolationException">Thrown when the runtime is unable to read from or write to the specified '_NativeInstance' field.</exception>
  public unsafe void ReSize(int N)
  {
    Module1.aagl(_NativeInstance, N);
    global::System.GC.KeepAlive(this);
  } // end method 'ReSize'
  /// <summary>
  /// Bind
  /// <para>Parameters:</para><para><paramref name="theKey"/> : TopoDS_Shape - </para><para><paramref name="theItem"/> : TColStd_ListOfReal - </para>
  /// <para>Return value: bool</para>
  /// </summary>
  /// <exception cref="global::System.NullReferenceException">Thrown when the '_NativeInstance', 'theKey' or 'theItem' field is null.</exception>
  /// <exception cref="global::System.AccessViolationException">Thrown when the runtime is unable to read from or write to the specified '_NativeInstance', 'theKey' or 'theItem' field.</exception>
  [return: global::System.Runtime.InteropServices.MarshalAsAttribute( global::System.Runtime.InteropServices.UnmanagedType.U1 )]
  public unsafe bool Bind(TopoDS_Shape theKey, TColStd_ListOfReal theItem)
  {
    // A null theKey or theItem throws NullReferenceException in .NET, before the native call.
    bool result = Module1.aagk(_NativeInstance, theKey.NativeInstance, theItem.NativeInstance);
    global::System.GC.KeepAlive(this);
    return result;
  } // end method 'Bind'
  /// <summary>
  /// Find item
  /// <para>Parameters:</para><para><paramref name="theKey"/> : TopoDS_Shape - </para><para><paramref name="theItem"/> : TColStd_ListOfReal - </para>
  /// <para>Return value: TColStd_ListOfReal - found item</para>
  /// </summary>
  /// <exception cref="global::System.NullReferenceException">Thrown when the '_NativeInstance', 'theKey' or 'theItem' field is null.</exception>
  /// <exception cref="global::System.AccessViolationException">Thrown when the runtime is unable to read from or write to the specified '_NativeInstance', 'theKey' or 'theItem' field.</exception>
  public unsafe TColStd_ListOfReal Bound(TopoDS_Shape theKey, TColStd_ListOfReal theItem)
  {
    // The result is wrapped without ownership, so disposing it never frees the list. A null native
    // result becomes null.
    NativeListOfReal* nativeInstance = Module1.aagj(_NativeInstance, theKey.NativeInstance, theItem.NativeInstance);
    global::System.GC.KeepAlive(this);
    return (nativeInstance != null) ? new TColStd_ListOfReal((global::TColStd_ListOfReal*)nativeInstance) : null;
  } // end method 'Bound'
  /// <summary>
  /// Removes the object with the given key.
  /// Returns False if the key was not bound in the map.
  /// <para>Parameters:</para><para><paramref name="theKey"/> : TopoDS_Shape - </para>
  /// <para>Return value: bool</para>
  /// </summary>
  /// <exception cref="global::System.NullReferenceException">Thrown when the '_NativeInstance' or 'theKey' field is null.</exception>
  /// <exception cref="global::System.AccessViolationException">Thrown when the runtime is unable to read from or write to the specified '_NativeInstance' or 'theKey' field.</exception>
  [return: global::System.Runtime.InteropServices.MarshalAsAttribute( global::System.Runtime.InteropServices.UnmanagedType.U1 )]
  public unsafe bool UnBind(TopoDS_Shape theKey)
  {
    bool result = Module1.aagh(_NativeInstance, theKey.NativeInstance);
    global::System.GC.KeepAlive(this);
    return result;
  } // end method 'UnBind'
  /// <summary>
  /// Size
  /// Return value: int
  /// </summary>
  /// <exception cref="global::System.NullReferenceException">Thrown when the '_NativeInstance' field is null.</exception>
  /// <exception cref="global::System.AccessViolationException">Thrown when the runtime is unable to read from or write to the specified '_NativeInstance' field.</exception>
  public unsafe int Size()
  {
    // Fixed-offset read of native memory, as in ShapeAnalysis_BoxBndTree.IsEmpty. It has to follow
    // the native map layout.
    int result = *(int*)((nint)_NativeInstance + 20);
    global::System.GC.KeepAlive(this);
    return result;
  } // end method 'Size'
  /// <summary>
  /// ShapeAnalysis_DataMapOfShapeListOfReal::Iterator
  /// </summary>
  public sealed class Iterator : NativeIteratorHandle4
  {
    /// <summary>
    /// Creates a non-owning wrapper around an existing native object.<br />
    /// The object is found at the native address denoted by this pointer.<br />
    /// The .NET wrapper does not own the native object, so it will not
    /// delete the native object upon finalization.<br />
    /// The caller of this constructor is responsible for releasing the native object.<br />
    /// This constructor is used for returning null when the native function returns a null pointer.<br />
    /// You should not use this constructor directly, as the returned object is not managed by the .NET garbage collector.<br />
    /// </summary>
    public unsafe Iterator(NativeDataMap5.Iterator* nativeInstance)
    : base( nativeInstance, false )
   {
    // No code in constructor body.
   }

    /// <summary>
    /// Creates a wrapper around an existing native object.<br />
    /// The object is found at the native address denoted by this pointer.<br />
    /// If deleteOnFinalize is true, the .NET wrapper becomes an owner of the native object and deletes it upon finalization.<br />
    /// This constructor would be useful for adopting the native object whose lifetime is transferred.<br />
    /// You should not use this constructor directly at all, as the returned object is not managed by the .NET garbage collector.<br />
    /// </summary>
    public unsafe Iterator(NativeDataMap5.Iterator* nativeInstance, bool deleteOnFinalize)
    : base( nativeInstance, deleteOnFinalize )
   {
    // No code in constructor body.
   }

    /// <summary>
    /// Returns the address of native instance that this .NET wrapper denotes.
    /// This value may by IntPtr.Zero if and only if
    /// this .NET object was not successfully constructed.
    /// </summary>
    public unsafe NativeDataMap5.Iterator* NativeInstance
    {
      get
      {
        return _NativeInstance;
      }
    } // end property NativeInstance

    /// <summary>
    /// More
    /// Return value: bool
    /// </summary>
    /// <exception cref="global::System.NullReferenceException">Thrown when the '_NativeInstance' field is null.</exception>
    /// <exception cref="global::System.AccessViolationException">Thrown when the runtime is unable to read from or write to the specified '_NativeInstance' field.</exception>
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute( global::System.Runtime.InteropServices.UnmanagedType.U1 )]
    public unsafe bool More()
    {
      // Fixed-offset read. Nonzero means the iterator has a current entry. Call Next only while
      // this is true.
      bool result = *(int*)((nint)_NativeInstance + 12) != 0;
      global::System.GC.KeepAlive(this);
      return (byte)(result ? 1 : 0) != 0;
    } // end method 'More'
    /// <summary>
    /// Next
    /// Return value: void
    /// </summary>
    /// <exception cref="global::System.NullReferenceException">Thrown when the '_NativeInstance' field is null.</exception>
    /// <exception cref="global::System.AccessViolationException">Thrown when the runtime is unable to read from or write to the specified '_NativeInstance' field.</exception>
    public unsafe void Next()
    {
      Module1.kcq((NCollection_BaseMap.Iterator*)_NativeInstance);
      global::System.GC.KeepAlive(this);
    } // end method 'Next'
  } // end class ShapeAnalysis_DataMapOfShapeListOfReal::Iterator
} // end class ShapeAnalysis_DataMapOfShapeListOfReal
public abstract partial class NativeSequenceHandle4 : global::System.IDisposable
{
  /// <summary>
  /// Same ownership and release pattern as NativeHandle8, for the native sequence.
  /// </summary>
  protected unsafe NativeSequence5* _NativeInstance;
  /// <summary>
  /// Indicates whether the underlying native object
  /// shall be released when the .NET wrapper gets garbage collected.
  /// </summary>
  protected bool _DeleteOnFinalize;
  public unsafe NativeSequenceHandle4(NativeSequence5* instance, [global::System.Runtime.InteropServices.MarshalAsAttribute( global::System.Runtime.InteropServices.UnmanagedType.U1 )] bool deleteOnFinalize)
  {
    _NativeInstance = null;
    _DeleteOnFinalize = true;
    _NativeInstance = instance;
    _DeleteOnFinalize = deleteOnFinalize;
  }
  /// <summary>
  /// Indicates the initialization mode of the .NET wrapper.
  /// </summary>
  public enum InitMode : int
  {
    Uninitialized,
  }
  public unsafe NativeSequenceHandle4(InitMode init)
  {
    _NativeInstance = null;
    _DeleteOnFinalize = true;
  }
  ~NativeSequenceHandle4()
  {
    Dispose( false);
  }
  private unsafe void ReleaseNativeInstance()
  {
    if (_NativeInstance != null)
    {
      if (_DeleteOnFinalize)
      {
        DeleteInstance();
      }
      _NativeInstance = null;
    }
  }
  /// <summary>
  /// Determines whether the wrapped native pointer is null.
  /// </summary>
  /// <returns><c>true</c> if the wrapped native pointer is null; otherwise, <c>false</c>.</returns>
  [return: global::System.Runtime.InteropServices.MarshalAsAttribute( global::System.Runtime.InteropServices.UnmanagedType.U1 )]
  public unsafe bool IsDisposed()
  {
    return _NativeInstance == null;
  }
  [return: global::System.Runtime.InteropServices.MarshalAsAttribute( global::System.Runtime.InteropServices.UnmanagedType.U1 )]
  public override unsafe bool Equals(object obj)
  {
    if (this.GetType().IsInstanceOfType(obj) )
    {
      global::System.GC.KeepAlive(this);
      return (byte)((nint)_NativeInstance == (nint)((NativeSequenceHandle4)obj)._NativeInstance ? 1 : 0) != 0;
    }
    return false;
  }
  /// <summary>
  /// Gets the hash code for this object instance. Hash code is based on address of unmanaged object
  /// and not on its content, since two different .NET wrapper instances may link to same unmanaged instance.
  /// Hash codes are intended for efficient insertion and lookup in collections that are based on
  /// hash tables and not for cryptographic use.
  /// </summary>
  /// <returns>
  /// A hash code for the current object.
  /// </returns>
  public override unsafe int GetHashCode()
  {
    return (int)(nint)_NativeInstance;
  }
  protected virtual void Dispose(bool disposing)
  {
    ReleaseNativeInstance();
  }
  /// <summary>
  /// Releases the resources associated to this .NET wrapper instance,
  /// and if such action is requested, also the native unmanaged instance.
  /// </summary>
  public void Dispose()
  {
    Dispose( true);
    global::System.GC.SuppressFinalize(this);
    global::System.GC.KeepAlive(this);
  }
} // end class NativeSequenceHandle4
public abstract class NativeSequenceIteratorHandle2 : global::System.IDisposable
{
  protected unsafe NativeSequence5.Iterator* _NativeInstance;
  /// <summary>
  /// Indicates whether the underlying native object
  /// shall be released when the .NET wrapper gets garbage collected.
  /// </summary>
  protected bool _DeleteOnFinalize;
  protected virtual unsafe void DeleteInstance()
  {
    // Clears the pointer itself, so a repeated call frees nothing. ReleaseNativeInstance also
    // clears it afterwards.
    NativeSequence5.Iterator* nativeInstance = _NativeInstance;
    if (nativeInstance != null)
    {
      Module1.delete((void*)nativeInstance, 8u);
      _NativeInstance = null;
    }
  }

  /// <summary>
  /// Indicates the initialization mode of the .NET wrapper.
  /// </summary>
  public enum InitMode : int
  {
    Uninitialized,
  }
  public unsafe NativeSequenceIteratorHandle2(NativeSequence5.Iterator* instance, [global::System.Runtime.InteropServices.MarshalAsAttribute( global::System.Runtime.InteropServices.UnmanagedType.U1 )] bool deleteOnFinalize)
  {
    _NativeInstance = null;
    _DeleteOnFinalize = true;
    _NativeInstance = instance;
    _DeleteOnFinalize = deleteOnFinalize;
  }
  public unsafe NativeSequenceIteratorHandle2(InitMode init)
  {
    _NativeInstance = null;
    _DeleteOnFinalize = true;
  }
  ~NativeSequenceIteratorHandle2()
  {
    Dispose( false);
  }
  private unsafe void ReleaseNativeInstance()
  {
    if (_NativeInstance != null)
    {
      if (_DeleteOnFinalize)
      {
        DeleteInstance();
      }
      _NativeInstance = null;
    }
  }
  /// <summary>
  /// Determines whether the wrapped native pointer is null.
  /// </summary>
  /// <returns><c>true</c> if the wrapped native pointer is null; otherwise, <c>false</c>.</returns>
  [return: global::System.Runtime.InteropServices.MarshalAsAttribute( global::System.Runtime.InteropServices.UnmanagedType.U1 )]
  public unsafe bool IsDisposed()
  {
    return _NativeInstance == null;
  }
  [return: global::System.Runtime.InteropServices.MarshalAsAttribute( global::System.Runtime.InteropServices.UnmanagedType.U1 )]
  public override unsafe bool Equals(object obj)
  {
    if (this.GetType().IsInstanceOfType(obj) )
    {
      global::System.GC.KeepAlive(this);
      return (byte)((nint)_NativeInstance == (nint)((NativeSequenceIteratorHandle2)obj)._NativeInstance ? 1 : 0) != 0;
    }
    return false;
  }
  /// <summary>
  /// Gets the hash code for this object instance. Hash code is based on address of unmanaged object
  /// and not on its content, since two different .NET wrapper instances may link to same unmanaged instance.
  /// Hash codes are intended for efficient insertion and lookup in collections that are based on
  /// hash tables and not for cryptographic use.
  /// </summary>
  /// <returns>
  /// A hash code for the current object.
  /// </returns>
  public override unsafe int GetHashCode()
  {
    return (int)(nint)_NativeInstance;
  }
  protected virtual void Dispose(bool disposing)
  {
    ReleaseNativeInstance();
  }
  /// <summary>
  /// Releases the resources associated to this .NET wrapper instance,
  /// and if such action is requested, also the native unmanaged instance.
  /// </summary>
  public void Dispose()
  {
    Dispose( true);
    global::System.GC.SuppressFinalize(this);
    global::System.GC.KeepAlive(this);
  }
} // end class NativeSequenceIteratorHandle2
public sealed class ShapeAnalysis_SequenceOfFreeBounds : NativeSequenceHandle4, IShapeAnalysisFreeBoundDataList
{
    /// <summary>
    /// Item theIndex (1-based), found by walking the sequence nodes from the first one. No
    /// range check is made.
    /// Items are handles: the 4-byte object address is read and wrapped; a null handle gives null.
    /// </summary>
    public unsafe ShapeAnalysis_FreeBoundData Value(int theIndex)
    {
        byte* __item = Module1.NCollection_Sequence_Value(_NativeInstance, theIndex);
        var __object = (global::ShapeAnalysis_FreeBoundData*)*(uint*)__item;
        GC.KeepAlive(this);
        return ShapeAnalysis_FreeBoundData.CreateDowncasted(__object);
    }

  /// <summary>
  /// Creates a non-owning wrapper around an existing native object.<br />
  /// The object is found at the native address denoted by this pointer.<br />
  /// The .NET wrapper does not own the native object, so it will not
  /// delete the native object upon finalization.<br />
  /// The caller of this constructor is responsible for releasing the native object.<br />
  /// This constructor is used for returning null when the native function returns a null pointer.<br />
  /// You should not use this constructor directly, as the returned object is not managed by the .NET garbage collector.<br />
  /// </summary>
  public unsafe ShapeAnalysis_SequenceOfFreeBounds(NativeSequence5* nativeInstance)
  : base( nativeInstance, false )
 {
  // No code in constructor body.
 }

  /// <summary>
  /// Creates a wrapper around an existing native object.<br />
  /// The object is found at the native address denoted by this pointer.<br />
  /// If deleteOnFinalize is true, the .NET wrapper becomes an owner of the native object and deletes it upon finalization.<br />
  /// This constructor would be useful for adopting the native object whose lifetime is transferred.<br />
  /// You should not use this constructor directly at all, as the returned object is not managed by the .NET garbage collector.<br />
  /// </summary>
  public unsafe ShapeAnalysis_SequenceOfFreeBounds(NativeSequence5* nativeInstance, bool deleteOnFinalize)
  : base( nativeInstance, deleteOnFinalize )
 {
  // No code in constructor body.
 }

  /// <summary>
  /// Returns the address of native instance that this .NET wrapper denotes.
  /// This value may by IntPtr.Zero if and only if
  /// this .NET object was not successfully constructed.
  /// </summary>
  public unsafe NativeSequence5* NativeInstance
  {
    get
    {
      return _NativeInstance;
    }
  } // end property NativeInstance

  /// <summary>
  /// Size
  /// Return value: int
  /// </summary>
  /// <exception cref="global::System.NullReferenceException">Thrown when the '_NativeInstance' field is null.</exception>
  /// <exception cref="global::System.AccessViolationException">Thrown when the runtime is unable to read from or write to the specified '_NativeInstance' field.</exception>
  public unsafe int Size()
  {
    // Size, Length and Upper read the same native field, and Lower is always 1. Valid indices
    // therefore run from 1 to Length, and an empty sequence has Upper 0, below Lower.
    int result = *(int*)((nint)_NativeInstance + 24);
    global::System.GC.KeepAlive(this);
    return result;
  } // end method 'Size'
  /// <summary>
  /// Length
  /// Return value: int
  /// </summary>
  /// <exception cref="global::System.NullReferenceException">Thrown when the '_NativeInstance' field is null.</exception>
  /// <exception cref="global::System.AccessViolationException">Thrown when the runtime is unable to read from or write to the specified '_NativeInstance' field.</exception>
  public unsafe int Length()
  {
    int result = *(int*)((nint)_NativeInstance + 24);
    global::System.GC.KeepAlive(this);
    return result;
  } // end method 'Length'
  /// <summary>
  /// Lower
  /// Return value: int
  /// </summary>
  public int Lower()
  {
    // Touches no native memory, so it returns 1 even on a disposed wrapper.
    global::System.GC.KeepAlive(this);
    return 1;
  } // end method 'Lower'
  /// <summary>
  /// Upper
  /// Return value: int
  /// </summary>
  /// <exception cref="global::System.NullReferenceException">Thrown when the '_NativeInstance' field is null.</exception>
  /// <exception cref="global::System.AccessViolationException">Thrown when the runtime is unable to read from or write to the specified '_NativeInstance' field.</exception>
  public unsafe int Upper()
  {
    int result = *(int*)((nint)_NativeInstance + 24);
    global::System.GC.KeepAlive(this);
    return result;
  } // end method 'Upper'
  /// <summary>
  /// IsEmpty
  /// Return value: bool
  /// </summary>
  /// <exception cref="global::System.NullReferenceException">Thrown when the '_NativeInstance' field is null.</exception>
  /// <exception cref="global::System.AccessViolationException">Thrown when the runtime is unable to read from or write to the specified '_NativeInstance' field.</exception>
  [return: global::System.Runtime.InteropServices.MarshalAsAttribute( global::System.Runtime.InteropServices.UnmanagedType.U1 )]
  public unsafe bool IsEmpty()
  {
    // Same field as Length, compared with 0.
    bool result = *(int*)((nint)_NativeInstance + 24) == 0;
    global::System.GC.KeepAlive(this);
    return (byte)(result ? 1 : 0) != 0;
  } // end method 'IsEmpty'
  /// <summary>
  /// Reverse this sequence
  /// Return value: void
  /// </summary>
  /// <exception cref="global::System.NullReferenceException">Thrown when the '_NativeInstance' field is null.</exception>
  /// <exception cref="global::System.AccessViolationException">Thrown when the runtime is unable to read from or write to the specified '_NativeInstance' field.</exception>
  public unsafe void Reverse()
  {
    Module1.aivi((NCollection_BaseSequence*)_NativeInstance);
    global::System.GC.KeepAlive(this);
  } // end method 'Reverse'
  /// <summary>
  /// Exchange
  /// <para>Parameters:</para><para><paramref name="I"/> : int - </para><para><paramref name="J"/> : int - </para>
  /// Return value: void
  /// </summary>
  /// <exception cref="global::System.NullReferenceException">Thrown when the '_NativeInstance' field is null.</exception>
  /// <exception cref="global::System.AccessViolationException">Thrown when the runtime is unable to read from or write to the specified '_NativeInstance' field.</exception>
  public unsafe void Exchange(int I, int J)
  {
    Module1.aivj((NCollection_BaseSequence*)_NativeInstance, I, J);
    global::System.GC.KeepAlive(this);
  } // end method 'Exchange'
  /// <summary>
  /// Split
  /// <para>Parameters:</para><para><paramref name="theIndex"/> : int - </para><para><paramref name="theSeq"/> : NCollection_Sequence&lt;ShapeAnalysis_FreeBoundData&gt;& - </para>
  /// Return value: void
  /// </summary>
  /// <exception cref="global::System.NullReferenceException">Thrown when the '_NativeInstance' or 'theSeq' field is null.</exception>
  /// <exception cref="global::System.AccessViolationException">Thrown when the runtime is unable to read from or write to the specified '_NativeInstance' or 'theSeq' field.</exception>
  public unsafe void Split(int theIndex, ShapeAnalysis_SequenceOfFreeBounds theSeq)
  {
    NativeSequence5* nativeInstance;
    // theSeq's field is read before any native call, so a null theSeq throws
    // NullReferenceException without touching this sequence.
    NativeSequence5* result = theSeq._NativeInstance;
    nativeInstance = _NativeInstance;
    Module1.aaoo(result, (NativeSequenceHeader*)((nint)nativeInstance + 4));
    Module1.aivn((NCollection_BaseSequence*)nativeInstance, theIndex, (NCollection_BaseSequence*)result);
    global::System.GC.KeepAlive(this);
  } // end method 'Split'
  /// <summary>
  /// Returns a generic sequence enumerator.
  /// </summary>
  /// <exception cref="global::System.NullReferenceException">Thrown when the '_NativeInstance' field is null.</exception>
  /// <exception cref="global::System.AccessViolationException">Thrown when the runtime is unable to read from or write to the specified '_NativeInstance' field.</exception>
  public unsafe global::System.Collections.Generic.IEnumerator<ShapeAnalysis_FreeBoundData> GetEnumerator()
  {
    // The length is read once, here. The enumerator covers 1..count as of this call, so an empty
    // sequence yields nothing and items added during enumeration are not visited.
    int count = *(int*)((nint)_NativeInstance + 24);
    global::System.GC.KeepAlive(this);
    global::System.GC.KeepAlive(this);
    return new FreeBoundDataEnumerator(this, 1, count);
  }

  /// <summary>
  /// Returns a sequence enumerator.
  /// </summary>
  /// <exception cref="global::System.NullReferenceException">Thrown when the '_NativeInstance' field is null.</exception>
  /// <exception cref="global::System.AccessViolationException">Thrown when the runtime is unable to read from or write to the specified '_NativeInstance' field.</exception>
  public unsafe global::System.Collections.IEnumerator GetEnumerator2()
  {
    // Same snapshot as GetEnumerator. Only the static return type differs.
    int count = *(int*)((nint)_NativeInstance + 24);
    global::System.GC.KeepAlive(this);
    global::System.GC.KeepAlive(this);
    return new FreeBoundDataEnumerator(this, 1, count);
  }

  /// <summary>
  /// The non-generic interface goes through GetEnumerator2, so foreach over an IEnumerable
  /// reference uses the same enumerator type.
  /// </summary>
  global::System.Collections.IEnumerator global::System.Collections.IEnumerable.GetEnumerator()
  {
    return this.GetEnumerator2();
  }

  /// <summary>
  /// NCollection_Sequence&lt;ShapeAnalysis_FreeBoundData&gt;::Iterator
  /// </summary>
  public sealed class Iterator : NativeSequenceIteratorHandle2
  {
    /// <summary>
    /// Creates a non-owning wrapper around an existing native object.<br />
    /// The object is found at the native address denoted by this pointer.<br />
    /// The .NET wrapper does not own the native object, so it will not
    /// delete the native object upon finalization.<br />
    /// The caller of this constructor is responsible for releasing the native object.<br />
    /// This constructor is used for returning null when the native function returns a null pointer.<br />
    /// You should not use this constructor directly, as the returned object is not managed by the .NET garbage collector.<br />
    /// </summary>
    public unsafe Iterator(NativeSequence5.Iterator* nativeInstance)
    : base( nativeInstance, false )
   {
    // No code in constructor body.
   }

    /// <summary>
    /// Creates a wrapper around an existing native object.<br />
    /// The object is found at the native address denoted by this pointer.<br />
    /// If deleteOnFinalize is true, the .NET wrapper becomes an owner of the native object and deletes it upon finalization.<br />
    /// This constructor would be useful for adopting the native object whose lifetime is transferred.<br />
    /// You should not use this constructor directly at all, as the returned object is not managed by the .NET garbage collector.<br />
    /// </summary>
    public unsafe Iterator(NativeSequence5.Iterator* nativeInstance, bool deleteOnFinalize)
    : base( nativeInstance, deleteOnFinalize )
   {
    // No code in constructor body.
   }

    /// <summary>
    /// Returns the address of native instance that this .NET wrapper denotes.
    /// This value may by IntPtr.Zero if and only if
    /// this .NET object was not successfully constructed.
    /// </summary>
    public unsafe NativeSequence5.Iterator* NativeInstance
    {
      get
      {
        return _NativeInstance;
      }
    } // end property NativeInstance

    /// <summary>
    /// More
    /// Return value: bool
    /// </summary>
    /// <exception cref="global::System.NullReferenceException">Thrown when the '_NativeInstance' field is null.</exception>
    /// <exception cref="global::System.AccessViolationException">Thrown when the runtime is unable to read from or write to the specified '_NativeInstance' field.</exception>
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute( global::System.Runtime.InteropServices.UnmanagedType.U1 )]
    public unsafe bool More()
    {
      // Tests the first int of the native iterator. IsEqual and Equals compare that same field.
      bool result = *(int*)_NativeInstance != 0;
      global::System.GC.KeepAlive(this);
      return (byte)(result ? 1 : 0) != 0;
    } // end method 'More'
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute( global::System.Runtime.InteropServices.UnmanagedType.U1 )]
    public unsafe bool IsEqual(ShapeAnalysis_SequenceOfFreeBounds.Iterator theOther)
    {
      // A null theOther throws NullReferenceException here. Equals below checks for null first.
      bool result = *(int*)_NativeInstance == *(int*)theOther._NativeInstance;
      global::System.GC.KeepAlive(this);
      return (byte)(result ? 1 : 0) != 0;
    } // end method 'IsEqual'
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute( global::System.Runtime.InteropServices.UnmanagedType.U1 )]
    public sealed override unsafe bool Equals(object obj)
    {
      // The same wrapper object is equal to itself without touching native memory, even after
      // Dispose.
      if (object.ReferenceEquals(this, obj) )
      {
        return true;
      }
      if (object.ReferenceEquals(null, obj) )
      {
        global::System.GC.KeepAlive(this);
        return false;
      }
      global::System.Type type = this.GetType();
      global::System.Type type2 = obj.GetType();
      // The class is sealed, so only another Iterator passes this check.
      if (!type.Equals(type2) && !type2.IsSubclassOf(type) )
      {
        global::System.GC.KeepAlive(this);
        return false;
      }
      ShapeAnalysis_SequenceOfFreeBounds.Iterator iterator = (ShapeAnalysis_SequenceOfFreeBounds.Iterator)obj;
      // Compares the first int of each native iterator, as IsEqual does, rather than the wrapper
      // addresses the base Equals compares. A disposed wrapper on either side faults on this read.
      bool result = *(int*)_NativeInstance == *(int*)iterator._NativeInstance;
      global::System.GC.KeepAlive(this);
      return (byte)(result ? 1 : 0) != 0;
    } // end method 'Equals'
  } // end class NCollection_Sequence<ShapeAnalysis_FreeBoundData>::Iterator
} // end class NCollection_Sequence<ShapeAnalysis_FreeBoundData>
public abstract class NativeShapeAnalysisHandle : global::System.IDisposable
{
  /// <summary>
  /// Same ownership and release pattern as NativeHandle8, for a ShapeAnalysis native object.
  /// </summary>
  protected unsafe global::ShapeAnalysis* _NativeInstance;
  /// <summary>
  /// Indicates whether the underlying native object
  /// shall be released when the .NET wrapper gets garbage collected.
  /// </summary>
  protected bool _DeleteOnFinalize;
  protected virtual unsafe void DeleteInstance()
  {
    // Clears the pointer itself, so a repeated call frees nothing. ReleaseNativeInstance also
    // clears it afterwards.
    global::ShapeAnalysis* nativeInstance = _NativeInstance;
    if (nativeInstance != null)
    {
      Module1.aiop((void*)nativeInstance);
      _NativeInstance = null;
    }
  }

  /// <summary>
  /// Indicates the initialization mode of the .NET wrapper.
  /// </summary>
  public enum InitMode : int
  {
    Uninitialized,
  }
  public unsafe NativeShapeAnalysisHandle(global::ShapeAnalysis* instance, [global::System.Runtime.InteropServices.MarshalAsAttribute( global::System.Runtime.InteropServices.UnmanagedType.U1 )] bool deleteOnFinalize)
  {
    _NativeInstance = null;
    _DeleteOnFinalize = true;
    _NativeInstance = instance;
    _DeleteOnFinalize = deleteOnFinalize;
  }
  public unsafe NativeShapeAnalysisHandle(InitMode init)
  {
    _NativeInstance = null;
    _DeleteOnFinalize = true;
  }
  ~NativeShapeAnalysisHandle()
  {
    Dispose( false);
  }
  private unsafe void ReleaseNativeInstance()
  {
    if (_NativeInstance != null)
    {
      if (_DeleteOnFinalize)
      {
        DeleteInstance();
      }
      _NativeInstance = null;
    }
  }
  /// <summary>
  /// Determines whether the wrapped native pointer is null.
  /// </summary>
  /// <returns><c>true</c> if the wrapped native pointer is null; otherwise, <c>false</c>.</returns>
  [return: global::System.Runtime.InteropServices.MarshalAsAttribute( global::System.Runtime.InteropServices.UnmanagedType.U1 )]
  public unsafe bool IsDisposed()
  {
    return _NativeInstance == null;
  }
  [return: global::System.Runtime.InteropServices.MarshalAsAttribute( global::System.Runtime.InteropServices.UnmanagedType.U1 )]
  public override unsafe bool Equals(object obj)
  {
    if (this.GetType().IsInstanceOfType(obj) )
    {
      global::System.GC.KeepAlive(this);
      return (byte)((nint)_NativeInstance == (nint)((NativeShapeAnalysisHandle)obj)._NativeInstance ? 1 : 0) != 0;
    }
    return false;
  }
  /// <summary>
  /// Gets the hash code for this object instance. Hash code is based on address of unmanaged object
  /// and not on its content, since two different .NET wrapper instances may link to same unmanaged instance.
  /// Hash codes are intended for efficient insertion and lookup in collections that are based on
  /// hash tables and not for cryptographic use.
  /// </summary>
  /// <returns>
  /// A hash code for the current object.
  /// </returns>
  public override unsafe int GetHashCode()
  {
    return (int)(nint)_NativeInstance;
  }
  protected virtual void Dispose(bool disposing)
  {
    ReleaseNativeInstance();
  }
  /// <summary>
  /// Releases the resources associated to this .NET wrapper instance,
  /// and if such action is requested, also the native unmanaged instance.
  /// </summary>
  public void Dispose()
  {
    Dispose( true);
    global::System.GC.SuppressFinalize(this);
    global::System.GC.KeepAlive(this);
  }
} // end class NativeShapeAnalysisHandle
/// <summary>
/// All queries below are static and take their inputs as arguments. An instance of this wrapper
/// only carries ownership of its native object.
/// </summary>
public sealed class ShapeAnalysis : NativeShapeAnalysisHandle
{
  /// <summary>
  /// Creates a non-owning wrapper around an existing native object.<br />
  /// The object is found at the native address denoted by this pointer.<br />
  /// The .NET wrapper does not own the native object, so it will not
  /// delete the native object upon finalization.<br />
  /// The caller of this constructor is responsible for releasing the native object.<br />
  /// This constructor is used for returning null when the native function returns a null pointer.<br />
  /// You should not use this constructor directly, as the returned object is not managed by the .NET garbage collector.<br />
  /// </summary>
  public unsafe ShapeAnalysis(global::ShapeAnalysis* nativeInstance)
  : base( nativeInstance, false )
 {
  // No code in constructor body.
 }

  /// <summary>
  /// Creates a wrapper around an existing native object.<br />
  /// The object is found at the native address denoted by this pointer.<br />
  /// If deleteOnFinalize is true, the .NET wrapper becomes an owner of the native object and deletes it upon finalization.<br />
  /// This constructor would be useful for adopting the native object whose lifetime is transferred.<br />
  /// You should not use this constructor directly at all, as the returned object is not managed by the .NET garbage collector.<br />
  /// </summary>
  public unsafe ShapeAnalysis(global::ShapeAnalysis* nativeInstance, bool deleteOnFinalize)
  : base( nativeInstance, deleteOnFinalize )
 {
  // No code in constructor body.
 }

  /// <summary>
  /// Returns the address of native instance that this .NET wrapper denotes.
  /// This value may by IntPtr.Zero if and only if
  /// this .NET object was not successfully constructed.
  /// </summary>
  public unsafe global::ShapeAnalysis* NativeInstance
  {
    get
    {
      return _NativeInstance;
    }
  } // end property NativeInstance

/// <summary>
  /// returns the area of the contour theWire.
  /// if theWire is planar then it is exact value of area.
  /// </summary>
  /// <exception cref="global::System.NullReferenceException">Thrown when the 'theWire' parameter is null.</exception>
  /// <exception cref="global::System.AccessViolationException">Thrown when the runtime is unable to read from or write to the specified 'theWire' parameter.</exception>
  public static unsafe double ContourArea(TopoDS_Wire theWire)
  {
    // A null theWire throws NullReferenceException when NativeInstance is read, before the native
    // call.
    return Module1.aqcb(theWire.NativeInstance);
  } // end method 'ContourArea'
  /// <summary>
  /// This method returns True if <face> is an outer bound of the surface.
  /// </summary>
  /// <exception cref="global::System.NullReferenceException">Thrown when the 'face' parameter is null.</exception>
  /// <exception cref="global::System.AccessViolationException">Thrown when the runtime is unable to read from or write to the specified 'face' parameter.</exception>
  [return: global::System.Runtime.InteropServices.MarshalAsAttribute( global::System.Runtime.InteropServices.UnmanagedType.U1 )]
  public static unsafe bool IsOuterBound(TopoDS_Face face)
  {
    // A null face throws NullReferenceException when NativeInstance is read, before the native
    // call.
    return Module1.aqca(face.NativeInstance);
  } // end method 'IsOuterBound'
  /// <summary>
  /// Adjusts value <Val> to be within distance [ <Val>-<Period>/2,
  /// <Val>+<Period>/2 ] of <ToVal> by shifting it by a multiple of <Period>.
  /// This can be used, for instance, to adjust parameters of points relatively
  /// to the middle of the period for seam edges and singularities.
  /// </summary>
  public static  double AdjustByPeriod(
    double Val,
    double ToVal,
    double Period)
  {
    return Module1.aqbz(Val, ToVal, Period);
  } // end method 'AdjustByPeriod'
  /// <summary>
  /// Adjusts value <Val> to be within range [ <ValMin>, <ValMax> ]
  /// by shifting it by a multiple of the period.
  /// If Val > ValMax, it is decreased by period; if Val < ValMin, it is
  /// increased by period.
  /// </summary>
  public static  double AdjustToPeriod(
    double Val,
    double ValMin,
    double ValMax)
  {
    return Module1.aqby(Val, ValMin, ValMax);
  } // end method 'AdjustToPeriod'
  /// <summary>
  /// this method returns the two extrema vertices of the given shape on the basis
  /// of bounding boxes.
  /// </summary>
  /// <exception cref="global::System.NullReferenceException">Thrown when the 'shape', 'V1' or 'V2' parameter is null.</exception>
  /// <exception cref="global::System.AccessViolationException">Thrown when the runtime is unable to read from or write to the specified 'shape', 'V1' or 'V2' parameter.</exception>
  public static unsafe void FindBounds(TopoDS_Shape shape, TopoDS_Vertex V1, TopoDS_Vertex V2)
  {
    // Nothing is returned. Results come back through V1 and V2, so both must be existing wrappers.
    Module1.aqbx(shape.NativeInstance, V1.NativeInstance, V2.NativeInstance);
  } // end method 'FindBounds'
} // end class ShapeAnalysis
public abstract class NativeRecognitionHandle : global::System.IDisposable
{
  /// <summary>
  /// Same ownership and release pattern as NativeHandle8, for ShapeAnalysis_CanonicalRecognition.
  /// </summary>
  protected unsafe global::ShapeAnalysis_CanonicalRecognition* _NativeInstance;
  /// <summary>
  /// Indicates whether the underlying native object
  /// shall be released when the .NET wrapper gets garbage collected.
  /// </summary>
  protected bool _DeleteOnFinalize;
  protected virtual unsafe void DeleteInstance()
  {
    // Clears the pointer itself, so a repeated call frees nothing. ReleaseNativeInstance also
    // clears it afterwards.
    global::ShapeAnalysis_CanonicalRecognition* nativeInstance = _NativeInstance;
    if (nativeInstance != null)
    {
      Module1.aahh(nativeInstance, 1u);
      _NativeInstance = null;
    }
  }

  /// <summary>
  /// Indicates the initialization mode of the .NET wrapper.
  /// </summary>
  public enum InitMode : int
  {
    Uninitialized,
  }
  public unsafe NativeRecognitionHandle(global::ShapeAnalysis_CanonicalRecognition* instance, [global::System.Runtime.InteropServices.MarshalAsAttribute( global::System.Runtime.InteropServices.UnmanagedType.U1 )] bool deleteOnFinalize)
  {
    _NativeInstance = null;
    _DeleteOnFinalize = true;
    _NativeInstance = instance;
    _DeleteOnFinalize = deleteOnFinalize;
  }
  public unsafe NativeRecognitionHandle(InitMode init)
  {
    _NativeInstance = null;
    _DeleteOnFinalize = true;
  }
  ~NativeRecognitionHandle()
  {
    Dispose( false);
  }
  private unsafe void ReleaseNativeInstance()
  {
    if (_NativeInstance != null)
    {
      if (_DeleteOnFinalize)
      {
        DeleteInstance();
      }
      _NativeInstance = null;
    }
  }
  /// <summary>
  /// Determines whether the wrapped native pointer is null.
  /// </summary>
  /// <returns><c>true</c> if the wrapped native pointer is null; otherwise, <c>false</c>.</returns>
  [return: global::System.Runtime.InteropServices.MarshalAsAttribute( global::System.Runtime.InteropServices.UnmanagedType.U1 )]
  public unsafe bool IsDisposed()
  {
    return _NativeInstance == null;
  }
  [return: global::System.Runtime.InteropServices.MarshalAsAttribute( global::System.Runtime.InteropServices.UnmanagedType.U1 )]
  public override unsafe bool Equals(object obj)
  {
    if (this.GetType().IsInstanceOfType(obj) )
    {
      global::System.GC.KeepAlive(this);
      return (byte)((nint)_NativeInstance == (nint)((NativeRecognitionHandle)obj)._NativeInstance ? 1 : 0) != 0;
    }
    return false;
  }
  /// <summary>
  /// Gets the hash code for this object instance. Hash code is based on address of unmanaged object
  /// and not on its content, since two different .NET wrapper instances may link to same unmanaged instance.
  /// Hash codes are intended for efficient insertion and lookup in collections that are based on
  /// hash tables and not for cryptographic use.
  /// </summary>
  /// <returns>
  /// A hash code for the current object.
  /// </returns>
  public override unsafe int GetHashCode()
  {
    return (int)(nint)_NativeInstance;
  }
  protected virtual void Dispose(bool disposing)
  {
    ReleaseNativeInstance();
  }
  /// <summary>
  /// Releases the resources associated to this .NET wrapper instance,
  /// and if such action is requested, also the native unmanaged instance.
  /// </summary>
  public void Dispose()
  {
    Dispose( true);
    global::System.GC.SuppressFinalize(this);
    global::System.GC.KeepAlive(this);
  }
} // end class NativeRecognitionHandle
