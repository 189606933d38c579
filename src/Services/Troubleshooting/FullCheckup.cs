namespace ZalreBex.Desktop.Services.Troubleshooting;

public static class FullCheckup
{
    /// <summary>
    /// These checks are named by id. The ids must match those the checkup produces.
    /// </summary>
    private static readonly HashSet<string> ContextChecks = ["server_listening", "win_network_profile"];

    /// <summary>
    /// Problems about reaching this computer from another network. Without remote access turned
    /// on their Tailscale and remote checks fail by design, which is not something to report.
    /// </summary>
    private static readonly HashSet<string> RemoteProblems = ["app_remote_access", "remote_unreachable"];

    /// <summary>
    /// Runs every problem's checks and returns the problems with a check that needs attention,
    /// in catalog order. Progress is reported as (done, total) answers.
    /// </summary>
    public static async Task<IReadOnlyList<Problem>> RunAsync(TroubleshootEngine engine, bool remoteEnabled, Action<int, int> progress)
    {
        var problems = TroubleshootCatalog.Problems.Where(p => remoteEnabled || !RemoteProblems.Contains(p.Id)).ToList();
        // Most checks answer the same whichever problem asks, so they run once for all; a context
        // check answers for one problem, so it runs once for each problem that lists it.
        var shared = problems.SelectMany(p => p.Checks).Where(id => !ContextChecks.Contains(id)).Distinct().ToList();
        var perProblem = problems.SelectMany(p => p.Checks.Where(ContextChecks.Contains).Select(id => (Id: id, Problem: p.Id))).ToList();
        var total = shared.Count + perProblem.Count;
        var results = new Dictionary<(string Id, string? Problem), CheckResult>();
        progress(0, total);

        // One call, so the host's checks go out as a single request.
        await engine.RunChecksAsync(shared, _ => "", result =>
        {
            results[(result.Id, null)] = result;
            progress(results.Count, total);
        });
        foreach (var check in perProblem)
        {
            results[check] = await engine.RunNativeAsync(check.Id, check.Problem);
            progress(results.Count, total);
        }

        var found = new List<Problem>();
        var failures = new List<string>();
        foreach (var problem in problems)
        {
            var failing = problem.Checks
                .Where(id => results.GetValueOrDefault((id, ContextChecks.Contains(id) ? problem.Id : null))?.NeedsAttention == true)
                .ToList();
            if (failing.Count == 0) continue;
            found.Add(problem);
            failures.Add($"{problem.Id}:{string.Join("/", failing)}");
        }
        engine.Log.Checkup(found.Count, failures);
        return found;
    }
}
