namespace ZalreBex.Desktop.Services.Troubleshooting;

/// <summary>The progress of a fix, carrying its outcome once it has finished.</summary>
public sealed record FixProgress
{
	/// <summary>
	/// Immutable once built; a new instance is created for each phase change.
	/// </summary>
	private readonly FixPhase phase;
	private readonly FixResult? result;

	/// <summary>
	/// The result is expected only for the finished phases; earlier phases leave it null.
	/// </summary>
	public FixProgress(FixPhase phase, FixResult? result = null)
	{
		this.phase = phase;
		this.result = result;
	}

	/// <summary>What to show next to the button.</summary>
	public FixPhase Phase => phase;

	/// <summary>The outcome, once <see cref="Phase" /> is <see cref="FixPhase.Succeeded" /> or <see cref="FixPhase.Failed" />.</summary>
	public FixResult? Result => result;
}
