using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AvalonDock.Layout;
using Microsoft.Win32;
using System.Windows.Controls.Primitives;
using SkiaSharp;
using TELVIBEX.Core.Laser.Calibration;
using System.Windows.Media;
using TELVIBEX.Window;
using TELVIBEX.Presentation;

namespace TELVIBEX.Window;

internal static class Mm3dNativeLensExport
{
	internal static Mm3dLensPackage Prepare(Mm3dLensPackage source, string outputDirectory, string? displayName = null)
	{
		var name = displayName is null ? source.LensName : ValidateNativeName(displayName);
		var rename = !string.Equals(name, source.LensName, StringComparison.Ordinal);
		// When none of these apply, the source package is returned unchanged and nothing is
		// written to outputDirectory.
		var upgrade = source.Lens.CalibrationSchema.Length != 0 ||
			source.Lens.HasParentAdjustment ||
			rename ||
			source.Lens.MetadataLines.Any(line => line.StartsWith("[Setting] SOLROVIA", StringComparison.OrdinalIgnoreCase));
		if (!upgrade)
		{
			return source;
		}

		var geometry = Mm3dLensGeometry.FromLens(source.Lens);
		// Without a correction file, the table is built from a zeroed 50700-byte grid and the lens
		// geometry.
		var nativeGrid = source.Lens.UseCorrectionFile ? File.ReadAllBytes(source.GridPath) : Mm3dCorrectionTableBuilder.BuildNativeStored(new byte[50700], geometry);
		if (!source.HasFocusMapping && source.Lens.FixedFocusS is { } fixedFocus and not 0)
		{
			if (!source.Lens.IsBlank && !source.Lens.IsXyOnly)
			{
				throw new InvalidDataException("镜头未声明固定焦点校正模式，无法转换其原生焦点基准。");
			}
			// Each 12-byte grid record holds its Z correction as a little-endian Int32 at byte 8.
			// Any existing nonzero Z aborts the export; otherwise every Z becomes the fixed focus
			// times ten, so a focus of 3 stores 30. The checked multiply throws OverflowException
			// rather than wrapping.
			for (var offset = 8; offset < nativeGrid.Length; offset += 12)
			{
				if (BinaryPrimitives.ReadInt32LittleEndian(nativeGrid.AsSpan(offset, sizeof(int))) != 0)
				{
					throw new InvalidDataException("固定焦点镜头同时包含非零 Z 校正，无法确定原生导出的焦点基准。");
				}
				BinaryPrimitives.WriteInt32LittleEndian(nativeGrid.AsSpan(offset, sizeof(int)), checked(fixedFocus * 10));
			}
		}
		var outputGeometry = new Mm3dLensGeometry { FieldMm = geometry.FieldMm };
		// Round trip: rebase to a geometry that keeps only FieldMm, then rebuild with the source
		// geometry. The result must match the original bytes exactly, or the .scx would not
		// reproduce the current table.
		var rebasedNativeGrid = Mm3dCorrectionTableBuilder.RebaseNativeStored(nativeGrid, geometry, outputGeometry);
		var rebasedCanonical = Mm3dCorrectionTableBuilder.BuildNativeStored(rebasedNativeGrid, geometry);
		if (!nativeGrid.AsSpan().SequenceEqual(rebasedCanonical))
		{
			throw new InvalidDataException("原生 SCX 不能无损重建当前校正表。");
		}
		var field = source.Lens.FieldMm;
		var span = source.Lens.CoordinateSpanMm;
		var k = ReadK(source.Lens);
		// k is capped at 1 but never drops below field/span, so span*k always reaches the field.
		// Field 100, span 110, K=0.8 gives k≈0.909 and TrueField 100; K missing gives k=1 and
		// TrueField 110.
		k = Math.Max(Math.Min(k, 1.0), field / span);
		var trueField = Math.Max(field, span * k);
		var grid = source.Lens.CorrectionMethod == Mm3dLensCorrectionMethod.Linear ||
			source.Lens.MetadataLines.Any(line => line.Equals("[Setting] SOLROVIAXyMethod=Grid", StringComparison.OrdinalIgnoreCase));
		var overrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			["Field"] = F(field),
			["TrueField"] = F(trueField),
			["K"] = F(k),
			["UseCor"] = "1",
			["CorName"] = name,
			["NewLens"] = "0"
		};
		var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			["LensCorMethod"] = grid ? "GDX" : "SCX"
		};
		var references = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			[Path.GetFileName(source.LensPath)] = name + ".lens",
			[Path.GetFileName(source.GridPath)] = name + ".cor"
		};
		// A separate .scx reference is mapped only when the source grid is a different file from
		// the .cor grid.
		if (!string.Equals(source.SourceGridPath, source.GridPath, StringComparison.OrdinalIgnoreCase))
		{
			references[Path.GetFileName(source.SourceGridPath)] = name + ".scx";
		}
		if (source.HasFocusMapping)
		{
			references[Path.GetFileName(source.StfPath)] = name + ".stf";
			references[Path.GetFileName(source.FocusConfigPath)] = name + ".cfg";
		}
		Directory.CreateDirectory(outputDirectory);
		File.WriteAllBytes(Path.Combine(outputDirectory, name + ".cor"), nativeGrid);
		File.WriteAllBytes(Path.Combine(outputDirectory, name + ".scx"), rebasedNativeGrid);
		// The manifest may contain a host-only remarks line after a native line.
		// MM3D stops reading its fixed extended fields at the first non-native
		// key and would then miss a later XY method or correction reference.
		File.WriteAllText(Path.Combine(outputDirectory, name + ".lens"), NativeManifest(File.ReadAllText(source.LensPath), overrides, settings, references, source.Lens.MetadataLines.Any(line => line.StartsWith("[Setting] SOLROVIARemarksBase64=", StringComparison.OrdinalIgnoreCase))), Encoding.Unicode);
		if (source.HasFocusMapping)
		{
			// This File.Copy overwrites an existing .stf in the output directory, like the .cor,
			// .scx and .lens writes above.
			File.Copy(source.StfPath, Path.Combine(outputDirectory, name + ".stf"), true);
			var focusText = File.ReadAllText(source.FocusConfigPath);
			var rewrittenFocusText = RewriteSiblingReferences(focusText, references);
			// When no reference changed, the file is copied byte for byte, which keeps its
			// original encoding.
			if (focusText == rewrittenFocusText)
			{
				File.Copy(source.FocusConfigPath, Path.Combine(outputDirectory, name + ".cfg"), true);
			}
			else
			{
				// MM3D's document Focus Lens chooser uses a path-aware ASCII
				// field reader, while its supplemental loader independently
				// derives sibling paths with the user code page.  UTF-8 may
				// look correct on this host but become invalid on an ASCII or
				// CP1252 Windows image; refuse rather than writing a native
				// file that can silently load a different path.
				var ascii = Encoding.GetEncoding("us-ascii", EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
				try
				{
					File.WriteAllBytes(Path.Combine(outputDirectory, name + ".cfg"), ascii.GetBytes(rewrittenFocusText));
				}
				catch (EncoderFallbackException exception)
				{
					throw new InvalidDataException("此 CFG 的文件引用使用 ASCII 编码，当前名称不能无损写入。请用英文或数字名称导出此镜头档。", exception);
				}
			}
		}
		// Re-reading the written .lens makes the returned package describe the files on disk, not
		// the in-memory settings.
		var reloaded = Mm3dLensPackageService.Inspect(Path.Combine(outputDirectory, name + ".lens"), false);
		// MM3D always uses a circular X²+Y² field, even for a rectangular
		// writing-area declaration.  If a host extension maps to a different
		// correction interval, refuse to write a misleading native approximation.
		if (Math.Abs(reloaded.Lens.CoordinateSpanMm - span) > Math.Max(1, span) * 1e-12) throw new InvalidDataException("原生字段无法准确表达当前校正坐标跨度。");
		return reloaded;
	}

	internal static string ValidateNativeName(string name)
	{
		name = name?.Trim()!;
		// The stem is the text before the first dot, so "nul.lens" and "COM1.x" are rejected.
		// "COM10" is allowed because its stem has five characters.
		var stem = name?.Split('.')[0].ToUpperInvariant();
		// A null name trims to null and fails the whitespace check, so callers get
		// InvalidDataException rather than NullReferenceException.
		if (string.IsNullOrWhiteSpace(name) || name.Length > 160 || name.Any(char.IsControl) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name == "." || name == ".." || name!.EndsWith('.') || stem is "CON" or "PRN" or "AUX" or "NUL" || (stem?.Length == 4 && (stem.StartsWith("COM", StringComparison.Ordinal) || stem.StartsWith("LPT", StringComparison.Ordinal)) && stem[3] is >= '0' and <= '9'))
			throw new InvalidDataException("镜头名称不能用作 MM3D 文件名，请改用有效名称后导出。");
		return name!;
	}

	private static string RewriteSiblingReference(string line, Dictionary<string, string> references)
	{
		var trimmed = line.Trim();
		if (trimmed.StartsWith(';') || trimmed.StartsWith('#'))
		{
			return line;
		}
		var separator = line.IndexOf('=');
		// Lines without '=', or starting with '=', carry no key and pass through unchanged.
		if (separator <= 0)
		{
			return line;
		}
		var key = line[..separator].Trim();
		if (key.Equals("Remark", StringComparison.OrdinalIgnoreCase) ||
			key.Equals("Remarks", StringComparison.OrdinalIgnoreCase) ||
			key.Equals("SOLROVIARemarksBase64", StringComparison.OrdinalIgnoreCase))
		{
			return line;
		}
		var value = line[(separator + 1)..].Trim();
		if (references.TryGetValue(value, out var replacement))
		{
			// A native CFG/LENS reference is a single un-quoted basename.
			// Rewrite only such an exact reference; never paste an entire displayed
			// host path into a native path field, where MM3D treats it as bytes.
			return line[..(separator + 1)] + replacement;
		}
		// Pairs whose old and new names are equal are skipped, so an unrenamed file never triggers
		// this rejection.
		if (references.Any(pair =>
				!pair.Key.Equals(pair.Value, StringComparison.OrdinalIgnoreCase) &&
				value.Contains(pair.Key, StringComparison.OrdinalIgnoreCase)))
		{
			// A path embedded in a sentence is not a native filename reference;
			// substituting one here would silently preserve the original path.
			throw new InvalidDataException("镜头包含不能等价重命名的文件引用：" + line[..separator].Trim() + "=" + value + "。原文件保留，请检查该引用。");
		}
		return line;
	}

	private static string RewriteSiblingReferences(string text, Dictionary<string, string> references)
	{
		// The pattern matches only line content, so line endings and blank lines stay as they
		// were.
		return Regex.Replace(text, @"(?m)^[^\r\n]+", match => RewriteSiblingReference(match.Value, references));
	}

	private static double ReadK(Mm3dLensConfig lens)
	{
		var metadata = lens.MetadataLines.FirstOrDefault(line => line.StartsWith("[config] K=", StringComparison.OrdinalIgnoreCase));
		// A missing, unparseable, non-finite or non-positive K falls back to 1.
		return metadata is not null && double.TryParse(metadata["[config] K=".Length..], NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) && double.IsFinite(parsed) && parsed > 0 ? parsed : 1;
	}

	/// <summary>
	/// "R" with the invariant culture round-trips the double and always uses '.' as the decimal
	/// separator.
	/// </summary>
	private static string F(double value) => value.ToString("R", CultureInfo.InvariantCulture);

	private static string NativeManifest(string text, Dictionary<string, string> config, Dictionary<string, string> setting, Dictionary<string, string> references, bool updatedRemarks)
	{
		var output = new StringBuilder();
		var section = string.Empty;
		var writtenConfig = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		var writtenSetting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		// Appends the overrides not yet written to the end of the current section, before the next
		// header. Sections other than config and Setting receive nothing.
		void Flush()
		{
			var values = section.Equals("config", StringComparison.OrdinalIgnoreCase) ? config : section.Equals("Setting", StringComparison.OrdinalIgnoreCase) ? setting : null;
			var written = section.Equals("config", StringComparison.OrdinalIgnoreCase) ? writtenConfig : writtenSetting;
			if (values is not null)
			{
				// Preserve the file's own section placement and order, so MM3D
				// receives native extension keys where its parser expects them.
				foreach (var item in values)
				{
					if (written.Add(item.Key))
					{
						output.Append(item.Key).Append('=').Append(item.Value).Append("\r\n");
					}
				}
			}
		}

		var foundConfig = false;
		var foundSetting = false;
		using var reader = new StringReader(text);
		string? original;
		while ((original = reader.ReadLine()) is not null)
		{
			var trimmed = original.Trim();
			if (trimmed.StartsWith('[') && trimmed.EndsWith(']'))
			{
				// Header lines have no key, so after Flush they fall through to the unchanged-line
				// output below.
				Flush();
				section = trimmed[1..^1].Trim();
				foundConfig |= section.Equals("config", StringComparison.OrdinalIgnoreCase);
				foundSetting |= section.Equals("Setting", StringComparison.OrdinalIgnoreCase);
			}
			var separator = trimmed.IndexOf('=');
			var key = separator > 0 ? trimmed[..separator].Trim() : string.Empty;
			// The host extensions are always canonical.  Any pre-existing
			// host-only annotation in the manifest must not survive beside the
			// host key that will be accepted, otherwise host and native readers
			// are attached to different names.
			if (key.StartsWith("SOLROVIA", StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}
			if (updatedRemarks && (section.Equals("config", StringComparison.OrdinalIgnoreCase) || section.Equals("Setting", StringComparison.OrdinalIgnoreCase)) && (key.Equals("Remark", StringComparison.OrdinalIgnoreCase) || key.Equals("Remarks", StringComparison.OrdinalIgnoreCase)))
			{
				continue;
			}
			var values = section.Equals("config", StringComparison.OrdinalIgnoreCase) ? config : section.Equals("Setting", StringComparison.OrdinalIgnoreCase) ? setting : null;
			var written = section.Equals("config", StringComparison.OrdinalIgnoreCase) ? writtenConfig : writtenSetting;
			// A repeated override key is dropped after its first occurrence, even when it is not
			// rewritten.
			if (values is not null && values.TryGetValue(key, out var replacement))
			{
				// A line may be repeated inside a section; the canonical new
				// record physically replaces the first, never a duplicate.
				if (written.Add(key))
				{
					output.Append(key).Append('=').Append(replacement).Append("\r\n");
				}
				continue;
			}
			// Every line is re-ended with CRLF, whatever the source used.
			output.Append(RewriteSiblingReference(original, references)).Append("\r\n");
		}
		Flush();
		// If the only transferred body contained no sections at all, do not
		// leave the inserted host keys as bare lines without their native
		// semantic parent sections.
		if (!foundConfig)
		{
			output.Append("[config]\r\n");
			section = "config";
			Flush();
		}
		if (!foundSetting)
		{
			output.Append("[Setting]\r\n");
			section = "Setting";
			Flush();
		}
		return output.ToString();
	}
}

