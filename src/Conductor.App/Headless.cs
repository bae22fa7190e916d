using System.Globalization;
using Conductor.Entitlement;
using Conductor.Geometry;
using Conductor.Model;
using Conductor.S2.Analysis;
using Conductor.Persistence;
using Conductor.S2.Depot;

namespace Conductor.App;

/// <summary>
/// Owner-key query and minting.
/// </summary>
public static class OwnerKeyFlow
{
    public static int Status(TextWriter console)
    {
        var store = new KeyStore(ConductorHome.Resolve(), new DpapiProtector());
        // Today's date is taken in UTC, so close to midnight it can differ from the PC's local
        // date.
        var licence = store.Load(DateOnly.FromDateTime(DateTime.UtcNow), out var fault);
        if (licence is null)
        {
            // No fault means nothing is held yet. This is a normal state, so it exits 0, while a
            // held key that fails gives 1.
            console.WriteLine(fault == OwnerKeyFault.None
                ? "No licence held on this PC yet. Stable firmware and every recovery are fully available without one."
                : OwnerKeyCodec.Explain(fault));

            return fault == OwnerKeyFault.None ? 0 : 1;
        }

        var claims = licence.Claims;
        console.WriteLine($"Licence {claims.KeyId}");
        console.WriteLine($"  issued to {claims.Customer} <{claims.Email}> on {claims.Issued}");
        console.WriteLine("  products: " + string.Join(", ", claims.Products));
        // A null expiry is shown as perpetual.
        console.WriteLine("  channels: " + string.Join(", ", claims.Channels) + (claims.Expires is null ? "  (perpetual)" : $"  expires {claims.Expires}"));

        return 0;
    }

    /// <summary>The admin tool: mints a key file with the signing key, as the offline fallback to issuing through the shop site.</summary>
    public static int Mint(string customer, string email, string products, string channels, string? expires, string serial, string keyFile, string outPath, TextWriter console)
    {
        var issued = DateOnly.FromDateTime(DateTime.UtcNow);
        var claims = new OwnerKeyClaims
        {
            KeyId = KeyMint.MakeKeyId(issued, serial),
            Customer = customer,
            Email = email,
            Products = products.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            Channels = channels.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            Issued = issued.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Expires = expires,
        };

        string blob;
        // Only a missing file becomes exit code 1 with its message; any other failure from Issue
        // propagates.
        try { blob = KeyMint.Issue(claims, keyFile); }
        catch (FileNotFoundException ex) { console.WriteLine(ex.Message); return 1; }

        // Overwrites any file already at outPath.
        File.WriteAllText(outPath, blob);
        console.WriteLine($"Minted {claims.KeyId} -> {outPath}");
        console.WriteLine($"  {customer} <{email}>  products {string.Join(",", claims.Products)}  channels {string.Join(",", claims.Channels)}");
        console.WriteLine("Issue it from the shop's licensing page instead where you can - the customer's PC then collects it by itself. This file is the offline fallback only.");

        return 0;
    }
}

/// <summary>
/// Builds a layout plan engineering-style rather than drawing by hand: place a piece, or walk one out to measured connectors (ADR 0002).
/// </summary>
public sealed class PlanBuilder
{
    private readonly TrackLibrary _library;

    public PlanBuilder(TrackLibrary library, LayoutPlan? initial = null)
    {
        ArgumentNullException.ThrowIfNull(library);
        _library = library;
        Plan = initial ?? LayoutPlan.Empty;
    }

    public LayoutPlan Plan { get; private set; }

    /// <summary>Place one piece at a chosen placement, no checks — the plan is the design and safety is a verdict, not a gate (ADR 0002 §17).</summary>
    public PieceId Place(string code, Placement at, bool mirrored = false)
    {
        Definition(code);   // only to fail fast on an unknown code, before it enters the plan
        var (plan, id) = Plan.Add(code, at, mirrored);
        Plan = plan;

        return id;
    }

