/*
 * Wraps a fixed-length block of unmanaged ints for adjacency work; the memory is not zeroed, so
 * each span must be written before it is read, and Dispose frees it.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TELVIBEX.Core.SurfaceMapping;

/// <summary>Unmanaged integer scratch buffers for indexed adjacency.</summary>
internal sealed partial class CoatMeshMap
{
    private sealed class IndexScratch : IDisposable
    {
        private readonly int _length;
        private readonly unsafe int* _memory;
        internal unsafe IndexScratch(int length)
        {
            _length = length; _memory = (int*)NativeMemory.Alloc((nuint)length, 4);
            if (_memory == null) throw new OutOfMemoryException();
        }
        internal unsafe Span<int> Span => new(_memory, _length);
        public unsafe void Dispose() => NativeMemory.Free(_memory);
    }
}
