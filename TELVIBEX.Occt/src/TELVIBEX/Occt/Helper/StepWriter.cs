using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt.Helper
{
    /// <summary>
    /// This class serves to write a STEP model.
    /// </summary>
    public unsafe partial class StepWriter : IDisposable
    {
        /// <summary>
        /// The native writer lives in CoTaskMem memory owned by this instance and is null after
        /// disposal.
        /// </summary>
        private global::STEPControl_Writer* _Writer;
        
        /// <summary>
        /// Creates an instance of this class.
        /// </summary>
        public StepWriter()
        {
            // Native object will be created at _Writer
            var writer = (global::STEPControl_Writer*)Marshal.AllocCoTaskMem(sizeof(global::STEPControl_Writer));
            // If native construction throws, the block is freed and _Writer stays null.
            try
            {
                *writer = new global::STEPControl_Writer();
            }
            catch
            {
                Marshal.FreeCoTaskMem((IntPtr)writer);
                throw;
            }
            _Writer = writer;
            // This keeps the instance reachable until the native object is stored.
            GC.KeepAlive(this);
        }

        #region Destructor

        private void _Destructor()
        {
            
            _OnDispose();
        }

        /// <summary>
        /// Setting the pointer to null makes repeated disposal a no-op.
        /// </summary>
        private void _OnDispose()
        {
            var writer = _Writer;
            if (null != writer)
            {
                global::STEPControl_Writer* nativeWriter = (global::STEPControl_Writer*)writer;
                // Call destructor and free memory...
                nativeWriter->Dispose();
                // The native destructor must run before its memory is freed, because the object
                // lives in that block.
                Marshal.FreeCoTaskMem((IntPtr)nativeWriter);
                _Writer = null;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            _OnDispose();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        #endregion
        #region Methods

        /// <summary>
        /// Writes the file with the specified path in STEP format.
        /// </summary>
        /// <param name="path">The path to save the file to.</param>
        /// <returns>True if the file was written successfully, false otherwise.</returns>
        public bool WriteToFile(string path)
        {
            // The path is passed as UTF-8 and freed once the native call returns.
            sbyte* nativePath = (sbyte*)Marshal.StringToCoTaskMemUTF8(path).ToPointer();
            bool returnValue =
                0 != StepWriter_Write(_Writer, nativePath);
            Marshal.FreeCoTaskMem((IntPtr)nativePath);
            // This keeps the instance reachable until after the native write completes.
            GC.KeepAlive(this);
            return returnValue;
        }
        #endregion
    }
}
