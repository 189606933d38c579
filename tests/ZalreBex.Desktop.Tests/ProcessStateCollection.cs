namespace ZalreBex.Desktop.Tests;

/// <summary>
/// Tests that set environment variables, AppSettings.Shared or DiskSpace.FreeBytes share process
/// state, so they run one at a time.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class ProcessStateCollection
{
    public const string Name = "Process state";
}
