namespace TELVIBEX.Occt
{
    /// <summary>
    /// Exposes a native array of entity owners as ISelectMgrEntityOwnerList. Its contents are
    /// walked through the nested Iterator.
    /// </summary>
    public sealed unsafe partial class AIS_NArray1OfEntityOwner : EntityOwnerArrayHandle, ISelectMgrEntityOwnerList
    {
        /// <summary>
        /// A list iterator to explore the contents of an Array1.<br />
        /// Exemple of use :<br />
        /// =================<br />
        /// Array1OfTransient ArrayOfShape(1,10);<br />
        /// .....<br />
        /// Array1OfTransient::Iterator anIterator(ArrayOfShape) ;<br />
        /// while (anIterator.More()) {<br />
        /// count << " A shape is : " << anIterator.Value()->DynamicType()->Name() << endl ;<br />
        /// anIterator.Next();<br />
        /// }
        /// </summary>
        public sealed class Iterator : NativeRefHandle
        {
            /// <summary>
            /// Wraps an existing native iterator pointer and passes false to the base, unchanged.
            /// </summary>
            public Iterator(global::NativeRefTarget* nativeInstance) : base(nativeInstance, false)
            {
            }

            public global::NativeRefTarget* NativeInstance {
                get {
                    return _NativeInstance;
                }
            }
            /// <summary>
            /// Initializes empty iterator with specified list
            /// </summary>
            public void Init(AIS_NArray1OfEntityOwner theList)
            {
                // Init and Initialize make the same native call with the list's pointer, so either
                // one binds the iterator to theList.
                Module1.mzr(_NativeInstance, theList.NativeInstance);
                System.GC.KeepAlive(this);
            }

            /// <summary>
            /// Initialize the list Iterator with items contain in a list
            /// </summary>
            public void Initialize(AIS_NArray1OfEntityOwner theList)
            {
                var arg_theList = theList.NativeInstance;
                Module1.mzr(_NativeInstance, arg_theList);
                System.GC.KeepAlive(this);
            }

        }

    }
}
