namespace Conductor.S2.Config;

/// <summary>A servo movement type: its id, label and help text.</summary>
public sealed record ServoMovementType(int Id, string Name, string Help);
