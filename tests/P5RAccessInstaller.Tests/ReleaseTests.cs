/*
 * Exercises release lookup against a local HTTP test server: reading the stable and testing
 * manifests, reporting an unreachable host, falling back to a mirror, and ordering version
 * strings. Each test makes its own temp folder and server.
 */
using Xunit;

namespace P5RAccessInstaller.Tests;

public class ReleaseTests
{
    /// <summary>
    /// Every test release here carries one file, the mod's dll path mapped to the given text.
    /// </summary>
    private static Dictionary<string, string> Files(string text) => new() { ["p5r.accessibility/mod.dll"] = text };

    [Fact]
    public async Task RefreshReadsStableAndTestingFromTheServer()
    {
        string root = TestFiles.TempDir();
        using var server = new TestServer(root);
        TestFiles.Release(root, "manifest.json", server.Url, "1.0.0", Files("a"));
        TestFiles.Release(root, "testing.json", server.Url, "1.1.0", Files("b"));
        var engine = new InstallEngine(new RecordingUi(), new Options { Source = server.Url, TestDir = TestFiles.TempDir() });

        // The first refresh should find stable 1.0.0 and testing 1.1.0 with no problem.
        var state = await engine.RefreshAsync(CancellationToken.None);
        Assert.Null(state.Problem);
        Assert.Equal("1.0.0", state.Latest!.Version);
        Assert.Equal("1.1.0", state.Testing!.Version);

        // A testing release at 0.9.0 is older than stable 1.0.0, and the refresh is expected to
        // drop it, leaving Testing null.
        TestFiles.Release(root, "testing.json", server.Url, "0.9.0", Files("c"));
        Assert.Null((await engine.RefreshAsync(CancellationToken.None)).Testing);
        // With testing.json gone, the refresh still finds no problem, so a missing testing
        // manifest is not treated as an error.
        File.Delete(Path.Combine(root, "testing.json"));
        state = await engine.RefreshAsync(CancellationToken.None);
        Assert.Null(state.Testing);
        Assert.Null(state.Problem);
    }

    [Fact]
    public async Task AnUnreachableServerGivesAProblemThatNamesIt()
    {
        string url;
        // Disposing the server at the end of this using leaves a URL whose port no longer answers.
        using (var closed = new TestServer(TestFiles.TempDir()))
            url = closed.Url;
        var engine = new InstallEngine(new RecordingUi(), new Options { Source = url, TestDir = TestFiles.TempDir() });

        var state = await engine.RefreshAsync(CancellationToken.None);
        Assert.Null(state.Latest);
        // The problem message is expected to name the loopback host.
        Assert.Contains("Could not reach 127.0.0.1", state.Problem);
    }

    [Fact]
    public async Task AFailedRequestIsTriedAgainAtTheMirror()
    {
        string root = TestFiles.TempDir();
        using var mirror = new TestServer(root);
        TestFiles.Release(root, "manifest.json", mirror.Url, "1.0.0", Files("a"));
        // This server serves an empty folder, so any manifest request to it fails.
        using var missing = new TestServer(TestFiles.TempDir());

        // The third argument is the mirror; since the primary has no manifest, version 1.0.0 can
        // only come from the mirror.
        var source = new ReleaseSource(missing.Url, new System.Net.Http.HttpClient(), mirror.Url);

        Assert.Equal("1.0.0", (await source.ManifestAsync(CancellationToken.None)).Version);
    }

    [Fact]
    public void ParseVersionOrdersVersions()
    {
        // Parts compare as numbers: 10 beats 9, even though "1.10" sorts before "1.9" as text.
        Assert.True(Manifest.ParseVersion("1.10.0") > Manifest.ParseVersion("1.9.2"));
        // An extra part ranks higher, so 1.9.2 is above 1.9.
        Assert.True(Manifest.ParseVersion("1.9.2") > Manifest.ParseVersion("1.9"));
        Assert.True(Manifest.ParseVersion("1.9") > Manifest.ParseVersion("0"));
        // A leading "v" and a "-beta" suffix are expected not to change the parsed value.
        Assert.Equal(Manifest.ParseVersion("1.2.3"), Manifest.ParseVersion("v1.2.3-beta"));
    }
}
