/*
 * Adapts a native integer-map iterator, driven through the abstract Value, More and Next members,
 * to the IEnumerator<int> protocol used by foreach. MoveNext turns the native "test, then advance"
 * steps into the .NET "advance, then read" order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public abstract class IntegerIteratorBase : NativeIntegerIteratorObject, IEnumerator<int>, IDisposable, IEnumerator
{
    /// <summary>
    /// Marks that MoveNext has run once, so the first call only tests the starting position instead
    /// of skipping it.
    /// </summary>
    private bool _Started;

    public unsafe IntegerIteratorBase(NativeIntegerMap.Iterator* nativeInstance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
        : base(nativeInstance, deleteOnFinalize)
    {
        // If setup throws before constructed is set, the finally block disposes, releasing an
        // owned native iterator.
        bool constructed = false;
        try
        {
            _Started = false;
            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                Dispose(true);
            }
        }
    }

    public abstract int Value();

    [return: MarshalAs(UnmanagedType.U1)]
    public abstract bool More();

    public abstract void Next();

    [return: MarshalAs(UnmanagedType.U1)]
    public virtual bool MoveNext()
    {
        // With three elements, calls one to three return true (calls two and three advance first),
        // and call four advances past the end and returns false.
        if (_Started)
        {
            Next();
        }

        _Started = true;
        return More();
    }

    /// <summary>
    /// Restarting is unsupported; get a fresh enumerator instead.
    /// </summary>
    public virtual void Reset()
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Calls Value on each access rather than caching it.
    /// </summary>
    public virtual int Current => Value();

    object IEnumerator.Current => Value();
}
