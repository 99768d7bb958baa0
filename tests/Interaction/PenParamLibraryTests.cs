using System;
using System.IO;
using TELVIBEX.Core.Laser;
using TELVIBEX.Interaction.Tools.Laser;
using Xunit;

namespace TELVIBEX.Tests.Interaction;

public class PenParamLibraryTests : IDisposable
{
    private readonly string _Directory = Path.Combine(Path.GetTempPath(), "materials-" + Guid.NewGuid().ToString("N"));

    public PenParamLibraryTests() => Assert.True(PenParamLibrary.TrySelectDirectory(null, _Directory, out _));

    public void Dispose()
    {
        if (Directory.Exists(_Directory)) Directory.Delete(_Directory, true);
    }

    /// <summary>
    /// A material saved with every pen and object setting is listed and reads back with the same
    /// values; deleting it removes it from the list.
    /// </summary>
    [Fact]
    public void SavedMaterialIsListedReadBackAndDeleted()
    {
        var saved = new EngravingMaterialPreset(EngravingMaterialPreset.DefaultPenValues,
            EngravingMaterialPreset.DefaultObjectValues);

        Assert.True(PenParamLibrary.SaveMaterial("Anodized aluminium", saved));

        Assert.Equal(new[] { "Anodized aluminium" }, PenParamLibrary.EntryNames(true));
        var read = PenParamLibrary.LoadMaterial("Anodized aluminium");
        Assert.NotNull(read);
        Assert.Equal(saved.PenValues, read!.PenValues);
        Assert.Equal(saved.ObjectValues, read.ObjectValues);

        Assert.True(PenParamLibrary.Delete("Anodized aluminium"));
        Assert.Empty(PenParamLibrary.EntryNames(false));
        Assert.False(PenParamLibrary.Delete("Anodized aluminium"));
    }

    /// <summary>
    /// Names that are blank, padded, end with a dot or hold path characters are refused, and an
    /// entry naming a parameter the preset does not know cannot be read.
    /// </summary>
    [Fact]
    public void InvalidNamesAndUnknownParametersAreRefused()
    {
        var preset = new EngravingMaterialPreset(EngravingMaterialPreset.DefaultPenValues);
        foreach (var name in new[] { "", "  ", " steel", "steel.", "a/b", "a\\b" })
        {
            Assert.False(PenParamLibrary.IsValidEntryName(name));
            Assert.False(PenParamLibrary.SaveMaterial(name, preset));
        }

        File.WriteAllText(Path.Combine(_Directory, "Broken.material"), "pen.NoSuchSetting=1");
        Assert.True(PenParamLibrary.Exists("Broken"));
        Assert.Null(PenParamLibrary.LoadMaterial("Broken"));
    }

    /// <summary>
    /// In the sandbox, with no folder chosen in the local settings, the library lives in the
    /// sandbox folder.
    /// </summary>
    [Fact]
    public void SandboxFolderIsUsedWhenNoFolderWasChosen()
    {
        var sandbox = Path.Combine(_Directory, "PenLibrary");
        PenParamLibrary.SetCustomConfigDirectory(sandbox);
        try
        {
            PenParamLibrary.RestoreSavedConfigDirectory(null);
            Assert.Equal(sandbox, PenParamLibrary.LibraryDirectory);
        }
        finally
        {
            PenParamLibrary.SetCustomConfigDirectory(null);
        }
    }
}
