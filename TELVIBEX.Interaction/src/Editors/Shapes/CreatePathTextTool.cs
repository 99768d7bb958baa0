/*
 * Turns an existing Text entity into a PathText laid along a curve body the user picks. OnStart
 * checks the text's body and starts a body-selection action filtered by CanUsePath, with the
 * text's own body excluded. When a body is picked, the handler re-checks everything and builds the
 * PathText with CreatePathText, which copies content, fonts and styles and folds the source's X/Y
 * scale into sizes and spacings. The new shape then replaces the text body's shape stack in place,
 * the body takes the curve's placement, and the curve body is deleted, all committed together.
 */
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using static TELVIBEX.Core.Shapes.Boolean2DTool;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    /// <summary>
    /// 沿曲线文字简易创建工具。
    /// 可选择一个已存在的工程文字实体，将其文本提取并沿选定曲线创建为 PathText。
    /// </summary>
    public class CreatePathTextTool : Tool
    {
        private readonly Text _SourceText;

        /// <summary>
        /// Returning false keeps editor tools from starting while this tool runs.
        /// </summary>
        public override bool AllowEditorTools => false;

        public CreatePathTextTool(Text sourceText)
        {
            _SourceText = sourceText;
        }

        protected override bool OnStart()
        {
            // The text's body must exist, must hold this Text as its current shape, and must not
            // be on a locked layer.
            var source = _SourceText?.Body;

            if (source == null || source.Shape != _SourceText || source.Layer?.IsLocked == true)
                return false;

            var selectAction = new SelectEntityAction<Body>(this);
            // Every candidate body passes through CanUsePath before it can be picked.
            selectAction.SetFilter(body => CanUsePath(source, body));

            // The exclusion and the Finished handler are attached only after the action has
            // started.
            if (!StartAction(selectAction, true))
                return false;
            selectAction.Exclude(source);
            selectAction.Finished += _ToolAction_Finished;

            SetHintMessage(Resources.Localization.Strings.Hint_SelectShapeForText);
            SetCursor(Cursors.SelectShape);

            return true;
        }

        /// <summary>
        /// The path body must be non-null and distinct from the text body. It must belong to the
        /// same Model as the text, which itself must be in a Model. Its layer must not be locked,
        /// and its shape must be accepted as an editable path.
        /// </summary>
        private static bool CanUsePath(Body text, Body path)
            => path != null &&
               !ReferenceEquals(text, path) &&
               text.OwnerDocument is Model model &&
               path.OwnerDocument == model &&
               path.Layer?.IsLocked != true &&
               WorkspaceCommands.IsPathEditingShape(path.Shape);

        private void _ToolAction_Finished(SelectEntityAction<Body> action, SelectEntityAction<Body>.EventArgs args)
        {
            var curveBody = args.SelectedEntity;
            // An empty pick resets the action so the user can choose again.
            if (curveBody == null)
            {
                action.Reset();
                return;
            }

            var sourceText = _SourceText.Body;
            // The checks from OnStart are repeated because the text or layers may have changed
            // before the pick. Edit permission is checked here as well.
            if (sourceText == null || sourceText.Shape != _SourceText ||
                sourceText.Layer?.IsLocked == true || !CommandHelper.CanEditObject() ||
                !CanUsePath(sourceText, curveBody))
            {
                action.Reset();
                return;
            }

            PathText? pathText;
            Model layoutModel;
            try
            {
                // A throwing build is reported and the action is reset, so the tool keeps waiting
                // for another curve.
                pathText = CreatePathText(curveBody);
            }
            catch (Exception ex)
            {
                Messages.Exception(Resources.Localization.Tr.T("Hud_CannotCreateTextOnCurve"), ex);
                action.Reset();
                return;
            }
            // A null result means the curve gave no editable path or the PathText failed to build.
            if (pathText == null)
            {
                Messages.Warning(Resources.Localization.Tr.T("Edit_ChoosePlanarTextPath"));
                action.Reset();
                return;
            }
            // The cast holds because CanUsePath required the text's document to be a Model.
            layoutModel = (Model)sourceText.OwnerDocument!;
            // The action and the tool are stopped before the document is changed.
            StopAction(action);
            Stop();

            // 就地替换 Shape 并归拢 Stack 历史
            sourceText.CollapseShapeStack(pathText, saveUndo: true);
            // The baked path is read from the curve's shape, so the text body takes the curve
            // body's position and rotation.
            sourceText.Position = curveBody.Position;
            sourceText.Rotation = curveBody.Rotation;

            // The commit comes after the delete, so the shape swap and the deletion land in one
            // commit.
            layoutModel.SafeDelete([curveBody]);
            layoutModel.UndoHandler.Commit();
            layoutModel.MarkAsUnsaved();
            layoutModel.InstanceChanged(sourceText);

            WorkspaceController.Selection.SelectEntity(sourceText, SelectionManager.SelectionMode.Exclusive);
            WorkspaceController.Invalidate();
        }

        /// <summary>
        /// Returns null when the curve gives no path or the built PathText is unusable.
        /// </summary>
        internal PathText? CreatePathText(Body target)
        {
            var pathText = new PathText
            {
                OpenPosition = PathTextOpenPosition.Left,
                ClosedPosition = PathTextClosedPosition.Start
            };

            pathText.TextContent = _SourceText.TextContent;
            _SourceText.CopyFontStylesTo(pathText);
            pathText.HollowText = _SourceText.HollowText;
            pathText.JumpEnabled = _SourceText.JumpEnabled;
            pathText.JumpSize = _SourceText.JumpSize;
            pathText.CnFontPath = _SourceText.CnFontPath;
            pathText.EnFontPath = _SourceText.EnFontPath;

            var oldScaleX = _SourceText.ScaleX;
            var oldScaleY = _SourceText.ScaleY;
            // The width ratio folds non-uniform scale into WidthScale. For example, ScaleX 2,
            // ScaleY 1 and WidthScale 0.8 give 1.6. A ScaleY at or below 1e-6 uses 1.0 so there is
            // no division by zero.
            var normalizeWidthScale = oldScaleY > 1e-6 ? oldScaleX / oldScaleY : 1.0;

            // Vertical sizes take ScaleY, so Height 5 with ScaleY 2 becomes 10. Character and text
            // spacing take ScaleX, and LineSpacing is copied unscaled.
            pathText.Height = _SourceText.Height * oldScaleY;
            pathText.SingleHeight = _SourceText.SingleHeight * oldScaleY;
            pathText.Width = _SourceText.Width;
            pathText.WidthScale = _SourceText.WidthScale * normalizeWidthScale;

            pathText.FontType = _SourceText.FontType;
            pathText.CharSpacing = _SourceText.CharSpacing * oldScaleX;
            pathText.TextSpacing = _SourceText.TextSpacing * oldScaleX;
            pathText.LineSpacing = _SourceText.LineSpacing;
            pathText.LineGapMm = _SourceText.LineGapMm * oldScaleY;

            pathText.IsBold = _SourceText.IsBold;
            pathText.ItalicAngle = _SourceText.ItalicAngle;
            pathText.SkewAngle = _SourceText.SkewAngle;
            pathText.SkewAngleY = _SourceText.SkewAngleY;
            pathText.Engraving = _SourceText.Engraving?.CreateDeepCopy();

            // 自动文本
            pathText.AutoTextEnabled = _SourceText.AutoTextEnabled;
            // A new AutoTextConfig is built from the four source fields; a null source stays null.
            pathText.AutoText = _SourceText.AutoText == null ? null : new AutoTextConfig
            {
                Kind = _SourceText.AutoText.Kind,
                Format = _SourceText.AutoText.Format,
                Prefix = _SourceText.AutoText.Prefix,
                Suffix = _SourceText.AutoText.Suffix
            };

            pathText.IsMirrored = _SourceText.IsMirrored;
            pathText.ReverseDirection = _SourceText.ReverseDirection;
            pathText.IsFlippedY = _SourceText.IsFlippedY;

            // An empty path list returns null before any build is attempted.
            var sourcePaths = WorkspaceCommands.ReadEditablePath(target.Shape);
            if (sourcePaths.Count == 0)
                return null;

            // The path is stored as serialized baked curves rather than a reference to the curve
            // body, which is deleted after this call.
            pathText.Path = new PathCurve { BakedCurvePaths = SerializePaths(sourcePaths) };

            // Because && binds tighter than ||, the last test fails only when both PathEdge and
            // PathCurveAdaptor are null.
            if (!pathText.Make() || pathText.HasErrors ||
                pathText.PathEdge == null && pathText.PathCurveAdaptor == null)
                return null;

            return pathText;
        }
    }
}
