using System.Text.Json;
using System.Text.Json.Serialization;

namespace P5RAccessInstaller;

/// <summary>One file inside the mod archive: where it goes, how big it is and its SHA256.</summary>
public sealed record ManifestFile(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("sha256")] string Sha256);

/// <summary>A release of the mod: its version, notes, files, the mods it carries and the Reloaded II that a new setup is made from.</summary>
public sealed record Manifest(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("notes")] string? Notes,
    [property: JsonPropertyName("files")] List<ManifestFile> Files,
    [property: JsonPropertyName("mods")] Dictionary<string, string> Mods,
    [property: JsonPropertyName("reloaded")] string Reloaded,
    [property: JsonPropertyName("reloadedSha256")] string ReloadedSha256)
{
    /// <summary>Takes "v1.2.3", "1.2.3-beta" and a lone number ("0" stands for nothing installed).</summary>
    public static Version ParseVersion(string version)
    {
        string plain = version.Trim().TrimStart('v', 'V').Split('-')[0];
        return System.Version.Parse(plain.Contains(".") ? plain : plain + ".0");
    }
}
