/*
 * Holds an earlier runtime's Python value, its Version and its Compatible flag.
 */
namespace ZalreBex.Desktop.Services;

internal sealed record PreviousRuntime(string Python, string Version, bool Compatible);
