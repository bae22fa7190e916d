using System.Collections.Immutable;
using System.Globalization;
using Conductor.Geometry;
using Conductor.Model;

namespace Conductor.App;

/// <summary>What would have to be removed and placed for a flex run to become catalogue pieces.</summary>
/// <param name="Command">The replacement, or null when there is none.</param>
/// <param name="Pieces">How many catalogue pieces cover the run.</param>
/// <param name="FlexRuns">How many flex runs are laid to cover what the catalogue pieces could not.</param>
/// <param name="MaxDeviationMm">The worst distance, in layout space, between where a piece's lead-out
/// ends and where the run it covers is at that point.</param>
/// <param name="Explanation">What happened, for the user.</param>
public readonly record struct LibraryFit(
    IPlanCommand? Command,
    int Pieces,
    int FlexRuns,
    double MaxDeviationMm,
    string Explanation)
{
    /// <summary>Whether <see cref="Command"/> is there at all.</summary>
    public bool Possible => Command is not null;
}

/// <summary>
/// Turns drawn flex into catalogue pieces, laying them one after another along the run and leaving a
/// short piece of flex only where the catalogue would not reach that far.
/// </summary>
public static class FitToLibrary
{
    /// <summary>How near a catalogue piece's end must come to the drawn run before it is worth
    /// using - 6 mm.</summary>
    private const double AcceptMm = 6.0;

    /// <summary>How much of the run may be left uncovered without laying flex for it - half a
    /// millimetre.</summary>
    private const double CrumbMm = 0.5;

    /// <summary>Covers a drawn run with catalogue pieces that still meet, left as flex only where
    /// nothing remains to cover.</summary>
    /// <param name="plan">The plan - nothing in it is changed here.</param>
    /// <param name="library">The catalogue to fit to.</param>
    /// <param name="id">The piece to be covered. Must be flex.</param>
    /// <returns>No command when there is no such piece, it is not flex, or no catalogue piece fits
    /// it - with an explanation saying which.</returns>
    public static LibraryFit Fit(LayoutPlan plan, TrackLibrary library, PieceId id)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(library);

        if (plan.Find(id) is not { } piece)
        {
            return new LibraryFit(null, 0, 0, 0, "There is no such piece.");
        }

        if (piece.Flex is null)
        {
            return new LibraryFit(
                null,
                0,
                0,
                0,
                piece.DefinitionCode + " is already a catalogue part - it needs no fitting.");
        }

        var plans = Convert(piece, library, out var pieces, out var flexRuns, out var deviation);
        if (plans.Count == 0)
        {
            return new LibraryFit(
                null,
                0,
                0,
                0,
                "That run is " + piece.Flex.LengthMm.ToString("0", CultureInfo.InvariantCulture) +
                " mm, shorter than the shortest piece in the " + library.Gauge + " catalogue. It stays as " +
                "flex, which is what flex is for.");
        }

