namespace TELVIBEX.Common;

/// <summary>
/// What a laser-operation lease may do. A lease is acquired for one capability set and later
/// authorized for the capability each step needs: the step is allowed when the lease holds every
/// bit of it. The single-bit members are the checks; the operation names are the sets granted to
/// the kinds of work: output that moves but never emits (previews, red light, positioning),
/// output that may emit (marking of every kind, test laser) and controller maintenance.
/// </summary>
[Flags]
public enum LaserOperationCapability
{
    None = 0,

    // Single capabilities.
    Positioning = 1 << 0,
    Laser = 1 << 1,
    Light = 1 << 2,
    DigitalOutput = 1 << 3,
    Maintenance = 1 << 4,
    Serial = 1 << 5,
    ConnectionMutation = 1 << 6,
    RuntimeConfigure = 1 << 7,
    Hardware = 1 << 8,
    Timing = 1 << 9,

    Start = Hardware,
    Test = Laser,
    TestLaser = Laser,
    SafeOutputOnly = DigitalOutput,
    OpticalFocusPreflight = Positioning,

    // Output that moves the galvo or axes and may show the guide light, without emission.
    Motion = Positioning | Light | DigitalOutput | ConnectionMutation | RuntimeConfigure | Hardware | Timing,
    Preview = Motion,
    RedLight = Motion,
    FrameOrMark = Motion,
    MotionCommissioning = Motion,
    MotionAndDiagnostics = Motion,
    CommandExecution = Motion,
    ExtensionAxisPreview = Motion,
    OwnOutputConnection = Motion,

    // Output that may emit.
    Mark = Motion | Laser,
    Marking = Mark,
    Emission = Mark,
    Cc3dMark = Mark,
    Cc3dMarking = Mark,
    MarkingOutput = Mark,
    MachineOutput = Mark,
    MarkingAndIo = Mark,
    RealBoardEmission = Mark,
    ControllerBoundZeroEmission = Mark,
    MarkCapableWork = Mark,
    PlanningAndMachining = Mark,
    ExtensionAxisProduction = Mark,
    Device = Mark,
    Auxiliary = Mark,
    AuxiliaryOutput = Mark,
    TouringMark = Mark,
    LaserStatement = Mark,
    ExactTrack = Mark,
    NormalThreeD = Mark,
    FiberMarking = Mark,

    // Firmware and controller maintenance; never granted to ordinary work.
    ControllerMaintenance = Maintenance | Hardware | ConnectionMutation,
}

public static class LaserOperationCapabilityExtensions
{
    /// <summary>
    /// Throws when the token is cancelled, or when the launch gate's current lease no longer holds
    /// the capability (it was released, transferred or never granted it).
    /// </summary>
    public static void Verify(this LaserOperationCapability capability, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!LaserOperationLaunchGate.CurrentLeaseGrants(capability))
            throw new UnauthorizedAccessException(
                $"The current laser-operation lease does not grant {capability}.");
    }
}
