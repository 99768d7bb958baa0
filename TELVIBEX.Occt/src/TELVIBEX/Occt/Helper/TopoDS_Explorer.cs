/*
 * Lets a shape be walked with foreach by pairing a light explorer, which only stores the shape and
 * search options, with a nested enumerator that owns a native stack of iterators. Each
 * GetEnumerator call makes a new enumerator that copies those options and the shape's native
 * pointer, so separate loops share no state. The first MoveNext builds the stack through _Init;
 * later calls advance from the iterator on top of the stack and search for the next match, ending
 * when the stack is empty. Reset is not supported, and Dispose pops and disposes every iterator
 * before freeing the stack.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace TELVIBEX.Occt.Helper
{
    public partial class TopoDS_Explorer : IEnumerable<TopoDS_Shape>
    {
        private TopoDS_Shape _Shape;
        private TopAbs_ShapeEnum _ToFind;
        private TopAbs_ShapeEnum _ToAvoid;
        private bool _CumOrientation;
        private bool _CumLocation;
        
        public TopoDS_Explorer(TopoDS_Shape S, TopAbs_ShapeEnum ToFind, TopAbs_ShapeEnum ToAvoid, bool cumOrientation, bool cumLocation)
        {
            _Shape = S;
            _ToFind = ToFind;
            _ToAvoid = ToAvoid;
            _CumOrientation = cumOrientation;
            _CumLocation = cumLocation;
        }

        public IEnumerator<TopoDS_Shape> GetEnumerator()
        {
            return new TopoDS_ShapeEnumerator(this);
        }

        /// <summary>
        /// Non-generic enumeration is routed through the generic GetEnumerator, so both give the
        /// same walk.
        /// </summary>
        public virtual IEnumerator EnumerableGetEnumerator()
        {
            return GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return EnumerableGetEnumerator();
        }

        private unsafe partial class TopoDS_ShapeEnumerator : IEnumerator<TopoDS_Shape>
        {
            private IteratorStack* _iteratorStack;
            private global::TopoDS_Shape* _Shape;
            private TopAbs_ShapeEnum _ToFind;
            private TopAbs_ShapeEnum _ToAvoid;
            private bool _CumOrientation;
            private bool _CumLocation;
            private bool _Initialized;
            
            internal TopoDS_ShapeEnumerator(TopoDS_Explorer explorer)
            {
                _iteratorStack = null;
                _Initialized = false;
                // Only the native pointer is kept, so nothing here keeps the managed shape wrapper
                // reachable; a null explorer shape throws when the enumerator is created.
                _Shape = (global::TopoDS_Shape*)explorer._Shape.NativeInstance;
                _ToFind = explorer._ToFind;
                _ToAvoid = explorer._ToAvoid;
                _CumOrientation = explorer._CumOrientation;
                _CumLocation = explorer._CumLocation;
            }

            object IEnumerator.Current
            {
                get
                {
                    return Current;
                }
            }
            public virtual bool MoveNext()
            {
                // The first call builds the stack and finds the first match instead of advancing.
                if (!_Initialized)
                    return _Init();
                
                // An empty stack means the walk is finished, and every later call keeps returning
                // false.
                if (0 == _iteratorStack->ItemCount)
                {
                    GC.KeepAlive(this);
                    return false;
                }

                // Advances from the iterator on top of the stack, then _FindNext looks for the
                // next match.
                ExploreLevelDown(*_iteratorStack->ChangeTop());
                GC.KeepAlive(this);

                return _FindNext();
            }

            public virtual void Reset()
            {
                // Starting again needs a fresh GetEnumerator call.
                throw new NotSupportedException();
            }

            #region Destructor

            private void _OnDispose()
            {
                IteratorStack* iteratorStack;
                // Iterators are disposed top-down as they are popped; a null slot is popped
                // without disposal.
                while (null != _iteratorStack && 0 < _iteratorStack->ItemCount)
                {
                    global::TopoDS_Iterator* iterator = *(_iteratorStack->ChangeTop());
                    
                    if (iterator != null)
                            iterator->Dispose(true);
                    
                    IteratorStack_Pop(_iteratorStack);
                }

                // The stack itself is destroyed and deleted last, and the field is cleared so a
                // second Dispose does nothing.
                if((iteratorStack = _iteratorStack) != null)
                {
                    IteratorStack_Destructor(iteratorStack);
                    delete( (void*) iteratorStack );
                    _iteratorStack = null;
                }
                
                GC.KeepAlive(this);
            }

            protected virtual void Dispose(bool disposing)
            {
                // Native cleanup runs only on explicit Dispose; a false flag releases nothing.
                if (disposing)
                    _OnDispose();
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
                GC.KeepAlive(this);
            }
            #endregion
        }

    }
}
