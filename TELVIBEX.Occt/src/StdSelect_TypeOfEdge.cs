/*
 * Edge kinds: AnyEdge is 0, Line is 1 and Circle is 2.
 */
namespace TELVIBEX.Occt;

public enum StdSelect_TypeOfEdge : int
{
    AnyEdge,
    Line,
    Circle,
}
