/*
 * Two int-backed material kinds: MATERIAL_ASPECT at zero and MATERIAL_PHYSIC at one.
 */
namespace TELVIBEX.Occt
{
    public enum Graphic3d_TypeOfMaterial : int
    {
        MATERIAL_ASPECT = 0,
        MATERIAL_PHYSIC = 1,
    }
}
