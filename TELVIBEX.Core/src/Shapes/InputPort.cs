/*
 * A 2D sketch shape that stores an I/O input condition as a 16-bit mask, an expected value, and an
 * optional hint message. Every stored property is serialized and records an undo step before it
 * changes. The geometry is a fixed square marker, independent of these values. The static helpers
 * work on bit masks. ComputeEnabledMask filters bits against an optional board map.
 * MigrateToTriggerMask keeps the mask bits whose expected value is 0 and that are also enabled.
 */
using TELVIBEX.Occt;
using System.ComponentModel;
using Serializable = TELVIBEX.Common.Serialization.SerializeMemberAttribute;
using SerializableType = TELVIBEX.Common.Serialization.SerializeTypeAttribute;
using TELVIBEX.Resources.Localization;
using TELVIBEX.Core.Laser;

namespace TELVIBEX.Core.Shapes;

/// <summary>
/// 2D 输入端口形状，绘制为矩形轮廓标记。
/// </summary>
[SerializableType]
public sealed class InputPort : Shape2D, IEngravable
{
    private ushort _Mask;
    public const double MarkerSize = 2.0;
    private ushort _Value;
    private bool _MessageEnabled;
    private string _Message = "Wait IO input";

    [@Serializable]
    public EngravingConfig Engraving { get; set; } = new EngravingConfig();

    [@Serializable]
    [Browsable(true)]
    [LocalizedDisplayName("Attr_IOCtrlMask")]
    [LocalizedDescription("Attr_Desc_16BitMask")]
    public ushort Mask
    {
        get => _Mask;
        set
        {
            // The equality guard skips the undo entry and the notification when nothing changes.
            // SaveUndo is called before the field is overwritten.
            if (_Mask == value) return;
            SaveUndo(nameof(Mask));
            _Mask = value;
            // Mask and ExpectedValue call Invalidate, while MessageEnabled and Message only raise
            // change notifications.
            Invalidate();
            RaisePropertyChanged(nameof(Mask));
        }
    }

    [@Serializable]
    [Browsable(true)]
    [LocalizedDisplayName("Attr_IOExpected")]
    [LocalizedDescription("Attr_Desc_16BitExpected")]
    public ushort ExpectedValue
    {
        get => _Value;
        set
        {
            if (_Value == value) return;
            SaveUndo(nameof(ExpectedValue));
            _Value = value;
            Invalidate();
            RaisePropertyChanged(nameof(ExpectedValue));
        }
    }

    [@Serializable]
    [Browsable(true)]
    [LocalizedDisplayName("Attr_EnableHintMsg")]
    public bool MessageEnabled
    {
        get => _MessageEnabled;
        set
        {
            if (_MessageEnabled == value) return;
            SaveUndo(nameof(MessageEnabled));
            _MessageEnabled = value;
            RaisePropertyChanged(nameof(MessageEnabled));
        }
    }

    [@Serializable]
    [Browsable(true)]
    [LocalizedDisplayName("Attr_HintMessage")]
    public string Message
    {
        get => _Message;
        set
        {
            // Null is stored as an empty string, so Message never returns null, and assigning null
            // to an already empty message is a no-op.
            string newValue = value ?? string.Empty;
            if (_Message == newValue) return;
            SaveUndo(nameof(Message));
            _Message = newValue;
            RaisePropertyChanged(nameof(Message));
        }
    }

    /// <summary>Returns the allowed input bits that the board map permits (8 bits without a map, 16 with one).</summary>
    public static ushort ComputeEnabledMask(BoardIoMap? map, ushort allowedMask)
    {
        ushort result = 0;
        // Without a map only bits 0–7 are examined, so higher bits in allowedMask are dropped.
        // With a map all 16 bits are examined, and each must also pass AllowsInput. Example:
        // allowedMask 0x0301 with no map gives 0x0001.
        for (int bit = 0; bit < (map is null ? 8 : 16); bit++)
        {
            if ((allowedMask & (1 << bit)) != 0 && (map is null || map.AllowsInput(bit)))
            {
                result |= (ushort)(1 << bit);
            }
        }

        return result;
    }

    /// <summary>Keeps the mask bits whose expected value is zero, limited to the enabled inputs.</summary>
    public static ushort MigrateToTriggerMask(ushort mask, ushort expected, ushort enabledMask)
        => (ushort)((mask & ~expected) & enabledMask);

    public InputPort()
    {
        Name = Tr.T("BodyType_InputPort");
        Engraving ??= new EngravingConfig();
    }

    public override ShapeType ShapeType => ShapeType.Sketch;

    public static InputPort Create()
    {
        return new InputPort();
    }

    protected override bool MakeInternal(MakeFlags flags)
    {
        // With MarkerSize 2.0, half is 1.0, so the corners sit at ±1 around the local origin on
        // the z = 0 plane.
        double half = MarkerSize / 2.0;
        var builder = new BRep_Builder();
        var compound = new TopoDS_Compound();
        builder.MakeCompound(compound);
        var corners = new[]
        {
            new Pnt(-half, -half, 0),
            new Pnt(half, -half, 0),
            new Pnt(half, half, 0),
            new Pnt(-half, half, 0),
        };
        // (i + 1) % 4 wraps the last corner back to the first, closing the square. Each edge gets
        // its own vertices, so the compound holds four separate edges rather than one connected
        // wire.
        for (int i = 0; i < 4; i++)
        {
            var mkEdge = new BRepBuilderAPI_MakeEdge(
                new BRepBuilderAPI_MakeVertex(corners[i]).Vertex(),
                new BRepBuilderAPI_MakeVertex(corners[(i + 1) % 4]).Vertex());
            var edge = mkEdge.Edge();
            builder.Add(compound, edge);
        }

        // BRep must be assigned before the base call, so that the base step works with the new
        // marker geometry.
        BRep = compound;
        return base.MakeInternal(flags);
    }
}
