/*
 * Drives an install or update of the accessibility mod, and of the mod loader it runs under when
 * none is found. RefreshAsync reads the machine and the release source into an InstallState.
 * InstallAsync takes that state back, plans the file changes and shows one summary with sizes and
 * target folders. After a yes it installs the runtimes, sets up the loader, applies the files,
 * registers the game, makes shortcuts and extracts game data. FolderProblem and DefaultFolder are
 * static helpers for the folder picker. DefaultFolder also reads the test folder that the last
 * constructed engine stored.
 */
using System.Diagnostics;
using System.Net.Http;

namespace P5RAccessInstaller;

public sealed class InstallEngine
{
    private readonly IUserInteraction _ui;
    private readonly Options _opt;
    /// <summary>
    /// One client serves every manifest and file download, and any single request may run up to ten
    /// minutes before it times out.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private readonly ReleaseSource _source;
    /// <summary>
    /// Static, so a test folder given to any engine changes what the static DefaultFolder returns
    /// for the rest of the process.
    /// </summary>
    private static string? _testDir;


    public InstallEngine(IUserInteraction ui, Options opt)
    {
        _ui = ui;
        _opt = opt;
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("P5RAccessInstaller/1.0");
        // The mirror address is passed only when the source is the default address; any other
        // source gets null, so it has no fallback.
        _source = new ReleaseSource(opt.Source, _http, opt.Source == "https://mods.example/unseenDesire/" ? "https://mirror.mods.example/unseenDesire/" : null);
        if (opt.TestDir != null)
        {
            _testDir = opt.TestDir;
            // Also points the loader's settings file into the test folder, so a test install
            // leaves the real settings alone.
            ReloadedSetup.ConfigOverride = Path.Combine(opt.TestDir, "ReloadedII.json");
        }
    }


