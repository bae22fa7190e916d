namespace Conductor.Model;

/// <summary>A location on the track: which piece, which road, how far along it, which way.</summary>
public readonly record struct TrackPosition( PieceId Piece, int Road, double AlongMm, bool Forward )
{
  /// <summary>A position that is nowhere; its <see cref="Exists"/> is false.</summary>
  public static TrackPosition None => new( PieceId.None, 0, 0, true );

  /// <summary>Whether this is a real position rather than <see cref="None"/>.</summary>
  public bool Exists => Piece != PieceId.None;
}
