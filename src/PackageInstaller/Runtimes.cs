/*
 * Checks the registry for the .NET 9 Desktop Runtime and the x64 Visual C++ runtime. For each one
 * that is missing, it downloads that runtime's installer to the temp folder and runs it quietly
 * with elevation. EnsureAsync checks the Desktop runtime first, so if that install fails or
 * throws, the Visual C++ one is not tried.
 */
using System.Diagnostics;
using System.Net.Http;
using Microsoft.Win32;

namespace P5RAccessInstaller;

/// <summary>Microsoft's .NET 9 Desktop and Visual C++ runtimes that the mod needs, installed once for the whole PC.</summary>
public static class Runtimes
{
    public static bool HasDesktopRuntime9()
    {
        // A missing key gives null, so the result is false.
        using var key = OpenMachineKey(@"SOFTWARE\dotnet\Setup\InstalledVersions\x64\sharedfx\Microsoft.WindowsDesktop.App");
        // Each installed version is a value name such as 9.0.1, so any name starting with "9."
        // counts, and names for 8.x or 10.x do not.
        return key != null && key.GetValueNames().Any(n => n.StartsWith("9.", StringComparison.Ordinal));
    }

    public static bool HasVcRuntime()
    {
        using var key = OpenMachineKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64");
        // The pattern match fails when the key or value is missing or the value is not a DWORD, so
        // the result is false.
        return key?.GetValue("Installed") is int installed && installed == 1;
    }

    /// <summary>Downloads and runs the installer of each runtime that is missing.</summary>
    public static async Task EnsureAsync(HttpClient http, IUserInteraction ui, CancellationToken ct)
    {
        if (!HasDesktopRuntime9())
        {
            await InstallAsync(".NET 9 Desktop Runtime", "https://aka.ms/dotnet/9.0/windowsdesktop-runtime-win-x64.exe", http, ui, ct);
        }
        if (!HasVcRuntime())
        {
            await InstallAsync("Visual C++ Runtime", "https://aka.ms/vs/17/release/vc_redist.x64.exe", http, ui, ct);
        }
    }

    // Their installers write these keys in the 32-bit registry view.
    private static RegistryKey? OpenMachineKey(string name) =>
        RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(name);

    private static async Task InstallAsync(string name, string url, HttpClient http, IUserInteraction ui, CancellationToken ct)
    {
        ui.Log($"Downloading Microsoft's {name}...");
        // The file keeps the name from the link's path and goes in the temp folder, replacing any
        // file already there with that name.
        string exe = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(url).AbsolutePath));
        using (var response = await http.GetAsync(url, ct))
        {
            File.WriteAllBytes(exe, await response.EnsureSuccessStatusCode().Content.ReadAsByteArrayAsync());
        }
        ui.Log($"Installing Microsoft's {name} (Windows asks for permission)...");
        // The runas verb, which makes Windows ask for permission to elevate, needs
        // UseShellExecute.
        using var process = Process.Start(new ProcessStartInfo(exe, "/install /quiet /norestart") { UseShellExecute = true, Verb = "runas" })!;
        // Waiting on a worker thread keeps the calling thread free while the installer runs.
        await Task.Run(process.WaitForExit, ct);
        // 3010 is the Windows Installer code for success that needs a restart, so it counts as
        // installed.
        if (process.ExitCode != 0 && process.ExitCode != 3010)
        {
            throw new InvalidOperationException($"Microsoft's {name} could not be installed (its installer ended with code {process.ExitCode}). Install it from Microsoft's website, then press the button again.");
        }
        ui.Log($"Microsoft's {name} is installed.");
    }
}
