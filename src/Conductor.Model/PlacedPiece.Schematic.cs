namespace Conductor.Model;

public sealed partial record PlacedPiece
{
  /// <summary>True when this piece is drawn from a <see cref="SchematicSpec"/> rather than a catalogue geometry.</summary>
  public bool IsSchematic => this.Schematic is not null;
}
