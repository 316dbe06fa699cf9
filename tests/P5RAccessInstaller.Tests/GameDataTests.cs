using Xunit;

namespace P5RAccessInstaller.Tests;

public class GameDataTests
{
    private readonly string _game = TestFiles.TempDir();
    private readonly string _mod = TestFiles.TempDir();

    public GameDataTests()
    {
        Directory.CreateDirectory(Path.Combine(_game, "CPK"));
        CpkWriter.Write(Path.Combine(_game, "CPK", "BASE.CPK"),
            ("FIELD/DATA", "F001.FBN", [1, 2, 3]), ("FIELD/DATA", "F001.BIN", [4]), ("FIELD/FTD", "ANY.FTD", [5]), ("SOUND", "A.FBN", [6]));
        CpkWriter.Write(Path.Combine(_game, "CPK", "EN.CPK"), ("INIT", "MYPTABLE.BIN", [7, 8]), ("INIT", "OTHER.BIN", [9]));
    }

    private string Data(params string[] path) => Path.Combine([_mod, "GameData", .. path]);

    [Fact]
    public void ExtractTakesOnlyTheRulesFilesAndStampsThem()
    {
        Assert.False(GameDataExtractor.Ready(_mod, _game));

        Assert.Equal(3, GameDataExtractor.Extract(_mod, _game, new RecordingUi(), CancellationToken.None));

        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Data("BASE", "FIELD", "DATA", "F001.FBN")));
        Assert.Equal(new byte[] { 5 }, File.ReadAllBytes(Data("BASE", "FIELD", "FTD", "ANY.FTD")));
        Assert.Equal(new byte[] { 7, 8 }, File.ReadAllBytes(Data("EN", "INIT", "MYPTABLE.BIN")));
        Assert.False(File.Exists(Data("BASE", "FIELD", "DATA", "F001.BIN")));
        Assert.False(Directory.Exists(Data("BASE", "SOUND")));
        Assert.True(GameDataExtractor.Ready(_mod, _game));
        File.SetLastWriteTimeUtc(Path.Combine(_game, "CPK", "EN.CPK"), DateTime.UtcNow.AddDays(1));
        Assert.False(GameDataExtractor.Ready(_mod, _game));
    }

    [Fact]
    public void AMissingArchiveIsNamed()
    {
        File.Delete(Path.Combine(_game, "CPK", "EN.CPK"));

        var ex = Assert.Throws<FileNotFoundException>(() => GameDataExtractor.Extract(_mod, _game, new RecordingUi(), CancellationToken.None));
        Assert.Contains("EN.CPK", ex.Message);
    }
}
