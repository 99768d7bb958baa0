/*
 * Exposes a native sequence of shader variables as a collection indexed from 1 and as an
 * IEnumerable of Graphic3d_ShaderVariable wrappers. One int at offset 24 holds the element count,
 * read by Size, Length, Upper and IsEmpty, while Lower always returns 1, so the valid indices for
 * a count of n are 1 to n. Reverse, Exchange and Split pass the native sequence to Module1
 * routines. Enumerators are handed 1 and the count as read at request time. Value returns null for
 * a null node, and the nested Iterator decides More and equality from the first int of the native
 * iterator.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Collections;


namespace TELVIBEX.Occt
{
    public sealed unsafe class Graphic3d_ShaderVariableList : NativeSequenceBase3, IEnumerable<Graphic3d_ShaderVariable>
    {
        public Graphic3d_ShaderVariableList(global::NativeShaderVariableList* nativeInstance) : base ((NativeSequence3*)nativeInstance, false)
        {
        }

        public Graphic3d_ShaderVariableList(global::NativeShaderVariableList* nativeInstance, bool isNew = true) : base ((NativeSequence3*)nativeInstance, isNew)
        {
        }

        public global::NativeShaderVariableList* NativeInstance
        {
            get
            {
                return (global::NativeShaderVariableList*)_NativeInstance;
            }
        }

        /// <summary>
        /// Size, Length and Upper are three names for the same stored count. For 2 variables, all
        /// three return 2.
        /// </summary>
        public int Size()
        {
            int returnVal = *(int*) ((byte*) _NativeInstance + 24);
            GC.KeepAlive(this);
            return returnVal;
        }

        public int Length()
        {
            int returnVal = *(int*) ((byte*) _NativeInstance + 24);
            GC.KeepAlive(this);
            return returnVal;
        }

        /// <summary>
        /// Returns 1 without touching native memory, so the first element is at index 1, not 0.
        /// </summary>
        public int Lower()
        {
            GC.KeepAlive(this);
            return 1;
        }

        public int Upper()
        {
            int returnVal = *(int*) ((byte*) _NativeInstance + 24);
            GC.KeepAlive(this);
            return returnVal;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsEmpty()
        {
            // True only when the stored count is exactly 0.
            bool returnVal = *(int*) ((byte*) _NativeInstance + 24) == 0;
            GC.KeepAlive(this);
            return returnVal;
        }

        public void Reverse()
        {
            Module1.aivi((NCollection_BaseSequence*) _NativeInstance);
            GC.KeepAlive(this);
        }

        public void Exchange(int I, int J)
        {
            Module1.aivj((NCollection_BaseSequence*) _NativeInstance, I, J);
            GC.KeepAlive(this);
        }

        public void Split(int theIndex, Graphic3d_ShaderVariableList theSeq)
        {
            // Reading theSeq._NativeInstance first means a null theSeq throws
            // NullReferenceException before either Module1 call.
            global::NativeShaderVariableList* seqInstance = (global::NativeShaderVariableList*)theSeq._NativeInstance;
            global::NativeShaderVariableList* selfInstance = (global::NativeShaderVariableList*)_NativeInstance;
            // Module1.yaj receives theSeq and a pointer 4 bytes into this sequence. Module1.aivn
            // then receives this sequence, theIndex and theSeq, in that order.
            Module1.yaj(seqInstance, (global::opencascade.NativeSequenceNode*) ((byte*) selfInstance + 4));
            Module1.aivn((NCollection_BaseSequence*) selfInstance, theIndex, (NCollection_BaseSequence*) seqInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The item at theIndex (1-based), read from the sequence's nodes.
        /// </summary>
        public unsafe Graphic3d_ShaderVariable Value(int theIndex)
        {
            byte* __item = Module1.NCollection_Sequence_Value(_NativeInstance, theIndex);
            // With a null node the pointer stays null. Otherwise the node's first int is taken as
            // the shader variable pointer.
            var __object = __item == null ? null : (global::Graphic3d_ShaderVariable*)(nint)(*(int*)__item);
            GC.KeepAlive(this);
            // Null maps to null here, so CreateDowncasted is only reached with a non-null pointer.
            return __object == null ? null : Graphic3d_ShaderVariable.CreateDowncasted(__object);
        }

        public IEnumerator<Graphic3d_ShaderVariable> GetEnumerator()
        {
            // The count is taken at this moment and passed with a lower bound of 1 to
            // ShaderVariableEnumerator, so a count of 0 gives the range 1 to 0.
            int _extent = *(int*) ((byte*) _NativeInstance + 24);
            GC.KeepAlive(this);
            GC.KeepAlive(this);
            return new ShaderVariableEnumerator(this, 1, _extent);
        }

        public IEnumerator GetEnumerator2()
        {
            int _extent = *(int*) ((byte*) _NativeInstance + 24);
            GC.KeepAlive(this);
            GC.KeepAlive(this);
            return new ShaderVariableEnumerator(this, 1, _extent);
        }

        /// <summary>
        /// Routes the non-generic interface to GetEnumerator2, which creates the same
        /// ShaderVariableEnumerator over the same bounds.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator2();
        }

        /// <summary>
        /// Wraps a native sequence iterator whose first int drives both More and the equality
        /// tests.
        /// </summary>
        public sealed unsafe class Iterator : NativeSequenceIteratorBase2
        {
            public Iterator(global::NativeShaderVariableList.Iterator* nativeInstance) : base ((NativeSequence3.Iterator*)nativeInstance, false)
            {
            }

            public Iterator(global::NativeShaderVariableList.Iterator* nativeInstance, bool isNew = true) : base ((NativeSequence3.Iterator*)nativeInstance, isNew)
            {
            }

            public global::NativeShaderVariableList.Iterator* NativeInstance
            {
                get
                {
                    return (global::NativeShaderVariableList.Iterator*)_NativeInstance;
                }
            }

            [return: MarshalAs(UnmanagedType.U1)]
            public bool More()
            {
                bool returnVal;
                // Returns false only for a zero first int. Every other value, negative included,
                // reports more items.
                if (*(int*) _NativeInstance == 0)
                {
                    returnVal = false;
                }
                else
                {
                    returnVal = true;
                }
                GC.KeepAlive(this);
                return returnVal;
            }

            [return: MarshalAs(UnmanagedType.U1)]
            public bool IsEqual(Graphic3d_ShaderVariableList.Iterator theOther)
            {
                // Compares the first int of each native iterator. Iterators from different
                // sequences can compare equal if those ints match.
                bool returnVal = *(int*) _NativeInstance == *(int*) theOther._NativeInstance;
                GC.KeepAlive(this);
                return returnVal;
            }

            [return: MarshalAs(UnmanagedType.U1)]
            public override bool Equals(object obj)
            {
                // Identical references are equal at once, with no native read.
                if (Object.ReferenceEquals(this, obj))
                {
                    return true;
                }
                if (Object.ReferenceEquals(null, obj))
                {
                    GC.KeepAlive(this);
                    return false;
                }
                System.Type t1 = GetType();
                System.Type t2 = obj.GetType();
                // Only the same type or a subclass passes, and Iterator is sealed, so just another
                // Iterator reaches the first-int comparison.
                if (!t1.Equals(t2) && !t2.IsSubclassOf(t1))
                {
                    GC.KeepAlive(this);
                    return false;
                }
                Graphic3d_ShaderVariableList.Iterator o = (Graphic3d_ShaderVariableList.Iterator) obj;
                bool returnVal = *(int*) _NativeInstance == *(int*) o._NativeInstance;
                GC.KeepAlive(this);
                return returnVal;
            }
        }
    }
}
