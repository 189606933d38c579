/*
 * Keeps the last 240 timestamped messages in memory and appends each one to desktop.log in the app
 * data directory. One lock serializes the queue updates, the file rotation and the writes, so
 * concurrent callers never interleave lines.
 */
namespace ZalreBex.Desktop.Services;

/// <summary>
/// An in-memory ring of recent operational events, also appended to a log file.
/// </summary>
public static class DiagnosticLog
{
    private static readonly object Gate = new();
    private static readonly Queue<string> Entries = new();

    public static string FilePath { get; } = Path.Combine(AppInfo.DataDirectory, "desktop.log");

    public static void Append(string message)
    {
        string line = $"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz}] {message}";
        lock (Gate)
        {
            Entries.Enqueue(line);
            // The oldest entries go first, so after the 241st Append the queue again holds 240.
            while (Entries.Count > 240)
            {
                Entries.Dequeue();
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // Once the file passes 2 MiB it is renamed to desktop.old.log, replacing any
                // earlier one, and a fresh file is started; a failed write still leaves the entry
                // in memory.
                if (File.Exists(FilePath) && new FileInfo(FilePath).Length > 2 * 1024 * 1024)
                {
                    File.Move(FilePath, Path.ChangeExtension(FilePath, ".old.log"), overwrite: true);
                }
                File.AppendAllText(FilePath, line + "\r\n");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    public static IReadOnlyList<string> Recent
    {
        get
        {
            lock (Gate)
            {
                // Returns a copy, so callers can enumerate it without holding the lock.
                return Entries.ToList();
            }
        }
    }
}
