/*
 * Keeps a cached description of the normal three-dimensional marking range (field size plus
 * calibrated focus height limits) and publishes it to the active workspace controller and to the
 * field-size tooltip. It also holds toolbar and workspace entry points: marking toolbar layout,
 * tiled and multi-head preview, the mechanical Z dialog, CC3D transport creation and the red-light
 * conversion for multi-file jobs. Range data flows one way: a compilation context is read,
 * DescribeNormalThreeDMarkingRange turns it into a snapshot,
 * UpdateNormalThreeDMarkingRangeSnapshot stores it in _normalThreeDMarkingRange, and
 * ApplyNormalThreeDMarkingRange pushes it to _normalThreeDMarkingRangeOwner.
 * ClearNormalThreeDMarkingRangeOwner blanks whichever controller last received it, and toolbar
 * layout is coalesced into a single queued dispatcher pass.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Resources;
using TELVIBEX.Resources.Localization;
using TELVIBEX.Interaction.Dialogs.Tpm;
using TELVIBEX.Interaction.Panels.ExtensionAxis;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Interaction.Tools;
using TELVIBEX.Interaction.Tools.Laser;
using OCCTPnt = TELVIBEX.Occt.Pnt;

namespace TELVIBEX.Window
{
	public partial class MainWindow : System.Windows.Window, global::TELVIBEX.Interaction.Panels.ExtensionAxis.IRotaryCc3dOutput
	{
		/// <summary>
		/// The default value carries null field and heights with the status enum's zero value, and
		/// several paths store or return default to mean there is no range at all.
		/// </summary>
		internal readonly record struct MarkingRangeSnapshot(
			double? FieldMm,
			double? MinimumZ,
			double? MaximumZ,
			NormalThreeDMarkingRangeStatus Status);

		/// <summary>
		/// Checks run in a fixed order: a null context or invalid field gives default, then fixed
		/// focus or XY-only gives PlaneOnly, then a ready piecewise STF calibration gives
		/// CalibratedHeight, and anything else gives HeightRangeUnavailable. For example,
		/// calibrated bounds -5 and 10 yield CalibratedHeight with -5..10, while bounds 3 and 2
		/// fail the ordering test and fall through.
		/// </summary>
		internal static MarkingRangeSnapshot DescribeNormalThreeDMarkingRange(
			NormalThreeDCompilationContext context)
		{
			if (context == null || !Mm3dFieldSize.IsValid(context.FieldSizeMm))
				return default;
			var fieldMm = context.FieldSizeMm;
			// Fixed focus and XY-only jobs win over a ready height calibration, so they never
			// report a Z interval.
			if (context.FixedFocusS.HasValue || context.IsXyOnly)
				return new(fieldMm, null, null, NormalThreeDMarkingRangeStatus.PlaneOnly);
			if (context.HeightFocusReady)
			{
				// Only the piecewise-linear STF mapping yields an interval; other mapping kinds
				// fall through even when height focus is ready.
				var dynamicFocus = new DynamicFocusMapper(context.Profile);
				if (dynamicFocus.HeightMappingKind == DynamicFocusHeightMappingKind.Mm3dStfPiecewiseLinear
					&& double.IsFinite(dynamicFocus.MinimumCalibratedZMm)
					&& double.IsFinite(dynamicFocus.MaximumCalibratedZMm)
					&& dynamicFocus.MinimumCalibratedZMm <= dynamicFocus.MaximumCalibratedZMm)
				{
					return new(
						fieldMm,
						dynamicFocus.MinimumCalibratedZMm,
						dynamicFocus.MaximumCalibratedZMm,
						NormalThreeDMarkingRangeStatus.CalibratedHeight);
				}
			}
			return new(fieldMm, null, null, NormalThreeDMarkingRangeStatus.HeightRangeUnavailable);
		}

		/// <summary>
		/// Updates the cached normal three-dimensional marking snapshot only; it
		/// never mutates a controller.
		/// </summary>
		internal void UpdateNormalThreeDMarkingRangeSnapshot(
			double fieldMm,
			Func<NormalThreeDCompilationContext> readContext)
		{
			// Stores a fallback before calling readContext, so if reading or describing throws,
			// the snapshot keeps this field size (or null when invalid) with
			// HeightRangeUnavailable rather than the previous profile's values.
			_normalThreeDMarkingRange = new(
				Mm3dFieldSize.IsValid(fieldMm) ? fieldMm : null,
				null,
				null,
				NormalThreeDMarkingRangeStatus.HeightRangeUnavailable);
			try
			{
				_normalThreeDMarkingRange = DescribeNormalThreeDMarkingRange(readContext());
			}
			catch (Exception exception)
			{
				// The exception is logged and swallowed; callers only see the fallback snapshot.
				HardwareRuntimeLog.Write(
					"UI.ThreeDMarkingRange.Unavailable",
					exception: exception);
			}
		}

		private void InvalidateNormalThreeDMarkingRangeSnapshot()
		{
			// Also blanks the owning controller, so nothing is shown until a later update and
			// apply publish again.
			_normalThreeDMarkingRange = default;
			ClearNormalThreeDMarkingRangeOwner();
		}

		/// <summary>
		/// Rebuilds the snapshot for the current field size and publishes it to the
		/// current owner after a profile change.
		/// </summary>
		private void RefreshNormalThreeDMarkingRangeForProfileChange()
		{
			// The snapshot field and controller are used on the UI thread; from another thread the
			// whole refresh is re-posted and this call returns before it has run.
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.BeginInvoke((global::System.Action)RefreshNormalThreeDMarkingRangeForProfileChange);
				return;
			}
			// The context factory reads the same field size, so field and height limits describe
			// one lens setup.
			UpdateNormalThreeDMarkingRangeSnapshot(_CurrentThreeDFieldSize,
				() => _CreateNormalThreeDCompilationContext(_CurrentThreeDFieldSize));
			ApplyCachedNormalThreeDMarkingRange();
		}

		private void ApplyCachedNormalThreeDMarkingRange()
		{
			ApplyNormalThreeDMarkingRange(
				InteractiveContext.Current?.WorkspaceController,
				CurrentMarkingWorkspace);
		}

		internal void ApplyNormalThreeDMarkingRange(WorkspaceController owner, MarkingWorkspaceMode mode)
		{
			// A disposed controller is handled as no owner, which clears the old owner and
			// publishes nothing.
			if (owner?.IsDisposed == true)
				owner = null;
			// Switching owners first blanks the previous controller so it never keeps a range
			// after losing ownership; the same owner is simply overwritten.
			if (!ReferenceEquals(owner, _normalThreeDMarkingRangeOwner))
				ClearNormalThreeDMarkingRangeOwner();
			_normalThreeDMarkingRangeOwner = owner;
			if (owner == null)
				return;
			// Only the two normal three-dimensional functional pages publish this
			// snapshot.  Every other mode publishes the empty range.
			try
			{
				// The last argument is true only for Relief; ThreeD receives the same cached range
				// with false, and other modes receive default.
				var normalThreeDMarkingMode = mode == MarkingWorkspaceMode.Relief;
				var range = mode == MarkingWorkspaceMode.ThreeD || normalThreeDMarkingMode
					? _normalThreeDMarkingRange
					: default;
				owner.SetNormalThreeDMarkingRange(
					range.FieldMm,
					range.MinimumZ,
					range.MaximumZ,
					range.Status,
					normalThreeDMarkingMode);
			}
			catch (Exception exception)
			{
				HardwareRuntimeLog.Write(
					"UI.ThreeDMarkingRange.DisplayFailed",
					exception: exception);
			}
		}

		internal void ClearNormalThreeDMarkingRangeOwner()
		{
			// The field is released before the controller call, so ownership is dropped even when
			// the clear call throws; a null or disposed owner needs no clearing.
			var owner = _normalThreeDMarkingRangeOwner;
			_normalThreeDMarkingRangeOwner = null;
			if (owner?.IsDisposed ?? true)
				return;
			try
			{
				owner.SetNormalThreeDMarkingRange(null, null, null,
					NormalThreeDMarkingRangeStatus.HeightRangeUnavailable, false);
			}
			catch (Exception exception)
			{
				HardwareRuntimeLog.Write(
					"UI.ThreeDMarkingRange.ClearFailed",
					exception: exception);
			}
		}

		private void ThreeDFieldSizeText_ToolTipOpening(object sender, System.Windows.Controls.ToolTipEventArgs e)
		{
			if (sender is not FrameworkElement element)
				return;
		// The tooltip is rebuilt at each opening so it shows the latest cached snapshot.
		element.ToolTip = DescribeMarkingRangeTooltip(_normalThreeDMarkingRange);
		}

		/// <summary>
		/// Returns only the field line when FieldMm is null; otherwise the field line and a height
		/// line separated by a newline.
		/// </summary>
		internal static string DescribeMarkingRangeTooltip(MarkingRangeSnapshot range)
		{
			var fieldDescription = Tr.T("LensManager_FieldFromNormalArea");
			if (range.FieldMm is not { } fieldMm)
				return fieldDescription;
		// Both bounds go to one format selection so lower and upper are printed with the same
		// precision; G8 is used when a bound is missing.
		var format = range.MinimumZ is { } minimum
			&& range.MaximumZ is { } maximum
				? MarkingRangeNumberFormat.SelectFormat(new[] { minimum, maximum })
				: "G8";
			// CalibratedHeight with a missing bound falls to the unavailable text, as does any
			// status other than the two named ones.
			var heightDescription = range.Status switch
			{
				NormalThreeDMarkingRangeStatus.PlaneOnly
					=> Tr.T("MarkingRange_UncalibratedFocus"),
				NormalThreeDMarkingRangeStatus.CalibratedHeight
					when range.MinimumZ is { } lower && range.MaximumZ is { } upper
					=> Tr.F("MarkingRange_FocusInterval",
						lower.ToString(format, CultureInfo.CurrentCulture),
						upper.ToString(format, CultureInfo.CurrentCulture)),
				_ => Tr.T("MarkingRange_HeightUnavailable")
			};
			return fieldDescription + "\n" + heightDescription;
		}

		/// <summary>
		/// Preview needs an active tiled owner, no main action in progress, and the panel's own
		/// readiness.
		/// </summary>
		internal bool CanPreviewTiledFromToolbar =>
			IsTiledPanelOwnerActive
			&& !IsTiledPanelMainActionBusy
			&& _TilingPanel.CanPreviewFromToolbar;

		internal void PreviewTiledFromToolbar()
		{
			if (CanPreviewTiledFromToolbar)
				_TilingPanel.PreviewFromToolbar();
		}

		/// <summary>
		/// Returns true whenever the tiled owner is active, even while busy, so the request counts
		/// as handled; only opening the parameters is skipped while busy.
		/// </summary>
		internal bool TryOpenTiledToolbarParameters()
		{
			if (!IsTiledPanelOwnerActive)
				return false;
			if (!IsTiledPanelMainActionBusy)
				_TilingPanel.OpenParametersFromToolbar();
			return true;
		}

		internal void PreviewMultiHeadLayoutFromToolbar()
		{
			if (IsMultiHeadWorkspaceBusy)
				return;
			// Opening the layout may not activate the workspace, hence the second check before
			// touching the editor.
			if (!IsMultiHeadWorkspaceActive)
				GlobalProcessingBar?.OpenMultiHeadLayout(this);
			if (!IsMultiHeadWorkspaceActive)
				return;
			_multiHeadEditor.ShowReferenceWorkArea();
			// Marking the preview dirty and needing a fit before synchronizing makes the sync
			// redraw and refit the reference area.
			_multiHeadPreviewDirty = true;
			_multiHeadNeedsFit = true;
			SynchronizeMultiHeadWorkspace(null, EventArgs.Empty);
		}

		private void OnMarkingToolbarLoaded(object sender, RoutedEventArgs e)
		{
			QueueMarkingToolbarLayout();
		}

		private void OnMarkingToolbarSizeChanged(object sender, SizeChangedEventArgs e)
		{
			QueueMarkingToolbarLayout();
		}

		private void QueueMarkingToolbarLayout()
		{
			// The flag coalesces bursts of Loaded and SizeChanged events into one pass at Loaded
			// priority; it is reset at the start of the pass so changes made during it queue a new
			// one.
			if (_markingToolbarLayoutQueued || Dispatcher.HasShutdownStarted)
				return;
			_markingToolbarLayoutQueued = true;
			Dispatcher.BeginInvoke((global::System.Action)(() =>
			{
				_markingToolbarLayoutQueued = false;
				// Skips the pass until the toolbar parts exist and the row has a measured width.
				if (ToolbarRow0 == null || MarkingToolbarGroup == null
					|| ToolbarRow0.ActualWidth <= 0)
					return;
				var height = (Content as FrameworkElement)?.ActualHeight ?? 0;
				// Windows under 540 units high count as compact; a height of 0 (not measured) does
				// not.
				var compact = height > 0 && height < 540;
				// Low windows get a horizontal scroll bar instead of hidden controls.
				SecondaryToolbarScroll.HorizontalScrollBarVisibility =
					compact ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
				if (!compact && SecondaryToolbarScroll.HorizontalOffset > 0)
				{
					SecondaryToolbarScroll.ScrollToLeftEnd();
				}
				var contextWidth = ThreeDContextToolbar.Visibility == Visibility.Visible
					? ThreeDContextToolbar.DesiredSize.Width : 0;
				double normalOnlyWidth = 0;
				double largestElementWidth = 0;
				foreach (UIElement element in ToolbarRow0Content.Children)
				{
					if (element.Visibility == Visibility.Collapsed) continue;
					normalOnlyWidth += element.DesiredSize.Width;
					largestElementWidth = Math.Max(largestElementWidth,
						element.DesiredSize.Width);
				}
				// Width needed beside the workspace: the visible context toolbar, the main
				// function entries and 4 units of spacing.
				var requiredDocumentWidth = contextWidth + MainFunctionEntries.DesiredSize.Width + 4;
				var reservedGlobalHeight = Math.Max(MainFunctionEntries.DesiredSize.Height,
					contextWidth > 0 ? ThreeDContextToolbar.DesiredSize.Height : 0);
				var workspaceWidth =
					Math.Max(0, ToolbarRow0.ActualWidth - requiredDocumentWidth);
				// Items can share the content row only with no context toolbar and when even the
				// widest item fits in the remaining width.
				var fitsInContentRow = contextWidth == 0
					&& workspaceWidth >= largestElementWidth;
				// An element stays on a track until the next one would overflow it.
				double nativeMaximumWidth = 0;
				double nativeFirstTrackHeight = 0;
				double nativeTrackLength = 0;
				double nativeTrackHeight = 0;
				int nativeTrackCount = 1;
				double availableTrackLength = 0;
				int availableTrackCount = 1;
				foreach (UIElement element in ToolbarRow0Content.Children)
				{
					if (element.Visibility == Visibility.Collapsed)
						continue;
					var elementWidth = element.DesiredSize.Width;
					// Native tracks wrap against the full row width; the first wrap records the
					// first track's width and height. Example with row 600 and items 250, 250,
					// 200: the third wraps (700 > 600), so the first track is 500 wide, two tracks
					// exist and the last is 200 long.
					if (nativeTrackLength > 0 && nativeTrackLength + elementWidth > ToolbarRow0.ActualWidth)
					{
						if (nativeTrackCount == 1)
						{
							nativeMaximumWidth = nativeTrackLength;
							nativeFirstTrackHeight = nativeTrackHeight;
						}
						nativeTrackCount++;
						nativeTrackLength = nativeTrackHeight = 0;
					}
					nativeTrackLength += elementWidth;
					nativeTrackHeight = Math.Max(nativeTrackHeight, element.DesiredSize.Height);
					// Available tracks wrap the same way but against the narrower workspace width,
					// counting how many rows that would need.
					if (availableTrackLength > 0 && availableTrackLength + elementWidth > workspaceWidth)
					{
						availableTrackCount++;
						availableTrackLength = 0;
					}
					availableTrackLength += elementWidth;
				}
				// Reflow only matters when items already wrap at full width and either the content
				// row cannot hold them or the narrower width would need more tracks.
				var reflows = nativeTrackCount > 1
					&& (!fitsInContentRow || availableTrackCount > nativeTrackCount);
				// Upstream means the last track leaves room and height for the document entries,
				// placing the group bottom-right; downstream tests the first track and places it
				// top. Upstream wins when both fit.
				var upstreamFits = reflows && nativeTrackLength + requiredDocumentWidth <= ToolbarRow0.ActualWidth
					&& reservedGlobalHeight <= nativeTrackHeight;
				var downstreamFits = reflows && nativeMaximumWidth + requiredDocumentWidth <= ToolbarRow0.ActualWidth
					&& reservedGlobalHeight <= nativeFirstTrackHeight;
				if (upstreamFits || downstreamFits)
				{
					ToolbarRow0Content.SetCurrentValue(FrameworkElement.MaxWidthProperty, ToolbarRow0.ActualWidth);
					Grid.SetColumnSpan(ToolbarRow0Content, 2);
					Grid.SetRow(MarkingToolbarGroup, 0);
					Grid.SetColumn(MarkingToolbarGroup, 0);
					Grid.SetColumnSpan(MarkingToolbarGroup, 2);
					MarkingToolbarGroup.HorizontalAlignment = HorizontalAlignment.Right;
					MarkingToolbarGroup.VerticalAlignment = upstreamFits
						? VerticalAlignment.Bottom : VerticalAlignment.Top;
					MarkingToolbarGroup.Margin = new Thickness(0);
					return;
				}

				MarkingToolbarGroup.HorizontalAlignment = HorizontalAlignment.Stretch;
				MarkingToolbarGroup.VerticalAlignment = VerticalAlignment.Stretch;
				// Without reflow the group stretches, and items are capped to the workspace width
				// only when they fit in the content row.
				ToolbarRow0Content.SetCurrentValue(FrameworkElement.MaxWidthProperty, fitsInContentRow
					? workspaceWidth : ToolbarRow0.ActualWidth);
				// When items neither fit the content row nor fit beside the document entries in
				// one line, the group moves to row 1 across both columns with a small vertical
				// margin.
				var spansContentRow = !fitsInContentRow
					&& normalOnlyWidth + requiredDocumentWidth > ToolbarRow0.ActualWidth;
				var markingRow = spansContentRow ? 1 : 0;
				Grid.SetColumnSpan(ToolbarRow0Content, spansContentRow ? 2 : 1);
				Grid.SetRow(MarkingToolbarGroup, markingRow);
				Grid.SetColumn(MarkingToolbarGroup, spansContentRow ? 0 : 1);
				Grid.SetColumnSpan(MarkingToolbarGroup, spansContentRow ? 2 : 1);
				MarkingToolbarGroup.Margin = spansContentRow
					? new Thickness(0, 2, 0, 2) : new Thickness(0);
			}), DispatcherPriority.Loaded);
		}

		/// <summary>
		/// When set, replaces the default board selection in CreateMarkingTransport.
		/// </summary>
		internal Func<ICC3DUsbTransport> MarkingTransportFactory { get; set; }

		internal ICC3DUsbTransport CreateMarkingTransport()
		{
			// A set factory must return a transport or this throws; without one, board selection
			// wraps a CyApi transport using polling and a single pipe.
			return MarkingTransportFactory != null
				? MarkingTransportFactory.Invoke()
					?? throw new InvalidOperationException("The marking transport factory returned null.")
				: CC3DBoardSelection.Create(() => new CyApiCC3DUsbTransport(usePolling: true, useOnePipe: true));
		}

		internal void OpenMechanicalZControl()
		{
			// While a laser operation holds the launch gate the dialog is refused with a busy
			// warning.
			if (LaserOperationLaunchGate.IsHeld)
			{
				Messages.Warning(AxisSettingsText.T("ZBusy"));
				return;
			}
			try
			{
				var runtime = ReliefMechanicalStageHost.Current;
				if (runtime == null)
				{
					Messages.Warning(AxisSettingsText.T("ZRuntimeUnavailable"));
					return;
				}
				var driver = ReliefZAxisHost.Current;
				// Only a Z axis driven through CC3D opens the dialog.
				if (driver.UsesCc3d == false)
				{
					Messages.Warning(AxisSettingsText.T("ZRuntimeUnavailable"));
					return;
				}
				// Declared before construction so the settings callback can reach the dialog; the
				// dialog refreshes only when the edit reports a change. The draft and session
				// fields outlive each dialog, so their state carries over between openings.
				MechanicalZControlDialog? dialog = null;
				dialog = new MechanicalZControlDialog(
					runtime, driver.Config, () => {
						if (EditMechanicalAxisSettings(dialog))
							dialog.RefreshConfiguration();
					}, null,
					_mechanicalZControlDraft, _mechanicalZProgramSession,
					_mechanicalZSpeedRangeSession)
				{
					Owner = this
				};
				dialog.ShowDialog();
			}
			catch (Exception exception)
			{
				// Any failure while creating or showing the dialog becomes an operator warning
				// instead of propagating.
				Messages.Warning(OperatorErrorText.Format(exception));
			}
		}

		public bool IsModelPositionToolbarVisible
		{
			get => (bool)GetValue(IsModelPositionToolbarVisibleProperty);
			private set => SetValue(IsModelPositionToolbarVisibleProperty, value);
		}

		public void ToggleModelPositionToolbar()
		{
			IsModelPositionToolbarVisible = !IsModelPositionToolbarVisible;
		}

		internal void ToggleModelImportPanel()
		{
			// Model import actions and the standard toolbar's model-file actions are shown in
			// opposite states.
			SetModelImportPanelVisible(!DocumentToolbar.AreModelImportActionsVisible);
			UpdateToolbarRowsVisibility();
		}

		private void SetModelImportPanelVisible(bool visible)
		{
			DocumentToolbar.SetModelImportActionsVisible(visible);
			StandardToolbar.SetModelFileActionsVisible(!visible);
		}

		internal void NotifyMultiFileMarkWorkspaceChanged()
		{
			Docking?.RefreshProcessingBarMode();
			RefreshMarkingFunctionEntry();
		}

		private void RequireMultiFileWorkspace(Func<bool> selectionStillActive)
		{
			// Throws when the selection check is missing or false, multi-file mark is off, a
			// competing output mode is active, or the stored multi-head layout is enabled; the
			// layout store is loaded on each call.
			if ((selectionStillActive == null || !selectionStillActive())
				|| !AppCommands.IsMultiFileMarkActive || IsExtensionAxis25DActive
				|| IsRotaryAxisWindowActive || IsTiledOutputActive
				|| MultiHeadLayoutStore.Load().Enabled)
				throw new InvalidOperationException("多文档加工工作区已变化，请重新打开清单并选择作业。");
		}

		internal static void ApplyMultiFilePointer(
			IReadOnlyList<TELVIBEXPenGroup> groups, ConfigParametersSettings settings)
		{
			// Speed, both offsets and both scales must be finite, and speed and scales also
			// positive, before any group is changed.
			var speed = settings.RedLightSpeedMmPerSec;
			if (!double.IsFinite(speed) || speed <= 0 || !double.IsFinite(settings.RedLightOffsetXMm)
				|| !double.IsFinite(settings.RedLightOffsetYMm) || !double.IsFinite(settings.RedLightScaleX)
				|| !double.IsFinite(settings.RedLightScaleY) || settings.RedLightScaleX <= 0
				|| settings.RedLightScaleY <= 0)
				throw new InvalidOperationException("红光速度、偏移或缩放参数无效。");
			// All points of all tracks are flattened once to validate them and find the bounding
			// box; no points or any non-finite X or Y throws.
			var geometry = groups.SelectMany(group => group.Tracks).SelectMany(track => track.Points).ToList();
			if (geometry.Count == 0 || geometry.Any(point => !double.IsFinite(point.X) || !double.IsFinite(point.Y)))
				throw new InvalidOperationException("红光轮廓坐标无效。");
			// Scaling is about the bounding-box centre. Example: X from 10 to 30 gives centre 20;
			// with scale 1.1 and offset 2, a point at 30 moves to 10 × 1.1 + 20 + 2 = 33.
			var centerX = (geometry.Min(point => point.X) + geometry.Max(point => point.X)) * .5;
			var centerY = (geometry.Min(point => point.Y) + geometry.Max(point => point.Y)) * .5;
			foreach (var group in groups)
			{
				// Groups and tracks are changed in place: zero power, one speed for marking and
				// jumping, zero delays, a single pass and plain vector mode; each track gets a new
				// point list with Z kept.
				group.PowerPercent = 0;
				group.SpeedMmPerS = speed;
				group.JumpSpeedMmPerS = speed;
				foreach (var track in group.Tracks)
				{
					track.MarkSpeed = speed;
					track.JumpSpeed = speed;
					track.MarkDelay = track.PolyDelay = track.JumpDelay = track.LaserOffDelay = track.LaserOnDelay = 0;
					track.Passes = 1;
					track.IsDotMode = track.AdjustPowerByGray = track.IsPointCloud = false;
					track.Points = track.Points.Select(p => new OCCTPnt(
						(p.X - centerX) * settings.RedLightScaleX + centerX + settings.RedLightOffsetXMm,
						(p.Y - centerY) * settings.RedLightScaleY + centerY + settings.RedLightOffsetYMm,
						p.Z)).ToList();
				}
			}
		}

		internal Func<INormalThreeDCc3dExecutor, IDisposable, CancellationToken,
			MultiFileCc3dOutputObserver, Task<bool>>
			PrepareMultiFileOrderedExecution(
				LaserBoardConnection board, IReadOnlyList<TELVIBEXPenGroup> groups,
				NormalThreeDCompilationContext context,
				LaserPhysicalType laserType, CC3DAnalogPowerOutput analog,
				AutoTextMarkingState autoText, Func<bool> canReturnOrigin,
				Action<Exception> originReturnFailed, CoreContext logContext,
				CancellationToken cancellationToken)
		{
			// Layer preparation runs now with the caller's token, so its failures surface from
			// this call; the returned delegate executes later with its own cancellation token.
			PrepareOrderedLayerRuns(groups, context, cancellationToken);
			return (executor, lease, executionCancellationToken, observer) =>
				ExecuteMultiFileCc3dAsync(executor, lease, observer,
					board, groups, context, laserType, analog, autoText,
					canReturnOrigin, originReturnFailed, logContext,
					executionCancellationToken);
		}

		internal bool TryActivateStaticMultiHeadWorkspace()
		{
			if (LaserOperationLaunchGate.IsHeld || !IsNormalThreeDMarkModeActive)
				return false;
			// A docked tiled panel must close and its cleanup must leave _TilingPanel null,
			// otherwise activation is refused and the tiled viewport state is left as is.
			if (_TilingPanel != null)
			{
				if (!_TilingPanel.TryCloseDocked())
					return false;
				Docking?.HideMachiningSettings();
				_TilingPanelCleanup?.Invoke();
				if (_TilingPanel != null)
					return false;
			}
			TiledMarkingViewportState.Clear();
			return true;
		}
	}
}
