namespace ZalreBex.Desktop.Services;

/// <summary>
/// One build offered by the update feed; Length and EdSignature cover the installer's bytes.
/// </summary>
public sealed record UpdateInfo(string Version, int Build, string Url, long Length, string EdSignature, string? ReleaseNotes);
