namespace Conductor.App;

/// <summary>
/// The standing of hardware an Update affordance reaches: whether a target
/// exists, what waits otherwise, how it clears. A value, not prose composed at
/// a call site.
/// </summary>
/// <param name="Available">Whether the surface has hardware to reach.</param>
/// <param name="WaitingFor">For a console still locating hardware, what it waits for.</param>
/// <param name="HowToFix">How the operator clears a standing it owns.</param>
/// <param name="Locked">
/// Daemon-control standing: the target rejected connecting, very likely because
/// the operator's UI is connected.
/// </param>
public sealed record HardwareStanding(bool Available, string WaitingFor, string HowToFix, bool Locked) {
    /// <summary>
    /// The standing when hardware is reachable and unlocked, built once and shared. Because records
    /// compare by value, an equal instance built elsewhere also equals Open.
    /// </summary>
    public static HardwareStanding Open { get; } = new(true, string.Empty, string.Empty, false);
}
