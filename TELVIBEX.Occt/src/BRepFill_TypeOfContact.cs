/*
 * Three int-backed contact kinds numbered 0 to 2, with NoContact as the zero default.
 */
namespace TELVIBEX.Occt
{
    public enum BRepFill_TypeOfContact : int
    {
        NoContact = 0,
        Contact = 1,
        ContactOnBorder = 2,
    }
}
