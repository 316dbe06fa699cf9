/*
 * Exercises finding an existing Reloaded-II install through its settings json and finding the game
 * exe through Steam's library list. Setting the static ConfigOverride makes ConfigPath point at a
 * temp file, which the test then writes.
 */
using Xunit;

namespace P5RAccessInstaller.Tests;

public class ReloadedTests
{
    [Fact]
    public void FindExistingReadsReloadedSettingsAndDropsAGoneLauncher()
    {
        string dir = TestFiles.TempDir();
        string launcher = Path.Combine(dir, "Reloaded-II.exe");
        File.WriteAllText(launcher, "");
        ReloadedSetup.ConfigOverride = Path.Combine(dir, "ReloadedII.json");
        File.WriteAllText(ReloadedSetup.ConfigPath, System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["LauncherPath"] = launcher, ["ModConfigDirectory"] = Path.Combine(dir, "M"), ["ApplicationConfigDirectory"] = Path.Combine(dir, "A"),
        }));

        // The launcher's folder is expected as the Reloaded root, alongside the mod and app config
        // folders taken from the json.
        Assert.Equal(new ReloadedInfo(dir, Path.Combine(dir, "M"), Path.Combine(dir, "A"), launcher), ReloadedSetup.FindExisting());
        File.Delete(launcher);
        // Once the launcher file is gone, FindExisting gives null, yet ConfigExists stays true
        // because the json is still there.
        Assert.Null(ReloadedSetup.FindExisting());
        Assert.True(ReloadedSetup.ConfigExists);
    }

    [Fact]
    public void SteamLocatorFindsTheGameInTheSecondLibrary()
    {
        string steam = TestFiles.TempDir(), library = TestFiles.TempDir();
        Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
        // Library 0 is the Steam folder itself and library 1 the second temp folder; the game
        // exists only in library 1, so the locator must look past the first entry.
        File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"),
            $"\"libraryfolders\"\n{{\n\t\"0\"\n\t{{\n\t\t\"path\"\t\t\"{steam}\"\n\t}}\n\t\"1\"\n\t{{\n\t\t\"path\"\t\t\"{library}\"\n\t}}\n}}\n");
        // Places the exe at steamapps/common/P5R/P5R.exe inside the second library.
        string exe = Path.Combine(Directory.CreateDirectory(Path.Combine(library, "steamapps", "common", "P5R")).FullName, "P5R.exe");
        File.WriteAllText(exe, "");

        Assert.Equal(exe, SteamLocator.FindGameExe(steam));
    }
}
