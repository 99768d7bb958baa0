/*
 * Exposes a native list: Size reads its count as an int at a fixed byte offset in the native block
 * without a native call, and Reverse hands the block to Module1.aivh; both then keep the wrapper
 * alive.
 */
using System;

namespace TELVIBEX.Occt
{
    public sealed partial class Graphic3d_GraphicDriverFactoryList : NCollection_BaseList
    {
        public unsafe NativeDriverFactoryList *NativeInstance
        {
            get
            {
                return (NativeDriverFactoryList*)this._NativeInstance;
            }
        }

        public unsafe int Size()
        {
            int size = *(int *) ((nint) this._NativeInstance + 16);
            GC.KeepAlive(this);
            return size;
        }

        public unsafe void Reverse()
        {
            Module1.aivh(this._NativeInstance);
            GC.KeepAlive(this);
        }
    }
}