    /// <summary>
    /// Attach a piece to an open connector of the plan at exactly its catalogue geometry (ADR 0002 Decision 2), mated on the chosen connector of the new piece and joined to the target.
    /// </summary>
    public PieceId Attach(PortRef to, string code, bool mirrored = false, int usingPort = 0)
    {
        var definition = Definition(code);
        var target = PoseOf(to);
        // The new piece is positioned so that its usingPort connector lands on the target's pose.
        // Its placement is derived, not chosen.
        var at = PieceShapes.MateTo(definition, mirrored, usingPort, target);

        var (afterAdd, id) = Plan.Add(code, at, mirrored);
        // The join is made on the plan that already holds the new piece, because its id only
        // exists after Add.
        Plan = afterAdd.Join(to, new PortRef(id, usingPort));

        return id;
    }

    /// <summary>Attach a run of pieces in a line from an open connector of the plan, returning the last piece's far connector.</summary>
    public PortRef Run(PortRef from, string code, int count, bool mirrored = false)
    {
        var head = from;
        // A count of zero or less attaches nothing and returns from unchanged. Each piece mates on
        // its connector 0.
        for (var i = 0; i < count; i++)
        {
            var piece = Attach(head, code, mirrored);
            head = new PortRef(piece, 1);   // a straight's far end (family spec section 3.6)
        }

        return head;
    }

    /// <summary>Join two already-placed connectors by a mechanical connector (family spec section 3.3).</summary>
    public void Join(PortRef a, PortRef b) => Plan = Plan.Join(a, b);

    /// <summary>The absolute pose (position and heading) of one placed connector, from the catalogue geometry and the piece's placement.</summary>
    public PortPose PoseOf(PortRef port)
    {
        // A piece absent from the plan throws rather than returning a default pose.
        var piece = Plan.Find(port.Piece) ?? throw new ArgumentException($"No piece {port.Piece} in the plan.", nameof(port));
        var definition = Definition(piece.DefinitionCode);
        var poses = PieceShapes.Ports(definition, piece.At, piece.Mirrored);

        // A port number beyond the piece's connectors fails on this index.
        return poses[port.Port];
    }

    /// <summary>The absolute distance between two placed connectors of the plan, in millimetres.</summary>
    public double GapMm(PortRef a, PortRef b) => PoseOf(a).Position.DistanceTo(PoseOf(b).Position);

    private PieceDefinition Definition(string code) =>
        _library.Find(code) ?? throw new ArgumentException($"No piece '{code}' in the library.", nameof(code));
}

/// <summary>
/// Move one or more placed pieces by the same offset — a drag of the selected set, or a drag of one unselected piece (ADR 0004).
/// </summary>
public sealed class MovePiecesCommand : IPlanCommand
{
    private readonly System.Collections.Immutable.ImmutableArray<PieceId> _pieces;
    private readonly Point2 _delta;

    public MovePiecesCommand(IEnumerable<PieceId> pieces, Point2 deltaMm, string what)
    {
        ArgumentNullException.ThrowIfNull(pieces);
        // The ids are copied once here, so later changes to the caller's sequence do not alter
        // what the command moves.
        _pieces = [.. pieces];
        _delta = deltaMm;
        Name = what;
    }

    public string Name { get; }

    public LayoutPlan Apply(LayoutPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var result = plan;
        // Ids no longer in the plan are skipped. An id listed twice is moved twice, by twice the
        // offset.
        foreach (var id in _pieces)
        {
            var p = result.Find(id);
            if (p is not null)
                result = result.MovePiece(id, p.At with { Origin = p.At.Origin.Plus(_delta) });
        }

        return result;
    }
}

/// <summary>Rotate one or more placed pieces by the same angle about a chosen point (ADR 0004 P2).</summary>
public sealed class RotatePiecesCommand : IPlanCommand
{
    private readonly System.Collections.Immutable.ImmutableArray<PieceId> _pieces;
    private readonly Point2 _pivot;
    private readonly double _radians;

    public RotatePiecesCommand(IEnumerable<PieceId> pieces, Point2 pivotMm, double radians, string what)
    {
        ArgumentNullException.ThrowIfNull(pieces);
        _pieces = [.. pieces];
        _pivot = pivotMm;
        _radians = radians;
        Name = what;
    }

    public string Name { get; }

    public LayoutPlan Apply(LayoutPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var result = plan;
        foreach (var id in _pieces)
        {
            var p = result.Find(id);
            if (p is not null)
                result = result.MovePiece(id, new Placement(p.At.Origin.RotatedAbout(_pivot, _radians), p.At.HeadingRadians + _radians));
        }

        return result;
    }
}

