using System.Text.Json;
using System.Text.Json.Nodes;

namespace P5RAccessInstaller;

/// <summary>
/// Writes the mod loader's AppConfig.json for the game, so the loader can
/// start the game with the mod enabled. Existing settings and enabled mods
/// are kept; the game location is replaced and the mod is added.
/// </summary>
public static class AppConfigWriter
{
	static readonly JsonSerializerOptions Pretty = new() { WriteIndented = true };

	/// <summary>Returns the new file content. Unparseable input is replaced
	/// and reported through startedOver.</summary>
	public static string Merge(string existingJson, string gameExe, out bool startedOver)
	{
		startedOver = false;
		JsonObject root;
		// Valid JSON that is not an object is replaced too, but startedOver stays false.
		try { root = JsonNode.Parse(existingJson) as JsonObject ?? new JsonObject(); }
		catch (JsonException) { root = new JsonObject(); startedOver = true; }

		// The ??= lines keep the user's values. Only AppLocation is always overwritten.
		root["AppId"] ??= "p5r.exe";
		root["AppName"] ??= "Persona 5 Royal";
		root["AppLocation"] = gameExe;
		root["AppArguments"] ??= "";
		root["AutoInject"] ??= false;

		var mods = new List<string>();
		if (root["EnabledMods"] is JsonArray arr)
			foreach (var n in arr)
				if (n is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s) && !mods.Contains(s))
					mods.Add(s);
		if (!mods.Contains("p5r.accessibility")) mods.Add("p5r.accessibility");
		root["EnabledMods"] = new JsonArray(mods.Select(m => (JsonNode)m).ToArray());

		return root.ToJsonString(Pretty); // JsonObject preserves insertion order
	}

	public static bool Write(string appsDir, string gameExe)
	{
		var appDir = Path.Combine(appsDir, "p5r.exe");
		var file = Path.Combine(appDir, "AppConfig.json");
		Directory.CreateDirectory(appDir);
		var existed = File.Exists(file);
		var existing = existed ? File.ReadAllText(file) : "{}";
		// The .bak keeps the previous file, even when it could not be parsed.
		if (existed) File.Copy(file, file + ".bak", overwrite: true);
		var json = Merge(existing, gameExe, out var startedOver);
		// Writing to .tmp and then moving it means a failed write never leaves a half-written
		// config.
		File.WriteAllText(file + ".tmp", json);
		File.Move(file + ".tmp", file, overwrite: true);
		return startedOver;
	}
}
