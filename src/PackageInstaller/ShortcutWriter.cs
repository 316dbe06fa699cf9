/*
 * Gives the desktop and Start menu Programs folders and writes shortcuts by late-binding the
 * WScript.Shell COM object.
 */
namespace P5RAccessInstaller;

/// <summary>Makes .lnk shortcuts through the Windows shell's shortcut object.</summary>
public static class ShortcutWriter
{
    public static string DesktopDir => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

    public static string StartMenuDir => Environment.GetFolderPath(Environment.SpecialFolder.Programs);

    public static void Create(string lnkPath, string target, string arguments, string workingDir, string iconPath, string? description)
    {
        // dynamic lets the shortcut's members be called by name at run time, and throwOnError
        // makes a missing ProgID throw.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", throwOnError: true)!)!;
        dynamic link = shell.CreateShortcut(lnkPath);
        link.TargetPath = target;
        link.Arguments = arguments;
        link.WorkingDirectory = workingDir;
        link.IconLocation = iconPath;
        // With no description, the Description field is left unset.
        if (description != null)
        {
            link.Description = description;
        }
        // Nothing reaches disk until Save.
        link.Save();
    }
}
