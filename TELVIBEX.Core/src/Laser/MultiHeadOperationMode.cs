namespace TELVIBEX.Core.Laser
{
    /// <summary>
    /// How several scan heads share a job: tiled (stitched fields, the default), independent
    /// fields, the same job copied to every head, the CoBalt placement mode or a virtual layout.
    /// </summary>
    public enum MultiHeadOperationMode
    {
        Tiled = 0,
        IndependentFields,
        Duplicate,
        SynchronizedDuplicate = Duplicate,
        CoBalt,
        VirtualLayout,
    }
}
