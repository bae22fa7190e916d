using Conductor.S2.Fleet;
using Conductor.S2.Link;

namespace Conductor.App.Conformance;

/// <summary>What a check may see and use beyond its own board: the fleet, the bus, the
/// board API and the operator at the bench.</summary>
public sealed class ConformanceContext
{
    public required IReadOnlyList<FleetBoard> Boards { get; init; }

    /// <summary>The bus witness, when one was handed over.</summary>
    public IBusWitness? Bus { get; init; }

    public IBoardApi? Api { get; init; }

    /// <summary>Who answers a pick-it-up instruction; unattended unless one is given.</summary>
    public IBenchOperator Operator { get; init; } = new UnattendedOperator();

    /// <summary>How long to listen for a board's own traffic before concluding it is
    /// silent.</summary>
    public TimeSpan ProbeWindow { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>Whether the simulator board is present. No simulator, no simulator check.</summary>
    public bool SimulatorPresent { get; init; }

    /// <summary>Addresses a board the way an operator would name it, for a sentence on the
    /// page: the product it identifies as, and its hostname or bus id.</summary>
    public static string Name(FleetBoard board)
    {
        ArgumentNullException.ThrowIfNull(board);
        // Falls back from product name to numeric product id to a fixed phrase, so the result is
        // never empty.
        var product = board.ProductName ?? (board.ProductId is { } id ? $"product {id}" : "unknown product");
        // A bus id of 0 is taken to mean no id at all.
        var label = board.Hostname ?? (board.CanId != 0 ? $"id {board.CanId}" : "unidentified");
        return product + " " + label;
    }
}

/// <summary>No operator at the keyboard: every instruction is answered with no.</summary>
public sealed class UnattendedOperator : IBenchOperator
{
    /// <summary>
    /// Answers at once without waiting, so a check that needs the operator fails fast instead of
    /// stalling.
    /// </summary>
    public Task<bool> RequestAsync(string instruction, CancellationToken cancellationToken = default)
        => Task.FromResult(false);
}
