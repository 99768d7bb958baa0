using System.Collections.Generic;
using System.Reflection;
using System.Resources;
using System.Text.RegularExpressions;
using TELVIBEX.Resources.Localization;
using Xunit;

namespace TELVIBEX.Tests.Resources;

// The resources that views load by pack URI or take whole from Strings. WPF does not run here: the
// built assemblies' .g.resources are read as WPF reads them (lower-case part names, XAML as BAML).
public class PackResourceTests
{
    private static readonly Regex PackUri = new(@"^(?:pack://application:,,,)?/([^;/]+);component/(.+)$", RegexOptions.IgnoreCase);

    private static HashSet<string> Parts(string assemblyName)
    {
        using var stream = Assembly.Load(assemblyName).GetManifestResourceStream(assemblyName + ".g.resources");
        Assert.NotNull(stream);
        using var reader = new ResourceReader(stream);
        var parts = new HashSet<string>();
        var entry = reader.GetEnumerator();
        while (entry.MoveNext())
            parts.Add((string)entry.Key);
        return parts;
    }

    [Fact]
    public void EveryPackUriTheCodeNamesResolves()
    {
        var uris = new List<string>
        {
            // ThemeInfo(SourceAssembly): WPF takes the default styles (ValueEditBox, Dialog) from here.
            "/TELVIBEX.Presentation;component/themes/generic.xaml",
            "pack://application:,,,/TELVIBEX.Presentation;component/Themes/Styles.xaml",
            "pack://application:,,,/TELVIBEX.Resources;component/Icons/App/App-MivaNoLogo.png",
            "/TELVIBEX;component/Window/SystemParameters/SystemParamStyles.xaml",
            "/TELVIBEX;component/Window/MainWindow/MachiningPanelStyles.xaml",
        };
        // LaserWiringGuideView.BuildDiagramUri: the Chinese pack at the root, every other under Enu/.
        foreach (var language in new[] { "", "Enu/" })
            foreach (var series in new[] { "CS2D", "CC2D" })
                foreach (var laser in new[] { "Fiber", "UV", "CO2" })
                    uris.Add($"pack://application:,,,/TELVIBEX.Resources;Component/Visual/{language}Wiring-{series}-{laser}.png");

        var parts = new Dictionary<string, HashSet<string>>();
        foreach (var uri in uris)
        {
            var match = PackUri.Match(uri);
            Assert.True(match.Success, uri);
            var assembly = match.Groups[1].Value;
            if (!parts.ContainsKey(assembly)) parts[assembly] = Parts(assembly);
            var part = Regex.Replace(match.Groups[2].Value.ToLowerInvariant(), @"\.xaml$", ".baml");
            Assert.True(parts[assembly].Contains(part), uri);
        }
    }

    [Fact]
    public void FileDialogFiltersTakenFromStringsArePatterns()
    {
        // The keys whose text the code hands whole to a file dialog's Filter, which refuses a
        // value without description|pattern pairs.
        foreach (var key in new[]
                 {
                     "ThreeD_Filter_Grayscale", "ThreeD_Filter_Stl", "ReliefVm_Filter_PhotoFiles", "VectorShape_FileFilter",
                     "ThreeDWorkflow_ExportTrajectoryFilter", "ProdLog_FileFilter", "MultiFile_Filter_Manifest",
                     "MultiFile_Filter_MarkFiles", "ThreeDCal_ProfileJsonFilter", "AtHistory_Filter",
                 })
        {
            var pairs = Tr.T(key).Split('|');
            Assert.True(pairs.Length >= 2 && pairs.Length % 2 == 0, key);
            for (var index = 1; index < pairs.Length; index += 2)
                Assert.StartsWith("*.", pairs[index]);
        }
    }
}
