using System.Reflection;
using System.Text.Json;

namespace Conductor.Geometry;

/// <summary>A track library loaded from JSON. Numbers must be JSON numbers; anything else is treated as missing.</summary>
public sealed class TrackLibrary
{
    private readonly Dictionary<string, PieceDefinition> _byCode;

    private TrackLibrary(string gauge, string scale, double gaugeMm, IReadOnlyList<PieceDefinition> pieces)
    {
        Gauge = gauge;
        Scale = scale;
        GaugeMm = gaugeMm;
        Pieces = pieces;
        // ToDictionary throws on two codes that are equal ignoring case, so a duplicate fails Load
        // with an ArgumentException rather than an InvalidDataException.
        _byCode = pieces.ToDictionary(p => p.Code, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The library's gauge, e.g. "OO".</summary>
    public string Gauge { get; }

    /// <summary>The scale its dimensions are quoted at, e.g. "1:76.2".</summary>
    public string Scale { get; }

    /// <summary>Track gauge in mm.</summary>
    public double GaugeMm { get; }

    /// <summary>Every piece in the library, in file order.</summary>
    public IReadOnlyList<PieceDefinition> Pieces { get; }

    /// <summary>The piece with a given Peco code. Matching is case-insensitive, but the canonical spelling is the one in the JSON.</summary>
    /// <exception cref="KeyNotFoundException">There is no piece with that code.</exception>
    public PieceDefinition this[string code] =>
        _byCode.TryGetValue(code, out PieceDefinition? piece)
            ? piece
            : throw new KeyNotFoundException($"No piece '{code}' in the {Gauge} library.");

    /// <summary>The piece with a given Peco code, or null.</summary>
    public PieceDefinition? Find(string code) => code is not null && _byCode.TryGetValue(code, out PieceDefinition? piece) ? piece : null;

    /// <summary>Reads a JSON library. Strict JSON, except that comments and trailing commas are permitted.</summary>
    public static TrackLibrary Load(Stream json)
    {
        // The caller keeps ownership of the stream; only the parsed document is disposed here.
        ArgumentNullException.ThrowIfNull(json);

        using JsonDocument document = JsonDocument.Parse(json, new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        });

        JsonElement root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("The track library must be a JSON object.");
        }
        if (!root.TryGetProperty("pieces", out JsonElement pieces) || pieces.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("The track library has no 'pieces' array.");
        }

        var result = new List<PieceDefinition>();
        foreach (JsonElement entry in pieces.EnumerateArray())
        {
            result.Add(Convert(entry));
        }
        // An empty array is refused, so a loaded library always has at least one piece.
        if (result.Count == 0)
        {
            throw new InvalidDataException("The track library's 'pieces' array is empty.");
        }

        // Missing header values, or values of the wrong JSON type such as a quoted "16.5", fall
        // back to these defaults without an error.
        return new TrackLibrary(Text(root, "gauge") ?? "OO", Text(root, "scale") ?? "1:76.2", Number(root, "gaugeMm") ?? 16.5, result);
    }

    private static PieceDefinition Convert(JsonElement entry)
    {
        string code = Text(entry, "code") ?? throw new InvalidDataException("A piece has no 'code'.");
        string formText = Text(entry, "form") ?? throw new InvalidDataException($"Piece '{code}' has no 'form'.");
        // ToLowerInvariant makes the form name case-insensitive the same way in every culture.
        PieceForm form = formText.ToLowerInvariant() switch
        {
            "straight" => PieceForm.Straight,
            "curve" => PieceForm.Curve,
            "turnout" => PieceForm.Turnout,
            _ => throw new InvalidDataException($"Piece '{code}' has unknown form '{formText}'."),
        };

        // Absent numbers become zero and are then checked only for the forms that use them: a
        // curve needs no length, and a straight needs no radius.
        double length = Number(entry, "lengthMm") ?? 0.0;
        double radius = Number(entry, "radiusMm") ?? 0.0;
        double arc = Number(entry, "arcDegrees") ?? 0.0;
        // The cast truncates: 2.9 gives 2, and -0.5 gives 0, which becomes 1 below.
        int hand = (int)(Number(entry, "hand") ?? 1);

        if ((form == PieceForm.Straight || form == PieceForm.Turnout) && length <= 0.0)
        {
            throw new InvalidDataException($"Piece '{code}' needs a positive lengthMm.");
        }
        if ((form == PieceForm.Curve || form == PieceForm.Turnout) && (radius <= 0.0 || arc <= 0.0))
        {
            throw new InvalidDataException($"Piece '{code}' needs a positive radiusMm and arcDegrees.");
        }

        return new PieceDefinition
        {
            Code = code,
            Name = Text(entry, "name") ?? code,
            Form = form,
            LengthMm = length,
            RadiusMm = radius,
            ArcDegrees = arc,
            Hand = hand == 0 ? 1 : hand,
        };
    }

    private static string? Text(JsonElement element, string name) =>
        element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static double? Number(JsonElement element, string name) =>
        element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : null;

    /// <summary>
    /// This runs in the static initializer, so a missing or bad resource surfaces wrapped in a
    /// TypeInitializationException, and later uses of the type fail the same way.
    /// </summary>
    private static TrackLibrary LoadEmbedded(string name)
    {
        Assembly assembly = typeof(TrackLibrary).Assembly;
        // Resource names carry a namespace prefix, hence the suffix match. When several names end
        // this way, the first in manifest order wins.
        string resource = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith(name, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"Embedded track library '{name}' is missing.");
        using Stream stream = assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException($"Cannot open '{resource}'.");
        // Load reads the whole stream and copies out every value before it returns, so the stream
        // can be disposed as soon as it does.
        return Load(stream);
    }

    /// <summary>The bundled library. Loaded once; the JSON never changes at run time.</summary>
    public static TrackLibrary SetrackOO { get; } = LoadEmbedded("setrack-oo.json");
}
