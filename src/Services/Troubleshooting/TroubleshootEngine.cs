using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalreBex.Desktop.Services.Troubleshooting;

/// <summary>
/// Runs diagnostics and repairs through the device backend that is already
/// connected, rather than opening a connection of its own.
/// </summary>
public sealed class TroubleshootEngine
{
    private readonly IDeviceBackend backend;
    private readonly NativeChecks native;
    private readonly NativeFixes fixes;

    public TroubleshootEngine(
        IDeviceBackend backend,
        ITroubleshootSystem system,
        ICompanionControl control,
        TroubleshootLog? log = null)
    {
        this.backend = backend;
        Log = log ?? TroubleshootLog.Shared;
        native = new NativeChecks(backend, system, control);
        fixes = new NativeFixes(backend, system, control);
        Control = control;
    }

    /// <summary>The check and fix transcript.</summary>
    public TroubleshootLog Log { get; }

    public ICompanionControl Control { get; }

    private TimeSpan checkTimeout = TimeSpan.FromSeconds(350);
    private TimeSpan fixTimeout = TimeSpan.FromSeconds(350);
    private TimeSpan settleDelay = TimeSpan.FromMilliseconds(800);

    /// <summary>How long the host may take to answer a check request.</summary>
    public TimeSpan CheckTimeout { get => checkTimeout; }

    /// <summary>How long a repair may take.</summary>
    public TimeSpan FixTimeout { get => fixTimeout; }

    /// <summary>Pause after a repair so its effect can settle.</summary>
    public TimeSpan SettleDelay { get => settleDelay; }

    /// <summary>
    /// The host counts as running only once the backend has a status and no recorded failure.
    /// </summary>
    public bool HostRunning { get => backend.Status.HasValue && backend.Failure is null; }

    /// <summary>
    /// Runs the selected checks and reports each result as it completes.
    ///
    /// A check the host does not answer in time reports as Skipped rather than
    /// stranding the page on "Checking...".
    /// </summary>
    public async Task RunChecksAsync(
        IReadOnlyCollection<string> ids,
        Func<string, string> contextFor,
        Action<CheckResult> report)
    {
        // The ids are copied first so the loop walks a snapshot even if the caller's collection
        // changes while checks are awaited.
        foreach (string id in ids.ToList())
        {
            if (!TroubleshootCatalog.NativeChecks.Contains(id)) continue;
            string context = contextFor(id);
            report(await native.RunAsync(id, context));
        }

        // Every id outside the native catalog goes to the host in one batched request, after all
        // native checks have reported.
        List<string> pythonChecks = ids.Where((string id) => !TroubleshootCatalog.NativeChecks.Contains(id)).ToList();
        if (pythonChecks.Count > 0)
        {
            await RunPythonAsync(pythonChecks, report);
        }
    }

    public Task<CheckResult> RunNativeAsync(string id, string context) => native.RunAsync(id, context);

    private async Task RunPythonAsync(List<string> ids, Action<CheckResult> report)
    {
        JsonElement? packet = null;
        if (HostRunning)
        {
            JsonNode[] checkData = ids.Select((string id) => (JsonNode)id).ToArray();
            List<(string Name, JsonNode Value)> checkFields = [("checks", new JsonArray(checkData))];
            string? checkDevice = Control.SelectedDevice;
            // The device id is sent only when one is selected; otherwise the field is left out
            // entirely.
            if (!string.IsNullOrEmpty(checkDevice))
            {
                checkFields.Add(("udid", checkDevice));
            }
            packet = await RequestAsync("troubleshoot-check", CheckTimeout, checkFields.ToArray());
        }

        // With no reply, every check is reported as Skipped: "timeout" if the host was running,
        // "unavailable" if it was not.
        List<CheckResult> results = packet is JsonElement r
            ? TroubleshootDecoder.Checks(r, ids)
            : ids.Select((string id) => CheckResult.Skipped(id, HostRunning ? "timeout" : "unavailable")).ToList();
        // Only results for ids that were asked for are reported; anything extra in the reply is
        // dropped.
        foreach (CheckResult result in results.Where((CheckResult r) => ids.Contains(r.Id)))
        {
            report(WithNativeFix(result));
        }
    }

