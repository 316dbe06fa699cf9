using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace P5RAccessInstaller;

/// <summary>Finds P5R.exe in the Steam libraries.</summary>
public static class SteamLocator
{
    public static string? FindGameExe()
    {
        using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
        return key?.GetValue("SteamPath") is string steam ? FindGameExe(steam) : null;
    }

    /// <summary>The first P5R.exe in the Steam folder or in a library that its libraryfolders.vdf names.</summary>
    public static string? FindGameExe(string steamDir)
    {
        var libraries = new List<string> { steamDir };
        string vdf = Path.Combine(steamDir, "steamapps", "libraryfolders.vdf");
        if (File.Exists(vdf))
        {
            foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]*)\""))
            {
                libraries.Add(m.Groups[1].Value.Replace(@"\\", @"\"));
            }
        }
        return libraries.Select(l => Path.Combine(l, "steamapps", "common", "P5R", "P5R.exe")).FirstOrDefault(File.Exists);
    }
}
