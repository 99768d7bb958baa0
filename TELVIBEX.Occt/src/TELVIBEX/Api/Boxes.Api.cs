using System;

namespace TELVIBEX.Occt
{
    public unsafe partial class Bnd_HArray1OfBox
    {
        /// <summary>
        /// An array of void boxes indexed theLower..theUpper.
        /// </summary>
        public Bnd_HArray1OfBox(int theLower, int theUpper) : this(Module1.Bnd_HArray1OfBox_New(theLower, theUpper))
        {
        }
    }

    public unsafe partial class Bnd_BoundSortBox
    {
        /// <summary>
        /// An empty sorter; Initialize gives it its boxes.
        /// </summary>
        public Bnd_BoundSortBox() : this(Module1.Bnd_BoundSortBox_New(), true)
        {
        }

        /// <summary>
        /// Keeps the array of boxes to compare with (it must stay alive as long as the sorter).
        /// </summary>
        public void Initialize(Bnd_HArray1OfBox SetOfBox)
        {
            Module1.BoundSortBox_Initialize(NativeInstance, SetOfBox.NativeInstance);
            GC.KeepAlive(SetOfBox);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The indices of the kept boxes that theBox meets.
        /// </summary>
        public TColStd_ListOfInteger Compare(Bnd_Box theBox)
        {
            var list = new TColStd_ListOfInteger(Module1.BoundSortBox_Compare(NativeInstance, theBox.NativeInstance));
            GC.KeepAlive(theBox);
            GC.KeepAlive(this);
            return list;
        }
    }
}