    /// <summary>
    /// Attaches the catalog's native repair to a result that needs attention and
    /// carries no fix of its own.
    /// </summary>
    private static CheckResult WithNativeFix(CheckResult result)
    {
        if (result.Fix is not null || !result.NeedsAttention)
        {
            return result;
        }
        if (!TroubleshootCatalog.NativeFixFor.TryGetValue(result.Id, out string? fix))
        {
            return result;
        }
        return result with { Fix = fix };
    }

    /// <summary>
    /// Runs a repair. Failure is a <see cref="FixResult"/>, never an exception:
    /// the page must be able to go back to idle regardless.
    /// </summary>
    public async Task<FixResult> RunFixAsync(string fix)
    {
        FixResult result;
        try
        {
            // An unknown fix id has no catalog entry and falls to the default, which asks the host
            // to run it.
            switch (TroubleshootCatalog.Fixes.GetValueOrDefault(fix)?.Runner)
            {
                case Runner.Host:
                    result = await HostFixAsync("troubleshoot-host-fix", fix);
                    break;
                case Runner.Native:
                    result = await fixes.RunAsync(fix);
                    break;
                default:
                    result = await HostFixAsync("troubleshoot-fix", fix);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Any exception becomes a failed result with code ERROR, so callers always get a
            // FixResult back.
            result = FixResult.Failed(fix, "ERROR", ex.Message);
        }

        // Appended whatever the outcome.
        DiagnosticLog.Append($"Troubleshooting fix {fix}: {(result.Ok ? "done" : $"failed ({result.Code})")}");
        // A cancelled fix gets its own log entry instead of being written as an ordinary result.
        if (result.Code == "CANCELED")
        {
            Log.FixCanceled(fix);
        }
        else
        {
            Log.Fix(result);
        }

        // The pause follows every fix, including failed and cancelled ones, before the result is
        // returned.
        if (SettleDelay > TimeSpan.Zero)
        {
            await Task.Delay(SettleDelay);
        }
        return result;
    }

    private async Task<FixResult> HostFixAsync(string command, string fix)
    {
        // Without a running host the fix fails at once with UNAVAILABLE and nothing is sent.
        if (!HostRunning) return FixResult.Failed(fix, "UNAVAILABLE", "device support is not running");

        List<(string Name, JsonNode Value)> fields = [("fix", fix)];
        string? device = Control.SelectedDevice;
        if (!string.IsNullOrEmpty(device)) fields.Add(("udid", device));

        JsonElement? packet = await RequestAsync(command, FixTimeout, fields.ToArray());
        return packet is JsonElement r ? TroubleshootDecoder.Fix(r, fix) : FixResult.Failed(fix, "TIMEOUT", null);
    }

    /// <summary>
    /// Sends one packet and waits for the reply carrying its request id. The
    /// handlers are removed in finally.
    /// </summary>
    private async Task<JsonElement?> RequestAsync(string command, TimeSpan timeout, params (string Name, JsonNode Value)[] fields)
    {
        // Twelve hex characters of a fresh GUID tag this request, so replies to other outstanding
        // requests on the shared backend are ignored.
        string request = Guid.NewGuid().ToString("N")[..12];
        // Continuations run asynchronously so completing the reply inside the backend's message
        // handler does not resume the awaiting caller on that handler's thread.
        TaskCompletionSource<JsonElement> reply = new(TaskCreationOptions.RunContinuationsAsynchronously);

        void onMessage(JsonElement packet)
        {
            // The packet is cloned because the element may not outlive the handler's call; a
            // second matching reply is ignored by TrySetResult.
            if (TroubleshootDecoder.IsReply(packet, request)) reply.TrySetResult(packet.Clone());
        }

        // Any backend error cancels the wait, which then returns null and is treated the same as a
        // timeout.
        void onError(string message) => reply.TrySetCanceled();

        backend.Message += onMessage;
        backend.Error += onError;
        try
        {
            await backend.SendAsync(command, [("request", request), .. fields]);
            // Whichever finishes first wins; the delay task is not cancelled and simply runs out
            // on its own.
            Task elapsed = await Task.WhenAny(reply.Task, Task.Delay(timeout));
            // Null covers both timeout and cancellation, so callers never see an exception from a
            // missed reply.
            return elapsed == reply.Task && reply.Task.IsCompletedSuccessfully ? reply.Task.Result : null;
        }
        finally
        {
            // Handlers are detached on every path, including a throwing send, so finished requests
            // do not accumulate on the backend.
            backend.Message -= onMessage;
            backend.Error -= onError;
        }
    }

}
