/*
 * Holds the line, barcode, circle-ring and 3D settings of an engraving configuration, plus the
 * copy, draft, undo and notification logic shared by every property. Each setter follows one
 * protocol: it acts only on a real change, calls SaveUndo before writing the field, then calls
 * RaisePropertyChanged. The overridden SaveUndo and RaisePropertyChanged route these calls by
 * owner state: a Model, a topology transfer, an edit draft, a detached preview or a snapshot.
 * CreateDeepCopy and the draft factories rely on CopyFrom, which copies serialized properties
 * through their setters, so the snapshot and draft flags decide what those setters report.
 * AddBackingModel and RequiresCoatWorkspace read the 3D settings to build geometry or to decide on
 * a coat workspace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Occt;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Topology;
using TELVIBEX.Core.Laser;

namespace TELVIBEX.Core.Shapes;

/// <summary>
/// 镂空参数
/// </summary>
public partial class EngravingConfig : Shape
{
    #region Line参数

    /// <summary>
    /// 是否启用线段连接（仅在选中多个线段形状对象时生效）
    /// </summary>
    [SerializeMember]
    public bool EnableLineConnect
    {
        get { return _EnableLineConnect; }
        set
        {
            // The equality guard keeps a repeated assignment of the same value from recording undo
            // or raising a notification. SaveUndo runs before the field is written, which lets the
            // undo handler record the change against the property name.
            if (_EnableLineConnect != value)
            {
                SaveUndo("EnableLineConnect");
                _EnableLineConnect = value;
                RaisePropertyChanged();
            }
        }
    }

    #endregion Line参数

    /// <summary>
    /// Group/Layer 之外自定义的综合组态层级。持久化为一个属性容器，而不是 Shape 表面属性群。
    /// </summary>
    [SerializeMember]
    public List<LaserTrack> CustomShapeTracks
    {
        get { return _CustomShapeTracks; }
        set
        {
            // Assigning the same list instance is a no-op, even if its contents were changed in
            // place.
            if (ReferenceEquals(_CustomShapeTracks, value))
            {
                return;
            }

            SaveUndo("CustomShapeTracks");
            // A null assignment is stored as a new empty list, so the getter returns null only if
            // the backing field started out null.
            _CustomShapeTracks = value ?? new List<LaserTrack>();
            RaisePropertyChanged();
        }
    }

    #region Barcode参数
    /// <summary>
    /// 条码横向镂空
    /// </summary>
    [SerializeMember]
    public bool BarCodeHorizontalEngraving
    {
        get { return _BarCodeHorizontalEngraving; }
        set
        {
            if (_BarCodeHorizontalEngraving != value)
            {
                SaveUndo("BarCodeHorizontalEngraving");
                _BarCodeHorizontalEngraving = value;
                RaisePropertyChanged();
            }
        }
    }

    /// <summary>
    /// 312-314条码线填充方式
    /// </summary>
    [SerializeMember]
    public HatchStyle BarCodeLineFillMode
    {
        get { return _BarCodeLineFillMode; }
        set
        {
            if (_BarCodeLineFillMode != value)
            {
                SaveUndo("BarCodeLineFillMode");
                _BarCodeLineFillMode = value;
                RaisePropertyChanged();
            }
        }
    }

    /// <summary>
    /// 312-314条码求交扫描线间距。
    /// </summary>
    [SerializeMember]
    public double BarCodeLineSpacing
    {
        get { return _BarCodeLineSpacing; }
        set
        {
            if (_BarCodeLineSpacing != value)
            {
                SaveUndo("BarCodeLineSpacing");
                // Spacing is clamped to a floor of 0.001. For example, 0.0005 or -2 is stored as
                // 0.001. The equality check above compares the unclamped value.
                _BarCodeLineSpacing = value > 0.001 ? value : 0.001;
                RaisePropertyChanged();
            }
        }
    }
    #endregion Barcode参数

    #region Circle参数

    /// <summary>
    /// 圆半径
    /// </summary>
    [SerializeMember]
    public double RingRadius
    {
        get { return _RingRadius; }
        set
        {
            if (_RingRadius != value)
            {
                SaveUndo("RingRadius");
                _RingRadius = value;
                RaisePropertyChanged();
            }
        }
    }

    /// <summary>
    /// 顺时针复制圆的总次数(包含当前对象)
    /// </summary>
    [SerializeMember]
    public int RingTotalCount
    {
        get { return _RingTotalCount; }
        set
        {
            if (_RingTotalCount != value)
            {
                SaveUndo("RingTotalCount");
                // The count includes the original object, so anything below 1 is stored as 1. For
                // example, 0 or -3 becomes 1.
                _RingTotalCount = value < 1 ? 1 : value;
                RaisePropertyChanged();
            }
        }
    }

    /// <summary>
    /// 第一个圆的起始角度
    /// </summary>
    [SerializeMember]
    public double RingStartAngle
    {
        get { return _RingStartAngle; }
        set
        {
            if (_RingStartAngle != value)
            {
                SaveUndo("RingStartAngle");
                _RingStartAngle = value;
                RaisePropertyChanged();
            }
        }
    }

    /// <summary>
    /// 每个复制对象的角度偏移
    /// </summary>
    [SerializeMember]
    public double RingObjectAngle
    {
        get { return _RingObjectAngle; }
        set
        {
            if (_RingObjectAngle != value)
            {
                SaveUndo("RingObjectAngle");
                _RingObjectAngle = value;
                RaisePropertyChanged();
            }
        }
    }

    /// <summary>
    /// 圆环镂空均布
    /// </summary>
    [SerializeMember]
    public bool RingEvenDistribution
    {
        get { return _RingEvenDistribution; }
        set
        {
            if (_RingEvenDistribution != value)
            {
                SaveUndo("RingEvenDistribution");
                _RingEvenDistribution = value;
                RaisePropertyChanged();
            }
        }
    }

    /// <summary>
    /// 圆环镂空外形贴合
    /// </summary>
    [SerializeMember]
    public bool RingRotateObjects
    {
        get { return _RingRotateObjects; }
        set
        {
            if (_RingRotateObjects != value)
            {
                SaveUndo("RingRotateObjects");
                _RingRotateObjects = value;
                RaisePropertyChanged();
            }
        }
    }

    /// <summary>
    /// 逆时针旋转
    /// </summary>
    [SerializeMember]
    public bool RingCounterClockwise
    {
        get { return _RingCounterClockwise; }
        set
        {
            if (_RingCounterClockwise != value)
            {
                SaveUndo("RingCounterClockwise");
                _RingCounterClockwise = value;
                RaisePropertyChanged();
            }
        }
    }

    /// <summary>
    /// 圆环镂空保护序列码
    /// </summary>
    [SerializeMember]
    public bool RingProtectSerialText
    {
        get { return _RingProtectSerialText; }
        set
        {
            if (_RingProtectSerialText != value)
            {
                SaveUndo("RingProtectSerialText");
                _RingProtectSerialText = value;
                RaisePropertyChanged();
            }
        }
    }
    #endregion Circle参数

    #region 3D参数

    /// <summary>
    /// 是否启用纯3D模型目标
    /// </summary>
    [SerializeMember]
    public bool Enable3D
    {
        get { return _Enable3D; }
        set
        {
            if (_Enable3D != value)
            {
                SaveUndo("Enable3D");
                _Enable3D = value;
                RaisePropertyChanged();
            }
        }
    }

    /// <summary>
    /// 材料总深度 (加工方向深度)
    /// </summary>
    [SerializeMember]
    public double TotalDepth
    {
        get { return _TotalDepth; }
        set
        {
            if (_TotalDepth != value)
            {
                SaveUndo("TotalDepth");
                _TotalDepth = value;
                RaisePropertyChanged();
            }
        }
    }

    /// <summary>
    /// 每层切片的步长深度
    /// </summary>
    [SerializeMember]
    public double LayerHeight
    {
        get { return _LayerHeight; }
        set
        {
            if (_LayerHeight != value)
            {
                SaveUndo("LayerHeight");
                _LayerHeight = value;
                RaisePropertyChanged();
            }
        }
    }

    /// <summary>
    /// 渐进式锥面角度 (逐层倾斜偏移角度)
    /// </summary>
    [SerializeMember]
    public double ProgressiveAngle
    {
        get { return _ProgressiveAngle; }
        set
        {
            if (_ProgressiveAngle != value)
            {
                SaveUndo("ProgressiveAngle");
                _ProgressiveAngle = value;
                RaisePropertyChanged();
            }
        }
    }

    /// <summary>
    /// 是否为正向并集扩展 (向外侧拔模)
    /// </summary>
    [SerializeMember]
    public bool IsPositive
    {
        get { return _IsPositive; }
        set
        {
            if (_IsPositive != value)
            {
                SaveUndo("IsPositive");
                _IsPositive = value;
                RaisePropertyChanged();
            }
        }
    }

    /// <summary>
    /// 填充策略方式
    /// </summary>
    [SerializeMember]
    public FillStrategy FillType
    {
        get { return _FillType; }
        set
        {
            if (_FillType != value)
            {
                SaveUndo("FillType");
                _FillType = value;
                RaisePropertyChanged();
            }
        }
    }

    /// <summary>
    /// 3D填孔直接网格扫描时的线间距
    /// </summary>
    [SerializeMember]
    public double HatchInterval
    {
        get { return _HatchInterval; }
        set
        {
            if (_HatchInterval != value)
            {
                SaveUndo("HatchInterval");
                _HatchInterval = value;
                RaisePropertyChanged();
            }
        }
    }

    /// <summary>
    /// 绑定的 3D 底座模型
    /// </summary>
    [SerializeMember]
    public BackingModel Model3D
    {
        get { return _Model3D; }
        set
        {
            // Models are compared by reference, so an equal but distinct BackingModel still counts
            // as a change.
            if (!ReferenceEquals(_Model3D, value))
            {
                // An object-edit draft that has no owner document records no undo. Otherwise the
                // undo entry receives a clone of the previous model, so later edits to the
                // outgoing instance do not alter the recorded value.
                if (!_isObjectEditDraft || OwnerDocument != null)
                    SaveUndo("Model3D", _Model3D?.Clone());
                _Model3D = value;
                RaisePropertyChanged();
            }
        }
    }

    /// <summary>
    /// 激光发射工作平面高度，保留仅为兼容旧序列化数据。
    /// </summary>
    [SerializeMember]
    public double WorkHeight { get; set; } = 0;

    /// <summary>
    /// 输入端口掩码，保留仅为兼容旧序列化数据。
    /// </summary>
    [SerializeMember]
    public ushort InputPortMask { get; set; } = 0;

    /// <summary>
    /// 输入端口期望值，保留仅为兼容旧序列化数据。
    /// </summary>
    [SerializeMember]
    public ushort InputPortExpectedValue { get; set; } = 0;

    #endregion 3D参数

    /// <summary>
    /// 创建一个仅包含指定旧镂空槽及其全局级参数的实体。
    /// </summary>
    public EngravingConfig CreateFillSlotConfig(int slotIndex)
    {
        // Only indices 0 to 2 are valid: the primary fill, Slot2 and Slot3.
        if (slotIndex < 0 || slotIndex > 2) throw new ArgumentOutOfRangeException(nameof(slotIndex));

        // Fields are written directly on the copy, so these overrides bypass the setters and
        // record no undo and raise no notification.
        var slot = CreateDeepCopy();
        slot._AutoRotateSuccessfulMarkCount = _AutoRotateSuccessfulMarkCount;
        // The result carries a single fill. Both extra slots are disabled whichever slot is
        // chosen.
        slot._Slot2Enabled = false;
        slot._Slot3Enabled = false;
        slot._FillBeforeOutline = FillBeforeOutline;
        // Slot 0 keeps the primary fill parameters already present in the deep copy and only
        // re-asserts its enabled flag.
        if (slotIndex == 0)
        {
            slot._IsFillEnabled = IsFillEnabled;
            return slot;
        }

        // For example, slotIndex 1 with Slot2Enabled true gives a copy whose primary fill is
        // enabled. The primary style, angle, spacing, offsets, loops, accuracy and pen are then
        // replaced with the Slot2 values.
        slot._IsFillEnabled = slotIndex == 1 ? Slot2Enabled : Slot3Enabled;
        if (slotIndex == 1)
        {
            slot._Style = _Slot2Style;
            slot._StartAngle = _Slot2StartAngle;
            slot._HatchSpacing = _Slot2HatchSpacing;
            slot._OutlineMargin = _Slot2OutlineMargin;
            slot._OptimizedSnakeConnectionToleranceRatio = _Slot2OptimizedSnakeConnectionToleranceRatio;
            slot._HatchColor = _Slot2HatchColor;
            slot._HatchOffset = _Slot2HatchOffset;
            slot._HatchEndOffset = _Slot2HatchEndOffset;
            slot._IncrementAngle = _Slot2IncrementAngle;
            slot._AutoRotateHatchAngle = _Slot2AutoRotateHatchAngle;
            slot._LineShorten = _Slot2LineShorten;
            slot._LoopSpacing = _Slot2LoopSpacing;
            slot._LoopCount = _Slot2LoopCount;
            slot._FillEdgeOnce = _Slot2FillEdgeOnce;
            slot._CrossFill = _Slot2CrossFill;
            slot._DistributeEvenly = _Slot2DistributeEvenly;
            slot._HatchCalculationAccuracy = _Slot2CalculationAccuracy;
            slot._HatchSourceAttribute = _Slot2SourceAttribute;
            slot._HatchPenNumber = _Slot2PenNumber;
        }
        else
        {
            slot._Style = _Slot3Style;
            slot._StartAngle = _Slot3StartAngle;
            slot._HatchSpacing = _Slot3HatchSpacing;
            slot._OutlineMargin = _Slot3OutlineMargin;
            slot._OptimizedSnakeConnectionToleranceRatio = _Slot3OptimizedSnakeConnectionToleranceRatio;
            slot._HatchColor = _Slot3HatchColor;
            slot._HatchOffset = _Slot3HatchOffset;
            slot._HatchEndOffset = _Slot3HatchEndOffset;
            slot._IncrementAngle = _Slot3IncrementAngle;
            slot._AutoRotateHatchAngle = _Slot3AutoRotateHatchAngle;
            slot._LineShorten = _Slot3LineShorten;
            slot._LoopSpacing = _Slot3LoopSpacing;
            slot._LoopCount = _Slot3LoopCount;
            slot._FillEdgeOnce = _Slot3FillEdgeOnce;
            slot._CrossFill = _Slot3CrossFill;
            slot._DistributeEvenly = _Slot3DistributeEvenly;
            slot._HatchCalculationAccuracy = _Slot3CalculationAccuracy;
            slot._HatchSourceAttribute = _Slot3SourceAttribute;
            slot._HatchPenNumber = _Slot3PenNumber;
        }
        return slot;
    }

    /// <summary>
    /// 返回旧镂空插槽所选择的激光器编号。
    /// </summary>
    public int GetFillSlotPenNumber(int slotIndex)
    {
        // Maps 0, 1 and 2 to the primary, Slot2 and Slot3 pen fields, which match the fields
        // CreateFillSlotConfig moves into the primary pen number. Any other index throws.
        return slotIndex switch
        {
            0 => _HatchPenNumber,
            1 => _Slot2PenNumber,
            2 => _Slot3PenNumber,
            _ => throw new ArgumentOutOfRangeException(nameof(slotIndex))
        };
    }

    #region 框架方法重写

    /// <inheritdoc/>
    public EngravingConfig CreateDeepCopy()
    {
        // _creatingSnapshot is set before CopyFrom drives the setters. This makes
        // RaisePropertyChanged return early, so building the copy raises no change notifications
        // and marks no document unsaved.
        var copy = new EngravingConfig { _creatingSnapshot = true };
        try
        {
            copy.CopyFrom(this);
        }
        finally
        {
            // Resetting in finally means the flag is cleared even if CopyFrom throws, so later
            // edits on the copy notify normally.
            copy._creatingSnapshot = false;
        }
        return copy;
    }

    /// <summary>
    /// 创建当前窗口自有的编辑草稿。草稿不属于任何 `Model` 或 `LaserSequence`，
    /// 因而任何绑定或属性更新都只作用于真实对话窗口。
    /// </summary>
    public static EngravingConfig CreateEmptyObjectEditDraft()
    {
        // _isObjectEditDraft is set first, so assigning Model3D here records no undo for this
        // unowned draft. Its notifications go only to RaiseRuntimePropertyChanged.
        var draft = new EngravingConfig { _isObjectEditDraft = true };
        // The draft replaces its own default backing model, if any, with that model's object-edit
        // draft.
        draft.Model3D = draft.Model3D?.CreateObjectEditDraft();
        return draft;
    }
    /// <summary>
    /// Returns a deep copy flagged as a fill edit draft. While it has no owner document,
    /// RaisePropertyChanged returns without notifying anyone for it.
    /// </summary>
    public EngravingConfig CreateFillEditDraft()
    {
        var draft = CreateDeepCopy();
        draft._isFillEditDraft = true;
        return draft;
    }

    /// <inheritdoc/>
    protected override void SaveUndo([CallerMemberName] string propertyName = "", object value = null)
    {
        // During a topology transfer no undo is recorded at all.
        if (TopologyTransferOwner != null)
        {
            return;
        }

        if (OwnerDocument is Model model)
        {
            // Undo is recorded only outside deserialization and only when the Model resolves this
            // Guid to this exact instance. Copies or drafts that share the Guid but are not the
            // registered object add nothing to the Model's undo history.
            if (!IsDeserializing && model.FindInstance(Guid) is EngravingConfig modelRealInstance &&
                ReferenceEquals(modelRealInstance, this))
            {
                model.UndoHandler.AddPropertyChange(this, propertyName, value);
            }
        }
        else
        {
            // Objects not owned by a Model fall back to the base undo behaviour.
            base.SaveUndo(propertyName, value);
        }
    }

    /// <inheritdoc/>
    protected override void RaisePropertyChanged([CallerMemberName] string propertyName = "")
    {
        // An unowned object-edit draft raises only runtime notifications and skips the document
        // and geometry paths below.
        if (_isObjectEditDraft && OwnerDocument == null)
        {
            RaiseRuntimePropertyChanged(propertyName);
            return;
        }

        var body = Body;
        // The same runtime-only path is used when the body has no Model and its root shape is a
        // detached creation preview.
        if (body != null && body.Model == null && CreationPreview.IsDetached(body.RootShape))
        {
            RaiseRuntimePropertyChanged(propertyName);
            return;
        }

        // Snapshots under construction and unowned fill edit drafts raise nothing at all.
        if (_creatingSnapshot || (_isFillEditDraft && OwnerDocument == null))
            return;

				if (TopologyTransferOwner == null)
				{
            // Inside a Model, only the registered instance marks the document unsaved when not
            // deserializing. Geometry change is raised in either case, and the base notification
            // is then skipped by the return.
            if (OwnerDocument is Model model)
            {
                if (!IsDeserializing && model.FindInstance(Guid) is EngravingConfig modelRealInstance &&
                    ReferenceEquals(modelRealInstance, this))
                {
                    model.MarkAsUnsaved();
                }

						RaiseGeometryPropertyChanged(propertyName);
						return;
				}
		}

		// This is reached during a topology transfer or when the owner document is not a Model.
		base.RaisePropertyChanged(propertyName);
    }

    #endregion 框架方法重写

    #region 镂空操作相关方法

    /// <summary>
    /// 从另一个镂空配置中复制所有参数
    /// </summary>
    /// <param name="source">源镂空配置</param>
    public void CopyFrom(EngravingConfig source)
    {
        // A null source leaves this object unchanged.
        if (source == null) return;
        // 使用反射复制所有可序列化的属性
        var properties = typeof(EngravingConfig).GetProperties();
        foreach (var prop in properties)
        {
            // 跳过标记为 SerializeReferenceId 的属性
            if (prop.GetCustomAttributes(typeof(SerializeMemberAttribute), true).Length > 0 &&
                prop.GetCustomAttributes(typeof(SerializeReferenceIdAttribute), true).Length == 0)
            {
                if (prop.CanRead && prop.CanWrite)
                {
                    // Backing models are cloned rather than assigned, so the two configurations do
                    // not share one model instance. A null source model stays null.
                    if (typeof(BackingModel).IsAssignableFrom(prop.PropertyType))
                    {
                        var backing = prop.GetValue(source) as BackingModel;
                        prop.SetValue(this, backing?.Clone());
                        continue;
                    }
                    // Custom shape tracks get a new list of deep-cloned tracks. All other
                    // properties are assigned as returned by the source getter.
                    if (prop.PropertyType == typeof(List<LaserTrack>))
                    {
                        var source_tracks = prop.GetValue(source) as List<LaserTrack>;
                        prop.SetValue(this, CloneCustomShapeTracks(source_tracks));
                        continue;
                    }
                    prop.SetValue(this, prop.GetValue(source));
                }
            }
        }
    }

    private static List<LaserTrack> CloneCustomShapeTracks(List<LaserTrack>? source)
    {
        // A null or empty source yields a new empty list. Null entries are dropped, so the result
        // can be shorter than the source.
        if (source == null || source.Count == 0) return new List<LaserTrack>();
        var cloned = new List<LaserTrack>(source.Count);
        foreach (var track in source)
        {
            if (track != null) cloned.Add(track.DeepClone());
        }
        return cloned;
    }

    #endregion 镂空操作相关方法

    /// <summary>
    /// 挂载并规范化镂空支撑底模(BackingModel)
    /// </summary>
    public TopoDS_Compound? AddBackingModel(TopoDS_Shape source2DShape)
    {
        // Returns null when 3D is disabled, when no backing model is bound or when the 2D shape is
        // null.
        if (!Enable3D || Model3D == null || source2DShape == null) return null;

        // 1. 获取原始封闭图形的包围盒 (用于居中定位)
        Bnd_Box box = new Bnd_Box();
        BRepBndLib.Add(source2DShape, box);

        // An empty bounding box, such as a shape with no geometry, gives no backing.
        if (box.IsVoid()) return null;

        double xMin = 0, yMin = 0, zMin = 0, xMax = 0, yMax = 0, zMax = 0;
        box.Get(ref xMin, ref yMin, ref zMin, ref xMax, ref yMax, ref zMax);

        // The backing is sized and centred on the 2D extent in XY at z 0. For example, a box from
        // x 10 to 30 and y 0 to 20 gives sx 20, sy 20 and a centre of (20, 10, 0).
        double sx = xMax - xMin;
        double sy = yMax - yMin;
        double cx = (xMin + xMax) / 2.0;
        double cy = (yMin + yMax) / 2.0;
        Pnt center = new Pnt(cx, cy, 0);

        // 2. 由底模生成实体
        TopoDS_Shape spawnedBacking = Model3D.MakeShape(sx, sy, center, new Trsf());
        if (spawnedBacking == null) return null;

        // 3. 将 2D 轮廓与 3D 底模装配为一个复合体
        BRep_Builder builder = new BRep_Builder();
        TopoDS_Compound containerCompound = new TopoDS_Compound();
        // MakeCompound must initialise the empty compound before the builder can add sub-shapes to
        // it.
        builder.MakeCompound(containerCompound);

        // The 2D outline and the generated backing are added as separate sub-shapes; they are
        // grouped, not fused.
        builder.Add(containerCompound, source2DShape);
        builder.Add(containerCompound, spawnedBacking);

        return containerCompound;
    }

    /// <summary>
    /// 通知视图体更新真实状态
    /// </summary>
    public void RaisePresentationChanged()
    {
    }

    internal static bool RequiresCoatWorkspace(IReadOnlyList<PreparedObjectEditPart> parts)
    {
        // The first check uses the prepared 3D parts. An enabled part whose new model is a custom
        // backing model with Coat mapping is enough. OfType also skips null entries.
        if (parts
            .OfType<PreparedThreeD>()
            .Any(d => d.AfterEnabled && d.AfterModel is CustomBackingModel { Mapping: { Mode: SurfaceMappingMode.Coat } }))
        {
            return true;
        }

        // Otherwise every non-null affected shape is expanded through
        // ObjectProcessSelectionValues.Shapes. The method returns true if any resulting engravable
        // has 3D enabled with a Coat-mapped custom backing model, and false for an empty parts
        // list.
        return parts
            .Where(p => p != null)
            .SelectMany(p => p.AffectedShapes)
            .Where(s => s != null)
            .SelectMany(s => ObjectProcessSelectionValues.Shapes(s))
            .Any(s => s is IEngravable { Engraving: { Enable3D: true, Model3D: CustomBackingModel { Mapping: { Mode: SurfaceMappingMode.Coat } } } });
    }
}
