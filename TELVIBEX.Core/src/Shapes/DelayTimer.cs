/*
 * A sketch shape that stands for a wait of DelayMs milliseconds. Its geometry is only a small
 * square outline used as a marker. The shape's name is localized text built from the delay, and
 * changing the delay renames the body too while keeping a trailing numeric suffix. An engraving
 * configuration is serialized with it.
 */
using System;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Resources.Localization;
using TELVIBEX.Occt;
using System.ComponentModel;

namespace TELVIBEX.Core.Shapes;

[SerializeType]
public sealed class DelayTimer : Shape2D, IEngravable
{
    public const double MarkerSize = 2.0;

    private int _DelayMs = 10;

    [SerializeMember][Browsable(true)][LocalizedDisplayName("Attr_WaitTime")][LocalizedDescription("Attr_Desc_WaitTime")] public int DelayMs
    {
        get => _DelayMs;
        set
        {
            // Negatives are clamped to 0 before the comparison, so setting -5 while the delay is 0
            // changes nothing and records no undo.
            var n = value < 0 ? 0 : value;
            if (_DelayMs != n)
            {
                SaveUndo(); _DelayMs = n; Invalidate(); RaisePropertyChanged(); _UpdateBodyName();
            }
        }
    }

    public override ShapeType ShapeType => ShapeType.Sketch;


    public static DelayTimer Create(int delayMs = 10)
    {
        return new DelayTimer
        {
            _DelayMs = delayMs < 0 ? 0 : delayMs,
            Name = _FormatName(delayMs < 0 ? 0 : delayMs),
        };
    }

    [SerializeMember] public EngravingConfig Engraving { get; set; } = new();

    public DelayTimer()
    {
        Name = _FormatName(_DelayMs);
        Engraving ??= new EngravingConfig();
    }

    private static string _FormatName(int delayMs) =>
        Tr.F("DelayTimer_Name", delayMs);

    private void _UpdateBodyName()
    {
        var n = _FormatName(_DelayMs);
        Name = n;
        if (Body == null) return;
        var bn = Body.Name ?? "";
        var i = bn.LastIndexOf('_');
        var sufix = "";
        // A suffix is kept only when the last '_' is not the first character and is followed by an
        // integer. Example: body "Old_3" becomes the new name plus "_3", while "Old_" takes the
        // bare new name.
        if (i > 0 && i < bn.Length - 1 && int.TryParse(bn[(i + 1)..], out _))
            sufix = bn[i..];
        var newName = n + sufix;
        if (bn != newName) Body.Name = newName;
    }

    protected override bool MakeInternal(MakeFlags flags)
    {
        // The marker geometry is rebuilt on every make, before the base processing runs.
        BRep = _BuildPlaceholderSquare(MarkerSize);
        return base.MakeInternal(flags);
    }

    private static TopoDS_Compound _BuildPlaceholderSquare(double size)
    {
        var half = size / 2;
        var builder = new BRep_Builder();
        var c = new TopoDS_Compound(); ((TopoDS_Builder)builder).MakeCompound(c);
        Pnt[] pts =
        [
            new(-half, -half, 0), new(+half, -half, 0),
            new(+half, +half, 0), new(-half, +half, 0),
        ];
        for (var i = 0; i < 4; i++)
        {
            var a = new BRepBuilderAPI_MakeVertex(pts[i]).Vertex();
            // The (i + 1) % 4 wrap links the last corner back to the first, closing the square.
            // With MarkerSize 2 the corners sit at ±1.
            var b = new BRepBuilderAPI_MakeVertex(pts[(i + 1) % 4]).Vertex();
            var edge = new BRepBuilderAPI_MakeEdge(a, b).Edge();
            ((TopoDS_Builder)builder).Add(c, edge);
        }
        return c;
    }
}
