/*
 * Interactive tool that places text in the workspace. A ghost preview follows the cursor on the
 * working plane, and a click does one of two things: it commits the preview as a new Body, or,
 * when the cursor is near a visible curve, it asks for text and builds path text along that curve.
 * OnStart checks that a usable font file exists. It then starts a PointAction whose Preview and
 * Finished events drive OnMovePreview and OnPlacementFinished, takes a snapshot of the visible
 * curve bodies and adds coordinate, height and width HUDs. Font paths, font type, height and width
 * are static, so they carry over between runs of the tool and can also be set by
 * RememberDefaultFontSelection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Input;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Dialogs;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    public sealed class CreateTextTool : Tool
    {
        // --- 状态保持 ---
        public static string _LastTTFPath = @"C:\Windows\Fonts\msyh.ttc";
        /// <summary>
        /// These static defaults live as long as the application, so each new tool instance starts
        /// from the last values entered or remembered; the SHX paths stay null unless the static
        /// constructor or RememberDefaultFontSelection finds an existing file.
        /// </summary>
        private static string _LastEnShxPath;
        private static string _LastCnShxPath;
        private static string _LastDotMatrixPath;
        private static TextFontType _LastFontType = TextFontType.TTF;
        private static double _LastHeight = 100.0;
        private static double _LastSingleHeight = 5.0;
        private static double _LastWidth = 1.0;
        private static double _LastPathTextHeight = 5.0; // 路径文本默认高度

        // --- 实例状态 ---
        private string _InputText = "1";

        // --- 实时预览 ---
        private Text _PreviewShape;
        /// <summary>
        /// Ghost visual for _PreviewShape's body; it is created only when the body's layer is
        /// visible, so code touching it must allow for null.
        /// </summary>
        private VisualObject _PreviewVisual;
        // [关键] 用于标记当前视口中是否正生成着一个对应于本参数预览的临时 VisualShape
        private bool _IsTemporaryVisual;

        // --- 曲线绘制状态 ---
        private Body _HoveredCurveBody = null;       // 当前高亮的曲线 Body
        private List<Body> _CurveBodies;              // 已加载的可见曲线 Body 列表
        /// <summary>
        /// Restarted each time a curve check runs in OnMovePreview, so hit-testing happens at most
        /// about once per 100 ms.
        /// </summary>
        private Stopwatch _CurveCheckTimer;           // 用于防抖动检查

        public override bool AllowEditorTools => true;

        // --- 操作状态 ---
        private PointAction _PointAction;

        // --- HUD 和 事件处理 ---
        private ValueHudElement _HeightHud;
        private ValueHudElement _WidthHud; // [NEW] 宽度
        private Coord2DHudElement _CoordHud;

        /// <summary>
        /// Runs once per application, before the first tool instance, so the SHX defaults are
        /// resolved a single time.
        /// </summary>
        static CreateTextTool()
        {
            // 查找默认的 SHX 字体（开发目录或安装目录下的 Resources）
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // Relative path climbed from the base directory; it is tried first, and the Resources
            // folder under the base directory is the fallback.
            var devResources = @"..\..\Source\TELVIBEX.Resources";
            try
            {
                var resourcesDir = System.IO.Path.GetFullPath(System.IO.Path.Combine(baseDir, devResources));
                if (!System.IO.Directory.Exists(resourcesDir))
                    resourcesDir = System.IO.Path.Combine(baseDir, "Resources");

                // If neither folder exists, or a font file is missing, the matching SHX path stays
                // null, and EnsureDefaultFontSelected later falls back to TTF for the Shx type.
                if (System.IO.Directory.Exists(resourcesDir))
                {
                    var enShx = System.IO.Path.Combine(resourcesDir, @"EnFonts\ISO3098B.SHX");
                    var cnShx = System.IO.Path.Combine(resourcesDir, @"CnFonts\CADSLDXJ.SHX");
                    if (System.IO.File.Exists(enShx))
                        _LastEnShxPath = enShx;
                    if (System.IO.File.Exists(cnShx))
                        _LastCnShxPath = cnShx;
                }
            }
            catch { }
        }

        /// <summary>
        /// Order matters: the font check runs before any action starts, so a cancelled font dialog
        /// aborts the tool before there is anything to clean up.
        /// </summary>
        protected override bool OnStart()
        {
            base.OnStart();

            // 进入文本工具时清除当前选择
            WorkspaceController.Selection.SelectEntity(null, SelectionManager.SelectionMode.Exclusive);

            // Returns false only when no default font file exists and the user cancels the browse
            // dialog.
            if (!EnsureDefaultFontSelected())
                return false; // User cancelled font selection

            // Always default text content to "1" for Movable Text
            _InputText = "1";

            // 1. Start Point Selection
            _PointAction = new PointAction();

            // StartAction must succeed before the Preview and Finished handlers are attached;
            // otherwise the tool reports a failed start.
            if (!StartAction(_PointAction, true))
            {
                return false;
            }

            _PointAction.Preview += OnMovePreview;
            _PointAction.Finished += OnPlacementFinished;

            // 2. 加载可见曲线图元列表（用于绘制路径文本）
            _CurveBodies = new List<Body>();
            // The curve list is captured once at start, so curves that become visible later are
            // not offered for path text until the tool is restarted.
            foreach (var entity in WorkspaceController.VisualObjects.GetVisibleEntities())
            {
                if (entity is Body body && body.Shape != null && IsValidTextCurve(body.Shape))
                    _CurveBodies.Add(body);
            }
            _CurveCheckTimer = new Stopwatch();
            _CurveCheckTimer.Start();

            // 3. 初始化HUD
            _CoordHud = new Coord2DHudElement();
            Add(_CoordHud);

            // The HUD starts from the remembered static height, so the preview and the HUD agree
            // from the first frame.
            _HeightHud = new ValueHudElement
            {
                Label = Tr.T("Hud_HeightMm"),
                Value = _LastHeight,
                Units = ValueUnits.Length // Use Default Precision
            };
            _HeightHud.ValueEntered += OnHeightEntered;
            Add(_HeightHud);

            _WidthHud = new ValueHudElement
            {
                Label = Tr.T("Hud_WidthFactor") + ":",
                Value = _LastWidth,
                Units = ValueUnits.None  // 宽度系数是无量纲比值
            };
            _WidthHud.ValueEntered += OnWidthEntered;
            Add(_WidthHud);

            SetHintMessage(Strings.Hint_ClickPlaceTextOrCurve);

            // [NEW] 立即创建并显示预览文本，提供实时视觉反馈
            EnsurePreviewObject();

            return true; // 返回 true 以确认启动 PointAction
        }

        /// <summary>
        /// Removes the ghost preview from both the visual object list and the viewer; after
        /// placement _PreviewVisual is already null, so this step is skipped.
        /// </summary>
        protected override void Cleanup()
        {
            if (_PreviewVisual != null)
            {
                WorkspaceController.VisualObjects.Remove(_PreviewVisual.Entity);
                _PreviewVisual.Remove();
                _PreviewVisual = null;
            }

            _HoveredCurveBody = null;
            base.Cleanup();
        }

        // --- 实时预览逻辑 ---
        private void OnMovePreview(PointAction sender, PointAction.EventArgs args)
        {
            // --- 曲线高亮检测（防抖动：约10次/秒）---
            if (_CurveCheckTimer != null && _CurveCheckTimer.ElapsedMilliseconds > 100)
            {
                _CurveCheckTimer.Restart();
                _HoveredCurveBody = _FindCurveNearPoint(args.Point);
            }

            if (_HoveredCurveBody != null)
            {
                SetCursor(Cursors.SelectShape);
                SetHintMessage(Strings.Hint_ClickCurveForPathText);
            }
            else
            {
                SetCursor(Cursors.SetPoint);
                SetHintMessage(Strings.Hint_ClickPlaceTextOrCurve);
            }

            _CoordHud?.SetValues(args.PointOnPlane.X, args.PointOnPlane.Y);

            // Recreates the preview if it was dropped, for example after the path-text dialog was
            // cancelled.
            EnsurePreviewObject();

            if (_PreviewShape != null && _PreviewShape.Body != null)
            {
                var pos = args.PointOnPlane;

                // 按住 Ctrl 将预览文本坐标吸附到网格
                if (args.MouseEventData.ModifierKeys.Has(ModifierKeys.Control))
                {
                    pos.X = Maths.RoundToNearest(pos.X, WorkspaceController.Workspace.GridStep);
                    pos.Y = Maths.RoundToNearest(pos.Y, WorkspaceController.Workspace.GridStep);
                }

                // ElSLib.Value maps the 2D plane coordinates to a 3D point on the working plane;
                // the point also becomes the action marker, so the marker and the text origin
                // coincide.
                var pnt = ElSLib.Value(pos.X, pos.Y, WorkspaceController.Workspace.WorkingPlane);
                _PreviewShape.Body.Position = pnt;
                args.MarkerPosition = pnt;
                _PreviewShape.Body.Rotation = WorkspaceController.Workspace.WorkingPlane.Rotation();

                // 只有当预览已经在屏幕上生成并显示时，才更新显示
                if (_IsTemporaryVisual)
                {
                    _PreviewVisual?.Update();
                }
            }

            WorkspaceController.Invalidate();
        }

        /// <summary>
        /// The hovered-curve state decides the branch, so a click within the 5-unit threshold of a
        /// curve always makes path text rather than free text.
        /// </summary>
        private void OnPlacementFinished(PointAction sender, PointAction.EventArgs args)
        {
            if (_PreviewShape == null)
                return;

            // --- 路径文本：点击曲线 ---
            if (_HoveredCurveBody != null)
            {
                // The hovered body is copied and cleared before the modal dialog opens, so a later
                // preview event cannot redirect the click to a different curve.
                var savedCurveBody = _HoveredCurveBody;
                _HoveredCurveBody = null;

                // 移除预览对象
                if (_PreviewVisual != null)
                {
                    WorkspaceController.VisualObjects.Remove(_PreviewVisual.Entity);
                    _PreviewVisual.Remove();
                    _PreviewVisual = null;
                }
                // Dropping the shape lets EnsurePreviewObject build a fresh preview if path-text
                // creation is cancelled or fails.
                _PreviewShape = null;

                // 进入创建路径文本流程
                CreatePathTextOnCurve(savedCurveBody, args.Point);
                return;
            }

            // --- 普通文本放置 ---
            var onlyBody = _PreviewShape.Body;
            var onlyText = _PreviewShape;

            // The preview body itself becomes the document entity, with its current position,
            // rotation, height and width; only the ghost visual is discarded.
            InteractiveContext.Current.Document.Add(onlyBody);

            if (_PreviewVisual != null)
            {
                _PreviewVisual.Remove();
                _PreviewVisual = null;
            }

            // The text is invalidated before CommitChanges so the committed entity is rebuilt with
            // its final state rather than keeping the ghost rendering.
            onlyText.Invalidate();
            CommitChanges();
            TextContentPropertyPanel.RequestInitialContentFocus(onlyText);
            // Selection happens after Stop, so the new body is selected once the tool's own
            // cleanup has run.
            Stop();

            // 选中刚创建的文本实体
            this.WorkspaceController.Selection.SelectEntity(onlyBody, SelectionManager.SelectionMode.Exclusive);
            WorkspaceController.Invalidate();
        }

        private void OnHeightEntered(ValueHudElement hud, double newValue)
        {
            // Values of 0.1 or less are ignored silently: 0.1 leaves the height unchanged, while
            // 0.15 is applied and remembered for the next run.
            if (newValue <= 0.1) return;

            // The static is updated even when no preview exists, so the value still applies to the
            // next preview created.
            _LastHeight = newValue;

            // 直接更新现有预览实体
            if (_PreviewShape != null)
            {
                _PreviewShape.Height = newValue;

                // 只有当预览正在显示时才刷新
                if (_IsTemporaryVisual)
                {
                    _PreviewVisual?.Update();
                }

                WorkspaceController.Invalidate();
            }
        }

        private void OnWidthEntered(ValueHudElement hud, double newValue)
        {
            // Same lower bound as the height: a width factor of 0.1 or less is ignored.
            if (newValue <= 0.1) return;

            _LastWidth = newValue;

            // 直接更新现有预览实体
            if (_PreviewShape != null)
            {
                _PreviewShape.Width = newValue;

                if (_IsTemporaryVisual)
                {
                    _PreviewVisual?.Update();
                }

                WorkspaceController.Invalidate();
            }
        }

        /// <summary>
        /// Builds the preview only once per lifetime of _PreviewShape; later calls do nothing until
        /// a branch sets it back to null.
        /// </summary>
        private void EnsurePreviewObject()
        {
            if (_PreviewShape != null)
                return;

            // Uses every remembered font path and size, so the preview matches what would be
            // placed with the current defaults.
            _PreviewShape = Text.Create(_InputText, _LastTTFPath, _LastCnShxPath, _LastEnShxPath, _LastHeight, _LastSingleHeight, _LastWidth);
            _PreviewShape.FontType = _LastFontType;

            // Apply last dot matrix font path if applicable
            if (_LastFontType == TextFontType.DotMatrix)
            {
                _PreviewShape.DotMatrixFontPath = _LastDotMatrixPath;
            }

            var body = Body.Create(_PreviewShape);
            // Starts at the working plane origin; OnMovePreview moves it to the cursor on the next
            // mouse event.
            body.Position = ElSLib.Value(0.0, 0.0, WorkspaceController.Workspace.WorkingPlane);
            body.Rotation = WorkspaceController.Workspace.WorkingPlane.Rotation();

            // 初始化临时预览显示（Ghosting 方式，不可选中）
            if (body.Layer.IsVisible)
            {
                _PreviewVisual = new VisualShape(WorkspaceController, body, VisualShape.Options.Ghosting);
                _IsTemporaryVisual = true;
                _PreviewVisual.IsSelectable = false;
            }
        }

        /// <summary>
        /// Keeps a TTF path that still exists. Otherwise it tries two fixed system font files in
        /// order and opens a file dialog only if neither exists; it returns false only when that
        /// dialog is cancelled.
        /// </summary>
        private bool EnsureTTFFontSelected()
        {
            // If we already have a valid TTF path, skip selection
            if (!System.IO.File.Exists(_LastTTFPath))
            {
                if (System.IO.File.Exists(@"C:\Windows\Fonts\msyh.ttc"))
                {
                    _LastTTFPath = @"C:\Windows\Fonts\msyh.ttc";
                }
                else if (System.IO.File.Exists(@"C:\Windows\Fonts\arial.ttf"))
                {
                    _LastTTFPath = @"C:\Windows\Fonts\arial.ttf";
                }
                else
                {
                    return BrowseForFont(Tr.T("Hud_SelectTtfFontTitle"), "TrueType (*.ttf)|*.ttf;*.ttc", ref _LastTTFPath);
                }
            }
            return true;
        }

        private bool EnsureDefaultFontSelected()
        {
            // For Shx, the English SHX path is preferred and the Chinese one is used when it is
            // null; a null result makes File.Exists return false.
            var activePath = _LastFontType switch
            {
                TextFontType.Shx => _LastEnShxPath ?? _LastCnShxPath,
                TextFontType.DotMatrix => _LastDotMatrixPath,
                _ => _LastTTFPath
            };

            if (System.IO.File.Exists(activePath))
                return true;

            // Any missing font for the active type resets the type to TTF, so the tool never
            // starts with a font type whose file is absent.
            _LastFontType = TextFontType.TTF;
            return EnsureTTFFontSelected();
        }

        /// <summary>
        /// 让文本属性面板的“字体设为默认”和文本工具历史默认字体共用同一份状态。
        /// </summary>
        internal static void RememberDefaultFontSelection(TextFontType fontType, string fontPath)
        {
            // Blank or missing paths are ignored, so remembered defaults always point to files
            // that existed when they were set.
            if (string.IsNullOrWhiteSpace(fontPath) || !System.IO.File.Exists(fontPath))
                return;

            _LastFontType = fontType;
            switch (fontType)
            {
                case TextFontType.Shx:
                    // A single SHX file becomes both the English and the Chinese default.
                    _LastEnShxPath = fontPath;
                    _LastCnShxPath = fontPath;
                    break;
                case TextFontType.DotMatrix:
                    _LastDotMatrixPath = fontPath;
                    break;
                default:
                    _LastTTFPath = fontPath;
                    break;
            }
        }

        /// <summary>
        /// Writes the chosen file into pathCache only on confirmation, so cancelling leaves the
        /// cached path as it was.
        /// </summary>
        private bool BrowseForFont(string title, string filter, ref string pathCache)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = title,
                Filter = filter + "|" + Tr.T("Hud_AllFilesFilter") + " (*.*)|*.*",
                CheckFileExists = true,
                InitialDirectory = @"C:\Windows\Fonts"
            };

            if (dialog.ShowDialog(System.Windows.Application.Current.MainWindow) == true)
            {
                pathCache = dialog.FileName;
                return true;
            }

            return false;
        }

        // ================================================================
        // 路径文本：曲线检测、距离计算
        // ================================================================

        /// <summary>
        /// 在世界坐标点附近查找最近的曲线图元 Body。
        /// 使用 BRepExtrema_DistShapeShape 计算精确距离，排除预览形状。
        /// 返回最近且距离在阈值内的 Body，无匹配时返回 null。
        /// </summary>
        private Body _FindCurveNearPoint(Pnt point)
        {
            if (_CurveBodies == null || _CurveBodies.Count == 0)
                return null;

            Body best = null;
            // Starts at the threshold, so only bodies closer than 5 units can win, and among them
            // the nearest.
            double bestDist = 5.0; // 距离阈值

            try
            {
                var clickVertex = new BRepBuilderAPI_MakeVertex(point).Vertex();

                foreach (var body in _CurveBodies)
                {
                    try
                    {
                        // Skips the preview body so the text being placed cannot be hit-tested as
                        // a curve.
                        if (body == _PreviewShape?.Body) continue;

                        // The transformed BRep is in world coordinates, matching the world-space
                        // click point.
                        var transformedShape = body.Shape.GetTransformedBRep();
                        if (transformedShape == null || transformedShape.IsNull()) continue;

                        var dist = new BRepExtrema_DistShapeShape(transformedShape, clickVertex);
                        if (dist.IsDone() && dist.NbSolution() >= 1)
                        {
                            // The distance is taken from the nearest point on the curve to the
                            // click point; a body whose OCCT call throws is skipped, and the rest
                            // are still checked.
                            double d = dist.PointOnShape1(1).Distance(point);
                            if (d < bestDist)
                            {
                                bestDist = d;
                                best = body;
                            }
                        }
                    }
                    catch { continue; }
                }
            }
            catch { }

            return best;
        }

        /// <summary>
        /// 计算点击位置在曲线上的偏移量：从曲线起点沿整条曲线量到点击点的弧长，
        /// 即 PathText.Offset 所用的长度。
        /// </summary>
        private static double _ComputeClickOffsetOnCurve(TopoDS_Shape curveBRep, Pnt clickPoint)
        {
            try
            {
                // The exact closest point found by OCCT is located again by sampling, because the
                // distance result does not give an arc length.
                var clickVertex = new BRepBuilderAPI_MakeVertex(clickPoint).Vertex();
                var dist = new BRepExtrema_DistShapeShape(curveBRep, clickVertex);
                if (!dist.IsDone() || dist.NbSolution() < 1) return 0;

                var closestPt = dist.PointOnShape1(1);

                // 遍历所有边，找最近点对应的参数位置
                double closestParam = 0;
                double minDist = double.MaxValue;
                double totalLen = 0;
                double closestLen = 0;
                foreach (var edge in curveBRep.Edges())
                {
                    try
                    {
                        var adaptor = new BRepAdaptor_Curve(edge);
                        double first = adaptor.FirstParameter();
                        double last = adaptor.LastParameter();
                        double range = Math.Abs(last - first);
                        if (range < 1e-9) continue;
                        // Each edge gets at least 20 intervals, plus one per 0.1 of parameter
                        // range: a range of 3.0 gives ceil(30) = 30 intervals, or 31 samples.
                        int steps = Math.Max(20, (int)Math.Ceiling(range / 0.1));
                        Pnt prev = adaptor.Value(first);
                        for (int i = 0; i <= steps; i++)
                        {
                            // Samples are evenly spaced in parameter, so the length is a polyline
                            // approximation whose error shrinks as steps grows.
                            double t = first + (last - first) * i / steps;
                            Pnt p = adaptor.Value(t);
                            // totalLen keeps running across edges in the order Edges() returns
                            // them, so the length of a later edge includes all the edges before
                            // it.
                            if (i > 0) totalLen += p.Distance(prev);
                            prev = p;
                            double d = p.Distance(closestPt);
                            if (d < minDist)
                            {
                                minDist = d;
                                // The arc length up to the nearest sample is kept, measured along
                                // all edges visited so far.
                                closestLen = totalLen;
                            }
                        }
                    }
                    catch { }
                }
                // The result is the arc length along the whole multi-edge curve, as PathText.Offset
                // is a length, not a fraction.
                closestParam = closestLen;
                // Clamp
                if (closestParam < 0) closestParam = 0;
                // The result stays within 0 to totalLen; a failed distance query or any exception
                // gives 0, the curve start.
                if (closestParam > totalLen) closestParam = totalLen;
                    return closestParam;
            }
            catch { return 0; }
        }

        /// <summary>
        /// 检查 Shape 是否为可附着文本的曲线。
        /// </summary>
        private static bool IsValidTextCurve(TELVIBEX.Core.Shapes.Shape shape) =>
            shape is PolyLine || shape is BezierCurve || shape is CompositeArcCurve ||
            shape is EllipticArc || shape is FreehandCurve || shape is ArcCurve || shape is PathCurve;

        /// <summary>
        /// 在已存在的曲线 Body 上创建路径文本。
        /// 弹出文本输入对话框，创建 PathText + Body，附着并隐藏原始曲线。
        /// </summary>
        private void CreatePathTextOnCurve(Body curveBody, Pnt clickPoint)
        {
            // 1. 弹出文本输入对话框（复用 SimpleInputDialog）
            var dialog = new SimpleInputDialog(Strings.Cmd_M_PathText_Header, Tr.T("Hud_EnterTextContent"), "1");
            dialog.Owner = System.Windows.Application.Current.MainWindow;
            // Cancelling, or entering only whitespace, restores the preview so the tool stays
            // active for another click.
            if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.InputText))
            {
                EnsurePreviewObject();
                return;
            }

            string textContent = dialog.InputText;

            // 2. 获取曲线 BRep
            var curveBRep = curveBody.Shape.GetBRep();
            if (curveBRep == null || curveBRep.IsNull())
            {
                Messages.Error(Tr.T("Hud_CannotGetCurveGeometry"));
                EnsurePreviewObject();
                return;
            }

            // 3. 将曲线 BRep 转换为 CurvePath 列表
            var curvePaths = Boolean2DTool.ConvertShapeToCurvePaths(curveBRep, 0.001);
            if (curvePaths == null || curvePaths.Count == 0)
            {
                Messages.Error(Tr.T("Hud_CannotCreateTextOnCurve"));
                EnsurePreviewObject();
                return;
            }
            var serialized = Boolean2DTool.SerializePaths(curvePaths);

            // 4. 创建 PathCurve
            var pathCurve = new PathCurve
            {
                BakedCurvePaths = serialized
            };
            pathCurve.Make(TELVIBEX.Core.Shapes.Shape.MakeFlags.None);

            // 5. 计算点击偏移量
            double curveOffset = 0;
            try
            {
                // The inverse body transformation brings the world click point into the curve's
                // local coordinates; if that fails, the offset stays 0 and the text starts at the
                // curve start.
                var bodyTsf = curveBody.GetTransformation();
                var invTsf = bodyTsf.Inverted();
                var localCp = clickPoint.Transformed(invTsf);
                curveOffset = _ComputeClickOffsetOnCurve(curveBRep, localCp);
            }
            catch { }

            // 6. 创建 PathText
            var pathText = new PathText
            {
                TextContent = textContent,
                Path = pathCurve,
                FontPath = _LastTTFPath,
                CnFontPath = _LastCnShxPath,
                EnFontPath = _LastEnShxPath,
                DotMatrixFontPath = _LastDotMatrixPath,
                Height = _LastPathTextHeight,
                SingleHeight = _LastSingleHeight,
                Width = _LastWidth,
                Offset = curveOffset,
                FontType = _LastFontType,
                AttachAndHidePath = true
            };
            pathText.Make(TELVIBEX.Core.Shapes.Shape.MakeFlags.None);

            // 7. 创建 Body
            var textBody = Body.Create(pathText);
            // Copying the curve body's position and rotation places the local-space PathCurve
            // exactly over the original curve.
            textBody.Position = curveBody.Position;
            textBody.Rotation = curveBody.Rotation;

            // 8. 添加到文档
            InteractiveContext.Current.Document.Add(textBody);
            // Same commit, stop and select order as plain placement, so the new path text is
            // selected after the tool ends.
            CommitChanges();
            Stop();

            // 9. 选中状态
            this.WorkspaceController.Selection.SelectEntity(textBody, SelectionManager.SelectionMode.Exclusive);
            WorkspaceController.Invalidate();
        }
    }
}
