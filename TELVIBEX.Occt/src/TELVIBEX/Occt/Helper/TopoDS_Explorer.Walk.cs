using System;

namespace TELVIBEX.Occt.Helper
{
    public partial class TopoDS_Explorer
    {
        private unsafe partial class TopoDS_ShapeEnumerator
        {
            /// <summary>
            /// The match the walk stands on: the root shape itself, or the value of the top iterator.
            /// </summary>
            private global::TopoDS_Shape* _Current;

            /// <summary>
            /// A new wrapper over a copy of the current match, so it stays valid after MoveNext.
            /// </summary>
            public TopoDS_Shape Current
            {
                get
                {
                    if (null == _Current) throw new InvalidOperationException();
                    var shape = new TopoDS_Shape(global::Module1.TopoDS_Shape_Copy(_Current));
                    GC.KeepAlive(this);
                    return shape;
                }
            }

            /// <summary>
            /// Builds the empty stack. A root of the type looked for is the only match; otherwise
            /// the walk starts below it.
            /// </summary>
            private bool _Init()
            {
                _Initialized = true;
                _iteratorStack = global::Module1.IteratorStack_New();
                _Current = null;
                if (null == _Shape || 0 == *(int*)_Shape)
                    return false;

                var type = global::Module1.TopoDS_Shape_ShapeType(_Shape);
                if (type == _ToFind)
                {
                    _Current = _Shape;
                    return true;
                }
                if (!_CanContain(type))
                    return false;

                _PushIterator(_Shape);
                return _FindNext();
            }

            /// <summary>
            /// A shape of this type may hold matches: it is more complex than the type looked for
            /// and than the type to avoid.
            /// </summary>
            private bool _CanContain(TopAbs_ShapeEnum type)
            {
                return type < _ToFind && (TopAbs_ShapeEnum.SHAPE == _ToAvoid || type < _ToAvoid);
            }

            private void _PushIterator(global::TopoDS_Shape* shape)
            {
                global::TopoDS_Iterator* iterator = global::Module1.TopoDS_Iterator_New();
                global::Module1.TopoDS_Iterator_Initialize_2(iterator, shape, _CumOrientation, _CumLocation);
                global::Module1.IteratorStack_Push(_iteratorStack, iterator);
            }

            /// <summary>
            /// Steps the iterator past the match it stands on.
            /// </summary>
            private void ExploreLevelDown(global::TopoDS_Iterator* iterator)
            {
                global::Module1.TopoDS_Iterator_Next(iterator);
            }

            /// <summary>
            /// Walks depth first from the top iterator to the next shape of the type looked for,
            /// going down into sub-shapes that may hold one and dropping exhausted levels.
            /// </summary>
            private bool _FindNext()
            {
                _Current = null;
                while (0 < _iteratorStack->ItemCount)
                {
                    global::TopoDS_Iterator* top = *_iteratorStack->ChangeTop();
                    if (!global::Module1.TopoDS_Iterator_More(top))
                    {
                        top->Dispose(true);
                        global::Module1.IteratorStack_Pop(_iteratorStack);
                        if (0 < _iteratorStack->ItemCount)
                            ExploreLevelDown(*_iteratorStack->ChangeTop());
                        continue;
                    }

                    global::TopoDS_Shape* value = global::Module1.TopoDS_Iterator_Value(top);
                    var type = global::Module1.TopoDS_Shape_ShapeType(value);
                    if (type == _ToFind)
                    {
                        _Current = value;
                        GC.KeepAlive(this);
                        return true;
                    }
                    if (_CanContain(type))
                        _PushIterator(value);
                    else
                        ExploreLevelDown(top);
                }
                GC.KeepAlive(this);
                return false;
            }
        }
    }
}
