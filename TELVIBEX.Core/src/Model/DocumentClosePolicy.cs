namespace TELVIBEX.Core
{
    /// <summary>
    /// What closing the application does with documents that have unsaved changes.
    /// </summary>
    public enum DocumentClosePolicy
    {
        /// <summary>Asks about each unsaved document in turn.</summary>
        AskOne
    }
}
