namespace TELVIBEX.Occt
{
    /// <summary>
    /// The out form of the boxes' Get, for callers that declare the bounds in the call.
    /// </summary>
    public static class BndBoxGetExtensions
    {
        public static void Get(this Bnd_Box box, out double theXmin, out double theYmin, out double theZmin, out double theXmax, out double theYmax, out double theZmax)
        {
            theXmin = theYmin = theZmin = theXmax = theYmax = theZmax = 0;
            box.Get(ref theXmin, ref theYmin, ref theZmin, ref theXmax, ref theYmax, ref theZmax);
        }

        public static void Get(this Bnd_Box2d box, out double theXmin, out double theYmin, out double theXmax, out double theYmax)
        {
            theXmin = theYmin = theXmax = theYmax = 0;
            box.Get(ref theXmin, ref theYmin, ref theXmax, ref theYmax);
        }
    }
}