/// <summary>Place one piece at a given pose — the piece moves as a whole to that pose, so its own catalogue geometry is exactly preserved (ADR 0004 P2). A piece no longer in the plan leaves the plan unchanged.</summary>
public sealed class MatePieceCommand : IPlanCommand
{
    public MatePieceCommand(PieceId piece, Placement to, string what)
    {
        _piece = piece;
        _to = to;
        _name = what;
    }

    public string Name => _name;

    public LayoutPlan Apply(LayoutPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);

        // A piece no longer in the plan returns the plan unchanged, not a failure.
        return plan.Find(_piece) is null ? plan : plan.MovePiece(_piece, _to);
    }

    private readonly PieceId _piece;
    private readonly Placement _to;
    private readonly string _name;
}

/// <summary>
/// Move one or more placed pieces rigidly: shift by a first offset, rotate about a pivot, then shift by a second offset, turning each piece's heading by the same angle (ADR 0004 P2).
/// </summary>
public sealed class TransformPiecesCommand : IPlanCommand
{
    private readonly System.Collections.Immutable.ImmutableArray<PieceId> _pieces;
    private readonly Point2 _pre, _pivot, _post;
    private readonly double _radians;

    /// <summary>The parts of a <see cref="RigidMove"/>, applied in order: <paramref name="preMm"/>, rotation by <paramref name="radians"/> about <paramref name="pivotMm"/>, then <paramref name="postMm"/>.</summary>
    public TransformPiecesCommand(IEnumerable<PieceId> pieces, Point2 preMm, Point2 pivotMm, double radians, Point2 postMm, string what)
    {
        ArgumentNullException.ThrowIfNull(pieces);
        _pieces = [.. pieces];
        _pre = preMm;
        _pivot = pivotMm;
        _radians = radians;
        _post = postMm;
        Name = what;
    }

    public string Name { get; }

    public LayoutPlan Apply(LayoutPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var result = plan;
        foreach (var id in _pieces)
        {
            var p = result.Find(id);
            if (p is not null)
            {
                // The order matters. With pre (10,0), pivot (0,0) and a quarter turn, shifting
                // first puts an origin at (0,0) on (0,10). Rotating first would leave it at
                // (10,0).
                var origin = p.At.Origin.Plus(_pre);
                origin = origin.RotatedAbout(_pivot, _radians);
                origin = origin.Plus(_post);
                // Each piece's heading turns by the same angle as its origin, so the set moves as
                // one rigid body.
                result = result.MovePiece(id, new Placement(origin, p.At.HeadingRadians + _radians));
            }
        }

        return result;
    }
}

/// <summary>The <see cref="TransformPiecesCommand"/> for a <see cref="RigidMove"/> (ADR 0004 P2).</summary>
public static class RigidMoveCommands
{
    public static IPlanCommand AsCommand(this RigidMove move, IEnumerable<PieceId> pieces, string what)
        => new TransformPiecesCommand(pieces, move.PreMm, move.PivotMm, move.Radians, move.PostMm, what);
}

/// <summary>One whole-plan replacement — an imported design loaded in place of the plan, as its own entry on the journal (ADR 0004 decision 10).</summary>
public sealed class ReplacePlanCommand : IPlanCommand
{
    public ReplacePlanCommand(LayoutPlan replacement, string what) { _replacement = replacement; _name = what; }

    public string Name => _name;

    /// <summary>
    /// The incoming plan is ignored entirely, so this step's result never depends on what came
    /// before it.
    /// </summary>
    public LayoutPlan Apply(LayoutPlan plan) => _replacement;

    private readonly LayoutPlan _replacement;
    private readonly string _name;
}

/// <summary>
/// Delete one or more pieces (ADR 0004 decision 11).
/// </summary>
public sealed class RemovePiecesCommand : IPlanCommand
{
    private readonly System.Collections.Immutable.ImmutableArray<PieceId> _pieces;

    public RemovePiecesCommand(IEnumerable<PieceId> pieces)
    {
        ArgumentNullException.ThrowIfNull(pieces);
        _pieces = [.. pieces];
    }

    /// <summary>
    /// An empty list is named "Delete 0 pieces" and leaves the plan as it was.
    /// </summary>
    public string Name => _pieces.Length == 1 ? "Delete 1 piece" : string.Create(CultureInfo.InvariantCulture, $"Delete {_pieces.Length} pieces");

