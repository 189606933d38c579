/*
 * Runs the Python backend through the interpreter that DeviceSupportRuntime provides and talks to
 * it in newline-delimited JSON: SendAsync writes one command object per line to stdin, and
 * ReadMessagesAsync parses each stdout line and posts it to the UI thread, where Receive updates
 * Status or RemoteStatus and raises Message. Stderr lines go straight to the diagnostic log. The
 * process field marks the current child, so reader loops of a replaced or stopped child do not
 * report failures. UpdateDeviceSupportAsync and RestartAsync both stop the child (shutdown
 * command, then a kill after 25 seconds), drop and dispose its handle, and call StartAsync again.
 * Changed fires on probe results, on update and restart steps, and whenever the runtime changes.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZalreBex.Desktop.Localization;
using Avalonia.Threading;
using static ZalreBex.Desktop.Localization.Localizer;

namespace ZalreBex.Desktop.Services;

/// <summary>
/// Owns the Python backend process and exchanges NDJSON with it.
///
/// Bytes on stdout are protocol data only; the backend's stderr is forwarded
/// to the diagnostic log.
/// </summary>
public sealed class BackendHost : IDeviceBackend, IDisposable
{
    private Process? process;
    /// <summary>
    /// Set for the whole of StartAsync, so a call that overlaps its awaits returns early instead of
    /// launching a second process.
    /// </summary>
    private bool starting;

    /// <summary>Commands whose repeated receipt carries no new information.</summary>
    private static readonly HashSet<string> QuietCommands = ["scan", "probe"];

    /// <summary>Last summary logged; identical heartbeats are suppressed.</summary>
    private string? statusSummary;

    public event Action<JsonElement>? Message;
    public event Action<string>? Error;
    public event Action? Changed;

    public DeviceSupportRuntime Runtime { get; }
    public JsonElement? Status { get; private set; }

    /// <summary>Latest result of the network pre-check ("remote" frame).</summary>
    public JsonElement? RemoteStatus { get; private set; }

    /// <summary>
    /// Whether Apple's Mobile Device Service answers on 127.0.0.1:27015.
    /// null while unchecked.
    /// </summary>
    public bool? AppleDeviceSupportAvailable { get; private set; }

    public string? Failure { get; private set; }

    /// <summary>
    /// One permit, so concurrent SendAsync calls cannot interleave their lines on the child's
    /// stdin.
    /// </summary>
    private readonly SemaphoreSlim writes = new(1, 1);

    public BackendHost(DeviceSupportRuntime runtime)
    {
        Runtime = runtime;
        // Runtime state changes surface to subscribers as this host's own Changed event.
        Runtime.Changed += () => Changed?.Invoke();
    }

    public async Task StartAsync()
    {
        // A live child or a start already in progress makes this a no-op.
        if (starting || process is { HasExited: false })
        {
            return;
        }
        starting = true;
        try
        {
            await CheckAppleDeviceSupportAsync();
            var interpreter = await Runtime.EnsureReadyAsync();
            // Without an interpreter the start ends with no process and without calling Fail, so
            // any earlier Failure is left as it was.
            if (interpreter is null)
            {
                return;
            }
            var directory = Runtime.BackendDirectory!;
            Failure = null;

            // UTF8Encoding(false) writes no byte-order mark, so the first command line the backend
            // reads does not begin with one.
            var info = new ProcessStartInfo(interpreter)
            {
                WorkingDirectory = directory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardInputEncoding = new UTF8Encoding(false),
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            // -u turns off Python's output buffering, so each frame reaches ReadLineAsync as soon
            // as it is printed; the backend directory is both the last argument and PYTHONPATH.
            info.ArgumentList.Add("-u");
            info.ArgumentList.Add("-m");
            info.ArgumentList.Add("backend.server");
            info.ArgumentList.Add(directory);
            info.Environment["PYTHONPATH"] = directory;
            info.Environment["PYTHONUTF8"] = "1";
            info.Environment["PYTHONIOENCODING"] = "utf-8";
            info.Environment["ZALREBEX_COMPANION_VERSION"] = AppInfo.Version;
            DiagnosticLog.Append($"Starting device support: {interpreter} -m backend.server {directory}");

            process = Process.Start(info) ?? throw new InvalidOperationException(T("runtime.couldNotStart"));
            DiagnosticLog.Append($"Device support process started (pid {process.Id})");
            // The reader tasks are not awaited; each gets this specific child so it can later tell
            // whether it is still the current one.
            _ = ReadErrorsAsync(process);
            _ = ReadMessagesAsync(process);
        }
        catch (Exception ex)
        {
            // Any exception, including a null result from Process.Start, becomes Failure and the
            // Error event; the finally block still clears starting.
            Fail(ex.Message);
        }
        finally
        {
            starting = false;
        }
    }

    public async Task RetryAsync()
    {
        // A failed runtime is reset first; after that a missing or exited child is started, while
        // a live one only has the service port checked again.
        if (Runtime.State == DeviceSupportState.Failed)
        {
            Runtime.RetryAsync();
        }
        if (process is null || process.HasExited)
        {
            await StartAsync();
        }
        else
        {
            await CheckAppleDeviceSupportAsync();
        }
    }

    /// <summary>
    /// Probes the service's port.  A connect attempt only.
    /// </summary>
    public async Task CheckAppleDeviceSupportAsync()
    {
        bool available;
        using (var client = new TcpClient())
        using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
        {
            try
            {
                // The connect attempt is cut off after two seconds, and that cancellation counts
                // as unavailable, the same as a refused connection.
                await client.ConnectAsync("127.0.0.1", 27015, timeout.Token);
                available = true;
            }
            catch (Exception ex) when (ex is SocketException or OperationCanceledException)
            {
                available = false;
            }
        }
        // Sub-second poll loops must not grow the diagnostic log forever:
        // record verdicts (and changes), not every identical probe.
        if (AppleDeviceSupportAvailable != available)
        {
            DiagnosticLog.Append(
                $"Apple Mobile Device Service (127.0.0.1:27015): {(available ? "available" : "not reachable")}");
        }
        AppleDeviceSupportAvailable = available;
        // Changed fires after every probe, even when the result has not changed; only the log line
        // is deduplicated.
        Changed?.Invoke();
    }

    private async Task ReadMessagesAsync(Process child)
    {
        try
        {
            string? line;
            // Each stdout line must hold exactly one JSON document; a malformed line throws out of
            // the loop into the catch and ends reading for this child.
            while ((line = await child.StandardOutput.ReadLineAsync()) is not null)
            {
                using var document = JsonDocument.Parse(line);
                // The payload is cloned because the document is disposed at the end of the
                // iteration, while the UI thread uses the payload later.
                var payload = document.RootElement.Clone();
                Dispatcher.UIThread.Post(() => Receive(payload));
            }
            // A null line means stdout has closed; waiting for exit makes ExitCode readable.
            await child.WaitForExitAsync();
            DiagnosticLog.Append($"Device support process exited with code {child.ExitCode}");
            // A shutdown or replacement exit (expected, or deliberately killed
            // and reported by its own cleanup) is not an unexpected stop;
            // reporting it would override the updating/startup state.
            if (child.ExitCode != 0 && child == process && !IsUpdatingDeviceSupport)
            {
                Dispatcher.UIThread.Post(() => Fail(T("runtime.stoppedUnexpectedly")));
            }
        }
        // A replaced child's handle is disposed under this loop; only the current child's end
        // is a failure.
        catch (Exception ex) when (child == process)
        {
            Dispatcher.UIThread.Post(() => Fail(ex.Message));
        }
    }

    private void Receive(JsonElement payload)
    {
        // A frame without a string "type" is not stored, but it still reaches Message subscribers.
        var type = payload.TryGetProperty("type", out var kind) ? kind.GetString() : null;
        if (type == "status")
        {
            Status = payload;
            LogStatus(payload);
        }
        else if (type == "remote" && payload.TryGetProperty("checks", out _))
        {
            RemoteStatus = payload;
        }
        else if (type == "error")
        {
            DiagnosticLog.Append(
                $"Device support error{(payload.TryGetProperty("action", out var act) ? " (" + act.GetString() + ")" : "")}: "
                + (payload.TryGetProperty("message", out var m) ? m.GetString() : "unknown"));
        }
        // Every frame, including status, remote and error frames, is forwarded after the
        // bookkeeping above.
        Message?.Invoke(payload);
    }

    private void LogStatus(JsonElement status)
    {
        // For example, sessions
        // [{"name":"A","state":"ready","online":true},{"name":"B","state":"idle"}] give "A=ready,
        // B=idle (offline)", because any online value other than JSON true counts as offline.
        var sessions = status.TryGetProperty("sessions", out var s)
            ? string.Join(", ", s.EnumerateArray().Select(
                x => $"{(x.TryGetProperty("name", out var n) ? n.GetString() : "?")}="
                     + $"{(x.TryGetProperty("state", out var st) ? st.GetString() : "?")}"
                     + (x.TryGetProperty("online", out var o) && o.ValueKind is JsonValueKind.True ? "" : " (offline)")))
            : "";
        // An absent port interpolates as empty text, while an absent version reads "unknown"; an
        // empty or absent sessions list reads "[none]".
        var summary = $"Companion status: port {Format(status, "port")}, "
                      + $"pymobiledevice3 {Format(status, "version") ?? "unknown"}, "
                      + $"sessions [{(sessions.Length == 0 ? "none" : sessions)}]";
        if (Format(status, "discovery_error") is { } discovery)
        {
            summary += ", Bonjour error: " + discovery;
        }
        // Status frames that repeat an identical summary are not logged again.
        if (summary == statusSummary)
        {
            return;
        }
        statusSummary = summary;
        DiagnosticLog.Append(summary);
    }

    /// <summary>
    /// Missing properties and JSON null both give null; any other value is rendered with
    /// JsonElement.ToString.
    /// </summary>
    private static string? Format(JsonElement status, string name) =>
        status.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null ? v.ToString() : null;

    private void Fail(string message)
    {
        DiagnosticLog.Append($"Device support failure: {message}");
        Failure = message;
        Error?.Invoke(message);
    }

    private async Task ReadErrorsAsync(Process child)
    {
        // Runs until the child closes stderr.
        while (await child.StandardError.ReadLineAsync() is { } stderrLine)
        {
            DiagnosticLog.Append("backend: " + stderrLine);
        }
    }

    public async Task SendAsync(string command, params (string, JsonNode?)[] fields)
    {
        if (process is null || process.HasExited)
        {
            // With no live child the command is dropped, and only the Error event reports it.
            Error?.Invoke(T("runtime.unavailable"));
            return;
        }
        var message = new JsonObject { ["command"] = command };
        foreach (var (name, value) in fields)
        {
            // A field named "command" would overwrite the command set above, and a later duplicate
            // name replaces an earlier one.
            message[name] = value;
        }
        var line = message.ToJsonString();
        await writes.WaitAsync();
        try
        {
            // Logged before the write, so it does not depend on newline-terminated
            // stdout frames to appear post-mortem.
            if (!QuietCommands.Contains(command))
            {
                DiagnosticLog.Append("Command: " + line);
            }
            // WriteLineAsync supplies the newline that ends the frame, and the flush pushes it to
            // the child at once.
            await process.StandardInput.WriteLineAsync(line);
            await process.StandardInput.FlushAsync();
        }
        catch (IOException ex)
        {
            DiagnosticLog.Append("Device support write failed: " + ex.Message);
            Error?.Invoke(ex.Message);
        }
        finally
        {
            writes.Release();
        }
    }
    /// <summary>True while the user's Update Device Support is running.</summary>
    public bool IsUpdatingDeviceSupport { get; private set; }

    /// <summary>
    /// Discards the installed device support and installs the bundled copy —
    /// the user's explicit repair action.  The backend process using those
    /// files stops first.
    /// </summary>
    public async Task UpdateDeviceSupportAsync()
    {
        // Update and restart share IsUpdatingDeviceSupport, so neither runs while the other or a
        // runtime install is in progress; the flag also stops ReadMessagesAsync from reporting the
        // stopping child's exit as a failure.
        if (IsUpdatingDeviceSupport || Runtime.State == DeviceSupportState.Installing)
        {
            return;
        }
        IsUpdatingDeviceSupport = true;
        DiagnosticLog.Append("User chose Update Device Support");
        try
        {
            // The handle is captured before stopping, and the field is cleared only if no other
            // start has replaced it meanwhile.
            var stopped = process;
            await StopAsync();
            // Keep the handle even if stopping timed out: the state guard
            // below prevents reinstalling over a live process.
            if (ReferenceEquals(stopped, process))
            {
                process = null;
            }
            stopped?.Dispose();
            Failure = null;
            Changed?.Invoke();
            // The reinstall runs only after the old child has been stopped and its handle
            // disposed.
            await Runtime.ReinstallAsync();
            await StartAsync();
        }
        finally
        {
            IsUpdatingDeviceSupport = false;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Redoes the startup sequence — install (if needed), start, connect — as a
    /// troubleshooting action for a wedged backend, without touching the
    /// installed device support.
    /// </summary>
    public async Task RestartAsync()
    {
        if (IsUpdatingDeviceSupport || Runtime.State == DeviceSupportState.Installing)
        {
            return;
        }
        IsUpdatingDeviceSupport = true;
        DiagnosticLog.Append("Troubleshooting: restarting device support");
        try
        {
            var stopped = process;
            await StopAsync();
            if (ReferenceEquals(stopped, process))
            {
                process = null;
            }
            stopped?.Dispose();
            Failure = null;
            // Clearing Status keeps a status from before the restart from standing in for the new
            // process until it sends its own frame.
            Status = null;
            await StartAsync();
        }
        finally
        {
            IsUpdatingDeviceSupport = false;
            Changed?.Invoke();
        }
    }

    public async Task StopAsync()
    {
        if (process is null || process.HasExited)
        {
            return;
        }
        // If this write fails, SendAsync raises Error, but the wait below still runs; after 25
        // seconds without exit the whole process tree is killed.
        await SendAsync("shutdown");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(25));
        try
        {
            await process.WaitForExitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
        }
    }

    public void Dispose()
    {
        // Disposing skips the shutdown command: it cancels runtime work, kills a live child's
        // process tree at once and releases the handle.
        Runtime.Cancel();
        if (process is { HasExited: false })
        {
            process.Kill(entireProcessTree: true);
        }
        process?.Dispose();
    }
}
