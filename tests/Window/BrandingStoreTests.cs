/*
 * Round-trips BrandingSettings through a BrandingStore file in a fresh temporary directory. It
 * checks the defaults when no file exists, the refusal of an out-of-range value, and the defaults
 * again after the file is damaged.
 */
using TELVIBEX.Window;
using Xunit;

namespace TELVIBEX.Tests.Window;

public class BrandingStoreTests
{
    [Fact]
    public void SavedBrandingLoadsBackAndADamagedFileGivesTheBuiltInArtwork()
    {
        string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var store = new BrandingStore(Path.Combine(root, BrandingStore.FileName));
        try
        {
            // No file exists yet, so Load returns the defaults, which show the startup screen.
            Assert.True(store.Load().ShowStartup);
            store.Save(new BrandingSettings { LogoFile = "/logo.png", LogoName = "logo.png", ShowStartup = false, StartupSeconds = 7 });

            var loaded = store.Load();
            Assert.Equal("/logo.png", loaded.LogoFile);
            Assert.False(loaded.ShowStartup);
            Assert.Equal(7, loaded.StartupSeconds);
            // Zero startup seconds is refused before anything is written, and the saved 7 still
            // loads.
            Assert.Throws<ArgumentOutOfRangeException>(() => store.Save(new BrandingSettings { StartupSeconds = 0 }));
            Assert.Equal(7, store.Load().StartupSeconds);

            File.WriteAllText(store.FilePath, "{ not json");
            // Unreadable JSON gives the built-in defaults: no logo file and 3 startup seconds.
            Assert.Equal("", store.Load().LogoFile);
            Assert.Equal(3, store.Load().StartupSeconds);
        }
        finally
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }
}
