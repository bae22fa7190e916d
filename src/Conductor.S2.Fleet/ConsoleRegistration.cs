using Conductor.S2.Protocol;

namespace Conductor.S2.Fleet;

/// <summary>
/// Who signed the computer up, and under what name — the operator's email, drawn from the
/// console's own identity.
/// </summary>
/// <remarks>
/// The customer name defaults to the account itself: the email is the one identifier the operator
/// actually uses, and a name they have to type in before a board will take a label is friction with
/// no organisational upside.
/// </remarks>
public sealed record ConsoleRegistration(string Email, string CustomerName)
{
    /// <summary>The registration for an email, or null when that email is not an identity.</summary>
    public static ConsoleRegistration? For(string? email, string? customerName)
    {
        // Null is treated as empty; the only shape check is a trimmed value containing '@'.
        var trimmed = (email ?? string.Empty).Trim();
        if (trimmed.Length == 0 || !trimmed.Contains('@'))
        {
            return null;
        }

        var named = (customerName ?? string.Empty).Trim();
        // A blank or null customer name falls back to the trimmed email, so " x@y " yields "x@y"
        // for both fields.
        return new ConsoleRegistration(trimmed, named.Length > 0 ? named : trimmed);
    }
}

/// <summary>One board's registration answer, as data.</summary>
public sealed record BoardRegistrationResult(
    uint Key,
    string Label,
    BoardRegistrationVerdict Verdict,
    BoardRegistrationOutcome Outcome,
    string Note);
