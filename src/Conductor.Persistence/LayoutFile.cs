/*
 * Save and Load turn a whole LayoutDocument into JSON through one shared options object, and its
 * PlanConverter takes over wherever a LayoutPlan appears. On write, the converter flattens the
 * plan into the private File records below. On read, it rebuilds the plan by replaying calls on
 * LayoutPlan.Empty. Pieces, signals and boards are added first, then joints, heights and bonds,
 * because those later entries name ports and board edges that must already exist.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using Conductor.Model;

namespace Conductor.Persistence;

/// <summary>
/// Reads and writes a <see cref="LayoutDocument"/> as JSON. The plan is written piece by piece
/// with its ids, and read back by laying each piece, signal and board under the id it was saved
/// with, so everything that names a piece (trains, turnouts, bindings) still finds it.
/// </summary>
public static class LayoutFile
{
    /// <summary>
    /// The string enum converter writes enum values such as RailSide by name rather than by number.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new PlanConverter(), new JsonStringEnumConverter() },
    };

    public static void Save(Stream stream, LayoutDocument document) => JsonSerializer.Serialize(stream, document, Json);

    /// <summary>
    /// A file holding only the JSON literal null deserializes to null, which becomes an
    /// InvalidDataException instead of a null document.
    /// </summary>
    public static LayoutDocument Load(Stream stream) =>
        JsonSerializer.Deserialize<LayoutDocument>(stream, Json)
            ?? throw new InvalidDataException("The layout file is empty.");

    /// <summary>
    /// Start and end curvature are stored raw and read back through FlexSegment.Transition, which
    /// accepts any pair, so straight, constant and transition segments all round-trip the same way.
    /// </summary>
    private sealed record FileSegment(double LengthMm, double StartCurvature, double EndCurvature);
    private sealed record FilePiece(PieceId Id, string Code, Placement At, bool Mirrored, FileSegment[]? Flex, SchematicSpec? Schematic);
    /// <summary>
    /// Insulation is not stored on the joint itself; it is looked up with plan.InsulationAt when
    /// writing and reapplied after the join when reading.
    /// </summary>
    private sealed record FileJoint(PortRef A, PortRef B, RailSide Insulated);
    private sealed record FileHeight(PortRef Port, double HeightMm);
    private sealed record FilePlan(FilePiece[] Pieces, FileJoint[] Joints, PlacedSignal[] Signals,
        FileHeight[] Heights, Baseboard[] Boards, FileBond[] Bonds);
    private sealed record FileBond(BoardEdge A, BoardEdge B);

    private sealed class PlanConverter : JsonConverter<LayoutPlan>
    {
        public override void Write(Utf8JsonWriter writer, LayoutPlan plan, JsonSerializerOptions options) =>
            JsonSerializer.Serialize(writer, new FilePlan(
                [.. plan.Pieces.Select(p => new FilePiece(p.Id, p.DefinitionCode, p.At, p.Mirrored,
                    p.Flex?.Segments.Select(s => new FileSegment(s.LengthMm, s.StartCurvature, s.EndCurvature)).ToArray(), p.Schematic))],
                [.. plan.Joints.Select(j => new FileJoint(j.A, j.B, plan.InsulationAt(j)))],
                [.. plan.Signals],
                [.. plan.Heights.Select(h => new FileHeight(h.Key, h.Value))],
                [.. plan.Boards],
                [.. plan.Bonds.Select(b => new FileBond(b.A, b.B))]), options);

        public override LayoutPlan Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var file = JsonSerializer.Deserialize<FilePlan>(ref reader, options) ?? throw new InvalidDataException("No plan in the layout file.");
            var plan = LayoutPlan.Empty;
            // NumberedFrom is set to each saved id just before that piece is added, so the piece
            // is laid under its saved id; sorting by id gives the adds a fixed order.
            foreach (var p in file.Pieces.OrderBy(p => p.Id.Value))
            {
                plan = plan.NumberedFrom(nextId: p.Id.Value);
                // Flex wins over Schematic, which wins over the catalogue code, so Code is ignored
                // whenever Flex segments are present.
                plan = p.Flex is not null ? plan.AddFlex(FlexPath.Of(p.Flex.Select(s => FlexSegment.Transition(s.LengthMm, s.StartCurvature, s.EndCurvature))), p.At, p.Mirrored).Plan
                    : p.Schematic is { } spec ? plan.AddSchematic(spec, p.At, p.Mirrored).Plan
                    : plan.Add(p.Code, p.At, p.Mirrored).Plan;
            }

            foreach (var s in file.Signals.OrderBy(s => s.Id.Value))
                plan = plan.NumberedFrom(nextSignalId: s.Id.Value).AddSignal(s.Where, s.Kind, s.Name, s.LeftHand).Plan;
            foreach (var b in file.Boards.OrderBy(b => b.Id.Value))
                plan = plan.NumberedFrom(nextBoardId: b.Id.Value).AddBoard(b.Name, b.Outline).Plan;
            // Joint.Between normalizes the pair so the insulation lands on the same joint that
            // Join just made, whatever order A and B were saved in.
            foreach (var j in file.Joints)
                plan = plan.Join(j.A, j.B).Insulate(Joint.Between(j.A, j.B), j.Insulated);
            foreach (var h in file.Heights)
                plan = plan.SetHeight(h.Port, h.HeightMm);
            // Bonds are replayed last because they name board edges, which only resolve once every
            // board has been added.
            foreach (var b in file.Bonds)
                plan = plan.Bond(b.A, b.B);
            return plan;
        }
    }
}
