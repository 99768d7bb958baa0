/*
 * Reads and writes fields of a native structure in place, through fixed byte offsets from its
 * native pointer, so each accessor sees and changes the live native state without a copy. Offsets
 * 120 to 132 hold ints (identification, Z layer, priority and previous priority). Bytes 136 to 138
 * hold one-byte booleans. The uint at 140 packs eight one-bit flags, which are read and written by
 * shift and mask. Method accessors call GC.KeepAlive after touching memory so the wrapper stays
 * reachable until the access ends, while IsVisible(int) and IsAlwaysRendered hand the native
 * pointer to Module1 instead of reading an offset.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;


namespace TELVIBEX.Occt
{

    public unsafe class Graphic3d_CStructure : Standard_Transient
    {

        public Graphic3d_CStructure(global::Graphic3d_CStructure* nativeInstance) : base ((global::Standard_Transient*) nativeInstance)
        {
        }

        public Graphic3d_CStructure(global::Graphic3d_CStructure* nativeInstance, bool isNew) : base ((global::Standard_Transient*) nativeInstance, isNew)
        {
        }

        public global::Graphic3d_CStructure* NativeInstance
        {
            get
            {
                return (global::Graphic3d_CStructure*) _NativeInstance;
            }
        }

        /// <summary>
        /// Bit 0 of the flags word at offset 140. The flag properties below use bits 1 through 7 of
        /// the same word, so each setter must leave the other seven bits untouched.
        /// </summary>
        public uint IsInfinite
        {
            get
            {
                // Masking with 1 yields only 0 or 1, whatever the neighbouring bits hold.
                uint returnVal = *(uint*) ((byte*) _NativeInstance + 140) & 1;
                return returnVal;
            }
            set
            {
                // Clears bit 0, then ORs in only the low bit of value, so setting 3 stores 1 and
                // setting 2 stores 0. With the word at 0b1010, setting 1 gives 0b1011.
                uint* __field_ptr = (uint*) ((byte*) _NativeInstance + 140);
                *__field_ptr = (uint) ((*__field_ptr & ~1) | (value & 1));
            }
        }

        public uint stick
        {
            get
            {
                uint returnVal = *(uint*) ((byte*) _NativeInstance + 140) >> 1 & 1;
                return returnVal;
            }
            set
            {
                uint* __field_ptr = (uint*) ((byte*) _NativeInstance + 140);
                *__field_ptr = (uint) ((*__field_ptr & ~2) | (value & 1) << 1);
            }
        }

        public uint highlight
        {
            get
            {
                uint returnVal = *(uint*) ((byte*) _NativeInstance + 140) >> 2 & 1;
                return returnVal;
            }
            set
            {
                uint* __field_ptr = (uint*) ((byte*) _NativeInstance + 140);
                *__field_ptr = (uint) ((*__field_ptr & ~4) | (value & 1) << 2);
            }
        }

        /// <summary>
        /// Bit 3 of the flags word. IsVisible() below reads this same bit, so writing visible
        /// changes what IsVisible() returns.
        /// </summary>
        public uint visible
        {
            get
            {
                uint returnVal = *(uint*) ((byte*) _NativeInstance + 140) >> 3 & 1;
                return returnVal;
            }
            set
            {
                // Clears with ~8 and ORs in (value & 1) << 3. A word of 0b1111 with value 0
                // becomes 0b0111.
                uint* __field_ptr = (uint*) ((byte*) _NativeInstance + 140);
                *__field_ptr = (uint) ((*__field_ptr & ~8) | (value & 1) << 3);
            }
        }

        public uint HLRValidation
        {
            get
            {
                uint returnVal = *(uint*) ((byte*) _NativeInstance + 140) >> 4 & 1;
                return returnVal;
            }
            set
            {
                uint* __field_ptr = (uint*) ((byte*) _NativeInstance + 140);
                *__field_ptr = (uint) ((*__field_ptr & ~16) | (value & 1) << 4);
            }
        }

        public uint IsForHighlight
        {
            get
            {
                uint returnVal = *(uint*) ((byte*) _NativeInstance + 140) >> 5 & 1;
                return returnVal;
            }
            set
            {
                uint* __field_ptr = (uint*) ((byte*) _NativeInstance + 140);
                *__field_ptr = (uint) ((*__field_ptr & ~32) | (value & 1) << 5);
            }
        }

        public uint IsMutable
        {
            get
            {
                uint returnVal = *(uint*) ((byte*) _NativeInstance + 140) >> 6 & 1;
                return returnVal;
            }
            set
            {
                uint* __field_ptr = (uint*) ((byte*) _NativeInstance + 140);
                *__field_ptr = (uint) ((*__field_ptr & ~64) | (value & 1) << 6);
            }
        }

        public uint Is2dText
        {
            get
            {
                uint returnVal = *(uint*) ((byte*) _NativeInstance + 140) >> 7 & 1;
                return returnVal;
            }
            set
            {
                uint* __field_ptr = (uint*) ((byte*) _NativeInstance + 140);
                *__field_ptr = (uint) ((*__field_ptr & ~128) | (value & 1) << 7);
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool HasGroupTransformPersistence()
        {
            // Any nonzero byte at offset 138 reads as true, while the setter below writes exactly
            // 1 or 0.
            bool returnVal = *((byte*) _NativeInstance + 138) != 0;
            GC.KeepAlive(this);
            return returnVal;
        }

        public void SetGroupTransformPersistence([MarshalAs(UnmanagedType.U1)] bool theValue)
        {
            *((byte*) _NativeInstance + 138) = (byte) (theValue ? 1 : 0);
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsVisible(int theViewId)
        {
            // Unlike the parameterless overload, the per-view answer comes from Module1.xeq, given
            // the native pointer and the view id, not from the flag bit.
            bool returnVal = Module1.xeq((global::Graphic3d_CStructure*) _NativeInstance, theViewId);
            GC.KeepAlive(this);
            return returnVal;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsVisible()
        {
            // Same test as the visible property: bit 3 of the word at 140, where nonzero means
            // visible.
            bool returnVal = (*(uint*) ((byte*) _NativeInstance + 140) >> 3 & 1) != 0;
            GC.KeepAlive(this);
            return returnVal;
        }

        public int ZLayer()
        {
            int returnVal = *(int*) ((byte*) _NativeInstance + 124);
            GC.KeepAlive(this);
            return returnVal;
        }

        public int Identification()
        {
            int returnVal = *(int*) ((byte*) _NativeInstance + 120);
            GC.KeepAlive(this);
            return returnVal;
        }

        public Graphic3d_DisplayPriority Priority()
        {
            // The int is cast to the enum unchecked, so a stored value outside the enum's defined
            // members comes back as that raw number.
            Graphic3d_DisplayPriority returnVal = (Graphic3d_DisplayPriority) (*(int*) ((byte*) _NativeInstance + 128));
            GC.KeepAlive(this);
            return returnVal;
        }

        /// <summary>
        /// Priority and PreviousPriority sit at separate offsets (128 and 132), so setting one
        /// never changes the other.
        /// </summary>
        public void SetPriority(Graphic3d_DisplayPriority thePriority)
        {
            *(int*) ((byte*) _NativeInstance + 128) = (int) thePriority;
            GC.KeepAlive(this);
        }

        public Graphic3d_DisplayPriority PreviousPriority()
        {
            Graphic3d_DisplayPriority returnVal = (Graphic3d_DisplayPriority) (*(int*) ((byte*) _NativeInstance + 132));
            GC.KeepAlive(this);
            return returnVal;
        }

        public void SetPreviousPriority(Graphic3d_DisplayPriority thePriority)
        {
            *(int*) ((byte*) _NativeInstance + 132) = (int) thePriority;
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsCulled()
        {
            // Culling state is the byte at 136. SetCulled and MarkAsNotCulled both write it, and
            // MarkAsNotCulled always stores 0.
            bool returnVal = *((byte*) _NativeInstance + 136) != 0;
            GC.KeepAlive(this);
            return returnVal;
        }

        public void SetCulled([MarshalAs(UnmanagedType.U1)] bool theIsCulled)
        {
            *((byte*) _NativeInstance + 136) = (byte) (theIsCulled ? 1 : 0);
            GC.KeepAlive(this);
        }

        public void MarkAsNotCulled()
        {
            *((byte*) _NativeInstance + 136) = 0;
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool BndBoxClipCheck()
        {
            // The byte at 137 sits between the culled byte and the group transform persistence
            // byte, and any nonzero value reads as true.
            bool returnVal = *((byte*) _NativeInstance + 137) != 0;
            GC.KeepAlive(this);
            return returnVal;
        }

        public void SetBndBoxClipCheck([MarshalAs(UnmanagedType.U1)] bool theBndBoxClipCheck)
        {
            *((byte*) _NativeInstance + 137) = (byte) (theBndBoxClipCheck ? 1 : 0);
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsAlwaysRendered()
        {
            // The result comes from Module1.xdy rather than from any single offset this class
            // reads.
            bool returnVal = Module1.xdy((global::Graphic3d_CStructure*) _NativeInstance);
            GC.KeepAlive(this);
            return returnVal;
        }

        public static Graphic3d_CStructure CreateDowncasted(global::Graphic3d_CStructure* instance)
        {
            // Always builds a plain Graphic3d_CStructure through the one-argument constructor,
            // whatever the pointer refers to, and does not check for null.
            return new Graphic3d_CStructure(instance);
        }
    }
}
