/*
 * Switches the viewport between a plane-locked 2D projection and 3D display, and keeps the
 * selection and interactive objects consistent with whichever mode is active. The public Ensure
 * methods either run Toggle2DMode directly or wrap it in the viewport controller's user-mode
 * camera transition. _Ensure3DView passes the wanted normal-3D flag into the toggle through the
 * static _NormalThreeDModeTransitionOverride field and restores the field afterwards. While in 2D,
 * a SelectionChanged handler removes bodies that cannot be selected in the planar view. Every
 * method reads the current InteractiveContext instead of keeping references, and most return
 * silently when a controller or view is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using TELVIBEX.Presentation;
using TELVIBEX.Resources;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction
{
    public static class ViewportCommands
    {
        /// <summary>
        /// Plane mode that the 2D-to-3D branch of Toggle2DMode should use in place of normal 3D.
        /// Null means no override. While it is non-null, the toggle also skips its own viewer,
        /// camera and editor refresh. _Ensure3DView saves and restores the previous value, so a
        /// nested call leaves the outer value intact.
        /// </summary>
        private static bool? _NormalThreeDModeTransitionOverride;

        /// <summary>
        /// Leaves 2D mode, or any non-normal 3D mode, and enters normal 3D. A transition that is
        /// already being prepared is joined instead of a second one being started.
        /// </summary>
        public static void Ensure3DView()
        {
            var context = InteractiveContext.Current;
            var viewportController = context?.ViewportController ?? context?.WorkspaceController?.ActiveViewControlller;
            // Nothing to do when the view is already unlocked and in normal 3D mode. A locked
            // view, or an unlocked view in the other plane mode, goes on to the switch.
            if (viewportController == null || (!viewportController.LockedToPlane && viewportController.WorkspaceController.IsNormalThreeDModeActive))
                return;

            if (viewportController.IsPreparingUserModeCameraTransition)
            {
                _Ensure3DView(true);
                return;
            }

            viewportController.RunUserModeCameraTransition(() => _Ensure3DView(true), false);
        }

        public static void Ensure3DViewForUser() => Ensure3DView();

        /// <summary>
        /// Only starts from an unlocked 3D view. Ensure2DView itself skips starting another
        /// transition while IsPreparingUserModeCameraTransition is set.
        /// </summary>
        public static void Ensure2DViewForUser()
        {
            ViewportController viewportController = InteractiveContext.Current?.ViewportController;
            if (viewportController == null || viewportController.LockedToPlane)
                return;

            viewportController.RunUserModeCameraTransition(Ensure2DView, false);
        }

        /// <summary>
        /// Brings the view into 3D with the given plane mode. A locked view goes through
        /// Toggle2DMode; otherwise ChangePlaneMode is called directly. wasLockedToPlane is captured
        /// first because the locks are cleared further down. For example, a locked view with
        /// normalThreeDMode false runs the toggle, unlocks, and then turns to isometric.
        /// </summary>
        private static void _Ensure3DView(bool normalThreeDMode)
        {
            var context = InteractiveContext.Current;
            var workspaceController = context?.WorkspaceController;
            var viewportController = context?.ViewportController ?? workspaceController?.ActiveViewControlller;
            if (workspaceController == null || viewportController == null)
                return;

            bool wasLockedToPlane = viewportController.LockedToPlane;
            bool normalThreeDModeChanged = workspaceController.IsNormalThreeDModeActive != normalThreeDMode;
            // Counts as 2D only if the toggle is also executable. A locked view whose toggle
            // cannot run is unlocked below without the toggle's mode change.
            bool isCurrent2DMode = viewportController.LockedToPlane && Toggle2DMode.CanExecute();

            // When not going through Toggle2DMode, change the mode here, as the toggle does (the
            // shapes follow the outline display). The editor is not rebuilt while a user-mode
            // camera transition is being prepared.
            if (!isCurrent2DMode && normalThreeDModeChanged)
                workspaceController.ChangePlaneMode(normalThreeDMode, null, !viewportController.IsPreparingUserModeCameraTransition);

            // 如果当前是 2D 模式（锁定平面），先通过 Toggle2DMode 切换到 3D 模式
            if (isCurrent2DMode)
            {
                var pendingNormalThreeDMode = _NormalThreeDModeTransitionOverride;
                // A non-null override makes the toggle's shouldApplyCameraState false. For that
                // reason, the editor update for this path is done at the end of this method.
                _NormalThreeDModeTransitionOverride = normalThreeDMode;
                try
                {
                    Toggle2DMode.Execute();
                    // Re-read after the toggle, falling back to the earlier controller, so the
                    // steps below act on whichever viewport is current now.
                    viewportController = context?.ViewportController ?? workspaceController.ActiveViewControlller ?? viewportController;
                }
                finally
                {
                    _NormalThreeDModeTransitionOverride = pendingNormalThreeDMode;
                }
            }

            if (viewportController.V3dView == null)
                return;

            // 清除平面锁定状态
            workspaceController.LockWorkingPlane = false;
            viewportController.LockedToPlane = false;

            // Only the direct ChangePlaneMode path needs this. The toggle path brings its own
            // parameter handling.
            if (!wasLockedToPlane && normalThreeDModeChanged)
                viewportController.EnsureViewportParametersApplied();

            // 切换前的状态为 2D 模式时，需要额外切换到等轴测视图
            if (wasLockedToPlane && !normalThreeDMode)
            {
                var view = viewportController.V3dView;
                // Immediate updates are turned off so the isometric camera change does not draw
                // intermediate frames. The previous setting is restored only if the view still
                // exists.
                bool immediateUpdate = view.SetImmediateUpdate(false);
                try
                {
                    viewportController.SetPredefinedView(ViewportController.PredefinedViews.Isometric, resetLockedTo2D: false);
                }
                finally
                {
                    if (!view.IsDisposed())
                        view.SetImmediateUpdate(immediateUpdate);
                }
            }

            // 2D 模式切换走的是 Toggle2DMode 内部流程，完成后只需要刷新显示状态
            if (isCurrent2DMode && !viewportController.IsPreparingUserModeCameraTransition)
                workspaceController.UpdateEditor();
        }

        /// <summary>
        /// Enters the non-normal 3D plane mode without the early-return check and without wrapping
        /// the switch in a camera transition.
        /// </summary>
        public static void Ensure3DViewForExtensionAxis() => _Ensure3DView(false);

        /// <summary>
        /// Does nothing when already locked or when the toggle cannot run. From normal 3D outside a
        /// transition, the toggle is wrapped in one; otherwise it runs at once.
        /// </summary>
        public static void Ensure2DView()
        {
            var workspaceController = InteractiveContext.Current?.WorkspaceController;
            var viewportController = InteractiveContext.Current?.ViewportController
                ?? workspaceController?.ActiveViewControlller;
            if (workspaceController == null || viewportController == null)
                return;

            if (viewportController.LockedToPlane)
                return;

            if (!Toggle2DMode.CanExecute())
                return;

            if (workspaceController.IsNormalThreeDModeActive && !viewportController.IsPreparingUserModeCameraTransition)
                viewportController.RunUserModeCameraTransition(() => Toggle2DMode.Execute(), false);
            else
                Toggle2DMode.Execute();
        }

        public static void Ensure2DViewForExtensionAxis() => Ensure2DView();

        /// <summary>
        /// True only when there is a workspace controller, and its context viewport both accepts
        /// input and belongs to that same workspace. The out values are set even when the method
        /// returns false.
        /// </summary>
        private static bool _TryGetInputViewport(
            InteractiveContext context,
            out WorkspaceController workspaceController,
            out ViewportController viewportController)
        {
            workspaceController = context?.WorkspaceController;
            viewportController = context?.ViewportController;

            return workspaceController != null
                && viewportController?.CanProcessInput == true
                && viewportController.WorkspaceController == workspaceController;
        }

        /// <summary>
        /// 2D-only cleanup. It deselects 3D model bodies that the planar view does not allow
        /// selecting and refreshes the display state of every 3D model body. If the view is not yet
        /// locked when this runs, it returns without changes.
        /// </summary>
        public static void ForceDeactivateAndRefresh(InteractiveContext context)
        {
            if (!_TryGetInputViewport(context, out var workspaceController, out var viewportController) || !viewportController.LockedToPlane)
                return;

            // 取消选择平面视图中不可选择的 3D 模型实体，并刷新其显示状态
            var modelEntity = CoreContext.Current?.Document;
            var ais = workspaceController.AisContext;
            if (modelEntity != null && ais != null)
            {
                // Collected during the document loop and deselected in one call afterwards, so the
                // selection raises one change rather than one per body.
                var newToBeUnselected = new List<InteractiveEntity>();

                // 遍历模型实体容器内的所有实体
                foreach (var entity in modelEntity)
                {
                    if (entity is Body body && VisualShape.Is3DModelShape(body.Shape))
                    {
                        if (!workspaceController.CanSelectModelInPlanarView(body) &&
                            workspaceController.Selection.SelectedEntities.Contains(body))
                        {
                            newToBeUnselected.Add(body);
                        }

                        var visual = workspaceController.VisualObjects.Get(body, false) as VisualShape;
                        if (visual != null)
                            visual.RefreshDisplayState();
                    }
                }

                if (newToBeUnselected.Count > 0)
                    workspaceController.Selection.DeselectEntities(newToBeUnselected);
            }

            workspaceController.Invalidate(false, false);
        }

        /// <summary>
        /// Same 3D model refresh as ForceDeactivateAndRefresh, but without the input-viewport check
        /// or any deselection. It is used after leaving 2D.
        /// </summary>
        private static void _Refresh3DModelDisplay(WorkspaceController workspaceController)
        {
            var modelEntity = CoreContext.Current?.Document;
            if (modelEntity == null || workspaceController == null)
                return;

            foreach (var entity in modelEntity)
            {
                if (entity is Body body && VisualShape.Is3DModelShape(body.Shape))
                {
                    if (workspaceController.VisualObjects.Get(body, false) is VisualShape visual)
                        visual.RefreshDisplayState();
                }
            }
        }

        /// <summary>
        /// 3D-only counterpart to ForceDeactivateAndRefresh. It deactivates the AIS object of every
        /// body whose shape is not Solid, Mesh or Unknown.
        /// </summary>
        public static void ForceDeactivateAndSketch(InteractiveContext context)
        {
            if (!_TryGetInputViewport(context, out var workspaceController, out var viewportController) || viewportController.LockedToPlane)
                return;

            // 停用草图实体的 AIS 对象
            var modelEntity = CoreContext.Current?.Document;
            var ais = workspaceController.AisContext;
            if (modelEntity != null && ais != null)
            {
                foreach (var entity in modelEntity)
                {
                    if (entity is Body body && body.Shape != null && body.Shape.ShapeType != ShapeType.Solid && body.Shape.ShapeType != ShapeType.Mesh && body.Shape.ShapeType != ShapeType.Unknown)
                    {
                        var visual = workspaceController.VisualObjects.Get(body, true) as VisualShape;
                        // Bodies without a visual or an AIS object are skipped. An exception from
                        // Deactivate is swallowed, so one failing object does not stop the rest.
                        if (visual?.AisObject is not AIS_InteractiveObject aisObj) continue;
                        try
                        {
                            ais.Deactivate(aisObj);
                        }
                        catch (Exception) { }
                    }
                }
            }

            // Viewer update and redraw are left to the camera transition while it is being
            // prepared. Invalidate still runs in every case.
            if (!viewportController.IsPreparingUserModeCameraTransition)
            {
                ais?.UpdateCurrentViewer();
                viewportController.V3dView?.Redraw();
            }
            workspaceController.Invalidate(false, false);
        }

        /// <summary>
        /// Toggles between the locked 2D projection and 3D. The locked state of the viewport
        /// decides the direction.
        /// </summary>
        public static ActionCommand Toggle2DMode { get; } = new(() =>
        {
            var viewportController = InteractiveContext.Current?.ViewportController;
            var workspaceController = InteractiveContext.Current?.WorkspaceController;
            var workspace = InteractiveContext.Current?.Workspace;
            var interactiveContext = InteractiveContext.Current;
            if (viewportController == null || workspaceController == null || workspace == null || interactiveContext == null)
                return;

            var view = viewportController.V3dView;
            if (view == null)
                return;

            if (viewportController.LockedToPlane)
            {
                // 2D 切换 3D 模式。
                //   - 仅在没有模式覆盖且未准备用户模式相机过渡时，才刷新视图和相机状态。
                var ais = InteractiveContext.Current?.WorkspaceController?.AisContext;
                // Example: called from the UI with no override and no transition, this is true and
                // the branch refreshes viewer, camera and editor itself. Called from
                // _Ensure3DView, the override is set, so this is false.
                bool shouldApplyCameraState = _NormalThreeDModeTransitionOverride == null
                    && !viewportController.IsPreparingUserModeCameraTransition;
                workspaceController.ChangePlaneMode(
                    _NormalThreeDModeTransitionOverride ?? true,
                    viewportController.UnlockPlaneForPredefinedView);
                workspaceController.LockWorkingPlane = false;

                // 刷新 VisualShape 关联的 AIS 对象，应用普通 3D 模式允许交互的模型类型显示状态。
                _Refresh3DModelDisplay(workspaceController);

                // 移除 2D 模式选择过滤器
                try { interactiveContext.WorkspaceController.Selection.SelectionChanged -= OnSelectionChanged_Filter2DSelection; }
                catch (Exception) { }

                if (shouldApplyCameraState)
                {
                    ais?.UpdateCurrentViewer();
                    view.Update();
                    view.Redraw();
                }

                // 恢复 3D 模式下的工作平面状态
                workspace.WorkingPlane = Pln.XOY;

                // 同步视图参数并刷新编辑器
                if (shouldApplyCameraState)
                {
                    viewportController.SyncViewportFromV3d();
                    workspaceController.UpdateEditor();
                }
            }
            else
            {
                // 3D 切 2D 投影模式
                var ais = InteractiveContext.Current?.WorkspaceController?.AisContext;
                // The callback sets the XOY working plane and both lock flags as part of the
                // plane-mode change to false.
                workspaceController.ChangePlaneMode(false, () =>
                {
                    workspace.WorkingPlane = Pln.XOY;
                    workspaceController.LockWorkingPlane = true;
                    viewportController.LockedToPlane = true;
                });

                // 注册 2D 模式选择过滤器
                try
                {
                    // Removing before adding keeps exactly one subscription when the toggle enters
                    // 2D repeatedly.
                    interactiveContext.WorkspaceController.Selection.SelectionChanged -= OnSelectionChanged_Filter2DSelection;
                    interactiveContext.WorkspaceController.Selection.SelectionChanged += OnSelectionChanged_Filter2DSelection;
                }
                catch (Exception) { }

                // 取消选择平面视图中不可选择的 3D 模型并刷新显示
                ForceDeactivateAndRefresh(interactiveContext);

                // The camera looks along the Z axis, with the Y axis pointing up on screen, which
                // matches the XOY working plane.
                view.SetProj(V3d_TypeOfOrientation.Zpos);
                view.SetUp(0, 1, 0);

                // 模式切换后适配视图
                if (!viewportController.IsPreparingUserModeCameraTransition)
                    viewportController.FitAfterModeSwitch();

                if (!viewportController.IsPreparingUserModeCameraTransition)
                {
                    ais?.UpdateCurrentViewer();
                    view.Update();
                    view.Redraw();
                    viewportController.SyncViewportFromV3d();
                    workspaceController.UpdateEditor();
                }
            }

            // Runs in both directions and whether or not a transition is being prepared.
            workspaceController.Invalidate(false, false);
        }, () => CommandHelper.CanExecuteOnViewport())
        {
            // The checked state is bound one way to ViewportController.LockedToPlane, so the
            // command shows as checked while in 2D.
            Header = () => Strings.Cmd_V_2DMode_Header,
            Title = () => Strings.Cmd_V_2DMode_Title,
            Description = () => Strings.Cmd_V_2DMode_Description,
            Icon = () => "View-2D",
            IsCheckedBinding = BindingHelper.Create(InteractiveContext.Current, "ViewportController.LockedToPlane", BindingMode.OneWay)
        };

        /// <summary>
        /// 二维模型选择过滤器
        /// <para>在 2D 模式下,当选中元素发生变化时,移除其中不可在平面视图中选择的非草图模型实体</para>
        /// </summary>
        private static void OnSelectionChanged_Filter2DSelection(SelectionManager manager)
            => FilterSelectionFor2D(InteractiveContext.Current);

        /// <summary>
        /// Only acts while locked. Sketch bodies and bodies the planar view allows are kept.
        /// ToArray finishes reading the selection before DeselectEntities changes it.
        /// </summary>
        internal static void FilterSelectionFor2D(InteractiveContext context)
        {
            if (!_TryGetInputViewport(context, out var workspaceController, out var viewportController) || !viewportController.LockedToPlane)
                return;

            // 找出选中集合中非草图且不可在平面视图中选择的 Body
            var to2DUnwantedEntities = workspaceController.Selection.SelectedEntities
                .OfType<Body>()
                .Where(body => body.Shape != null && body.Shape.ShapeType != ShapeType.Sketch && !workspaceController.CanSelectModelInPlanarView(body))
                .Cast<InteractiveEntity>()
                .ToArray();
            if (to2DUnwantedEntities.Length > 0)
                workspaceController.Selection.DeselectEntities(to2DUnwantedEntities);
        }

        /// <summary>
        /// 3D-only counterpart to the 2D filter. It deselects every sketch body and then
        /// deactivates the AIS objects of non-solid bodies.
        /// </summary>
        private static void OnSelectionChanged_ForceSketch(SelectionManager manager)
        {
            var context = InteractiveContext.Current;

            if (!_TryGetInputViewport(context, out var workspaceController, out var viewportController) || viewportController.LockedToPlane)
                return;

            // A copy is iterated so that deselecting cannot change the collection being read.
            var selectedEntities = new List<InteractiveEntity>(workspaceController.Selection.SelectedEntities);
            var toBeUnselected = new List<InteractiveEntity>();
            foreach (var entity in selectedEntities)
            {
                if (entity is Body body && body.Shape != null && body.Shape.ShapeType == ShapeType.Sketch)
                {
                    toBeUnselected.Add(entity);
                }
            }

            if (toBeUnselected.Count > 0)
                workspaceController.Selection.DeselectEntities(toBeUnselected);

            ForceDeactivateAndSketch(context);
        }

        /// <summary>
        /// Writes the chosen projection into the viewport parameter set. Any value other than
        /// Perspective gets the orthographic header and icon.
        /// </summary>
        public static ActionCommand<ViewportParameterSet.ProjectionTypes> SetProjectionType { get; } = new(
            param => InteractiveContext.Current.Parameters.Get<ViewportParameterSet>().ProjectionType = param,
            param => CommandHelper.CanExecuteOnViewport()
        )
        {
            Header = param => (param == ViewportParameterSet.ProjectionTypes.Perspective ? Tr.T("Cmd_Viewport_Perspective") : Tr.T("Cmd_Viewport_Orthographic")),
            Icon = param => (param == ViewportParameterSet.ProjectionTypes.Perspective ? "View-Perspective" : "View-Orthographic"),
            IsCheckedBinding = param => BindingHelper.Create(InteractiveContext.Current, "Parameters.ViewportParameterSet.ProjectionType",
                BindingMode.OneWay,
                ConverterMarkupExtension<EqualityToBoolConverter>.Instance,
                param.ToString()
            )
        };
    }
}
