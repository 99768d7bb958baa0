/*
 * Gives managed access to a native ShapeFix_WireSegment and enumerates wire segments from a
 * ShapeFix_SequenceOfWireSegment. Each segment method forwards the native pointer and its
 * arguments to one Module1 routine. It then keeps the wrapper alive until that routine returns, so
 * the native segment cannot be released mid-call. The enumerator walks a closed index range and
 * fetches each item through Value on the sequence only when Current is read.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace TELVIBEX.Occt
{
    public sealed unsafe class ShapeFix_WireSegment : NativeWireSegmentBase
    {
        /// <summary>
        /// Borrows the native object: the wrapper never destroys it.
        /// </summary>
        public ShapeFix_WireSegment(global::ShapeFix_WireSegment* nativeInstance) : base(nativeInstance, false)
        {
        }

        /// <summary>
        /// Passes destroyNativeInstance straight to the base constructor, where false is the
        /// borrowing case used by the constructor above.
        /// </summary>
        public ShapeFix_WireSegment(global::ShapeFix_WireSegment* nativeInstance, bool destroyNativeInstance) : base(nativeInstance, destroyNativeInstance)
        {
        }
        /// <summary>
        /// Hides the base property and returns the same pointer typed as a ShapeFix_WireSegment.
        /// </summary>
        public new global::ShapeFix_WireSegment* NativeInstance => (global::ShapeFix_WireSegment*)_NativeInstance;
        public void Clear()
        {
            Module1.aqju((global::ShapeFix_WireSegment*)_NativeInstance);
            GC.KeepAlive(this);
        }

        public TopAbs_Orientation Orientation()
        {
            // The getter and the setter below call aqjt overloads, one without and one with an
            // orientation, and the enum value is cast across unchanged.
            TopAbs_Orientation ret = (TopAbs_Orientation)Module1.aqjt((global::ShapeFix_WireSegment*)_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        public void Orientation(TopAbs_Orientation ori)
        {
            Module1.aqjt((global::ShapeFix_WireSegment*)_NativeInstance, (global::TopAbs_Orientation)ori);
            GC.KeepAlive(this);
        }

        public bool IsClosed()
        {
            bool ret = Module1.aqjq((global::ShapeFix_WireSegment*)_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        public int NbEdges()
        {
            int ret = Module1.aqjp((global::ShapeFix_WireSegment*)_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }

        public void SetEdge(int i, TopoDS_Edge edge)
        {
            Module1.aqjn((global::ShapeFix_WireSegment*)_NativeInstance, i, (global::TopoDS_Edge*)edge.NativeInstance);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Forwards the edge with its patch index bounds iumin, iumax, ivmin and ivmax; the shorter
        /// overload below calls aqjm without them.
        /// </summary>
        public void AddEdge(int i, TopoDS_Edge edge, int iumin, int iumax, int ivmin, int ivmax)
        {
            Module1.aqjm((global::ShapeFix_WireSegment*)_NativeInstance, i, (global::TopoDS_Edge*)edge.NativeInstance, iumin, iumax, ivmin, ivmax);
            GC.KeepAlive(this);
        }

        public void AddEdge(int i, TopoDS_Edge edge)
        {
            Module1.aqjm((global::ShapeFix_WireSegment*)_NativeInstance, i, (global::TopoDS_Edge*)edge.NativeInstance);
            GC.KeepAlive(this);
        }

        public void SetPatchIndex(int i, int iumin, int iumax, int ivmin, int ivmax)
        {
            Module1.aqjl((global::ShapeFix_WireSegment*)_NativeInstance, i, iumin, iumax, ivmin, ivmax);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// DefineIUMin, DefineIUMax, DefineIVMin and DefineIVMax each pass a single bound for index
        /// i to its own routine, aqjk, aqjj, aqji and aqjh in turn.
        /// </summary>
        public void DefineIUMin(int i, int iumin)
        {
            Module1.aqjk((global::ShapeFix_WireSegment*)_NativeInstance, i, iumin);
            GC.KeepAlive(this);
        }

        public void DefineIUMax(int i, int iumax)
        {
            Module1.aqjj((global::ShapeFix_WireSegment*)_NativeInstance, i, iumax);
            GC.KeepAlive(this);
        }

        public void DefineIVMin(int i, int ivmin)
        {
            Module1.aqji((global::ShapeFix_WireSegment*)_NativeInstance, i, ivmin);
            GC.KeepAlive(this);
        }

        public void DefineIVMax(int i, int ivmax)
        {
            Module1.aqjh((global::ShapeFix_WireSegment*)_NativeInstance, i, ivmax);
            GC.KeepAlive(this);
        }

        public bool CheckPatchIndex(int i)
        {
            bool ret = Module1.aqjf((global::ShapeFix_WireSegment*)_NativeInstance, i);
            GC.KeepAlive(this);
            return ret;
        }

        public void SetVertex(TopoDS_Vertex theVertex)
        {
            Module1.aqje((global::ShapeFix_WireSegment*)_NativeInstance, (global::TopoDS_Vertex*)theVertex.NativeInstance);
            GC.KeepAlive(this);
        }

        public bool IsVertex()
        {
            bool ret = Module1.aqjc((global::ShapeFix_WireSegment*)_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }
    }

    public class WireSegmentEnumerator : System.Collections.Generic.IEnumerator<ShapeFix_WireSegment>
    {

        public ShapeFix_SequenceOfWireSegment _Enumerable;
        public int _CurrentIndex;
        public int _UpperIndex;

        public WireSegmentEnumerator(ShapeFix_SequenceOfWireSegment enumerable, int lower, int upper)
        {
            _Enumerable = enumerable;
            // Starts one below lower so the first MoveNext lands on lower. For lower 1 and upper
            // 3, MoveNext returns true for indices 1, 2 and 3, then false. With upper below lower,
            // as with lower 1 and upper 0, it returns false at once.
            _CurrentIndex = lower - 1;
            _UpperIndex = upper;
        }

        public virtual bool MoveNext()
        {

            var myIndex = _CurrentIndex;

            // The index stops at upper and is not advanced further, so calls after the end keep
            // returning false.
            if (myIndex < _UpperIndex)
            {
                _CurrentIndex = myIndex + 1;
                return true;
            }
            else
            {
                return false;
            }
        }

        public virtual void Reset()
        {
            // Reset is not supported; walking the range again needs a new enumerator.
            throw new NotSupportedException();
        }

        public virtual ShapeFix_WireSegment Current
        {
            get
            {
                // Each read of Current calls Value again for the current index, so no item is
                // cached between reads.
                var ret = _Enumerable.Value(_CurrentIndex);
                GC.KeepAlive(this);
                return ret;
            }
        }

        object System.Collections.IEnumerator.Current
        {
            get
            {
                var ret = _Enumerable.Value(_CurrentIndex);
                GC.KeepAlive(this);
                return ret;
            }
        }

        /// <summary>
        /// Holds no resources, so disposal does nothing beyond suppressing finalization.
        /// </summary>
        protected virtual void Dispose(bool disposing)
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
