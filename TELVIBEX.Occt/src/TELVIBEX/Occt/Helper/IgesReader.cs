using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt.Helper
{
    /// <summary>
    /// Reads an IGES file and transfers its roots into one shape.
    /// </summary>
    public unsafe class IgesReader : IDisposable
    {
        private void* _Reader = global::Module1.IgesReader_New();
        private bool _Ready;

        /// <summary>
        /// Why the last read failed; null after a successful one.
        /// </summary>
        public string LastError { get; private set; }

        /// <summary>
        /// Reads an IGES file; false, with LastError set, when it cannot be read.
        /// </summary>
        public bool ReadFromFile(string path)
        {
            _Ready = false;
            LastError = null;
            sbyte* nativePath = (sbyte*)Marshal.StringToCoTaskMemUTF8(path).ToPointer();
            try
            {
                _Ready = global::Module1.IgesReader_ReadFile(_Reader, nativePath);
            }
            finally
            {
                Marshal.FreeCoTaskMem((IntPtr)nativePath);
            }
            if (!_Ready) LastError = "The IGES file could not be read: " + path;
            GC.KeepAlive(this);
            return _Ready;
        }

        /// <summary>
        /// The roots read by ReadFromFile as one shape; null before a successful read.
        /// </summary>
        public TopoDS_Shape GetRootShape()
        {
            if (!_Ready) { GC.KeepAlive(this); return null; }
            global::TopoDS_Shape* shape = global::Module1.IgesReader_TransferRoots(_Reader);
            GC.KeepAlive(this);
            return null == shape ? null : new TopoDS_Shape(shape);
        }

        ~IgesReader()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (null != _Reader)
            {
                global::Module1.IgesReader_Delete(_Reader);
                _Reader = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
