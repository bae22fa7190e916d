using System.Collections.Immutable;
using System.Globalization;

namespace Conductor.Model;

/// <summary>Identity of a baseboard in a plan. Allocated from 1; 0 is <see cref="None"/>.</summary>
public readonly record struct BoardId(int Value)
{
    /// <summary>
    /// None is 0, which allocation never gives out, and it is also default(BoardId).
    /// </summary>
    public static BoardId None => new(0);

    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"B{Value}");
}

/// <summary>Edge <see cref="Index"/> of a board runs from outline corner Index to the next.</summary>
public readonly record struct BoardEdge(BoardId Board, int Index)
{
    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"{Board}.{Index}");
}

/// <summary>Two board edges laid together, held in a fixed order so a bond has one value however it was made.</summary>
public readonly record struct BoardBond
{
    BoardBond(BoardEdge a, BoardEdge b)
    {
        A = a; B = b;
    }

    public BoardEdge A { get; }
    public BoardEdge B { get; }

    /// <summary>
    /// Ends are ordered by board number, then edge index. Between(B2.0, B1.3) and Between(B1.3,
    /// B2.0) are therefore one value with A = B1.3, so a set holds a bond only once.
    /// </summary>
    public static BoardBond Between(BoardEdge a, BoardEdge b) =>
        (a.Board.Value, a.Index).CompareTo((b.Board.Value, b.Index)) <= 0
            ? new BoardBond(a, b)
            : new BoardBond(b, a);

    public bool Touches(BoardId board) => A.Board == board || B.Board == board;

    /// <summary>The edge on the far side from <paramref name="board"/>.</summary>
    public BoardEdge Away(BoardId board) => A.Board == board ? B : A;

    public override string ToString() => $"{A} = {B}";
}

/// <summary>A flat board the track is built on: its outline in layout millimetres.</summary>
public sealed record Baseboard(BoardId Id, string Name, ImmutableArray<Point2> Outline)
{
    /// <summary>
    /// Only the corners are shifted. Bonds name edges by index and still hold after the move.
    /// </summary>
    public Baseboard MovedBy(Point2 delta) =>
        this with { Outline = Outline.Select(corner => corner.Plus(delta)).ToImmutableArray() };
}
