/*
 * Adapts the backend host, the update service and a UI callback to the troubleshooter's
 * companion-control interface, mostly by forwarding calls. The feed check turns a result, or an
 * expected network, parse or feed error, into an UpdateFeedState instead of throwing.
 */
namespace ZalreBex.Desktop.Services.Troubleshooting;

internal sealed class CompanionControl(BackendHost backend, UpdateService updates, Action showUpdates) : ICompanionControl
{
    public string PythonPath => backend.Runtime.PythonPath;
    public string SelectedDevice => AppSettings.Shared.SelectedDeviceIdentifier;

    public Task RestartDeviceSupportAsync() => backend.RestartAsync();
    public Task ReinstallDeviceSupportAsync() => backend.UpdateDeviceSupportAsync();
    public Task RetryInstallAsync() => backend.RetryAsync();
    public async Task<UpdateFeedState> CheckUpdateFeedAsync()
    {
        try
        {
            // Passing true means a build the user skipped is still reported.
            var update = await updates.CheckAsync(true);
            // Without a newer build the installed version is reported, so the version is set
            // whenever the feed was reached.
            return new UpdateFeedState(true, update?.Version ?? AppInfo.Version, update != null, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                        or System.Text.Json.JsonException or InvalidDataException)
        {
            return new UpdateFeedState(false, null, false, ex.Message);
        }
    }
    public void ShowUpdates() => showUpdates();
}
