namespace TELVIBEX.SketchSolve
{
    /// <summary>
    /// Whether the solver may move a parameter (Variable) or must keep its value (Fixed).
    /// </summary>
    public enum Usage
    {
        Variable,
        Fixed
    }
}