    /// <summary>Why a chosen folder cannot hold a Reloaded II, or null if it can.</summary>
    public static string? FolderProblem(string? folder, string? gameDir)
    {
        // Relative paths and drive-relative ones such as "D:mods" are rejected here. GetFullPath
        // below then only normalizes the path.
        if (string.IsNullOrWhiteSpace(folder) || !Path.IsPathFullyQualified(folder))
        {
            return "Type a full folder path, like D:\\Reloaded-II.";
        }
        // A UNC path such as \\server\share passes the fully-qualified check, so it needs its own
        // test.
        if (folder.StartsWith(@"\\", StringComparison.Ordinal))
        {
            return "Choose a folder on a drive of this PC, not a network folder.";
        }
        // Trimming the trailing backslash makes "D:\Games\" and "D:\Games" compare equal in every
        // check below.
        string full = Path.GetFullPath(folder).TrimEnd('\\');
        // "D:\" trims to "D:", which has length 2, and "D:" plus a backslash equals its root.
        // Either test catches a whole drive.
        if (full.Length <= 2 || string.Equals(full + '\\', Path.GetPathRoot(full), StringComparison.OrdinalIgnoreCase))
        {
            return "Choose a folder, not a whole drive.";
        }
        if (gameDir != null && string.Equals(full, Path.GetFullPath(gameDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
        {
            return "Choose a folder of its own, not the game's folder itself.";
        }
        // Only an exact match is refused. A subfolder such as Documents\Reloaded-II passes, which
        // is what the message suggests.
        foreach (var special in new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.System,
                Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
                Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.Desktop,
                Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.MyDocuments,
                Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData })
        {
            string blocked = Environment.GetFolderPath(special);
            // GetFolderPath returns an empty string for a folder the system lacks, and such
            // entries are skipped.
            if (blocked.Length > 0 && string.Equals(full, blocked.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                return "Choose a folder of its own inside it, like " + Path.Combine(blocked, "Reloaded-II") + ".";
            }
        }
        return null;
    }


    /// <summary>Where setup offers to put things: the root of the game's drive for Reloaded II, beside the game otherwise.</summary>
    public static string DefaultFolder(InstallMode mode, string? gameExe)
    {
        if (_testDir != null)
        {
            // In test mode both choices go under the test folder and the game's location is
            // ignored.
            return Path.Combine(_testDir, mode == InstallMode.WithoutReloaded ? "Unseen Desire" : "Reloaded-II");
        }
        // With no known game, the default falls back to C:\P5R, so the loader is offered
        // C:\Reloaded-II.
        string? gameDir = gameExe != null ? Path.GetDirectoryName(gameExe) : Path.Combine("C:\\", "P5R");
        if (mode != InstallMode.WithoutReloaded)
        {
            // The loader goes to the root of the game's drive. A game at
            // E:\Steam\steamapps\common\P5R\P5R.exe gives E:\Reloaded-II.
            return Path.Combine(Path.GetPathRoot(gameDir) ?? "C:\\", "Reloaded-II");
        }
        return Path.Combine(gameDir!, "Unseen Desire");
    }


    /// <summary>What the current machine holds, for telling a first install from an update and an update from a downgrade.</summary>
    public async Task<InstallState> RefreshAsync(CancellationToken ct)
    {
        string? game = _opt.GameExe ?? SteamLocator.FindGameExe();
        ReloadedInfo? reloaded = ReloadedSetup.FindExisting();
        // The installed version is read from the found loader's Mods folder. It stays null when no
        // loader exists or nothing is installed there.
        string? installed = reloaded != null ? PackageSync.Installed(reloaded.ModsDir)?.Version : null;
        Manifest? latest = null, testing = null;
        string? problem = null;
        try
        {
            latest = await _source.ManifestAsync(ct);
            testing = await _source.TestingAsync(ct);
            // A testing build is offered only when it is strictly newer than the latest release.
            // An equal or older one is dropped.
            if (testing != null && Manifest.ParseVersion(testing.Version) <= Manifest.ParseVersion(latest.Version))
            {
                testing = null;
            }
        }
        catch (Exception ex)
        {
            problem = $"Could not reach {_source.Describe} to get the mod's files ({ex.Message}). Check your internet connection, then open the installer again.";
        }
        return new InstallState(game, reloaded, installed, latest, problem, testing);
    }


    /// <summary>Installs the latest version, or <paramref name="version"/> when another one was chosen.</summary>
    public async Task<bool> InstallAsync(InstallState state, InstallMode mode, string? folder, CancellationToken ct,
        InstallKind kind = InstallKind.Install, Manifest? version = null)
    {
        try
        {
            // Everything Run throws ends here, including a failed manifest fetch. Cancellation is
            // only logged, while other errors reach the user as an error box.
            return await Run(state, mode, folder, kind, version, ct);
        }
        catch (OperationCanceledException)
        {
            _ui.Log("Cancelled.");
            return false;
        }
        catch (Exception ex)
        {
            _ui.Error("The installation stopped", ex.Message);
            return false;
        }
    }


    private async Task<bool> Run(InstallState state, InstallMode mode, string? folder, InstallKind kind, Manifest? chosen, CancellationToken ct)
    {
        string? game = state.GameExe;
        if (game == null || !File.Exists(game))
        {
            _ui.Log("Persona 5 Royal was not found in your Steam libraries. Please choose P5R.exe.");
            game = _ui.BrowseForFile("Choose P5R.exe", "P5R.exe|P5R.exe");
            if (game == null)
            {
                _ui.Log("Cancelled: no game chosen.");
                return false;
            }
        }
        string gameDir = Path.GetDirectoryName(game)!;
        _ui.Log("Game: " + game);
        // Process names carry no extension, so this looks up "P5R".
        if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension("P5R.exe")).Length > 0)
        {
            _ui.Error("The game is running", "Please close Persona 5 Royal first, then press Install again.");
            return false;
        }
        // An explicitly chosen version wins, then the manifest from RefreshAsync, then a fresh
        // fetch when that one had failed.
        Manifest release = chosen ?? state.Latest ?? await _source.ManifestAsync(ct);
        // A reinstall never counts as a downgrade, even when the chosen version is older than the
        // installed one.
        bool downgrade = kind != InstallKind.Reinstall && state.InstalledVersion != null
            && Manifest.ParseVersion(state.InstalledVersion) > Manifest.ParseVersion(release.Version);
        // A Reloaded II already on the machine is reused instead of making a second one in a new folder.
        ReloadedInfo? reloaded = state.Reloaded ?? ReloadedSetup.FindExisting();
        bool newReloaded = reloaded == null;
        // The folder rules apply only when a new loader is to be created. An existing loader keeps
        // its own location.
        if (newReloaded)
        {
            string? problem = FolderProblem(folder, gameDir);
            if (problem != null)
            {
                _ui.Error("Choose another folder", problem);
                return false;
            }
        }
        // A non-empty folder needs a yes unless it already holds Reloaded II's own launcher.
        if (newReloaded && Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder!).Any()
            && !File.Exists(Path.Combine(folder!, "Reloaded-II.exe"))
            && !_ui.AskYesNo("The folder has other files",
                $"{folder} already has other files in it. Reloaded II's files go into it beside them, and a file of the same name is replaced.\n\nUse this folder anyway?"))
        {
            _ui.Log("Cancelled: choose an empty folder or a new one.");
            return false;
        }
        // A settings file left from a Reloaded II that is gone is replaced only after asking.
        if (newReloaded && ReloadedSetup.ConfigExists
            && !_ui.AskYesNo("Reloaded II's settings", $"Reloaded II's settings file exists but names a Reloaded that is gone:\n{ReloadedSetup.ConfigPath}\n\nReplace it with the new Reloaded II in {folder}?"))
        {
            _ui.Log("Cancelled: Reloaded II's settings were left as they are.");
            return false;
        }
        // With a new loader, the Mods folder is planned inside the chosen folder before that
        // loader exists.
        string modsDir = reloaded?.ModsDir ?? Path.Combine(folder!, "Mods");
        // Planning only compares files and writes nothing. The user can still cancel at the
        // summary with the disk untouched.
        var (todo, keptNewer) = new PackageSync(_ui, _source).Plan(release, modsDir, reinstall: kind == InstallKind.Reinstall);
        // The download estimate adds about 25 MB for a new loader. Mb shows that as 23 MB, since
        // it divides by 1,048,576 and rounds down.
        long needed = todo.Sum(t => t.file.Size) + (newReloaded ? 25_000_000 : 0);
        // The mod reads unpacked game files from its own GameData folder, extracted from the game's archives.
        string modDir = Path.Combine(modsDir, "p5r.accessibility");
        string dataDir = Path.Combine(modDir, "GameData");
        // Extraction runs when the folder can take it, and then on a reinstall or when the data is
        // not ready for this game folder.
        bool extract = GameDataExtractor.CanExtract(modDir) && (kind == InstallKind.Reinstall || !GameDataExtractor.Ready(modDir, gameDir));
        // Disk space counts 120 MB for a new loader instead of the 25 MB download, plus the
        // extraction estimate. For 40 MB of files and a new loader that is 160 MB before
        // extraction.
        long required = todo.Sum(t => t.file.Size) + (newReloaded ? 120_000_000 : 0) + (extract ? GameDataExtractor.ApproxBytes : 0);
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(modsDir))!);
        // The whole-PC steps are listed before the Continue box, so what the answer means is shown once.
        string runtimeSteps = Runtimes.HasDesktopRuntime9() && Runtimes.HasVcRuntime() ? ""
            : "\n · Microsoft's .NET 9 and Visual C++ runtimes, which are missing: installed once for the whole PC (Windows asks for permission).";
        // The verb is chosen in order: Reinstall, then Install when nothing is installed, then "Go
        // back to" for a downgrade, else "Update to". Release notes are left out of a downgrade.
        string info =
            $"{(kind == InstallKind.Reinstall ? "Reinstall" : state.InstalledVersion == null ? "Install" : downgrade ? "Go back to" : "Update to")} Unseen Desire {release.Version}.\n\n" +
            (downgrade ? "Your settings and your saves stay as they are.\n\n"
            : string.IsNullOrWhiteSpace(release.Notes) ? "" : "What's new: " + release.Notes.Trim() + "\n\n") +
            (needed > 0
                ? $"Download: about {Mb(needed)} ({todo.Count} of {release.Files.Count} files{(newReloaded ? ", and Reloaded II" : "")}).\n"
                : "Download: nothing, every file is already up to date.\n") +
            $"Space needed on drive {drive.Name.TrimEnd('\\', ':')}: about {Mb(required)} ({Mb(drive.AvailableFreeSpace)} free).\n\n" +
            "Where the files go:\n" +
            (newReloaded ? " · Reloaded II: " + folder + "\n" : " · Your Reloaded II: " + reloaded!.RootDir + "\n") +
            " · The mod: " + modDir + "\n" +
            (extract ? $" · The game data the mod reads, extracted from your own game (about {Mb(GameDataExtractor.ApproxBytes)}): {dataDir}\n" : "") +
            (newReloaded ? " · Reloaded II's settings file: " + Path.GetDirectoryName(ReloadedSetup.ConfigPath) + "\n" : "") +
            " · Shortcuts on the Desktop and in the Start menu: Persona 5 Royal - Unseen Desire" +
            runtimeSteps + "\n\nContinue?";

        // The check runs before the question, and the same summary is shown without its closing
        // question.
        if (required > drive.AvailableFreeSpace)
        {
            _ui.Error("Not enough space", info.Replace("\n\nContinue?", "") + "\n\nFree some space on that drive, or choose another folder.");
            return false;
        }
        if (!_ui.AskYesNo("Unseen Desire " + release.Version, info))
        {
            _ui.Log("Cancelled.");
            return false;
        }

        // Runtimes are installed only after the user agrees, because this step may raise a Windows
        // permission prompt.
        await Runtimes.EnsureAsync(_http, _ui, ct);
        if (newReloaded)
        {
            reloaded = await ReloadedSetup.InstallPortableAsync(folder!, release, _http, _ui, ct);
        }
        else
        {
            _ui.Log("Using your Reloaded II in " + reloaded!.RootDir + ".");
        }
        // The plan keeps files that are newer than the release. They are only reported here, after
        // the yes.
        foreach (var (name, version) in keptNewer)
        {
            _ui.Log($"Kept your newer {name} {version}: other mods may use it.");
        }

        // Preparing Reloaded II and downloading take minutes: the game can start in between.
        if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension("P5R.exe")).Length > 0)
        {
            _ui.Error("The game is running", "Please close Persona 5 Royal first, then press the button again.");
            return false;
        }
        _ui.Log(todo.Count > 0
            ? $"Downloading {todo.Count} files ({Mb(todo.Sum(t => t.file.Size))})" + (todo.Count <= 10 ? ": " + string.Join(", ", todo.Select(t => t.file.Path.Split('/').Last())) : "") + "..."
            : "The mod's files are already up to date.");
        // Returns how many files were removed because this release does not list them.
        int extra = await new PackageSync(_ui, _source).ApplyAsync(release, reloaded.ModsDir, todo, ct);
        if (extra > 0)
        {
            _ui.Log($"Removed {extra} files this version does not use.");
        }

        // A true result means the game's entry could not be read and was written anew.
        if (AppConfigWriter.Write(reloaded.AppsDir, game))
        {
            _ui.Log("Reloaded II's entry for the game could not be read, so it was made again; the old one is kept as AppConfig.json.bak.");
        }
        _ui.Log("The mod is turned on for Persona 5 Royal.");

        // Test mode leaves the Desktop and Start menu alone. Every other step runs as usual.
        if (!_opt.Test)
        {
            // --launch: apply the mod, start the game, leave.
            string launch = $"--launch \"{game}\"";
            ShortcutWriter.Create(Path.Combine(ShortcutWriter.DesktopDir, "Persona 5 Royal - Unseen Desire.lnk"), reloaded.LauncherPath, launch, reloaded.RootDir, game, "Persona 5 Royal: Unseen Desire");
            ShortcutWriter.Create(Path.Combine(ShortcutWriter.StartMenuDir, "Persona 5 Royal - Unseen Desire.lnk"), reloaded.LauncherPath, launch, reloaded.RootDir, game, "Persona 5 Royal: Unseen Desire");
            // Without --launch it opens just the Reloaded II window: made only with a fresh Reloaded II.
            if (newReloaded && mode == InstallMode.WithReloaded)
            {
                ShortcutWriter.Create(Path.Combine(ShortcutWriter.StartMenuDir, "Reloaded II.lnk"), reloaded.LauncherPath, "", reloaded.RootDir, reloaded.LauncherPath, null);
            }
            _ui.Log($"Shortcuts made: \"Persona 5 Royal - Unseen Desire\" on the Desktop and in the Start menu{(newReloaded && mode == InstallMode.WithReloaded ? ", and \"Reloaded II\" in the Start menu" : "")}.");
        }
        else
        {
            _ui.Log("Test install: no shortcuts made.");
        }

        if (extract)
        {
            // Minutes of reading and writing the game's archives: run off the UI thread, and say so.
            _ui.Log("Extracting the game data the mod reads from your game into " + dataDir + ". This takes a minute or two.");
            try
            {
                // The cancellation token reaches both the task and the extractor, so a cancel
                // still ends the whole install through InstallAsync.
                int files = await Task.Run(() => GameDataExtractor.Extract(modDir, gameDir, _ui, ct), ct);
                _ui.Log($"Extracted {files} game files.");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _ui.Log("The game data could not be extracted now (" + ex.Message + "). The mod extracts it by itself on its first start.");
            }
        }
        else
        {
            // When CanExtract is false, the log reports the GameData folder as a link to another
            // folder.
            _ui.Log(GameDataExtractor.CanExtract(modDir) ? "The game data is already extracted." : "The game data folder is a link to another folder: it was left as it is.");
        }
        _ui.Log($"Done: Unseen Desire {release.Version} is installed{(_opt.Test ? " in the test folder" : "")}.");
        return true;
    }


    /// <summary>
    /// Sizes use binary units. 1,610,612,736 bytes shows as "1.5 GB", and anything under 1 MB, zero
    /// included, shows as "1 MB".
    /// </summary>
    private static string Mb(long bytes) => bytes >= 1L << 30 ? $"{bytes / (double)(1L << 30):0.0} GB" : $"{Math.Max(1, bytes >> 20)} MB";
}
