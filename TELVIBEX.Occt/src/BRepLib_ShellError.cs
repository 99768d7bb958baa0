namespace TELVIBEX.Occt
{
    // FFI enum BRepLib_ShellError -> C# mirror
    public enum BRepLib_ShellError : int
    {
        /// <summary>
        /// ShellDone is 0. The failure values are 1 to 3.
        /// </summary>
        ShellDone = 0,
        EmptyShell = 1,
        DisconnectedShell = 2,
        ShellParametersOutOfRange = 3,
    }
}
