/*
 * Creates a rectangle text body in one step, with no mouse interaction. The static constructor
 * resolves font paths once per process. OnStart shows a modal dialog, or an injected delegate in
 * tests, and rechecks that the context, workspace and document are unchanged. It then builds a
 * RectangleText primitive from the dialog result, places it on the working plane, adds it to the
 * document, selects and commits it, and queues Stop so the tool ends after OnStart has returned
 * true.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Dialogs;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Editors.Shapes
{
	/// <summary>
	/// 矩形文字：弹窗 → 创建 RectangleText Body → 加入文档并选中。
	/// </summary>
	public sealed class CreateRectangleTextTool : Tool
	{
		/// <summary>测试注入：若为 null 则用 <see cref="Window.ShowDialog"/>。</summary>
		private readonly Func<Window?, bool?>? _ShowDialog;

		/// <summary>字体路径：须与运行目录布局手工对齐，短期用示例路径兜底。</summary>
		private static string? _LastTTFPath; // Windows\Fonts sample
		/// <summary>
		/// The SHX paths stay null when the files are not found, and the primitive then receives
		/// null for them.
		/// </summary>
		private static string? _LastEnShxPath;
		private static string? _LastCnShxPath;

		public override bool AllowEditorTools => true;

		public CreateRectangleTextTool()
		{
		}

		internal CreateRectangleTextTool(Func<Window?, bool?>? showDialog)
		{
			_ShowDialog = showDialog;
		}

		static CreateRectangleTextTool()
		{
			_LastTTFPath = @"C:\Windows\Fonts\msyh.ttc";
			// The TTF default is assigned before this block, so any exception while probing
			// directories leaves only the two SHX paths null.
			try
			{
				var baseDir = AppContext.BaseDirectory;
				// The first candidate is two levels above the base directory under Source;
				// otherwise the Resources folder beside the binaries is used.
				var repoCandidate = Path.GetFullPath(Path.Combine(baseDir, "..", "..", "Source", "TELVIBEX.Resources"));
				var resourcesRoot = Directory.Exists(repoCandidate) ? repoCandidate : Path.Combine(baseDir, "Resources");
				if (Directory.Exists(resourcesRoot))
				{
					var en = Path.Combine(resourcesRoot, "EnFonts", "ISO3098B.SHX");
					var cn = Path.Combine(resourcesRoot, "CnFonts", "CADSLDXJ.SHX");

					if (File.Exists(en)) _LastEnShxPath = en;
					if (File.Exists(cn)) _LastCnShxPath = cn;
				}
			}
			catch
			{
				// keep nulls
			}
		}

		protected override bool OnStart()
		{
			var ctx = InteractiveContext.Current;
			var doc = ctx?.Document;
			var workspace = WorkspaceController;
			if (doc is null || workspace?.Workspace is null)
				return false;

			var plane = workspace.Workspace.WorkingPlane;

			var dlg = new RectangleTextCreationDialog(workspace.Workspace.RulerUnit == Workspace.RulerUnits.Inches);

			var owner = Application.Current?.MainWindow;
			// The owner is set only when the main window is visible and is not the dialog itself.
			if (!ReferenceEquals(owner, dlg)
				&& owner is { IsVisible: true })
			{
				dlg.Owner = owner;
			}

			// Together with the finally block, this closes the dialog exactly once, including when
			// the injected delegate never showed it or an exception left it open.
			var closed = false;
			dlg.Closed += (_, _) => closed = true;

			RectangleTextCreationData? payload;
			try
			{
				// A result other than true, or a missing Result, ends the tool start with false.
				var accepted = _ShowDialog?.Invoke(dlg) ?? dlg.ShowDialog();
				if (accepted != true || dlg.Result is null)
					return false;
				payload = dlg.Result;
			}
			finally
			{
				if (!closed)
				{
					dlg.Close();
				}
			}

			// ShowDialog is modal, so Shift/Alt/Ctrl and mouse movement cannot
			// change the plane while the fixed center in this body is created.
			// These checks still protect against production document or tool
			// transitions after the dialog returns.
			if (workspace.IsDisposed ||
				!ReferenceEquals(InteractiveContext.Current, ctx) ||
				!ReferenceEquals(ctx!.WorkspaceController, workspace) ||
				!ReferenceEquals(ctx.Document, doc) ||
				!ReferenceEquals(workspace.Workspace.Model, doc))
				return false;

			// File.Exists returns false for null, so a missing or unset TTF path falls back to
			// Arial.
			var ttfPath = File.Exists(_LastTTFPath) ? _LastTTFPath : @"C:\Windows\Fonts\arial.ttf";
			var primitive = new RectangleText
			{
				BoxWidth = payload.Width,
				BoxHeight = payload.Height,
				MarginTop = payload.Top,
				MarginBottom = payload.Bottom,
				MarginLeft = payload.Left,
				MarginRight = payload.Right,
				ShowRect = payload.ShowFrame,
				TextContent = payload.Content,
				FontPath = ttfPath,
				EnFontPath = _LastEnShxPath,
				CnFontPath = _LastCnShxPath,
				FontType = TextFontType.TTF
			};

			var body = Body.Create(primitive);
			// The dialog gives the center, and the body position is the lower-left corner. For
			// example, center (50, 30) with width 40 and height 20 gives plane parameters (30,
			// 20).
			body.Position = ElSLib.Value(
				payload.CenterX - payload.Width / 2,
				payload.CenterY - payload.Height / 2,
				plane);
			body.Rotation = plane.Rotation();
			doc.Add(body);
			workspace.Selection.SelectEntity(body, SelectionManager.SelectionMode.Exclusive);
			doc.UndoHandler.Commit();
			workspace.Invalidate();

			// Stopping is deferred so OnStart can first return true. The check skips Stop when
			// another tool has become current in the meantime.
			Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
			{
				if (ReferenceEquals(workspace.CurrentTool, this))
					Stop();
			}));

			return true;
		}
	}
}
