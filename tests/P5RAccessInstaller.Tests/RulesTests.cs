/*
 * Exercises the rules for where Reloaded-II may be installed and how the app config json is merged
 * with the mod's settings.
 */
using Xunit;

namespace P5RAccessInstaller.Tests;

public class RulesTests
{
    [Fact]
    public void FolderProblemRefusesWhatCannotHoldReloaded()
    {
        string game = Path.Combine(Path.GetTempPath(), "P5R");
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        // A relative path is refused.
        Assert.StartsWith("Type a full folder path", InstallEngine.FolderProblem("Reloaded-II", game));
        // A drive root is refused.
        Assert.StartsWith("Choose a folder, not a whole drive", InstallEngine.FolderProblem(Path.GetPathRoot(game), game));
        // The game folder itself is refused.
        Assert.StartsWith("Choose a folder of its own, not the game's", InstallEngine.FolderProblem(game, game));
        // The user's home folder is refused with advice to pick a folder inside it.
        Assert.StartsWith("Choose a folder of its own inside it", InstallEngine.FolderProblem(home, game));
        // A subfolder of home passes, shown by a null result.
        Assert.Null(InstallEngine.FolderProblem(Path.Combine(home, "Reloaded-II"), game));
    }

    [Fact]
    public void AppConfigKeepsOtherModsAndStartsOverFromUnreadableJson()
    {
        // Existing arguments and other mods survive; the mod already listed stays once, in its
        // place.
        string json = AppConfigWriter.Merge("{\"AppArguments\":\"-x\",\"EnabledMods\":[\"other\",\"p5r.accessibility\"]}", "P5R.exe", out bool startedOver);
        Assert.False(startedOver);
        Assert.Contains("\"-x\"", json);
        Assert.Equal(["other", "p5r.accessibility"], System.Text.Json.JsonDocument.Parse(json).RootElement.GetProperty("EnabledMods").EnumerateArray().Select(e => e.GetString()));

        // Unparseable json is replaced with a fresh config that still enables the mod, and
        // startedOver reports it.
        Assert.Contains("\"p5r.accessibility\"", AppConfigWriter.Merge("{broken", "P5R.exe", out startedOver));
        Assert.True(startedOver);
    }
}
