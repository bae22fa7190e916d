namespace Conductor.App.Conformance;

/// <summary>What a check, or one board under it, came to.</summary>
public enum Verdict
{
    Pass,
    Fail,
    NotRun,
    KnownException,
}

/// <summary>One board's verdict, with the detail behind it.</summary>
public readonly record struct BoardVerdict(string Board, Verdict Verdict, string Detail);

/// <summary>A check's verdict for the whole colony, the boards beneath it, and the notes
/// saying why.</summary>
public sealed record CheckResult
{
    public required string Id { get; init; }

    public required string Title { get; init; }

    public required Verdict Verdict { get; init; }

    /// <summary>A sentence that stands alone: what was looked at, what was found, and a
    /// question when the result invites one.</summary>
    public required string Sentence { get; init; }

    /// <summary>The row per board — empty when there were no boards to speak of.</summary>
    public IReadOnlyList<BoardVerdict> Boards { get; init; } = Array.Empty<BoardVerdict>();

    /// <summary>The notes, as sentences.</summary>
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();

    /// <summary>Rolls board verdicts up into the colony's: one failure makes the whole
    /// check a failure, and NotRun only when nothing ran anywhere.</summary>
    public static Verdict Roll(IReadOnlyList<BoardVerdict> boards)
    {
        if (boards.Count == 0)
        {
            return Verdict.NotRun;
        }
        if (boards.Any(b => b.Verdict == Verdict.Fail))
        {
            return Verdict.Fail;
        }
        if (boards.Any(b => b.Verdict == Verdict.KnownException))
        {
            return Verdict.KnownException;
        }
        return boards.All(b => b.Verdict == Verdict.NotRun) ? Verdict.NotRun : Verdict.Pass;
    }

    /// <summary>A result saying why it did not run — the authored reason, passed through.</summary>
    public static CheckResult NotRun(string id, string title, string why) => new()
    {
        Id = id,
        Title = title,
        Verdict = Verdict.NotRun,
        Sentence = why,
        Boards = Array.Empty<BoardVerdict>(),
        Notes = Array.Empty<string>(),
    };
}
