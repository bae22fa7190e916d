namespace Conductor.S2.Config;

/// <summary>
/// One line off a board's event socket: the event's name and its data.
/// </summary>
public sealed record BoardEvent(string Name, string Data);
