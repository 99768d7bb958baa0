/*
 * Int-backed status codes where OK is zero and the other 27 members run from 1 to 27, each with an
 * explicit value.
 */
namespace TELVIBEX.Occt
{
    public enum BRepFeat_StatusError : int
    {
        /// <summary>
        /// Zero is also the default of any enum type, so an unassigned field of this type reads as
        /// OK.
        /// </summary>
        OK = 0,
        BadDirect = 1,
        BadIntersect = 2,
        EmptyBaryCurve = 3,
        EmptyCutResult = 4,
        FalseSide = 5,
        IncDirection = 6,
        IncSlidFace = 7,
        IncParameter = 8,
        IncTypes = 9,
        IntervalOverlap = 10,
        InvFirstShape = 11,
        InvOption = 12,
        InvShape = 13,
        LocOpeNotDone = 14,
        LocOpeInvNotDone = 15,
        NoExtFace = 16,
        NoFaceProf = 17,
        NoGluer = 18,
        NoIntersectF = 19,
        NoIntersectU = 20,
        NoParts = 21,
        NoProjPt = 22,
        NotInitialized = 23,
        NotYetImplemented = 24,
        NullRealTool = 25,
        NullToolF = 26,
        NullToolU = 27
    }
}