internal static class Mm3dWorkspaceLayout
{
	internal static LayoutAnchorablePane? PlacePenInInspector(
		LayoutPanel? root,
		LayoutAnchorable? pen,
		LayoutAnchorable? properties)
	{
		// Returns null, with no layout change, unless Properties sits unfloated in a pane inside a
		// vertical group directly under a horizontal root.
		if (root?.Orientation != Orientation.Horizontal ||
			pen is null || properties is null ||
			pen.IsFloating || properties.IsFloating ||
			properties.Parent is not LayoutAnchorablePane inspectorPane ||
			inspectorPane.Parent is not LayoutAnchorablePaneGroup inspectorGroup ||
			inspectorGroup.Orientation != Orientation.Vertical ||
			!ReferenceEquals(inspectorGroup.Parent, root) ||
			pen.Parent is not LayoutAnchorablePane penSourcePane)
		{
			return null;
		}
		if (ReferenceEquals(penSourcePane, inspectorPane))
		{
			return inspectorPane;
		}

		// Only an endpoint host is allowed to be promoted.  Never take the Pen
		// away from a Properties or workflow tool the user chose to share.
		if (!ReferenceEquals(penSourcePane.Parent, root))
		{
			if (penSourcePane.Parent is not LayoutAnchorablePaneGroup ||  ReferenceEquals(penSourcePane.Parent.Parent, root) is false ||
				!penSourcePane.Parent.Descendents().OfType<LayoutAnchorable>().All(item => item.ContentId is "Engraving" or "NormalThreeDWorkflow"))
			{
				return null;
			}
		}

		var originalGroup = penSourcePane.Parent as ILayoutGroup;
		// The pen leaves its old pane before joining the inspector pane, so it never has two
		// parents.
		_ = penSourcePane.Children.Remove(pen);
		inspectorPane.Children.Add(pen);
		// An emptied pane is removed, and then its group if that is also empty, so no blank
		// docking area remains.
		if (penSourcePane.ChildrenCount == 0)
		{
			originalGroup?.RemoveChild(penSourcePane);
		}
		// An empty supplied pane pair (now normalized) also disappears.
		if (originalGroup is LayoutAnchorablePaneGroup emptiedGroup && emptiedGroup.ChildrenCount == 0)
		{
			(emptiedGroup.Parent as ILayoutGroup)?.RemoveChild(emptiedGroup);
		}
		pen.IsSelected = true;
		return inspectorPane;
	}
}

