/*
 * Turns the current selection into an InspectorView: a title plus rows of labelled text, each row
 * able to carry a warning flag. Of picks one view in a fixed order: a selected joint first, then a
 * lone signal, then by how many pieces are selected (none gives layout totals, one gives piece
 * detail, more gives aggregates). Each view reads the plan and library without changing them, and
 * resolves stale ids to a "Nothing" view or skips them rather than throwing. All numbers go
 * through the invariant-culture helpers at the bottom, so the panel text does not vary with the
 * user's locale.
 */
using System.Collections.Immutable;
using System.Globalization;
using Conductor.Geometry;
using Conductor.Model;

namespace Conductor.App;

/// <summary>
/// What the Properties panel shows, given what is selected.
///
/// Pure and testable, for the same reason the ledger and the breaker findings are: a panel
/// that quietly shows the wrong number is worse than no panel, and a calculation living inside
/// the panel cannot be checked.
///
/// The rules:
///   - selection in, LayoutPlan/geometry out;
///   - layout totals when nothing is selected;
///   - one piece → that piece;
///   - several → count, total, and how many joints are insulated within the selection.
/// </summary>
public static class Inspector
{
    /// <summary>Summarise the selection. Never throws on an empty or stale selection.</summary>
    /// <param name="minimumRadiusMm">
    /// The minimum radius from the user's scale. A parameter so the inspector does not bake
    /// one scale's figure into two places.
    /// </param>
    public static InspectorView Of(
        LayoutPlan plan, TrackLibrary library, PlanSelection selection,
        double minimumRadiusMm = 438.0)
    {
        // Only null arguments throw; an empty selection still yields a view, the layout totals.
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(selection);

        // A selected joint comes before anything else.
        if (selection.Joint is { } joint)
            return OfJoint(plan, library, joint);

        // The signal view needs exactly one signal and no pieces. Two signals with no pieces fall
        // through to the layout totals, and a signal selected alongside pieces shows the piece
        // view instead.
        if (selection.Signals.Count == 1 && selection.Pieces.Count == 0)
            return OfSignal(plan, selection.Signals.First());

        return selection.Pieces.Count switch
        {
            0 => OfLayout(plan, library),
            1 => OfPiece(plan, library, selection.Pieces.First(), minimumRadiusMm),
            _ => OfMany(plan, library, selection.Pieces, minimumRadiusMm),
        };
    }

    private static InspectorView OfLayout(LayoutPlan plan, TrackLibrary library)
    {
        // Pieces with no definition add nothing to the length but are still counted in the flex
        // tally.
        double totalMm = 0;
        int flex = 0;
        foreach (var piece in plan.Pieces)
        {
            var definition = library.DefinitionFor(piece);
            if (definition is not null)
                totalMm += PieceShapes.MainRoadLengthMm(definition);
            if (piece.IsFlex) flex++;
        }

        // Each of these three counts turns its row into a warning once it is above zero.
        int openEnds = Snapper.FreePorts(plan, library).Count();
        int gaps = Levels.Clearances(plan, library).Count;
        int strained = JointStrain.Report(plan, library).Count;

        var rows = ImmutableArray.CreateBuilder<InspectorRow>();
        rows.Add(new InspectorRow("Pieces", Count(plan.Count)));
        rows.Add(new InspectorRow("Of which flex", Count(flex)));
        rows.Add(new InspectorRow("Track", Mm(totalMm)));
        rows.Add(new InspectorRow("Joints", Count(plan.Joints.Count)));
        rows.Add(new InspectorRow("Rail cuts", Count(plan.Insulations.Count)));
        rows.Add(new InspectorRow("Signals", Count(plan.Signals.Count)));
        rows.Add(new InspectorRow("Open ends", Count(openEnds), openEnds > 0));
        rows.Add(new InspectorRow("Low crossings", Count(gaps), gaps > 0));
        rows.Add(new InspectorRow("Strained joints", Count(strained), strained > 0));

        return new InspectorView("Layout", rows.ToImmutable());
    }

    private static InspectorView OfPiece(
        LayoutPlan plan, TrackLibrary library, PieceId id, double minimumRadiusMm)
    {
        // A stale id or an unknown definition gives an empty "Nothing" view rather than an
        // exception.
        if (plan.Find(id) is not { } piece ||
            library.DefinitionFor(piece) is not { } definition)
            return new InspectorView("Nothing", []);

        return new InspectorView(Title(definition, piece),
            PieceRows(plan, library, id, piece, definition, minimumRadiusMm));
    }

