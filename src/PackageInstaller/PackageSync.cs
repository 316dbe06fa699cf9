using System.Text.Json;

namespace P5RAccessInstaller;

/// <summary>Keeps the mod's files in Reloaded II's Mods folder in step with a release.</summary>
public sealed class PackageSync
{
    private const string ModId = "p5r.accessibility";
    // The release last applied, kept in the mod's own folder under a name that no release file uses.
    private const string InstalledFile = "installed-release.json";

    private readonly IUserInteraction _ui;
    private readonly ReleaseSource _source;

    public PackageSync(IUserInteraction ui, ReleaseSource source)
    {
        _ui = ui;
        _source = source;
    }

    /// <summary>The release last applied to the Mods folder, or null.</summary>
    public static Manifest? Installed(string modsDir)
    {
        string file = Path.Combine(modsDir, ModId, InstalledFile);
        return File.Exists(file) ? JsonSerializer.Deserialize<Manifest>(File.ReadAllText(file)) : null;
    }

    /// <summary>The files to download (every one on reinstall, else the missing and damaged ones), and the shared mods whose newer installed version is kept.</summary>
    public (List<(ManifestFile file, string target)> todo, List<(string name, string version)> keptNewer) Plan(Manifest release, string modsDir, bool reinstall)
    {
        var keptNewer = KeptNewer(release, modsDir);
        var todo = release.Files
            .Where(f => !keptNewer.Any(k => InMod(f, k.name)))
            .Select(f => (file: f, target: Target(modsDir, f)))
            .Where(t => reinstall || !Matches(t.file, t.target))
            .ToList();
        return (todo, keptNewer);
    }

    /// <summary>Downloads the planned files, deletes the files of the previous release that this one does not use, and records the release. Returns how many files were deleted.</summary>
    public async Task<int> ApplyAsync(Manifest release, string modsDir, List<(ManifestFile file, string target)> todo, CancellationToken ct)
    {
        for (int i = 0; i < todo.Count; i++)
        {
            await _source.DownloadAsync(release.Version, todo[i].file, todo[i].target, ct);
            _ui.Progress("Downloading the mod's files", (i + 1) * 100 / todo.Count);
        }
        var used = new HashSet<string>(release.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        var keptNewer = KeptNewer(release, modsDir);
        int removed = 0;
        foreach (var file in Installed(modsDir)?.Files ?? [])
        {
            string target = Target(modsDir, file);
            if (!used.Contains(file.Path) && !keptNewer.Any(k => InMod(file, k.name)) && File.Exists(target))
            {
                File.Delete(target);
                removed++;
            }
        }
        File.WriteAllText(Path.Combine(modsDir, ModId, InstalledFile), JsonSerializer.Serialize(release));
        return removed;
    }

    /// <summary>The shared mods of the release whose installed ModConfig.json has a newer ModVersion.</summary>
    private static List<(string name, string version)> KeptNewer(Manifest release, string modsDir)
    {
        var kept = new List<(string name, string version)>();
        foreach (var mod in release.Mods.Where(m => m.Key != ModId))
        {
            string config = Path.Combine(modsDir, mod.Key, "ModConfig.json");
            if (!File.Exists(config))
            {
                continue;
            }
            using var doc = JsonDocument.Parse(File.ReadAllText(config));
            if (doc.RootElement.TryGetProperty("ModVersion", out var have)
                && Manifest.ParseVersion(have.GetString()!) > Manifest.ParseVersion(mod.Value))
            {
                kept.Add((mod.Key, have.GetString()!));
            }
        }
        return kept;
    }

    private static bool InMod(ManifestFile file, string mod) => file.Path.StartsWith(mod + "/", StringComparison.OrdinalIgnoreCase);

    private static string Target(string modsDir, ManifestFile file) => Path.Combine(modsDir, file.Path.Replace('/', Path.DirectorySeparatorChar));

    private static bool Matches(ManifestFile file, string target) =>
        File.Exists(target) && new FileInfo(target).Length == file.Size
        && string.Equals(ReleaseSource.Sha256(File.ReadAllBytes(target)), file.Sha256, StringComparison.OrdinalIgnoreCase);
}
