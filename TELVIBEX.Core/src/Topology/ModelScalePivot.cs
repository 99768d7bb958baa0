/*
 * Chooses whether a model scales about its local origin or bounds center.
 */
using System.Numerics;
using TELVIBEX.Common;
using TELVIBEX.Core.Shapes;

namespace TELVIBEX.Core.Topology;

enum ModelScalePivot
{
    LocalOrigin,
    LocalBoundsCenter
}
