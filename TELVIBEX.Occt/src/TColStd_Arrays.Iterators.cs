/*
 * Declares a nested Iterator for each TColStd one- and two-dimensional array and its H-prefixed
 * handle counterpart, and each one wraps a single native pointer. Every Iterator has two
 * constructors: the one-argument form passes false as the ownership flag to its base, and the
 * two-argument form passes the caller's flag through. NativeInstance reads the pointer the base
 * stored and casts it back, unchecked, to the type the constructors accept. Iterators for the same
 * element kind use one base class and one pointer type, whichever array variant declares them, so
 * the same native pointer type can be wrapped by any of them.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    /// <summary>
    /// Implements ITCollectionAsciiStringList; its iterator pairs NativeHandle13 with
    /// NativeHandleData, as in TColStd_HArray1OfAsciiString.
    /// </summary>
    public sealed unsafe partial class TColStd_Array1OfAsciiString : NativeObject13, ITCollectionAsciiStringList
    {
        public sealed class Iterator : NativeHandle13
        {
            /// <summary>
            /// One-argument form: the ownership flag is fixed at false.
            /// </summary>
            public Iterator(NativeHandleData *nativeInstance) : base(nativeInstance, false)
            {
            }

            /// <summary>
            /// Forwards the caller's ownership flag unchanged to NativeHandle13.
            /// </summary>
            public Iterator(NativeHandleData *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeHandleData *NativeInstance
            {
                get
                {
                    // The cast trusts that the stored pointer is the NativeHandleData
                    // passed at construction.
                    return (NativeHandleData*)_NativeInstance;
                }
            }
        }
    }

    /// <summary>
    /// Implements IBoolList; every Boolean iterator here shares NativeWrapper6 and
    /// NativeWrapperData.
    /// </summary>
    public sealed unsafe partial class TColStd_Array1OfBoolean : NativeReference, IBoolList
    {
        public sealed class Iterator : NativeWrapper6
        {
            /// <summary>
            /// Ownership flag defaults to false for this overload.
            /// </summary>
            public Iterator(NativeWrapperData *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeWrapperData *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            /// <summary>
            /// Returns the stored pointer cast back to NativeWrapperData*; nothing is checked, so a
            /// null stored pointer comes back as null.
            /// </summary>
            public NativeWrapperData *NativeInstance
            {
                get
                {
                    return (NativeWrapperData*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColStd_Array1OfByte : NativeByteArrayBase, IByteSequence
    {
        /// <summary>
        /// Wraps a NativeByteArray2 pointer through NativeResourceBase, the same pairing
        /// TColStd_HArray1OfByte's iterator uses.
        /// </summary>
        public sealed class Iterator : NativeResourceBase
        {
            /// <summary>
            /// Defaults the ownership flag to false.
            /// </summary>
            public Iterator(NativeByteArray2 *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeByteArray2 *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            /// <summary>
            /// Unchecked cast back to NativeByteArray2*; it matches because both constructors
            /// accept only that pointer type.
            /// </summary>
            public NativeByteArray2 *NativeInstance
            {
                get
                {
                    return (NativeByteArray2*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColStd_Array1OfCharacter : NativeCharacterArrayBase, ISbyteList
    {
        /// <summary>
        /// Wraps a NativeCharacterArray pointer through NativeSequenceBase14; the Character
        /// iterators of Array2, HArray1 and HArray2 use the same pair.
        /// </summary>
        public sealed class Iterator : NativeSequenceBase14
        {
            /// <summary>
            /// Passes false, so the base is told this wrapper does not own the pointer.
            /// </summary>
            public Iterator(NativeCharacterArray *nativeInstance) : base(nativeInstance, false)
            {
            }

            /// <summary>
            /// Passes the flag as given; with true, the base is told this wrapper owns the pointer.
            /// </summary>
            public Iterator(NativeCharacterArray *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeCharacterArray *NativeInstance
            {
                get
                {
                    return (NativeCharacterArray*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColStd_Array1OfExtendedString : NativeExtendedStringArrayBase, ITCollectionExtendedStringList
    {
        /// <summary>
        /// Wraps a NativeExtendedStringArray pointer through NativeMapBase8, the same pair
        /// TColStd_HArray1OfExtendedString's iterator uses.
        /// </summary>
        public sealed class Iterator : NativeMapBase8
        {
            public Iterator(NativeExtendedStringArray *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeExtendedStringArray *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            /// <summary>
            /// Casts the base's stored pointer back to NativeExtendedStringArray*; if that pointer
            /// is null, the result is null too.
            /// </summary>
            public NativeExtendedStringArray *NativeInstance
            {
                get
                {
                    return (NativeExtendedStringArray*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColStd_Array1OfInteger : NativeBoundedBase, IIntList
    {
        /// <summary>
        /// Wraps a NativeIntegerArray pointer through NativeStorageBase; the Integer iterators of
        /// Array2, HArray1 and HArray2 share this pair.
        /// </summary>
        public sealed class Iterator : NativeStorageBase
        {
            /// <summary>
            /// Ownership flag fixed at false.
            /// </summary>
            public Iterator(NativeIntegerArray *nativeInstance) : base(nativeInstance, false)
            {
            }

            /// <summary>
            /// Caller decides ownership; the flag reaches NativeStorageBase unchanged.
            /// </summary>
            public Iterator(NativeIntegerArray *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeIntegerArray *NativeInstance
            {
                get
                {
                    return (NativeIntegerArray*)_NativeInstance;
                }
            }
        }
    }

    /// <summary>
    /// Implements no list interface; its iterator shares NativeHandleBase and
    /// NativeHandle4 with TColStd_HArray1OfListOfInteger.
    /// </summary>
    public sealed unsafe partial class TColStd_Array1OfListOfInteger : NativeListArrayBase
    {
        public sealed class Iterator : NativeHandleBase
        {
            /// <summary>
            /// Passes false, so the wrapper is not marked as owner of the NativeHandle4 pointer.
            /// </summary>
            public Iterator(NativeHandle4 *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeHandle4 *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            /// <summary>
            /// Unchecked cast back to NativeHandle4*, the only type either constructor accepts.
            /// </summary>
            public NativeHandle4 *NativeInstance
            {
                get
                {
                    return (NativeHandle4*)_NativeInstance;
                }
            }
        }
    }

    /// <summary>
    /// Implements IDoubleList; the Real iterators share NativeSequenceBase and
    /// NativeSequenceHandle2.
    /// </summary>
    public sealed unsafe partial class TColStd_Array1OfReal : NativeRealArrayBase, IDoubleList
    {
        public sealed class Iterator : NativeSequenceBase
        {
            /// <summary>
            /// Defaults the ownership flag to false.
            /// </summary>
            public Iterator(NativeSequenceHandle2 *nativeInstance) : base(nativeInstance, false)
            {
            }

            /// <summary>
            /// Forwards the caller's ownership flag unchanged to NativeSequenceBase.
            /// </summary>
            public Iterator(NativeSequenceHandle2 *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeSequenceHandle2 *NativeInstance
            {
                get
                {
                    // Unchecked cast back to NativeSequenceHandle2.
                    return (NativeSequenceHandle2*)_NativeInstance;
                }
            }
        }
    }

    /// <summary>
    /// Implements IStandardTransientList; the Transient iterators share NativeMapBase and
    /// NativeMapHandle.
    /// </summary>
    public sealed unsafe partial class TColStd_Array1OfTransient : NativeTransientArrayBase, IStandardTransientList
    {
        public sealed class Iterator : NativeMapBase
        {
            /// <summary>
            /// One-argument form: ownership flag false.
            /// </summary>
            public Iterator(NativeMapHandle *nativeInstance) : base(nativeInstance, false)
            {
            }

            /// <summary>
            /// Forwards the caller's ownership flag unchanged to NativeMapBase.
            /// </summary>
            public Iterator(NativeMapHandle *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeMapHandle *NativeInstance
            {
                get
                {
                    // Unchecked cast back to NativeMapHandle*, the type both constructors take.
                    return (NativeMapHandle*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColStd_Array2OfBoolean : NativeBoolMatrixBase
    {
        /// <summary>
        /// Same base and pointer type as TColStd_Array1OfBoolean.Iterator; nothing in this class
        /// depends on the array having two dimensions.
        /// </summary>
        public sealed class Iterator : NativeWrapper6
        {
            /// <summary>
            /// Ownership flag defaults to false.
            /// </summary>
            public Iterator(NativeWrapperData *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeWrapperData *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeWrapperData *NativeInstance
            {
                get
                {
                    // Unchecked cast back to NativeWrapperData*.
                    return (NativeWrapperData*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColStd_Array2OfCharacter : NativeCharMatrixBase
    {
        /// <summary>
        /// Same NativeSequenceBase14 and NativeCharacterArray pairing as the one-dimensional
        /// Character iterator.
        /// </summary>
        public sealed class Iterator : NativeSequenceBase14
        {
            /// <summary>
            /// Ownership flag defaults to false.
            /// </summary>
            public Iterator(NativeCharacterArray *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeCharacterArray *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeCharacterArray *NativeInstance
            {
                get
                {
                    return (NativeCharacterArray*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColStd_Array2OfInteger : NativeIntMatrixBase
    {
        /// <summary>
        /// Same NativeStorageBase and NativeIntegerArray pairing as
        /// TColStd_Array1OfInteger.Iterator, with no dimension-specific logic.
        /// </summary>
        public sealed class Iterator : NativeStorageBase
        {
            public Iterator(NativeIntegerArray *nativeInstance) : base(nativeInstance, false)
            {
            }

            /// <summary>
            /// Forwards the caller's ownership flag unchanged.
            /// </summary>
            public Iterator(NativeIntegerArray *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeIntegerArray *NativeInstance
            {
                get
                {
                    return (NativeIntegerArray*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColStd_Array2OfReal : System.IDisposable
    {
        /// <summary>
        /// Same NativeSequenceBase and NativeSequenceHandle2 pairing as
        /// TColStd_Array1OfReal.Iterator.
        /// </summary>
        public sealed class Iterator : NativeSequenceBase
        {
            public Iterator(NativeSequenceHandle2 *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeSequenceHandle2 *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeSequenceHandle2 *NativeInstance
            {
                get
                {
                    // Unchecked cast back to NativeSequenceHandle2*, the type both constructors
                    // take.
                    return (NativeSequenceHandle2*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColStd_Array2OfTransient : System.IDisposable
    {
        /// <summary>
        /// Same NativeMapBase and NativeMapHandle pairing as TColStd_Array1OfTransient.Iterator.
        /// </summary>
        public sealed class Iterator : NativeMapBase
        {
            /// <summary>
            /// Ownership flag defaults to false.
            /// </summary>
            public Iterator(NativeMapHandle *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeMapHandle *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeMapHandle *NativeInstance
            {
                get
                {
                    return (NativeMapHandle*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColStd_HArray1OfAsciiString : Standard_Transient, ITCollectionAsciiStringList
    {
        /// <summary>
        /// Handle-array iterator with the same NativeHandle13 and NativeHandleData pairing as
        /// TColStd_Array1OfAsciiString.Iterator.
        /// </summary>
        public sealed class Iterator : NativeHandle13
        {
            public Iterator(NativeHandleData *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeHandleData *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeHandleData *NativeInstance
            {
                get
                {
                    // Unchecked cast back to NativeHandleData*.
                    return (NativeHandleData*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColStd_HArray1OfBoolean : Standard_Transient, IBoolList
    {
        /// <summary>
        /// Same NativeWrapper6 base and NativeWrapperData pointer as the other Boolean iterators.
        /// </summary>
        public sealed class Iterator : NativeWrapper6
        {
            /// <summary>
            /// Ownership flag defaults to false.
            /// </summary>
            public Iterator(NativeWrapperData *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeWrapperData *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeWrapperData *NativeInstance
            {
                get
                {
                    return (NativeWrapperData*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColStd_HArray1OfByte : Standard_Transient, IByteSequence
    {
        /// <summary>
        /// Same NativeResourceBase and NativeByteArray2 pairing as TColStd_Array1OfByte.Iterator.
        /// </summary>
        public sealed class Iterator : NativeResourceBase
        {
            public Iterator(NativeByteArray2 *nativeInstance) : base(nativeInstance, false)
            {
            }

            /// <summary>
            /// Forwards the caller's ownership flag unchanged.
            /// </summary>
            public Iterator(NativeByteArray2 *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeByteArray2 *NativeInstance
            {
                get
                {
                    return (NativeByteArray2*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColStd_HArray1OfCharacter : Standard_Transient, ISbyteList
    {
        /// <summary>
        /// Same NativeSequenceBase14 and NativeCharacterArray pairing as the other Character
        /// iterators.
        /// </summary>
        public sealed class Iterator : NativeSequenceBase14
        {
            public Iterator(NativeCharacterArray *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeCharacterArray *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeCharacterArray *NativeInstance
            {
                get
                {
                    // Unchecked cast back to NativeCharacterArray*.
                    return (NativeCharacterArray*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColStd_HArray1OfExtendedString : Standard_Transient, ITCollectionExtendedStringList
    {
        /// <summary>
        /// Same NativeMapBase8 and NativeExtendedStringArray pairing as
        /// TColStd_Array1OfExtendedString.Iterator.
        /// </summary>
        public sealed class Iterator : NativeMapBase8
        {
            /// <summary>
            /// Ownership flag defaults to false.
            /// </summary>
            public Iterator(NativeExtendedStringArray *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeExtendedStringArray *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeExtendedStringArray *NativeInstance
            {
                get
                {
                    return (NativeExtendedStringArray*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColStd_HArray1OfInteger : Standard_Transient, IIntList
    {
        /// <summary>
        /// Same NativeStorageBase and NativeIntegerArray pairing as the other Integer iterators.
        /// </summary>
        public sealed class Iterator : NativeStorageBase
        {
            public Iterator(NativeIntegerArray *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeIntegerArray *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeIntegerArray *NativeInstance
            {
                get
                {
                    // Unchecked cast back to NativeIntegerArray*.
                    return (NativeIntegerArray*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColStd_HArray1OfListOfInteger : Standard_Transient
    {
        /// <summary>
        /// Same NativeHandleBase and NativeHandle4 pairing as
        /// TColStd_Array1OfListOfInteger.Iterator.
        /// </summary>
        public sealed class Iterator : NativeHandleBase
        {
            public Iterator(NativeHandle4 *nativeInstance) : base(nativeInstance, false)
            {
            }

            /// <summary>
            /// Forwards the caller's ownership flag unchanged.
            /// </summary>
            public Iterator(NativeHandle4 *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeHandle4 *NativeInstance
            {
                get
                {
                    return (NativeHandle4*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColStd_HArray1OfReal : Standard_Transient, IDoubleList
    {
        /// <summary>
        /// Same NativeSequenceBase and NativeSequenceHandle2 pairing as the other Real iterators.
        /// </summary>
        public sealed class Iterator : NativeSequenceBase
        {
            /// <summary>
            /// Ownership flag defaults to false.
            /// </summary>
            public Iterator(NativeSequenceHandle2 *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeSequenceHandle2 *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeSequenceHandle2 *NativeInstance
            {
                get
                {
                    return (NativeSequenceHandle2*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColStd_HArray1OfTransient : Standard_Transient, IStandardTransientList
    {
        /// <summary>
        /// Same NativeMapBase and NativeMapHandle pairing as the other Transient iterators.
        /// </summary>
        public sealed class Iterator : NativeMapBase
        {
            public Iterator(NativeMapHandle *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeMapHandle *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeMapHandle *NativeInstance
            {
                get
                {
                    // Unchecked cast back to NativeMapHandle*.
                    return (NativeMapHandle*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColStd_HArray2OfBoolean : Standard_Transient
    {
        /// <summary>
        /// Two-dimensional handle-array variant, still on NativeWrapper6 and NativeWrapperData.
        /// </summary>
        public sealed class Iterator : NativeWrapper6
        {
            public Iterator(NativeWrapperData *nativeInstance) : base(nativeInstance, false)
            {
            }

            /// <summary>
            /// Forwards the caller's ownership flag unchanged.
            /// </summary>
            public Iterator(NativeWrapperData *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeWrapperData *NativeInstance
            {
                get
                {
                    return (NativeWrapperData*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColStd_HArray2OfCharacter : Standard_Transient
    {
        /// <summary>
        /// Two-dimensional handle-array variant on NativeSequenceBase14 and NativeCharacterArray.
        /// </summary>
        public sealed class Iterator : NativeSequenceBase14
        {
            public Iterator(NativeCharacterArray *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeCharacterArray *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeCharacterArray *NativeInstance
            {
                get
                {
                    // Unchecked cast back to NativeCharacterArray*.
                    return (NativeCharacterArray*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColStd_HArray2OfInteger : Standard_Transient
    {
        /// <summary>
        /// Two-dimensional handle-array variant on NativeStorageBase and NativeIntegerArray.
        /// </summary>
        public sealed class Iterator : NativeStorageBase
        {
            /// <summary>
            /// Ownership flag defaults to false.
            /// </summary>
            public Iterator(NativeIntegerArray *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeIntegerArray *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeIntegerArray *NativeInstance
            {
                get
                {
                    return (NativeIntegerArray*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColStd_HArray2OfReal : Standard_Transient
    {
        /// <summary>
        /// Two-dimensional handle-array variant on NativeSequenceBase and NativeSequenceHandle2.
        /// </summary>
        public sealed class Iterator : NativeSequenceBase
        {
            public Iterator(NativeSequenceHandle2 *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeSequenceHandle2 *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeSequenceHandle2 *NativeInstance
            {
                get
                {
                    // Unchecked cast back to NativeSequenceHandle2*.
                    return (NativeSequenceHandle2*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColStd_HArray2OfTransient : Standard_Transient
    {
        /// <summary>
        /// Two-dimensional handle-array variant on NativeMapBase and NativeMapHandle.
        /// </summary>
        public sealed class Iterator : NativeMapBase
        {
            /// <summary>
            /// Ownership flag defaults to false.
            /// </summary>
            public Iterator(NativeMapHandle *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeMapHandle *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeMapHandle *NativeInstance
            {
                get
                {
                    // Unchecked cast back to NativeMapHandle.
                    return (NativeMapHandle*)_NativeInstance;
                }
            }
        }
    }
}
