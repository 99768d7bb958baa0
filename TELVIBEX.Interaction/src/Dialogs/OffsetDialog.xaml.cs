/*
 * Collects the parameters for an offset operation: a distance stored in millimetres but shown in
 * the workspace's ruler unit, a repeat count parsed from text, a corner style, and two flags.
 * Property setters validate their input, record input errors and raise change notifications.
 * `_CanSubmit` combines the error flags with distance checks to enable `DoItCommand`, and
 * `CommandManager.InvalidateRequerySuggested` prompts WPF to re-evaluate that command. The dialog
 * listens to the current `InteractiveContext` and its `Workspace` so that unit changes refresh the
 * displayed values, and the `Closed` handler removes both subscriptions.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TELVIBEX.Presentation;
using TELVIBEX.Core;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Resources;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Dialogs
{
    /// <summary>
    /// Request data for an Offset operation.
    /// </summary>
    public partial class OffsetDialog : Dialog
    {
        /// <summary>
        /// Lower bound in millimetres for the distance, and the fallback when the constructor
        /// receives a non-finite distance.
        /// </summary>
        private const double MinimumDistanceMm = 0.001d;

        private bool _DeleteOriginal;

        public bool DeleteOriginal
        {
            get => this._DeleteOriginal;

            set
            {
                if (this._DeleteOriginal == value)
                    return;

                this._DeleteOriginal = value;
                this.RaisePropertyChanged(nameof(DeleteOriginal));
            }
        }

        private bool _OffsetInside;

        public bool OffsetInside
        {
            get => this._OffsetInside;

            set
            {
                if (this._OffsetInside == value)
                    return;

                this._OffsetInside = value;
                this.RaisePropertyChanged(nameof(OffsetInside));
            }
        }

        private bool _ArcCorner;

        public bool ArcCorner
        {
            get => this._ArcCorner;

            set
            {
                if (this._ArcCorner == value)
                    return;

                this._ArcCorner = value;
                this.RaisePropertyChanged(nameof(ArcCorner));
                // `UseSharpCorners` is computed from `ArcCorner`, so it is notified here, and its
                // own setter writes through `ArcCorner`.
                this.RaisePropertyChanged(nameof(UseSharpCorners));
            }
        }

        public bool UseSharpCorners
        {
            get => !this.ArcCorner;
            set => this.ArcCorner = !value;
        }

        private double _DistanceMm;

        public double Distance
        {
            get => this._DistanceMm;
            set
            {
                // NaN or infinity only sets the error flag and leaves the previous distance
                // unchanged.
                if (!double.IsFinite(value))
                {
                    this.DistanceInputError = true;
                    return;
                }

                // The sign is dropped before clamping, so -0.0001 becomes 0.001 and 2,000,000
                // becomes 1,000,000. The error flag is cleared before the equality check, so
                // re-entering the stored value still clears an earlier error.
                value = Math.Clamp(Math.Abs(value), MinimumDistanceMm, 1000000d);
                this.DistanceInputError = false;
                if (this._DistanceMm == value)
                    return;

                this._DistanceMm = value;
                this.RaisePropertyChanged(nameof(Distance));
                // `DistanceDisplay` is derived from the same field, so both properties are
                // notified.
                this.RaisePropertyChanged(nameof(DistanceDisplay));
            }
        }

        public double DistanceDisplay
        {
            get => this._ToDisplayUnits(this._DistanceMm);
            set
            {
                if (!double.IsFinite(value))
                {
                    this.DistanceInputError = true;
                    return;
                }

                // Converts to millimetres and routes through `Distance` for clamping; in inch
                // mode, 0.5 becomes 12.7 mm.
                this.Distance = this._FromDisplayUnits(value);
            }
        }

        public double MinimumDistanceDisplay => this._ToDisplayUnits(MinimumDistanceMm);

        public double MaximumDistanceDisplay => this._ToDisplayUnits(1000000d);

        private bool _DistanceInputError;

        public bool DistanceInputError
        {
            get => this._DistanceInputError;
            set
            {
                if (this._DistanceInputError == value)
                    return;

                this._DistanceInputError = value;
                this.RaisePropertyChanged(nameof(DistanceInputError));
                // Makes WPF re-query `CanExecute`, so the enabled state of `DoItCommand` follows
                // the error flag.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private bool _RepeatCountInputError;

        private string _RepeatCountText = "1";

        private int _RepeatCount = 1;

        public int RepeatCount => this._RepeatCount;

        public string RepeatCountText
        {
            get => this._RepeatCountText;
            set
            {
                if (this._RepeatCountText == value)
                    return;

                this._RepeatCountText = value;
                // `TryParse` writes `_RepeatCount` directly and sets it to 0 on failure, so
                // `RepeatCount` reads 0 while the text is unparsable. Parsed values below 1 are
                // also flagged as errors.
                this._RepeatCountInputError =
                    !int.TryParse(value, NumberStyles.Integer, CultureInfo.CurrentCulture, out this._RepeatCount)
                    || this._RepeatCount < 1;
                this.RaisePropertyChanged(nameof(RepeatCountText));
                this.RaisePropertyChanged(nameof(RepeatCount));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public RelayCommand DoItCommand { get; }

        private Workspace _TargetWorkspace;

        public string LengthUnitLabel =>
            this._TargetWorkspace?.RulerUnit == Workspace.RulerUnits.Inch
                ? Tr.T("LBL_Inch")
                : Tr.T("LBL_Millimeter");

        public OffsetDialog(
            double initialDistanceMm = 0.05d,
            bool initialDeleteOriginal = false,
            bool initialOffsetInside = true,
            bool initialArcCorner = true
            ) : base()
        {
            // Fields are assigned directly, so no notifications fire before `InitializeComponent`;
            // the clamp matches the `Distance` setter.
            this._DistanceMm = double.IsFinite(initialDistanceMm)
                ? Math.Clamp(Math.Abs(initialDistanceMm), MinimumDistanceMm, 1000000d)
                : MinimumDistanceMm;
            this._DeleteOriginal = initialDeleteOriginal;
            this._OffsetInside = initialOffsetInside;
            this._ArcCorner = initialArcCorner;

            this.DoItCommand = new RelayCommand(() =>
            {
                // State can change after `CanExecute` was last queried, so the check is repeated
                // before setting `DialogResult`.
                if (!this._CanSubmit())
                    return;

                this.DialogResult = true;
            }, this._CanSubmit);

            var context = InteractiveContext.Current;
            if (context is not null)
                context.PropertyChanged += this._Context_PropertyChanged;

            // Called without an argument, so it picks up the workspace of the current context, if
            // there is one.
            this._UpdateWorkspaceSubscription();
            this.Closed += this._OnClosed;

            this.InitializeComponent();
        }

        /// <summary>
        /// Both a single step and the total after `RepeatCount` steps must pass
        /// `IsOffsetDistanceValid`; for example, 2 mm with a count of 5 also checks 10 mm.
        /// </summary>
        private bool _CanSubmit() =>
            !this.DistanceInputError
            && !this._RepeatCountInputError
            && this._DistanceMm >= MinimumDistanceMm
            && OffsetAlgorithm2D.IsOffsetDistanceValid(this._DistanceMm)
            && OffsetAlgorithm2D.IsOffsetDistanceValid(this._DistanceMm * this.RepeatCount);

        /// <summary>
        /// Detaches from the context and the workspace so neither keeps calling into a closed
        /// dialog.
        /// </summary>
        private void _OnClosed(object sender, EventArgs e)
        {
            var context = InteractiveContext.Current;
            if (context is not null)
                context.PropertyChanged -= this._Context_PropertyChanged;

            if (this._TargetWorkspace is not null)
                this._TargetWorkspace.PropertyChanged -= this._Workspace_PropertyChanged;

            this._TargetWorkspace = null;
            this.Closed -= this._OnClosed;
        }

        private void _Context_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only a replaced workspace matters here: the subscription moves to the new workspace,
            // and every unit-dependent property is re-notified because the unit may differ.
            if (e.PropertyName != nameof(InteractiveContext.Workspace))
                return;

            this._UpdateWorkspaceSubscription();
            this.RaisePropertyChanged(nameof(LengthUnitLabel));
            this.RaisePropertyChanged(nameof(DistanceDisplay));
            this.RaisePropertyChanged(nameof(MinimumDistanceDisplay));
            this.RaisePropertyChanged(nameof(MaximumDistanceDisplay));
        }

        private void _Workspace_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A ruler unit change alters the display conversion, so the label, the distance and
            // both limits are re-notified.
            if (e.PropertyName != nameof(Workspace.RulerUnit))
                return;

            this.RaisePropertyChanged(nameof(LengthUnitLabel));
            this.RaisePropertyChanged(nameof(DistanceDisplay));
            this.RaisePropertyChanged(nameof(MinimumDistanceDisplay));
            this.RaisePropertyChanged(nameof(MaximumDistanceDisplay));
        }

        private void _UpdateWorkspaceSubscription(Workspace newWorkspace = null)
        {
            // Detaches from the previous workspace first, so no workspace ends up holding two
            // subscriptions.
            if (this._TargetWorkspace is not null)
                this._TargetWorkspace.PropertyChanged -= this._Workspace_PropertyChanged;

            this._TargetWorkspace = newWorkspace ?? InteractiveContext.Current?.Workspace;

            if (this._TargetWorkspace is not null)
                this._TargetWorkspace.PropertyChanged += this._Workspace_PropertyChanged;
        }

        /// <summary>
        /// Only inches convert, at 25.4 mm per inch, so 12.7 mm displays as 0.5; any other unit, or
        /// no workspace, shows millimetres unchanged.
        /// </summary>
        private double _ToDisplayUnits(double mm) => this._TargetWorkspace?.RulerUnit == Workspace.RulerUnits.Inch
            ? mm / 25.4d : mm;

        private double _FromDisplayUnits(double v) => this._TargetWorkspace?.RulerUnit == Workspace.RulerUnits.Inch
            ? v * 25.4d : v;
    }
}
