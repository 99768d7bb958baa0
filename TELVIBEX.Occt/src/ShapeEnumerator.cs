/*
 * Walks indices lower through upper of an ITopoDSShapeList and fetches each TopoDS_Shape from the
 * list on every read of Current rather than caching it. The enumerator holds no native resource,
 * so Dispose only suppresses finalization.
 */
using System;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt
{
	public class ShapeEnumerator : System.Collections.Generic.IEnumerator<TopoDS_Shape>
	{
	    private ITopoDSShapeList _Enumerable = null;
	    private int _CurrentIndex;
	    private int _UpperIndex;

	    public ShapeEnumerator(ITopoDSShapeList enumerable, int lower, int upper)
	    {
	        _Enumerable = enumerable;
	        // Starting one below lower makes the first MoveNext land on lower: with lower 1 and
	        // upper 3 it yields 1, 2, 3, and with upper 0 it returns false at once.
	        _CurrentIndex = lower - 1;
	        _UpperIndex = upper;
	    }

	    [return: MarshalAs(UnmanagedType.U1)]
	    public virtual bool MoveNext()
	    {
	        // Past the end the index stays at upper, so further calls keep returning false.
	        if (_CurrentIndex < _UpperIndex)
	        {
	            ++_CurrentIndex;
	            return true;
	        }

	        return false;
	    }

	    public virtual void Reset()
	    {
	        throw new System.NotSupportedException();
	    }

	    public virtual TopoDS_Shape Current
	    {
	        get
	        {
	            // Before the first MoveNext this asks the list for index lower minus 1.
	            TopoDS_Shape ret = _Enumerable.Value(_CurrentIndex);
	            System.GC.KeepAlive(this);
	            return ret;
	        }
	    }

	    object System.Collections.IEnumerator.Current
	    {
	        get
	        {
	            TopoDS_Shape ret = _Enumerable.Value(_CurrentIndex);
	            System.GC.KeepAlive(this);
	            return ret;
	        }
	    }

	    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	    {
	    }

	    public void Dispose()
	    {
	        Dispose(true);
	        GC.SuppressFinalize(this);
	        GC.KeepAlive(this);
	    }
	}
}
