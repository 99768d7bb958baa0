/*
 * Walks indices lower through upper of an IBRepAdaptorCurveList, fetching the curve from the list
 * on every read of Current rather than storing it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public class CurveEnumerator: IEnumerator<BRepAdaptor_Curve>
{
    private IBRepAdaptorCurveList _Enumerable;
    private int _CurrentIndex;
    private int _UpperIndex;
    
    internal CurveEnumerator(IBRepAdaptorCurveList enumerable, int lower, int upper)
    {
        _Enumerable = enumerable;
        // Starts one below lower so the first MoveNext lands on lower; for example lower 1 and
        // upper 3 visit 1, 2, 3 and the fourth call returns false, while upper below lower yields
        // nothing.
        _CurrentIndex = lower - 1;
        _UpperIndex = upper;
    }
    
    [return: MarshalAs (UnmanagedType.U1)]
    public virtual bool MoveNext()
    {
        int currentIndex = _CurrentIndex;
        if (currentIndex < _UpperIndex)
        {
            _CurrentIndex = currentIndex + 1;
            return true;
        }
        return false;
    }
    
    public virtual void Reset()
    {
        // Not supported; a new enumerator is needed to walk the range again.
        throw new NotSupportedException();
    }
    
    public virtual BRepAdaptor_Curve Current
    {
        get
        {
            // Before the first MoveNext this asks the list for lower - 1, and after the end it
            // keeps returning the item at upper.
            BRepAdaptor_Curve __ret = _Enumerable.Value(_CurrentIndex);
            GC.KeepAlive(this);
            return __ret;
        }
    }
    
    object IEnumerator.Current
    {
        get
        {
            BRepAdaptor_Curve __ret = _Enumerable.Value(_CurrentIndex);
            GC.KeepAlive(this);
            return __ret;
        }
    }
    
    protected virtual void Dispose([MarshalAs (UnmanagedType.U1)] bool disposing)
    {
    }
    
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }
}