    public LayoutPlan Apply(LayoutPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var result = plan;
        foreach (var id in _pieces)
            result = result.Remove(id);
        return result;
    }
}

/// <summary>Break a mechanical joint (family spec section 3.6).</summary>
public sealed class SeparateJointCommand : IPlanCommand
{
    private Joint _joint;

    public SeparateJointCommand(Joint joint) { _joint = joint; }

    public string Name => $"Separate {_joint}";

    public LayoutPlan Apply(LayoutPlan plan) { ArgumentNullException.ThrowIfNull(plan); return plan.Separate(_joint); }
}

/// <summary>Record an insulated-rail decision at a joint (family spec section 3.8) — or, with <c>RailSide.None</c>, remove one.</summary>
public sealed class InsulateJointCommand : IPlanCommand
{
    private Joint _joint;
    private RailSide _side;

    public InsulateJointCommand(Joint joint, RailSide side) { _joint = joint; _side = side; }

    public string Name => _side == RailSide.None
        ? $"Remove the insulation at {_joint}"
        : $"Insulate {_joint} — {RailSides.Label(_side)}";

    public LayoutPlan Apply(LayoutPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        return plan.Insulate(_joint, _side);
    }
}

/// <summary>
/// Put a signal of a given kind where the owner says on the track (ADR 0005 Decision 1), on the left-hand side unless stated otherwise.
/// </summary>
public sealed class PlaceSignalCommand : IPlanCommand
{
    private TrackPosition _where;
    private SignalKind _kind;
    private string _name;
    private bool _leftHand;

    public PlaceSignalCommand(TrackPosition where, SignalKind kind, string name, bool leftHand = true)
    {
        _where = where;
        _kind = kind;
        _name = name;
        _leftHand = leftHand;
        // Placed stays None until Apply runs. Each run overwrites it with the id that run
        // produced.
        Placed = SignalId.None;
    }

    /// <summary>
    /// A blank name falls back to a generic description.
    /// </summary>
    public string Name => string.IsNullOrWhiteSpace(_name) ? "Place a signal" : "Place signal " + _name;

    /// <summary>The signal this placed, known after the command has run.</summary>
    public SignalId Placed { get; private set; }

    public LayoutPlan Apply(LayoutPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var (next, id) = plan.AddSignal(_where, _kind, _name, _leftHand);
        Placed = id;

        return next;
    }
}

/// <summary>Remove a placed signal (ADR 0005 Decision 1).</summary>
public sealed class RemoveSignalCommand : IPlanCommand
{
    private SignalId _id;
    private string _name;

    public RemoveSignalCommand(SignalId id, string name) { _id = id; _name = name; }

    /// <summary>
    /// A blank name falls back to the signal's id.
    /// </summary>
    public string Name => string.IsNullOrWhiteSpace(_name) ? "Remove signal " + _id : "Remove signal " + _name;

    public LayoutPlan Apply(LayoutPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        return plan.RemoveSignal(_id);
    }
}

/// <summary>
/// Replace a placed signal with a changed version of it — its position, kind, or name.
/// </summary>
public sealed class UpdateSignalCommand : IPlanCommand
{
    private PlacedSignal _signal;
    private string _name;

    public UpdateSignalCommand(PlacedSignal signal, string what) { _signal = signal; _name = what; }

    public string Name => _name;

    public LayoutPlan Apply(LayoutPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        return plan.ReplaceSignal(_signal);
    }
}

/// <summary>
/// One committed change to the plan as the user sees it — a pure value a list surface renders, with no reference back to the plan itself (ADR 0004).
/// </summary>
/// <param name="Depth">How many commands were applied to reach this version — <c>0</c> is the open design exactly as it came in.</param>
/// <param name="Name">The step's description.</param>
/// <param name="PieceCount">How many pieces this version has.</param>
/// <param name="Sequence">Which entry of the full committed stream this is — distinct from <paramref name="Depth"/>, which goes back down after a fork.</param>
public readonly record struct HistoryEntry(int Depth, string Name, int PieceCount, long Sequence);

