namespace Conductor.S2.Hub;

/// <summary>
/// One board's observed progress during an update wave.
/// </summary>
public sealed class BoardMeter
{
    /// <summary>
    /// Only code in this assembly creates meters; Target stays fixed while phase, sentence and byte
    /// counts are updated internally.
    /// </summary>
    internal BoardMeter(HubTarget target) => Target = target;

    public HubTarget Target { get; }

    public BoardPhase Phase { get; internal set; }

    /// <summary>The board's latest status message.</summary>
    public string? Sentence { get; internal set; }

    /// <summary>Bytes served so far.</summary>
    public long ServedBytes { get; internal set; }

    /// <summary>Bytes expected in total.</summary>
    public long ExpectedBytes { get; internal set; }
}
