namespace TELVIBEX.Occt
{
    public unsafe partial class Quantity_Color
    {
        /// <summary>
        /// The colour of the three components in the given colour system.
        /// </summary>
        public Quantity_Color(double theC1, double theC2, double theC3, Quantity_TypeOfColor theType)
            : this(Module1.Quantity_Color_Ctor())
        {
            SetValues(theC1, theC2, theC3, theType);
        }
    }
}
