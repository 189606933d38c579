namespace ZalreBex.Desktop.Services.Troubleshooting;

/// <summary>
/// Outcome of checking the update feed: whether it was reachable, the latest version it reported,
/// whether an update is available, and any error encountered.
/// </summary>
public sealed record UpdateFeedState(bool Reachable, string? Latest, bool Available, string? Error);
