/*
 * Decides whether a pending device support update may be put off before the supplied start
 * callback runs. RunAsync asks the user only when an update is needed and a previous runtime
 * exists that can still be used. AskAsync limits that prompt to PromptTimeout and treats no answer
 * as Later. A Quit answer runs the quit callback and skips start; every other path ends by
 * awaiting start.
 */
namespace ZalreBex.Desktop.Services;

internal static class DeviceSupportStartup
{
    public static TimeSpan PromptTimeout { get; } = TimeSpan.FromSeconds(30);

    public static async Task RunAsync(
        DeviceSupportRuntime runtime,
        Func<Task> start,
        Func<bool, CancellationToken, Task<DeviceSupportUpdateChoice>> ask,
        Func<Task> quit)
    {
        if (runtime.State == DeviceSupportState.NeedsUpdate && runtime.HasPreviousRuntime)
        {
            if (runtime.CanUsePreviousRuntime)
            {
                var choice = await AskAsync(ask);
                if (choice == DeviceSupportUpdateChoice.Quit)
                {
                    await quit();
                    return;
                }

                if (choice == DeviceSupportUpdateChoice.Later) runtime.PostponeUpdate();
            }
            else DiagnosticLog.Append("Device support update starts without asking: the previous runtime cannot run this version");
        }

        await start();
    }

    private static async Task<DeviceSupportUpdateChoice> AskAsync(
        Func<bool, CancellationToken, Task<DeviceSupportUpdateChoice>> ask)
    {
        using var source = new CancellationTokenSource();
        var prompt = ask(true, source.Token);
        if (await Task.WhenAny(prompt, Task.Delay(PromptTimeout)) == prompt)
        {
            var choice = await prompt;
            DiagnosticLog.Append($"Device support update prompt: {choice}");
            return choice;
        }

        // Signals the token that was handed to ask; the prompt task itself is not awaited after
        // this point.
        source.Cancel();
        DiagnosticLog.Append($"Device support update prompt: unanswered after {PromptTimeout.TotalSeconds:0} s, Later");
        return DeviceSupportUpdateChoice.Later;
    }
}
