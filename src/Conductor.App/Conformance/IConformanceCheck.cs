namespace Conductor.App.Conformance;

/// <summary>One row of Suite A: a requirement, what it needs of the bench, and the run that
/// decides it.</summary>
public interface IConformanceCheck
{
    string Id { get; }

    string Title { get; }

    CheckNeeds Needs { get; }

    Task<CheckResult> RunAsync(ConformanceContext context, CancellationToken cancellationToken = default);
}

/// <summary>What a check needs of the bench before it can run.</summary>
[Flags]
public enum CheckNeeds
{
    None = 0,

    /// <summary>An adaptor that can transmit on the bus.</summary>
    BusTransmit = 1,

    /// <summary>The boards' HTTP API.</summary>
    Http = 2,

    /// <summary>The simulator board on the bus.</summary>
    Simulator = 4,

    /// <summary>An operator at the bench to do something with their hands.</summary>
    PhysicalAct = 8,
}
