/*
 * Configures a native builder algorithm by reading and writing fields of the native object at
 * fixed byte offsets, and sends result simplification through a Module1 call. Each setter has a
 * matching getter on the same offset: a flag byte at 100, the glue mode int at 104, flag bytes at
 * 108 and 109, and a builder pointer at 116. Every member ends with GC.KeepAlive, so the wrapper
 * stays reachable while its raw pointer is in use.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt
{
    public class BRepAlgoAPI_BuilderAlgo : TELVIBEX.Occt.BRepAlgoAPI_Algo
    {
        public new unsafe global::BRepAlgoAPI_BuilderAlgo* NativeInstance => (global::BRepAlgoAPI_BuilderAlgo*)_NativeInstance;

        public unsafe void SetArguments(TELVIBEX.Occt.TopTools_ListOfShape theLS)
        {
            global::NativeShapeList2* __local_theLS = theLS.NativeInstance;
            // The argument list is the field 80 bytes into the native object, and Module1.lsc gets
            // it together with the caller's list.
            global::Module1.lsc((global::NativeShapeList2*)((byte*)_NativeInstance + 80), __local_theLS);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Writes 1 or 0 into the byte at offset 100, and NonDestructive treats any nonzero byte
        /// there as true.
        /// </summary>
        public unsafe void SetNonDestructive([MarshalAs(UnmanagedType.U1)] bool theFlag)
        {
            *((byte*)_NativeInstance + 100) = (byte)(theFlag ? 1 : 0);
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool NonDestructive()
        {
            bool __ret = *((byte*)_NativeInstance + 100) != 0;
            GC.KeepAlive(this);
            return __ret;
        }

        public unsafe void SetGlue(TELVIBEX.Occt.BOPAlgo_GlueEnum theGlue)
        {
            *(int*)((byte*)_NativeInstance + 104) = (int)theGlue;
            GC.KeepAlive(this);
        }

        public unsafe TELVIBEX.Occt.BOPAlgo_GlueEnum Glue()
        {
            int __ret = *(int*)((byte*)_NativeInstance + 104);
            GC.KeepAlive(this);
            return (TELVIBEX.Occt.BOPAlgo_GlueEnum)__ret;
        }

        public unsafe void SetCheckInverted([MarshalAs(UnmanagedType.U1)] bool theCheck)
        {
            *((byte*)_NativeInstance + 108) = (byte)(theCheck ? 1 : 0);
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool CheckInverted()
        {
            bool __ret = *((byte*)_NativeInstance + 108) != 0;
            GC.KeepAlive(this);
            return __ret;
        }

        /// <summary>
        /// The overloads fill in defaults from right to left: both unify flags true and an angular
        /// tolerance of 1e-12. For example, SimplifyResult(false) calls akot with false, true,
        /// 1e-12.
        /// </summary>
        public unsafe void SimplifyResult()
        {
            global::Module1.akot((global::BRepAlgoAPI_BuilderAlgo*)_NativeInstance, true, true, 1e-12);
            GC.KeepAlive(this);
        }

        public unsafe void SimplifyResult([MarshalAs(UnmanagedType.U1)] bool theUnifyEdges)
        {
            global::Module1.akot((global::BRepAlgoAPI_BuilderAlgo*)_NativeInstance, theUnifyEdges, true, 1e-12);
            GC.KeepAlive(this);
        }

        public unsafe void SimplifyResult([MarshalAs(UnmanagedType.U1)] bool theUnifyEdges, [MarshalAs(UnmanagedType.U1)] bool theUnifyFaces)
        {
            global::Module1.akot((global::BRepAlgoAPI_BuilderAlgo*)_NativeInstance, theUnifyEdges, theUnifyFaces, 1e-12);
            GC.KeepAlive(this);
        }

        public unsafe void SimplifyResult([MarshalAs(UnmanagedType.U1)] bool theUnifyEdges, [MarshalAs(UnmanagedType.U1)] bool theUnifyFaces, double theAngularTol)
        {
            global::Module1.akot((global::BRepAlgoAPI_BuilderAlgo*)_NativeInstance, theUnifyEdges, theUnifyFaces, theAngularTol);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Shares the byte at offset 109 with HasHistory, so HasHistory reports whatever flag was
        /// stored here.
        /// </summary>
        public unsafe void SetToFillHistory([MarshalAs(UnmanagedType.U1)] bool theHistFlag)
        {
            *((byte*)_NativeInstance + 109) = (byte)(theHistFlag ? 1 : 0);
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool HasHistory()
        {
            bool __ret = *((byte*)_NativeInstance + 109) != 0;
            GC.KeepAlive(this);
            return __ret;
        }

        public unsafe TELVIBEX.Occt.BOPAlgo_Builder Builder()
        {
            // Reads a pointer stored at offset 116. A null pointer yields null; otherwise each
            // call builds a new wrapper around the same native address.
            global::BOPAlgo_Builder* __ret = *(global::BOPAlgo_Builder**)((byte*)_NativeInstance + 116);
            GC.KeepAlive(this);
            return __ret == null ? null : new TELVIBEX.Occt.BOPAlgo_Builder(__ret);
        }
    }
}
