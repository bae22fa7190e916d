namespace Conductor.S2.Config;

/// <summary>One entry of a field's choice list: the value written to the board and its label.</summary>
public sealed record SchemaChoice(int Value, string Label, string? Help = null);

/// <summary>A field's live source on the board (read from the schema; the console binds nothing to it yet).</summary>
public sealed record LiveBinding;
