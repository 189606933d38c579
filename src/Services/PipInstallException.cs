/*
 * Keeps the last five meaningful pip output lines and turns a pip failure into a
 * PipInstallException. Observe drops blank lines and Progress lines. Failure classifies the kept
 * tail, picks a localized message, and puts the exit code plus the raw tail in Detail.
 */
using ZalreBex.Desktop.Localization;

namespace ZalreBex.Desktop.Services;

internal sealed class PipOutput
{
    private readonly Queue<string> lines = [];

    public void Observe(string line)
    {
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith("Progress ", StringComparison.Ordinal)) return;
        lines.Enqueue(line);
        while (lines.Count > 5) lines.Dequeue();
    }

    public static PipFailureKind Classify(IEnumerable<string> lines)
    {
        var text = string.Join("\n", lines);
        bool Has(string value) => text.Contains(value, StringComparison.OrdinalIgnoreCase);
        // Disk-full text is checked before 'hash', so a tail containing both is reported as
        // DiskFull; otherwise any mention of 'hash' means Verification.
        if (Has("No space left") || Has("ENOSPC") || Has("Errno 28") || Has("not enough space") || Has("disk is full"))
            return PipFailureKind.DiskFull;
        return Has("hash") ? PipFailureKind.Verification : PipFailureKind.Other;
    }

    public PipInstallException Failure(int exitCode)
    {
        var detail = $"pip exited with code {exitCode}:\n{string.Join("\n", lines)}";
        var message = Classify(lines) switch
        {
            PipFailureKind.Verification => Localizer.T("runtime.packageVerificationFailed"),
            PipFailureKind.DiskFull => Localizer.T("runtime.diskFull"),
            _ => Localizer.T("runtime.installFailed")
        };
        return new PipInstallException(message, detail);
    }
}

public sealed class PipInstallException(string message, string detail) : IOException(message)
{
    public string Detail { get; } = detail;
}
