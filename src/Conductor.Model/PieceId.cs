using System.Globalization;

namespace Conductor.Model;

/// <summary>Identity of a piece in a plan. Allocated by the plan from 1; 0 is <see cref="None"/>.</summary>
public readonly record struct PieceId(int Value)
{
    public static PieceId None => new(0);

    /// <summary>
    /// Invariant culture keeps the text the same on every machine: piece 12 is always "P12".
    /// </summary>
    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"P{Value}");
}

/// <summary>One port of a placed piece: 0 the entry, 1 the main exit, 2 a turnout's diverging one.</summary>
public readonly record struct PortRef(PieceId Piece, int Port)
{
    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"{Piece}.{Port}");
}
