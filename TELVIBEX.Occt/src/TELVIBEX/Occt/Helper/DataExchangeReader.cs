using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt.Helper
{
    /// <summary>
    /// Reads a mesh file of one of the data exchange formats (OBJ, glTF, PLY, VRML) into one shape,
    /// through the kernel's provider for that format.
    /// </summary>
    public unsafe class DataExchangeReader : IDisposable
    {
        private readonly DataExchangeFormat _Format;
        private void* _Reader;
        private bool _Ready;

        public DataExchangeReader(DataExchangeFormat format)
        {
            _Format = format;
            _Reader = global::Module1.DataExchange_New((int)format);
        }

        /// <summary>
        /// True when the kernel has a provider for the format.
        /// </summary>
        public static bool IsFormatAvailable(DataExchangeFormat format) => global::Module1.DataExchange_IsFormatAvailable((int)format);

        /// <summary>
        /// Why the last read failed; null after a successful one.
        /// </summary>
        public string LastError { get; private set; }

        /// <summary>
        /// Reads the file; false, with LastError set, when it cannot be read.
        /// </summary>
        public bool ReadFromFile(string path)
        {
            _Ready = false;
            LastError = null;
            sbyte* nativePath = (sbyte*)Marshal.StringToCoTaskMemUTF8(path).ToPointer();
            try
            {
                _Ready = global::Module1.DataExchange_ReadFile(_Reader, nativePath);
            }
            finally
            {
                Marshal.FreeCoTaskMem((IntPtr)nativePath);
            }
            if (!_Ready) LastError = $"The {_Format} file could not be read: " + path;
            GC.KeepAlive(this);
            return _Ready;
        }

        /// <summary>
        /// The shape read by ReadFromFile; null before a successful read.
        /// </summary>
        public TopoDS_Shape GetRootShape()
        {
            if (!_Ready) { GC.KeepAlive(this); return null; }
            global::TopoDS_Shape* shape = global::Module1.DataExchange_RootShape(_Reader);
            GC.KeepAlive(this);
            return null == shape ? null : new TopoDS_Shape(shape);
        }

        ~DataExchangeReader()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (null != _Reader)
            {
                global::Module1.DataExchange_Delete(_Reader);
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