        return new LibraryFit(
            new ReplaceWithRunCommand(
                ImmutableArray.Create(id),
                ImmutableArray.CreateRange(plans),
                Report(pieces, flexRuns, deviation)),
            pieces,
            flexRuns,
            deviation,
            Report(pieces, flexRuns, deviation));
    }

    /// <summary>Covers every flex run on the layout with catalogue pieces that still meet, in one
    /// undo step. A run that nothing in the catalogue fits stays as flex rather than failing the
    /// whole set.</summary>
    /// <param name="plan">The plan - nothing in it is changed here.</param>
    /// <param name="library">The catalogue, as in <see cref="Fit"/>.</param>
    /// <returns>No command when no flex run on the layout could be fitted.</returns>
    public static LibraryFit FitAll(LayoutPlan plan, TrackLibrary library)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(library);

        var replaced = new List<PieceId>();
        var laid = new List<(FlexPath?, string, Placement, bool)>();
        var pieces = 0;
        var flexRuns = 0;
        double maximumDeviation = 0;

        foreach (var piece in plan.Pieces)
        {
            if (piece.Flex is null)
            {
                continue;
            }

            var plans = Convert(piece, library, out var taken, out var left, out var deviation);
            if (plans.Count == 0)
            {
                continue;
            }

            replaced.Add(piece.Id);
            laid.AddRange(plans);
            pieces += taken;
            flexRuns += left;
            maximumDeviation = Math.Max(maximumDeviation, deviation);
        }

        if (replaced.Count == 0)
        {
            return new LibraryFit(null, 0, 0, 0, "There is no flex on this layout to fit.");
        }

        var summary = Report(pieces, flexRuns, maximumDeviation);
        return new LibraryFit(
            new ReplaceWithRunCommand(
                ImmutableArray.CreateRange(replaced),
                ImmutableArray.CreateRange(laid),
                summary),
            pieces,
            flexRuns,
            maximumDeviation,
            summary);
    }

    /// <summary>Covers one run, choosing at each point along it the catalogue piece - left- or
    /// right-handed, for a <see cref="PieceForm.Curve"/> one - whose end comes closest to the drawn
    /// run, and moving on from where that piece's lead-out ends, until no piece fits. Whatever is left
    /// over is covered by a fresh drawn run.</summary>
    /// <param name="piece">The flex piece to cover.</param>
    /// <param name="library">The catalogue.</param>
    /// <param name="pieces">Catalogue pieces chosen.</param>
    /// <param name="flexRuns">Drawn runs laid for the remainder - <c>0</c> or <c>1</c>.</param>
    /// <param name="deviationMm">The worst distance from where a chosen piece's lead-out ended to
    /// where the run was at that point.</param>
    /// <returns>One entry per piece to lay, or none when no catalogue piece fits at all.</returns>
    private static List<(FlexPath? Flex, string Code, Placement At, bool Mirrored)> Convert(
        PlacedPiece piece,
        TrackLibrary library,
        out int pieces,
        out int flexRuns,
        out double deviationMm)
    {
        pieces = 0;
        flexRuns = 0;
        deviationMm = 0;

        var path = piece.Mirrored ? piece.Flex!.Mirrored() : piece.Flex!;
        var plans = new List<(FlexPath?, string, Placement, bool)>();

        double alongMm = 0;
        var at = piece.At;

        while (true)
        {
            double remainingMm = path.LengthMm - alongMm;
            var best = Best(library, path, piece.At, alongMm, at, remainingMm);
            if (best is not ({ } definition, var mirrored, var lengthMm, var deviation))
            {
                break;
            }

            plans.Add((null, definition.Code, at, mirrored));
            pieces++;
            deviationMm = Math.Max(deviationMm, deviation);
            alongMm += lengthMm;

            // The next piece's position and heading in layout space, read off the tail port of the
            // piece just laid.
            var tail = PieceShapes.Ports(definition, at, mirrored)[1];
            at = new Placement(tail.Position, tail.OutwardHeadingRadians);
        }

        if (pieces == 0)
        {
            return [];
        }

        if (path.LengthMm - alongMm > CrumbMm)
        {
            var (localEnd, localEndHeading) = FlexShapes.EndPose(path);
            var layoutEnd = piece.At.ToLayout(localEnd);
            var layoutEndHeading = piece.At.ToLayoutHeading(localEndHeading);

            // The remainder is laid as flex from where the last piece ended to the run's own end,
            // both in layout space.
            if (FlexFit.Between(at.Origin, at.HeadingRadians, layoutEnd, layoutEndHeading) is { } rest)
            {
                plans.Add((rest, null!, at, false));
                flexRuns++;
            }
            else
            {
                return [];
            }
        }

        return plans;
    }

    /// <summary>The piece, left- or right-handed, whose end comes closest to where
    /// <paramref name="path"/> is once that piece's length further on from <paramref name="alongMm"/> -
    /// or nothing when no piece comes within <see cref="AcceptMm"/>.</summary>
    /// <param name="library">The catalogue.</param>
    /// <param name="path">The run's own geometry.</param>
    /// <param name="origin">Where the run itself was placed.</param>
    /// <param name="alongMm">Where along the run the piece about to be chosen starts.</param>
    /// <param name="at">Where that piece's own entry port is put.</param>
    /// <param name="remainingMm">How much of the run there is from <paramref name="alongMm"/> to its
    /// end - a piece longer than this by more than <see cref="AcceptMm"/> is not considered.</param>
    private static (PieceDefinition Piece, bool Mirrored, double LengthMm, double)? Best(
        TrackLibrary library,
        FlexPath path,
        Placement origin,
        double alongMm,
        Placement at,
        double remainingMm)
    {
        (PieceDefinition Piece, bool Mirrored, double LengthMm, double DeviationMm)? best = null;
        var bestCloseness = double.MaxValue;

        foreach (var definition in library.Pieces)
        {
            if (definition.Form == PieceForm.Turnout)
            {
                continue;
            }

            double lengthMm = PieceShapes.MainRoadLengthMm(definition);
            if (lengthMm <= 0 || lengthMm > remainingMm + AcceptMm)
            {
                continue;
            }

            // only a standard piece has a right-handed version of itself at all.
            var mirrors = definition.Form == PieceForm.Curve ? new[] { false, true } : new[] { false };

            foreach (var mirrored in mirrors)
            {
                var pose = PieceShapes.Ports(definition, at, mirrored)[1];

                // where the run itself is at that length, in layout space.
                var local = FlexShapes.PoseAt(path, alongMm + lengthMm).Position;
                var intended = origin.ToLayout(local);

                double deviation = pose.Position.DistanceTo(intended);
                if (deviation >= bestCloseness || deviation > AcceptMm)
                {
                    continue;
                }

                bestCloseness = deviation;
                best = (definition, mirrored, lengthMm, deviation);
            }
        }

        return best;
    }

    /// <summary>A short report of the fit, with the deviation in mm to one decimal place.</summary>
    private static string Report(int pieces, int flexRuns, double deviationMm)
    {
        string remainder = flexRuns switch
        {
            0 => "no flex left over",
            1 => "1 flex run",
            _ => flexRuns.ToString(CultureInfo.InvariantCulture) + " flex runs",
        };

        return string.Format(
            CultureInfo.InvariantCulture,
            "{0} pieces, {1}, max deviation {2:0.#} mm from what you drew.",
            pieces,
            remainder,
            deviationMm);
    }
}

