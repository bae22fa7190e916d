using Conductor.Model;

namespace Conductor.Geometry;

/// <summary>
/// What <see cref="LoopSolver.Solve"/> proposes for the gap between <paramref name="A"/> and
/// <paramref name="C"/>: the one rigid move of the <paramref name="Moved"/> pieces that closes it, or no
/// move and the <paramref name="Explanation"/> of why not. Never applied here.
/// </summary>
public sealed record LoopSolution(PortRef A, PortRef C, double GapMm, double AngleDegrees,
    RigidMove? Move, IReadOnlyList<PieceId> Moved, string Explanation);
