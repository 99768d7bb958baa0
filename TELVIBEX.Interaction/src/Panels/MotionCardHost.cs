/*
 * Hands out motion-card objects for the XY stage, rotary, Z and extension axes. It prefers one
 * shared hardware object found by a single probe, and otherwise builds a simulation card from the
 * caller's config and position callbacks. _ProbeOnce runs detection under a lock the first time
 * any getter is called, then caches the outcome for the rest of the process, a null outcome
 * included. The extension-axis hardware adapter is cached separately in its own field.
 */
namespace TELVIBEX.Interaction.Panels
{
    using System;
    using TELVIBEX.Core.XYStage;
    using TELVIBEX.Core.Laser;
    using TELVIBEX.Core.Rotary;
    using TELVIBEX.Core.ZAxis;

    internal static class MotionCardHost
    {
        private static readonly object _lock = new object();
        private static bool _probed;
        /// <summary>
        /// Result of the one probe; the same object is returned to every getter whose interface it
        /// implements.
        /// </summary>
        private static object _unifiedHardware;
        private static TELVIBEX.Core.ExtensionAxis.IExtensionAxisHardwareAdapter _extensionAxisAdapter;

        public static IXYMotionCard GetXYMotionCard(
            XYStageConfig config,
            Func<XYAxis, double> getPositionMm,
            Action<XYAxis, double> setPositionMm)
        {
            // Without hardware, each call builds a new simulation card, so every caller gets its
            // own instance bound to its own callbacks.
            var uni = _ProbeOnce() as IXYMotionCard;
            if (uni != null) return uni;
            return new TELVIBEX.Interaction.Panels.XYStage.SimulationXYMotionCard(config, getPositionMm, setPositionMm);
        }

        public static IMotionCard GetRotaryMotionCard(
            RotaryConfig config,
            Func<double> currentPositionProvider,
            Action<double> positionUpdater)
        {
            // The rotary and extension getters both test for IMotionCard, so one detected object
            // would serve both.
            var uni = _ProbeOnce() as IMotionCard;
            if (uni != null) return uni;
            return new TELVIBEX.Interaction.Panels.Rotary.SimulationMotionCard(config, currentPositionProvider, positionUpdater);
        }

        public static IZMotionCard GetZMotionCard(
            ZAxisConfig config,
            Func<double> currentPositionProvider,
            Action<double> positionUpdater)
        {
            var uni = _ProbeOnce() as IZMotionCard;
            if (uni != null) return uni;
            return new TELVIBEX.Interaction.Panels.ZAxis.SimulationZMotionCard(config, currentPositionProvider, positionUpdater);
        }

        public static IMotionCard GetExtensionAxisMotionCard(
            TELVIBEX.Core.ExtensionAxis.ExtensionAxisConfig config,
            Func<double> currentPositionProvider,
            Action<double> positionUpdater)
        {
            var uni = _ProbeOnce() as IMotionCard;
            if (uni != null) return uni;
            return new TELVIBEX.Core.Laser.ExtensionAxisSimulationMotionCard(config, currentPositionProvider, positionUpdater);
        }

        public static TELVIBEX.Core.ExtensionAxis.IExtensionAxisHardwareAdapter GetExtensionAxisAdapter(IMotionCard motionCard = null)
        {
            // Whichever adapter is created first is kept. Once a simulation adapter is cached, a
            // later call with a real card still gets the simulation one.
            if (_extensionAxisAdapter != null) return _extensionAxisAdapter;

            // A real adapter is used only for a non-simulated card, and only when TryCreate
            // returns one; otherwise the simulation adapter is used.
            if (motionCard != null && !motionCard.IsSimulated)
            {
                var real = TELVIBEX.Core.ExtensionAxis.TELVIBEXExtensionAxisHardwareAdapter.TryCreate(motionCard);
                if (real != null)
                {
                    _extensionAxisAdapter = real;
                    return real;
                }
            }

            _extensionAxisAdapter = new TELVIBEX.Core.ExtensionAxis.SimulationExtensionAxisHardwareAdapter();
            return _extensionAxisAdapter;
        }

        private static object _ProbeOnce()
        {
            lock (_lock)
            {
                if (_probed) return _unifiedHardware;
                // Set before detection, so later calls return the cached result, null included,
                // without probing again.
                _probed = true;

                _unifiedHardware = _TryDetectUnifiedHardware();
                // The detected type name, or a not-detected notice, is reported once through
                // Messages.Info with localized text.
                if (_unifiedHardware != null)
                    TELVIBEX.Core.Messages.Info(
                        string.Format(TELVIBEX.Resources.Localization.Tr.T("Ctl_MotionCardDetected"),
                            _unifiedHardware.GetType().Name));
                else
                    TELVIBEX.Core.Messages.Info(TELVIBEX.Resources.Localization.Tr.T("Ctl_MotionCardNotDetected"));

                return _unifiedHardware;
            }
        }

        private static object _TryDetectUnifiedHardware()
        {
            return null;
        }
    }
}
