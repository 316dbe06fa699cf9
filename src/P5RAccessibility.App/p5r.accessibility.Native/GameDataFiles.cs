using System.Text.Json;
using CriFsV2Lib;
using CriFsV2Lib.Definitions;
using CriFsV2Lib.Definitions.Structs;
using CriFsV2Lib.Utilities.Parsing;

namespace p5r.accessibility.Native;

/// <summary>
/// The game data the mod reads, copied out of the game's CPK archives into
/// the mod folder, and the check whether that copy is still current.
/// </summary>
public static class GameDataFiles
{
	public const string Folder = "GameData";
	public const string StampFile = "extracted.json";

	/// <summary>
	/// The version of the extraction rules; it is part of the stamp, so a
	/// copy made under other rules is no longer ready.
	/// </summary>
	public const int RulesVersion = 2;

	/// <summary>
	/// The approximate size of the extracted data.
	/// </summary>
	public const long ApproxBytes = 838860800;

	// The files to extract: archive, directory inside it and file extension
	// (null takes every file in the directory).
	private static readonly (string cpk, string dir, string ext)[] Rules =
	[
		("BASE", "FIELD/DATA", ".FBN"),
		("BASE", "FIELD/KF_EVENT/DATA", ".FBN"),
		("BASE", "FIELD/KF_EVENT/HIT", ".HTB"),
		("BASE", "FIELD/HIT", ".HTB"),
		("BASE", "FIELD/OBJECT_HIT", ".HTB"),
		("BASE", "FIELD/OBJECT", ".OBL"),
		("BASE", "FIELD/FTD", null),
		("BASE", "FIELD/PANEL/ROADMAP", ".DDS"),
		("BASE", "FIELD/PANEL/ROADMAP", ".BIN"),
		("EN", "FIELD/FTD", null),
		("EN", "FIELD/PANEL/ROADMAP", ".TBL"),
		("EN", "INIT", "MYPTABLE.BIN"),
	];

	/// <summary>
	/// Identifies the rules version and the game's archives by name, size and
	/// last write time; a copy taken from other archives does not match.
	/// </summary>
	public static string StampOf(string gameDir)
	{
		// For example "v2|BASE.CPK:<length>:<ticks>|EN.CPK:missing". A missing archive still gives
		// a stable stamp instead of an error.
		IEnumerable<string> archives = new[] { "BASE", "EN" }
			.Select(c => new FileInfo(Path.Combine(gameDir, "CPK", c + ".CPK")))
			.Select(f => f.Exists ? $"{f.Name}:{f.Length}:{f.LastWriteTimeUtc.Ticks}" : $"{f.Name}:missing");
		return $"v{RulesVersion}|{string.Join("|", archives)}";
	}

	public static bool IsLink(string dir)
	{
		try { return Directory.Exists(dir) && new DirectoryInfo(dir).Attributes.HasFlag(FileAttributes.ReparsePoint); }
		catch (Exception) { return false; }
	}

	/// <summary>A linked folder is ready when it holds the field data; an
	/// extracted one when its stamp matches the game's current archives.</summary>
	public static bool Ready(string modDir, string gameDir)
	{
		var dir = Path.Combine(modDir, Folder);
		// A linked folder never gets a stamp, so only the presence of its field data is checked.
		if (IsLink(dir)) return Directory.Exists(Path.Combine(dir, "BASE", "FIELD", "DATA"));
		try
		{
			var stampFile = Path.Combine(dir, StampFile);
			// A malformed stamp file or a missing "stamp" property counts as not ready.
			return File.Exists(stampFile)
				&& JsonDocument.Parse(File.ReadAllText(stampFile)).RootElement
					.GetProperty("stamp").GetString() == StampOf(gameDir);
		}
		catch (Exception) { return false; }
	}

	public static int Extract(
		string modDir, string gameDir,
		Action<string> log, Action<string, int> progress, CancellationToken ct)
	{
		var dir = Path.Combine(modDir, Folder);
		// Extraction writes into this side folder and only swaps it in at the end, so an
		// interrupted run leaves the current copy in place. Leftovers from an earlier interrupted
		// run are deleted first so they cannot mix in.
		var tmp = dir + ".tmp";
		if (IsLink(dir)) throw new InvalidOperationException($"{dir} is a link to another folder: it is left as it is.");
		if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
		var decrypt = CriFsLib.Instance.GetKnownDecryptionFunction(KnownDecryptionFunction.P5R);
		var taken = 0;
		foreach (var cpk in Rules.Select(r => r.cpk).Distinct())
		{
			var cpkPath = Path.Combine(gameDir, "CPK", cpk + ".CPK");
			if (!File.Exists(cpkPath)) throw new FileNotFoundException(
					$"The game's {cpk}.CPK was not found in {Path.Combine(gameDir, "CPK")}. Check the game's files in Steam.");
			log?.Invoke($"Reading the game's {cpk}.CPK ...");
			// ReadWrite sharing lets the archive be read while another process still has it open.
			using var fs = new FileStream(cpkPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			var files = CpkHelper.GetFilesFromStream(fs)
				.Where(f => Wanted(cpk, f.Directory ?? "", f.FileName ?? "")).ToArray();
			for (var i = 0; i < files.Length; i++)
			{
				ct.ThrowIfCancellationRequested();
				var file = files[i];
				// CPK directories use '/'. Files land under <cpk>/<dir>/<name>, for example
				// BASE/FIELD/DATA/x.FBN, which is the path Ready looks for in a linked folder.
				var rel = Path.Combine(cpk, (file.Directory ?? "").Replace('/', Path.DirectorySeparatorChar), file.FileName ?? "");
				var target = Path.Combine(tmp, rel);
				Directory.CreateDirectory(Path.GetDirectoryName(target));
				using var bytes = CpkHelper.ExtractFile(ref file, fs, decrypt);
				File.WriteAllBytes(target, bytes.Span.ToArray());
				taken++;
				// The percentage restarts for each archive; with 50 of 200 files done it reports
				// 25. Math.Max keeps an archive with no matching files from dividing by zero.
				progress?.Invoke($"Extracting the game data from {cpk}.CPK", (i + 1) * 100 / Math.Max(1, files.Length));
			}
		}
		// The stamp is written only after every file, so Ready is true only for a copy that
		// finished.
		File.WriteAllText(Path.Combine(tmp, StampFile),
			JsonSerializer.Serialize(new { stamp = StampOf(gameDir), taken }));
		// Directory.Move fails if the target exists, so the old copy goes first.
		if (Directory.Exists(dir)) Directory.Delete(dir, true);
		Directory.Move(tmp, dir);
		return taken;
	}

	/// <summary>
	/// Whether a file of the given archive matches one of the rules; the
	/// directory is compared without regard to case or slash direction.
	/// </summary>
	private static bool Wanted(string cpk, string dir, string name)
	{
		// Rule directories have forward slashes and no leading or trailing slash.
		dir = dir.Replace('\\', '/').Trim('/');
		foreach (var r in Rules)
			if (r.cpk == cpk && string.Equals(dir, r.dir, StringComparison.OrdinalIgnoreCase)
				&& (r.ext == null || name.EndsWith(r.ext, StringComparison.OrdinalIgnoreCase)))
				return true;
		return false;
	}
}
