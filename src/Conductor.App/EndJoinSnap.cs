namespace Conductor.App;

/// <summary>The outcome of an end join: the command to apply, or why none can be made.</summary>
public readonly record struct EndJoinResult(IPlanCommand? Command, string Explanation)
{
	/// <summary>
	/// With no command, Explanation says why the join cannot be made.
	/// </summary>
	public bool Possible => Command is not null;
}
