namespace Conductor.App;

/// <summary>
/// <see cref="PortA"/> and <see cref="PortB"/> name the TWO adapters, because
/// the direction only means something once both ports and the cable between them are
/// fixed and the boards are swapped. There is no host-to-host path (architecture
/// 9.7.3) - the existing diagnostic attaches ANOTHER BOARD's own socket to request
/// another board's bus state, so one computer running both ends measures a
/// computer-to-computer link that is not the path being tested.
/// </summary>
public sealed record LossTestOptions
{
    /// <summary>
    /// PortA and PortB have no default and are not required, so a caller that omits them gets null
    /// despite the non-nullable type.
    /// </summary>
    public string PortA { get; init; }
    public string PortB { get; init; }
    public int RampTop { get; init; } = 900;
    public double DwellSeconds { get; init; } = 10.0;
    /// <summary>
    /// Times are in seconds and may be fractional: by default a 10-second dwell and a 60-second
    /// soak.
    /// </summary>
    public double SoakSeconds { get; init; } = 60.0;
    public bool SkipProbe { get; init; }
    public int ProbeRate { get; init; } = 1_200;
    public double ProbeSeconds { get; init; } = 4.0;
    public string? ReportPath { get; init; }
}