/// <summary>Place a catalogue piece at a chosen placement, optionally joined by a mechanical connector to an existing connector of the plan (family spec section 3.3).</summary>
public sealed class PlacePieceCommand : IPlanCommand
{
    public PlacePieceCommand(string definitionCode, Placement at, bool mirrored, PortRef? joinTo, int newPiecePort)
    { _definitionCode = definitionCode; _at = at; _mirrored = mirrored; _joinTo = joinTo; _newPiecePort = newPiecePort; }

    public string Name => "Place " + _definitionCode;

    public LayoutPlan Apply(LayoutPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var (next, id) = plan.Add(_definitionCode, _at, _mirrored);
        // The join uses the new piece's id from this Add, on its _newPiecePort connector.
        if (_joinTo is { } target)
            next = next.Join(target, new PortRef(id, _newPiecePort));

        return next;
    }

    private string _definitionCode;
    private Placement _at;
    private bool _mirrored;
    private PortRef? _joinTo;
    private int _newPiecePort;
}

/// <summary>Lay a stated length of flex track, optionally joined to an open connector of the layout (family spec section 3.7).</summary>
public sealed class PlaceFlexCommand : IPlanCommand
{
    public PlaceFlexCommand(FlexPath path, Placement at, bool mirrored = false, PortRef? joinTo = null)
    { _path = path; _at = at; _mirrored = mirrored; _joinTo = joinTo; }

    public string Name => _path.IsStraight
        ? FormattableString.Invariant($"Lay {_path.LengthMm:0} mm of flex")
        : FormattableString.Invariant($"Lay {_path.LengthMm:0} mm of flex at R{_path.MinimumRadiusMm:0}");

    public LayoutPlan Apply(LayoutPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var (next, id) = plan.AddFlex(_path, _at, _mirrored);
        if (_joinTo is { } target)
            next = next.Join(target, new PortRef(id, 0));

        return next;
    }

    private FlexPath _path;
    private Placement _at;
    private bool _mirrored;
    private PortRef? _joinTo;
}

/// <summary>Place a schematic piece — a drawn line, or a junction without geometry per ADR 0003 — optionally joined to an open connector of the layout.</summary>
public sealed class PlaceSchematicCommand : IPlanCommand
{
    private SchematicSpec _spec;
    private Placement _at;
    private bool _mirrored;
    private PortRef? _joinTo;
    private int _newPiecePort;

    public PlaceSchematicCommand(SchematicSpec spec, Placement at, bool mirrored = false, PortRef? joinTo = null, int newPiecePort = 0)
    {
        _spec = spec;
        _at = at;
        _mirrored = mirrored;
        _joinTo = joinTo;
        _newPiecePort = newPiecePort;
        // The name is fixed when the command is built. A Turnout form reads as "a junction", and
        // any other form reads as "a line".
        Name = string.Create(CultureInfo.InvariantCulture, $"Draw {(_spec.Form == SchematicForm.Turnout ? "a junction" : "a line")}, {_spec.LengthMm:0} mm");
    }

    public string Name { get; }

    public LayoutPlan Apply(LayoutPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var (next, id) = plan.AddSchematic(_spec, _at, _mirrored);
        if (_joinTo is { } target)
            next = next.Join(target, new PortRef(id, _newPiecePort));

        return next;
    }
}

/// <summary>Re-specify a schematic piece's stated length, keeping its identity (ADR 0003 Decision 4).</summary>
public sealed class RespecifySchematicCommand : IPlanCommand
{
    public RespecifySchematicCommand(PieceId id, SchematicSpec spec) { _id = id; _spec = spec; Name = FormattableString.Invariant($"Set the length to {_spec.LengthMm:0} mm"); }

    public string Name { get; }

    public LayoutPlan Apply(LayoutPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        return plan.Respecify(_id, _spec);
    }

    private PieceId _id;
    private SchematicSpec _spec;
}

/// <summary>Re-lay a flex piece's centreline at a new length and shape, keeping its identity.</summary>
public sealed class ReshapeFlexCommand : IPlanCommand
{
    public ReshapeFlexCommand(PieceId id, FlexPath path) { _id = id; _path = path; }

    public string Name => FormattableString.Invariant($"Bend flex to {_path.LengthMm:0} mm");

    public LayoutPlan Apply(LayoutPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        return plan.Reshape(_id, _path);
    }

    private PieceId _id;
    private FlexPath _path;
}
