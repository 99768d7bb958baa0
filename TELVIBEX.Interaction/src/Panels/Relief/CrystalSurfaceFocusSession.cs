namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>The panel's surface-focus state: the surface record taken for the current crystal, if any.</summary>
internal sealed class CrystalSurfaceFocusSession
{
    public CrystalSurfaceFocusRecord? Record { get; internal set; }

    /// <summary>The plan Z was moved to from the record, with the job inputs it was computed for.</summary>
    public CrystalSurfaceFocusApplied? Applied { get; internal set; }

    /// <summary>
    /// Drops the record for every reason but None, which leaves it valid: a Z move, a changed
    /// crystal or plan input, a started job or a cleared panel all need a new surface record.
    /// </summary>
    public void Invalidate(CrystalSurfaceFocusInvalidation reason)
    {
        if (reason != CrystalSurfaceFocusInvalidation.None)
        {
            Record = null;
            Applied = null;
        }
    }
}
