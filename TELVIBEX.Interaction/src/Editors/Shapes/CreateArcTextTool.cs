/*
 * Places a new arc-shaped text shape on the working plane. Starting the tool makes sure a TrueType
 * font file exists and asks for the text in a dialog. It then runs a point action whose previews
 * move a ghost of the shape, while two HUD fields edit the shape's X and Y radii. A click adds the
 * body to the document, commits it and selects it. Font paths and radii are static, so they carry
 * over between runs of the tool.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;
using Microsoft.Win32;
using TELVIBEX.Interaction.Dialogs;

namespace TELVIBEX.Interaction.Editors.Shapes;

public sealed class CreateArcTextTool : Tool
{
    /// <summary>
    /// Starting TrueType font path; EnsureTTFFontSelected replaces it when this file is not there.
    /// </summary>
    private static string _LastTTFPath = @"C:\Windows\Fonts\msyh.ttc";
    private static string? _LastEnShxPath;
    private static string? _LastCnShxPath;
    private static double _LastRadiusX = 10.0;
    private static double _LastRadiusY = 6.0;
    private static double _LastHeight = 2.0;
    private static double _LastWidth = 1.0;

    /// <summary>
    /// Looks for the two SHX fonts first in a resources folder two levels above the base directory,
    /// then in a Resources folder beside it. Any font not found stays null, and an exception keeps
    /// whatever was set before it.
    /// </summary>
    static CreateArcTextTool()
    {
        try
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var resPath = @"..\..\Source\TELVIBEX.Resources";
            var fullResPath = Path.GetFullPath(Path.Combine(baseDir, resPath));
            if (!Directory.Exists(fullResPath))
            {
                fullResPath = Path.Combine(baseDir, "Resources");
            }

            if (Directory.Exists(fullResPath))
            {
                var enPath = Path.Combine(fullResPath, @"EnFonts\ISO3098B.SHX");
                var cnPath = Path.Combine(fullResPath, @"CnFonts\CADSLDXJ.SHX");
                if (File.Exists(enPath)) _LastEnShxPath = enPath;
                if (File.Exists(cnPath)) _LastCnShxPath = cnPath;
            }
        }
        catch { /* Ignore font resolution errors */ }
    }
    private string? _InputText;
    private ArcText? _PreviewShape;
    private VisualObject? _PreviewVisual;
    /// <summary>
    /// True only when a ghost visual was created; the previews then call Update on it themselves.
    /// </summary>
    private bool _IsTemporaryVisual;
    private PointAction? _PointAction;
    private Coord2DHudElement? _CoordHud;
    private ValueHudElement? _RadiusXHud;
    private ValueHudElement? _RadiusYHud;

    public override bool AllowEditorTools => true;

    protected override bool OnStart()
    {
        base.OnStart();

        WorkspaceController.Selection.SelectEntity(null, SelectionManager.SelectionMode.Exclusive);

        // 确保选中了 TTF 字体
        if (!EnsureTTFFontSelected())
        {
            // Returning false here ends the tool before any text dialog or action starts; this
            // happens when the font dialog was cancelled.
            return false;
        }

        var dialog = new SimpleInputDialog(Tr.T("Hud_CreateArcText"), Tr.T("Hud_EnterTextContent"), "")
        {
            Owner = Application.Current.MainWindow
        };
        // A cancelled dialog or blank text ends the tool; the text is read once, when the preview
        // shape is built.
        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.InputText))
        {
            return false;
        }
        _InputText = dialog.InputText;

        _PointAction = new PointAction();
        // If the point action cannot start, the tool ends before any event is hooked.
        if (!StartAction(_PointAction, true))
        {
            return false;
        }
        _PointAction.Preview += OnMovePreview;
        _PointAction.Finished += OnPlacementFinished;

        _CoordHud = new Coord2DHudElement();
        Add(_CoordHud);

        _RadiusXHud = new ValueHudElement
        {
            Label = Tr.T("Hud_RadiusX") + ":",
            Value = _LastRadiusX,
            Units = ValueUnits.Distance
        };
        _RadiusXHud.ValueEntered += (h, v) =>
        {
            // Values of 1.0 or less are ignored; for example, entering 0.5 keeps the previous
            // radius and preview.
            if (v > 1.0)
            {
                _LastRadiusX = v;
                UpdatePreview();
            }
        };
        Add(_RadiusXHud);

        _RadiusYHud = new ValueHudElement
        {
            Label = Tr.T("Hud_RadiusY") + ":",
            Value = _LastRadiusY,
            Units = ValueUnits.Distance
        };
        _RadiusYHud.ValueEntered += (h, v) =>
        {
            // Same lower bound as the X radius; an accepted value is also kept for later runs.
            if (v > 1.0)
            {
                _LastRadiusY = v;
                UpdatePreview();
            }
        };
        Add(_RadiusYHud);

        SetHintMessage(Resources.Localization.Strings.Hint_ClickPlaceArcText);

        // The preview shape exists from the start, so radii typed before the first mouse move
        // already apply to it.
        EnsurePreviewObject();
        return true;
    }

    protected override void Cleanup()
    {
        if (_PreviewVisual is not null)
        {
            // Removes the ghost's entity from the workspace visuals as well as the ghost itself;
            // after placement the field is already null, so the committed body is left alone.
            WorkspaceController.VisualObjects.Remove(_PreviewVisual.Entity);
            _PreviewVisual.Remove();
            _PreviewVisual = null;
        }
        base.Cleanup();
    }

    private void OnMovePreview(PointAction sender, PointAction.EventArgs args)
    {
        _CoordHud?.SetValues(args.PointOnPlane.X, args.PointOnPlane.Y);
        
        EnsurePreviewObject();
        if (_PreviewShape is not null && _PreviewShape.Body is not null)
        {
            var xy = args.PointOnPlane;
            // Shift snaps the plane coordinates to the grid; for example, 12.7 with a grid step of
            // 5 becomes 15.
            if (args.MouseEventData.ModifierKeys.Has(ModifierKeys.Shift))
            {
                xy.X = Maths.RoundToNearest(xy.X, WorkspaceController.Workspace.GridStep);
                xy.Y = Maths.RoundToNearest(xy.Y, WorkspaceController.Workspace.GridStep);
            }
            // ElSLib.Value maps the plane coordinates to a 3D point on the working plane, and the
            // body takes that point and the plane's rotation so the text lies in the plane.
            var pivotPos = ElSLib.Value(xy.X, xy.Y, WorkspaceController.Workspace.WorkingPlane);
            _PreviewShape.Body.Position = pivotPos;
            args.MarkerPosition = pivotPos;
            _PreviewShape.Body.Rotation = WorkspaceController.Workspace.WorkingPlane.Rotation();
            if (_IsTemporaryVisual)
            {
                _PreviewVisual?.Update();
            }
        }
        
        WorkspaceController.Invalidate();
    }

    private void OnPlacementFinished(PointAction sender, PointAction.EventArgs args)
    {
        if (_PreviewShape is null) return;

        // The previewed body itself is added, so its last radii, position and rotation become
        // those of the placed shape.
        InteractiveContext.Current.Document.Add(_PreviewShape.Body!, true);
        
        // 移除预览对象
        if (_PreviewVisual is not null)
        {
           // Removed and cleared before Stop, so Cleanup finds no preview and does not touch the
           // workspace visuals of the body just added.
           _PreviewVisual.Remove();
           _PreviewVisual = null;
        }

        CommitChanges();
        Stop();
        // Selected after Stop, so the new body is the selection once the tool has ended.
        WorkspaceController.Selection.SelectEntity(_PreviewShape.Body, SelectionManager.SelectionMode.Exclusive);
        WorkspaceController.Invalidate();
    }

    private void UpdatePreview()
    {
        if (_PreviewShape is not null)
        {
            _PreviewShape.RadiusX = _LastRadiusX;
            _PreviewShape.RadiusY = _LastRadiusY;
            // Radii are set on the existing shape instead of building a new one, so the position
            // and rotation from the last preview are kept.
            _PreviewShape.Invalidate();
            if (_IsTemporaryVisual)
            {
                _PreviewVisual?.Update();
            }
            WorkspaceController.Invalidate();
        }
    }

    private void EnsurePreviewObject()
    {
        // Built once per run from the entered text and the static settings.
        if (_PreviewShape is not null) return;

        _PreviewShape = new ArcText
        {
            UseReferenceLayout = true,
            Justification = TextJustification.Center,
            TextContent = _InputText!,
            RadiusX = _LastRadiusX,
            RadiusY = _LastRadiusY,
            FontPath = _LastTTFPath,
            CnFontPath = _LastCnShxPath,
            EnFontPath = _LastEnShxPath,
            Height = _LastHeight,
            SingleHeight = 10.0,
            Width = _LastWidth,
            FontType = TextFontType.Truetype
        };

        var body = Body.Create(_PreviewShape);
        // A ghost is made only when the body's layer is visible; otherwise no visual exists and
        // _IsTemporaryVisual stays false.
        if (body.Layer.IsVisible)
        {
            _PreviewVisual = new VisualShape(WorkspaceController, body, VisualShape.Options.Ghosting);
            _IsTemporaryVisual = true;
            _PreviewVisual.IsSelectable = false;
        }
    }

    private bool EnsureTTFFontSelected()
    {
        // 如果字体文件已存在，直接使用
        if (File.Exists(_LastTTFPath))
        {
            return true;
        }

        // 使用默认字体或让用户选择
        // 先尝试默认字体
        if (File.Exists(@"C:\Windows\Fonts\msyh.ttc"))
        {
            _LastTTFPath = @"C:\Windows\Fonts\msyh.ttc";
            return true;
        }
        else if (File.Exists(@"C:\Windows\Fonts\arial.ttf"))
        {
            _LastTTFPath = @"C:\Windows\Fonts\arial.ttf";
            return true;
        }
        else
        {
            // 让用户选择
            return BrowseForFont(Tr.T("Hud_SelectTtfFontTitle"), "TrueType (*.ttf)|*.ttf;*.ttc", ref _LastTTFPath);
        }
    }

    private bool BrowseForFont(string title, string filter, ref string pathCache)
    {
        // An all-files entry is appended to the given filter, and pathCache is written only when
        // the user confirms a file, which must exist.
        var dialog = new OpenFileDialog
        {
            Title = title,
            Filter = filter + "|" + Tr.T("Hud_AllFilesFilter") + " (*.*)|*.*",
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
