/*
 * Provides interactive editing of the anchors, end points and control points of a 2D shape's curve
 * paths. On start it obtains the paths and extracts node records through Boolean2DNodeEditor. From
 * those it builds markers, id maps and anchor/control-point maps that drive colors, visibility and
 * handle lines. Mouse and keyboard handlers change the paths, then resync the node records and
 * show the result through _RebuildGeometry before committing with _SaveChanges. Most structural
 * edits run in the same order: invalidate path caches, clear the selection, _RefreshNodeData,
 * update markers and lines, rebuild, save. Every model change first passes
 * _CanApplyKeyboardNodeEdit, which binds the tool to the document and body captured at start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows.Input;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;
using static TELVIBEX.Core.Shapes.Boolean2DTool;
using static TELVIBEX.Core.Shapes.Boolean2DNodeEditor;

namespace TELVIBEX.Interaction.Editors.Shapes
{
	/// <summary>
	/// 节点编辑工具
	/// 允许编辑 Shape2D 的曲线节点（锚点和控制点）
	/// </summary>
	public sealed class CurveNodeEditTool : Tool
	{
		#region Constants

		/// <summary>
		/// Pixel tolerances are multiplied by the active view's PixelSize to get world units and
		/// then widened into local units by _LocalTolerance, so a pick radius stays the same on
		/// screen at any zoom or shape scale. PositionEpsilon is a plain distance threshold used
		/// for both local and world point comparisons.
		/// </summary>
		private static class Constants
		{
			/// <summary>
			/// 节点吸附容差（像素）
			/// </summary>
			public const double SnapTolerancePixel = 8.0;

			/// <summary>
			/// 添加节点容差（像素）- 点到路径的距离
			/// </summary>
			public const double AddNodeTolerancePixel = 5.0;

			/// <summary>
			/// 框选与单击选择的像素分界。
			/// </summary>
			public const double BoxSelectDragThresholdPixel = 3.0;

			/// <summary>
			/// 坐标比较容差（世界单位）
			/// </summary>
			public const double PositionEpsilon = 1e-6;

			/// <summary>
			/// 锚点（位置节点）颜色 - 普通非光滑
			/// </summary>
			public static readonly Color AnchorColor    = Colors.ActionBlue;

			/// <summary>
			/// 控制点颜色 - 普通非光滑
			/// </summary>
			public static readonly Color ControlPointColor = Colors.ActionBlue;

			/// <summary>
			/// 圆弧中心颜色
			/// </summary>
			public static readonly Color ArcCenterColor = Colors.ActionRed;

			/// <summary>
			/// 光滑节点颜色
			/// </summary>
			public static readonly Color SmoothAnchorColor   = Colors.ActionGreen;

			/// <summary>
			/// 高亮颜色
			/// </summary>
			public static readonly Color HighlightColor = Colors.Highlight;

			/// <summary>
			/// 选中颜色
			/// </summary>
			public static readonly Color SelectionColor = Colors.Selection;

			/// <summary>
			/// 控制手柄连线颜色
			/// </summary>
			public static readonly Color HandleLineColor = Colors.ActionBlue;
		}

		/// <summary>
		/// 可安全编辑的最大顶点数量
		/// </summary>
		internal const int MaximumEditableVertexCount = 10000;

		/// <summary>
		/// 主动生成节点的框选区域的最小有效尺寸（局部单位）
		/// </summary>
		internal const double MinimumBoxSelectionExtent = 0.001;

		#endregion

		#region Fields

		/// <summary>
		/// 可编辑节点的目标图形。
		/// </summary>
		private INodeEditable _TargetShape;

		/// <summary>
		/// 目标 Shape 的基类引用（物体属性与刷新调用）。
		/// </summary>
		private Shape _TargetShapeBase;

		/// <summary>
		/// 目标为矢量并集对象时，只允许折线类编辑。
		/// </summary>
		private readonly bool _PolylineOnly;

		/// <summary>
		/// CurvePath 列表（用于 2D 编辑）
		/// </summary>
		private List<CurvePath> _CurvePaths;
		/// <summary>
		/// JSON signature of the paths as last committed. _SaveChanges compares against it and
		/// skips the model update and undo commit when nothing differs, for example after a drag
		/// that ends where it began.
		/// </summary>
		private string _SavedPathSignature;

		/// <summary>
		/// 节点数据映射（UniqueId -> CurveNodeInfo）
		/// </summary>
		private readonly Dictionary<int, CurveNodeInfo> _NodeInfoMap = new Dictionary<int, CurveNodeInfo>();

		/// <summary>
		/// 提取出的所有可编辑节点列表
		/// </summary>
		private List<CurveNodeInfo> _NodeInfos;

		/// <summary>
		/// 目标的变换及其逆变换缓存
		/// </summary>
		private Trsf _CachedTransformation = Trsf.Identity;
		/// <summary>
		/// Inverse of _CachedTransformation, used by _TryWorldToLocal. Both are filled together in
		/// _LocalToWorld, so they always describe the same body placement.
		/// </summary>
		private Trsf _CachedInvertedTransformation = Trsf.Identity;
		/// <summary>
		/// Cleared when the shape changes, when the body's Position or Rotation changes, or when
		/// node data is refreshed. The next coordinate conversion then rereads the placement from
		/// the target.
		/// </summary>
		private bool _HasCachedTransformation;

		/// <summary>
		/// 节点标记缓存（性能优化）
		/// </summary>
		private readonly Dictionary<int, Marker> _NodeMarkers = new Dictionary<int, Marker>();

		/// <summary>
		/// AIS对象到节点ID的映射（用于快速匹配拖拽选择）
		/// </summary>
		private readonly Dictionary<AIS_InteractiveObject, int> _AisToNodeIdMap = new Dictionary<AIS_InteractiveObject, int>();

		/// <summary>
		/// 节点视觉状态缓存（用于性能优化，避免不必要的更新）
		/// </summary>
		private readonly Dictionary<int, MarkerState> _MarkerStateCache = new Dictionary<int, MarkerState>();

		/// <summary>
		/// 锚点到控制点连线的缓存（性能优化）
		/// </summary>
		private readonly Dictionary<int, List<int>> _AnchorToCpMap = new Dictionary<int, List<int>>();

		/// <summary>
		/// 控制点到锚点连线的缓存（性能优化）
		/// </summary>
		private readonly Dictionary<int, List<int>> _CpToAnchorMap = new Dictionary<int, List<int>>();

		/// <summary>
		/// 控制连线对象列表（用于性能优化，复用连线对象）
		/// </summary>
		private readonly List<HintLine> _ControlHandleLines = new List<HintLine>();

		/// <summary>
		/// 当前选中的节点ID（-1 表示未选中）
		/// </summary>
		private int _SelectedNodeId = -1;

		/// <summary>
		/// 多选节点ID集合
		/// </summary>
		private readonly HashSet<int> _SelectedNodeIds = new HashSet<int>();

		/// <summary>
		/// 当前悬停的节点ID（用于删除模式高亮）
		/// </summary>
		private int _HoveredNodeId = -1;

		/// <summary>
		/// 记录最后一次更新控制手柄连线时的选中节点ID（-2 表示未初始化，用于优化重复计算）
		/// </summary>
		private int _LastSelectedNodeIdForLines = -2;

		/// <summary>
		/// 拖拽状态
		/// </summary>
		private bool _IsDragging;
		/// <summary>
		/// Position of the pressed node at mouse down. On mouse up it is compared with
		/// _DragCurrentPosition, so a press without movement beyond PositionEpsilon saves nothing.
		/// </summary>
		private Pnt2d _DragStartPosition;
		/// <summary>
		/// Written only by _ApplyDragPreview. Until the first drag move reaches the preview it
		/// keeps the start position.
		/// </summary>
		private Pnt2d _DragCurrentPosition;

		/// <summary>
		/// 拖拽开始位置（用于支持控制手柄拖拽时同步相关点）
		/// </summary>
		private readonly Dictionary<int, Pnt2d> _DragStartNodePositions = new Dictionary<int, Pnt2d>();

		/// <summary>
		/// 连接模式下的起始节点ID
		/// </summary>
		private int _ConnectionStartNodeId = -1;

		/// <summary>
		/// 连接模式下是否正在从起始节点拖出连线
		/// </summary>
		private bool _IsConnectingDrag;

		/// <summary>
		/// 连接模式下的预览连线
		/// </summary>
		private HintLine _ConnectionPreviewLine;

		/// <summary>
		/// 编辑模式
		/// </summary>
		private bool _IsAddNodeMode;
		/// <summary>
		/// The property setters keep these mode flags mutually exclusive: turning one on clears the
		/// others. All flags false is the default mode, where clicks select and drag nodes and a
		/// press on empty space starts a box over existing nodes.
		/// </summary>
		private bool _IsDeleteNodeMode;
		private bool _IsSplitNodeMode;
		private bool _IsMoveNodeMode;
		private bool _IsConnectNodeMode;
		private bool _IsBoxSelectNodeMode;
		private bool _IsExtendNodeMode;

		/// <summary>
		/// 框选状态
		/// </summary>
		private bool _IsDraggingBox;
		/// <summary>
		/// True when the box was started in box-select mode, where releasing adds nodes at the
		/// points where the rectangle crosses the paths. When false, the box selects existing
		/// visible nodes.
		/// </summary>
		private bool _BoxSelectGeneratesNodes;
		/// <summary>
		/// Set when Ctrl or Shift is held at the press. An additive box adds to the current
		/// selection instead of replacing it.
		/// </summary>
		private bool _BoxSelectAdditive;
		/// <summary>
		/// Screen positions of the box corners, used only to tell a click from a drag. The local
		/// positions below define the rectangle itself.
		/// </summary>
		private double _BoxSelectStartScreenX;
		private double _BoxSelectStartScreenY;
		private double _BoxSelectEndScreenX;
		private double _BoxSelectEndScreenY;
		/// <summary>
		/// The box corners are in the target's local coordinates. The rectangle is therefore axis
		/// aligned in local space and can appear sheared or rotated in world space when the shape
		/// is skewed or the body is turned.
		/// </summary>
		private Pnt2d _BoxSelectStartPos;
		private Pnt2d _BoxSelectEndPos;

		/// <summary>
		/// 框选矩形的线段对象列表
		/// </summary>
		private readonly List<HintLine> _BoxSelectLines = new List<HintLine>();

		/// <summary>
		/// 添加节点模式下的预览标记
		/// </summary>
		private Marker _PreviewNodeMarker;

		/// <summary>
		/// 快捷 HUD
		/// </summary>
		private LabelHudElement _HudElement;
		/// <summary>
		/// Created lazily by _UpdateHud during a press or drag, and removed on mouse up and in
		/// Cleanup.
		/// </summary>
		private Coord2DHudElement _CoordHudElement;

		/// <summary>
		/// 会话内节点分割距离（归一化参数步长）
		/// </summary>
		private double _SplitNodeDistance = LastSplitNodeDistance;

		/// <summary>
		/// 操作期间所属的物体（由 OnStart 捕获）。
		/// </summary>
		private Body _SessionBody;

		/// <summary>
		/// 操作期间所属的文档。
		/// </summary>
		private Model _SessionDocument;

		#endregion

		#region Properties

		/// <summary>
		/// Only PathCurve targets are measured here; any other shape returns false and is checked
		/// later in OnStart by summing path vertices. For example, a PathCurve with 10001 editable
		/// vertices is refused, while one with exactly 10000 is accepted.
		/// </summary>
		internal static bool ExceedsSafeEditableVertexCount(INodeEditable targetShape) {
			return targetShape is PathCurve pathCurve
				&& pathCurve.EditableVertexCount > MaximumEditableVertexCount;
		}

		/// <summary>
		/// Rejects NaN and infinite sizes and any side shorter than MinimumBoxSelectionExtent. A
		/// box 0.0005 wide and 5 tall fails, so no trimmed border line of near-zero length is ever
		/// built from it.
		/// </summary>
		internal static bool IsUsableBoxSelectionArea(double width, double height) {
			return double.IsFinite(width)
				&& double.IsFinite(height)
				&& width >= MinimumBoxSelectionExtent
				&& height >= MinimumBoxSelectionExtent;
		}

		/// <summary>
		/// Raised after changes to the selected node set or to the active mode, so views showing
		/// SelectedNodeCount, CanDeleteNode and similar flags can refresh.
		/// </summary>
		public event Action SelectionChanged;

		/// <summary>
		/// 最近一次会话内设置的节点分割距离。首次进入新的
		/// 曲线编辑会话时会恢复该值，而不是重置为固定案例默认值。
		/// </summary>
		public static double LastSplitNodeDistance {
			// Static, so it outlives a tool instance; each new tool reads it in the initializer of
			// _SplitNodeDistance. Until something sets it, its value is 0.
			get;
			private set;
		}

		/// <summary>
		/// 操作期间记忆的节点分割距离（归一化参数步长）
		/// </summary>
		public double SplitNodeDistance {
			get { return _SplitNodeDistance; }
			set {
				// Non-finite or negative values are ignored. A change of 1e-6 or less is ignored
				// as well: setting 0.25 while the value is 0.2500005 keeps the old value and
				// leaves LastSplitNodeDistance untouched.
				if (!double.IsFinite(value) || value < 0.0) {
					return;
				}
				if (Math.Abs(_SplitNodeDistance - value) > 1e-6) {
					_SplitNodeDistance = value;
					LastSplitNodeDistance = value;
				}
			}
		}

		/// <summary>
		/// 获取当前选中的节点ID（只读属性，用于快捷键操作）
		/// </summary>
		public int SelectedNodeId {
			get { return _SelectedNodeId; }
		}

		/// <summary>
		/// 获取当前选中的节点数量（只读属性）
		/// </summary>
		public int SelectedNodeCount {
			get { return _SelectedNodeIds.Count; }
		}

		/// <summary>
		/// 检查是否有多个节点被选中
		/// </summary>
		public bool HasMultiSelection {
			get { return _SelectedNodeIds.Count > 1; }
		}

		/// <summary>
		/// 节点编辑在拖拽与框选期间由本工具独占节点高亮。
		/// </summary>
		public override bool SuppressHoverHighlight {
			// Adds node drags and box drags to the base suppression, so hover highlighting from
			// detection does not recolor markers that _UpdateNodeMarkers is driving during those
			// gestures.
			get {
				return _IsDragging
					|| _IsDraggingBox
					|| base.SuppressHoverHighlight;
			}
		}

		/// <summary>
		/// 自由拖拽使用鼠标下的世界坐标直接设置编辑节点；不能被 AIS 高亮检测
		/// 的异步选择更新改回旧悬停对象。
		/// </summary>
		public override bool SuppressMouseMoveSelectionUpdate {
			// True only for node drags and box drags. The connect preview and plain hovering still
			// let the base class update detection.
			get { return _IsDragging || _IsDraggingBox; }
		}

		/// <summary>
		/// 添加节点模式
		/// </summary>
		public bool IsAddNodeMode {
			get {
				return _IsAddNodeMode;
			}
			// Writing the current value does nothing. Turning the mode on clears every other mode,
			// any pending connection and the selection, and shows a cross cursor. Turning it off
			// removes the preview marker and restores the working-plane cursor only if no other
			// mode is still on. Either way SelectionChanged fires and the viewport is invalidated.
			set {
				if (_IsAddNodeMode != value) {
					_IsAddNodeMode = value;
					if (!_IsAddNodeMode) {
						_RemovePreviewNodeMarker();
						// 恢复默认模式时显示工作面光标
						if (!_IsDeleteNodeMode && !_IsSplitNodeMode && !_IsMoveNodeMode && !_IsConnectNodeMode && !_IsBoxSelectNodeMode) {
							SetCursor(Cursors.WorkingPlane);
						}
					}
					else {
						_IsDeleteNodeMode    = false;
						_IsSplitNodeMode     = false;
						_IsMoveNodeMode      = false;
						_IsConnectNodeMode   = false;
						_ResetConnectionState();
						_IsBoxSelectNodeMode = false;
						_IsExtendNodeMode    = false;
						_ClearNodeSelection(notify: false);
						_UpdateNodeVisualState();
						SetCursor(System.Windows.Input.Cursors.Cross);
					}
					SelectionChanged?.Invoke();
					WorkspaceController.Invalidate();
				}
			}
		}

		/// <summary>
		/// 删除节点模式
		/// </summary>
		public bool IsDeleteNodeMode {
			get {
				return _IsDeleteNodeMode;
			}
			// Entering delete mode at once deletes the current selection if it holds an anchor or
			// end point, through DeleteSelectedNode, which still checks that editing is allowed.
			// Otherwise the selection is dropped. After that, each click on an anchor or end point
			// deletes it in OnMouseDown.
			set {
				if (_IsDeleteNodeMode != value) {
					_IsDeleteNodeMode = value;
					if (!_IsDeleteNodeMode) {
						// 恢复默认模式时显示工作面光标
						if (!_IsAddNodeMode && !_IsSplitNodeMode && !_IsMoveNodeMode && !_IsConnectNodeMode && !_IsBoxSelectNodeMode) {
							SetCursor(Cursors.WorkingPlane);
						}
					}
					else {
						_IsAddNodeMode       = false;
						_IsSplitNodeMode     = false;
						_IsMoveNodeMode      = false;
						_IsConnectNodeMode   = false;
						_ResetConnectionState();
						_IsBoxSelectNodeMode = false;
						_IsExtendNodeMode    = false;
						_RemovePreviewNodeMarker();
						if (CanDeleteNode) {
							DeleteSelectedNode();
						}
						else {
							_SelectedNodeId = -1;
							_SelectedNodeIds.Clear();
						}
						_UpdateNodeVisualState();
						SetCursor(Cursors.Minus);
					}
					SelectionChanged?.Invoke();
					WorkspaceController.Invalidate();
				}
			}
		}

		/// <summary>
		/// 分割节点模式
		/// </summary>
		public bool IsSplitNodeMode {
			get {
				return _IsSplitNodeMode;
			}
			// Split mode starts with an empty selection. OnMouseDown then makes the clicked anchor
			// or end point the primary node and splits it immediately, using SplitNodeDistance.
			set {
				if (_IsSplitNodeMode != value) {
					_IsSplitNodeMode = value;
					if (!_IsSplitNodeMode) {
						// 恢复默认模式时显示工作面光标
						if (!_IsAddNodeMode && !_IsDeleteNodeMode && !_IsMoveNodeMode && !_IsConnectNodeMode && !_IsBoxSelectNodeMode) {
							SetCursor(Cursors.WorkingPlane);
						}
					}
					else {
						_IsAddNodeMode       = false;
						_IsDeleteNodeMode    = false;
						_IsMoveNodeMode      = false;
						_IsConnectNodeMode   = false;
						_ResetConnectionState();
						_IsBoxSelectNodeMode = false;
						_IsExtendNodeMode    = false;
						_RemovePreviewNodeMarker();
						_ClearNodeSelection(notify: false);
						_UpdateNodeVisualState();
						SetCursor(System.Windows.Input.Cursors.UpArrow);
					}
					SelectionChanged?.Invoke();
					WorkspaceController.Invalidate();
				}
			}
		}

		/// <summary>
		/// 移动节点模式
		/// </summary>
		public bool IsMoveNodeMode {
			get {
				return _IsMoveNodeMode;
			}
			// Unlike most modes, entering move mode keeps the current selection, so nodes already
			// picked can be dragged. While this mode is on, mouse up keeps the four-way cursor.
			set {
				if (_IsMoveNodeMode != value) {
					_IsMoveNodeMode = value;
					if (!_IsMoveNodeMode) {
						// 恢复默认模式时显示工作面光标
						if (!_IsAddNodeMode && !_IsDeleteNodeMode && !_IsSplitNodeMode && !_IsConnectNodeMode && !_IsBoxSelectNodeMode) {
							SetCursor(Cursors.WorkingPlane);
						}
					}
					else {
						_IsAddNodeMode       = false;
						_IsDeleteNodeMode    = false;
						_IsSplitNodeMode     = false;
						_IsConnectNodeMode     = false;
						_ResetConnectionState();
						_IsBoxSelectNodeMode = false;
						_IsExtendNodeMode    = false;
						_RemovePreviewNodeMarker();
						_UpdateNodeVisualState();
						SetCursor(System.Windows.Input.Cursors.SizeAll);
					}
					SelectionChanged?.Invoke();
					WorkspaceController.Invalidate();
				}
			}
		}

		/// <summary>
		/// 延伸节点模式：拖拽起点/终点节点向外延伸，按同方向添加线段。
		/// </summary>
		public bool IsExtendNodeMode {
			get {
				return _IsExtendNodeMode;
			}
			// Entering extend mode keeps the selection and only changes flags, cursor and preview
			// marker, so start or end points chosen earlier remain available to
			// ExtendSelectedNodes.
			set {
				if (_IsExtendNodeMode != value) {
					_IsExtendNodeMode = value;
					if (!_IsExtendNodeMode) {
						// 恢复默认模式时显示工作面光标
						if (!_IsAddNodeMode && !_IsDeleteNodeMode && !_IsSplitNodeMode && !_IsMoveNodeMode && !_IsConnectNodeMode && !_IsBoxSelectNodeMode) {
							SetCursor(Cursors.WorkingPlane);
						}
					}
					else {
						_IsAddNodeMode       = false;
						_IsDeleteNodeMode    = false;
						_IsSplitNodeMode     = false;
						_IsMoveNodeMode      = false;
						_IsConnectNodeMode     = false;
						_ResetConnectionState();
						_IsBoxSelectNodeMode = false;
						_RemovePreviewNodeMarker();
						_UpdateNodeVisualState();
						SetCursor(System.Windows.Input.Cursors.Cross);
					}
					SelectionChanged?.Invoke();
					WorkspaceController.Invalidate();
				}
			}
		}

		/// <summary>
		/// 连接端点节点模式
		/// </summary>
		public bool IsConnectNodeMode {
			get {
				return _IsConnectNodeMode;
			}
			set {
				// Any pending connection is reset on both transitions, before the other flags
				// change, so no half-drawn preview line survives a mode switch. Entering clears
				// the selection, because the first click in this mode picks the start end point.
				if (_IsConnectNodeMode != value) {
					_IsConnectNodeMode = value;
					_ResetConnectionState();
					if (!_IsConnectNodeMode) {
						// 恢复默认模式时显示工作面光标
						if (!_IsAddNodeMode && !_IsDeleteNodeMode && !_IsSplitNodeMode && !_IsMoveNodeMode && !_IsBoxSelectNodeMode) {
							SetCursor(Cursors.WorkingPlane);
						}
					}
					else {
						_IsAddNodeMode       = false;
						_IsDeleteNodeMode    = false;
						_IsSplitNodeMode     = false;
						_IsMoveNodeMode      = false;
						_IsBoxSelectNodeMode = false;
						_IsExtendNodeMode    = false;
						_RemovePreviewNodeMarker();
						_ClearNodeSelection(notify: false);
						_UpdateNodeVisualState();
						SetCursor(System.Windows.Input.Cursors.Cross);
					}
					SelectionChanged?.Invoke();
					WorkspaceController.Invalidate();
				}
			}
		}

		/// <summary>
		/// 框选节点模式
		/// </summary>
		public bool IsBoxSelectNodeMode {
			get {
				return _IsBoxSelectNodeMode;
			}
			set {
				// In box-select mode a press on the working plane starts a rectangle that adds
				// nodes where it crosses the paths on release. A box in the default mode only
				// selects existing nodes.
				if (_IsBoxSelectNodeMode != value) {
					_IsBoxSelectNodeMode = value;
					if (!_IsBoxSelectNodeMode) {
						// 恢复默认模式时显示工作面光标
						if (!_IsAddNodeMode && !_IsDeleteNodeMode && !_IsSplitNodeMode && !_IsMoveNodeMode && !_IsConnectNodeMode) {
							SetCursor(Cursors.WorkingPlane);
						}
					}
					else {
						_IsAddNodeMode     = false;
						_IsDeleteNodeMode  = false;
						_IsSplitNodeMode   = false;
						_IsMoveNodeMode    = false;
						_IsConnectNodeMode = false;
						_IsExtendNodeMode  = false;
						_ResetConnectionState();
						_RemovePreviewNodeMarker();
						_ClearNodeSelection(notify: false);
						_UpdateNodeVisualState();
						SetCursor(System.Windows.Input.Cursors.Cross);
					}
					SelectionChanged?.Invoke();
					WorkspaceController.Invalidate();
				}
			}
		}

		#endregion

		#region Selection State

		/// <summary>
		/// 清空节点选择
		/// </summary>
		private void _ClearNodeSelection(bool notify = true) {
			// Setting _LastSelectedNodeIdForLines to -2 forces the next _UpdateControlHandleLines
			// to rebuild, because -2 can never equal a selection value (-1 or a node id). Callers
			// pass notify false when they raise SelectionChanged themselves after refreshing node
			// data.
			_SelectedNodeId = -1;
			_SelectedNodeIds.Clear();
			_LastSelectedNodeIdForLines = -2;
			if (notify) {
				SelectionChanged?.Invoke();
			}
		}

		/// <summary>
		/// 仅选中指定节点
		/// </summary>
		private void _SelectSingleNode(int nodeId, bool notify = true) {
			// Does nothing after cleanup. A negative id leaves the set empty and is stored as the
			// primary id, which means no selection.
			if (CleanedUp) {
				return;
			}
			_SelectedNodeIds.Clear();
			if (nodeId >= 0) {
				_SelectedNodeIds.Add(nodeId);
			}
			_SelectedNodeId = nodeId;
			if (notify) {
				SelectionChanged?.Invoke();
			}
		}

		/// <summary>
		/// 重置连接模式的状态与预览连线
		/// </summary>
		private void _ResetConnectionState() {
			// Clears both the pending start node and the drag flag, and removes the preview line
			// from the viewport, so the next connect click starts fresh.
			_IsConnectingDrag = false;
			_ConnectionStartNodeId = -1;
			if (_ConnectionPreviewLine != null) {
				Remove(_ConnectionPreviewLine);
				_ConnectionPreviewLine = null;
			}
		}

		/// <summary>
		/// 移除添加节点的预览标记
		/// </summary>
		private void _RemovePreviewNodeMarker() {
			if (_PreviewNodeMarker == null) {
				return;
			}
			Remove(_PreviewNodeMarker);
			_PreviewNodeMarker = null;
		}

		#endregion

		#region Constructor
		/// <summary>
		/// 创建节点编辑工具
		/// </summary>
		/// <param name="targetShape">目标路径曲线</param>
		public CurveNodeEditTool(PathCurve targetShape)
			: this((INodeEditable)targetShape) {
		}

		public CurveNodeEditTool(INodeEditable targetShape) {
			// The target must also derive from Shape, because body access, transformation and
			// change events all go through _TargetShapeBase. An INodeEditable that is not a Shape
			// throws ArgumentException.
			_TargetShape = targetShape ?? throw new ArgumentNullException(nameof(targetShape));
			_TargetShapeBase = targetShape as Shape
				?? throw new ArgumentException("targetShape must be a Shape", nameof(targetShape));
			// Vector union paths are edited in polyline-only mode. The flag is passed to
			// DeleteNode and blocks the Ctrl+B, S and Y shortcuts in OnKeyPressed.
			_PolylineOnly = targetShape is PathCurve polylineObject
				&& polylineObject.IsVectorUnionObject;
		}

		/// <summary>
		/// 内部构造
		/// </summary>
		/// <param name="targetShape">目标 Shape2D</param>
		/// <param name="outline">路径列表</param>
		internal CurveNodeEditTool(Shape2D targetShape, List<CurvePath> outline) {
			// Here _TargetShape stays null. OnStart uses the given outline instead of reading
			// paths, and _RebuildGeometry previews drags by overriding the body's displayed shape.
			// The first _SaveChanges that changes the paths replaces the shape with a new
			// PathCurve and targets it from then on.
			_TargetShapeBase = targetShape ?? throw new ArgumentNullException(nameof(targetShape));
			_CurvePaths = outline ?? throw new ArgumentNullException(nameof(outline));
		}
		#endregion

		#region Initialization
		/// <summary>
		/// 工具启动
		/// </summary>
		protected override bool OnStart() {
			// Body and document are captured once. _CanApplyKeyboardNodeEdit later refuses edits
			// if the body leaves this document or another document becomes current, so edits never
			// reach a different model.
			_SessionBody = _TargetShapeBase.Body;
			_SessionDocument = _SessionBody?.OwnerDocument as Model;
			// The PathCurve vertex check runs before paths are read, so an oversized curve is
			// refused without extracting anything.
			if (ExceedsSafeEditableVertexCount(_TargetShape)) {
				Messages.Warning(
					string.Format(Tr.T("Curve_TooManyEditableVertices"),
						MaximumEditableVertexCount),
					null,
					null);
				return false;
			}
			// An outline passed to the internal constructor is used as is; otherwise the paths
			// come from the target.
			if (_CurvePaths == null) {
				_CurvePaths = _TargetShape.GetCurvePaths();
			}

			// After the null-or-empty check, the total counts each path's segments plus one for an
			// open path, since an open path has a separate final end point: an open path of 3
			// segments counts 4, a closed one 3. The sum is taken in long, so it cannot overflow
			// before the comparison.
			if (_CurvePaths == null || _CurvePaths.Count == 0) {
				Messages.Error(Tr.T("Curve_NoEditableCurveData"));
				return false;
			}
			// 总量检查必须在构造编辑节点之前执行；该检查只读取既有
			// 路径数据，不修改目标。
			if (_CurvePaths.Sum(path => (long)path.Segments.Count +
					(path.IsClosed ? 0L : 1L)) >
				MaximumEditableVertexCount) {
				Messages.Warning(
					string.Format(Tr.T("Curve_TooManyEditableVertices"),
						MaximumEditableVertexCount),
					null,
					null);
				return false;
			}
			// Recorded before any edit, so _SaveChanges can tell whether the paths differ from
			// what the model already holds.
			_SavedPathSignature = _PathSignature(_CurvePaths);

			// 初始化节点数据
			_RefreshNodeData();

			// Paths can exist yet yield no nodes. Starting would then leave nothing to edit, so
			// the tool refuses.
			if (_NodeInfos.Count == 0) {
				Messages.Error(Tr.T("Curve_NoEditableControlPoints"));
				return false;
			}

			// 订阅 Shape 变化事件
			Shape.ShapeChanged += _OnTargetShapeChanged;
			// 物体的 Position/Rotation 变化时刷新节点位置。
			if (_SessionBody != null) {
				_SessionBody.PropertyChanged += _OnTargetBodyPropertyChanged;
			}

			// 初始化节点视觉展示
			_UpdateNodeMarkers();
			// Markers were created in _RefreshNodeData; this pass sets their positions, colors and
			// visibility. The handle-line pass runs once because -1 differs from the initial -2,
			// and it draws nothing since no node is selected.
			_UpdateControlHandleLines();

			// 显示提示信息
			SetHintMessage(Strings.Hint_NodeEditMode);

			// 设置光标
			SetCursor(Cursors.WorkingPlane);

			WorkspaceController.Invalidate();
			return true;
		}

		/// <summary>
		/// 工具清理
		/// </summary>
		protected override void Cleanup() {
			// 取消 Shape 变化事件订阅
			Shape.ShapeChanged -= _OnTargetShapeChanged;
			// ShapeChanged is a static event on Shape. Leaving the handler attached would keep
			// this tool alive and reacting to every shape change after it ends, and the body
			// subscription is removed for the same reason.
			if (_SessionBody != null) {
				_SessionBody.PropertyChanged -= _OnTargetBodyPropertyChanged;
			}

			// 清除所有节点标记
			foreach (Marker marker in _NodeMarkers.Values.ToList()) {
				Remove(marker);
			}
			_NodeMarkers.Clear();

			// 清除控制手柄连线
			foreach (HintLine line in _ControlHandleLines) {
				Remove(line);
			}
			_ControlHandleLines.Clear();

			// 清除快捷 Hud
			if (_HudElement != null) {
				Remove(_HudElement);
				_HudElement = null;
			}
			if (_CoordHudElement != null) {
				Remove(_CoordHudElement);
				_CoordHudElement = null;
			}

			_RemovePreviewNodeMarker();

			if (_ConnectionPreviewLine != null) {
				Remove(_ConnectionPreviewLine);
				_ConnectionPreviewLine = null;
			}
			_ClearBoxSelectVisual();
			_IsDraggingBox = false;

			// 清理 TransientCurvePaths 并让目标按正常路径失效一次
			if (_TargetShape != null) {
				// Dropping TransientCurvePaths and invalidating makes the target draw from its
				// committed paths again, so an uncommitted preview never outlives the tool.
				_TargetShape.TransientCurvePaths = null;
				_TargetShape.Invalidate();
			}

			base.Cleanup();
		}
		#endregion

		#region Event Handlers
		/// <summary>
		/// 目标 Shape 变化后刷新节点标记与连线。
		/// 拖拽期间跳过以避免冲掉 <see cref="_ApplyDragPreview"/> 的实时效果。
		/// </summary>
		private void _OnTargetShapeChanged(Shape shape) {
			// ShapeChanged fires for every shape, so other shapes are filtered out by reference.
			// The transform cache is dropped before the drag check, so even during a drag the next
			// conversion uses the new placement.
			if (!ReferenceEquals(shape, _TargetShapeBase)) {
				return;
			}
			_HasCachedTransformation = false;
			if (_IsDragging) {
				return;
			}
			_UpdateNodeMarkers();
			_UpdateControlHandleLines();
			WorkspaceController.Invalidate();
		}

		private void _OnTargetBodyPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
			// Only the placement properties change where nodes appear in the world; other body
			// property changes are ignored.
			if (e.PropertyName is "Position" or "Rotation") {
				_HasCachedTransformation = false;
				_UpdateNodeMarkers();
				_UpdateControlHandleLines();
				WorkspaceController.Invalidate();
			}
		}
		#endregion

		#region Visual Updates
		/// <summary>
		/// 更新内部控制手柄连线（锚点与控制点之间的连线）
		/// </summary>
		private void _UpdateControlHandleLines(bool force = false) {
			// While dragging, the lines are rebuilt on every call, because anchor and control
			// positions change although the selection does not. Otherwise an unchanged primary
			// selection means the lines are current, unless force is set.
			if (CleanedUp) {
				return;
			}

			// 性能优化：如果选中节点没有变化，且不是强制刷新，则直接返回
			if (!force && !_IsDragging && _SelectedNodeId == _LastSelectedNodeIdForLines) {
				return;
			}
			// Recorded before the early returns below, so a selection of -1 or an unknown id is
			// also remembered and not processed again.
			_LastSelectedNodeIdForLines = _SelectedNodeId;

			// 清除旧的连线
			foreach (HintLine line in _ControlHandleLines) {
				Remove(line);
			}
			_ControlHandleLines.Clear();

			if (_SelectedNodeId < 0) {
				return; // 没有选中节点
			}

			// 收集受影响的锚点ID
			List<int> affectedAnchorIds = new List<int>();

			// 使用字典快速查找（O(1)）
			if (!_NodeInfoMap.TryGetValue(_SelectedNodeId, out CurveNodeInfo selectedNode)) {
				return;
			}

			// 如果选中的节点是锚点或 IP
			if (selectedNode.NodeType == CurveNodeType.Anchor ||
				selectedNode.NodeType == CurveNodeType.IP) {
				// A selected anchor or end point draws lines to its own control points. A selected
				// control point or arc center draws the lines of every anchor that owns it,
				// through the reverse map, so a control point shared by two anchors shows both
				// sets.
				affectedAnchorIds.Add(_SelectedNodeId);
			}
			// 如果选中的节点是普通控制点或圆心控制点
			else if (selectedNode.NodeType == CurveNodeType.ControlPoint ||
					 selectedNode.NodeType == CurveNodeType.ArcCenter) {
				// 从反向映射中获取相连的锚点ID列表
				if (_CpToAnchorMap.TryGetValue(_SelectedNodeId, out List<int> anchorIds)) {
					affectedAnchorIds.AddRange(anchorIds);
				}
			}

			// 为找到的每个相关锚点绘制连线
			foreach (int anchorId in affectedAnchorIds) {
				if (anchorId >= 0 && _AnchorToCpMap.TryGetValue(anchorId, out List<int> cpIds) &&
					_NodeInfoMap.TryGetValue(anchorId, out CurveNodeInfo anchorNode)) {
					Pnt anchorWorld = _LocalToWorld(anchorNode.Position);

					foreach (int cpId in cpIds) {
						// Arc centers stay in the maps but get no handle line, in line with their
						// markers, which are always hidden.
						if (_NodeInfoMap.TryGetValue(cpId, out CurveNodeInfo cpNode) &&
							cpNode.NodeType != CurveNodeType.ArcCenter) {
							// 直接从字典中获取控制点信息，避免线性查找
							Pnt cpWorld = _LocalToWorld(cpNode.Position);
							HintLine line = new HintLine(WorkspaceController, HintStyle.ThinSolid) {
								Color = Constants.HandleLineColor
							};
							line.Set(anchorWorld, cpWorld);
							Add(line);
							_ControlHandleLines.Add(line);
						}
					}
				}
			}
		}

		/// <summary>
		/// 获取节点类型的标记信息
		/// </summary>
		private (string markerName, int size) _GetMarkerInfoForNodeType(CurveNodeType nodeType) {
			// 返回 (marker名称, 大小)
			switch (nodeType) {
				// Anchors and end points share the 8-pixel Rect, so two nodes at one position look
				// like a single node. Control points use a larger 16-pixel Ring and arc centers a
				// Plus. Other types fall back to Ball.
				case CurveNodeType.Anchor:           return ("Rect", 8);       // 锚点 - 实心小方点
				case CurveNodeType.IP:               return ("Rect", 8);       // IP 控制点 - 与锚点同为实心小方点（位置节点）
				case CurveNodeType.ControlPoint:    return ("Ring", 16);     // 普通控制点 - 空心圆框
				case CurveNodeType.ArcCenter:       return ("Plus", 16);     // 圆弧中心 - 十字
                default:                             return ("Ball", 8);
            }
		}

		/// <summary>
		/// 获取节点类型的颜色
		/// </summary>
		private Color _GetColorForNodeType(CurveNodeType nodeType) {
			switch (nodeType) {
				// End points take the anchor color so both position-node kinds look alike. Any
				// type not listed gets the generic marker color.
				case CurveNodeType.Anchor:          return Constants.AnchorColor;
				case CurveNodeType.IP:              return Constants.AnchorColor;             // IP 点 - 与锚点颜色一致
				case CurveNodeType.ControlPoint:    return Constants.ControlPointColor;
				case CurveNodeType.ArcCenter:       return Constants.ArcCenterColor;
				default:                            return TELVIBEX.Core.Colors.Marker;
			}
		}

		/// <summary>
		/// 更新节点在3D中的显示（性能优化版本）
		/// </summary>
		private void _UpdateNodeMarkers() {
			if (CleanedUp) {
				return;
			}

			// 性能优化：只更新需要变化的节点
			foreach (CurveNodeInfo node in _NodeInfos) {
				// Nodes without a marker are skipped. Markers exist only for nodes present when
				// _RefreshNodeData last rebuilt them.
				if (_NodeMarkers.TryGetValue(node.UniqueId, out Marker marker)) {
					// 计算当前状态
					Pnt globalPos = _LocalToWorld(node.Position);
					Color color;

					// 鼠标悬停在节点上（且处于删除模式）时的红色预警映射
					bool isDeleteHighlight = _IsDeleteNodeMode && (node.UniqueId == _HoveredNodeId) &&
											(node.NodeType == CurveNodeType.Anchor || node.NodeType == CurveNodeType.IP);

					// 鼠标悬停在可连接端点（且处于连接模式）时的确认映射
					bool isConnectableNode = _IsNodeConnectable(node.UniqueId);
					bool isConnectHover = _IsConnectNodeMode && isConnectableNode;

					// Color priority, highest first: a hovered anchor or end point in delete mode
					// (red); in connect mode every connectable end point, with the start node in
					// selection color during a connect drag, the hovered one highlighted and the
					// rest green; selected nodes; the hovered node; smooth anchors or end points
					// in green; the type's default color. A selected smooth anchor is therefore
					// drawn in highlight color, not green.
					if (isDeleteHighlight) {
						color = Colors.ActionRed;
					} else if (isConnectHover) {
						if (_IsConnectingDrag && node.UniqueId == _ConnectionStartNodeId) {
							color = Constants.SelectionColor;
						} else if (node.UniqueId == _HoveredNodeId) {
							color = Constants.HighlightColor;
						} else {
							color = Constants.SmoothAnchorColor;
						}
					} else if (_SelectedNodeIds.Contains(node.UniqueId)) {
						color = Constants.HighlightColor;
					} else if (node.UniqueId == _HoveredNodeId) {
						color = Constants.SelectionColor;
					} else if (node.IsSmooth && (node.NodeType == CurveNodeType.Anchor || node.NodeType == CurveNodeType.IP)) {
						color = Constants.SmoothAnchorColor;
					} else {
						color = _GetColorForNodeType(node.NodeType);
					}

					// 确定可见性（IP 显示为小方点，点击/吸附/拖拽与锚点合一）
					bool isVisible = true;
					// Arc centers are never drawn. Control points of B-spline segments are always
					// drawn. Other control points appear only when they are selected, when one of
					// their anchors is selected, or when a selected control point shares an anchor
					// with them.
					if (node.NodeType == CurveNodeType.ArcCenter) {
						isVisible = false;
					} else if (node.NodeType == CurveNodeType.ControlPoint) {
						isVisible = _IsBSplineControlPoint(node);

						// 如果控制节点本身或者它所属的任何锚点被选中，则必须显示
						if (_CpToAnchorMap.TryGetValue(node.UniqueId, out List<int> connectedAnchorIds) &&
							connectedAnchorIds.Any(id => _SelectedNodeIds.Contains(id))) {
							isVisible = true;
						} else if (_SelectedNodeIds.Contains(node.UniqueId)) {
							isVisible = true;
						} else {
							// 检查当前被选中的任何节点，是否与该控制点共享同一个锚点
							foreach (int selId in _SelectedNodeIds) {
								if (_NodeInfoMap.TryGetValue(selId, out CurveNodeInfo selInfo) && selInfo.NodeType == CurveNodeType.ControlPoint) {
									// 若它们之间拓扑连通（连接同一个锚点），则显示
									if (_CpToAnchorMap.TryGetValue(selInfo.UniqueId, out List<int> selectedAnchors) &&
										_CpToAnchorMap.TryGetValue(node.UniqueId, out List<int> currentAnchors) &&
										selectedAnchors.Any(anchorId => currentAnchors.Contains(anchorId))) {
										isVisible = true;
										break;
									}
								}
							}
						}
					}

					// 检查是否需要更新
					bool needsUpdate = false;
					// The cache avoids resending marker state on every move. An update happens on
					// first sight, on a visibility change, or, for a visible marker, when its
					// color or world position (within 1e-6) changed. A marker that stays hidden is
					// never touched.
					if (!_MarkerStateCache.TryGetValue(node.UniqueId, out MarkerState cachedState)) {
						needsUpdate = true;
					}
					else {
						// 比较状态是否改变
						if (cachedState.IsVisible != isVisible) {
							needsUpdate = true;
						} else if (isVisible) {
							needsUpdate = !cachedState.Color.Equals(color) || !cachedState.Position.IsEqual(globalPos, 1e-6);
						}
					}

					// 如果状态改变，更新标记
					if (needsUpdate) {
						if (isVisible) {
							// 只在状态真正改变时才调用 Add（性能关键）
							bool wasInvisible = _MarkerStateCache.TryGetValue(node.UniqueId, out MarkerState oldState2) && !oldState2.IsVisible;
							bool wasCreated = !_MarkerStateCache.ContainsKey(node.UniqueId);

							if (wasInvisible || wasCreated) {
								Add(marker);
							}

							marker.Set(globalPos);
							marker.Color = color;
							marker.Update();

							// 建立 AIS 对象到节点 ID 的快速映射
							if (marker.AisObject != null) {
								// This entry lets _DetectHoveredNode and OwnsHandleAis turn a
								// detected AIS object into a node id with one lookup. Hidden
								// markers are removed from the map below, so they cannot be
								// picked.
								_AisToNodeIdMap[marker.AisObject] = node.UniqueId;
							}
						}
						else {
							// 清理映射
							if (marker.AisObject != null) {
								_AisToNodeIdMap.Remove(marker.AisObject);
							}
							marker.Remove();
						}

						// 更新缓存
						_MarkerStateCache[node.UniqueId] = new MarkerState {
							Color = color,
							IsVisible = isVisible,
							Position = globalPos
						};
					}
				} // end if
			} // end foreach
		}

		/// <summary>
		/// True only for a ControlPoint whose path and segment indices are in range and whose
		/// segment is a BSplineSegment. A stale index yields false instead of throwing.
		/// </summary>
		private bool _IsBSplineControlPoint(CurveNodeInfo nodeInfo) {
			if (nodeInfo == null ||
				nodeInfo.NodeType != CurveNodeType.ControlPoint ||
				nodeInfo.PathIndex < 0 ||
				nodeInfo.PathIndex >= _CurvePaths.Count) {
				return false;
			}

			CurvePath path = _CurvePaths[nodeInfo.PathIndex];
			return nodeInfo.SegmentIndex >= 0 &&
				nodeInfo.SegmentIndex < path.Segments.Count &&
				path.Segments[nodeInfo.SegmentIndex] is BSplineSegment;
		}

		/// <summary>
		/// 重新根据选中状态更新节点、连线颜色和视觉效果
		/// </summary>
		private void _UpdateNodeVisualState() {
			_UpdateNodeMarkers();
			_UpdateControlHandleLines();
		}
		#endregion

		#region Coordinate Conversion
		/// <summary>
		/// Returns the linear part [scaleX tanSkewX; tanSkewY scaleY] applied to local path
		/// coordinates before the body transformation; Bezier curves get the identity.
		/// FreehandCurve skew angles go to Math.Tan unchanged, that is as radians, while other
		/// shapes' angles are converted from degrees: 45 becomes π/4, whose tangent is 1.
		/// </summary>
		private void _GetPathAffine(out double scaleX, out double scaleY, out double tanSkewX, out double tanSkewY) {
			// BezierCurve or no editable target: no 2D scale/skew is applied.
			if (_TargetShape is null or BezierCurve) {
				scaleX = scaleY = 1.0;
				tanSkewX = tanSkewY = 0.0;
				return;
			}

			scaleX = _TargetShape.ScaleX;
			scaleY = _TargetShape.ScaleY;
			double skewDegreesToRadians =
				_TargetShape is FreehandCurve ? 1.0 : (Math.PI / 180.0);
			tanSkewX = Math.Tan(_TargetShape.SkewAngle * skewDegreesToRadians);
			tanSkewY = Math.Tan(_TargetShape.SkewAngleY * skewDegreesToRadians);
		}

		/// <summary>
		/// Turns a world distance into the local radius that covers it. The smallest singular value
		/// of the matrix is |det|/σmax, with σmax² = (F + √(F² − 4det²))/2, where F is the sum of
		/// the squared entries. With scaleX 2, scaleY 0.5 and no skew: det 1, F 4.25, σmax 2,
		/// amplification 0.5, so a world tolerance of 5 becomes 10 local units. The 1e-12 floor
		/// keeps a singular matrix from dividing by zero.
		/// </summary>
		private double _LocalTolerance(double worldTolerance) {
			_GetPathAffine(out double scaleX, out double scaleY, out double tanSkewX, out double tanSkewY);
			double det = scaleX * scaleY - tanSkewX * tanSkewY;
			double fro2 = scaleX * scaleX + scaleY * scaleY + tanSkewX * tanSkewX + tanSkewY * tanSkewY;
			double disc = Math.Max(0.0, fro2 * fro2 - 4.0 * det * det);
			double sigmaMax = Math.Sqrt(0.5 * (fro2 + Math.Sqrt(disc)));
			double amplification = sigmaMax > 0.0 ? Math.Abs(det) / sigmaMax : 0.0;
			return worldTolerance / Math.Max(amplification, 1e-12);
		}

		/// <summary>
		/// 将局部坐标转换为世界坐标
		/// </summary>
		/// <param name="localPos">局部坐标</param>
		/// <returns>世界坐标</returns>
		private Pnt _LocalToWorld(Pnt2d localPos) {
			// 先应用 2D 缩放和剪切变换（在 Z=0 平面上）
			if (!_HasCachedTransformation) {
				// The placement is read once and kept until something clears
				// _HasCachedTransformation. A shape without a body uses the identity.
				if (_TargetShapeBase.Body != null) {
					_CachedTransformation = _TargetShapeBase.GetTransformation();
					_CachedInvertedTransformation = _CachedTransformation.Inverted();
				} else {
					_CachedTransformation = Trsf.Identity;
					_CachedInvertedTransformation = Trsf.Identity;
				}
				_HasCachedTransformation = true;
			}

			_GetPathAffine(out double scaleX, out double scaleY, out double tanSkewX, out double tanSkewY);

			// Example with scaleX 2, scaleY 1, tanSkewX 0.5 and tanSkewY 0: local (1, 2) maps to
			// (1·2 + 2·0.5, 1·0 + 2·1) = (3, 2) on the plane, before the body transformation.
			double transformedX = localPos.X * scaleX + localPos.Y * tanSkewX;
			double transformedY = localPos.X * tanSkewY + localPos.Y * scaleY;

			Pnt pntInPlane = new Pnt(transformedX, transformedY, 0);

			// 再应用 Body 的完整变换（包括旋转）
			// 只在变换矩阵确实发生了变换时才应用
			if (_CachedTransformation.Form != TrsfForm.Identity) {
				pntInPlane = pntInPlane.Transformed(_CachedTransformation);
			}

			return pntInPlane;
		}

		/// <summary>
		/// 将世界坐标转换为局部坐标
		/// </summary>
		/// <param name="worldPos">世界坐标</param>
		/// <param name="localPos">输出的局部坐标</param>
		/// <returns>是否转换成功</returns>
		private bool _TryWorldToLocal(Pnt worldPos, out Pnt2d localPos) {
			localPos = default;

			// Converting any point fills both the cached transformation and its inverse; the
			// returned value is not needed.
			if (!_HasCachedTransformation) {
				_LocalToWorld(new Pnt2d(0, 0)); // 触发缓存
			}

			// 逆向应用 Body 变换
			Pnt pntInPlane = worldPos;
			if (_CachedInvertedTransformation.Form != TrsfForm.Identity) {
				pntInPlane = pntInPlane.Transformed(_CachedInvertedTransformation);
			}

			_GetPathAffine(out double scaleX, out double scaleY, out double tanSkewX, out double tanSkewY);
			// This inverts the same matrix. Continuing the example above, det is 2, so (3, 2)
			// gives x = (1·3 − 0.5·2)/2 = 1 and y = (2·2 − 0·3)/2 = 2, the original point. A
			// determinant below 1e-12, for instance from a zero scale, makes the mapping singular;
			// the method then returns false and callers ignore the mouse position.
			double det = scaleX * scaleY - tanSkewX * tanSkewY;
			if (!double.IsFinite(det) || Math.Abs(det) < 1e-12) {
				return false;
			}

			// [scaleX tanSkewX; tanSkewY scaleY] * [x; y] = [x'; y']
			double invDet = 1.0 / det;
			double localX = invDet * (scaleY * pntInPlane.X - tanSkewX * pntInPlane.Y);
			double localY = invDet * (-tanSkewY * pntInPlane.X + scaleX * pntInPlane.Y);
			// A tiny but valid determinant can still push the result past the double range; such a
			// result is refused rather than stored as a node position.
			if (!double.IsFinite(localX) || !double.IsFinite(localY)) {
				return false;
			}

			localPos = new Pnt2d(localX, localY);
			return true;
		}
		#endregion

		#region Node Operations

		/// <summary>
		/// True when at least one selected node is an anchor or end point. Selected control points
		/// alone cannot be deleted.
		/// </summary>
		public bool CanDeleteNode {
			get {
				return _SelectedNodeIds.Any(id => {
					if (_NodeInfoMap.TryGetValue(id, out CurveNodeInfo node)) {
						return node.NodeType == CurveNodeType.Anchor || node.NodeType == CurveNodeType.IP;
					}
					return false;
				});
			}
		}

		public void DeleteSelectedNode() {
			if (!CanDeleteNode || !_CanApplyKeyboardNodeEdit()) {
				return;
			}

			// 构建安全删除参数对 (图元集合, 所在局部坐标)
			List<(CurvePath, Pnt2d)> targets = new List<(CurvePath, Pnt2d)>();
			// Targets are stored as a path reference plus a position rather than as node records,
			// because each DeleteNode call changes the path and leaves earlier indices and records
			// stale.
			foreach (int id in _SelectedNodeIds) {
				if (_NodeInfoMap.TryGetValue(id, out CurveNodeInfo node)) {
					if (node.NodeType == CurveNodeType.Anchor || node.NodeType == CurveNodeType.IP) {
						if (node.PathIndex >= 0 && node.PathIndex < _CurvePaths.Count) {
							targets.Add((_CurvePaths[node.PathIndex], node.Position));
						}
					}
				}
			}

			bool didChange = false;
			foreach (var target in targets) {
				// Before each deletion the path is looked up again and the nodes are re-extracted.
				// The anchor or end point nearest the recorded position is taken only if it lies
				// within 1e-5, so a target that an earlier deletion already removed or moved is
				// skipped.
				int pathIndex = _CurvePaths.IndexOf(target.Item1);
				if (pathIndex < 0 || target.Item1.Segments.Count == 0) {
					continue;
				}

				CurveNodeInfo info = Boolean2DNodeEditor.ExtractEditableNodes(_CurvePaths)
					.Where(candidate => candidate.PathIndex == pathIndex &&
						(candidate.NodeType == CurveNodeType.Anchor ||
						 candidate.NodeType == CurveNodeType.IP))
					.OrderBy(candidate => candidate.Position.Distance(target.Item2))
					.FirstOrDefault();
				if (info != null && info.Position.Distance(target.Item2) <= 1e-5) {
					if (Boolean2DNodeEditor.DeleteNode(_CurvePaths, info, _PolylineOnly)) {
						didChange = true;
					}
				}
			}

			if (didChange) {
				_InvalidateAllPathCaches();
				_ClearNodeSelection(notify: false);
				_RefreshNodeData();
				// Removing every node leaves nothing to edit. The whole body is then removed from
				// the document, the removal is committed, and the tool stops.
				if (_NodeInfos.Count == 0) {
					if (_SessionBody != null) {
						_SessionDocument.Remove(_SessionBody, true);
					}
					_SessionDocument.UndoHandler.Commit();
					Stop();
					return;
				}

				SelectionChanged?.Invoke();
				_UpdateNodeMarkers();
				_UpdateControlHandleLines();
				_RebuildGeometry();
				_SaveChanges();
			}
		}

		/// <summary>
		/// Anchor records sit at a segment's start point and end-point (IP) records at its end, as
		/// _ApplyDragPreview shows. On a closed path any such node can be split; on an open path
		/// the first anchor and the last end point are the free ends and are refused. With three
		/// open segments, the anchor of segment 0 and the IP of segment 2 both give false.
		/// </summary>
		public bool CanSplitNode {
			get {
				if (_SelectedNodeId < 0 || !_NodeInfoMap.TryGetValue(_SelectedNodeId, out CurveNodeInfo info)) {
					return false;
				}

				if (info.NodeType != CurveNodeType.Anchor && info.NodeType != CurveNodeType.IP) {
					return false;
				}

				if (info.PathIndex < 0 || info.PathIndex >= _CurvePaths.Count) {
					return false;
				}

				CurvePath path = _CurvePaths[info.PathIndex];
				if (path == null || info.SegmentIndex < 0 || info.SegmentIndex >= path.Segments.Count) {
					return false;
				}

				if (path.IsClosed) {
					return true;
				}

				if (info.NodeType == CurveNodeType.Anchor && info.SegmentIndex == 0) {
					return false;
				}
				else if (info.NodeType == CurveNodeType.IP && info.SegmentIndex == path.Segments.Count - 1) {
					return false;
				}

				return true;
			}
		}

		public void SplitSelectedNode() {
			if (!CanSplitNode || !_CanApplyKeyboardNodeEdit()) {
				return;
			}

			if (_NodeInfoMap.TryGetValue(_SelectedNodeId, out CurveNodeInfo info)) {
				// A split changes the node list, so the selection is cleared before node data is
				// rebuilt; otherwise the old ids could point at different nodes.
				if (Boolean2DNodeEditor.SplitNode(_CurvePaths, info, SplitNodeDistance)) {
					_InvalidateAllPathCaches();
					_ClearNodeSelection(notify: false);
					_RefreshNodeData();
					SelectionChanged?.Invoke();
					_UpdateNodeMarkers();
					_UpdateControlHandleLines();
					_RebuildGeometry();
					_SaveChanges();
					_RebuildGeometry();
				}
			}
		}

		/// <summary>
		/// Works only when exactly two nodes are selected. The lower id becomes the first end; any
		/// other count returns false without change.
		/// </summary>
		public bool ConnectSelectedNodes() {
			if (_SelectedNodeIds.Count != 2) {
				return false;
			}

			int firstId = _SelectedNodeIds.Min();
			int secondId = _SelectedNodeIds.Max();
			return _ConnectNodes(firstId, secondId);
		}

		/// <summary>
		/// When allowCoincidentPair is set and both ids are equal, the second end becomes another
		/// connectable end point lying within PositionEpsilon of the first. Exactly one such node
		/// must exist: Take(2) stops after two candidates, so an ambiguous spot or an empty one
		/// returns false. This lets clicking the start again join it with an end stacked at the
		/// same place.
		/// </summary>
		private bool _ConnectNodes(int firstId, int secondId, bool allowCoincidentPair = false) {
			if (!_CanApplyKeyboardNodeEdit() || !_IsNodeConnectable(firstId)) {
				return false;
			}

			CurveNodeInfo first = _NodeInfoMap[firstId];
			if (allowCoincidentPair && secondId == firstId) {
				List<CurveNodeInfo> coincident = _NodeInfos
					.Where(node => {
						if (node.UniqueId == firstId) {
							return false;
						}
						return node.Position.Distance(first.Position) <= Constants.PositionEpsilon
							&& _IsNodeConnectable(node.UniqueId);
					})
					.Take(2)
					.ToList();
				if (coincident.Count != 1) {
					return false;
				}
				secondId = coincident[0].UniqueId;
			}
			if (firstId == secondId ||
				!_IsNodeConnectable(secondId) ||
				!Boolean2DNodeEditor.ConnectNodes(
					_CurvePaths, first, _NodeInfoMap[secondId])) {
				return false;
			}

			// Node data is not refreshed here before saving; _SaveChanges refreshes it after a
			// commit that changed the paths, while editing is still allowed.
			_InvalidateAllPathCaches();
			_ResetConnectionState();
			_ClearNodeSelection(notify: false);
			_SaveChanges();
			_UpdateNodeVisualState();
			SelectionChanged?.Invoke();
			WorkspaceController.Invalidate();
			return true;
		}

		public bool CanAddNode {
			get {
				// Requires extracted nodes, which OnStart guarantees for a running tool.
				return _NodeInfos != null && _NodeInfos.Count > 0;
			}
		}

		public void AddNodeAtSelected() {
			// 切换添加节点模式。
			IsAddNodeMode = !IsAddNodeMode;
		}

		public Pnt? GetSelectedNodeWorldPosition() {
			// Returns null when nothing is selected or the primary id is no longer in the map.
			if (_SelectedNodeId >= 0 && _NodeInfoMap.TryGetValue(_SelectedNodeId, out CurveNodeInfo info)) {
				return _LocalToWorld(info.Position);
			}
			return null;
		}

		/// <summary>
		/// 将当前选中节点移到指定世界坐标位置
		/// </summary>
		/// <param name="newWorldPos">新的世界坐标位置</param>
		public void MoveSelectedNode(Pnt newWorldPos) {
			// Moves only the primary selected node, passing _NodeInfos so UpdateNodePosition can
			// adjust related nodes. If the world point cannot be mapped back or the update is
			// refused, nothing is rebuilt or saved.
			if (_SelectedNodeId >= 0 && _CanApplyKeyboardNodeEdit() && _NodeInfoMap.TryGetValue(_SelectedNodeId, out CurveNodeInfo info)) {
				// 将世界坐标转换为局部坐标
				if (!_TryWorldToLocal(newWorldPos, out Pnt2d localPos)) {
					return;
				}

				// 更新节点位置
				if (!Boolean2DNodeEditor.UpdateNodePosition(_CurvePaths, info, localPos, _NodeInfos)) {
					return;
				}
				if (info.PathIndex >= 0 && info.PathIndex < _CurvePaths.Count) {
					_CurvePaths[info.PathIndex].InvalidateWireCache();
				}
				_UpdateNodeVisualState();
				_RebuildGeometry();
				_SaveChanges();
				this.WorkspaceController.Invalidate();
			}
		}

		/// <summary>
		/// 按给定的世界位移移动全部选中节点。
		/// 所有移动使用同一份节点位置快照，避免同一位移被重复应用。
		/// </summary>
		public void MoveSelectedNodes(Vec displacement) {
			if (_SelectedNodeIds.Count == 0 || !_CanApplyKeyboardNodeEdit() ||
				!double.IsFinite(displacement.X) ||
				!double.IsFinite(displacement.Y) ||
				!double.IsFinite(displacement.Z)) {
				return;
			}
			// The whole mapping from local to world is linear plus an offset, so one reference
			// node is enough: its world position is shifted by the displacement and mapped back,
			// and the resulting local delta is applied to every selected node. With scaleX 2 and
			// no rotation, a world shift of (4, 0) becomes a local delta of (2, 0).
			CurveNodeInfo referenceNode = _SelectedNodeIds
				.Select(id => _NodeInfoMap.TryGetValue(id, out CurveNodeInfo node) ? node : null)
				.FirstOrDefault(node => node != null);
			if (referenceNode == null) {
				return;
			}
			Pnt originWorld = _LocalToWorld(referenceNode.Position);
			if (!_TryWorldToLocal(originWorld.Translated(displacement), out Pnt2d delta)) {
				return;
			}
			// The snapshot holds every node, not only the selected ones, because
			// _MoveNodesFromSnapshot also moves the control points of smooth anchors.
			Dictionary<int, Pnt2d> dragStart = _NodeInfos.ToDictionary(
				node => node.UniqueId,
				node => node.Position);
			HashSet<int> dirty = new HashSet<int>();
			if (!_MoveNodesFromSnapshot(
					dragStart,
					new Vec2d(referenceNode.Position, delta),
					dirty)) {
				return;
			}
			// Constraints run after all positions are set, so they see the final geometry rather
			// than a half-moved one.
			_ApplyConstraintsForSelectedNodes();
			foreach (int pathIndex in dirty) {
				_CurvePaths[pathIndex].InvalidateWireCache();
			}
			_UpdateNodeVisualState();
			_RebuildGeometry();
			_SaveChanges();
			WorkspaceController.Invalidate();
		}

		/// <summary>
		/// 延伸节点（仅起点或终点）：按位移在曲线的起/终点处添加一条直线段。
		/// </summary>
		public bool CanExtendSelectedNodes {
			// True if any selected node is a free end of an open, non-empty path: the anchor of
			// segment 0 or the end point of the last segment.
			get {
				return _SelectedNodeIds.Any(id => {
					if (!_NodeInfoMap.TryGetValue(id, out CurveNodeInfo node) || node.PathIndex < 0 || node.PathIndex >= _CurvePaths.Count) {
						return false;
					}
					CurvePath path = _CurvePaths[node.PathIndex];
					if (path.IsClosed || path.Segments.Count == 0) {
						return false;
					}
					// 仅起点或终点节点
					return (node.NodeType == CurveNodeType.Anchor && node.SegmentIndex == 0) ||
						   (node.NodeType == CurveNodeType.IP    && node.SegmentIndex == path.Segments.Count - 1);
				});
			}
		}

		public void ExtendSelectedNodes(Vec displacement) {
			// A displacement of 1e-6 or less is rejected, so no zero-length segment is ever added.
			if (!CanExtendSelectedNodes || !_CanApplyKeyboardNodeEdit() || !double.IsFinite(displacement.X) ||
				!double.IsFinite(displacement.Y) || !double.IsFinite(displacement.Z) ||
				displacement.Magnitude() <= 1e-6) {
				return;
			}
			bool didChange = false;
			// Insertions are collected and run only after the loop. Inserting at index 0 first
			// would shift the indices and counts that later iterations compare against. With the
			// start and end of a three-segment open path selected, both checks see a count of 3;
			// run afterwards, one line goes before segment 0 and one after the last, giving five
			// segments.
			List<Action> pending = new List<Action>();
			foreach (int id in _SelectedNodeIds) {
				if (!_NodeInfoMap.TryGetValue(id, out CurveNodeInfo node)) {
					continue;
				}
				Pnt worldPos = _LocalToWorld(node.Position);
				Pnt targetWorld = worldPos.Translated(displacement);
				if (!_TryWorldToLocal(targetWorld, out Pnt2d newLocalPos)) {
					continue;
				}
				Pnt2d currentLocalPos = node.Position;
				if (node.PathIndex < 0 || node.PathIndex >= _CurvePaths.Count) {
					continue;
				}
				CurvePath path = _CurvePaths[node.PathIndex];
				bool isStart = node.NodeType == CurveNodeType.Anchor && node.SegmentIndex == 0;
				bool isEnd = node.NodeType == CurveNodeType.IP && node.SegmentIndex == path.Segments.Count - 1;
				if (path.IsClosed || (!isStart && !isEnd)) {
					continue;
				}
				if (isStart) {
					// The new start segment runs from the new point to the old start, and the new
					// end segment from the old end to the new point, so the path keeps its
					// direction.
					pending.Add(() => path.Segments.Insert(0, new LineSegment(newLocalPos, currentLocalPos)));
				} else {
					pending.Add(() => path.Segments.Add(new LineSegment(currentLocalPos, newLocalPos)));
				}
				didChange = true;
			}
			if (didChange) {
				foreach (Action action in pending) {
					action();
				}
				_InvalidateAllPathCaches();
				_ClearNodeSelection(notify: false);
				_RefreshNodeData();
				SelectionChanged?.Invoke();
				_UpdateNodeVisualState();
				_RebuildGeometry();
				_SaveChanges();
				WorkspaceController.Invalidate();
			}
		}

		/// <summary>
		/// Only the free ends of an open, non-empty path qualify: the anchor of segment 0 or the
		/// end point of the last segment. Closed paths, control points, arc centers, inner nodes
		/// and stale indices all return false.
		/// </summary>
		private bool _IsNodeConnectable(int nodeId) {
			if (nodeId < 0 || !_NodeInfoMap.TryGetValue(nodeId, out CurveNodeInfo info)) {
				return false;
			}

			if (info.NodeType != CurveNodeType.Anchor && info.NodeType != CurveNodeType.IP) {
				return false;
			}

			if (info.PathIndex < 0 || info.PathIndex >= _CurvePaths.Count) {
				return false;
			}

			CurvePath path = _CurvePaths[info.PathIndex];
			if (path == null || path.Segments.Count == 0 || info.SegmentIndex < 0 || info.SegmentIndex >= path.Segments.Count) {
				return false;
			}

			if (path.IsClosed) {
				return false;
			}

			if (info.NodeType == CurveNodeType.Anchor && info.SegmentIndex == 0) {
				return true;
			}
			else if (info.NodeType == CurveNodeType.IP && info.SegmentIndex == path.Segments.Count - 1) {
				return true;
			}

			return false;
		}

		/// <summary>
		/// 按按下时的节点 2D 位置移动一批选中节点，避免同一拖拽增量被重复应用
		/// 到中间状态。dirtyPaths 收集发生变化的路径索引（可为 null）。
		/// </summary>
		private bool _MoveNodesFromSnapshot(
			IReadOnlyDictionary<int, Pnt2d> snapshot,
			Vec2d delta,
			ISet<int> dirtyPaths) {
			// Control points of selected smooth anchors and end points join the moved set, so
			// their handles travel by the same delta as their node.
			HashSet<int> ids = new HashSet<int>(_SelectedNodeIds);
			foreach (int id in _SelectedNodeIds) {
				if (_NodeInfoMap.TryGetValue(id, out CurveNodeInfo node) &&
					node.IsSmooth &&
					(node.NodeType == CurveNodeType.Anchor ||
					 node.NodeType == CurveNodeType.IP) &&
					_AnchorToCpMap.TryGetValue(id, out List<int> controlIds)) {
					ids.UnionWith(controlIds);
				}
			}
			// The ordering key is 0 for every type except ControlPoint, so arc centers move
			// together with anchors and end points, before any control point.
			bool changed = false;
			// 先移动端点，再移动控制点。移动端点时临时关闭其光滑约束，
			// 避免在中间几何上应用约束；移动完成后恢复。
			foreach (CurveNodeInfo orderedNode in ids
				         .Select(id => _NodeInfoMap.TryGetValue(id, out CurveNodeInfo node) ? node : null)
				         .Where(node => node != null)
				         .OrderBy(node => node.NodeType == CurveNodeType.ControlPoint ? 1 : 0)
				         .ToList()) {
				// Nodes missing from the snapshot are skipped, so a node created after the
				// snapshot was taken is left alone.
				if (!snapshot.TryGetValue(orderedNode.UniqueId, out Pnt2d start)) {
					continue;
				}
				bool isEndpoint = orderedNode.NodeType == CurveNodeType.Anchor ||
				                  orderedNode.NodeType == CurveNodeType.IP;
				// IsSmooth is restored in finally, so an exception inside UpdateNodePosition
				// cannot leave the node permanently marked not smooth.
				bool savedSmooth = orderedNode.IsSmooth;
				if (isEndpoint) {
					orderedNode.IsSmooth = false;
				}
				bool updated;
				try {
					// Every node gets start + delta from the same snapshot. The result therefore
					// does not depend on positions that earlier updates in this loop may already
					// have changed for neighbours.
					updated = Boolean2DNodeEditor.UpdateNodePosition(
						_CurvePaths, orderedNode, start + delta, _NodeInfos);
				} finally {
					if (isEndpoint) {
						orderedNode.IsSmooth = savedSmooth;
					}
				}
				if (updated) {
					changed = true;
					if (orderedNode.PathIndex >= 0 &&
						orderedNode.PathIndex < _CurvePaths.Count &&
						dirtyPaths != null) {
						dirtyPaths.Add(orderedNode.PathIndex);
					}
				}
			}
			return changed;
		}

		/// <summary>
		/// 应用光滑/对称约束（在拖拽过程中实时应用）
		/// </summary>
		private void _ApplyConstraintsForSelectedNodes() {
			foreach (int id in _SelectedNodeIds) {
				if (_NodeInfoMap.TryGetValue(id, out CurveNodeInfo node)) {
					if (node.NodeType == CurveNodeType.ControlPoint) {
						// 如果拖动的是控制点，查找其相连的锚点并应用约束
						// 使用缓存查询，避免每次遍历节点
						if (_CpToAnchorMap.TryGetValue(node.UniqueId, out List<int> anchorIds)) {
							int primaryAnchorId = anchorIds.FirstOrDefault();
							if (_NodeInfoMap.TryGetValue(primaryAnchorId, out CurveNodeInfo anchorNode)) {
								Boolean2DNodeEditor.ApplySmoothConstraint(_CurvePaths, _NodeInfos, node, anchorNode);
							}
						}
					}
					else if (node.NodeType == CurveNodeType.Anchor ||
							 node.NodeType == CurveNodeType.IP) {
						// 如果拖动的是锚点（或 IP 控制点），应用约束
						Boolean2DNodeEditor.ApplySmoothConstraint(_CurvePaths, _NodeInfos, node, null);
					}
				}
			}
		}

		/// <summary>
		/// 拖拽过程中应用预览
		/// </summary>
		private void _ApplyDragPreview(CurveNodeInfo nodeInfo, Pnt2d localPos) {
			_DragCurrentPosition = localPos;

			// The delta is measured from the primary node's own start position. Each move
			// recomputes from the mouse-down snapshot instead of adding to the previous preview,
			// so snapping and rounding never accumulate. Without a snapshot entry only the dragged
			// node is moved.
			if (_DragStartNodePositions.TryGetValue(_SelectedNodeId, out Pnt2d startLocalPos)) {
				Vec2d delta = new Vec2d(startLocalPos, localPos);
				_MoveNodesFromSnapshot(_DragStartNodePositions, delta, null);
			} else {
				Boolean2DNodeEditor.UpdateNodePosition(_CurvePaths, nodeInfo, localPos, _NodeInfos);
			}

			// 刷新当前受影响的全部路径并仅局部重建它们的显示
			HashSet<int> pathsToInvalidate = new HashSet<int>();
			
			// 1. 收集所有被选中的节点的路径
			foreach (int id in _SelectedNodeIds) {
				// Every path holding a selected node is collected, because a multi-selection can
				// span several paths.
				if (_NodeInfoMap.TryGetValue(id, out CurveNodeInfo n) && n.PathIndex >= 0 && n.PathIndex < _CurvePaths.Count) {
					pathsToInvalidate.Add(n.PathIndex);
				}
			}
			
			// 2. 添加当前正在拖动的节点的路径
			if (nodeInfo.PathIndex >= 0 && nodeInfo.PathIndex < _CurvePaths.Count) {
				pathsToInvalidate.Add(nodeInfo.PathIndex);
			}
			
			// 3. 只失效和重建受影响的路径缓存
			foreach (int pathIndex in pathsToInvalidate) {
				_CurvePaths[pathIndex].InvalidateWireCache();
			}

			// 4. 更新节点坐标以确保视觉节点和缓存匹配
			foreach (CurveNodeInfo node in _NodeInfos) {
				// After the move the node records are re-read from the segments, because
				// UpdateNodePosition can also change neighbouring points. Markers, lines and
				// constraints then work from these positions. Only nodes on affected paths are
				// re-read.
				if (node.PathIndex >= 0 && node.PathIndex < _CurvePaths.Count && pathsToInvalidate.Contains(node.PathIndex)) {
					CurvePath path = _CurvePaths[node.PathIndex];
					if (node.SegmentIndex >= 0 && node.SegmentIndex < path.Segments.Count) {
						CurveSegment segment = path.Segments[node.SegmentIndex];
						switch (node.NodeType) {
							case CurveNodeType.Anchor:
								node.Position = segment.StartPoint;
								break;
							case CurveNodeType.IP:
								node.Position = segment.EndPoint;
								break;
							case CurveNodeType.ControlPoint:
								// A quadratic segment has one control point, at index 0; a cubic
								// one uses indices 0 and 1; a B-spline index must be inside
								// ControlPoints. Any other index leaves the position unchanged.
								if (segment is Bezier2Segment b2 && node.ControlPointIndex == 0) {
									node.Position = b2.ControlPoint;
								} else if (segment is Bezier3Segment b3) {
									if (node.ControlPointIndex == 0) node.Position = b3.ControlPoint1;
									else if (node.ControlPointIndex == 1) node.Position = b3.ControlPoint2;
								} else if (segment is BSplineSegment spline &&
									node.ControlPointIndex >= 0 &&
									node.ControlPointIndex < spline.ControlPoints.Count) {
									node.Position = spline.ControlPoints[node.ControlPointIndex];
								}
								break;
							case CurveNodeType.ArcCenter:
								if (segment is ArcSegment arc) {
									node.Position = arc.Center;
								}
								break;
						}
					}
				}
			}

			// 同步应用约束
			_ApplyConstraintsForSelectedNodes();

			// Markers and handle lines are redrawn after constraints run, so they show the
			// constrained positions.
			_UpdateNodeMarkers();
			_UpdateControlHandleLines();
			_RebuildGeometry();
			_UpdateHud(localPos);
		}

		#endregion

		#region Mouse/Click Detection
		public override bool OnMouseMove(MouseEventData data) {
			// During a drag, an edit that is no longer allowed swallows the move so nothing
			// changes. The branches after this are tried in a fixed order: box drag, add-mode
			// preview, connect preview, node drag, then plain hover detection.
			if (_IsDragging && !_CanApplyKeyboardNodeEdit()) {
				return true;
			}

			if (_IsDraggingBox) {
				Pln plane = WorkspaceController.Workspace.WorkingPlane;
				if (WorkspaceController.ActiveViewControlller.ScreenToPoint(plane, (int)data.ScreenPoint.X, (int)data.ScreenPoint.Y, out Pnt rayPoint)) {
					// Screen positions are kept alongside the local end point so mouse up can tell
					// a click from a drag.
					if (!_TryWorldToLocal(rayPoint, out _BoxSelectEndPos)) {
						return true;
					}
					_BoxSelectEndScreenX = data.ScreenPoint.X;
					_BoxSelectEndScreenY = data.ScreenPoint.Y;
					_UpdateBoxSelectVisual();
					WorkspaceController.Invalidate();
				}
				return true;
			}

			if (_IsAddNodeMode) {
				Pln plane = WorkspaceController.Workspace.WorkingPlane;
				if (WorkspaceController.ActiveViewControlller.ScreenToPoint(plane, (int)data.ScreenPoint.X, (int)data.ScreenPoint.Y, out Pnt rayPoint)) {
					if (!_TryWorldToLocal(rayPoint, out Pnt2d localPos)) {
						return true;
					}
					// 查找曲线路径上最近的点
					double worldTol = Constants.AddNodeTolerancePixel * WorkspaceController.ActiveViewControlller.PixelSize;
					// Five pixels times PixelSize gives the world radius; at a PixelSize of 0.2
					// that is 1 world unit. It is then widened for the shape's scale and skew.
					double localTol = _LocalTolerance(worldTol);
					if (Boolean2DNodeEditor.FindClosestPointOnPath(
						_CurvePaths,
						localPos,
						localTol,
						out int closestPathIndex,
						out int closestSegmentIndex,
						out double closestParameter,
						out double closestDistance
					)) {
						if (_PreviewNodeMarker == null) {
							_PreviewNodeMarker = new Marker(WorkspaceController, Marker.Styles.Bitmap | Marker.Styles.Topmost, Marker.RectImage) {
								Color = Colors.ActionRed
							};
							Add(_PreviewNodeMarker);
						}
						// The preview sits at the mouse's own local point, not at the closest
						// point on the path, once that point is within the pick tolerance.
						_PreviewNodeMarker.Set(_LocalToWorld(localPos));
						WorkspaceController.Invalidate();
					}
					else {
						_RemovePreviewNodeMarker();
						WorkspaceController.Invalidate();
					}
				}
				return true;
			}

			if (_IsConnectNodeMode && _ConnectionStartNodeId != -1) {
				Pln plane = WorkspaceController.Workspace.WorkingPlane;
				if (WorkspaceController.ActiveViewControlller.ScreenToPoint(plane, (int)data.ScreenPoint.X, (int)data.ScreenPoint.Y, out Pnt rayPoint)) {
					// Without a known start node the line begins at the mouse point. It ends on
					// the hovered node only when that node is a different connectable end point.
					Pnt startWorld = rayPoint;
					if (_NodeInfoMap.TryGetValue(_ConnectionStartNodeId, out CurveNodeInfo startInfo)) {
						startWorld = _LocalToWorld(startInfo.Position);
					}

					Pnt endWorld = rayPoint;

					int hovered = _DetectHoveredNode(data);
					if (hovered != _HoveredNodeId) {
						_HoveredNodeId = hovered;
						_UpdateNodeVisualState();
					}

					if (hovered >= 0 && hovered != _ConnectionStartNodeId && _IsNodeConnectable(hovered)) {
						if (_NodeInfoMap.TryGetValue(hovered, out CurveNodeInfo hoverInfo)) {
							endWorld = _LocalToWorld(hoverInfo.Position);
						}
					}

					if (_ConnectionPreviewLine != null) {
						// A zero-length line is stretched by (0.001, 0.001) in world units so the
						// hint line always has two distinct points.
						if (startWorld.Distance(endWorld) < Constants.PositionEpsilon) {
							endWorld = startWorld.Translated(new Vec(MinimumBoxSelectionExtent, MinimumBoxSelectionExtent, 0));
						}
						_ConnectionPreviewLine.Set(startWorld, endWorld);
					}
					WorkspaceController.Invalidate();
				}
				return true;
			}

			if (_IsDragging && _SelectedNodeId >= 0) {
				if (!_NodeInfoMap.TryGetValue(_SelectedNodeId, out CurveNodeInfo nodeInfo)) {
					return true;
				}

				// 将屏幕坐标直接转换为局部坐标
				Pln plane = WorkspaceController.Workspace.WorkingPlane;
				if (WorkspaceController.ActiveViewControlller.ScreenToPoint(plane, (int)data.ScreenPoint.X, (int)data.ScreenPoint.Y, out Pnt rayPoint)) {
					if (!_TryWorldToLocal(rayPoint, out Pnt2d localPos)) {
						return true;
					}

					// Ctrl + 拖动时应用网格吸附
					if (((data.ModifierKeys & ModifierKeys.Control) != 0)) {
						// Ctrl snaps the local position to the workspace grid step, on each axis
						// separately, before node snapping.
						double gridStep = this.WorkspaceController.Workspace.GridStep;
						localPos = new Pnt2d(
							Maths.RoundToNearest(localPos.X, gridStep),
							Maths.RoundToNearest(localPos.Y, gridStep)
						);
					}

					// 处理锚点吸附到其他锚点
					if (nodeInfo.NodeType == CurveNodeType.Anchor ||
						nodeInfo.NodeType == CurveNodeType.IP) {

						// Anchors and end points snap to the first other anchor or end point, in
						// node-list order, that lies closer than 8 pixels converted to local
						// units. Control points never snap.
						double worldSnapTolerance = Constants.SnapTolerancePixel * WorkspaceController.ActiveViewControlller.PixelSize;
						double localSnapTolerance = _LocalTolerance(worldSnapTolerance);
						// 检查是否靠近其他锚点
						foreach (CurveNodeInfo otherNode in _NodeInfos) {
							if (otherNode.UniqueId != _SelectedNodeId &&
								(otherNode.NodeType == CurveNodeType.Anchor ||
								 otherNode.NodeType == CurveNodeType.IP) &&
								localPos.Distance(otherNode.Position) < localSnapTolerance) {
								// 吸附到其他锚点
								localPos = otherNode.Position;
								break;
							}
						}
					}

					// 应用拖拽预览
					_ApplyDragPreview(nodeInfo, localPos);
					return true;
				}
			}
			// 非拖动时检测悬停节点
			else {
				// Markers are refreshed only when the hovered id actually changes, so plain mouse
				// movement over empty space costs no marker updates.
				int hovered = _DetectHoveredNode(data);
				if (hovered != _HoveredNodeId) {
					_HoveredNodeId = hovered;
					_UpdateNodeVisualState();
					WorkspaceController.Invalidate();
				}
			}

			return base.OnMouseMove(data);
		}

		public override bool OnMouseDown(MouseEventData data) {
			// When editing is not allowed, presses are swallowed entirely, so no selection or
			// camera action happens.
			if (!_CanApplyKeyboardNodeEdit()) {
				return true;
			}

			// 框选模式拦截
			if (_IsBoxSelectNodeMode && _StartBoxSelection(data, generatesNodes: true)) {
				return true;
			}

			int clickedNodeId = _DetectClickedNode(data);

			// 连接模式下忽略不可连接的节点
			if (_IsConnectNodeMode && clickedNodeId >= 0) {
				// In connect mode, a click on anything other than a free end point is treated like
				// a click on empty space.
				if (!_IsNodeConnectable(clickedNodeId)) {
					clickedNodeId = -1;
				}
			}

			if (clickedNodeId >= 0) {
				if (_IsDeleteNodeMode && _NodeInfoMap.TryGetValue(clickedNodeId, out CurveNodeInfo deleteInfo)) {
					if (deleteInfo.NodeType == CurveNodeType.Anchor || deleteInfo.NodeType == CurveNodeType.IP) {
						// The clicked node becomes the only selection before deleting, so other
						// selected nodes are not deleted along with it.
						_SelectedNodeId = clickedNodeId;
						_SelectedNodeIds.Clear();
						_SelectedNodeIds.Add(clickedNodeId);
						DeleteSelectedNode();
						return true;
					}
				}

				if (_IsSplitNodeMode && _NodeInfoMap.TryGetValue(clickedNodeId, out CurveNodeInfo splitInfo)) {
					if (splitInfo.NodeType == CurveNodeType.Anchor || splitInfo.NodeType == CurveNodeType.IP) {
						// Only the primary id is set; SplitSelectedNode works from _SelectedNodeId
						// alone.
						_SelectedNodeId = clickedNodeId;
						SplitSelectedNode();
						return true;
					}
				}

				if (_IsConnectNodeMode) {
					// The first click records the start, selects it and shows a preview line from
					// it. The tiny offset gives the line two distinct points until the mouse
					// moves.
					if (_ConnectionStartNodeId == -1) {
						_ConnectionStartNodeId = clickedNodeId;
						_IsConnectingDrag = true;
						_SelectSingleNode(clickedNodeId, notify: false);
						SelectionChanged?.Invoke();
						_UpdateNodeVisualState();

						if (_ConnectionPreviewLine == null) {
							_ConnectionPreviewLine = new HintLine(WorkspaceController, HintStyle.Solid) {
								Color = Colors.ActionBlue
							};
							Add(_ConnectionPreviewLine);
						}
						if (_NodeInfoMap.TryGetValue(_ConnectionStartNodeId, out CurveNodeInfo startInfo)) {
							Pnt startWorld = _LocalToWorld(startInfo.Position);
							_ConnectionPreviewLine.Set(startWorld, startWorld.Translated(new Vec(MinimumBoxSelectionExtent, MinimumBoxSelectionExtent, 0)));
						}
					}
					else {
						// A second click passes allowCoincidentPair, so clicking the start again
						// joins it with a single other end point at the same place. If no such
						// partner exists, the click on the start resets the connection.
						if (_ConnectNodes(_ConnectionStartNodeId, clickedNodeId, true)) {
							return true;
						}
						if (clickedNodeId == _ConnectionStartNodeId) {
							// 重新选择同一个端点可清除残留起点状态。
							_ResetConnectionState();
							_ClearNodeSelection();
							_UpdateNodeVisualState();
						}
					}
					WorkspaceController.Invalidate();
					return true;
				}

				// Ctrl键支持多选
				if ((data.ModifierKeys & ModifierKeys.Control) != 0) {
					// Ctrl toggles the clicked node. Removing the primary node promotes another
					// remaining id to primary, or -1 if none is left.
					if (_SelectedNodeIds.Contains(clickedNodeId)) {
						_SelectedNodeIds.Remove(clickedNodeId);
						if (_SelectedNodeId == clickedNodeId) {
							_SelectedNodeId = _SelectedNodeIds.Count > 0 ? _SelectedNodeIds.Last() : -1;
						}
					}
					else {
						_SelectedNodeIds.Add(clickedNodeId);
						_SelectedNodeId = clickedNodeId;
					}
				}
				else {
					// A plain click on a node that is already selected keeps the whole selection,
					// so dragging it moves every selected node together.
					if (!_SelectedNodeIds.Contains(clickedNodeId)) {
						_SelectedNodeIds.Clear();
						_SelectedNodeIds.Add(clickedNodeId);
					}
					_SelectedNodeId = clickedNodeId;
				}
				SelectionChanged?.Invoke();

				if (_NodeInfoMap.TryGetValue(_SelectedNodeId, out CurveNodeInfo nodeInfo)) {
					// 开始拖拽
					if (!_IsConnectNodeMode) {
						_IsDragging = true;
						_DragStartPosition = nodeInfo.Position;
						_DragCurrentPosition = nodeInfo.Position;

						// 保存多选节点的初始状态
						_DragStartNodePositions.Clear();
						// Start positions of all nodes are saved, so _ApplyDragPreview can
						// recompute every move from the same state.
						foreach (CurveNodeInfo node in _NodeInfos) {
							_DragStartNodePositions[node.UniqueId] = node.Position;
						}
					}
				}

				_UpdateNodeVisualState();
				if (!_IsConnectNodeMode) {
					SetCursor(Cursors.Move);
				}

				// The HUD shows the pressed node's local position; in connect mode this runs as
				// well.
				if (nodeInfo != null) {
					_UpdateHud(nodeInfo.Position);
				}
				return true;
			}
			else {
				// 添加节点模式、双击或按住 Ctrl 单击路径时添加节点
				if (_IsAddNodeMode || ((data.ModifierKeys & ModifierKeys.Control) != 0 || data.Clicks >= 2)) {
					Pln plane = WorkspaceController.Workspace.WorkingPlane;
					if (WorkspaceController.ActiveViewControlller.ScreenToPoint(plane, (int)data.ScreenPoint.X, (int)data.ScreenPoint.Y, out Pnt rayPoint)) {
						if (!_TryWorldToLocal(rayPoint, out Pnt2d localPos)) {
							return true;
						}

						// 查找曲线路径上最近的点
						double worldTol = Constants.AddNodeTolerancePixel * WorkspaceController.ActiveViewControlller.PixelSize;
						double localTol = _LocalTolerance(worldTol);
						if (!Boolean2DNodeEditor.FindClosestPointOnPath(
							_CurvePaths,
							localPos,
							localTol,
							out int closestPathIndex,
							out int closestSegmentIndex,
							out double closestParameter,
							out double closestDistance
						)) {
							// 找不到最近点，继续其他逻辑
							if (_IsAddNodeMode) {
								return true;
							}
						}
						else {
							// 在最近的点添加新节点
							if (Boolean2DNodeEditor.AddNode(_CurvePaths, closestPathIndex, closestSegmentIndex, closestParameter)) {
								// Only the changed path's wire cache is dropped, since the new
								// node is added to one segment.
								if (closestPathIndex >= 0 && closestPathIndex < _CurvePaths.Count) {
									_CurvePaths[closestPathIndex].InvalidateWireCache();
								}
								_ClearNodeSelection(notify: false);
								_RefreshNodeData();
								SelectionChanged?.Invoke();
								_UpdateNodeMarkers();
								_UpdateControlHandleLines();
								_RebuildGeometry();
								_SaveChanges();
								return true;
							}
						}
					}

					// 无论如何，如果处于添加模式，就消费掉该事件，防止传递给底层平移相机
					if (_IsAddNodeMode) {
						return true;
					}
				}
			}

			// 默认模式下的空白区域点击开始框选已有节点
			if (!_IsAddNodeMode && !_IsDeleteNodeMode && !_IsSplitNodeMode && !_IsMoveNodeMode && !_IsConnectNodeMode && !_IsExtendNodeMode) {
				// In the default mode a press on empty space starts a box over existing nodes. If
				// the press misses the working plane, the base handler gets the event.
				if (_StartBoxSelection(data, generatesNodes: false)) {
					return true;
				}
			}

			return base.OnMouseDown(data);
		}

		public override bool OnMouseUp(MouseEventData data) {
			if (_IsDraggingBox) {
				_IsDraggingBox = false;
				_ClearBoxSelectVisual();

				if (_BoxSelectGeneratesNodes) {
					// Generating nodes changes the model, so editing permission is checked again
					// here; selecting existing nodes needs no such check.
					if (_CanApplyKeyboardNodeEdit()) {
						_BoxSelectGenerateNodes();
					}
				} else {
					_BoxSelectExistingNodes();
				}
				WorkspaceController.Invalidate();
				return true;
			}

			if (_IsConnectNodeMode && _ConnectionStartNodeId != -1) {
				// Releasing over another node tries to connect to it without the coincident
				// search. A release over the start node itself does nothing, leaving the start set
				// for a second click.
				int endNodeId = _DetectHoveredNode(data);
				if (endNodeId >= 0 && endNodeId != _ConnectionStartNodeId) {
					_ConnectNodes(_ConnectionStartNodeId, endNodeId);
				}
				return true;
			}

			if (_IsDragging) {
				_IsDragging = false;
				// 移动模式下保持四向箭头光标，否则恢复为工作面光标
				if (_IsMoveNodeMode) {
					SetCursor(System.Windows.Input.Cursors.SizeAll);
				} else {
					SetCursor(Cursors.WorkingPlane);
				}


				// 保存拖拽结果到数据模型
				if (_DragStartPosition.Distance(_DragCurrentPosition) > Constants.PositionEpsilon) {
					_SaveChanges();
				}

				// 恢复显示并隐藏快捷 Hud
				if (_TargetShape == null) {
					RestoreVisualShape(_SessionBody);
				}
				if (_HudElement != null) {
					Remove(_HudElement);
					_HudElement = null;
				}
				if (_CoordHudElement != null) {
					Remove(_CoordHudElement);
					_CoordHudElement = null;
				}
				return true;
			}

			return base.OnMouseUp(data);
		}

		/// <summary>
		/// 检测鼠标所在的节点ID（性能优化版本）
		/// </summary>
		private int _DetectHoveredNode(MouseEventData data) {
			// 优先使用 Tool 基类 + AIS 的预检测结果
			if (data.DetectedAisObject == null) {
				// The fast path is the id map. Otherwise the markers are scanned and a match is
				// cached, which covers markers whose AIS object appeared after the map was built.
				return -1;
			}

			// 快速查找：先寻找字典映射
			if (_AisToNodeIdMap.TryGetValue(data.DetectedAisObject, out int nodeId)) {
				return nodeId;
			}

			// 字典没找到，回退到查找（可能是新创建的标记）
			foreach (KeyValuePair<int, Marker> pair in _NodeMarkers) {
				if (pair.Value.AisObject != null && object.Equals(data.DetectedAisObject, pair.Value.AisObject)) {
					// 缓存这个映射
					_AisToNodeIdMap[pair.Value.AisObject] = pair.Key;
					return pair.Key;
				}
			}

			return -1;
		}

		/// <summary>
		/// 检测鼠标是否点击了节点
		/// </summary>
		private int _DetectClickedNode(MouseEventData data) {
			return _DetectHoveredNode(data);
		}

		internal override bool OwnsHandleAis(AIS_InteractiveObject ais) {
			// Claims node markers and the add-node preview marker as this tool's handles and
			// defers to the base class for anything else. A marker found by scanning is added to
			// the map for later lookups.
			if (ais != null) {
				if (_AisToNodeIdMap.ContainsKey(ais)) {
					return true;
				}
				foreach (KeyValuePair<int, Marker> pair in _NodeMarkers) {
					AIS_InteractiveObject markerAis = pair.Value?.AisObject;
					if (markerAis != null && object.Equals(ais, markerAis)) {
						_AisToNodeIdMap[markerAis] = pair.Key;
						return true;
					}
				}
				if (_PreviewNodeMarker?.AisObject != null && object.Equals(ais, _PreviewNodeMarker.AisObject)) {
					return true;
				}
			}
			return base.OwnsHandleAis(ais);
		}
		#endregion

		#region 框选节点核心实现

		private bool _StartBoxSelection(MouseEventData data, bool generatesNodes) {
			Pln plane = WorkspaceController.Workspace.WorkingPlane;
			// Returns false without a plane hit or a local mapping, so the caller can try other
			// handling. Start and end begin equal, so a release without movement is treated as a
			// click.
			if (!WorkspaceController.ActiveViewControlller.ScreenToPoint(plane, (int)data.ScreenPoint.X, (int)data.ScreenPoint.Y, out Pnt rayPoint)) {
				return false;
			}
			if (!_TryWorldToLocal(rayPoint, out _BoxSelectStartPos)) {
				return false;
			}
			_BoxSelectEndPos = _BoxSelectStartPos;
			_BoxSelectStartScreenX = _BoxSelectEndScreenX = data.ScreenPoint.X;
			_BoxSelectStartScreenY = _BoxSelectEndScreenY = data.ScreenPoint.Y;
			_BoxSelectGeneratesNodes = generatesNodes;
			_BoxSelectAdditive = (data.ModifierKeys & ModifierKeys.Control) != 0 || (data.ModifierKeys & ModifierKeys.Shift) != 0;
			_IsDraggingBox = true;
			_UpdateBoxSelectVisual();
			WorkspaceController.Invalidate();
			return true;
		}

		private void _ClearBoxSelectVisual() {
			foreach (var line in _BoxSelectLines) {
				Remove(line);
			}
			_BoxSelectLines.Clear();
		}

		private void _BoxSelectExistingNodes() {
			// A release within 3 pixels on both axes is a click on empty space: a plain click
			// clears the selection, an additive one keeps it. A drag of 2 by 10 pixels still
			// counts as a box, since one axis reaching the threshold is enough.
			double dx = Math.Abs(_BoxSelectEndScreenX - _BoxSelectStartScreenX);
			double dy = Math.Abs(_BoxSelectEndScreenY - _BoxSelectStartScreenY);
			if (dx < Constants.BoxSelectDragThresholdPixel && dy < Constants.BoxSelectDragThresholdPixel) {
				if (!_BoxSelectAdditive && _SelectedNodeIds.Count > 0) {
					_SelectedNodeIds.Clear();
					_SelectedNodeId = -1;
					SelectionChanged?.Invoke();
					_UpdateNodeVisualState();
				}
				return;
			}

			// 只收集当前显示为可见标记的节点，不可见的节点不参与框选。
			HashSet<int> selectableNodeIds = _MarkerStateCache
				.Where(entry => entry.Value.IsVisible)
				.Select(entry => entry.Key)
				.ToHashSet();
			// Only nodes currently shown are selectable, judged by the marker state cache, so
			// hidden control points and arc centers are never caught.
			List<int> insideIds = FindNodesInsideBox(
				_NodeInfos,
				selectableNodeIds,
				_BoxSelectStartPos,
				_BoxSelectEndPos);

			if (!_BoxSelectAdditive) {
				_SelectedNodeIds.Clear();
			}
			foreach (int id in insideIds) {
				_SelectedNodeIds.Add(id);
			}
			if (insideIds.Count > 0) {
				// The last node caught, in node-list order, becomes primary. If nothing was
				// caught, the primary becomes the last remaining selected id (or -1) when the
				// selection was replaced or the old primary is gone; otherwise it is kept.
				_SelectedNodeId = insideIds[insideIds.Count - 1];
			}
			else if (!_BoxSelectAdditive || !_SelectedNodeIds.Contains(_SelectedNodeId)) {
				// 普通框选首先清空旧集合；追加框选保留已有集合。
				_SelectedNodeId = _SelectedNodeIds.Count > 0 ? _SelectedNodeIds.Last() : -1;
			}

			SelectionChanged?.Invoke();
			_UpdateNodeVisualState();
		}

		/// <summary>
		/// Bounds are inclusive and in local coordinates, and the corners may come in any order.
		/// Corners (5, 1) and (1, 4) give x in [1, 5] and y in [1, 4], so a node at (5, 2) is
		/// inside. Null inputs give an empty list; results follow the order of nodes.
		/// </summary>
		internal static List<int> FindNodesInsideBox(
			IEnumerable<CurveNodeInfo> nodes,
			ISet<int> selectableNodeIds,
			Pnt2d firstCorner,
			Pnt2d secondCorner) {
			List<int> insideIds = new List<int>();
			if (nodes == null || selectableNodeIds == null) {
				return insideIds;
			}

			double minX = Math.Min(firstCorner.X, secondCorner.X);
			double maxX = Math.Max(firstCorner.X, secondCorner.X);
			double minY = Math.Min(firstCorner.Y, secondCorner.Y);
			double maxY = Math.Max(firstCorner.Y, secondCorner.Y);

			foreach (CurveNodeInfo node in nodes) {
				if (node != null &&
					selectableNodeIds.Contains(node.UniqueId) &&
					node.Position.X >= minX &&
					node.Position.X <= maxX &&
					node.Position.Y >= minY &&
					node.Position.Y <= maxY) {
					insideIds.Add(node.UniqueId);
				}
			}

			return insideIds;
		}

		private void _UpdateBoxSelectVisual() {
			// The four lines are created on first use and then only moved. Each corner is mapped
			// through _LocalToWorld, so the outline follows the shape's skew and the body
			// placement.
			if (_BoxSelectLines.Count == 0) {
				for (int i = 0; i < 4; i++) {
					HintLine line = new HintLine(WorkspaceController, HintStyle.Solid) {
						Color = Constants.SelectionColor
					};
					Add(line);
					_BoxSelectLines.Add(line);
				}
			}

			double minX = Math.Min(_BoxSelectStartPos.X, _BoxSelectEndPos.X);
			double maxX = Math.Max(_BoxSelectStartPos.X, _BoxSelectEndPos.X);
			double minY = Math.Min(_BoxSelectStartPos.Y, _BoxSelectEndPos.Y);
			double maxY = Math.Max(_BoxSelectStartPos.Y, _BoxSelectEndPos.Y);

			Pnt2d p1 = new Pnt2d(minX, minY);
			Pnt2d p2 = new Pnt2d(maxX, minY);
			Pnt2d p3 = new Pnt2d(maxX, maxY);
			Pnt2d p4 = new Pnt2d(minX, maxY);

			_BoxSelectLines[0].Set(_LocalToWorld(p1), _LocalToWorld(p2));
			_BoxSelectLines[1].Set(_LocalToWorld(p2), _LocalToWorld(p3));
			_BoxSelectLines[2].Set(_LocalToWorld(p3), _LocalToWorld(p4));
			_BoxSelectLines[3].Set(_LocalToWorld(p4), _LocalToWorld(p1));
		}

		/// <summary>
		/// Does nothing without paths. The four sides start at the corners and are trimmed to the
		/// side lengths, running counter-clockwise around the box.
		/// </summary>
		private void _BoxSelectGenerateNodes() {
			if (_CurvePaths == null) return;

			double minX = Math.Min(_BoxSelectStartPos.X, _BoxSelectEndPos.X);
			double maxX = Math.Max(_BoxSelectStartPos.X, _BoxSelectEndPos.X);
			double minY = Math.Min(_BoxSelectStartPos.Y, _BoxSelectEndPos.Y);
			double maxY = Math.Max(_BoxSelectStartPos.Y, _BoxSelectEndPos.Y);
			double width = maxX - minX;
			double height = maxY - minY;
			if (!IsUsableBoxSelectionArea(width, height)) {
				return;
			}

			// 构建矩形四边
			List<Geom2d_Curve> borders = new List<Geom2d_Curve> {
				new Geom2d_TrimmedCurve(new Geom2d_Line(new Pnt2d(minX, minY), new Dir2d(1.0, 0.0)), 0.0, width),
				new Geom2d_TrimmedCurve(new Geom2d_Line(new Pnt2d(maxX, minY), new Dir2d(0.0, 1.0)), 0.0, height),
				new Geom2d_TrimmedCurve(new Geom2d_Line(new Pnt2d(maxX, maxY), new Dir2d(-1.0, 0.0)), 0.0, width),
				new Geom2d_TrimmedCurve(new Geom2d_Line(new Pnt2d(minX, maxY), new Dir2d(0.0, -1.0)), 0.0, height)
			};

			// 收集所有交点： (pathIndex, segIndex, pnt)
			List<(int pathIndex, int segIndex, Pnt2d pnt)> intersections = new List<(int, int, Pnt2d)>();
			for (int p = 0; p < _CurvePaths.Count; p++) {
				CurvePath path = _CurvePaths[p];
				for (int s = 0; s < path.Segments.Count; s++) {
					Geom2d_Curve segCurve = path.Segments[s].MakeCurve();
					if (segCurve == null) continue;

					foreach (var border in borders) {
						// Every segment is intersected with every side at a tolerance of 1e-5. A
						// point where a path crosses a box corner can be reported by two sides;
						// such duplicates are merged per segment below.
						Geom2dAPI_InterCurveCurve inter = new Geom2dAPI_InterCurveCurve(segCurve, border, 1e-5);
						if (inter.NbPoints() > 0) {
							for (int i = 1; i <= inter.NbPoints(); i++) {
								intersections.Add((p, s, inter.Point(i)));
							}
						}
					}
				}
			}

			if (intersections.Count == 0) {
				return;
			}

			// 按路径和线段分组
			var grouped = intersections
				.GroupBy(i => (i.pathIndex, i.segIndex))
				.OrderByDescending(g => g.Key.pathIndex)
				.ThenByDescending(g => g.Key.segIndex)
				.ToList();

			// Groups are handled from the highest path and segment index down, and points within a
			// segment from the highest parameter down, so each pending group still refers to the
			// segment it was measured on while later ones are split.
			bool didAnything = false;
			foreach (var group in grouped) {
				int pIdx = group.Key.pathIndex;
				int sIdx = group.Key.segIndex;

				// 去重
				List<Pnt2d> unique = new List<Pnt2d>();
				foreach (var item in group) {
					// Points closer than 1e-4 are treated as the same, so a corner hit found by
					// two sides adds one node, not two.
					bool found = unique.Any(p => p.Distance(item.pnt) < 1e-4);
					if (!found) {
						unique.Add(item.pnt);
					}
				}

				if (unique.Count == 0) continue;

				// 获取该段曲线
				Geom2d_Curve segCurve = _CurvePaths[pIdx].Segments[sIdx].MakeCurve();
				if (segCurve == null) continue;

				// 按参数从大到小降序排序，确保依次增加节点且不影响前面交点的参数
				List<(double param, Pnt2d pnt)> sorted = new List<(double, Pnt2d)>();
				foreach (var pnt in unique) {
					Geom2dAPI_ProjectPointOnCurve proj = new Geom2dAPI_ProjectPointOnCurve(pnt, segCurve);
					if (proj.NbPoints() > 0) {
						sorted.Add((proj.LowerDistanceParameter(), pnt));
					}
				}

				// 降序排序
				sorted.Sort((a, b) => b.param.CompareTo(a.param));

				// 批量添加节点
				foreach (var item in sorted) {
					// Each point is projected again onto the segment as it is now, because the
					// previous AddNode changed it. The parameter from the first projection is used
					// only for ordering.
					Geom2d_Curve segCurveNow = _CurvePaths[pIdx].Segments[sIdx].MakeCurve();
					if (segCurveNow == null) continue;
					Geom2dAPI_ProjectPointOnCurve projNow = new Geom2dAPI_ProjectPointOnCurve(item.pnt, segCurveNow);
					if (projNow.NbPoints() > 0) {
						double pNow = projNow.LowerDistanceParameter();
						if (Boolean2DNodeEditor.AddNode(_CurvePaths, pIdx, sIdx, pNow)) {
							didAnything = true;
						}
					}
				}
			}

			if (didAnything) {
				_InvalidateAllPathCaches();
				_ClearNodeSelection(notify: false);
				_RefreshNodeData();
				SelectionChanged?.Invoke();

				_UpdateNodeMarkers();
				_UpdateControlHandleLines();
				_RebuildGeometry();
				_SaveChanges();
			}
		}
		#endregion

		#region Keyboard Shortcuts

		/// <summary>
		/// 检查当前编辑器是否可以安全应用节点编辑
		/// </summary>
		private bool _CanApplyKeyboardNodeEdit() {
			// This is the single gate for every model change. It requires the tool to be active
			// and current in a live workspace belonging to the current context, and the session
			// document to be current, to own that workspace, and to still hold the same body and
			// target shape instances. It also requires edit permission and a layer that is not
			// locked; a body without a layer counts as unlocked.
			InteractiveContext context = InteractiveContext.Current;
			if (!IsActive) {
				return false;
			}
			if (this.WorkspaceController == null || this.WorkspaceController.IsDisposed) {
				return false;
			}
			if (!ReferenceEquals(context?.WorkspaceController, this.WorkspaceController)) {
				return false;
			}
			if (!ReferenceEquals(this.WorkspaceController.CurrentTool, this)) {
				return false;
			}

			// 节点编辑保留会话内快照引用；切换或打开另一文档后绝不能继续修改旧文档。
			if (_SessionDocument == null ||
				!ReferenceEquals(context.Document, _SessionDocument) ||
				!ReferenceEquals(this.WorkspaceController.Workspace.Model, _SessionDocument) ||
				!_SessionDocument.Workspaces.Contains(this.WorkspaceController.Workspace) ||
				_SessionBody == null ||
				!ReferenceEquals(_SessionBody.OwnerDocument, _SessionDocument) ||
				!_SessionDocument.Contains(_SessionBody) ||
				!ReferenceEquals(_SessionDocument.FindInstance(_SessionBody.Guid), _SessionBody) ||
				!ReferenceEquals(_TargetShapeBase.Body, _SessionBody) ||
				!ReferenceEquals(_SessionDocument.FindInstance(_TargetShapeBase.Guid), _TargetShapeBase)) {
				return false;
			}
			if (!UserAccessRuntime.HasPermission(UserPermission.Edit)) {
				return false;
			}
			return _SessionBody.Layer?.IsLocked != true;
		}

		/// <summary>
		/// 检查是否可以将当前 IP 节点设为路径起点
		/// </summary>
		public bool CanSetStartNode {
			get {
				// Requires exactly one selected node, and it must be an end point (IP). On an open
				// path only the final end point qualifies, and the path is then reversed.
				if (_SelectedNodeIds.Count != 1 || !_NodeInfoMap.TryGetValue(_SelectedNodeId, out CurveNodeInfo node)) {
					return false;
				}
				if (node.NodeType != CurveNodeType.IP) {
					return false;
				}
				CurvePath path = _CurvePaths[node.PathIndex];
				int nextSegmentIndex = node.SegmentIndex + 1;
				if (!path.IsClosed) {
					return nextSegmentIndex == path.Segments.Count;
				}

				// 闭合轮廓上，下一段起点即为新的起点。若该点已是最后
				// 一段终点，说明它本来就是起点边界，变换会是恒等操作。
				if (nextSegmentIndex >= path.Segments.Count) {
					// On a closed path the last end point qualifies only if it lies away from the
					// first start point, that is, if the outline is not closed geometrically.
					// Reordering would otherwise change nothing.
					return node.Position.Distance(path.Segments[0].StartPoint) > Constants.PositionEpsilon;
				}
				return true;
			}
		}

		/// <summary>
		/// 将当前节点设为路径起点（切换顶点顺序）
		/// </summary>
		public void SetSelectedNodeAsStart() {
			if (!CanSetStartNode || !_CanApplyKeyboardNodeEdit()) {
				return;
			}

			CurveNodeInfo node = _NodeInfoMap[_SelectedNodeId];
			CurvePath path = _CurvePaths[node.PathIndex];

			// A closing line is added first if the last end point and the first start point
			// differ. The first SegmentIndex+1 segments are then moved to the back: with four
			// segments and the IP of segment 1, the order becomes 2, 3, 0, 1. For the last IP on a
			// gap, the new closing line ends up first, starting at the selected point.
			if (path.IsClosed) {
				// 闭合环状态下，下一段的起点同时即为新的起点
				Pnt2d originalStart = path.Segments[0].StartPoint;
				Pnt2d currentSegEnd = path.Segments[path.Segments.Count - 1].EndPoint;
				
				if (currentSegEnd.Distance(originalStart) > Constants.PositionEpsilon) {
					path.Segments.Add(new LineSegment { StartPoint = currentSegEnd, EndPoint = originalStart });
				}
				
				int splitCount = node.SegmentIndex + 1;
				List<CurveSegment> frontSegments = path.Segments.GetRange(0, splitCount);
				path.Segments.RemoveRange(0, splitCount);
				path.Segments.AddRange(frontSegments);
			}
			else {
				// 非闭合路径下，执行整体反向
				path.Reverse();
			}

			_InvalidateAllPathCaches();
			_RefreshNodeData();
			
			// 选中该路径新的起点节点
			KeyValuePair<int, CurveNodeInfo> startSegmentEntry = _NodeInfoMap.First(
				pair => pair.Value.PathIndex == node.PathIndex && pair.Value.NodeType == CurveNodeType.Anchor);
			// After the refresh, the first Anchor of the same path found in the map is selected as
			// the new start point.
			_SelectSingleNode(startSegmentEntry.Key, notify: false);
			
			SelectionChanged?.Invoke();
			_UpdateNodeMarkers();
			_UpdateControlHandleLines();
			_RebuildGeometry();
			_SaveChanges();
			WorkspaceController.Invalidate();
		}
		/// <summary>
		/// 处理键盘快捷键
		/// </summary>
		public override bool OnKeyPressed(Key data, ModifierKeys modifierKeys) {
			// Polyline-only targets cannot take curve conversions or smooth and symmetric
			// constraints. Those keys only show a hint and are consumed.
			if (_PolylineOnly &&
				(data == Key.B && modifierKeys == ModifierKeys.Control ||
				 modifierKeys == ModifierKeys.None &&
				 (data == Key.S || data == Key.Y))) {
				SetHintMessage(Tr.T("Curve_VectorUnionPolylineOnly"));
				return true;
			}
			// 检查选中的是否为可编辑核心节点
			bool isEditable = _NodeInfoMap.TryGetValue(_SelectedNodeId, out CurveNodeInfo nodeInfo) &&
							  (nodeInfo.NodeType == CurveNodeType.Anchor || nodeInfo.NodeType == CurveNodeType.IP);

			// These flags cover only the keys that would edit. When editing is not allowed they
			// are swallowed with no effect, while other keys still reach the base class. Plain B
			// counts only when CanBreakNode reports that the node can be broken.
			bool isStructuralShortcut = isEditable && (
				(modifierKeys == ModifierKeys.None && (data == Key.L || data == Key.S || data == Key.Y)) ||
				(data == Key.B && (modifierKeys == ModifierKeys.Control || modifierKeys == ModifierKeys.None && Boolean2DNodeEditor.CanBreakNode(_CurvePaths, nodeInfo)))
			);
			bool isDeleteShortcut =
				(data == Key.Back || data == Key.Delete) &&
				CanDeleteNode;
			if ((isStructuralShortcut || isDeleteShortcut) &&
				!_CanApplyKeyboardNodeEdit()) {
				return true;
			}

			// [L] 转为直线
			if (data == Key.L && modifierKeys == ModifierKeys.None &&
				_SelectedNodeId >= 0) {
				if (_NodeInfoMap.TryGetValue(_SelectedNodeId, out CurveNodeInfo info)) {
					if (info.NodeType == CurveNodeType.Anchor || info.NodeType == CurveNodeType.IP) {
						if (Boolean2DNodeEditor.ConvertSegmentToLine(_CurvePaths, info)) {
							// Path index, type and position are kept before the refresh, which
							// replaces every node record. The nearest node of the same type on
							// that path is then reselected, so the user keeps working on the same
							// spot.
							int oldPathIdx = info.PathIndex;
							CurveNodeType oldType = info.NodeType;
							Pnt2d oldPosition = info.Position;

							if (info.PathIndex >= 0 && info.PathIndex < _CurvePaths.Count) {
								_CurvePaths[info.PathIndex].InvalidateWireCache();
							}
							_RebuildGeometry();
							
							// 彻底清空旧索引与高亮
							_ClearNodeSelection(notify: false);

							// 重新枚举最新节点数据
							_RefreshNodeData();
							_SaveChanges();

							// 在最新列表中寻找该段合法的核心节点，并恢复选中和高亮
							var foundNode = _NodeInfos
								.Where(n => n.PathIndex == oldPathIdx && n.NodeType == oldType)
								.OrderBy(n => n.Position.Distance(oldPosition))
								.FirstOrDefault();
							
							if (foundNode != null) {
								_SelectSingleNode(foundNode.UniqueId);
								_UpdateNodeVisualState();
								
								// 强制触发手柄连线更新
								_ControlHandleLines.ForEach(l => Remove(l));
								_ControlHandleLines.Clear();
								_UpdateControlHandleLines(force: true);
							}
						}
					}
				}
				return true;
			}

			// [Ctrl+B] 转3次贝塞尔曲线
			if (data == Key.B && _SelectedNodeId >= 0 &&
				modifierKeys == ModifierKeys.Control) {
				if (_NodeInfoMap.TryGetValue(_SelectedNodeId, out CurveNodeInfo info)) {
					if (info.NodeType == CurveNodeType.Anchor || info.NodeType == CurveNodeType.IP) {
						// Same flow as L, but the segment becomes a cubic Bezier, so the
						// reselected node's new control handles are drawn at once.
						if (Boolean2DNodeEditor.ConvertSegmentToBezier3(_CurvePaths, info)) {
							int oldPathIdx = info.PathIndex;
							CurveNodeType oldType = info.NodeType;
							Pnt2d oldPosition = info.Position;

							if (info.PathIndex >= 0 && info.PathIndex < _CurvePaths.Count) {
								_CurvePaths[info.PathIndex].InvalidateWireCache();
							}
							_RebuildGeometry();
							
							// 彻底清空旧索引与高亮
							_ClearNodeSelection(notify: false);

							// 重新枚举最新节点数据
							_RefreshNodeData();
							_SaveChanges();

							// 在最新列表中寻找该段合法的核心节点，并恢复选中和高亮
							var foundNode = _NodeInfos
								.Where(n => n.PathIndex == oldPathIdx && n.NodeType == oldType)
								.OrderBy(n => n.Position.Distance(oldPosition))
								.FirstOrDefault();
							
							if (foundNode != null) {
								_SelectSingleNode(foundNode.UniqueId);
								_UpdateNodeVisualState();
								
								// 强制触发手柄连线更新
								_ControlHandleLines.ForEach(l => Remove(l));
								_ControlHandleLines.Clear();
								_UpdateControlHandleLines(force: true);
							}
						}
					}
				}
				return true;
			}

			// [Delete/Backspace] 删除节点
			if ((data == Key.Delete || data == Key.Back) && CanDeleteNode) {
				// DeleteSelectedNode checks editing permission again and deletes every selected
				// anchor and end point, not only the primary one.
				DeleteSelectedNode();
				return true;
			}

			// [B] 打断
			if (data == Key.B && _SelectedNodeId >= 0 && modifierKeys == ModifierKeys.None) {
				if (_NodeInfoMap.TryGetValue(_SelectedNodeId, out CurveNodeInfo info)) {
					// A node that cannot be broken falls through, so plain B can still reach the
					// base class.
					if ((info.NodeType == CurveNodeType.Anchor || info.NodeType == CurveNodeType.IP) &&
						Boolean2DNodeEditor.BreakNode(_CurvePaths, info)) {
						_InvalidateAllPathCaches();
						_ClearNodeSelection(notify: false);
						_RefreshNodeData();
						SelectionChanged?.Invoke();
						_UpdateNodeMarkers();
						_UpdateControlHandleLines();
						_RebuildGeometry();
						_SaveChanges();
						return true;
					}
				}
			}

			// [S] 切换光滑
			if (data == Key.S && modifierKeys == ModifierKeys.None && _SelectedNodeId >= 0) {
				if (_NodeInfoMap.TryGetValue(_SelectedNodeId, out CurveNodeInfo info)) {
					if (info.NodeType == CurveNodeType.Anchor || info.NodeType == CurveNodeType.IP) {
						// The hint reads IsSmooth after the toggle, so it reports the new state.
						Boolean2DNodeEditor.ToggleSmoothConstraint(_CurvePaths, _NodeInfos, info);
						if (info.PathIndex >= 0 && info.PathIndex < _CurvePaths.Count) {
							_CurvePaths[info.PathIndex].InvalidateWireCache();
						}
						SetHintMessage(Tr.T(info.IsSmooth ? "Curve_SmoothConstraintEnabled" : "Curve_SmoothConstraintDisabled"));
						_RebuildGeometry();
						_UpdateControlHandleLines(force: true);
						_UpdateNodeMarkers();
						_SaveChanges();
						_UpdateNodeVisualState();
						WorkspaceController.Invalidate();
						return true;
					}
				}
			}

			// [Y] 切换对称
			if (data == Key.Y && modifierKeys == ModifierKeys.None && _SelectedNodeId >= 0) {
				if (_NodeInfoMap.TryGetValue(_SelectedNodeId, out CurveNodeInfo info)) {
					if (info.NodeType == CurveNodeType.Anchor || info.NodeType == CurveNodeType.IP) {
						// The hint reads IsSymmetric after the toggle, so it reports the new
						// state.
						Boolean2DNodeEditor.ToggleSymmetricConstraint(_CurvePaths, _NodeInfos, info);
						if (info.PathIndex >= 0 && info.PathIndex < _CurvePaths.Count) {
							_CurvePaths[info.PathIndex].InvalidateWireCache();
						}
						SetHintMessage(Tr.T(info.IsSymmetric ? "Curve_SymmetricConstraintEnabled" : "Curve_SymmetricConstraintDisabled"));
						_RebuildGeometry();
						_UpdateControlHandleLines(force: true);
						_UpdateNodeMarkers();
						_SaveChanges();
						_UpdateNodeVisualState();
						WorkspaceController.Invalidate();
						return true;
					}
				}
			}

			return base.OnKeyPressed(data, modifierKeys);
		}

		#endregion

		#region Helper Methods


		/// <summary>
		/// 刷新节点数据
		/// </summary>
		private void _RefreshNodeData() {
			// Does nothing after cleanup, so a late refresh cannot recreate markers in a finished
			// tool.
			if (CleanedUp) {
				return;
			}

			_NodeInfos = Boolean2DNodeEditor.ExtractEditableNodes(_CurvePaths);
			// markersMatch is computed against the previous _NodeInfoMap, so it must run before
			// the maps are cleared. Markers are reused only when count, ids and node types all
			// match, as after a move; adding or deleting a node, or a type change under the same
			// id, rebuilds every marker.
			bool markersMatch = _NodeMarkers.Count == _NodeInfos.Count &&
				_NodeInfos.All(n => _NodeMarkers.ContainsKey(n.UniqueId) &&
					_NodeInfoMap.TryGetValue(n.UniqueId, out CurveNodeInfo old) &&
					old.NodeType == n.NodeType);
			_NodeInfoMap.Clear();
			_AnchorToCpMap.Clear();
			_CpToAnchorMap.Clear();
			// Clearing the state cache makes the next _UpdateNodeMarkers treat every marker as new
			// and push its position, color and visibility again.
			_MarkerStateCache.Clear();
			_AisToNodeIdMap.Clear();
			_HasCachedTransformation = false;

			// 如果节点数量或类型变化，重新分配标记对象
			if (!markersMatch) {
				foreach (Marker marker in _NodeMarkers.Values.ToList()) {
					Remove(marker);
				}
				_NodeMarkers.Clear();

				// 创建新的标记
				foreach (CurveNodeInfo nodeInfo in _NodeInfos) {
					(string markerName, int size) = _GetMarkerInfoForNodeType(nodeInfo.NodeType);
					Marker marker = new Marker(WorkspaceController, Marker.Styles.Bitmap | Marker.Styles.NoClipPlane | Marker.Styles.Topmost, markerName, size) {
						IsSelectable = true,
						Color = _GetColorForNodeType(nodeInfo.NodeType)
					};
					Pnt globalPos = _LocalToWorld(nodeInfo.Position);
					marker.PreparePosition(globalPos);

					Add(marker);
					_NodeMarkers[nodeInfo.UniqueId] = marker;
				}
			}

			// 更新映射
			foreach (CurveNodeInfo nodeInfo in _NodeInfos) {
				_NodeInfoMap[nodeInfo.UniqueId] = nodeInfo;

				// 建立 AIS 到节点 ID 的映射
				if (_NodeMarkers.TryGetValue(nodeInfo.UniqueId, out Marker marker) &&
					marker.AisObject != null) {
					_AisToNodeIdMap[marker.AisObject] = nodeInfo.UniqueId;
				}
			}

			// 预缓存所有控制连线关系（性能优化）
			foreach (CurveNodeInfo anchor in _NodeInfos.Where(n =>
				n.NodeType == CurveNodeType.Anchor || n.NodeType == CurveNodeType.IP).ToList()) {
				// Each anchor and end point records its control points, and each control point
				// records every anchor that owns it, without duplicates. Handle lines, visibility
				// and constraints all read these two maps.
				List<CurveNodeInfo> cpList = Boolean2DNodeEditor.GetConnectedControlPoints(_CurvePaths, _NodeInfos, anchor);
				if (cpList.Count > 0) {
					List<int> cpIds = cpList.Select(cp => cp.UniqueId).ToList();
					_AnchorToCpMap[anchor.UniqueId] = cpIds;

					// 建立反向映射
					foreach (int cpId in cpIds) {
						if (!_CpToAnchorMap.TryGetValue(cpId, out List<int> anchorIds)) {
							anchorIds = new List<int>();
							_CpToAnchorMap[cpId] = anchorIds;
						}
						if (!anchorIds.Contains(anchor.UniqueId)) {
							anchorIds.Add(anchor.UniqueId);
						}
					}
				}
			}
		}

		/// <summary>
		/// 查找控制点所属的锚点节点
		/// </summary>
		private CurveNodeInfo _FindAnchorForControlPoint(CurveNodeInfo controlPoint) {
			// Prefers the anchor whose handle lines were drawn last, if it is among the control
			// point's owners; otherwise the first owner is used. Returns null for anchors and end
			// points, or when no owner is known.
			if (controlPoint.NodeType != CurveNodeType.ControlPoint && controlPoint.NodeType != CurveNodeType.ArcCenter) {
				return null;
			}

			// 直接从缓存查询
			if (_CpToAnchorMap.TryGetValue(controlPoint.UniqueId, out List<int> anchorIds)) {
				// 优先选择最近一次绘制连线时选中的锚点 ID，否则默认选第一个
				int primaryAnchorId = anchorIds.Contains(_LastSelectedNodeIdForLines)
					? _LastSelectedNodeIdForLines
					: anchorIds.FirstOrDefault();
				if (_NodeInfoMap.TryGetValue(primaryAnchorId, out CurveNodeInfo primaryAnchor)) {
					return primaryAnchor;
				}
			}

			return null;
		}

		/// <summary>
		/// 重建几何体
		/// </summary>
		private void _RebuildGeometry() {
			// With an editable target, the in-progress paths are shown through
			// TransientCurvePaths, which _SaveChanges and Cleanup clear again. Without one, only
			// drags get a preview: the paths are built as wires in local coordinates and placed by
			// the target's transformation on the body's visual.
			if (!_CanApplyKeyboardNodeEdit()) {
				return;
			}
			// 有节点编辑目标时，将编辑中的路径写入 TransientCurvePaths
			if (_TargetShape != null) {
				_TargetShape.TransientCurvePaths = _CurvePaths;
				_TargetShape.Invalidate();
			}
			// 拖拽预览：仅替换显示对象，宿主保持原 Body/类型
			else if (_IsDragging) {
				using (TopoDS_Shape wire = Boolean2DTool.RebuildAsWires(_CurvePaths)) {
					if (wire != null) {
						// CurvePath 坐标为目标的局部坐标，预览时附加目标自身的变换。
						using TopLoc_Location localPlacement = new(
							_TargetShapeBase.GetTransformation());
						OverrideVisualShape(_SessionBody,
							wire.Located(localPlacement));
					}
				}
			}
			WorkspaceController.Invalidate();
		}

		/// <summary>
		/// 失效所有路径的缓存（无法确定具体对象时使用，全量失效）
		/// </summary>
		private void _InvalidateAllPathCaches() {
			// _CurvePaths 即当前编辑的全部路径。
			if (_CurvePaths == null) {
				return;
			}
			foreach (CurvePath path in _CurvePaths) {
				path.InvalidateWireCache();
			}
		}

		/// <summary>
		/// Serializes the paths to JSON, so two path lists with the same serialized content compare
		/// equal as plain strings.
		/// </summary>
		private static string _PathSignature(List<CurvePath> paths) {
			return System.Text.Json.JsonSerializer.Serialize(
				Boolean2DTool.SerializePaths(paths));
		}

		/// <summary>
		/// 保存更改到数据模型
		/// </summary>
		private void _SaveChanges() {
			// Transient paths are cleared first, so the target draws from its stored paths after
			// this call whether or not anything changed.
			if (!_CanApplyKeyboardNodeEdit()) {
				return;
			}
			string signature = _PathSignature(_CurvePaths);
			if (_TargetShape != null) {
				_TargetShape.TransientCurvePaths = null;
			}
			// An identical signature means the model already holds these paths, so there is no
			// commit and no undo entry.
			if (signature == _SavedPathSignature) {
				_TargetShape?.Invalidate();
				return;
			}

			// A session without an editable target, and these shape types, cannot store edited
			// paths in place. They are replaced by a new PathCurve built from the edited paths.
			bool needsConversion = _TargetShape == null
				|| _TargetShapeBase is PolyLine
				or BezierCurve
				or FreehandCurve
				or CompositeArcCurve
				or Ellipse;
			if (needsConversion) {
				// 没有节点编辑目标或目标属于需转换的图形时，
				// 以编辑后的路径创建 PathCurve 替换原图形。
				PathCurve targetPath =
					ModelCommands.CreatePathCurveForNodeEditing((Shape2D)_TargetShapeBase, _CurvePaths);
				_SessionDocument.UndoHandler.Commit();
				if (_TargetShape == null) {
					// 恢复原物体的显示
					RestoreVisualShape(_SessionBody);
				}
				// The tool then targets the new PathCurve, so later saves write through
				// SetCurvePaths. The cached transformation is dropped because the target instance
				// changed.
				_TargetShape = targetPath;
				_TargetShapeBase = targetPath;
				_SessionBody.CollapseShapeStack(targetPath, true);
				_HasCachedTransformation = false;
			}
			else {
				// A PathCurve with non-null operands gets a topology undo snapshot before its
				// paths are replaced, and its operands are cleared afterwards, so the shape keeps
				// only the edited paths.
				bool hadOperands = _TargetShapeBase is PathCurve path
					&& path.Operands?.Any(operand => operand != null) == true;
				if (hadOperands) {
					_TargetShapeBase.Body?.SaveTopologyUndo();
				}
				_TargetShape.SetCurvePaths(_CurvePaths);
				if (hadOperands) {
					((PathCurve)_TargetShapeBase).Operands.Clear();
				}
			}

			_TargetShape.Invalidate();
			_SessionDocument.UndoHandler.Commit();
			// The signature is stored only after the commit, so a save that returned early never
			// marks its paths as committed.
			_SavedPathSignature = signature;
			// 提交后再次检查编辑条件，仍有效时刷新节点数据。
			if (_CanApplyKeyboardNodeEdit()) {
				_RefreshNodeData();
			}
		}

		/// <summary>
		/// 更新快捷 HUD
		/// </summary>
		private void _UpdateHud(Pnt2d position) {
			// Shows the primary node's type and its local coordinates with two decimals, so (1.5,
			// -3) displays as 1.50 and -3.00. The coordinate HUD gets the raw values.
			if (CleanedUp) {
				return;
			}

			if (_HudElement == null) {
				_HudElement = new LabelHudElement();
				Add(_HudElement);
			}

			// 获取节点类型信息
			Boolean2DNodeEditor.CurveNodeInfo nodeInfo;
			string nodeTypeStr = Tr.T("Curve_NodeTypeNode");
			if (_NodeInfoMap.TryGetValue(_SelectedNodeId, out nodeInfo)) {
				nodeTypeStr = nodeInfo.NodeType switch {
					Boolean2DNodeEditor.CurveNodeType.Anchor => Tr.T("Curve_NodeTypeStart"),
					Boolean2DNodeEditor.CurveNodeType.IP => Tr.T("Curve_NodeTypeEnd"),
					Boolean2DNodeEditor.CurveNodeType.ControlPoint => Tr.T("Curve_NodeTypeControl"),
					Boolean2DNodeEditor.CurveNodeType.ArcCenter => Tr.T("Curve_NodeTypeArcCenter"),
					_ => Tr.T("Curve_NodeTypeNode")
				};
			}

			_HudElement.SetValue($"{nodeTypeStr}: ({position.X:F2}, {position.Y:F2})");

			// 更新坐标 Hud 状态
			if (_CoordHudElement == null) {
				_CoordHudElement = new Coord2DHudElement();
				Add(_CoordHudElement);
			}
			_CoordHudElement.SetValues(position.X, position.Y);
		}
		
		#endregion

		#region Nested Types

		/// <summary>
		/// 节点标记的视觉状态
		/// </summary>
		private struct MarkerState
		{
			/// <summary>
			/// Color and world Position are compared only while the marker is visible. A hidden
			/// entry counts as unchanged as long as it stays hidden.
			/// </summary>
			public Color Color;
			public bool IsVisible;
			public Pnt Position;
		}

		#endregion

		/// <summary>
		/// Shows the shape instead of the body's own geometry while its nodes are edited.
		/// </summary>
		private void OverrideVisualShape(Body body, TopoDS_Shape shape) {
			// Nothing happens when the workspace has no visual for the body, or when that visual
			// is not a VisualShape.
			if (WorkspaceController?.VisualObjects.Get(body, false) is VisualShape visual)
				visual.OverrideBrep = shape;
		}

		/// <summary>
		/// Shows the body's own geometry again.
		/// </summary>
		private void RestoreVisualShape(Body body) {
			// Clearing OverrideBrep has the same lookup conditions as setting it, so it is
			// harmless when no override was ever set.
			if (WorkspaceController?.VisualObjects.Get(body, false) is VisualShape visual)
				visual.OverrideBrep = null;
		}
	}
}
