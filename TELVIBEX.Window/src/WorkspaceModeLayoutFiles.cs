/*
 * Manages the saved docking layout files for the 2D and 3D workspace modes under
 * WindowLayouts\SOLROVIA in local app data. InitializeDirectory copies files over from the older
 * WindowLayouts folder, but only while neither mode file exists yet, and then backs each layout up
 * once into BeforeMm3d. ResolveReadName picks which layout stem to load, with fallbacks. The two
 * Prepare methods rewrite layout XML in place, before a restore or before saving a snapshot, by
 * moving some anchorables into the root's Hidden section and deleting others.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace TELVIBEX.Window;

/// <summary>Selects layout files without making either dimensionality require the other's layout state.</summary>
internal static class WorkspaceModeLayoutFiles
{
    internal const string TwoD = "Current2D";
    internal const string ThreeD = "Current3D";
    /// <summary>Existing pre-mode release snapshot used by the one-way migration.</summary>
    internal const string Legacy = "Current";

    /// <summary>
    /// true gives "Current3D", false gives "Current2D"; only these two count as mode layouts, so
    /// Legacy and "Default" do not.
    /// </summary>
    internal static string Name(bool threeD) => threeD ? ThreeD : TwoD;
    internal static bool IsModeLayout(string name) => name is TwoD or ThreeD;

    /// <summary>
    /// For example, a base of &lt;base&gt; gives &lt;base&gt;\WindowLayouts\SOLROVIA.
    /// </summary>
    internal static string DirectoryPath(string localAppDataDirectory) =>
        Path.Combine(localAppDataDirectory, "WindowLayouts", "SOLROVIA");

    /// <summary>Copies the earlier layout files once and keeps a backup of the mode layout files.</summary>
    internal static void InitializeDirectory(string localAppDataDirectory)
    {
        var legacyDirectory = Path.Combine(localAppDataDirectory, "WindowLayouts");
        var directory = DirectoryPath(localAppDataDirectory);
        // Decided before the directory is created, and true only when both mode files are absent,
        // so once either exists no later call copies anything.
        var firstMigration = !File.Exists(Path.Combine(directory, Name(false) + ".xml")) &&
            !File.Exists(Path.Combine(directory, Name(true) + ".xml"));
        Directory.CreateDirectory(directory);
        if (firstMigration)
            foreach (var stem in new[] { Legacy, TwoD, ThreeD })
            {
                var source = Path.Combine(legacyDirectory, stem + ".xml");
                var target = Path.Combine(directory, stem + ".xml");
                // Existing targets are never overwritten, and missing sources are skipped.
                if (File.Exists(source) && !File.Exists(target)) File.Copy(source, target);
            }
        // Back up each layout file once, never overwriting an existing backup.
        var backup = Path.Combine(directory, "BeforeMm3d");
        // Runs on every call, and the backup folder is created only when a file actually needs
        // copying.
        foreach (var stem in new[] { Legacy, TwoD, ThreeD })
        {
            var source = Path.Combine(directory, stem + ".xml");
            var target = Path.Combine(backup, stem + ".xml");
            if (!File.Exists(source) || File.Exists(target)) continue;
            Directory.CreateDirectory(backup);
            File.Copy(source, target);
        }
    }

    /// <summary>
    /// Returns a file stem, not a path: the mode file if present, else "Current", else "Default"
    /// without checking that a Default file exists. For example, 3D with only Current.xml present
    /// returns "Current".
    /// </summary>
    internal static string ResolveReadName(string directory, bool threeD)
    {
        var preferred = Name(threeD);
        if (File.Exists(Path.Combine(directory, preferred + ".xml"))) return preferred;
        if (File.Exists(Path.Combine(directory, Legacy + ".xml"))) return Legacy;
        return "Default";
    }

    /// <summary>Hides the workflow tool and drops floating windows left without content.</summary>
    internal static void PrepareSurfaceToolsForRestore(XDocument xml)
    {
        // A document with no root element is rejected instead of being restored as an empty
        // layout.
        var root = xml.Root ?? throw new InvalidDataException("Missing docking layout root.");
        // An existing Hidden child of the root is reused; a new one is created only when a
        // matching anchorable is found, so layouts without the workflow tool are left unchanged.
        var hidden = root.Elements().FirstOrDefault(element => element.Name.LocalName == "Hidden");
        // ToArray collects the matches first, because the loop removes and re-adds elements while
        // the lazy Descendants query would otherwise still be walking the tree.
        foreach (var anchorable in root.Descendants()
            .Where(element => element.Name.LocalName == "LayoutAnchorable")
            .Where(element => (string?)element.Attribute("ContentId") == "NormalThreeDWorkflow")
            .ToArray())
        {
            // The new element takes the root's namespace so it sits in the same schema as the rest
            // of the layout.
            if (hidden is null) root.Add(hidden = new XElement(root.Name.Namespace + "Hidden"));
            anchorable.Remove();
            // Clearing these flags keeps the hidden tool from being restored as the selected or
            // active pane.
            anchorable.SetAttributeValue("IsSelected", false);
            anchorable.SetAttributeValue("IsActive", false);
            hidden.Add(anchorable);
        }
        // Moving anchorables to Hidden can leave a floating window empty; only windows with no
        // anchorable or document left anywhere inside are removed.
        foreach (var floatingWindow in root.Descendants()
            .Where(element => element.Name.LocalName == "LayoutAnchorableFloatingWindow")
            .ToArray())
            if (!floatingWindow.Descendants().Any(element =>
                element.Name.LocalName is "LayoutAnchorable" or "LayoutDocument"))
                floatingWindow.Remove();
    }

    /// <summary>
    /// Runs for every snapshot name: first it strips toolbar and side-dock anchorables, then, for
    /// mode layouts only, it moves the 3D control and workflow tool to Hidden in the same way as
    /// the restore preparation.
    /// </summary>
    internal static void PrepareSnapshot(XDocument xml, string name)
    {
        // Toolbar and side docks are left out of the snapshot.
        foreach (var anchorable in xml.Descendants().Where(element => element.Name.LocalName == "LayoutAnchorable").ToArray())
        {
            // A missing ContentId becomes an empty string, which matches neither prefix, so that
            // anchorable is kept.
            var id = (string?)anchorable.Attribute("ContentId") ?? "";
            if (id.StartsWith("ToolbarDock_", StringComparison.Ordinal) ||
                id.StartsWith("SideDock_", StringComparison.Ordinal)) anchorable.Remove();
        }
        // Legacy, "Default" and other non-mode names keep their 3D control and workflow tool where
        // they are.
        if (!IsModeLayout(name)) return;
        var root = xml.Root ?? throw new InvalidDataException("Missing docking layout root.");
        var hidden = root.Elements().FirstOrDefault(element => element.Name.LocalName == "Hidden");
        foreach (var anchorable in root.Descendants()
            .Where(element => element.Name.LocalName == "LayoutAnchorable")
            .Where(element => (string?)element.Attribute("ContentId") == "ThreeDControl" ||
                (string?)element.Attribute("ContentId") == "NormalThreeDWorkflow")
            .ToArray())
        {
            if (hidden is null) root.Add(hidden = new XElement(root.Name.Namespace + "Hidden"));
            anchorable.Remove();
            anchorable.SetAttributeValue("IsSelected", false);
            anchorable.SetAttributeValue("IsActive", false);
            hidden.Add(anchorable);
        }
    }
}
