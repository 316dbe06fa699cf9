using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;

namespace P5RAccessInstaller;

/// <summary>A Reloaded II on this PC: its folder, where its mods and its games' entries are, and its launcher.</summary>
public sealed record ReloadedInfo(string RootDir, string ModsDir, string AppsDir, string LauncherPath);

/// <summary>Finds the Reloaded II that the PC already uses through its settings file, or sets up a new one.</summary>
public static class ReloadedSetup
{
    /// <summary>Where a test install keeps Reloaded II's settings file instead of the user's own.</summary>
    public static string? ConfigOverride { get; set; }

    public static string ConfigPath => ConfigOverride
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Reloaded-Mod-Loader-II", "ReloadedII.json");

    public static bool ConfigExists => File.Exists(ConfigPath);

    /// <summary>The Reloaded II that the settings file names, or null when the file is missing or unreadable or its launcher is gone.</summary>
    public static ReloadedInfo? FindExisting()
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(ConfigPath));
            string launcher = doc.RootElement.GetProperty("LauncherPath").GetString()!;
            return File.Exists(launcher)
                ? new ReloadedInfo(Path.GetDirectoryName(launcher)!, doc.RootElement.GetProperty("ModConfigDirectory").GetString()!,
                    doc.RootElement.GetProperty("ApplicationConfigDirectory").GetString()!, launcher)
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Puts the release's Reloaded II into the folder and points Reloaded II's settings file at it.</summary>
    public static async Task<ReloadedInfo> InstallPortableAsync(string folder, Manifest release, HttpClient http, IUserInteraction ui, CancellationToken ct)
    {
        ui.Log("Downloading Reloaded II...");
        using var response = await http.GetAsync(release.Reloaded, ct);
        byte[] zip = await response.EnsureSuccessStatusCode().Content.ReadAsByteArrayAsync();
        if (!string.Equals(ReleaseSource.Sha256(zip), release.ReloadedSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Reloaded II did not download correctly: its SHA256 does not match the release. Please try again.");
        }
        using (var archive = new ZipArchive(new MemoryStream(zip)))
        {
            foreach (var entry in archive.Entries.Where(e => e.Name.Length > 0))
            {
                string target = Path.Combine(folder, entry.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, overwrite: true);
            }
        }
        var info = new ReloadedInfo(folder, Path.Combine(folder, "Mods"), Path.Combine(folder, "Apps"), Path.Combine(folder, "Reloaded-II.exe"));
        Directory.CreateDirectory(info.ModsDir);
        Directory.CreateDirectory(info.AppsDir);
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["LauncherPath"] = info.LauncherPath,
            ["ModConfigDirectory"] = info.ModsDir,
            ["ApplicationConfigDirectory"] = info.AppsDir,
        }, new JsonSerializerOptions { WriteIndented = true }));
        ui.Log("Reloaded II is set up in " + folder + ".");
        return info;
    }
}
