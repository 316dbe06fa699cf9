using System.Text.Json;
using System.Text.Json.Serialization;

namespace P5RAccessInstaller;

/// <summary>One file inside the mod archive: where it goes, how big it is and its SHA256.</summary>
public sealed record ManifestFile(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("sha256")] string Sha256);
