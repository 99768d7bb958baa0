using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Interaction.Editors.Topology;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes
{
	/// <summary>
	/// Output port inspector panel: a staged per-bit mask committed through
	/// Apply, polarity and pulse/hold toggles, a pulse-width value, and a
	/// "whole port" mode that exposes the packed value via its hex
	/// representation.
	/// </summary>
	public partial class OutputPortPropertyPanel : PropertyPanel
	{
		/// <summary>
		/// Bit row backing the per-bit checkbox. The lists carry the full
		/// D0-D15 set; this entry exposes a checkbox bound to one bit of the
		/// staged port mask.
		/// </summary>
		public class BitEntry : INotifyPropertyChanged
		{
			private readonly OutputPortPropertyPanel _panel;
			private readonly int _bit;

			/// <summary>
			/// The panel reference lets each row read the staged mask and the bound port.
			/// </summary>
			public BitEntry( OutputPortPropertyPanel panel, int bit )
			{
				_panel = panel;
				_bit   = bit;
			}

			/// <summary>Zero-based bit index (0..15).</summary>
			public int Index => _bit;

			/// <summary>Short label shown to the left of the checkbox (the
			/// D-number). The full pad / wire name lives in <see cref="Tip"/>
			/// so the column stays narrow.</summary>
			public string Label => _bit.ToString( );

			/// <summary>Tooltip shown over the checkbox (the pad / wire name).</summary>
			public string Tip => BoardIoMap.Current.OutputNameForBit( _bit )
				+ ( ReferenceEquals( BoardIoMap.Current, BoardIoMap.Cc3d ) && _bit >= 8
					? " (" + Tr.T( "Port_GlobalOutputMode" ) + ")"
					: "" );

			/// <summary>
			/// True when the bit can be toggled. Disabled in whole-port mode,
			/// at the CC3D global-output bits (8 and above), and at bits the
			/// board or the active machine cannot drive.
			/// </summary>
			public bool IsEnabled
			{
				get
				{
					// With no bound port, every per-bit checkbox is disabled.
					OutputPort port = _panel?.OutputPort;
					if ( port == null )
						return false;
					if ( port.WholePortMode )
						return false;
					// On CC3D the upper bits follow the global output mode, so
					// they are locked in this per-port panel.
					if ( ReferenceEquals( BoardIoMap.Current, BoardIoMap.Cc3d ) && _bit >= 8 )
						return false;
					if ( !BoardIoMap.Current.AllowsOutput( _bit ) )
						return false;
					// With no workspace the mask defaults to 0xFFFF, so all 16 bits pass. With a
					// machine mask of 0x00FF, bits 8..15 are disabled.
					return ( ( InteractiveContext.Current?.WorkspaceController?.Workspace?.AllowedOutputMask ?? 0xFFFF ) & ( 1 << _bit ) ) != 0;
				}
			}

			/// <summary>Bit of the staged mask (applied to the port only on commit).</summary>
			public bool IsChecked
			{
				// With no panel the row always reads unchecked.
				get => _panel != null && ( _panel._PendingMask & ( 1 << _bit ) ) != 0;
				set
				{
					if ( _panel == null )
						return;
					if ( !IsEnabled )
					{
						// Re-raising after a rejected click makes the checkbox snap back to the
						// model value.
						RaiseChanged( );
						return;
					}
					ushort newBit = ( ushort )( 1 << _bit );
					// Checking the bit that is already the only staged bit writes nothing. For
					// example, bit 3 gives 0x0008, and a pending 0x0008 stays as it is.
					if ( value && _panel._PendingMask != newBit )
					{
						// Radio: checking a bit makes it the only set bit of the
						// staged mask. Unchecking leaves the staged mask unchanged.
						_panel.PendingMask = newBit;
						_panel._RefreshLowByteBits( );
					}
					// Raised even when nothing changed, so an uncheck click repaints the box as
					// still checked.
					RaiseChanged( );
				}
			}

			public event PropertyChangedEventHandler PropertyChanged;

			public void RaiseChanged( )
			{
				PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( nameof( IsChecked ) ) );
				PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( nameof( IsEnabled ) ) );
			}
		}

		/// <summary>
		/// Whole port bit row. Bound to OutputPort.WholeValue and only
		/// editable when WholePortMode is enabled.
		/// </summary>
		public class WholeBitEntry : INotifyPropertyChanged
		{
			private readonly OutputPortPropertyPanel _panel;
			private readonly int _bit;

			public WholeBitEntry( OutputPortPropertyPanel panel, int bit )
			{
				_panel = panel;
				_bit   = bit;
			}

			/// <summary>Zero-based bit index (0..15).</summary>
			public int Index => _bit;

			public string Label => _bit.ToString( );

			/// <summary>Tooltip shown over the per-bit checkbox: the board output
			/// name the bit drives.</summary>
			public string Tip => BoardIoMap.Current.OutputNameForBit( _bit );

			/// <summary>True only in whole-port mode (the rows are read-only otherwise)
			/// and only for bits the board and the active machine can drive.</summary>
			public bool IsEnabled => _panel?.OutputPort is { WholePortMode: true } && BoardIoMap.Current.AllowsOutput( _bit )
				&& ( ( InteractiveContext.Current?.WorkspaceController?.Workspace?.AllowedOutputMask ?? 0xFFFF ) & ( 1 << _bit ) ) != 0;

			public bool IsChecked
			{
				// With no port or panel, every row reads unchecked.
				get => ( ( _panel?.OutputPort?.WholeValue ?? 0 ) & ( 1 << _bit ) ) != 0;
				set
				{
					OutputPort port = _panel?.OutputPort;
					if ( port == null )
						return;
					// Re-raising after a rejected click makes the checkbox snap back to
					// WholeValue.
					if ( !IsEnabled )
					{
						RaiseChanged( );
						return;
					}
					// Sets or clears just this bit of the packed value.
					ushort bit      = ( ushort )( 1 << _bit );
					// For example, WholeValue 0x0013 with bit 2 set gives 0x0017. Clearing bit 0
					// gives 0x0012. The cast back to ushort is needed because ~bit is an int.
					ushort newValue = value ? ( ushort )( port.WholeValue | bit ) : ( ushort )( port.WholeValue & ~bit );
					if ( port.WholeValue != newValue )
						port.WholeValue = newValue;
					RaiseChanged( );
				}
			}

			public event PropertyChangedEventHandler PropertyChanged;

			public void RaiseChanged( )
			{
				// Both props relay to IsChecked + IsEnabled so a single
				// observer can repaint everything bound to this row.
				PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( nameof( IsChecked ) ) );
				PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( nameof( IsEnabled ) ) );
			}
		}

		public OutputPort OutputPort
		{
			get;
			private set;
		}

		// Both lists are populated in Initialize and reused on every
		// property change.
		public List<BitEntry> BitsHigh
		{
			get;
			private set;
		}

		public List<BitEntry> BitsLow
		{
			get;
			private set;
		}

		public List<WholeBitEntry> WholeBitsHigh
		{
			get;
			private set;
		}

		public List<WholeBitEntry> WholeBitsLow
		{
			get;
			private set;
		}

		// Pending checkbox edits are staged in _PendingMask and only applied
		// to OutputPort.Mask once the user clicks Apply.
		public ICommand ApplyCommand
		{
			get;
			private set;
		}

		public ICommand TogglePolarityCommand
		{
			get;
			private set;
		}

		public ICommand ToggleModeCommand
		{
			get;
			private set;
		}

		/// <summary>Pending mask cached for commit. Bound through the bit
		/// checkbox bindings, it lets the user pick a bit before
		/// committing it via the Apply button.</summary>
		public ushort PendingMask
		{
			get => _PendingMask;
			private set
			{
				if ( _PendingMask != value )
				{
					_PendingMask               = value;
					// Only HasPendingChanges is raised here. Callers repaint the checkboxes
					// themselves through _RefreshLowByteBits.
					RaisePropertyChanged( nameof( HasPendingChanges ) );
				}
			}
		}

		private ushort _PendingMask;

		/// <summary>Apply button enabled wires off this so the click only lights up
		/// when there's something to commit.</summary>
		public bool HasPendingChanges => OutputPort != null && ( _PendingMask != OutputPort.Mask || _NameIsStale );

		/// <summary>Set true when a polarity, mode or whole-port change invalidates
		/// the port's body name; keeps Apply enabled until the next commit.</summary>
		private bool _NameIsStale;

		/// <summary>
		/// True when the port output is active-high (also when no port is bound).
		/// </summary>
		public bool IsHigh => OutputPort?.OutputHigh ?? true;

		/// <summary>
		/// With no port, IsHigh is true and IsLow is false, so exactly one polarity state shows.
		/// </summary>
		public bool IsLow => OutputPort is { OutputHigh: false };

		public bool IsPulse => OutputPort?.PulseMode ?? false;

		/// <summary>
		/// With no port, both IsPulse and IsHold are false.
		/// </summary>
		public bool IsHold => OutputPort is { PulseMode: false };

		public int PulseWidthMs
		{
			get => OutputPort?.PulseWidthMs ?? 0;
			set
			{
				if ( OutputPort == null )
					return;
				// Negative input becomes 0. No upper limit is applied here.
				int clamped = value < 0 ? 0 : value;
				if ( OutputPort.PulseWidthMs != clamped )
					OutputPort.PulseWidthMs = clamped;
			}
		}

		public bool WholePortMode
		{
			get => OutputPort?.WholePortMode ?? false;
			set
			{
				if ( OutputPort == null )
					return;
				if ( OutputPort.WholePortMode == value )
					return;
				OutputPort.WholePortMode = value;
			}
		}

		/// <summary>
		/// X4 pads to four uppercase hex digits, so 165 shows as "0x00A5". The text is empty with
		/// no port.
		/// </summary>
		public string WholeValueHex => OutputPort != null ? $"0x{OutputPort.WholeValue:X4}" : "";

		/// <summary>True when the per-bit grid is editable, i.e. outside
		/// whole-port mode.</summary>
		public bool CanEditPerBit => OutputPort != null && !OutputPort.WholePortMode;


		/// <summary>Tooltip text driven from the active polarity so the
		/// high/low toggle widget hovers a sensible instruction.</summary>
		public string PolarityTooltip => IsHigh
			? Tr.T( "OutputPort_TooltipHighToLow" )
			: Tr.T( "OutputPort_TooltipLowToHigh" );

		public string ModeTooltip => IsPulse
			? Tr.T( "OutputPort_TooltipPulseToHold" )
			: Tr.T( "OutputPort_TooltipHoldToPulse" );

		public override void Initialize( BaseObject instance )
		{
			OutputPort = instance as OutputPort;
			// Clamp the staged mask to the active machine's physical output
			// width up front so a port saved against a wider machine never
			// arrives with bits the current binding doesn't drive.
			ushort machineMask = InteractiveContext.Current?.WorkspaceController?.Workspace?.AllowedOutputMask ?? 0xFFFF;
			// Only the staged mask is clamped, and the port's Mask is left as saved. For example,
			// a saved 0x0300 against 0x00FF stages 0x0000. That differs from Mask, so Apply starts
			// enabled.
			_PendingMask = ( ushort )( ( OutputPort?.Mask ?? 0 ) & machineMask );

			BitsHigh = new List<BitEntry>( );
			// Both loops run from the highest index down, so each row lists bits high to low: 7..0
			// and 15..8.
			for ( int i = 7; i >= 0; i-- )
				BitsHigh.Add( new BitEntry( this, i ) );

			BitsLow = new List<BitEntry>( );
			for ( int i = 15; i >= 8; i-- )
				BitsLow.Add( new BitEntry( this, i ) );

			WholeBitsHigh = new List<WholeBitEntry>( );
			for ( int i = 7; i >= 0; i-- )
				WholeBitsHigh.Add( new WholeBitEntry( this, i ) );

			WholeBitsLow = new List<WholeBitEntry>( );
			for ( int i = 15; i >= 8; i-- )
				WholeBitsLow.Add( new WholeBitEntry( this, i ) );

			ApplyCommand = new RelayCommand( _Apply, ( ) => HasPendingChanges );
			TogglePolarityCommand = new RelayCommand( _TogglePolarity );
			ToggleModeCommand = new RelayCommand( _ToggleMode );

			// Unsubscribed in Cleanup.
			if ( OutputPort != null )
				OutputPort.PropertyChanged += _OutputPort_PropertyChanged;

			// Subscribe to workspace machine changes so a machine switch
			// while this panel is open immediately narrows the checkbox
			// enable-state and the pending mask, instead of waiting for the
			// panel to be rebuilt.
			Workspace workspace = InteractiveContext.Current?.WorkspaceController?.Workspace;
			if ( workspace != null )
				workspace.PropertyChanged += _Workspace_PropertyChanged;

			// Lists and commands are created before InitializeComponent because these properties
			// raise no change notification. The first binding pass must find them already set.
			InitializeComponent( );

			// Show the body's properties inside this panel instead of as a
			// separate sibling panel.
			if ( OutputPort?.Body != null )
			{
				EmbeddedBody?.Initialize( OutputPort.Body );
			}

			// Runs after the embedded body panel is initialized, so the body's properties show
			// only once.
			this.RemoveSiblingPanelOfType<BodyPropertyPanel>( );
		}

		public override void Cleanup( )
		{
			EmbeddedBody?.Cleanup( );

			// Unsubscribe before clearing OutputPort, or the handler would remain attached to the
			// old port.
			if ( OutputPort != null )
				OutputPort.PropertyChanged -= _OutputPort_PropertyChanged;
			// After this, every getter falls back to its no-port default.
			OutputPort = null;

			Workspace workspace = InteractiveContext.Current?.WorkspaceController?.Workspace;
			if ( workspace != null )
				workspace.PropertyChanged -= _Workspace_PropertyChanged;
		}

		private void _Workspace_PropertyChanged( object sender, PropertyChangedEventArgs e )
		{
			if ( e.PropertyName != nameof( Workspace.AllowedOutputMask ) )
				return;

			// Active machine changed: clamp the staged mask and any already-
			// committed mask/value to the new machine's physical output width
			// so bits the new machine doesn't drive can't linger in the port.
			ushort machineMask = ( sender as Workspace )?.AllowedOutputMask ?? 0xFFFF;
			// For example, a pending 0x0100 under a new mask of 0x00FF becomes 0x0000.
			ushort clampedPending = ( ushort )( _PendingMask & machineMask );
			if ( clampedPending != _PendingMask )
				PendingMask = clampedPending;
			if ( OutputPort != null )
			{
				// Writes happen only when a disallowed bit is actually set, so an unaffected port
				// is not modified.
				if ( ( OutputPort.Mask & ~machineMask ) != 0 )
					OutputPort.Mask = ( ushort )( OutputPort.Mask & machineMask );
				if ( ( OutputPort.WholeValue & ~machineMask ) != 0 )
					OutputPort.WholeValue = ( ushort )( OutputPort.WholeValue & machineMask );
			}
			// Rebuild every binding so the enable-state and checked-state
			// repaint against the new machine's width.
			if ( BitsHigh != null )
				foreach ( BitEntry b in BitsHigh )
					b.RaiseChanged( );
			if ( BitsLow != null )
				foreach ( BitEntry b in BitsLow )
					b.RaiseChanged( );
			if ( WholeBitsHigh != null )
				foreach ( WholeBitEntry b in WholeBitsHigh )
					b.RaiseChanged( );
			if ( WholeBitsLow != null )
				foreach ( WholeBitEntry b in WholeBitsLow )
					b.RaiseChanged( );
		}

		private void _Apply( )
		{
			if ( OutputPort == null )
				return;

			// Mask is written before UpdateBodyName so the name is built from the committed mask.
			// The name is refreshed even when Mask is unchanged, because polarity or mode edits
			// may have left it stale.
			if ( OutputPort.Mask != _PendingMask )
				OutputPort.Mask = _PendingMask;
			OutputPort.UpdateBodyName( );
			_NameIsStale = false;

			CommitChange( );
			// Raised explicitly because an unchanged Mask produces no Mask notification, yet
			// clearing _NameIsStale still changes the result.
			RaisePropertyChanged( nameof( HasPendingChanges ) );
		}

		/// <summary>
		/// Repaints every per-bit checkbox after the staged mask changed.</summary>
		internal void _RefreshLowByteBits( )
		{
			if ( BitsHigh != null )
				foreach ( BitEntry b in BitsHigh )
					b.RaiseChanged( );
			if ( BitsLow != null )
				foreach ( BitEntry b in BitsLow )
					b.RaiseChanged( );
		}

		private void _MarkNameStale( )
		{
			// Avoids raising HasPendingChanges again while the flag is already set.
			if ( _NameIsStale )
				return;
			_NameIsStale = true;
			RaisePropertyChanged( nameof( HasPendingChanges ) );
		}

		private void _TogglePolarity( )
		{
			if ( OutputPort == null )
				return;
			OutputPort.OutputHigh = !OutputPort.OutputHigh;
		}

		private void _ToggleMode( )
		{
			if ( OutputPort == null )
				return;
			OutputPort.PulseMode = !OutputPort.PulseMode;
		}

		private void _OutputPort_PropertyChanged( object sender, PropertyChangedEventArgs e )
		{
			switch ( e.PropertyName )
			{
				case nameof( OutputPort.Mask ):
					if ( OutputPort != null )
						_PendingMask = OutputPort.Mask;
					// Repaint the bit lists after the underlying mask changed.
					if ( BitsHigh != null )
						foreach ( BitEntry b in BitsHigh )
							b.RaiseChanged( );
					if ( BitsLow != null )
						foreach ( BitEntry b in BitsLow )
							b.RaiseChanged( );
					RaisePropertyChanged( nameof( HasPendingChanges ) );
					break;

				case nameof( OutputPort.OutputHigh ):
					// Polarity changes the body name, so keep Apply enabled
					// until it is committed.
					RaisePropertyChanged( nameof( IsHigh ) );
					RaisePropertyChanged( nameof( IsLow ) );
					RaisePropertyChanged( nameof( PolarityTooltip ) );
					_MarkNameStale( );
					break;

				case nameof( OutputPort.PulseMode ):
					RaisePropertyChanged( nameof( IsPulse ) );
					RaisePropertyChanged( nameof( IsHold ) );
					RaisePropertyChanged( nameof( ModeTooltip ) );
					_MarkNameStale( );
					break;

				case nameof( OutputPort.PulseWidthMs ):
					RaisePropertyChanged( nameof( PulseWidthMs ) );
					break;

				case nameof( OutputPort.WholePortMode ):
					// Toggling the mode changes IsEnabled on both grids, so every row is
					// refreshed.
					RaisePropertyChanged( nameof( WholePortMode ) );
					if ( WholeBitsHigh != null )
						foreach ( WholeBitEntry b in WholeBitsHigh )
							b.RaiseChanged( );
					if ( WholeBitsLow != null )
						foreach ( WholeBitEntry b in WholeBitsLow )
							b.RaiseChanged( );
					// The per-bit grid (which becomes active when whole-bit
					// mode turns off) also flips state, so refresh it here too.
					if ( BitsHigh != null )
						foreach ( BitEntry b in BitsHigh )
							b.RaiseChanged( );
					if ( BitsLow != null )
						foreach ( BitEntry b in BitsLow )
							b.RaiseChanged( );
					RaisePropertyChanged( nameof( WholeValueHex ) );
					RaisePropertyChanged( nameof( CanEditPerBit ) );
					_MarkNameStale( );
					break;

				case nameof( OutputPort.WholeValue ):
					if ( WholeBitsHigh != null )
						foreach ( WholeBitEntry b in WholeBitsHigh )
							b.RaiseChanged( );
					if ( WholeBitsLow != null )
						foreach ( WholeBitEntry b in WholeBitsLow )
							b.RaiseChanged( );
					RaisePropertyChanged( nameof( WholeValueHex ) );
					// WholeValue changes from a whole-port-mode entry must not
					// stomp the staged PendingMask.
					_MarkNameStale( );
					break;
			}
		}
	}
}
