/*
 * Enumerations shared by the window layer, covering themes, crash recovery, laser models and
 * types, lens conflicts, workspace modes, toolbar fields, processing actions, view actions, wizard
 * steps, rotary errors and workflows, pointer modes, tiling phases and layout modes. Each member
 * carries an explicit number, so reordering the source does not renumber them.
 */
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window
{
    public enum ApplicationTheme
    {
        /// <summary>
        /// Each theme carries a localization key for its displayed text.
        /// </summary>
        [LocalizedDescription("Attr_Auto")]
        Auto = 0,
        [LocalizedDescription("Attr_Blue")]
        Blue = 1,
        [LocalizedDescription("Attr_Light")]
        Light = 2,
    }

    /// <summary>
    /// Later is 0, so an unset choice means deferring recovery.
    /// </summary>
    public enum CrashRecoveryChoice
    {
        Later = 0,
        RestoreAll = 1,
        DiscardAll = 2,
    }

    /// <summary>
    /// Model numbers run without gaps from 0 to 13.
    /// </summary>
    public enum FiberLaserModel
    {
        IPG_YLP = 0,
        IPG_YLPM = 1,
        RAYCUS = 2,
        QUANTEL_M20HF = 3,
        QUANTEL_M20 = 4,
        MANLIGHT_PL = 5,
        VGEN_YPFL = 6,
        JPT = 7,
        EO = 8,
        QUANTEL_M20EG = 9,
        QUANTEL_M30EG = 10,
        UnsupportedReserved11 = 11,
        HFB = 12,
        Orion_Laser = 13,
    }

    public enum LaserDeviceType
    {
        CO2 = 0,
        YAG = 1,
        Fiber = 2,
        UV = 3,
    }

    internal enum LensConflictAction
    {
        ReplaceOrAdd = 0,
        Skip = 1,
        ChangeSerial = 2,
    }

    /// <summary>
    /// None is 0, the value of an unset mode.
    /// </summary>
    internal enum MarkingWorkspaceMode
    {
        None = 0,
        ThreeD = 1,
        Tiling = 2,
        Relief = 3,
        Rotary = 4,
        MultiHead = 5,
        MultiFile = 6,
    }

    internal enum MultiFileCc3dOutcome
    {
        Completed = 0,
        Interrupted = 1,
        SkippedLayerConditions = 2,
        Empty = 3,
        Failed = 4,
    }

    internal enum PageToolbarField
    {
        OriginX = 0,
        OriginY = 1,
        Width = 2,
        Height = 3,
        NudgeX = 4,
        NudgeY = 5,
        GridX = 6,
        GridY = 7,
    }

    /// <summary>
    /// These are plain values, not flags, so an action and its unavailable variant are separate
    /// members and cannot be combined.
    /// </summary>
    internal enum ProcessingAction
    {
        RedLight = 0,
        Mark = 1,
        Stop = 2,
        Preparing = 3,
        RedLightUnavailable = 4,
        MarkUnavailable = 5,
    }

    public enum RedLightStyle
    {
        Contour = 0,
        BoundingBox = 1,
    }

    internal enum ReferenceViewAction
    {
        PanLeft = 0,
        PanRight = 1,
        PanUp = 2,
        PanDown = 3,
        RotateLeft = 4,
        RotateRight = 5,
        RotateUp = 6,
        RotateDown = 7,
        ZoomIn = 8,
        ZoomOut = 9,
        Fit = 10,
    }

    public enum ReliefWizardStep
    {
        Crystal = 0,
        Focus = 1,
        Model = 2,
        Parameters = 3,
    }

    /// <summary>
    /// None is 0, so a default-initialised error means success.
    /// </summary>
    public enum RotaryFollowArtworkError
    {
        None = 0,
        NoDocument = 1,
        NoArtwork = 2,
        UnsupportedGeometry = 3,
        NonFiniteGeometry = 4,
        BudgetExceeded = 5,
        ReadFailed = 6,
    }

    public enum RotaryWorkflowKind
    {
        Divide = 0,
        Angle = 1,
        RepeatAngle = 2,
        Text = 3,
        Ruler = 4,
        Follow = 5,
    }

    public enum ThreeDPointerMode
    {
        Select = 0,
        Rotate = 1,
        Move = 2,
    }

    /// <summary>
    /// None is 0, the phase of an unset run.
    /// </summary>
    internal enum TiledMarkingRunPhase
    {
        None = 0,
        Moving = 1,
        Arrived = 2,
        Marking = 3,
    }

    /// <summary>
    /// Auto is numbered 5, between Quad and HorizontalRows, so numeric order does not group the
    /// automatic mode apart.
    /// </summary>
    public enum WorkspaceLayoutMode
    {
        Tabs = 0,
        SideBySide = 1,
        Stacked = 2,
        FocusAndStack = 3,
        Quad = 4,
        Auto = 5,
        HorizontalRows = 6,
    }
}
