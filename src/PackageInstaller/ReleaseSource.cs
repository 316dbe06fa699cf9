using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace P5RAccessInstaller;

/// <summary>The mod's release server: the stable and testing manifests and each release's files, tried once more at the mirror when the server fails.</summary>
public sealed class ReleaseSource
{
    private readonly string _url;
    private readonly HttpClient _http;
    private readonly string? _mirror;

    public ReleaseSource(string url, HttpClient http, string? mirror)
    {
        _url = url;
        _http = http;
        _mirror = mirror;
    }

    /// <summary>The server's host name, for messages.</summary>
    public string Describe => new Uri(_url).Host;

    /// <summary>The stable release.</summary>
    public async Task<Manifest> ManifestAsync(CancellationToken ct)
    {
        using var response = await GetAsync("manifest.json", ct);
        return await ReadManifest(response);
    }

    /// <summary>The testing release, or null when there is none.</summary>
    public async Task<Manifest?> TestingAsync(CancellationToken ct)
    {
        using var response = await GetAsync("testing.json", ct);
        return response.StatusCode == HttpStatusCode.NotFound ? null : await ReadManifest(response);
    }

    /// <summary>Downloads one file of a release to its target, only when its size and SHA256 match the manifest.</summary>
    public async Task DownloadAsync(string version, ManifestFile file, string target, CancellationToken ct)
    {
        using var response = await GetAsync(version + "/" + file.Path, ct);
        byte[] bytes = await response.EnsureSuccessStatusCode().Content.ReadAsByteArrayAsync();
        if (bytes.Length != file.Size || !string.Equals(Sha256(bytes), file.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"{file.Path} did not download correctly: its size or SHA256 does not match the release. Please try again.");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.WriteAllBytes(target + ".tmp", bytes);
        File.Move(target + ".tmp", target, overwrite: true);
    }

    public static string Sha256(byte[] bytes)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }

    private static async Task<Manifest> ReadManifest(HttpResponseMessage response)
    {
        string json = await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<Manifest>(json)!;
    }

    private async Task<HttpResponseMessage> GetAsync(string path, CancellationToken ct)
    {
        try
        {
            var response = await _http.GetAsync(_url + path, ct);
            if (response.IsSuccessStatusCode || _mirror == null)
            {
                return response;
            }
            response.Dispose();
        }
        catch (HttpRequestException) when (_mirror != null)
        {
        }
        return await _http.GetAsync(_mirror + path, ct);
    }
}
