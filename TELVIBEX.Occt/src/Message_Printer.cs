/*
 * Wraps a native message printer and reads or writes its trace level as the int at byte offset 8,
 * cast to and from Message_Gravity. The cast is unchecked, so any stored int comes back as a
 * Message_Gravity even if it names no member. SetTraceLevel writes the value straight into native
 * memory, and each accessor calls GC.KeepAlive after the access.
 */
using System;
using System.Runtime.CompilerServices;


namespace TELVIBEX.Occt
{
    public unsafe class Message_Printer : Standard_Transient
    {

        public Message_Printer(global::Message_Printer* nativeInstance) : base ((global::Standard_Transient*) nativeInstance)
        {
        }

        public Message_Printer(global::Message_Printer* nativeInstance, bool isNew) : base ((global::Standard_Transient*) nativeInstance, isNew)
        {
        }

        public global::Message_Printer* NativeInstance
        {
            get
            {
                return (global::Message_Printer*) _NativeInstance;
            }
        }

        public Message_Gravity GetTraceLevel()
        {
            Message_Gravity returnVal = (Message_Gravity) (*(int*) ((byte*) _NativeInstance + 8));
            GC.KeepAlive(this);
            return returnVal;
        }

        public void SetTraceLevel(Message_Gravity theTraceLevel)
        {
            *(int*) ((byte*) _NativeInstance + 8) = (int) theTraceLevel;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Wraps any pointer as a Message_Printer through the one-argument constructor, with no
        /// null check.
        /// </summary>
        public static Message_Printer CreateDowncasted(global::Message_Printer* instance)
        {
            return new Message_Printer(instance);
        }
    }
}
