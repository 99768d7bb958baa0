/*
 * Lets the user set a rotation for the body captured from the current selection, showing a preview
 * and then applying it through a ModelTransformDialogSession. The constructor takes the session,
 * stores the body's original rotation and position, and fills the angle fields with the body's
 * intrinsic ZYX Euler angles in degrees. Each button first commits the text in the enabled
 * editors, then calls _ApplyRotation, which builds the target pose from the stored originals and
 * hands it to the session. Every close that is not cancelled calls CancelPreview on the session,
 * and OnClosed unsubscribes from the session and disposes it.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Globalization;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Utilities;
using TELVIBEX.Occt;
using TELVIBEX.Presentation;

namespace TELVIBEX.Interaction.Dialogs
{
	/// <summary>
	/// 模型旋转 Dialog（纯 XAML Preview 模式）。
	/// 欧拉角 (X→Pitch, Y→Yaw, Z→Roll，内旋 ZYX)。
	/// 采用统一 Model Transform 会话只持有一份 Body 快照。
	/// </summary>
	public partial class RotateModelDialog : Dialog, INotifyPropertyChanged
	{
		/// <summary>
		/// Angles are stored in degrees. _InitFromSelection writes these fields directly, skipping
		/// the setters, and then raises the notifications itself.
		/// </summary>
		private double _AngleX;
		private double _AngleY;
		private double _AngleZ;
		/// <summary>
		/// A disabled axis keeps its original Euler component in absolute mode and adds zero
		/// rotation in relative mode.
		/// </summary>
		private bool _EnableX;
		private bool _EnableY;
		private bool _EnableZ;
		private bool _RotateAroundCenter;
		private bool _IsRelative;

		private Body? _TargetBody;
		private readonly ModelTransformDialogSession? _Session;

		// 保存原始状态（用于撤销预览）
		private Quaternion _OriginalRotation;
		/// <summary>
		/// Every preview is computed from this stored pose and not from the body's current pose, so
		/// repeated previews do not add up.
		/// </summary>
		private Pnt _OriginalPosition;

		/// <summary>当前预览姿态对应的变换。</summary>
		internal Trsf? PreviewTransform => _Session?.PreviewTransform;

		/// <inheritdoc/>
		public event PropertyChangedEventHandler? PropertyChanged;

		#region MVVM Properties

		public double AngleX
		{
			get => _AngleX;
			// A change smaller than 1e-9 is ignored, so no PropertyChanged is raised for it.
			set { if (System.Math.Abs(_AngleX - value) > 1e-9) { _AngleX = value; OnPropertyChanged(); } }
		}

		public double AngleY
		{
			get => _AngleY;
			set { if (System.Math.Abs(_AngleY - value) > 1e-9) { _AngleY = value; OnPropertyChanged(); } }
		}

		public double AngleZ
		{
			get => _AngleZ;
			set { if (System.Math.Abs(_AngleZ - value) > 1e-9) { _AngleZ = value; OnPropertyChanged(); } }
		}

		public bool EnableX
		{
			get => _EnableX;
			set { if (_EnableX != value) { _EnableX = value; OnPropertyChanged(); } }
		}

		public bool EnableY
		{
			get => _EnableY;
			set { if (_EnableY != value) { _EnableY = value; OnPropertyChanged(); } }
		}

		public bool EnableZ
		{
			get => _EnableZ;
			set { if (_EnableZ != value) { _EnableZ = value; OnPropertyChanged(); } }
		}

		/// <summary>是否绕包围盒中心旋转。</summary>
		public bool RotateAroundCenter
		{
			get => _RotateAroundCenter;
			set { if (_RotateAroundCenter != value) { _RotateAroundCenter = value; OnPropertyChanged(); } }
		}

		/// <summary>是否相对当前姿态旋转（增量模式）。</summary>
		public bool IsRelative
		{
			get => _IsRelative;
			set { if (_IsRelative != value) { _IsRelative = value; OnPropertyChanged(); } }
		}

		#endregion

		public RotateModelDialog() : base(null)
		{
			_EnableX = true;
			_EnableY = true;
			_EnableZ = true;

			InitializeComponent();
			// CaptureSelection can return null, so every later use of _Session is null-guarded.
			_Session = ModelTransformDialogSession.CaptureSelection();
			_TargetBody = _Session?.Body;

			if (_TargetBody is not null)
				Title = $"{Title} — {_TargetBody.Name}";

			if (_Session is not null)
				_Session.Invalidated += Close;

			_InitFromSelection();
			Loaded += (_, _) => _LoadViewIcons();
		}

		/// <summary>
		/// 从当前选中的 Body 初始化参数。
		/// 模态 Dialog 生命周期内选择不会改变，所以只在构造时调用一次。
		/// </summary>
		private void _InitFromSelection()
		{
			// With no available session, both buttons are disabled and the angles stay at 0.
			BtnApply.IsEnabled = BtnPreview.IsEnabled = _Session?.IsAvailable == true;
			if (_Session?.IsAvailable != true)
				return;

			_OriginalRotation = _TargetBody!.Rotation;
			_OriginalPosition = _TargetBody.Position;

			// 从当前旋转中提取欧拉角 (X→Pitch, Y→Yaw, Z→Roll，内旋 ZYX)
			double pitchRad = 0, yawRad = 0, rollRad = 0;
			// The same Euler sequence is used in _ApplyRotation, so angles that are not edited
			// round-trip to the same rotation.
			_TargetBody.Rotation.GetEulerAngles(EulerSequence.Intrinsic_ZYX, ref pitchRad, ref yawRad, ref rollRad);

			_AngleX = DoubleExtensions.ToDeg(pitchRad);
			_AngleY = DoubleExtensions.ToDeg(yawRad);
			_AngleZ = DoubleExtensions.ToDeg(rollRad);

			OnPropertyChanged(nameof(AngleX));
			OnPropertyChanged(nameof(AngleY));
			OnPropertyChanged(nameof(AngleZ));
		}

		/// <summary>加载角度图标</summary>
		private void _LoadViewIcons()
		{
			_SetViewIcon("IconViewTop", "View-Top");
			_SetViewIcon("IconViewBottom", "View-Bottom");
			_SetViewIcon("IconViewFront", "View-Front");
			_SetViewIcon("IconViewBack", "View-Back");
			_SetViewIcon("IconViewLeft", "View-Left");
			_SetViewIcon("IconViewRight", "View-Right");
		}

		private void _SetViewIcon(string controlName, string iconName)
		{
			// A control that is missing or is not an Image is skipped without an error.
			if (FindName(controlName) is System.Windows.Controls.Image image)
			{
				image.Source = IconThemeManager.Current.CreateImageSource(iconName);
			}
		}

		// ── 按钮事件 ────────────────────────
		private void ViewTop_Click(System.Object? sender, RoutedEventArgs? e)
		{
			_SetStandardView(0, 0, 0);
		}

		private void ViewBottom_Click(System.Object? sender, RoutedEventArgs? e)
		{
			// The arguments are pitch, yaw and roll in degrees, and they overwrite the current
			// angles.
			_SetStandardView(180, 0, 0);
		}

		private void ViewFront_Click(System.Object? sender, RoutedEventArgs? e)
		{
			_SetStandardView(-90, 0, 0);
		}

		private void ViewBack_Click(System.Object? sender, RoutedEventArgs? e)
		{
			_SetStandardView(-90, 0, 180);
		}

		private void ViewLeft_Click(System.Object? sender, RoutedEventArgs? e)
		{
			_SetStandardView(-90, 0, 90);
		}

		private void ViewRight_Click(System.Object? sender, RoutedEventArgs? e)
		{
			_SetStandardView(-90, 0, -90);
		}

		/// <summary>设置标准视图角度（覆盖模式）。</summary>
		private void _SetStandardView(double degX, double degY, double degZ)
		{
			AngleX = degX;
			AngleY = degY;
			AngleZ = degZ;

			// The editors are also updated directly with invariant F3 text; for example, -90 is
			// shown as "-90.000".
			TbAngleX.Text = degX.ToString("F3", CultureInfo.InvariantCulture);
			TbAngleY.Text = degY.ToString("F3", CultureInfo.InvariantCulture);
			TbAngleZ.Text = degZ.ToString("F3", CultureInfo.InvariantCulture);

			// The standard views are absolute, so relative mode is switched off only for this
			// preview. The backing field is used, so no notification is raised for the switch.
			var savedMode = _IsRelative;
			_IsRelative = false;
			_ApplyRotation(preview: true);
			_IsRelative = savedMode;
		}

		private void PreviewButton_Click(System.Object? sender, RoutedEventArgs? e)
		{
			// Text that has been typed but not committed has to reach the Angle properties before
			// the rotation is computed; if a commit fails, nothing is applied.
			if (!TryCommitEnabledAngles())
				return;
			_ApplyRotation(preview: true);
		}

		private void ApplyButton_Click(System.Object? sender, RoutedEventArgs? e)
		{
			if (!TryCommitEnabledAngles())
				return;
			// The dialog closes only if the session accepted the Apply.
			if (_ApplyRotation(preview: false))
				Close();
		}

		private bool TryCommitEnabledAngles()
		{
			// Only enabled editors are committed. The first one that fails gets focus with its
			// text selected, and the check stops there.
			foreach (var (enabled, editor) in new (bool Enabled, ValueEditBox Editor)[] { (EnableX, TbAngleX), (EnableY, TbAngleY), (EnableZ, TbAngleZ) })
			{
				if (enabled && !editor.TryCommitPendingText())
				{
					editor.Focus();
					editor.SelectAll();
					return false;
				}
			}
			return true;
		}

		private void CloseButton_Click(System.Object? sender, RoutedEventArgs? e)
		{
			// OnClosing calls CancelPreview again, so the session sees this call twice.
			_RevertToOriginal();
			Close();
		}

		/// <summary>
		/// 计算 Body 包围盒中心 = 旋转中心。
		/// </summary>
		private Pnt _ComputeModelCenter()
		{
			// The lightweight world box is tried first, then the bounds of the transformed BRep.
			// With no shape, the stored original position is used as the center.
			if (!LightweightBoundsHelper.TryGetWorldBox(_TargetBody, out var box))
			{
				TopoDS_Shape? shape = _TargetBody!.Shape?.GetTransformedBRep();
				if (shape is null || shape.IsNull())
					return _OriginalPosition;

				box = new Bnd_Box();
				BRepBndLib.Add(shape, box);
			}

			if (box.IsVoid())
				return _TargetBody!.Position;

			double xmin = 0, ymin = 0, zmin = 0, xmax = 0, ymax = 0, zmax = 0;
			box.Get(ref xmin, ref ymin, ref zmin, ref xmax, ref ymax, ref zmax);
			// The center is the midpoint on each axis; for example, x from 0 to 10 gives 5.
			return new Pnt((xmin + xmax) / 2, (ymin + ymax) / 2, (zmin + zmax) / 2);
		}

		private bool _ApplyRotation(bool preview)
		{
			// Only enabled angles need to be finite, because disabled ones are not read.
			if (_Session?.IsAvailable != true
				|| EnableX && !double.IsFinite(_AngleX)
				|| EnableY && !double.IsFinite(_AngleY)
				|| EnableZ && !double.IsFinite(_AngleZ))
			{
				return false;
			}
			// 将绝对旋转角度转换为弧度
			double originalPitch = 0, originalYaw = 0, originalRoll = 0;
			_OriginalRotation.GetEulerAngles(EulerSequence.Intrinsic_ZYX, ref originalPitch, ref originalYaw, ref originalRoll);
			double pitchRad = EnableX ? DoubleExtensions.ToRad(_AngleX) : originalPitch;
			double yawRad = EnableY ? DoubleExtensions.ToRad(_AngleY) : originalYaw;
			double rollRad = EnableZ ? DoubleExtensions.ToRad(_AngleZ) : originalRoll;

			// 构建目标旋转四元数
			Quaternion targetRotation;
			if (IsRelative)
			{
				// 增量模式：在当前模型局部坐标系中追加旋转。
				var delta = new Quaternion();
				// The delta uses the enabled angles and 0 for disabled ones. Multiplying original
				// by delta applies it in the body's local frame; for example, X=10 adds a 10°
				// pitch on top of whatever pose the body has.
				delta.SetEulerAngles(EulerSequence.Intrinsic_ZYX, EnableX ? DoubleExtensions.ToRad(_AngleX) : 0, EnableY ? DoubleExtensions.ToRad(_AngleY) : 0, EnableZ ? DoubleExtensions.ToRad(_AngleZ) : 0);
				targetRotation = _OriginalRotation.Multiplied(delta);
			}
			else
			{
				// 绝对模式：直接替换当前启用轴的欧拉分量。
				targetRotation = new Quaternion();
				// Absolute mode rebuilds the quaternion from the enabled angles plus the original
				// components of the disabled axes.
				targetRotation.SetEulerAngles(EulerSequence.Intrinsic_ZYX, pitchRad, yawRad, rollRad);
			}

			// 绕中心旋转处理
			Pnt targetPosition = _OriginalPosition;
			if (RotateAroundCenter)
			{
				// The center is mapped into body-local coordinates using the original pose and
				// then back out using the target rotation at the same position. The offset from
				// cNew back to center moves the body so the center stays where it was in the
				// world.
				Pnt center = _ComputeModelCenter();
				var originalTrsf = new Trsf(_OriginalRotation, _OriginalPosition.ToVec());
				var targetTrsf = new Trsf(targetRotation, _OriginalPosition.ToVec());
				// C_local = inverse(T_origin) * C_world
				Pnt cLocal = center.Transformed(originalTrsf.Inverted());
				// C_world_new = T_target * C_local
				Pnt cNew = cLocal.Transformed(targetTrsf);
				// position = position + (C_world - C_world_new)
				var offset = new Vec(cNew, center);
				targetPosition = _OriginalPosition.Translated(offset);
			}

			if (!preview)
				return _Session.Apply(targetPosition, targetRotation);

			return _Session.Preview(targetPosition, targetRotation);
		}

		private void _RevertToOriginal() => _Session?.CancelPreview();

		protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		#region 键盘快捷键

		/// <inheritdoc/>
		protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
		{
			if (e.Key == System.Windows.Input.Key.Escape)
			{
				// Escape goes through Close, so OnClosing cancels the preview in the same way.
				Close();
				e.Handled = true;
			}
			else
			{
				base.OnPreviewKeyDown(e);
			}
		}

		#endregion

		/// <inheritdoc/>
		protected override void OnClosing(CancelEventArgs e)
		{
			// The base runs first so that handlers can cancel the close; the preview is cancelled
			// only if the window really closes.
			base.OnClosing(e);
			if (!e.Cancel)
				_RevertToOriginal();
		}

		/// <inheritdoc/>
		protected override void OnClosed(System.EventArgs e)
		{
			if (_Session is not null)
			{
				// The handler is removed before Dispose so that an Invalidated raised during
				// disposal cannot call Close again.
				_Session.Invalidated -= Close;
				_Session.Dispose();
			}
			base.OnClosed(e);
		}
	}
}
