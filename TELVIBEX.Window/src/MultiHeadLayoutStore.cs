/*
 * Loads, saves and checks the multi-head layout settings, and keeps a workspace's limit rectangle
 * in step with them. While an enabled tiled layout yields a valid area, the rectangle is set to
 * that area and the earlier rectangle is kept per workspace. Once that stops holding, the earlier
 * rectangle is restored and forgotten. Save persists a normalized copy, resynchronizes the current
 * workspace, then raises LayoutChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Core;
using TELVIBEX.Core.Laser;
using TELVIBEX.Interaction;
using System.Runtime.CompilerServices;
namespace TELVIBEX.Window
{
    internal static class MultiHeadLayoutStore
    {
        internal const string SettingsKey = "MultiHeadLayout";
        /// <summary>
        /// Weakly keyed by workspace, so a stored rectangle does not keep a discarded workspace
        /// alive. Each entry holds a center and size, not an origin.
        /// </summary>
        private static readonly ConditionalWeakTable<Workspace, PreviousWorkArea> PreviousWorkAreas = new ConditionalWeakTable<Workspace, PreviousWorkArea>();
        internal static event Action LayoutChanged;
        /// <summary>
        /// Returns true only when the rectangle actually changed. A positive, finite normalFieldMm
        /// replaces the saved width and height with a square of that side.
        /// </summary>
        internal static bool SynchronizeWorkspace(Workspace workspace, MultiHeadLayoutSettings settings, double? normalFieldMm = null)
        {
            if (workspace == null) return false;
            var area = settings?.Enabled == true && settings.Layout?.OperationMode == MultiHeadOperationMode.Tiled
                ? MultiHeadWorkAreaCalculator.Get(settings.Layout) : null;
            // A non-finite or non-positive area falls through to the restore path, as if the
            // layout were off.
            if (area.HasValue && double.IsFinite(area.Value.WidthMm) && double.IsFinite(area.Value.HeightMm) && area.Value.WidthMm > 0 && area.Value.HeightMm > 0)
            {
                var currentArea = area.Value;
                // Snapshot only on first entry, so later syncs keep the pre-tiling rectangle
                // instead of overwriting it with the tiled one.
                if (!PreviousWorkAreas.TryGetValue(workspace, out _))
                    PreviousWorkAreas.Add(workspace, new PreviousWorkArea
                    {
                        CenterX = workspace.LimitRectCenterX, CenterY = workspace.LimitRectCenterY,
                        Width = workspace.LimitRectWidth, Height = workspace.LimitRectHeight
                    });
                if (normalFieldMm is > 0 && double.IsFinite(normalFieldMm.Value) && PreviousWorkAreas.TryGetValue(workspace, out var previousField))
                    previousField.Width = previousField.Height = normalFieldMm.Value;
                return SetWorkArea(workspace, currentArea.MinX, currentArea.MinY, currentArea.WidthMm, currentArea.HeightMm);
            }
            // With no snapshot there is nothing to undo.
            if (!PreviousWorkAreas.TryGetValue(workspace, out var previous)) return false;
            if (normalFieldMm is > 0 && double.IsFinite(normalFieldMm.Value))
                previous.Width = previous.Height = normalFieldMm.Value;
            PreviousWorkAreas.Remove(workspace);
            // The saved center converts back to an origin: center (10, 20) with a 110 mm field
            // gives origin (-45, -35).
            return SetWorkArea(workspace, previous.CenterX - previous.Width / 2,
                previous.CenterY - previous.Height / 2, previous.Width, previous.Height);
        }
        /// <summary>
        /// The origin is compared with a 1e-8 tolerance, but the sizes must match exactly;
        /// unchanged input returns false and leaves the workspace alone.
        /// </summary>
        private static bool SetWorkArea(Workspace workspace, double x, double y, double width, double height)
        {
            if (Math.Abs(workspace.LimitRectOriginX - x) <= 1e-8
                && Math.Abs(workspace.LimitRectOriginY - y) <= 1e-8
                && workspace.LimitRectWidth == width
                && workspace.LimitRectHeight == height) return false;
            workspace.LimitRectWidth = width;
            workspace.LimitRectHeight = height;
            workspace.LimitRectOriginX = x;
            workspace.LimitRectOriginY = y;
            return true;
        }
        private sealed class PreviousWorkArea
        {
            internal double CenterX, CenterY, Width, Height;
        }
        /// <summary>
        /// Missing settings yield defaults. A null layout or head list is replaced and null heads
        /// are dropped before a clone is returned.
        /// </summary>
        public static MultiHeadLayoutSettings Load()
        {
            var settings = AppContext.Current?.LoadLocalSettings<MultiHeadLayoutSettings>(SettingsKey)
                ?? new MultiHeadLayoutSettings();
            settings.Layout ??= new MultiHeadLayout();
            settings.Layout.Heads ??= new System.Collections.Generic.List<MultiHeadDefinition>();
            settings.Layout.Heads.RemoveAll(head => head == null);
            return settings.DeepClone();
        }
        public static void Save(MultiHeadLayoutSettings settings)
        {
            if (settings == null) return;
            // Works on a clone, so the caller's object stays unnormalized; DeepClone guarantees a
            // non-null Layout here.
            var copy = settings.DeepClone();
            copy.Layout.Heads ??= new System.Collections.Generic.List<MultiHeadDefinition>();
            copy.Layout.Heads.RemoveAll(head => head == null);
            AppContext.Current?.SaveLocalSettings(SettingsKey, copy);
            SynchronizeWorkspace(InteractiveContext.Current?.WorkspaceController?.Workspace, copy);
            LayoutChanged?.Invoke();
        }
        /// <summary>
        /// True only when the enabled heads' board IDs equal the given non-blank IDs as a
        /// case-insensitive multiset. Heads {"B","a"} match boards {"A","b"}, but an extra board or
        /// a repeated ID does not.
        /// </summary>
        public static bool HasEnabledLayoutFor(System.Collections.Generic.IReadOnlyList<string> boardIds)
        {
            var settings = Load();
            if (!settings.Enabled)
                return false;
            var configured = (settings.Layout.Heads ?? new System.Collections.Generic.List<MultiHeadDefinition>())
                .Where(head => head?.Enabled == true)
                .Select(head => head.StableBoardId)
                .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            var actual = (boardIds ?? Array.Empty<string>())
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            return configured.Length > 0 && configured.SequenceEqual(actual, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Unlike HasEnabledLayoutFor, this needs at least two distinct non-blank enabled IDs and
        /// allows extra online boards; it only requires each configured ID to be online.
        /// </summary>
        public static bool IsEnabledForOnlineBoards(MultiHeadLayoutSettings settings, IEnumerable<string> onlineBoardIds)
        {
            if (settings?.Enabled != true)
                return false;
            var configured = (settings.Layout?.Heads ?? new List<MultiHeadDefinition>())
                .Where(head => head?.Enabled == true)
                .Select(head => head.StableBoardId)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (configured.Length < 2)
                return false;

            var online = new HashSet<string>((onlineBoardIds ?? Array.Empty<string>())
                .Where(id => !string.IsNullOrWhiteSpace(id)), StringComparer.OrdinalIgnoreCase);
            return configured.All(online.Contains);
        }
    }
}
