/*
 * Code-behind for the main window's menu bar. Click handlers forward to the hosting MainWindow,
 * its docking manager or the current InteractiveContext. Submenu-opened handlers refresh enabled
 * and checked states just before a menu is shown. Most handlers reach their targets through
 * MainWindow.Current or Window.GetWindow(this) and simply return when those are null. The glyph
 * editor toolbar is the only state this class keeps, so that one instance is reused.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Core;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window
{
	public partial class MainWindowMenuBar : UserControl
	{
		/// <summary>
		/// Holds the open glyph editor window; its Closed handler resets this to null so the next
		/// click builds a fresh one.
		/// </summary>
		GlyphEditorToolbar _GlyphEditor;

		public MainWindowMenuBar()
		{
			InitializeComponent();
			// SubmenuOpened bubbles, so this single handler on MainMenu fires when any nested
			// submenu opens, and the shortcut text of the whole tree is recomputed each time.
			MainMenu.AddHandler( MenuItem.SubmenuOpenedEvent, new RoutedEventHandler( ( _, _ ) => RefreshShortcutHints( MainMenu ) ) );
		}

		/// <summary>
		/// Depth-first walk of the menu tree. Entries that are not MenuItems, such as separators,
		/// are skipped. Items whose command is not an IActionCommand keep their current gesture
		/// text, but their children are still visited.
		/// </summary>
		static void RefreshShortcutHints( ItemsControl parent )
		{
			foreach( object item in parent.Items )
			{
				if( item is not MenuItem menuItem )
					continue;
				if( menuItem.Command is IActionCommand actionCommand )
					menuItem.InputGestureText = actionCommand.GetShortcut( menuItem.CommandParameter );
				RefreshShortcutHints( menuItem );
			}
		}

		void ReliefManualFocus_OnClick( object sender, RoutedEventArgs e )
		{
			if( System.Windows.Window.GetWindow( this ) is not MainWindow window )
				return;

			// Short-circuit evaluation means TryEnterReliefWorkspace is only attempted when the
			// 2.5D extension is not already active; the panel opens only if one of the two holds.
			if( window.IsExtensionAxis25DActive || window.TryEnterReliefWorkspace() )
				window.Docking?.ShowReliefManualFocus();
		}

		void ReliefModelTools_OnClick( object sender, RoutedEventArgs e )
		{
			if( System.Windows.Window.GetWindow( this ) is not MainWindow window )
				return;

			if( window.IsExtensionAxis25DActive || window.TryEnterReliefWorkspace() )
				window.Docking?.ShowReliefModelTools();
		}

		void CreateReliefSlices_OnClick( object sender, RoutedEventArgs e )
		{
			// Unlike the two handlers above, this always calls TryEnterReliefWorkspace, even when
			// the extension is already active.
			if( System.Windows.Window.GetWindow( this ) is not MainWindow window || !window.TryEnterReliefWorkspace() )
				return;

			ReliefMarkPanelViewModel viewModel = ReliefMarkPanelViewModel.Shared;
			// The shared view model is synced with the document and then with the selection, so
			// that CanExecute below judges the current state.
			viewModel.SyncWithDocument();
			viewModel.SyncWithSelection();

			if( viewModel.CreateSliceObjectCommand.CanExecute( null ) )
			{
				viewModel.CreateSliceObjectCommand.Execute( null );
				return;
			}

			// Reached only when the slice command cannot run; the user gets the localized warning
			// and nothing is created.
			Messages.Warning( Tr.T( "ReliefWorkspace_NeedModel" ) );
		}

		void NudgeOptions_OnClick( object sender, RoutedEventArgs e )
		{
			SystemParametersDialog.ShowIfAllowed( System.Windows.Window.GetWindow( this ), modal: true );
		}

		void SystemParametersMenuItem_OnClick( object sender, RoutedEventArgs e )
		{
			SystemParametersDialog.ShowIfAllowed( System.Windows.Window.GetWindow( this ), modal: false );
		}

		void FileMenu_OnSubmenuOpened( object sender, RoutedEventArgs e )
		{
			// Opening nested submenus such as RecentFilesMenu bubbles up to this handler as well;
			// this guard keeps the list from being rebuilt on those.
			if( e.Source != sender )
				return;

			// Recent files are rebuilt from the document controller's list at each opening, newest first.
			RecentFilesMenu.Items.Clear();
			foreach( string fileName in InteractiveContext.Current?.DocumentController?.MruList ?? new List<string>() )
				RecentFilesMenu.Items.Add( new MenuItem { Header = fileName.Replace( "_", "__" ), Command = AppCommands.OpenRecentDocumentInNewWorkspace, CommandParameter = fileName } );
			// An empty history leaves the submenu disabled rather than showing nothing.
			RecentFilesMenu.IsEnabled = RecentFilesMenu.Items.Count > 0;
		}

		void MechanicalZControl_OnClick( object sender, RoutedEventArgs e )
		{
			( System.Windows.Window.GetWindow( this ) as MainWindow )?.OpenMechanicalZControl();
		}

		void SaveAllMenuItem_OnClick( object sender, RoutedEventArgs e )
		{
			// Each open document is written to its file; one that has none yet is left (Save asks for it).
			ModelController controller = InteractiveContext.Current?.DocumentController;
			// A null controller yields an empty list, so SaveModel is never reached without one.
			// The open models are copied first, so the loop does not enumerate the live collection
			// while saving.
			foreach( Model model in controller?.GetOpenModels().ToList() ?? new List<Model>() )
				controller.SaveModel( model );
		}

		void WindowMenuItem_OnSubmenuOpened( object sender, RoutedEventArgs e )
		{
			if( e.Source != sender )
				return;

			MainWindow.Current?.RefreshWindowPanelToggleStates();
			Workspace workspace = InteractiveContext.Current?.Workspace;
			ShowLayoutRulers.IsEnabled = workspace != null;
			// The comparison with true maps a missing workspace to unchecked.
			ShowLayoutRulers.IsChecked = workspace?.RulersVisible == true;
		}

		void LayoutSettings_OnOpened( object sender, RoutedEventArgs e )
		{
			if( e.Source != LayoutSettingsMenu )
				return;

			Workspace workspace = InteractiveContext.Current?.Workspace;
			ViewportPanelModel viewport = DocumentDocking?.ActiveViewportPanel;
			ShowOperationHints.IsEnabled = viewport != null;
			ShowOperationHints.IsChecked = viewport?.ShowOperationHints == true;
			OperationHintSettings.IsEnabled = viewport != null;
			// With no viewport, 14 is used, so the "14" entry is shown checked if it exists.
			SelectOperationHintFontSize( viewport?.OperationHintFontSize ?? 14.0 );
			ShowArtworkOrder.IsEnabled = workspace != null;
			ShowArtworkOrder.IsChecked = SelectionSortService.IsDocumentOrderVisible;
		}

		void ShowArtworkOrder_OnClick( object sender, RoutedEventArgs e )
		{
			// The checkbox state at the moment of the click decides the outcome. When checked, a
			// delegate is installed that picks the normal 3D artwork from the workspace's model
			// and selected bodies and then applies the layer output filter. When unchecked, null
			// clears the overlay.
			SelectionSortService.SetDocumentOrderOverlay( ShowArtworkOrder.IsChecked ? ( WorkspaceController workspace ) =>
			{
				IReadOnlyList<Body> artwork = MainWindow.SelectNormalThreeDArtwork( workspace.Workspace.Model, workspace.Selection.SelectedEntities.OfType<Body>(), MainWindow.Current?.Docking?.GlobalProcessingBar.IsSelectionProcessingEnabled == true );
				return LayerOutputPolicy.Filter( artwork );
			} : null );
		}

		void ShowLayoutRulers_OnClick( object sender, RoutedEventArgs e )
		{
			Workspace workspace = InteractiveContext.Current?.Workspace;
			if( workspace != null )
				workspace.RulersVisible = ShowLayoutRulers.IsChecked;
		}

		void ShowOperationHints_OnClick( object sender, RoutedEventArgs e )
		{
			ViewportPanelModel viewport = DocumentDocking?.ActiveViewportPanel;
			if( viewport != null )
				viewport.ShowOperationHints = ShowOperationHints.IsChecked;
		}

		void OperationHintFontSize_OnClick( object sender, RoutedEventArgs e )
		{
			// Size entries carry their value as header text, e.g. header "18" gives size 18;
			// entries whose header does not parse as an integer are ignored.
			if( sender is not MenuItem item || item.Header is not string header || !int.TryParse( header, out int size ) )
				return;

			ViewportPanelModel viewport = DocumentDocking?.ActiveViewportPanel;
			if( viewport == null )
				return;

			viewport.OperationHintFontSize = size;
			// Re-runs the check marks so that only the clicked size is shown checked.
			SelectOperationHintFontSize( size );
		}

		void SelectOperationHintFontSize( double size )
		{
			foreach( MenuItem item in OperationHintSettings.Items.OfType<MenuItem>() )
			{
				string header = item.Header as string;
				// The parsed integer is compared with the double size: 14.0 matches "14", but a
				// fractional size such as 14.5 leaves every entry unchecked.
				item.IsChecked = header != null && int.TryParse( header, out int value ) && value == size;
			}
		}

		void GlyphEditor_OnClick( object sender, RoutedEventArgs e )
		{
			if( System.Windows.Window.GetWindow( this ) is not MainWindow window )
				return;

			if( _GlyphEditor == null )
			{
				_GlyphEditor = new GlyphEditorToolbar( window );
				_GlyphEditor.Closed += ( _, _ ) => _GlyphEditor = null;
				_GlyphEditor.Show();
			}

			// Runs for both new and existing editors, so a second click brings the open one to the
			// front.
			_GlyphEditor.Activate();
		}

		void ModelImportPanel_OnClick( object sender, RoutedEventArgs e )
		{
			( System.Windows.Window.GetWindow( this ) as MainWindow )?.ToggleModelImportPanel();
		}

		void ModelBrowser_OnClick( object sender, RoutedEventArgs e )
		{
			DocumentDocking?.ShowModelBrowser();
		}

		/// <summary>
		/// Looked up on every access, so it follows the current main window and can be null.
		/// </summary>
		MainWindowDocking DocumentDocking => MainWindow.Current?.Docking;

		void DocumentWindowsMenu_OnSubmenuOpened( object sender, RoutedEventArgs e )
		{
			if( e.Source != DocumentWindowsMenu )
				return;

			// The fixed entries run up to and including OpenViewportSeparator; the per-document
			// entries appended on the last opening sit after it and are removed from the end.
			while( DocumentWindowsMenu.Items[ DocumentWindowsMenu.Items.Count - 1 ] != OpenViewportSeparator )
				DocumentWindowsMenu.Items.RemoveAt( DocumentWindowsMenu.Items.Count - 1 );

			MainWindowDocking docking = DocumentDocking;
			if( docking == null )
				return;

			int documentCount = docking.ViewportDocumentCount;

			// Cascade and tile need at least two document windows; minimize and close need one.
			CascadeDocumentWindows.IsEnabled = TileDocumentWindows.IsEnabled = documentCount > 1;
			MinimizeDocumentWindow.IsEnabled = CloseDocumentWindows.IsEnabled = documentCount > 0;
			ArrangeDocumentIcons.IsEnabled = docking.HasMinimizedDocumentWindows;
			OpenViewportSeparator.Visibility = documentCount > 0 ? Visibility.Visible : Visibility.Collapsed;

			// Entries go after the separator, so the trim at the next opening removes them again.
			docking.AppendDocumentWindowMenuItems( DocumentWindowsMenu );
		}

		void CascadeWindows_OnClick( object sender, RoutedEventArgs e )
		{
			DocumentDocking?.CascadeDocumentWindows();
		}

		void TileWindows_OnClick( object sender, RoutedEventArgs e )
		{
			DocumentDocking?.TileDocumentWindows();
		}

		void MinimizeWindow_OnClick( object sender, RoutedEventArgs e )
		{
			DocumentDocking?.MinimizeActiveDocumentWindow();
		}

		void ArrangeWindowIcons_OnClick( object sender, RoutedEventArgs e )
		{
			DocumentDocking?.RefreshMinimizedDocumentWindows();
		}

		void DockWindows_OnClick( object sender, RoutedEventArgs e )
		{
			DocumentDocking?.DockDocumentWindows();
		}

		void CloseWindows_OnClick( object sender, RoutedEventArgs e )
		{
			DocumentDocking?.CloseDocumentWindows();
		}

		void PreviewMarkPathMenuItem_OnClick( object sender, RoutedEventArgs e )
		{
			// Without a main-window processing bar, the static preview for the current context is
			// used instead.
			MainWindowProcessingParameterBar processingBar = MainWindow.Current?.GlobalProcessingBar;
			if( processingBar != null )
				processingBar.PreviewMarkPath();
			else
				MainWindowProcessingParameterBar.PreviewMarkPathForCurrentContext( false );
		}
	}
}
