/*
 * Int-backed selectors numbered 0 to 10: Mass, three center-of-mass coordinates, six inertia
 * components, then Unknown at 10.
 */
namespace TELVIBEX.Occt
{
    public enum GProp_ValueType : int
    {
        Mass = 0,
        CenterMassX = 1,
        CenterMassY = 2,
        CenterMassZ = 3,
        InertiaXX = 4,
        InertiaYY = 5,
        InertiaZZ = 6,
        InertiaXY = 7,
        InertiaXZ = 8,
        InertiaYZ = 9,
        Unknown = 10,            
    }
}
