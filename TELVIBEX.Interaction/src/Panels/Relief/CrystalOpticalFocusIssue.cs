/*
 * Reasons a crystal optical focus is refused: missing or unconfirmed surface or command, invalid
 * identity, revision or heights, values outside the calibrated range, changed calibration, board,
 * material, placement, external axis or plan inputs, bad crystal or layers, and non-finite
 * results.
 */
using System.Windows;
using TELVIBEX.Core.Laser;
using TELVIBEX.Interaction.Panels.ExtensionAxis;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Panels.Relief;

public enum CrystalOpticalFocusIssue
{
    MissingSurfaceConfirmation,
    OperatorConfirmationRequired,
    CommandNotCompleted,
    InvalidIdentity,
    InvalidCommandRevision,
    InvalidSurfaceHeight,
    InvalidReferenceHeight,
    InvalidCalibratedRange,
    SurfaceOutsideCalibratedRange,
    ReferenceOutsideCalibratedRange,
    CalibrationOrBoardChanged,
    MaterialChanged,
    PlacementChanged,
    ExternalAxisChanged,
    InvalidCrystal,
    NoActualLayers,
    InvalidActualLayer,
    FirstLayerOutsideCrystal,
    LayerOutsideCrystal,
    InvalidRefractionIndex,
    InvalidGeometryRevision,
    HeightOutsideCalibratedRange,
    NonFiniteResult,
    PlanInputsChanged
}
