/*
 * Lets the user edit two lengths, L1 and L2, in the unit the current workspace's ruler uses, while
 * always storing them in millimetres. The L1Display and L2Display properties convert on read and
 * write, and LengthUnitLabel names the unit. The dialog listens to the interactive context so it
 * can move to a new workspace, and to that workspace so it notices a ruler unit change. Either
 * change re-raises the label and display values. All of these subscriptions are removed when the
 * dialog closes.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Dialogs
{
    public partial class DashedDialog : Dialog
    {
        /// <summary>
        /// Both lengths are kept in millimetres whatever unit the ruler shows; only the display
        /// properties convert.
        /// </summary>
        private double _L1Mm;
        private double _L2Mm;
        /// <summary>
        /// Workspace whose ruler unit drives the conversion and the label; while null, values are
        /// shown in millimetres.
        /// </summary>
        private Workspace _TargetWorkspace;

        public double L1 
        { 
            get => _L1Mm; 
            set
            { 
                // The exact comparison means assigning the same value raises no notifications.
                if (_L1Mm != value)
                {
                    _L1Mm = value;
                    // L1Display is derived from the same field, so any bound display field must
                    // refresh as well.
                    RaisePropertyChanged("L1");
                    RaisePropertyChanged("L1Display");
                }
            }
        }
        
        public double L2 
        { 
            get => _L2Mm; 
            set
            { 
                if (_L2Mm != value)
                {
                    _L2Mm = value;
                    RaisePropertyChanged("L2");
                    RaisePropertyChanged("L2Display");
                }
            }
        }

        public double L1Display
        {
            get => _ToDisplayUnits(_L1Mm);
            // The entry is converted to millimetres first and then clamped to 0.001 mm, so with
            // inches 2 becomes 50.8 mm, while 0 or a negative entry becomes 0.001 mm (about
            // 0.00004 in when shown).
            set => L1 = Math.Max(0.001, _FromDisplayUnits(value));
        }
        
        public double L2Display
        {
            get => _ToDisplayUnits(_L2Mm);
            set => L2 = Math.Max(0.001, _FromDisplayUnits(value));
        }

        /// <summary>
        /// Falls back to the millimetre label when no workspace is attached.
        /// </summary>
        public string LengthUnitLabel => _TargetWorkspace?.RulerUnit == Workspace.RulerUnits.Inch ? Tr.T("Common_Inch") : Tr.T("Common_Millimeter");

        public RelayCommand DoItCommand { get; } 

        /// <summary>
        /// The initial values are taken as millimetres and are not clamped the way display input
        /// is.
        /// </summary>
        public DashedDialog(double initialL1, double initialL2) : base(null)
        {
            _L1Mm = initialL1;
            _L2Mm = initialL2;
            DoItCommand = new RelayCommand(() => DialogResult = true);

            // Subscribe to context changes, because the current workspace can
            // change while this dialog is open.
            var context = InteractiveContext.Current;
            if (context != null)
                context.PropertyChanged += _Context_PropertyChanged;
            _UpdateWorkspaceSubscription();

            // Remove event handlers when the dialog is closed, to prevent leaks.
            this.Closed += _OnClosed;

            // Runs after the fields, command and workspace are set, so values read while the XAML
            // loads are already in place.
            InitializeComponent();
        }

        private void _OnClosed(object sender, EventArgs e)
        {
            var context = InteractiveContext.Current;
            if (context != null)
                context.PropertyChanged -= _Context_PropertyChanged;
            if (_TargetWorkspace != null)
                _TargetWorkspace.PropertyChanged -= _Workspace_PropertyChanged;
            this.Closed -= _OnClosed;
        }

        private void _Context_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The millimetre values stay the same; the subscription moves to the new workspace
            // first so the refreshed unit and numbers come from it.
            if (e.PropertyName == nameof(InteractiveContext.Workspace))
            {
                _UpdateWorkspaceSubscription();
                _RaiseLengthRelatedPropertiesChanged();
            }
        }

        private void _Workspace_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Workspace.RulerUnit))
            {
                _RaiseLengthRelatedPropertiesChanged();
            }
        }

        /// <summary>
        /// Detaches from the old workspace first so it stops raising refreshes here, then attaches
        /// to the given workspace or, if none is given, the current context's one.
        /// </summary>
        private void _UpdateWorkspaceSubscription(Workspace newWorkspace = null)
        {
            if (_TargetWorkspace != null)
                _TargetWorkspace.PropertyChanged -= _Workspace_PropertyChanged;

            _TargetWorkspace = newWorkspace ?? InteractiveContext.Current?.Workspace;

            if (_TargetWorkspace != null)
                _TargetWorkspace.PropertyChanged += _Workspace_PropertyChanged;
        }

        /// <summary>
        /// L1 and L2 are not raised because the millimetre values themselves did not change.
        /// </summary>
        private void _RaiseLengthRelatedPropertiesChanged()
        {
            RaisePropertyChanged(nameof(LengthUnitLabel));
            RaisePropertyChanged(nameof(L1Display));
            RaisePropertyChanged(nameof(L2Display));
        }

        /// <summary>
        /// One inch is 25.4 mm, so 50.8 mm shows as 2 in; both directions test the same unit, so
        /// they stay inverse to each other.
        /// </summary>
        private double _ToDisplayUnits(double mm) => _TargetWorkspace?.RulerUnit == Workspace.RulerUnits.Inch ? mm / 25.4 : mm;
        private double _FromDisplayUnits(double v) => _TargetWorkspace?.RulerUnit == Workspace.RulerUnits.Inch ? v * 25.4 : v;

    }
}
