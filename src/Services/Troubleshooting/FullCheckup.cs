namespace ZalreBex.Desktop.Services.Troubleshooting;

public static class FullCheckup
{
    /// <summary>
    /// These checks are named by id. The ids must match those the checkup produces.
    /// </summary>
    private static readonly HashSet<string> ContextChecks = ["server_listening", "win_network_profile"];
}
