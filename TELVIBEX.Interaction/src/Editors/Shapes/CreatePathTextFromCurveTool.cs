/*
 * Creates a TrueType path text laid along one curve that was already selected, and does it in a
 * single pass inside OnStart with no mouse input. The steps run in a fixed order: clear the
 * selection, make sure a TrueType font file exists (falling back or prompting), ask for the text,
 * build the PathText with the curve as its path operand, then add its body to the document and
 * commit. The static fields are shared by every instance and feed font paths and sizes into each
 * new PathText. The static constructor probes the resource folders for SHX fonts once. A ghosting
 * preview visual may exist between building and committing, and it is removed in FinishCreation
 * or, failing that, in Cleanup.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Editors.Shapes;

/// <summary>
/// 基于已选中的单条曲线（Path.Edge 语义）创建一个“沿该曲线排布”的 TTF PathText。
/// 这是独立于“工程文字/排版预览 Model”的入口：直接使用已选中曲线作为 PathOperand。
/// </summary>
public sealed class CreatePathTextFromCurveTool : Tool
{
    // ── TTF 与虚拟参数缓存（持续记忆系统） ────────────────────────────────────────
    private static string _LastTTFPath = @"C:\Windows\Fonts\msyh.ttc";
    /// <summary>
    /// These stay null unless the static constructor finds the matching SHX file, and they are
    /// passed on as CnFontPath and EnFontPath.
    /// </summary>
    private static string? _LastEnShxPath;
    private static string? _LastCnShxPath;

    // 单位：mm
    private static double _LastHeight = 5.0;
    /// <summary>
    /// These values are copied into each new PathText as Height, SingleHeight and Width.
    /// </summary>
    private static double _LastSingleHeight = 5.0;
    private static double _LastWidth = 1.0;

    private readonly Shape2D _TargetCurve;
    private readonly Body _TargetCurveBody;

    private string? _InputText;
    private PathText? _PreviewShape;
    private VisualObject? _PreviewVisual;
    private bool _IsTemporaryVisual;

    /// <summary>
    /// Runs once, before first use of the type. It prefers a resources folder two levels above the
    /// base directory and otherwise uses a Resources subfolder. Any exception is swallowed, so the
    /// tool still loads with null SHX paths.
    /// </summary>
    static CreatePathTextFromCurveTool()
    {
        try
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var relative = Path.Combine("..", "..", "Source", "TELVIBEX.Resources");
            // GetFullPath resolves the ".." segments, so a base directory of X\bin\Debug\ yields
            // X\Source\TELVIBEX.Resources.
            var fallback = Path.GetFullPath(Path.Combine(baseDir, relative));
            if (!Directory.Exists(fallback))
                fallback = Path.Combine(baseDir, "Resources");

            if (Directory.Exists(fallback))
            {
                var enShx = Path.Combine(fallback, "EnFonts", "ISO3098B.SHX");
                var cnShx = Path.Combine(fallback, "CnFonts", "CADSLDXJ.SHX");
                // Each SHX file is checked on its own, so finding only one of them sets only that
                // field.
                if (File.Exists(enShx)) _LastEnShxPath = enShx;
                if (File.Exists(cnShx)) _LastCnShxPath = cnShx;
            }
        }
        catch { }
    }

    /// <summary>
    /// No null check happens here; OnStart rejects a null curve or body.
    /// </summary>
    public CreatePathTextFromCurveTool(Shape2D targetCurve, Body targetCurveBody)
    {
        _TargetCurve = targetCurve;
        _TargetCurveBody = targetCurveBody;
    }


    protected override bool OnStart()
    {
        base.OnStart();

        // 立刻清空选中态
        WorkspaceController.Selection.SelectEntity(null, SelectionManager.SelectionMode.Exclusive);

        // Returning false refuses to start the tool.
        if (_TargetCurve == null || _TargetCurveBody == null)
        {
            Messages.Error(Resources.Localization.Tr.T("Hud_NoValidCurveSelected"));
            return false;
        }

        // The font check comes before the text dialog, so cancelling the font browser ends the
        // tool before any text is asked for.
        if (!EnsureTTFFontSelected())
        {
            // 用户取消了 TTF 选择
            return false;
        }

        var d = new TELVIBEX.Interaction.Dialogs.SimpleInputDialog(Resources.Localization.Strings.Cmd_M_PathText_Header, Resources.Localization.Tr.T("Hud_EnterTextContent"), "1") 
        { 
            Owner = System.Windows.Application.Current.MainWindow 
        };
        // Cancelling the dialog or entering only whitespace stops the tool and creates nothing.
        if (d.ShowDialog() != true || string.IsNullOrWhiteSpace(d.InputText))
        {
            Stop();
            return false;
        }
        _InputText = d.InputText;

        // 直接生成并绑定 PreviewShape，跳过中间鼠标点选基点
        EnsurePreviewObject();

        if (_PreviewShape == null)
        {
            Messages.Error(Resources.Localization.Tr.T("Hud_CannotCreateTextOnCurve"));
            Stop();
            return false;
        }

        // Committing here ends the tool inside OnStart.
        FinishCreation();
        return true;
    }

    /// <summary>
    /// Removes the ghost visual when FinishCreation did not already clear it.
    /// </summary>
    protected override void Cleanup()
    {
        if (_PreviewVisual != null)
        {
            WorkspaceController.VisualObjects.Remove(_PreviewVisual.Entity);
            _PreviewVisual.Remove();
            _PreviewVisual = null;
        }
        base.Cleanup();
    }

    /// <summary>
    /// The early return makes repeated calls reuse the first PathText. The path operand references
    /// the selected body and curve shape, and the fonts and sizes come from the static fields.
    /// </summary>
    private void EnsurePreviewObject()
    {
        if (_PreviewShape != null)
            return;

        _PreviewShape = new PathText
        {
            OpenPosition = PathTextOpenPosition.Left,
            ClosedPosition = PathTextClosedPosition.Start,

            TextContent = _InputText!,

            PathOperand = new BodyShapeOperand(_TargetCurveBody, _TargetCurve),
            FontPath = _LastTTFPath,
            CnFontPath = _LastCnShxPath,
            EnFontPath = _LastEnShxPath,

            Height = _LastHeight,
            SingleHeight = _LastSingleHeight,
            Width = _LastWidth,
            FontType = TextFontType.TrueType,
            AttachAndHidePath = false
        };

        // 戴上预览衣壳
        var body = Body.Create(_PreviewShape);
        // The body is placed at the origin with no rotation before Make builds the geometry.
        body.Position = Pnt.Origin;
        body.Rotation = Quaternion.Identity;
        _PreviewShape.Make();

        // 使用 Ghosting 预览
        if (body.Layer.IsVisible)
        {
            // A ghost visual is made only when the body's layer is visible, and it is marked
            // unselectable.
            _PreviewVisual = new VisualShape(WorkspaceController, body, VisualShape.Options.Ghosting);
            _IsTemporaryVisual = true;

            // 强制不可选择
            _PreviewVisual.IsSelectable = false;
        }
    }

    /// <summary>
    /// Does nothing unless the PathText already has a body. The new body is added to the current
    /// document, the ghost is dropped, and the change is committed. After the tool stops, the new
    /// body is left as the only selection.
    /// </summary>
    private void FinishCreation()
    {
        if (_PreviewShape == null || _PreviewShape.Body == null)
            return;

        var body = _PreviewShape.Body;
        InteractiveContext.Current.Document.Add(body, true);

        if (_PreviewVisual != null)
        {
            _PreviewVisual.Remove();
            _PreviewVisual = null;
        }

        CommitChanges();

        Stop();

        WorkspaceController.Selection.SelectEntity(body, SelectionManager.SelectionMode.Exclusive);
        WorkspaceController.Invalidate();
    }

    // ── 字体与参数管理助手 ──────────────────────────────────────────────────────

    private bool EnsureTTFFontSelected()
    {
        // The remembered path is kept if it exists. Otherwise two system font files are tried in
        // order. The method returns false only when neither exists and the user cancels the
        // browser.
        if (!File.Exists(_LastTTFPath))
        {
            if (File.Exists(@"C:\Windows\Fonts\msyh.ttc"))
                _LastTTFPath = @"C:\Windows\Fonts\msyh.ttc";
            else if (File.Exists(@"C:\Windows\Fonts\arial.ttf"))
                _LastTTFPath = @"C:\Windows\Fonts\arial.ttf";
            else
                return BrowseForFont(Resources.Localization.Tr.T("Hud_SelectTtfFontTitle"), "TrueType (*.ttf)|*.ttf;*.ttc", ref _LastTTFPath);
        }
        return true;
    }



    /// <summary>
    /// An all-files entry is appended to the filter. Only on OK is the chosen file written through
    /// the ref into the cached path; with CheckFileExists set, that file existed when it was
    /// picked.
    /// </summary>
    private bool BrowseForFont(string title, string filter, ref string pathCache)
    {
        var dialog = new OpenFileDialog
        {
            Title = title,
            Filter = filter + "|" + Resources.Localization.Tr.T("Hud_AllFilesFilter") + " (*.*)|*.*",
            CheckFileExists = true,
            InitialDirectory = @"C:\Windows\Fonts"
        };
        if (dialog.ShowDialog(Application.Current.MainWindow) == true)
        {
            pathCache = dialog.FileName;
            return true;
        }
        return false;
    }
}
