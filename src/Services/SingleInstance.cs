using System.IO.Pipes;
using Avalonia.Threading;

namespace ZalreBex.Desktop.Services;

/// <summary>
/// One tray instance per user: the first launch holds a named mutex and listens on a named pipe;
/// a later launch finds the mutex taken, knocks on the pipe and exits.
/// </summary>
internal static class SingleInstance
{
    // Named after the data folder, so one instance runs per folder, that is per user.
    private static readonly string Name = "ZalreBexCompanion-" + Convert.ToHexStringLower(
        System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(AppInfo.DataDirectory)))[..16];
    // Kept for the life of the process; the mutex is released when the process ends.
    private static Mutex? mutex;

    public static bool TryAcquire()
    {
        mutex = new Mutex(initiallyOwned: true, Name, out var createdNew);
        return createdNew;
    }

    public static void SignalRunningInstance()
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", Name, PipeDirection.Out);
            pipe.Connect(TimeSpan.FromSeconds(2));
            pipe.WriteByte(1);
        }
        catch (Exception error) when (error is IOException or TimeoutException or UnauthorizedAccessException)
        {
            // The running instance is starting or stopping; this launch just exits.
            DiagnosticLog.Append($"Could not signal the running instance: {error.Message}");
        }
    }

    /// <summary>
    /// Each knock runs action on the UI thread; the listener lives as long as the process.
    /// </summary>
    public static void ListenForActivation(Action action) => Task.Run(async () =>
    {
        while (true)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(Name, PipeDirection.In, 1);
                await pipe.WaitForConnectionAsync();
                if (pipe.ReadByte() >= 0) Dispatcher.UIThread.Post(action);
            }
            catch (IOException error)
            {
                DiagnosticLog.Append($"Activation listener: {error.Message}");
                await Task.Delay(1000);
            }
        }
    });
}
