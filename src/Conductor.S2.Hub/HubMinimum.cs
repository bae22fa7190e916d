/*
 * Carries an immutable Version and BetaBuild pair, compared by value.
 */
namespace Conductor.S2.Hub;

/// <summary>
/// Being sealed, no subtype can alter its equality.
/// </summary>
public sealed record HubMinimum(int Version, int BetaBuild);