/// <summary>
/// Replaces a set of pieces with an arrangement of catalogue pieces and drawn runs, in one
/// undoable step.
/// </summary>
public sealed class ReplaceWithRunCommand : IPlanCommand
{
    private ImmutableArray<PieceId> replaced;
    private ImmutableArray<(FlexPath? Flex, string Code, Placement At, bool Mirrored)> laid;

    /// <summary>Creates the action; an entry whose <c>Flex</c> is null lays a catalogue piece
    /// instead.</summary>
    /// <param name="replaced">The pieces to be removed.</param>
    /// <param name="laid">One entry per piece to replace them with.</param>
    /// <param name="what">A description of the replacement, used in the command's name.</param>
    public ReplaceWithRunCommand(
        ImmutableArray<PieceId> replaced,
        ImmutableArray<(FlexPath? Flex, string Code, Placement At, bool Mirrored)> laid,
        string what)
    {
        this.replaced = replaced;
        this.laid = laid;
        Name = "Fit to library - " + what;
    }

    /// <inheritdoc />
    public string Name { get; }

    /// <inheritdoc />
    public LayoutPlan Apply(LayoutPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);

        var result = plan;
        foreach (var id in replaced)
        {
            result = result.Remove(id);
        }

        foreach (var (flex, code, at, mirrored) in laid)
        {
            result = flex is not null
                ? result.AddFlex(flex, at, false).Plan
                : result.Add(code, at, mirrored).Plan;
        }

        return result;
    }
}
