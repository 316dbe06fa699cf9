namespace P5RAccessInstaller;

/// <summary>Whether Reloaded II is set up for the person to use, or kept hidden inside the mod's folder in the game's folder.</summary>
public enum InstallMode { WithReloaded, WithoutReloaded }

/// <summary>Which button started the run.</summary>
public enum InstallKind { Install, Update, Reinstall }
