/*
 * Immutable record of the game, loader, installed and latest versions, and any problem.
 */
namespace P5RAccessInstaller;

/// <summary>
/// Every member is nullable, and Testing defaults to null when omitted.
/// </summary>
public sealed record InstallState(
	string? GameExe,
	ReloadedInfo? Reloaded,
	string? InstalledVersion,
	Manifest? Latest,
	string? Problem,
	Manifest? Testing = null);
