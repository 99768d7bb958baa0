namespace TELVIBEX.Occt
{
    // FFI enum `BRepLib_FaceError` -> C# mirror
    public enum BRepLib_FaceError : int
    {
        /// <summary>
        /// FaceDone is 0. The failure values follow as 1 to 4.
        /// </summary>
        FaceDone = 0,
        NoFace = 1,
        NotPlanar = 2,
        CurveProjectionFailed = 3,
        ParametersOutOfRange = 4,
    }
}
