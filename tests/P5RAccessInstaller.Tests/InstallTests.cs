using Xunit;

namespace P5RAccessInstaller.Tests;

public class InstallTests
{
    private readonly string _root = TestFiles.TempDir();
    private readonly string _game = TestFiles.TempDir();
    private readonly TestServer _server;
    private readonly RecordingUi _ui = new();
    private readonly InstallEngine _engine;
    private readonly string _mods;

    private static readonly Dictionary<string, string> Stable = new()
    {
        ["p5r.accessibility/ModConfig.json"] = "{\"ModId\":\"p5r.accessibility\"}",
        ["p5r.accessibility/mod.dll"] = "dll 1.0.0",
        ["p5r.accessibility/Help.txt"] = "help",
        ["p5r.accessibility/Readme.txt"] = "readme",
        ["reloaded.sharedlib.hooks/ModConfig.json"] = "{\"ModVersion\":\"1.0.0\"}",
    };

    public InstallTests()
    {
        _server = new TestServer(_root);
        TestFiles.Release(_root, "manifest.json", _server.Url, "1.0.0", Stable);
        // 1.1.0 changes mod.dll and drops Help.txt.
        var testing = Stable.Where(f => !f.Key.EndsWith("Help.txt")).ToDictionary(f => f.Key, f => f.Value);
        testing["p5r.accessibility/mod.dll"] = "dll 1.1.0";
        TestFiles.Release(_root, "testing.json", _server.Url, "1.1.0", testing);
        CpkWriter.Write(Path.Combine(Directory.CreateDirectory(Path.Combine(_game, "CPK")).FullName, "BASE.CPK"), ("FIELD/DATA", "F001.FBN", [1, 2]));
        CpkWriter.Write(Path.Combine(_game, "CPK", "EN.CPK"), ("INIT", "MYPTABLE.BIN", [3]));
        File.WriteAllText(Path.Combine(_game, "P5R.exe"), "");
        string test = TestFiles.TempDir();
        _engine = new InstallEngine(_ui, new Options { Source = _server.Url, GameExe = Path.Combine(_game, "P5R.exe"), TestDir = test });
        _mods = Path.Combine(test, "Reloaded-II", "Mods");
    }

    private async Task<InstallState> Run(InstallKind kind, Func<InstallState, Manifest?> version)
    {
        var state = await _engine.RefreshAsync(CancellationToken.None);
        Assert.True(await _engine.InstallAsync(state, InstallMode.WithReloaded, InstallEngine.DefaultFolder(InstallMode.WithReloaded, state.GameExe),
            CancellationToken.None, kind, version(state)), string.Join("\n", _ui.Lines));
        return await _engine.RefreshAsync(CancellationToken.None);
    }

    private string Mod(string path) => File.ReadAllText(Path.Combine(_mods, path));

    [Fact]
    public async Task InstallPutsTheModReloadedAndTheGameDataInPlace()
    {
        var state = await Run(InstallKind.Install, s => s.Latest);

        Assert.Equal("1.0.0", state.InstalledVersion);
        Assert.All(Stable, f => Assert.Equal(f.Value, Mod(f.Key)));
        Assert.True(File.Exists(Path.Combine(state.Reloaded!.RootDir, "Reloaded-II.exe")));
        Assert.True(ReloadedSetup.ConfigExists);
        Assert.Contains("\"p5r.accessibility\"", File.ReadAllText(Path.Combine(state.Reloaded.AppsDir, "p5r.exe", "AppConfig.json")));
        Assert.True(File.Exists(Path.Combine(_mods, "p5r.accessibility", "GameData", "BASE", "FIELD", "DATA", "F001.FBN")));
        Assert.Contains("Extracted 2 game files.", _ui.Lines);
    }

    [Fact]
    public async Task UpdateFetchesOnlyWhatChangedOrWasDamagedAndKeepsANewerSharedMod()
    {
        await Run(InstallKind.Install, s => s.Latest);
        File.WriteAllText(Path.Combine(_mods, "p5r.accessibility", "ModConfig.json"), "damaged");
        File.WriteAllText(Path.Combine(_mods, "reloaded.sharedlib.hooks", "ModConfig.json"), "{\"ModVersion\":\"2.0.0\"}");
        _ui.Lines.Clear();

        var state = await Run(InstallKind.Update, s => s.Testing);

        Assert.Equal("1.1.0", state.InstalledVersion);
        Assert.Contains(_ui.Lines, l => l.StartsWith("Downloading 2 files") && l.Contains("ModConfig.json, mod.dll"));
        Assert.Equal("dll 1.1.0", Mod("p5r.accessibility/mod.dll"));
        Assert.Equal(Stable["p5r.accessibility/ModConfig.json"], Mod("p5r.accessibility/ModConfig.json"));
        Assert.False(File.Exists(Path.Combine(_mods, "p5r.accessibility", "Help.txt")));
        Assert.Contains("Removed 1 files this version does not use.", _ui.Lines);
        Assert.Contains("Kept your newer reloaded.sharedlib.hooks 2.0.0: other mods may use it.", _ui.Lines);
        Assert.Contains("The game data is already extracted.", _ui.Lines);
    }

    [Fact]
    public async Task ReinstallFetchesEverythingAndGoingBackRestoresTheOlderRelease()
    {
        await Run(InstallKind.Install, s => s.Testing);
        _ui.Lines.Clear();
        await Run(InstallKind.Reinstall, s => s.Testing);
        Assert.Contains(_ui.Lines, l => l.StartsWith("Downloading 4 files"));
        Assert.Contains("Extracted 2 game files.", _ui.Lines);

        var state = await Run(InstallKind.Update, s => s.Latest);

        Assert.Equal("1.0.0", state.InstalledVersion);
        Assert.All(Stable, f => Assert.Equal(f.Value, Mod(f.Key)));
    }

    [Fact]
    public async Task AFileThatDoesNotMatchTheManifestStopsTheInstall()
    {
        File.WriteAllText(Path.Combine(_root, "1.0.0", "p5r.accessibility", "mod.dll"), "dll 1.0.9");
        var state = await _engine.RefreshAsync(CancellationToken.None);

        Assert.False(await _engine.InstallAsync(state, InstallMode.WithReloaded, InstallEngine.DefaultFolder(InstallMode.WithReloaded, state.GameExe), CancellationToken.None));

        Assert.Contains(_ui.Lines, l => l.StartsWith("Problem: The installation stopped: p5r.accessibility/mod.dll did not download correctly"));
        Assert.False(File.Exists(Path.Combine(_mods, "p5r.accessibility", "mod.dll")));
    }
}
