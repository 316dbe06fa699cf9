namespace P5RAccessInstaller;

/// <summary>
/// The installer's access to the game data: a thin caller of the mod's own
/// GameDataFiles, passing the installer's log and progress reporting.
/// </summary>
public static class GameDataExtractor
{
	public const string Folder = "GameData";
	public const long ApproxBytes = p5r.accessibility.Native.GameDataFiles.ApproxBytes;

	public static bool Ready(string modDir, string gameDir) => p5r.accessibility.Native.GameDataFiles.Ready(modDir, gameDir);
	public static bool CanExtract(string modDir) => !p5r.accessibility.Native.GameDataFiles.IsLink(Path.Combine(modDir, Folder));

	public static int Extract(string modDir, string gameDir, IUserInteraction ui, CancellationToken ct)
		=> p5r.accessibility.Native.GameDataFiles.Extract(modDir, gameDir, ui.Log, ui.Progress, ct);
}
