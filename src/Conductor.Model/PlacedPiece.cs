namespace Conductor.Model;

/// <summary>A piece in a plan: a geometry (keyed into the catalogue), a placement, and whether it is mirrored.</summary>
public sealed partial record PlacedPiece( PieceId Id, string DefinitionCode, Placement At, bool Mirrored = false )
{
  /// <summary>The catalogue code that stands for a user-drawn free-form path.</summary>
  public const string FlexCode = "FLEX";

  /// <summary>A free-form path, or <see langword="null"/> for an ordinary catalogue piece.</summary>
  public FlexPath Flex { get; init; }

  /// <summary>True when this piece is a free-form path rather than a catalogue geometry.</summary>
  public bool IsFlex => this.Flex is not null;

  /// <summary>The catalogue code that stands for a schematic piece.</summary>
  public const string SchematicCode = "SCHEM";

  /// <summary>The schematic spec, or <see langword="null"/> when not a schematic piece.</summary>
  public SchematicSpec? Schematic { get; init; }
}