    /// <summary>
    /// The rows a single piece answers with.
    /// </summary>
    private static ImmutableArray<InspectorRow> PieceRows(
        LayoutPlan plan, TrackLibrary library, PieceId id, PlacedPiece piece,
        PieceDefinition definition, double minimumRadiusMm)
    {
        var rows = ImmutableArray.CreateBuilder<InspectorRow>();
        rows.Add(new InspectorRow("Length", Mm(PieceShapes.MainRoadLengthMm(definition))));

        // Flex pieces report their path; a flex piece without a path falls to the fixed-radius
        // check, which adds a Radius row only when the definition's radius is positive.
        if (definition.Form == PieceForm.Flex && piece.Flex is { } path)
        {
            rows.Add(new InspectorRow("Segments", Count(path.Segments.Length)));
            // A curved path is flagged when its tightest radius is below the scale minimum, e.g.
            // 400 against 438.
            rows.Add(path.IsStraight
                ? new InspectorRow("Radius", "straight")
                : new InspectorRow("Tightest radius",
                    Mm(path.MinimumRadiusMm), path.MinimumRadiusMm < minimumRadiusMm));
        }
        else if (definition.RadiusMm > 0)
        {
            rows.Add(new InspectorRow("Radius",
                Mm(definition.RadiusMm), definition.RadiusMm < minimumRadiusMm));
        }

        // The scale figure is shown only when an earlier row warns, so the reference sits beside
        // the too-tight radius it explains.
        if (rows.Any(r => r.IsWarning))
            rows.Add(new InspectorRow("Scale minimum", Mm(minimumRadiusMm)));

        // Height and Gradient appear only when the gradient is known; height is read at the
        // piece's end 0.
        var gradient = Levels.GradientOf(plan, library, id);
        if (gradient.IsKnown)
        {
            rows.Add(new InspectorRow("Height",
                Mm(plan.HeightAt(new PortRef(id, 0)))));
            // The warning threshold is 25 per mille, i.e. 2.5%, in either direction: -30 is
            // flagged, exactly 25 is not.
            rows.Add(new InspectorRow("Gradient",
                gradient.PerMille == 0
                    ? "level"
                    : string.Create(CultureInfo.InvariantCulture,
                        $"{gradient.OneIn}  ({gradient.Percent:0.#}%)"),
                Math.Abs(gradient.PerMille) > 25.0));
        }

        rows.Add(new InspectorRow("Position", Xy(piece.At.Origin)));
        rows.Add(new InspectorRow("Heading", Degrees(piece.At.HeadingDegrees)));
        if (piece.Mirrored) rows.Add(new InspectorRow("Laid", "mirrored"));

        // Ends are checked by index from 0 up to the shape's port count. A piece with 3 ends and 2
        // joins reads "2 of 3 ends" and is flagged.
        int ports = PieceShapes.Ports(definition, piece.At, piece.Mirrored).Count();
        int joined = 0;
        for (int i = 0; i < ports; i++)
            if (plan.IsPortJoined(new PortRef(id, i))) joined++;
        rows.Add(new InspectorRow("Joined",
            string.Create(CultureInfo.InvariantCulture, $"{joined} of {ports} ends"),
            joined < ports));

        return rows.ToImmutable();
    }

    /// <summary>
    /// Several pieces: whether they are all the same piece, their total length and their
    /// tightest radius.
    /// </summary>
    private static InspectorView OfMany(
        LayoutPlan plan, TrackLibrary library, IReadOnlyCollection<PieceId> ids,
        double minimumRadiusMm)
    {
        // tightest starts at infinity so that a selection of only straights never sets it and the
        // radius row is omitted.
        double total = 0;
        double tightest = double.PositiveInfinity;
        string? sameAsFirst = null;
        bool mixed = false;

        foreach (var id in ids)
        {
            if (plan.Find(id) is not { } piece ||
                library.DefinitionFor(piece) is not { } definition)
                continue;

            total += PieceShapes.MainRoadLengthMm(definition);
            if (definition.RadiusMm > 0) tightest = Math.Min(tightest, definition.RadiusMm);

            // The first resolved code is the reference, and any later difference marks the
            // selection mixed. If no id resolves, the row also reads "mixed".
            if (sameAsFirst is null) sameAsFirst = definition.Code;
            else if (!string.Equals(sameAsFirst, definition.Code, StringComparison.Ordinal))
                mixed = true;
        }

        var rows = ImmutableArray.CreateBuilder<InspectorRow>();
        rows.Add(new InspectorRow("Piece", mixed ? "mixed" : (sameAsFirst ?? "mixed")));
        rows.Add(new InspectorRow("Total length", Mm(total)));
        if (!double.IsPositiveInfinity(tightest))
            rows.Add(new InspectorRow("Tightest radius", Mm(tightest), tightest < minimumRadiusMm));

        // Insulated joints are joints between two selected pieces; the rest lead away from it,
        // and counting those too would make every cut on the layout look chosen here.
        int insulated = 0;
        // A set makes each joint's two membership checks constant-time.
        var set = new HashSet<PieceId>(ids);
        foreach (var joint in plan.Joints)
            if (set.Contains(joint.A.Piece) && set.Contains(joint.B.Piece) &&
                plan.InsulationAt(joint) != RailSide.None)
                insulated++;
        rows.Add(new InspectorRow("Rail cuts within", Count(insulated)));

        // The title counts every selected id, stale ones included, while the rows above skip them.
        return new InspectorView(
            string.Create(CultureInfo.InvariantCulture, $"{ids.Count} pieces"),
            rows.ToImmutable());
    }