internal sealed class MultiFileCc3dOutputObserver
{
	private readonly TELVIBEX.Core.Diagnostics.ProductionLogWorkpieceSession? _workpiece;
	private readonly TELVIBEX.Core.Diagnostics.ProductionLogWorkpieceSession.OutputObserver? _objects;
	private TELVIBEX.Core.Laser.MarkOutputAttribution? _output;
	private readonly object _gate = new();
	private readonly Stopwatch _clock = new();
	private bool _confirmed;
	private bool _sealed;
	private bool _layerSkipped;
	private bool _empty;

	/// <summary>
	/// Any logging failure is traced and swallowed. If construction fails, the session fields may
	/// stay null and later calls only update local state.
	/// </summary>
	internal MultiFileCc3dOutputObserver(TELVIBEX.Core.CoreContext? context, long initialCount)
	{
		if (context is null) return;
		try
		{
			_workpiece = new TELVIBEX.Core.Diagnostics.ProductionLogWorkpieceSession(context, initialCount);
			_objects = _workpiece.ObserveExecution(0);
		}
		catch (Exception exception)
		{
			System.Diagnostics.Trace.TraceError("Multi-file production log: " + exception);
		}
	}
	internal bool Confirmed { get { lock (_gate) return _confirmed; } }
	internal TELVIBEX.Core.Laser.MarkOutputAttribution? Output { get { lock (_gate) return _output; } }
	internal bool LayerSkipped { get { lock (_gate) return _layerSkipped; } }
	internal bool Empty { get { lock (_gate) return _empty; } }
	/// <summary>
	/// Once confirmed or sealed, the clock is not restarted, so the recorded time covers only the
	/// run that was confirmed.
	/// </summary>
	internal void StartClock() { lock (_gate) { if (!_sealed && !_confirmed) _clock.Start(); } }
	internal void ObserveOutput(TELVIBEX.Core.Laser.MarkOutputAttribution? output)
	{
		lock (_gate)
		{
			// A null output is ignored, so the last non-null attribution is kept.
			if (_sealed || output is null) return;
			_output = output;
			try { _objects?.ObserveOutput(output); }
			catch (Exception exception) { System.Diagnostics.Trace.TraceError("Multi-file object log: " + exception); }
		}
	}
	internal void ConfirmCopies(long copies)
	{
		lock (_gate)
		{
			// Only the first positive confirmation counts. It is logged as one completed copy,
			// whatever the value of copies.
			if (_sealed || _confirmed || copies <= 0) return;
			_confirmed = true;
			_clock.Stop();
			try { _workpiece?.CompleteCopies(1, _clock.Elapsed); _objects?.ConfirmCopies(1); }
			catch (Exception exception) { System.Diagnostics.Trace.TraceError("Multi-file completion log: " + exception); }
		}
	}
	internal void ObserveLayerSkip() { lock (_gate) { if (!_sealed) _layerSkipped = true; } }
	internal void ObserveEmpty() { lock (_gate) { if (!_sealed) _empty = true; } }
	/// <summary>
	/// After Seal, every observation and confirmation becomes a no-op under the same lock.
	/// </summary>
	internal void Seal() { lock (_gate) { _sealed = true; _clock.Stop(); } }
}
internal sealed class MultiFileCc3dPreparedRun : IDisposable
{
	internal required TELVIBEX.Laser.Protocol.CC3D.CC3DExecutionRequest Request { get; init; }
	internal required Func<INormalThreeDCc3dExecutor, IDisposable?, CancellationToken, MultiFileCc3dOutputObserver, Task<bool>> ExecuteOrderedAsync { get; init; }
	internal required Func<string> ReadSafetyFailure { get; init; }
	internal required Func<IDisposable?, CancellationToken, Task> RecheckBeforeOutputAsync { get; init; }
	internal required Action ValidateOwner { get; init; }
	internal required Action<Action<long>> BindCopyCompleted { get; init; }
	internal required Func<Exception?> ReadOriginFailure { get; init; }
	internal required long InitialCount { get; init; }
	internal required int StartDelayMilliseconds { get; init; }
	internal required int EndDelayMilliseconds { get; init; }
	internal required Func<Task> CommitSuccessfulMarkAsync { get; init; }
	internal required Action DisposePreparation { get; init; }
	internal required TELVIBEX.Core.Laser.AutoTextMarkingState? AutoText { get; init; }
	internal required TELVIBEX.Core.Laser.AutoRotateHatchMarkingState? AutoHatch { get; init; }
	public void Dispose()
	{
		// finally makes DisposePreparation run even when disposing AutoText throws.
		try { AutoText?.Dispose(); }
		finally { DisposePreparation?.Invoke(); }
	}
}
