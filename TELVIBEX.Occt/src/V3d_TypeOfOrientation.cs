/*
 * Direction codes 0 to 25: six single-axis, twelve two-axis and eight three-axis directions. After
 * them come the Zup_ and Yup_ aliases, which reuse those values.
 */
namespace TELVIBEX.Occt;

public enum V3d_TypeOfOrientation : int
{
    Xpos,
    Ypos,
    Zpos,
    Xneg,
    Yneg,
    Zneg,
    XposYpos,
    XposZpos,
    YposZpos,
    XnegYneg,
    XnegYpos,
    XnegZneg,
    XnegZpos,
    YnegZneg,
    YnegZpos,
    XposYneg,
    XposZneg,
    YposZneg,
    XposYposZpos,
    XposYnegZpos,
    XposYposZneg,
    XnegYposZpos,
    XposYnegZneg,
    XnegYposZneg,
    XnegYnegZpos,
    XnegYnegZneg,

    /// <summary>
    /// Because these are aliases, Enum.ToString on a value such as Zpos may return any of its
    /// names.
    /// </summary>
    Zup_AxoLeft = XnegYnegZpos,
    Zup_AxoRight = XposYnegZpos,
    Zup_Front = Yneg,
    Zup_Back = Ypos,
    Zup_Top = Zpos,
    Zup_Bottom = Zneg,
    Zup_Left = Xneg,
    Zup_Right = Xpos,

    /// <summary>
    /// For example, Yup_Front equals Zpos, and so does Zup_Top.
    /// </summary>
    Yup_AxoLeft = XnegYposZpos,
    Yup_AxoRight = XposYposZpos,
    Yup_Front = Zpos,
    Yup_Back = Zneg,
    Yup_Top = Ypos,
    Yup_Bottom = Yneg,
    Yup_Left = Xpos,
    Yup_Right = Xneg,
}
