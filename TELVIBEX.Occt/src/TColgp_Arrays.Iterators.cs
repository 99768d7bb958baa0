/*
 * Declares a nested Iterator for each TColgp array, one- or two-dimensional, plain or H-prefixed.
 * Each one wraps a single native pointer in a base class picked by element kind. Circ2d, Dir,
 * Dir2d, Lin2d, Pnt, Pnt2d, Vec, Vec2d, XY and XYZ each have one base and pointer pair, and all
 * four array variants of that kind reuse it. Each Iterator's one-argument constructor passes false
 * as the ownership flag, and the two-argument one passes the caller's flag through. NativeInstance
 * returns the base's stored pointer cast back, unchecked, to the type the constructors accept.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    public sealed unsafe partial class TColgp_Array1OfCirc2d : Circ2dArrayBase, IGpCirc2dList
    {
        /// <summary>
        /// Wraps a Circ2dData pointer through Circ2dNativeBase, the pair every Circ2d iterator
        /// uses.
        /// </summary>
        public sealed class Iterator : Circ2dNativeBase
        {
            /// <summary>
            /// Ownership flag defaults to false.
            /// </summary>
            public Iterator(Circ2dData *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(Circ2dData *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public Circ2dData *NativeInstance
            {
                get
                {
                    // Unchecked cast back to Circ2dData*, the only type either constructor
                    // accepts.
                    return (Circ2dData*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColgp_Array1OfDir : DirArrayBase, IDirList
    {
        /// <summary>
        /// Wraps a DirData pointer through DirNativeBase; the other Dir array variants use the same
        /// pair.
        /// </summary>
        public sealed class Iterator : DirNativeBase
        {
            public Iterator(DirData *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(DirData *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public DirData *NativeInstance
            {
                get
                {
                    return (DirData*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColgp_Array1OfDir2d : Dir2dArrayBase, IDir2dList
    {
        /// <summary>
        /// Wraps a Dir2dData pointer through Dir2dNativeBase; Array2, HArray1 and HArray2 of Dir2d
        /// reuse it.
        /// </summary>
        public sealed class Iterator : Dir2dNativeBase
        {
            /// <summary>
            /// Ownership flag defaults to false.
            /// </summary>
            public Iterator(Dir2dData *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(Dir2dData *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public Dir2dData *NativeInstance
            {
                get
                {
                    return (Dir2dData*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColgp_Array1OfLin2d : Lin2dArrayBase, IGpLin2dList
    {
        /// <summary>
        /// Wraps a Lin2dData pointer through Lin2dNativeBase; shared with every Lin2d array
        /// variant.
        /// </summary>
        public sealed class Iterator : Lin2dNativeBase
        {
            public Iterator(Lin2dData *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(Lin2dData *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public Lin2dData *NativeInstance
            {
                get
                {
                    // Unchecked cast back to Lin2dData*; a null stored pointer comes back as null.
                    return (Lin2dData*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColgp_Array1OfPnt : NativeObjectBase28, IPntList
    {
        /// <summary>
        /// Wraps a NativeHandleStruct pointer through NativeHandleBase17, the pair every Pnt
        /// iterator uses.
        /// </summary>
        public sealed class Iterator : NativeHandleBase17
        {
            /// <summary>
            /// Ownership flag defaults to false.
            /// </summary>
            public Iterator(NativeHandleStruct *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeHandleStruct *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeHandleStruct *NativeInstance
            {
                get
                {
                    return (NativeHandleStruct*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColgp_Array1OfPnt2d : Pnt2dArrayBase, IPnt2dList
    {
        /// <summary>
        /// Wraps a NativePnt2dArray pointer through NativeRefBase; all Pnt2d array variants share
        /// this pair.
        /// </summary>
        public sealed class Iterator : NativeRefBase
        {
            public Iterator(NativePnt2dArray *nativeInstance) : base(nativeInstance, false)
            {
            }

            /// <summary>
            /// Forwards the caller's ownership flag unchanged to NativeRefBase.
            /// </summary>
            public Iterator(NativePnt2dArray *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativePnt2dArray *NativeInstance
            {
                get
                {
                    return (NativePnt2dArray*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColgp_Array1OfVec : VecArrayBase, IVecList
    {
        /// <summary>
        /// Wraps a NativeValueStruct pointer through NativeValueBase4; every Vec iterator uses the
        /// same pair.
        /// </summary>
        public sealed class Iterator : NativeValueBase4
        {
            public Iterator(NativeValueStruct *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeValueStruct *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeValueStruct *NativeInstance
            {
                get
                {
                    // Unchecked cast back to NativeValueStruct*.
                    return (NativeValueStruct*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColgp_Array1OfVec2d : Vec2dArrayBase, IVec2dList
    {
        /// <summary>
        /// Wraps a NativeItemStruct pointer through NativeItemBase; shared by every Vec2d array
        /// variant.
        /// </summary>
        public sealed class Iterator : NativeItemBase
        {
            /// <summary>
            /// Ownership flag defaults to false.
            /// </summary>
            public Iterator(NativeItemStruct *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeItemStruct *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeItemStruct *NativeInstance
            {
                get
                {
                    return (NativeItemStruct*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColgp_Array1OfXY : NativePointBase, IXYList
    {
        /// <summary>
        /// Wraps a NativeXYArray pointer through NativeObjectBase29; every XY iterator uses the
        /// same pair.
        /// </summary>
        public sealed class Iterator : NativeObjectBase29
        {
            public Iterator(NativeXYArray *nativeInstance) : base(nativeInstance, false)
            {
            }

            /// <summary>
            /// Forwards the caller's ownership flag unchanged.
            /// </summary>
            public Iterator(NativeXYArray *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeXYArray *NativeInstance
            {
                get
                {
                    return (NativeXYArray*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColgp_Array1OfXYZ : XYZArrayBase, IXYZList
    {
        /// <summary>
        /// Wraps a NativeXYZArray pointer through NativeHandleBase18; every XYZ iterator uses the
        /// same pair.
        /// </summary>
        public sealed class Iterator : NativeHandleBase18
        {
            public Iterator(NativeXYZArray *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeXYZArray *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeXYZArray *NativeInstance
            {
                get
                {
                    // Unchecked cast back to NativeXYZArray*.
                    return (NativeXYZArray*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColgp_Array2OfCirc2d : Circ2dMatrixBase
    {
        /// <summary>
        /// Same Circ2dNativeBase and Circ2dData pairing as the one-dimensional iterator; nothing
        /// here depends on two dimensions.
        /// </summary>
        public sealed class Iterator : Circ2dNativeBase
        {
            /// <summary>
            /// Ownership flag defaults to false.
            /// </summary>
            public Iterator(Circ2dData *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(Circ2dData *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public Circ2dData *NativeInstance
            {
                get
                {
                    return (Circ2dData*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColgp_Array2OfDir : DirMatrixBase
    {
        /// <summary>
        /// Same DirNativeBase and DirData pairing as TColgp_Array1OfDir.Iterator.
        /// </summary>
        public sealed class Iterator : DirNativeBase
        {
            public Iterator(DirData *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(DirData *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public DirData *NativeInstance
            {
                get
                {
                    // Unchecked cast back to DirData*.
                    return (DirData*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColgp_Array2OfDir2d : NativeDir2dArrayBase
    {
        /// <summary>
        /// Same Dir2dNativeBase and Dir2dData pairing as TColgp_Array1OfDir2d.Iterator.
        /// </summary>
        public sealed class Iterator : Dir2dNativeBase
        {
            public Iterator(Dir2dData *nativeInstance) : base(nativeInstance, false)
            {
            }

            /// <summary>
            /// Forwards the caller's ownership flag unchanged.
            /// </summary>
            public Iterator(Dir2dData *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public Dir2dData *NativeInstance
            {
                get
                {
                    return (Dir2dData*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColgp_Array2OfLin2d : NativeLin2dArrayBase
    {
        /// <summary>
        /// Same Lin2dNativeBase and Lin2dData pairing as TColgp_Array1OfLin2d.Iterator.
        /// </summary>
        public sealed class Iterator : Lin2dNativeBase
        {
            /// <summary>
            /// Ownership flag defaults to false.
            /// </summary>
            public Iterator(Lin2dData *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(Lin2dData *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public Lin2dData *NativeInstance
            {
                get
                {
                    return (Lin2dData*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColgp_Array2OfPnt : NativePntArrayBase
    {
        /// <summary>
        /// Same NativeHandleBase17 and NativeHandleStruct pairing as TColgp_Array1OfPnt.Iterator.
        /// </summary>
        public sealed class Iterator : NativeHandleBase17
        {
            public Iterator(NativeHandleStruct *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeHandleStruct *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeHandleStruct *NativeInstance
            {
                get
                {
                    // Unchecked cast back to NativeHandleStruct*.
                    return (NativeHandleStruct*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColgp_Array2OfPnt2d : NativeArray2Base4
    {
        /// <summary>
        /// Same NativeRefBase and NativePnt2dArray pairing as TColgp_Array1OfPnt2d.Iterator.
        /// </summary>
        public sealed class Iterator : NativeRefBase
        {
            /// <summary>
            /// Ownership flag defaults to false.
            /// </summary>
            public Iterator(NativePnt2dArray *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativePnt2dArray *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativePnt2dArray *NativeInstance
            {
                get
                {
                    return (NativePnt2dArray*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColgp_Array2OfVec : NativeHandleBase19
    {
        /// <summary>
        /// Same NativeValueBase4 and NativeValueStruct pairing as TColgp_Array1OfVec.Iterator.
        /// </summary>
        public sealed class Iterator : NativeValueBase4
        {
            public Iterator(NativeValueStruct *nativeInstance) : base(nativeInstance, false)
            {
            }

            /// <summary>
            /// Forwards the caller's ownership flag unchanged.
            /// </summary>
            public Iterator(NativeValueStruct *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeValueStruct *NativeInstance
            {
                get
                {
                    return (NativeValueStruct*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColgp_Array2OfVec2d : NativeHandleBase2d
    {
        /// <summary>
        /// Same NativeItemBase and NativeItemStruct pairing as TColgp_Array1OfVec2d.Iterator.
        /// </summary>
        public sealed class Iterator : NativeItemBase
        {
            public Iterator(NativeItemStruct *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeItemStruct *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeItemStruct *NativeInstance
            {
                get
                {
                    // Unchecked cast back to NativeItemStruct*.
                    return (NativeItemStruct*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColgp_Array2OfXY : NativeResource2
    {
        /// <summary>
        /// Same NativeObjectBase29 and NativeXYArray pairing as TColgp_Array1OfXY.Iterator.
        /// </summary>
        public sealed class Iterator : NativeObjectBase29
        {
            /// <summary>
            /// Ownership flag defaults to false.
            /// </summary>
            public Iterator(NativeXYArray *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeXYArray *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeXYArray *NativeInstance
            {
                get
                {
                    return (NativeXYArray*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColgp_Array2OfXYZ : NativeArray2OfXYZBase
    {
        /// <summary>
        /// Same NativeHandleBase18 and NativeXYZArray pairing as TColgp_Array1OfXYZ.Iterator.
        /// </summary>
        public sealed class Iterator : NativeHandleBase18
        {
            public Iterator(NativeXYZArray *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeXYZArray *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeXYZArray *NativeInstance
            {
                get
                {
                    // Unchecked cast back to NativeXYZArray*.
                    return (NativeXYZArray*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColgp_HArray1OfCirc2d : Standard_Transient, IGpCirc2dList
    {
        /// <summary>
        /// Handle-array iterator on Circ2dNativeBase and Circ2dData, like the plain-array ones.
        /// </summary>
        public sealed class Iterator : Circ2dNativeBase
        {
            public Iterator(Circ2dData *nativeInstance) : base(nativeInstance, false)
            {
            }

            /// <summary>
            /// Forwards the caller's ownership flag unchanged.
            /// </summary>
            public Iterator(Circ2dData *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public Circ2dData *NativeInstance
            {
                get
                {
                    return (Circ2dData*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColgp_HArray1OfDir : Standard_Transient, IDirList
    {
        /// <summary>
        /// Handle-array iterator on DirNativeBase and DirData.
        /// </summary>
        public sealed class Iterator : DirNativeBase
        {
            /// <summary>
            /// Ownership flag defaults to false.
            /// </summary>
            public Iterator(DirData *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(DirData *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public DirData *NativeInstance
            {
                get
                {
                    return (DirData*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColgp_HArray1OfDir2d : Standard_Transient, IDir2dList
    {
        /// <summary>
        /// Handle-array iterator on Dir2dNativeBase and Dir2dData.
        /// </summary>
        public sealed class Iterator : Dir2dNativeBase
        {
            public Iterator(Dir2dData *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(Dir2dData *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public Dir2dData *NativeInstance
            {
                get
                {
                    // Unchecked cast back to Dir2dData*.
                    return (Dir2dData*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColgp_HArray1OfLin2d : Standard_Transient, IGpLin2dList
    {
        /// <summary>
        /// Handle-array iterator on Lin2dNativeBase and Lin2dData.
        /// </summary>
        public sealed class Iterator : Lin2dNativeBase
        {
            /// <summary>
            /// Ownership flag defaults to false.
            /// </summary>
            public Iterator(Lin2dData *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(Lin2dData *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public Lin2dData *NativeInstance
            {
                get
                {
                    return (Lin2dData*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColgp_HArray1OfPnt : Standard_Transient, IPntList
    {
        /// <summary>
        /// Handle-array iterator on NativeHandleBase17 and NativeHandleStruct.
        /// </summary>
        public sealed class Iterator : NativeHandleBase17
        {
            public Iterator(NativeHandleStruct *nativeInstance) : base(nativeInstance, false)
            {
            }

            /// <summary>
            /// Forwards the caller's ownership flag unchanged.
            /// </summary>
            public Iterator(NativeHandleStruct *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeHandleStruct *NativeInstance
            {
                get
                {
                    return (NativeHandleStruct*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColgp_HArray1OfPnt2d : Standard_Transient, IPnt2dList
    {
        /// <summary>
        /// Handle-array iterator on NativeRefBase and NativePnt2dArray.
        /// </summary>
        public sealed class Iterator : NativeRefBase
        {
            public Iterator(NativePnt2dArray *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativePnt2dArray *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativePnt2dArray *NativeInstance
            {
                get
                {
                    // Unchecked cast back to NativePnt2dArray*.
                    return (NativePnt2dArray*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColgp_HArray1OfVec : Standard_Transient, IVecList
    {
        /// <summary>
        /// Handle-array iterator on NativeValueBase4 and NativeValueStruct.
        /// </summary>
        public sealed class Iterator : NativeValueBase4
        {
            /// <summary>
            /// Ownership flag defaults to false.
            /// </summary>
            public Iterator(NativeValueStruct *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeValueStruct *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeValueStruct *NativeInstance
            {
                get
                {
                    return (NativeValueStruct*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColgp_HArray1OfVec2d : Standard_Transient, IVec2dList
    {
        /// <summary>
        /// Handle-array iterator on NativeItemBase and NativeItemStruct.
        /// </summary>
        public sealed class Iterator : NativeItemBase
        {
            public Iterator(NativeItemStruct *nativeInstance) : base(nativeInstance, false)
            {
            }

            /// <summary>
            /// Forwards the caller's ownership flag unchanged.
            /// </summary>
            public Iterator(NativeItemStruct *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeItemStruct *NativeInstance
            {
                get
                {
                    return (NativeItemStruct*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColgp_HArray1OfXY : Standard_Transient, IXYList
    {
        /// <summary>
        /// Handle-array iterator on NativeObjectBase29 and NativeXYArray.
        /// </summary>
        public sealed class Iterator : NativeObjectBase29
        {
            public Iterator(NativeXYArray *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeXYArray *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeXYArray *NativeInstance
            {
                get
                {
                    // Unchecked cast back to NativeXYArray*.
                    return (NativeXYArray*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColgp_HArray1OfXYZ : Standard_Transient, IXYZList
    {
        /// <summary>
        /// Handle-array iterator on NativeHandleBase18 and NativeXYZArray.
        /// </summary>
        public sealed class Iterator : NativeHandleBase18
        {
            /// <summary>
            /// Ownership flag defaults to false.
            /// </summary>
            public Iterator(NativeXYZArray *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeXYZArray *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeXYZArray *NativeInstance
            {
                get
                {
                    return (NativeXYZArray*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColgp_HArray2OfCirc2d : Standard_Transient
    {
        /// <summary>
        /// Two-dimensional handle-array iterator, still on Circ2dNativeBase and Circ2dData.
        /// </summary>
        public sealed class Iterator : Circ2dNativeBase
        {
            public Iterator(Circ2dData *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(Circ2dData *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public Circ2dData *NativeInstance
            {
                get
                {
                    // Unchecked cast back to Circ2dData*.
                    return (Circ2dData*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColgp_HArray2OfDir : Standard_Transient
    {
        /// <summary>
        /// Two-dimensional handle-array iterator on DirNativeBase and DirData.
        /// </summary>
        public sealed class Iterator : DirNativeBase
        {
            /// <summary>
            /// Ownership flag defaults to false.
            /// </summary>
            public Iterator(DirData *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(DirData *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public DirData *NativeInstance
            {
                get
                {
                    return (DirData*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColgp_HArray2OfDir2d : Standard_Transient
    {
        /// <summary>
        /// Two-dimensional handle-array iterator on Dir2dNativeBase and Dir2dData.
        /// </summary>
        public sealed class Iterator : Dir2dNativeBase
        {
            public Iterator(Dir2dData *nativeInstance) : base(nativeInstance, false)
            {
            }

            /// <summary>
            /// Forwards the caller's ownership flag unchanged.
            /// </summary>
            public Iterator(Dir2dData *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public Dir2dData *NativeInstance
            {
                get
                {
                    return (Dir2dData*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColgp_HArray2OfLin2d : Standard_Transient
    {
        /// <summary>
        /// Two-dimensional handle-array iterator on Lin2dNativeBase and Lin2dData.
        /// </summary>
        public sealed class Iterator : Lin2dNativeBase
        {
            public Iterator(Lin2dData *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(Lin2dData *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public Lin2dData *NativeInstance
            {
                get
                {
                    // Unchecked cast back to Lin2dData*.
                    return (Lin2dData*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColgp_HArray2OfPnt : Standard_Transient
    {
        /// <summary>
        /// Two-dimensional handle-array iterator on NativeHandleBase17 and NativeHandleStruct.
        /// </summary>
        public sealed class Iterator : NativeHandleBase17
        {
            /// <summary>
            /// Ownership flag defaults to false.
            /// </summary>
            public Iterator(NativeHandleStruct *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeHandleStruct *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeHandleStruct *NativeInstance
            {
                get
                {
                    return (NativeHandleStruct*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColgp_HArray2OfPnt2d : Standard_Transient
    {
        /// <summary>
        /// Two-dimensional handle-array iterator on NativeRefBase and NativePnt2dArray.
        /// </summary>
        public sealed class Iterator : NativeRefBase
        {
            public Iterator(NativePnt2dArray *nativeInstance) : base(nativeInstance, false)
            {
            }

            /// <summary>
            /// Forwards the caller's ownership flag unchanged.
            /// </summary>
            public Iterator(NativePnt2dArray *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativePnt2dArray *NativeInstance
            {
                get
                {
                    return (NativePnt2dArray*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColgp_HArray2OfVec : Standard_Transient
    {
        /// <summary>
        /// Two-dimensional handle-array iterator on NativeValueBase4 and NativeValueStruct.
        /// </summary>
        public sealed class Iterator : NativeValueBase4
        {
            public Iterator(NativeValueStruct *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeValueStruct *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeValueStruct *NativeInstance
            {
                get
                {
                    // Unchecked cast back to NativeValueStruct*.
                    return (NativeValueStruct*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColgp_HArray2OfVec2d : Standard_Transient
    {
        /// <summary>
        /// Two-dimensional handle-array iterator on NativeItemBase and NativeItemStruct.
        /// </summary>
        public sealed class Iterator : NativeItemBase
        {
            /// <summary>
            /// Ownership flag defaults to false.
            /// </summary>
            public Iterator(NativeItemStruct *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeItemStruct *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeItemStruct *NativeInstance
            {
                get
                {
                    return (NativeItemStruct*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColgp_HArray2OfXY : Standard_Transient
    {
        /// <summary>
        /// Two-dimensional handle-array iterator on NativeObjectBase29 and NativeXYArray.
        /// </summary>
        public sealed class Iterator : NativeObjectBase29
        {
            public Iterator(NativeXYArray *nativeInstance) : base(nativeInstance, false)
            {
            }

            /// <summary>
            /// Forwards the caller's ownership flag unchanged.
            /// </summary>
            public Iterator(NativeXYArray *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeXYArray *NativeInstance
            {
                get
                {
                    return (NativeXYArray*)_NativeInstance;
                }
            }
        }
    }

    public sealed unsafe partial class TColgp_HArray2OfXYZ : Standard_Transient
    {
        /// <summary>
        /// Two-dimensional handle-array iterator on NativeHandleBase18 and NativeXYZArray.
        /// </summary>
        public sealed class Iterator : NativeHandleBase18
        {
            public Iterator(NativeXYZArray *nativeInstance) : base(nativeInstance, false)
            {
            }

            public Iterator(NativeXYZArray *nativeInstance, bool ownsNativeInstance) : base(nativeInstance, ownsNativeInstance)
            {
            }

            public NativeXYZArray *NativeInstance
            {
                get
                {
                    // Unchecked cast back to NativeXYZArray*, the only type either constructor
                    // accepts.
                    return (NativeXYZArray*)_NativeInstance;
                }
            }
        }
    }
}