    private static InspectorView OfJoint(LayoutPlan plan, TrackLibrary library, Joint joint)
    {
        var rows = ImmutableArray.CreateBuilder<InspectorRow>();

        // When no measurement comes back, the view shows only the Between and Insulated rows. All
        // three measured rows share one strain flag.
        if (JointStrain.Measure(plan, library, joint) is { } measurement)
        {
            rows.Add(new InspectorRow("Gap", Mm(measurement.GapMm), measurement.IsStrained));
            rows.Add(new InspectorRow("Angle",
                Degrees(measurement.AngleDegrees), measurement.IsStrained));
            rows.Add(new InspectorRow("Strain", measurement.Level.ToString(),
                measurement.IsStrained));
        }

        rows.Add(new InspectorRow("Between", joint.ToString()));
        rows.Add(new InspectorRow("Insulated", plan.InsulationAt(joint).ToString()));
        return new InspectorView("Joint", rows.ToImmutable());
    }

    private static InspectorView OfSignal(LayoutPlan plan, SignalId id)
    {
        // A signal id that no longer resolves gives the empty "Nothing" view.
        if (plan.FindSignal(id) is not { } signal)
            return new InspectorView("Nothing", []);

        var rows = ImmutableArray.CreateBuilder<InspectorRow>();
        rows.Add(new InspectorRow("Kind", Aspects(signal.Kind)));
        rows.Add(new InspectorRow("On piece", signal.Where.Piece.ToString()));
        rows.Add(new InspectorRow("Along", Mm(signal.Where.AlongMm)));
        rows.Add(new InspectorRow("Side", signal.LeftHand ? "left of the line" : "right of the line"));
        rows.Add(new InspectorRow("Reads", signal.Where.Forward ? "with the road" : "against it"));

        // A blank or whitespace name falls back to the generic title.
        return new InspectorView(
            string.IsNullOrWhiteSpace(signal.Name) ? "Signal" : signal.Name,
            rows.ToImmutable());
    }

    /// <summary>The piece's name, said the way the ledger would say it.</summary>
    private static string Title(PieceDefinition definition, PlacedPiece piece) =>
        definition.Form switch
        {
            PieceForm.Flex => piece.Flex is { IsStraight: true } ? "Flex, straight" : "Flex, curved",
            PieceForm.Turnout => definition.Code + " turnout",
            PieceForm.Curve => definition.Code + " curve",
            _ => definition.Code + " straight",
        };

    /// <summary>
    /// Kinds not listed here show their enum name.
    /// </summary>
    private static string Aspects(SignalKind kind) => kind switch
    {
        SignalKind.TwoAspect => "2 aspect colour light",
        SignalKind.ThreeAspect => "3 aspect colour light",
        SignalKind.FourAspect => "4 aspect colour light",
        SignalKind.Semaphore => "semaphore",
        _ => kind.ToString(),
    };

    /// <summary>
    /// Infinity renders as "-". Other values round to one decimal and drop a trailing zero, e.g.
    /// 438.27 → "438.3 mm" and 438.0 → "438 mm".
    /// </summary>
    private static string Mm(double value) =>
        double.IsPositiveInfinity(value)
            ? "-"
            : string.Create(CultureInfo.InvariantCulture, $"{value:0.#} mm");

    private static string Degrees(double value) =>
        string.Create(CultureInfo.InvariantCulture, $"{value:0.#} deg");

    /// <summary>
    /// Uses invariant group separators, e.g. 1234 → "1,234".
    /// </summary>
    private static string Count(int value) =>
        value.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Coordinates are rounded to whole millimetres.
    /// </summary>
    private static string Xy(Point2 point) =>
        string.Create(CultureInfo.InvariantCulture, $"{point.X:0}, {point.Y:0} mm");
}
