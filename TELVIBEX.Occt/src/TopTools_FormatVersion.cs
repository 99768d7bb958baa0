/*
 * Versions are numbered 1 to 3, and CURRENT equals VERSION_3; the value 0 has no name.
 */
namespace TELVIBEX.Occt;

public enum TopTools_FormatVersion : int
{
    VERSION_1 = 1,
    VERSION_2 = 2,
    VERSION_3 = 3,
    CURRENT = VERSION_3
}
